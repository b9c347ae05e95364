/*
 * Runs one pending warrant request at a time and the arrest operations that granted requests
 * become, keeping all of them in static state shared by every method. Tick is the entry point: it
 * counts down the review of Current and calls Decide when the review runs out, and Decide either
 * refuses by letter or calls Dispatch, which sizes a team with Danger, staffs it with PickTeam and
 * appends an Operation to _ops. On a real-time throttle, TickOperations then moves each active
 * operation through TickEnRoute, TickRegroup or TickCustody until End gives it a final state. Save
 * and Load carry Current, the operations and SickLeave's leaves; Load also schedules a single
 * AfterLoad pass over the running operations. The goal dictionaries keyed by human id and
 * _reviewer are shared between the dispatch, arrest and letter paths and are cleared when a team
 * stands down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DetectiveRoutine.Model;

// Arrest warrant requests and the operations that follow them. The captain
// reviews a request over game time and grants or refuses it. A granted warrant
// sends a team to the suspect, who is restrained where they are and held until
// the case is handed in or the hold runs out. An armed suspect the request did
// not warn about can hurt the team or make the arrest fail, in which case a
// bigger team is sent after a while.
public static partial class Arrests
{
    /// <summary>
    /// EnRoute, InCustody and Regrouping are the running states that IsActive accepts. Released,
    /// Convicted and CalledOff are final, and this file sets them through End.
    /// </summary>
    public enum OpState { EnRoute, InCustody, Released, Convicted, CalledOff, Regrouping }
    /// <summary>
    /// Compares the armed state the team was briefed on with what ReallyArmed found. Under means
    /// the suspect was armed but the team was not told; Over means the team was told the suspect
    /// was armed and they were not.
    /// </summary>
    public enum Assessment { Matched, Under, Over }

    /// <summary>
    /// The request under review, kept in Current. File rolls the outcome when the request is made,
    /// so Granted already holds the answer while ReviewLeft is still counting down.
    /// </summary>
    public sealed class Application
    {
        /// <summary>
        /// HumanById returns null for a negative id, so -1 stands for no target.
        /// </summary>
        public int TargetId { get; set; } = -1;
        public string TargetName { get; set; } = "";
        public float SubmittedAt { get; set; }
        public bool Granted { get; set; }
        public int Grounds { get; set; }
        /// <summary>
        /// Hours of review still to go. Tick subtracts from it and can push it below zero before
        /// Decide runs; Withdraw clamps it at zero only in its log line.
        /// </summary>
        public float ReviewLeft { get; set; }
        /// <summary>
        /// File sets this from the chosen station, or from Warrants.LastStationId when no station
        /// is given.
        /// </summary>
        public int StationId { get; set; } = -1;
        public string ReportId { get; set; }
        /// <summary>
        /// Dispatch copies this to the operation. TickForm watches the Resolution Form of the case
        /// named here.
        /// </summary>
        public int? CaseId { get; set; }
        /// <summary>
        /// The player's armed box. It becomes Operation.MarkedArmed and makes Danger size the team
        /// as armed.
        /// </summary>
        public bool Armed { get; set; }
    }

    /// <summary>
    /// One person on an arrest team, captured when PickTeam enlists them. HumanId links back to the
    /// live citizen, and Name is the fallback text when HumanById finds no one.
    /// </summary>
    public sealed class Member
    {
        public int HumanId { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// The employer's company id at enlistment time.
        /// </summary>
        public int CompanyId { get; set; } = -1;
        public string Division { get; set; } = "";
        /// <summary>
        /// True when the member works for the division the team was picked for. Describe marks
        /// everyone else as helping.
        /// </summary>
        public bool OwnDivision { get; set; }
        /// <summary>
        /// Set for people enlisted while off duty.
        /// </summary>
        public bool Emergency { get; set; }
        /// <summary>
        /// Set for company owners. PickTeam enlists division captains with this flag.
        /// </summary>
        public bool Captain { get; set; }
        /// <summary>
        /// At most one member leads, because Enlist clears Leads on everyone else when it adds a
        /// leader. LeadingCaptain returns that member.
        /// </summary>
        public bool Leads { get; set; }
        /// <summary>
        /// Extra members do not count toward the team size in Filled or Officers, and RollInjuries
        /// never picks them.
        /// </summary>
        public bool Extra { get; set; }   // beyond the duty size
        /// <summary>
        /// TickEnRoute sets this once the member has reached the suspect and never clears it.
        /// BringTeam skips these members, and RollInjuries shoots them first.
        /// </summary>
        public bool Arrived { get; set; }
        /// <summary>
        /// RollInjuries sets this for each member it sends on sick leave.
        /// </summary>
        public bool Injured { get; set; }
    }

    /// <summary>
    /// One granted warrant, from dispatch to its end. A failed arrest keeps the same operation:
    /// Attempts goes up and the old team moves to FailedTeam.
    /// </summary>
    public sealed class Operation
    {
        /// <summary>
        /// A fresh GUID string for each operation. It keys _dispatchedTo, _reportGoals and
        /// _questionValid.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public int? CaseId { get; set; }
        public int TargetId { get; set; } = -1;
        public string TargetName { get; set; } = "";
        public int StationId { get; set; } = -1;
        /// <summary>
        /// Holds the team size that Danger returned, not a separate danger score.
        /// </summary>
        public int Danger { get; set; }
        public int Victims { get; set; }
        /// <summary>
        /// Whether the suspect is really armed, as ReallyArmed found at dispatch. It is not what
        /// the application said.
        /// </summary>
        public bool Firearm { get; set; }
        public bool Murderer { get; set; }
        /// <summary>
        /// Starts at 1. Each retry in TickRegroup adds one.
        /// </summary>
        public int Attempts { get; set; } = 1;
        /// <summary>
        /// Fail sets this to a game time. It is -1 whenever no retry is pending.
        /// </summary>
        public float RetryAt { get; set; } = -1f;
        /// <summary>
        /// A copy of the application's armed box.
        /// </summary>
        public bool MarkedArmed { get; set; }
        /// <summary>
        /// When true, Arrest skips the surprise roll. Dispatch sets it for an officer suspect whose
        /// box was left unticked, and Fail sets it after any failed attempt.
        /// </summary>
        public bool Reassessed { get; set; }
        public Assessment Assessment { get; set; }
        /// <summary>
        /// The current team. Fail moves it to FailedTeam and starts an empty one.
        /// </summary>
        public List<Member> Team { get; set; } = [];
        /// <summary>
        /// Null until the first failure. After that it collects the members of every failed
        /// attempt, and TickRegroup takes its last leader.
        /// </summary>
        public List<Member> FailedTeam { get; set; }
        public OpState State { get; set; }
        public float GrantedAt { get; set; }
        /// <summary>
        /// In game hours: grant or retry time plus ArrestTimeoutHours, at least 0.1. When
        /// TickEnRoute reaches it, it forces the arrest.
        /// </summary>
        public float Deadline { get; set; }
        /// <summary>
        /// Stays -1 until Arrest. TickCustody measures the hold from it, and TeamOf measures the
        /// one-hour tail from it.
        /// </summary>
        public float ArrestedAt { get; set; } = -1f;
        /// <summary>
        /// -1 while the operation runs. Shown uses a value of zero or more to spot ended
        /// operations.
        /// </summary>
        public float EndedAt { get; set; } = -1f;
        /// <summary>
        /// Arrest resets these three hold fields every time, because the suspect is held where they
        /// stand.
        /// </summary>
        public int HoldAddressId { get; set; } = -1;
        public int HoldRoomId { get; set; } = -1;
        public string HoldName { get; set; } = "";
        /// <summary>
        /// Set only when the deadline forced the arrest.
        /// </summary>
        public bool TimedOut { get; set; }
        /// <summary>
        /// The short reason that End records.
        /// </summary>
        public string Outcome { get; set; }
        /// <summary>
        /// Intervals during which the division's own captain was out with the team. An open
        /// interval has To below zero. CaptainOut scans these on every operation, ended ones
        /// included.
        /// </summary>
        public List<Away> CaptainAway { get; set; }
    }

    /// <summary>
    /// A half-open span [From, To) in game hours. To is -1 until CaptainReturns closes it.
    /// </summary>
    public sealed class Away
    {
        public float From { get; set; }
        public float To { get; set; } = -1f;
    }

    /// <summary>
    /// The value Save returns and Load accepts. Leaves is passed through to SickLeave.
    /// </summary>
    public sealed class SavedState
    {
        public Application Current { get; set; }
        public List<Operation> Operations { get; set; }
        public List<SickLeave.Leave> Leaves { get; set; }
    }

    /// <summary>
    /// Real seconds between Resolution Form checks, measured with Time.unscaledTime so the time
    /// scale does not change the throttle.
    /// </summary>
    private const float FormCheckSeconds = 2f;
    /// <summary>
    /// Real seconds between passes of TickOperations.
    /// </summary>
    private const float TickSeconds = 2f;
    /// <summary>
    /// The restraint time given to SetRestrained. Restrain tops restrainTime back up to this value
    /// once it drops below 50000.
    /// </summary>
    private const float Big = 100000f;
    /// <summary>
    /// In game hours after ArrestedAt, TeamOf still reports the team members.
    /// </summary>
    private const float TeamAfterArrestHours = 1f;
    /// <summary>
    /// The name given to the copied goal preset. IsOurGoal also matches on this name when the
    /// pointer is not the cached copy.
    /// </summary>
    private const string GoalName = "DetectiveRoutineArrestResponse";
    /// <summary>
    /// GoalPreset pins both the base priority and the min/max range to this value.
    /// </summary>
    private const int GoalPriority = 11;
    /// <summary>
    /// Real seconds a woken member may spend in the game's awaken goal before they are sent anyway.
    /// </summary>
    private const float WakeWaitSeconds = 20f;
    /// <summary>
    /// Reached counts a member as arrived when, inside the same building, they are within this
    /// horizontal distance of the suspect.
    /// </summary>
    private const float ArrivalRadius = 10f;
    /// <summary>
    /// The vertical limit for the same test, so a member on another floor directly above or below
    /// does not count.
    /// </summary>
    private const float ArrivalHeight = 2.5f;

    private const InterfaceControls.Icon TeamIcon = (InterfaceControls.Icon)27;
    private const InterfaceControls.Icon CustodyIcon = (InterfaceControls.Icon)28;
    private const Case.CaseType StoryCaseType = (Case.CaseType)0;
    private const Case.CaseType MurderCaseType = (Case.CaseType)1;

    /// <summary>
    /// UsesFirearm looks up a murder's weapon type in this set.
    /// </summary>
    private static readonly MurderWeaponPreset.WeaponType[] Firearms =
    {
        (MurderWeaponPreset.WeaponType)0,
        (MurderWeaponPreset.WeaponType)1,
        (MurderWeaponPreset.WeaponType)2,
    };

    /// <summary>
    /// Every operation, running and ended. Load and Reset replace the whole list, and Trim keeps at
    /// most KeepHistory ended ones.
    /// </summary>
    private static List<Operation> _ops = [];
    /// <summary>
    /// NaN means no tick has happened yet, so the first Tick after Load or Reset counts zero
    /// elapsed time instead of the whole game clock.
    /// </summary>
    private static float _lastTick = float.NaN;
    private static readonly System.Random Dice = new();
    /// <summary>
    /// Case id mapped to the human id the form last named, or -1 for nobody. TickForm uses it only
    /// to log changes.
    /// </summary>
    private static readonly Dictionary<int, int> _formNamed = new();
    /// <summary>
    /// The real time at which TickOperations runs AfterLoad on every active operation, once. -1
    /// when no such pass is due.
    /// </summary>
    private static float _afterLoadAt = -1f;
    /// <summary>
    /// Operation id mapped to whether the arrest question was ticked at the last check, so that
    /// MarkArrestQuestion logs only changes.
    /// </summary>
    private static readonly Dictionary<string, bool> _questionValid = new();
    /// <summary>
    /// Human id mapped to the response goal Respond created. KeepResponding checks it against the
    /// AI's live goal list.
    /// </summary>
    private static readonly Dictionary<int, NewAIGoal> _goals = new();
    /// <summary>
    /// Human id mapped to the real time Respond woke that person up.
    /// </summary>
    private static readonly Dictionary<int, float> _waking = new();
    /// <summary>
    /// Human id mapped to how many times the response goal went missing. It limits the log to the
    /// first three losses and every twentieth after that.
    /// </summary>
    private static readonly Dictionary<int, int> _lost = new();
    /// <summary>
    /// Keyed by operation id. EndTeamGoals, Fail and End remove the entry.
    /// </summary>
    private static readonly Dictionary<string, (nint, nint)> _dispatchedTo = new();
    /// <summary>
    /// Operation ids whose team goals are logged once, on the first en-route tick that needs no
    /// redispatch.
    /// </summary>
    private static readonly HashSet<string> _reportGoals = new();
    /// <summary>
    /// Set only while Decide runs and while Arrest writes its letter, and reset to null in finally
    /// blocks. At other times Letter and SignedBy fall back to the division's director.
    /// </summary>
    private static Human _reviewer;
    /// <summary>
    /// The real time before which TickOperations does nothing. Reset sets it to 0 so the next call
    /// runs.
    /// </summary>
    private static float _nextOpTick;
    /// <summary>
    /// Created once by GoalPreset and reused.
    /// </summary>
    private static AIGoalPreset _goalPreset;
    /// <summary>
    /// Once GoalPreset fails, it returns null on every later call. Reset and Load leave this flag
    /// alone.
    /// </summary>
    private static bool _goalPresetFailed;

    /// <summary>
    /// At most one request is under review. WhyNot refuses a new request while this is set.
    /// </summary>
    public static Application Current { get; private set; }
    /// <summary>
    /// The live list, not a copy.
    /// </summary>
    public static IReadOnlyList<Operation> Operations => _ops;

    public static bool IsActive(Operation op) =>
        op.State == OpState.EnRoute || op.State == OpState.InCustody || op.State == OpState.Regrouping;

    // Still on the books: running warrants and arrests.
    public static IEnumerable<Operation> Active => _ops.Where(IsActive);

    /// <summary>
    /// Trim keeps no more ended operations than this.
    /// </summary>
    private const int KeepHistory = 40;

    // What the Arrest Warrants dialog lists: everything running, and the last
    // day of those that have ended. Running first, then the one that started
    // most recently.
    public const float RecentHours = 24f;

    /// <summary>
    /// OrderByDescending(IsActive) puts running operations first because true sorts above false.
    /// Example: at now = 100, an operation that ended at 80 is listed and one that ended at 70 is
    /// not.
    /// </summary>
    public static IEnumerable<Operation> Shown(float now) =>
        _ops.Where(o => IsActive(o) || (o.EndedAt >= 0f && now - o.EndedAt <= RecentHours))
            .OrderByDescending(IsActive)
            .ThenByDescending(o => o.GrantedAt);

    // The listed operation against a person, if there is one.
    public static Operation ShownFor(int humanId, float now) =>
        Shown(now).FirstOrDefault(o => o.TargetId == humanId);

    // The warrant still on foot against the person, if there is one on the books.
    public static Operation AgainstNow(int humanId) => Active.FirstOrDefault(o => o.TargetId == humanId);


    /// <summary>
    /// ToList gives a new list, but it holds the same Operation objects, and Current is the same
    /// object, so later changes show through until the save is written.
    /// </summary>
    public static SavedState Save() => new()
    {
        Current = Current,
        Operations = _ops.ToList(),
        Leaves = SickLeave.Save(),
    };

    /// <summary>
    /// Replaces all request and operation state with the saved state, or clears it when saved is
    /// null.
    /// </summary>
    public static void Load(SavedState saved)
    {
        Current = saved?.Current;
        _ops = saved?.Operations ?? [];

        // Saves from before the captain took charge of the team do not carry
        // whether the captain was on it. Those made from then on do.
        foreach (var op in _ops)
        {
            // Operations saved before Leads and Extra existed have no member with either flag.
            if (op.Team == null) continue;
            if (op.Team.Any(m => m.Leads || m.Extra)) continue;
            // In those saves, each own-division captain is marked as the leader and as extra,
            // which matches how PickTeam now enlists them.
            foreach (var m in op.Team.Where(m => m.Captain && m.OwnDivision))
                m.Leads = m.Extra = true;
        }
        SickLeave.Load(saved?.Leaves);

        // The next Tick starts from zero elapsed time, so the gap between the saved clock and the
        // restored one does not count as review time.
        _lastTick = float.NaN;
        _formNamed.Clear();
        _questionValid.Clear();
        ResolveForm.Reset();
        // Two real seconds later, TickOperations runs AfterLoad on each running operation. Nothing
        // is scheduled when none are running.
        _afterLoadAt = Active.Any() ? Time.unscaledTime + 2f : -1f;

        if (Current != null)
            Plugin.Log.LogInfo($"[arrest] loaded pending arrest warrant request for {Current.TargetName}, {Current.ReviewLeft:0.#}h of review left");
        foreach (var op in Active)
            Plugin.Log.LogInfo($"[arrest] loaded operation against {op.TargetName}: {op.State}");
    }

    /// <summary>
    /// Clears the request, the operations and the per-case caches, and resets SickLeave. With
    /// _nextOpTick at 0, the next TickOperations runs at once.
    /// </summary>
    public static void Reset()
    {
        Current = null;
        _ops = [];
        _lastTick = float.NaN;
        _afterLoadAt = -1f;
        _dispatchedTo.Clear();
        _nextOpTick = 0f;
        _formNamed.Clear();
        _questionValid.Clear();
        ResolveForm.Reset();
        SickLeave.Reset();
    }

    // The one place the "not right now" rule lives, so the context menu option
    // can say why instead of pretending. Null means the request can be made.
    public static string WhyNot(Human target)
    {
        // The checks run in this order, and the first one that fails gives the message: config,
        // employment, a pending request, then the target's own state.
        if (!Plugin.Cfg.ArrestWarrants.Value) return "Arrest warrants are turned off.";
        if (!Employment.Employed) return "You're not on the force.";
        if (Current != null) return "Your arrest warrant request for " + Current.TargetName + " is still under review.";
        if (target != null)
        {
            // Active holds only EnRoute, Regrouping and InCustody operations, so the last branch
            // of the message below covers InCustody.
            var op = Active.FirstOrDefault(o => o.TargetId == target.humanID);
            if (op != null)
                return op.State == OpState.EnRoute ? "A team is already on its way to " + op.TargetName + "."
                    : op.State == OpState.Regrouping ? "The team is regrouping for another go at " + op.TargetName + "."
                    : op.TargetName + " is already in custody.";
            // Checked after the operation check, so a dead suspect who still has a running
            // operation gets the operation's message.
            if (target.isDead) return "That person is dead.";
        }
        return null;
    }

    // Submits a request. The checks that the menu also makes are repeated here,
    // because the game can change between offering an option and choosing it.
    // Returns null on success, otherwise a reason for the player.
    public static string File(CaseBoard.Suspect suspect,
        List<CaseBoard.Ground> grounds, NewAddress station = null, bool armed = false)
    {
        // Files nothing when WhyNot objects, so Current is never overwritten.
        var why = WhyNot(suspect.Human);
        if (why != null) return why;

        var now = SessionData.Instance.gameTime;
        var count = grounds.Count;
        // Both the review length and the grant chance depend only on how many grounds were given.
        var left = Warrants.ReviewHours(count);
        var chance = Warrants.Chance(count);
        // The outcome is rolled now. Example: chance 0.6 and a roll of 0.42 give granted; a roll
        // of 0.75 gives refused.
        var granted = Dice.NextDouble() < chance;
        var name = suspect.Human.GetCitizenName();

        Current = new Application
        {
            TargetId = suspect.Human.humanID,
            TargetName = name,
            SubmittedAt = now,
            ReviewLeft = left,
            Granted = granted,
            Grounds = count,
            StationId = station?.id ?? Warrants.LastStationId,
            Armed = armed,
        };

        Plugin.Log.LogInfo($"[arrest] filed for {name} (human {suspect.Human.humanID}) with " +
            $"{count} grounds, marked armed: {armed}: " +
            $"review {left:F1}h, chance {chance:P0}, rolled {(granted ? "granted" : "refused")}");
        // The grounds are listed only with debug logging on and at least one ground. Custom
        // grounds show the player's label.
        if (Plugin.Cfg.DebugLogging.Value && count > 0)
            Plugin.Log.LogInfo("[arrest]   grounds: " + string.Join("; ",
                grounds.Select(g => g.Custom
                    ? g.Name + " [yours: " + (g.Label ?? "no label") + "]"
                    : g.Name)));

        // Busy means the captain is not in at this time but someone is acting for them. The reply
        // then warns that the captain would lead the raid.
        var captainIsBusy = !Captain.In(now) && Captain.Acting(now) != null;
        // CeilToInt rounds the review up. Example: 2.3 hours reads as "about 3h".
        return $"Arrest warrant for {name} filed: about {Mathf.CeilToInt(left)}h of review. " +
            $"{Captain.WhoReviews()}" +
            (captainIsBusy ? " They'd lead the raid." : "");
    }

    // Advances the review and the running operations.
    public static void Tick()
    {
        // Does nothing until session data exists.
        var session = SessionData.Instance;
        if (session == null) return;

        var now = session.gameTime;
        // Game hours since the previous Tick, or 0 on the first call after Load or Reset.
        var delta = float.IsNaN(_lastTick) ? 0f : now - _lastTick;
        _lastTick = now;

        if (Current != null)
        {
            // Review time is counted with Captain.ReviewHours over the interval since the last
            // tick, not as the raw elapsed time.
            Current.ReviewLeft -= Captain.ReviewHours(now - delta, now);
            // Decide clears Current, so it runs once for each request.
            if (Current.ReviewLeft <= 0f) Decide(Current);
        }

        // TickOperations and TickForm throttle themselves on real time, so they may do nothing on
        // a given Tick.
        TickOperations(now);
        TickForm();
    }

    // Keeps the paperwork in step with the Resolution Form: an arrest report
    // not yet written is dropped once the form no longer names its suspect, and
    // a change of name on the form of a case with a pending request or a running
    // operation is logged. The request keeps its target either way.
    private static float _nextFormCheck;

    /// <summary>
    /// Runs at most once every FormCheckSeconds of real time. Exceptions are logged, so a bad form
    /// read does not stop Tick.
    /// </summary>
    private static void TickForm()
    {
        if (Time.unscaledTime < _nextFormCheck) return;
        // The gate moves forward before the config check, so with warrants turned off the method
        // still returns early only every two seconds.
        _nextFormCheck = Time.unscaledTime + FormCheckSeconds;
        if (!Plugin.Cfg.ArrestWarrants.Value) return;
        try
        {
            // An arrest report not yet written, if there is one. It is matched against its own
            // case, or against the active case when it has no case id.
            var unwrit = Reports.UnwrittenArrest();
            if (unwrit != null)
            {
                var c = unwrit.CaseId.HasValue ? ResolveForm.ById(unwrit.CaseId)
                                              : ResolveForm.ActiveCase();
                if (c != null)
                {
                    var read = ResolveForm.Read(c);
                    // The report's Ref holds the suspect's human id. A form that is blank, or that
                    // names anyone else, drops the report.
                    if (read.Human == null || read.Human.humanID != (int)unwrit.Ref)
                    {
                        // The reason follows the form state: an unanswered form was cleared, an
                        // unknown form names someone else, and otherwise the new name is used when
                        // there is one.
                        var why = read.State == ResolveForm.State.Unanswered ? "the killer's name on your Resolution Form was cleared"
                                : read.State == ResolveForm.State.Unknown    ? "your Resolution Form names someone else"
                                                                               : read.Human != null ? "your Resolution Form now names " + read.Human.GetCitizenName() : "your Resolution Form no longer names them";
                        Reports.Discard(unwrit, why);
                    }
                }
            }

            // Only cases with a pending request or a running operation.
            var openCases = new Dictionary<int, string>();
            // The pending request goes in first, so if it shares a case with an operation, the log
            // names the request's target.
            if (Current?.CaseId is { } pendingCase) openCases[pendingCase] = Current.TargetName;
            foreach (var op in Active)
                if (op.CaseId is { } opCase && !openCases.ContainsKey(opCase))
                    openCases[opCase] = op.TargetName;

            // Only cases on this list are watched, so the form of any other case is never logged.
            foreach (var (caseId, name) in openCases)
            {
                var c = ResolveForm.ById(caseId);
                if (c == null) continue;
                var read = ResolveForm.Read(c);
                var humanId = read.Human?.humanID ?? -1;
                // The first read of a case only records it. A later read that differs is logged.
                // Example: 12 was recorded and the form is now blank, so -1 is stored and the
                // change is logged.
                if (_formNamed.TryGetValue(caseId, out var was) && was != humanId)
                    Plugin.Log.LogInfo($"[arrest] the Resolution Form of case {caseId} now names " +
                        (read.Human != null ? read.Human.GetCitizenName() : read.State.ToString().ToLowerInvariant()) +
                        $"; the filed arrest request/operation keeps its target, {name}");
                _formNamed[caseId] = humanId;
            }
        }
        catch (Exception e) { Plugin.Log.LogError("[arrest] resolution form check: " + e); }
    }

    /// <summary>
    /// The finally block clears _reviewer even if DecideCore throws, so a stale reviewer cannot
    /// sign a later letter.
    /// </summary>
    private static void Decide(Application pending)
    {
        try { DecideCore(pending); }
        finally { _reviewer = null; }
    }

    private static void DecideCore(Application pending)
    {
        // Current is cleared before anything else, so a new request can be filed even if one of
        // the calls below fails.
        Current = null;
        Reports.OnArrestDecided(pending, pending.Granted ? Reports.WarrantState.Granted : Reports.WarrantState.Refused);
        var station = Warrants.Division(pending.StationId);
        // The reviewer is fixed now, so the letters and SignedBy checks inside Dispatch name the
        // one who decided.
        _reviewer = Captain.Reviewer(SessionData.Instance.gameTime);
        Captain.ThankStandIn(_reviewer, "arrest warrant for " + pending.TargetName);

        // A refusal creates no operation. The refusal letter links the suspect only when they can
        // still be found.
        if (!pending.Granted)
        {
            Plugin.Log.LogInfo($"[arrest] refused for {pending.TargetName}");
            Notify("Arrest warrant for " + pending.TargetName + " refused.", InterfaceControls.Icon.user_backgroundcheck);
            var target = HumanById(pending.TargetId);
            Letter(station, "Arrest warrant for " + (target != null ? MailLinks.Citizen(target, pending.TargetName) : pending.TargetName)
                    + " refused. The grounds you gave me don't hold up. Bring me more and apply again.",
                $"arrest refusal for {pending.TargetName}");
            return;
        }

        var human = HumanById(pending.TargetId);
        // A granted warrant on a dead or vanished suspect ends here. No operation is created and
        // no letter is sent.
        if (human == null || human.isDead || human.removedFromWorld)
        {
            Plugin.Log.LogWarning($"[arrest] granted for {pending.TargetName}, but they're dead or gone (human {pending.TargetId})");
            Notify("Arrest warrant for " + pending.TargetName + " granted, but there is no one left to arrest.", InterfaceControls.Icon.user_backgroundcheck);
            return;
        }

        Dispatch(human, pending, station);
    }

    // Takes back a request still under review. Returns false when there was
    // nothing of the sort outstanding.
    public static bool Withdraw(string reason = null)
    {
        // Returns false and changes nothing when no request is pending.
        var pending = Current;
        if (pending == null) return false;

        // Clearing Current first makes the withdrawal final even if the report update or the
        // notice throws.
        Current = null;
        Reports.OnArrestDecided(pending, Reports.WarrantState.Withdrawn);
        Notify(reason == null ? "Arrest warrant request for " + pending.TargetName + " withdrawn."
                              : $"Arrest warrant request for {pending.TargetName} withdrawn: {reason}.",
            InterfaceControls.Icon.user_backgroundcheck);
        Plugin.Log.LogInfo($"[arrest] request withdrawn for {pending.TargetName}" +
            $"{(reason == null ? "" : " (" + reason + ")")}, {Math.Max(0f, pending.ReviewLeft):0.#}h of review left");
        return true;
    }

    // The case the request was filed under has been closed, so the request
    // still under review no longer has a reason.
    public static void WithdrawForCase(Case c)
    {
        // Only a request filed under this exact case is withdrawn. A request without a case id is
        // left alone.
        if (Current != null && Current.CaseId.HasValue && Current.CaseId == c.id)
            Withdraw("case closed");
    }

    // Skips the review and grants the request at once.
    public static void GrantNow()
    {
        // Tells the player when there is nothing to grant, instead of failing silently.
        if (Current == null)
        {
            Plugin.Log.LogInfo("[arrest] no arrest warrant request under review to grant");
            Notify("No arrest warrant request is under review.", InterfaceControls.Icon.user_backgroundcheck);
            return;
        }
        // This overrides the refusal rolled at filing and skips the rest of the review. Decide
        // then takes the normal granted path.
        Current.Granted = true;
        Current.ReviewLeft = 0f;
        Decide(Current);
    }

    /// <summary>
    /// Looks in citizenDictionary first and falls back to a linear scan of citizenDirectory.
    /// Returns null for a negative id, for missing city data, or when no one matches.
    /// </summary>
    public static Human HumanById(int humanId)
    {
        var city = CityData.Instance;
        if (city == null || humanId < 0) return null;

        if (city.citizenDictionary != null &&
            city.citizenDictionary.TryGetValue(humanId, out var byDictionary) && byDictionary != null)
            return byDictionary;

        if (city.citizenDirectory != null)
            foreach (var c in city.citizenDirectory)
                if (c != null && c.humanID == humanId) return c;

        return null;
    }

    /// <summary>
    /// Shows an in-game notification through SOD.Common.
    /// </summary>
    private static void Notify(string text, InterfaceControls.Icon icon) =>
        SOD.Common.Lib.GameMessage.Broadcast(text, InterfaceController.GameMessageType.notification, icon);

    // The division's word on an arrest: a letter signed by the reviewer, else by the division's
    // captain. Without a captain, the mail's default sender signs it.
    private static void Letter(Company division, string text, string label, IEnumerable<string> lines = null)
    {
        // The signer is chosen in order: the reviewer, the division's director, then WarrantMail's
        // default sender. Without any of them, no letter is sent.
        var captain = _reviewer ?? division?.director;
        var signer = captain ?? WarrantMail.Sender();
        if (signer == null) return;
        // The signature block takes the captain, not the signer, so a letter from the default
        // sender carries no captain's name in it.
        WarrantMail.Letter(signer, text, "ARREST WARRANT", MailLinks.CaptainSignature(captain, division), label, lines);
    }

    /// <summary>
    /// Writes only when debug logging is on.
    /// </summary>
    private static void Debug(string text)
    {
        if (Plugin.Cfg.DebugLogging.Value)
            Plugin.Log.LogInfo("[arrest] " + text);
    }

    // Keeps only the most recent ended operations.
    private static void Trim()
    {
        // Only ended operations are counted and removed; running ones are never trimmed.
        var ended = _ops.Where(o => !IsActive(o)).ToList();
        if (ended.Count <= KeepHistory) return;
        // The oldest by grant time go first. Example: 45 ended operations lose the 5 granted
        // earliest, leaving 40.
        foreach (var op in ended.OrderBy(o => o.GrantedAt).Take(ended.Count - KeepHistory))
            _ops.Remove(op);
    }

    private static void Dispatch(Human target, Application pending, Company division)
    {
        // Checked once, at dispatch. A retry sizes the team as armed anyway.
        var targetOfficer = IsOfficer(target);
        // An officer or division staff suspect is briefed and sized as armed, even if the
        // application left the box unticked.
        var believedArmed = pending.Armed || targetOfficer;
        // The size follows what the team is told (believedArmed), not what is true. Victims comes
        // out as the known victim count.
        var size = Danger(believedArmed, out var victims);
        var murderer = IsMurderer(target.humanID);
        // The truth is fixed here and stored in Firearm. Arrest later compares it with
        // MarkedArmed.
        var armed = ReallyArmed(target.humanID);
        // The player's own division is preferred over the station's division, when the player has
        // one.
        var team = PickTeam(target, size, Employment.Division ?? division);

        var now = SessionData.Instance.gameTime;
        // Example assessment: believed unarmed but really armed gives Under; believed armed and
        // really unarmed gives Over; equal values give Matched.
        var op = new Operation
        {
            TargetId = target.humanID,
            TargetName = pending.TargetName,
            CaseId = pending.CaseId,
            StationId = pending.StationId,
            Danger = size,
            Victims = victims,
            Firearm = armed,
            Murderer = murderer,
            MarkedArmed = pending.Armed,
            Assessment = believedArmed == armed ? Assessment.Matched : armed ? Assessment.Under : Assessment.Over,
            Reassessed = targetOfficer && !pending.Armed,   // an officer is treated as armed anyway
            Team = team,
            State = OpState.EnRoute,
            GrantedAt = now,
            Deadline = now + Math.Max(0.1f, Plugin.Cfg.ArrestTimeoutHours.Value)
        };
        // The operation must be in _ops before PickTeam runs again for another warrant, because
        // PickTeam builds its busy list from Active.
        _ops.Add(op);
        // Trim only removes ended operations, so the new one stays.
        Trim();
        // Marks the own captain as out from now on, when they are on the team.
        CaptainLeaves(op, now);

        Plugin.Log.LogInfo($"[arrest] warrant granted for {op.TargetName}: team size {size} ({victims} known victims, marked armed {op.MarkedArmed}); " +
                           $"truth: killer {murderer}, armed {armed} -> assessment {op.Assessment}; " +
                           $"{Officers(op)} officers{(LeadingCaptain(op) != null ? " + the captain" : "")}: " +
                           string.Join(", ", team.Select(Describe)));
        SendTeam(op, target);
        // Before the letter, the player gets a short notice that lists the team names.
        Notify($"Arrest warrant for {op.TargetName} granted. Team dispatched: {TeamNames(op)}.", CustodyIcon);

        // The briefing note is added only when the player ticked armed. An officer suspect who was
        // only treated as armed gets no note.
        var briefed = op.MarkedArmed ? ", briefed that the suspect is armed" : "";
        // The captain speaks of going along only when the captain signed the letter.
        var captain = LeadingCaptain(op);
        string lead;
        // Only the captain who signed speaks of going along. Any other leader is simply listed
        // among the team.
        if (captain != null && SignedBy(division, captain))
        {
            // The own captain is left out of the list of those going along with them.
            var with = op.Team.Where(m => !IsOwnCaptain(m)).Select(MemberLink).ToList();
            lead = with.Count == 0 ? $"I'm going along myself{briefed}. "
                                   : $"I'm going along myself and leading the team: {string.Join(", ", with)}{briefed}. ";
        }
        else
            lead = $"Team dispatched: {(team.Count == 0 ? "the duty patrol" : string.Join(", ", team.Select(MemberLink)))}{briefed}. ";

        // OneOfOurs adds text only when the suspect works for a division, and each of its lines
        // ends with a space so it joins straight onto lead.
        Letter(division,
            $"Arrest warrant for {MailLinks.Citizen(target, op.TargetName)} granted. {OneOfOurs(target, division, granted: true)}{lead}" +
            "You don't need to be there; I'll let you know when the suspect is in custody.",
            "arrest warrant for " + op.TargetName);
    }

    // A line for the captain's letter when the suspect is an officer themselves.
    private static string OneOfOurs(Human target, Company division, bool granted)
    {
        // Returns an empty string unless the suspect's employer is a division.
        var employer = target.job?.employer;
        if (employer == null || !Divisions.IsDivision(employer)) return "";

        // Whether the suspect works for the same division that issued the warrant. Without a
        // division, it is never the same.
        var ours = division != null && employer.companyID == division.companyID;
        // The tone of the line follows the division director, not the reviewer.
        var voice = CaptainVoice.Of(division?.director);
        var link = MailLinks.Division(employer, "Enforcer Division");

        if (granted)
        {
            // CaptainVoice.Pick gets one array of lines for each of the six tones.
            if (!ours)
                return CaptainVoice.Pick(voice,
                    new[] { "This is an officer of " + link + ". Their captain has been told; it won't make us any friends over there. " },
                    new[] { "An officer of " + link + ". Their captain has been told. Hard news to get. " },
                    new[] { "This is an officer of " + link + ". I called their captain myself; it's a hard thing to hear about one of your own. " },
                    new[] { "This is an officer of " + link + ". Their captain has been told, and I expect the phone won't stop ringing. " },
                    new[] { "The suspect is an officer of " + link + ". Their captain has been notified, as required. " },
                    new[] { "This is an officer of " + link + ". I've told their captain; I expect our holiday cards are cancelled. " });
            return CaptainVoice.Pick(voice,
                new[] { "I don't like signing this one. That's one of our own officers, and everyone here will know by tonight. " },
                new[] { "One of our own officers. I signed it anyway. Didn't enjoy it. " },
                new[] { "This one hurt to sign. That's one of our own officers, someone we all worked with. Go easy on the office. " },
                new[] { "I had to read the name twice. One of our own officers. Everyone here will know by tonight, and I don't know what I'll say to them. " },
                new[] { "Note that the suspect is an officer of this division. The usual procedure applies, badge or no badge. " },
                new[] { "A warrant for one of our own officers. Somewhere a recruitment poster just peeled off the wall. Everyone here will know by tonight. " });
        }

        // These lines are for the custody notice (granted is false): the badge goes back to
        // another division, or sits on the captain's desk for our own.
        if (!ours)
            return CaptainVoice.Pick(voice,
                new[] { link + " has their badge back. " },
                new[] { link + " has their badge back. " },
                new[] { link + " has their badge back. Rough day over there. " },
                new[] { link + " has their badge back. They're not happy with us. " },
                new[] { "Their badge has been returned to " + link + ". " },
                new[] { link + " has their badge back. I resisted the urge to gift-wrap it. " });
        return CaptainVoice.Pick(voice,
            new[] { "Their badge and keys are on my desk. Keep it to yourself in the office for now. " },
            new[] { "Their badge and keys are on my desk. Not a word in the office. " },
            new[] { "Their badge and keys are on my desk. It's a bad day for all of us; keep it to yourself in the office for now. " },
            new[] { "Their badge and keys are on my desk and I can't stop looking at them. Keep it to yourself in the office, please. " },
            new[] { "Their badge and keys have been surrendered to me. Don't discuss it in the office until the case is closed. " },
            new[] { "Their badge and keys are on my desk. Keep it to yourself in the office for now; the coffee machine gossips enough. " });
    }

    /// <summary>
    /// Examples: an empty team reads "the duty patrol"; a leader with two others reads "Captain A
    /// leading B, C"; a leader alone reads "Captain A alone"; no leader gives a plain list.
    /// </summary>
    private static string TeamNames(Operation op)
    {
        if (op.Team.Count == 0) return "the duty patrol";
        var lead = LeadingCaptain(op);
        var others = op.Team.Where(m => !m.Leads).Select(m => m.Name).ToList();
        if (lead == null) return string.Join(", ", others);
        if (others.Count != 0) return "Captain " + lead.Name + " leading " + string.Join(", ", others);
        return "Captain " + lead.Name + " alone";
    }

    // Whether the member is the one who signed the warrant.
    private static bool SignedBy(Company division, Member m)
    {
        // This uses the same reviewer-then-director order as Letter, so it is true exactly when
        // the member is the person who signs the letter.
        var signer = _reviewer ?? division?.director;
        return signer != null && signer.humanID == m.HumanId;
    }

    /// <summary>
    /// Example: "Jo (Central, helping, emergency shift, captain)". A leader shows "captain,
    /// leading" instead of "captain".
    /// </summary>
    private static string Describe(Member m) =>
        $"{m.Name} ({m.Division}{(m.OwnDivision ? "" : ", helping")}{(m.Emergency ? ", emergency shift" : "")}{(m.Leads ? ", captain, leading" : m.Captain ? ", captain" : "")})";

    private static void TickOperations(float now)
    {
        // Runs at most once every TickSeconds of real time. The check uses Time.unscaledTime,
        // while each handler is given game time.
        if (Time.unscaledTime < _nextOpTick) return;
        _nextOpTick = Time.unscaledTime + TickSeconds;
        if (_ops.Count == 0) return;

        // The after-load pass runs on the first gated tick after _afterLoadAt and is used up at
        // once, so it happens a single time.
        var afterLoad = _afterLoadAt >= 0f && Time.unscaledTime >= _afterLoadAt;
        if (afterLoad) _afterLoadAt = -1f;

        // The loop runs over a copy, because End calls Trim, which removes items from _ops while
        // the loop is still going.
        foreach (var op in _ops.Where(IsActive).ToList())
        {
            try
            {
                // During the after-load pass, AfterLoad stands in for the state handler on this
                // tick. Each operation's exception is caught on its own, so one failure does not
                // stop the rest.
                if (afterLoad) AfterLoad(op);
                else if (op.State == OpState.EnRoute) TickEnRoute(op, now);
                else if (op.State == OpState.Regrouping) TickRegroup(op, now);
                else TickCustody(op, now);
            }
            catch (Exception e) { Plugin.Log.LogError($"[arrest] operation against {op.TargetName}: {e}"); }
        }
    }

    private static void TickEnRoute(Operation op, float now)
    {
        // A suspect who is dead, gone or missing calls the operation off, and the team stands down
        // first.
        var target = HumanById(op.TargetId);
        if (target == null || target.isDead || target.removedFromWorld)
        {
            EndTeamGoals(op);
            End(op, OpState.CalledOff, "the suspect is dead or gone");
            Notify("Arrest of " + op.TargetName + " called off.", InterfaceControls.Icon.user_backgroundcheck);
            return;
        }

        var at = target.currentGameLocation;
        // Destination can differ from the suspect's own location, and it is null while the suspect
        // has none.
        var dest = Destination(target);
        if (dest != null)
        {
            // Redispatches when needed. Otherwise it logs goals once if asked and puts back any
            // response goal that was lost.
            if (NeedsRedispatch(op, target, dest))
                SendTeam(op, target);
            else
            {
                if (_reportGoals.Remove(op.Id)) ReportGoals(op, "after dispatch");
                KeepResponding(op, dest);
            }
        }

        // able counts team members who are alive. arrived counts those who are at the suspect on
        // this tick, while m.Arrived keeps the flag from earlier ticks.
        var arrived = 0;
        var able = 0;
        foreach (var m in op.Team)
        {
            var h = HumanById(m.HumanId);
            if (h == null || h.isDead) continue;
            able++;
            // Nobody counts as arrived while the suspect has no location.
            if (at != null && Reached(h, target))
            {
                if (!m.Arrived)
                    Plugin.Log.LogInfo($"[arrest] {m.Name} reached {op.TargetName} at {at.name} (current goal {(h.ai != null ? CurrentGoal(h.ai) : "none")})");
                m.Arrived = true;
                arrived++;
            }
        }

        // Everyone alive must be at the suspect. Example: a team of three with one dead and two
        // arrived arrests. With no living member, 0 >= 0 holds and the arrest goes through as soon
        // as the suspect has a location.
        if (at != null && arrived >= able)
        {
            Arrest(op, target, $"{arrived} of the team reached the suspect at {at.name}");
            return;
        }

        // At the deadline the arrest happens even if the team is not there. Stragglers are first
        // moved next to a suspect who has a location.
        if (now >= op.Deadline)
        {
            op.TimedOut = true;
            if (at != null) BringTeam(op, at);
            Arrest(op, target, "timeout");
        }
    }

    // When the deadline passes, those still on the way are put beside the suspect.
    private static void BringTeam(Operation op, NewGameLocation place)
    {
        // Members who already arrived stay where they are. Each teleport is tried on its own, so
        // one failure does not stop the rest.
        foreach (var m in op.Team)
        {
            if (m.Arrived) continue;
            try
            {
                var h = HumanById(m.HumanId);
                if (h == null || h.isDead) continue;
                // When the game finds no safe node at that place, the member is left where they
                // are.
                var node = h.FindSafeTeleport(place, false, true);
                if (node == null)
                {
                    Debug("no safe spot for " + m.Name + " at " + place.name);
                    continue;
                }
                h.Teleport(node, null, true, false, true);
                Debug(m.Name + " teleported to " + place.name + " (timeout)");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[arrest] could not bring {m.Name} to the suspect: {e.Message}"); }
        }
    }

    private static void EndTeamGoals(Operation op)
    {
        // The captain comes back the moment the team stands down, whatever happens to the
        // operation next.
        CaptainReturns(op, SessionData.Instance.gameTime);
        foreach (var m in op.Team)
        {
            try
            {
                // Clearing the wake and loss records means a later team starts with fresh counts
                // for these people.
                _waking.Remove(m.HumanId);
                _lost.Remove(m.HumanId);
                var h = HumanById(m.HumanId);
                // DropGoal clears the _goals entry too. When the citizen cannot be found, the
                // entry is removed directly.
                if (h != null) DropGoal(h);
                else _goals.Remove(m.HumanId);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[arrest] could not stand {m.Name} down: {e.Message}"); }
        }
        // The dispatch record and the pending goal report go with the team.
        _dispatchedTo.Remove(op.Id);
        _reportGoals.Remove(op.Id);
        Debug("team for " + op.TargetName + " stood down");
    }

    /// <summary>
    /// Ends the team's goals first, then either fails the attempt or takes the suspect into
    /// custody. It sends the notice and custody letter unless quiet is set.
    /// </summary>
    private static void Arrest(Operation op, Human target, string why, bool quiet = false)
    {
        Plugin.Log.LogInfo($"[arrest] arresting {op.TargetName}: {why}");
        EndTeamGoals(op);

        // A suspect who is already restrained cannot surprise the team.
        var wasRestrained = target.ai?.restrained ?? false;
        var injured = new List<Member>();
        // The surprise roll happens only when the suspect really has a gun that the application
        // did not mark and nobody reassessed.
        var surprised = !wasRestrained && op.Firearm && !op.MarkedArmed && !op.Reassessed;
        if (surprised)
        {
            injured = RollInjuries(op);
            // The fail chance comes from config, clamped to 0..1. Injuries are rolled before it,
            // so a failed arrest can hurt people too.
            var failed = Dice.NextDouble() < Math.Clamp(Plugin.Cfg.ArrestFailChance.Value, 0f, 1f);
            Plugin.Log.LogInfo($"[arrest] {op.TargetName} was armed and the team wasn't warned: {injured.Count} hurt, arrest {(failed ? "failed" : "made anyway")}");
            if (failed)
            {
                // Ratings are updated for the failure. Fail then moves the team out and schedules
                // a retry, and no custody letter is sent.
                Ratings.Injured(op, injured);
                Fail(op, target, injured);
                return;
            }
        }

        // The suspect is held where they stand, so no hold address or room is kept.
        op.HoldAddressId = -1;
        op.HoldRoomId = -1;
        op.HoldName = "";
        var place = target.currentGameLocation?.name ?? "";
        Plugin.Log.LogInfo($"[arrest] {op.TargetName} {(wasRestrained ? "was already restrained" : "restrained")} where they are{(place.Length > 0 ? " (" + place + ")" : "")}");
        Restrain(target);
        op.State = OpState.InCustody;
        // Hold expiry and TeamOf's one-hour window are measured from this time.
        op.ArrestedAt = SessionData.Instance.gameTime;
        Ratings.Arrested(op, injured);
        // A full refresh, so the arrest question is re-evaluated and logged right away.
        MarkArrestQuestion(op, target, true);
        if (quiet) return;

        var division = Warrants.Division(op.StationId);
        var leader = LeadingCaptain(op);
        // A captain from another division who led the arrest signs the custody letter. The finally
        // block below resets _reviewer afterwards.
        if (leader != null && !leader.OwnDivision) _reviewer = HumanById(leader.HumanId);
        try
        {
            string team;
            // A signing leader describes the arrest in the first person. Otherwise the whole team
            // is listed, or nothing is said when the team was empty.
            if (leader != null && SignedBy(division, leader))
            {
                var others = op.Team.Where(m => !m.Leads).Select(MemberLink).ToList();
                team = others.Count == 0 ? " I made the arrest myself." : " I led the team: " + string.Join(", ", others) + ".";
            }
            else
                team = op.Team.Count == 0 ? "" : " Arrested by " + string.Join(", ", op.Team.Select(MemberLink)) + ".";

            var loc = target.currentGameLocation;
            var taken = loc == null ? "" : " Taken at " + MailLinks.PlaceLink(loc, loc.name) + ".";
            var home = target.home;
            var searchGranted = false;
            // A failure to grant the search warrant is logged and treated as no warrant, so the
            // custody letter still goes out.
            try { searchGranted = Warrants.GrantForArrest(home, division, op.TargetName, _reviewer); }
            catch (Exception e) { Plugin.Log.LogWarning($"[arrest] could not grant a search warrant for {op.TargetName}'s home: {e.Message}"); }
            var search = searchGranted && home != null
                ? "I've signed a search warrant for their home at " + MailLinks.AddressLink(home) + "; it's in your vmail. "
                : "";

            Notify("Suspect " + op.TargetName + " is in custody.", CustodyIcon);
            // The custody letter states the hold time from HoldText and appends the suspect search
            // lines.
            Letter(division,
                $"Suspect {MailLinks.Citizen(target, op.TargetName)} is in custody.{taken}{team} {OneOfOurs(target, division, false)}{search}We can hold them for {HoldText()}; hand the case in before then.",
                "custody notice for " + op.TargetName, SuspectSearch.Lines(target));
        }
        finally { _reviewer = null; }

        // After an unwarned gun, a memo still follows the custody letter. Its title depends on
        // whether anyone was hurt.
        if (surprised)
            Captain.Memo(injured.Count > 0 ? "Injured officers" : "Unmarked gun", InjuredText(op, target, injured, false), true, null);
    }

    // Up to two of the team, those who got there first, are shot and go on sick leave.
    private static List<Member> RollInjuries(Operation op)
    {
        var hurt = new List<Member>();
        // Only living members who are not extra can be shot. Those who arrived come first, and the
        // random sort shuffles the order within each group.
        var candidates = op.Team
            .Where(m => !m.Extra)
            .Where(m =>
            {
                var h = HumanById(m.HumanId);
                return h != null && !h.isDead;
            })
            .OrderByDescending(m => m.Arrived)
            .ThenBy(_ => Dice.Next())
            .ToList();
        // With no candidates, or when the first roll misses, nobody is hurt.
        if (candidates.Count == 0) return hurt;
        if (Dice.NextDouble() >= Math.Clamp(Plugin.Cfg.ArrestInjuryChance.Value, 0f, 1f)) return hurt;

        hurt.Add(candidates[0]);
        // The second injury needs its own roll and a second candidate.
        if (candidates.Count > 1 && Dice.NextDouble() < Math.Clamp(Plugin.Cfg.ArrestSecondInjuryChance.Value, 0f, 1f))
            hurt.Add(candidates[1]);

        foreach (var m in hurt)
        {
            m.Injured = true;
            var h = HumanById(m.HumanId);
            // Sick leave starts only for members who can still be found, but Injured is set either
            // way.
            if (h != null) SickLeave.Start(h, "hurt arresting " + op.TargetName);
        }
        return hurt;
    }

    private static void Fail(Operation op, Human target, List<Member> injured)
    {
        var now = SessionData.Instance.gameTime;
        // FailedTeam keeps growing, so after two failures it holds both teams in order.
        op.FailedTeam ??= new List<Member>();
        op.FailedTeam.AddRange(op.Team);
        op.Team = new List<Member>();
        // From now on the target is treated as armed, so later arrests skip the surprise roll.
        op.Reassessed = true;
        op.State = OpState.Regrouping;
        // The retry waits at least 0.1 game hours. Example: a failure at 50.0 with
        // ArrestRetryHours of 3 retries at 53.0.
        op.RetryAt = now + Math.Max(0.1f, Plugin.Cfg.ArrestRetryHours.Value);
        // The dispatch record is dropped so the next team starts fresh.
        _dispatchedTo.Remove(op.Id);

        Plugin.Log.LogInfo($"[arrest] attempt {op.Attempts} on {op.TargetName} failed; the captain re-assesses (armed) and tries again at {op.RetryAt:0.##}");
        Notify("The arrest of " + op.TargetName + " failed: the suspect was armed.", InterfaceControls.Icon.user_backgroundcheck);
        Captain.Memo("Failed arrest", InjuredText(op, target, injured, true), true, null);
    }

    private static string InjuredText(Operation op, Human target, List<Member> injured, bool failed)
    {
        var voice = CaptainVoice.Current();
        var who = MailLinks.Citizen(target, op.TargetName);
        // The sick-leave sentence names one or two people. RollInjuries never returns more than
        // two.
        var hurt = injured.Count == 0 ? ""
            : injured.Count == 1 ? MemberLink(injured[0]) + " got shot and is on sick leave for " + LeaveDaysText() + ". "
            : $"{MemberLink(injured[0])} and {MemberLink(injured[1])} got shot and are on sick leave for {LeaveDaysText()}. ";

        // An extra line is added when any hurt member belongs to the captain's own division.
        if (injured.Any(m => m.OwnDivision))
            hurt += CaptainVoice.Pick(voice,
                new[] { "Those are my people, |receiver.casualname|. ", "I'll be the one telling their family. " },
                new[] { "Those are my people. ", "I'll be telling their family. Hard call to make. " },
                new[] { "Those are my people, |receiver.casualname|. I was at the hospital half the night. ", "I'll be the one telling their family, and I don't know how. " },
                new[] { "Those are my people, |receiver.casualname|. My hands are still shaking. ", "I have to call their family. I keep picking up the phone and putting it down. " },
                new[] { "Those are officers of this division, |receiver.casualname|. ", "I'll be the one notifying their family, as the regulations require. " },
                new[] { "Those are my people, |receiver.casualname|. I've known them longer than I've known you. ", "I'll be the one telling their family. After that I'll be in my office with the door shut for a while. " });

        if (failed)
        {
            // The retry time is written as a day and a clock time, and every failure line uses it.
            var when = Shifts.Day(op.RetryAt) + " at " + Shifts.Clock(op.RetryAt);
            return CaptainVoice.Pick(voice,
                new[]
                {
                    $"|receiver.casualname|, {who} was armed and we walked in blind. {hurt}The arrest failed. I'm sending a bigger team {when}. Next time the application says so.",
                    $"|receiver.casualname|, your application didn't say {who} had a gun. {who} did. {hurt}We didn't get the suspect. Second team goes in {when}, briefed properly this time.",
                    $"|receiver.casualname|, that arrest was a mess. {who} opened fire on a team that wasn't expecting it. {hurt}We'll try again {when}. Mark an armed suspect as armed.",
                },
                new[]
                {
                    $"|receiver.casualname|. {who} was armed. Your application wasn't. {hurt}Arrest failed. Bigger team {when}. Don't do this again.",
                    $"|receiver.casualname|, we walked into {who}'s gun because of your paperwork. {hurt}No arrest. Second team {when}.",
                },
                new[]
                {
                    $"|receiver.casualname|, it went wrong. {who} had a gun and the team didn't know. {hurt}We didn't get the suspect. I'm sending a bigger team {when}. Please, next time, put it on the application. You had me worried.",
                    $"|receiver.casualname|, {who} opened fire on the team. {hurt}The arrest failed. We go again {when}, with everyone briefed. I know you didn't mean it, but mark an armed suspect as armed.",
                },
                new[]
                {
                    $"|receiver.casualname|, {who} had a gun. A gun! Nobody told us. {hurt}The arrest failed and I'm still shaking. Bigger team {when}. Please, please mark it next time.",
                    $"|receiver.casualname|, I heard the shots over the radio. {who} was armed and we went in blind. {hurt}We didn't get the suspect. I'm sending more people {when}. I can't go through that twice.",
                },
                new[]
                {
                    $"|receiver.casualname|, the application for {who} did not state that the suspect was armed. The suspect was. {hurt}The arrest failed. A reinforced team goes in {when}, briefed for an armed suspect. Complete the form properly.",
                    $"|receiver.casualname|, procedure exists for a reason. {who} was armed and the team went in under unarmed rules. {hurt}No arrest. Second attempt {when}, under armed rules.",
                },
                new[]
                {
                    $"|receiver.casualname|, one small detail your application left out: {who} had a gun. {who} didn't forget. {hurt}The arrest failed. A bigger team goes in {when}, and this time they'll know. Tick the box next time; it's right there on the form.",
                    $"|receiver.casualname|, {who} was armed, and the team found out the loud way. {hurt}No arrest. We go again {when}, briefed properly. Surprises are lovely at birthdays. Not at doors.",
                });
        }

        // Armed, arrest made, nobody hurt.
        if (injured.Count == 0)
            return CaptainVoice.Pick(voice,
                new[]
                {
                    "|receiver.casualname|, about " + who + ": nobody got hurt, no thanks to you. The suspect had a gun and your application didn't say so. Finding that out is your job, detective.",
                    "|receiver.casualname|, " + who + " was armed, which I had to learn at the door. We were lucky. Don't make me rely on luck again.",
                },
                new[]
                {
                    "|receiver.casualname|. " + who + " had a gun. Your application didn't. Nobody hurt. Good. Mark the gun next time.",
                    "|receiver.casualname|, " + who + " was armed. I found out at the door. Check next time. I want everyone home.",
                },
                new[]
                {
                    "|receiver.casualname|, about " + who + ": everyone's fine, thank God. But the suspect had a gun and we didn't know. You had me worried. Check next time, for all our sakes.",
                    "|receiver.casualname|, " + who + " was armed. We got lucky, and I'd rather not have to. Put it on the application next time.",
                },
                new[]
                {
                    "|receiver.casualname|, " + who + " had a gun. I only saw it at the door. Nobody got hurt, but I keep thinking about how close that was.",
                    "|receiver.casualname|, about " + who + ": armed. Nobody told us. We were lucky. I haven't calmed down yet.",
                },
                new[]
                {
                    "|receiver.casualname|, the application for " + who + " did not state that the suspect was armed. The suspect was. Nobody was hurt. Assessing the threat is part of the application, not optional.",
                    "|receiver.casualname|, for your file: " + who + " was armed and the application said otherwise. No injuries. This goes on the record.",
                },
                new[]
                {
                    "|receiver.casualname|, fun fact about " + who + ": armed. Your application had other ideas. Nobody got hurt, so I'll spare you the speech. Mostly. Check for a gun next time.",
                    "|receiver.casualname|, " + who + " had a gun, which I learned at the door, my least favourite place to learn things. Nobody hurt. Put it on the application next time.",
                });

        // Arrest made, but at least one member was hurt. The hurt text is spliced in ahead of the
        // rebuke.
        return CaptainVoice.Pick(voice,
            new[]
            {
                "|receiver.casualname|, we got " + who + ", but the suspect was armed and nobody warned the team. " + hurt + "Put it on the application next time.",
                $"|receiver.casualname|, {who} cost us. {hurt}Your application didn't mention a gun.",
            },
            new[]
            {
                $"|receiver.casualname|. We got {who}. The team got shot at. {hurt}Your application said nothing about a gun.",
                $"|receiver.casualname|, {who} cost us. {hurt}Mark the gun next time. I mean it.",
            },
            new[]
            {
                $"|receiver.casualname|, we got {who}, but it wasn't clean. {hurt}The suspect was armed and the team didn't know. Please put it on the application next time.",
                $"|receiver.casualname|, {who} is in custody, but at a price. {hurt}I'm not angry so much as sick about it. Check for a gun.",
            },
            new[]
            {
                $"|receiver.casualname|, we got {who}, but there was shooting. {hurt}Nobody warned the team. I can't stop going over it.",
                $"|receiver.casualname|, {who} cost us. {hurt}Your application didn't mention a gun, and I didn't check. I should have checked.",
            },
            new[]
            {
                $"|receiver.casualname|, {who} is in custody. {hurt}The application did not state that the suspect was armed. There will be a review.",
                $"|receiver.casualname|, the arrest of {who} is complete. {hurt}The threat assessment on your application was wrong. Fill it in properly.",
            },
            new[]
            {
                "|receiver.casualname|, we got " + who + ". The suspect also got a few shots off, which wasn't on anyone's card. " + hurt + "No jokes from me about that part. Mark the gun next time.",
                $"|receiver.casualname|, {who} is in custody. {hurt}Your application forgot the gun. The gun didn't forget us. Put it on the form next time.",
            });
    }

    /// <summary>
    /// Falls back to the saved name when the member can no longer be found.
    /// </summary>
    private static string MemberLink(Member m)
    {
        var h = HumanById(m.HumanId);
        if (h is null) return m.Name;
        return MailLinks.Citizen(h, m.Name);
    }

    private static string HoldText()
    {
        // The hold is at least 0.1 days. Example outputs: 1 gives "a day"; 0.5 gives "12 hours"; 0
        // becomes 0.1 and gives "2 hours"; 2.5 gives "2.5 days".
        var days = Math.Max(0.1f, Plugin.Cfg.ArrestHoldDays.Value);
        if (Math.Abs(days - 1f) < 0.01f) return "a day";
        if (days < 1f) return $"{days * 24f:0} hours";
        return $"{days:0.#} days";
    }

    private static string LeaveDaysText()
    {
        // Examples: 7 gives "a week"; 1 gives "1 day"; 3 gives "3 days".
        var days = Math.Max(0.1f, Plugin.Cfg.ArrestLeaveDays.Value);
        if (Math.Abs(days - 7f) < 0.01f) return "a week";
        return $"{days:0.#} day{(Math.Abs(days - 1f) < 0.01f ? "" : "s")}";
    }

    // After a failed arrest: a bigger team, treated as armed, once the retry time comes.
    private static void TickRegroup(Operation op, float now)
    {
        // The suspect's death or disappearance ends the wait as called off. No team is out, so
        // there are no goals to end.
        var target = HumanById(op.TargetId);
        if (target == null || target.isDead || target.removedFromWorld)
        {
            End(op, OpState.CalledOff, "the suspect is dead or gone");
            Notify("Arrest of " + op.TargetName + " called off.", InterfaceControls.Icon.user_backgroundcheck);
            return;
        }
        // Nothing happens before the retry time.
        if (now < op.RetryAt) return;

        // The new team is always sized as armed.
        var size = Danger(true, out var victims);
        var leader = op.FailedTeam?.LastOrDefault(m => m.Leads);
        // A previous leader from another division leads again only while the own captain is not
        // in. Otherwise PickTeam chooses normally.
        var lead = leader != null && !leader.OwnDivision && !Captain.In(now) ? HumanById(leader.HumanId) : null;
        var team = PickTeam(target, size, Employment.Division ?? Warrants.Division(op.StationId), lead);

        // The operation returns to EnRoute with a new deadline, and its grant time is left
        // unchanged.
        op.Attempts++;
        op.Danger = size;
        op.Victims = victims;
        op.Team = team;
        op.State = OpState.EnRoute;
        op.RetryAt = -1f;
        op.Deadline = now + Math.Max(0.1f, Plugin.Cfg.ArrestTimeoutHours.Value);
        // If the new team includes the own captain, a new away interval opens, because Fail closed
        // none and End has not run.
        CaptainLeaves(op, now);

        Plugin.Log.LogInfo($"[arrest] attempt {op.Attempts} on {op.TargetName}: {Officers(op)} officers{(LeadingCaptain(op) != null ? " + the captain" : "")} " +
            $"(size {size}, treated as armed): " + string.Join(", ", team.Select(Describe)));
        SendTeam(op, target);
        Notify($"Second arrest team sent for {op.TargetName}: {TeamNames(op)}.", TeamIcon);
    }

    private static void Restrain(Human target)
    {
        // Citizens without AI are skipped.
        var ai = target.ai;
        if (ai == null) return;
        if (!ai.restrained)
        {
            // SetRestrained is called only when the suspect is not already restrained.
            ai.SetRestrained(true, Big);
            Debug(target.GetCitizenName() + " restrained");
        }
        // Runs on every custody tick. Example: a restrainTime of 30000 is raised back to 100000,
        // while 60000 is left alone.
        if (ai.restrainTime < 50000f) ai.restrainTime = Big;
    }

    // Ticks the arrest question on the case's Resolution Form while the suspect is held.
    private static void MarkArrestQuestion(Operation op, Human target, bool full)
    {
        // Errors are logged and swallowed, so a form problem never stops the custody tick.
        try
        {
            // An operation without a case id uses the murder controller's active case.
            var c = op.CaseId.HasValue ? ResolveForm.ById(op.CaseId) : MurderController.Instance?.currentActiveCase;
            if (c == null)
            {
                if (full) Debug("no open case for " + op.TargetName + ": arrest question not updated");
                return;
            }

            var question = ResolveForm.ArrestQuestion(c);
            if (question == null)
            {
                if (full) Debug($"case {c.id} has no arrest question");
                return;
            }

            // In a light (not full) check, a question that is already valid is only recorded and
            // is not refreshed.
            if (!full && question.isValid)
            {
                _questionValid[op.Id] = true;
                return;
            }

            // A null result counts as not ticked.
            var ticked = ResolveForm.RefreshArrestQuestion(c, full) == true;
            // A full check always logs. A light check logs only when the ticked state changed or
            // was not known before.
            if (full || !_questionValid.TryGetValue(op.Id, out var was) || was != ticked)
            {
                var read = ResolveForm.Read(c);
                var named = read.Human != null ? read.Human.GetCitizenName() : read.State.ToString().ToLowerInvariant();
                Plugin.Log.LogInfo($"[arrest] Resolution Form of case {c.id}: arrest question {(ticked ? "ticked" : "not ticked")} " +
                    $"(form names {named}, we hold {op.TargetName}, restrained {target.ai?.restrained ?? false})");
            }
            _questionValid[op.Id] = ticked;
        }
        catch (Exception e) { Plugin.Log.LogError($"[arrest] could not update the arrest question for {op.TargetName}: {e}"); }
    }

    private static void TickCustody(Operation op, float now)
    {
        // A missing, removed or dead suspect ends custody. The branch below decides between
        // convicted and called off.
        var target = HumanById(op.TargetId);
        if (target == null || target.removedFromWorld || target.isDead)
        {
            // A suspect removed from the world counts as convicted. A dead suspect counts as
            // convicted only if the AI reports a conviction.
            var convicted = target is not null && (target.ai?.isConvicted == true || target.removedFromWorld);
            End(op, convicted ? OpState.Convicted : OpState.CalledOff,
                target?.isDead == true && !target.removedFromWorld ? "died in custody" : "taken off the streets");
            return;
        }

        // The hold in game hours is 24 times ArrestHoldDays (at least 0.1). Example: arrested at
        // 100 with 2 days, released at 148.
        if (now >= op.ArrestedAt + 24f * Math.Max(0.1f, Plugin.Cfg.ArrestHoldDays.Value))
        {
            Release(op, target, "hold expired", "we couldn't hold them any longer without the case closed.");
            return;
        }

        // The restraint is put back on every tick so the suspect stays held, and the arrest
        // question gets a light check.
        Restrain(target);
        MarkArrestQuestion(op, target, false);
    }

    // A team on its way when the game was saved finishes the arrest at once.
    private static void AfterLoad(Operation op)
    {
        // A suspect who cannot be found is only logged. The operation stays active, and the normal
        // handlers take over from the next tick.
        var target = HumanById(op.TargetId);
        if (target == null)
        {
            Plugin.Log.LogWarning($"[arrest] after load: {op.TargetName} (human {op.TargetId}) not found");
            return;
        }

        // A regrouping operation keeps waiting for RetryAt.
        if (op.State == OpState.Regrouping)
        {
            Plugin.Log.LogInfo($"[arrest] after load: regrouping for another go at {op.TargetName} at {op.RetryAt:0.##}");
            return;
        }

        if (op.State == OpState.EnRoute)
        {
            Plugin.Log.LogInfo($"[arrest] after load: the team was on its way to {op.TargetName}, finishing the arrest off-screen");
            // A team that was on its way at save time is not sent again. The arrest is completed
            // at once, including the surprise roll.
            Arrest(op, target, "finished off-screen after loading");
            return;
        }

        // For an operation already in custody, the team goals left over from before the save are
        // cleared, the restraint is put back, and the question gets a full check.
        Plugin.Log.LogInfo($"[arrest] after load: {op.TargetName} in custody; the game kept the restraint: {target.ai?.restrained ?? false}");
        EndTeamGoals(op);
        Restrain(target);
        MarkArrestQuestion(op, target, true);
    }

    private static void End(Operation op, OpState state, string outcome)
    {
        // End closes the captain's away interval itself, so the paths that skip EndTeamGoals still
        // bring the captain back.
        CaptainReturns(op, SessionData.Instance.gameTime);
        op.State = state;
        op.EndedAt = SessionData.Instance.gameTime;
        op.Outcome = outcome;
        _dispatchedTo.Remove(op.Id);
        Plugin.Log.LogInfo($"[arrest] operation against {op.TargetName} ended: {state} ({outcome})");
        // Trim runs after EndedAt is set, so this operation can now be trimmed.
        Trim();
    }

    private static void Release(Operation op, Human target, string outcome, string why)
    {
        try
        {
            // Only a suspect who is still restrained is freed. A release error is logged, and the
            // operation ends anyway.
            if (target.ai != null && target.ai.restrained)
                target.ai.SetRestrained(false, 0f);
            Debug(op.TargetName + " released where they are");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[arrest] could not release {op.TargetName} cleanly: {e.Message}"); }

        End(op, OpState.Released, outcome);
        Notify(op.TargetName + " has been released.", InterfaceControls.Icon.user_backgroundcheck);

        var who = MailLinks.Citizen(target, op.TargetName);
        // This Pick call is given no tone, unlike the other letters.
        Captain.Memo("Released", CaptainVoice.Pick(
            new[] { "|receiver.casualname|, we had to let " + who + " go: " + why },
            new[]
            {
                "|receiver.casualname|. " + who + " walked: " + why,
                "|receiver.casualname|, " + who + " is back on the street: " + why,
            },
            new[]
            {
                $"|receiver.casualname|, I'm sorry, we had to let {who} go: {why} We'll get there.",
                $"|receiver.casualname|, {who} is out, I'm afraid: {why} Don't take it too hard.",
            },
            new[]
            {
                $"|receiver.casualname|, we had to let {who} go: {why} I hope to God we haven't just let the killer walk.",
                $"|receiver.casualname|, {who} walked out an hour ago: {why} I don't like it.",
            },
            new[]
            {
                "|receiver.casualname|, " + who + " has been released: " + why,
                "|receiver.casualname|, for your records: " + who + " has been released. Reason: " + why,
            },
            new[]
            {
                $"|receiver.casualname|, we had to let {who} go: {why} Bit awkward. I held the door, for old times' sake.",
                $"|receiver.casualname|, {who} is a free citizen again: {why} Don't worry, I didn't apologise. Much.",
            }), true, null);
    }

    // A handed-in case calls off the teams still working on it and settles those in custody.
    public static void OnCaseResolved(Case c)
    {
        // Story and murder cases also close operations that carry no case id.
        var murderCase = c.caseType == MurderCaseType || c.caseType == StoryCaseType;
        foreach (var op in Active.ToList())
        {
            // An operation with a case id is concerned only with that case.
            var concerned = op.CaseId.HasValue ? op.CaseId == c.id : murderCase;
            if (!concerned) continue;
            try
            {
                var target = HumanById(op.TargetId);
                // A team still on the way, or waiting to retry, is called off.
                if (op.State == OpState.EnRoute || op.State == OpState.Regrouping)
                {
                    EndTeamGoals(op);
                    End(op, OpState.CalledOff, "case closed before the arrest");
                    Notify("Arrest of " + op.TargetName + " called off: case closed.", InterfaceControls.Icon.user_backgroundcheck);
                    continue;
                }
                // A suspect who is gone or convicted ends as convicted. A suspect still held
                // without a conviction is released.
                if (target == null || target.removedFromWorld || (target.ai?.isConvicted ?? false))
                {
                    End(op, OpState.Convicted, "convicted when the case was handed in");
                    continue;
                }
                Release(op, target, "case closed without a conviction", "the case is closed and nothing in it puts them away.");
            }
            catch (Exception e) { Plugin.Log.LogError($"[arrest] case resolved, operation against {op.TargetName}: {e}"); }
        }
    }

    // The operation a person is on the team of, until an hour after the arrest.
    public static (Operation, Member)? TeamOf(int humanId, float now)
    {
        // Members of a regrouping operation are never returned, because its Team is the empty list
        // that Fail left.
        foreach (var op in Active)
        {
            if (op.State == OpState.Regrouping) continue;
            // Once the hour after the arrest has passed, the team no longer counts.
            if (op.State == OpState.InCustody && now > op.ArrestedAt + TeamAfterArrestHours) continue;
            foreach (var m in op.Team)
                if (m.HumanId == humanId) return (op, m);
        }
        return null;
    }

    /// <summary>
    /// Anything other than the five named states, which in practice is CalledOff, reads as "called
    /// off".
    /// </summary>
    public static string StateText(Operation op) => op.State switch
    {
        OpState.EnRoute => "en route",
        OpState.InCustody => "arrested",
        OpState.Released => "released",
        OpState.Convicted => "convicted",
        OpState.Regrouping => "regrouping",
        _ => "called off",
    };

    // A copy of the game's enforcer response goal at a fixed priority, not saved with the game.
    private static AIGoalPreset GoalPreset()
    {
        // The copy is made once and then cached. After one failure, null is returned for good and
        // callers use patrol instead.
        if (_goalPreset != null) return _goalPreset;
        if (_goalPresetFailed) return null;
        try
        {
            var source = RoutineControls.Instance?.enforcerResponse;
            if (source == null)
            {
                _goalPresetFailed = true;
                Plugin.Log.LogWarning("[arrest] no enforcer response goal in RoutineControls; the team will patrol instead");
                return null;
            }

            // Instantiate copies the game's own response preset, so the original is never changed.
            var copy = UnityEngine.Object.Instantiate(source);
            copy.name = GoalName;
            copy.presetName = GoalName;
            copy.basePriority = GoalPriority;
            copy.minMaxPriority = new Vector2(GoalPriority, GoalPriority);
            // disableSave keeps these goals out of save files. The hide flag stops Unity unloading
            // the copy as unused.
            copy.disableSave = true;
            copy.forcePriorityUpdateOnCreation = true;
            copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _goalPreset = copy;
            Plugin.Log.LogInfo($"[arrest] response goal: copy of {source.name} (priority {source.basePriority}, category {source.category}, " +
                $"location {source.locationOption}) with priority {GoalPriority}, not saved");
            return copy;
        }
        catch (Exception e)
        {
            _goalPresetFailed = true;
            Plugin.Log.LogError($"[arrest] could not make the response goal, the team will patrol instead: {e}");
            return null;
        }
    }

    private static bool IsOurGoal(NewAIGoal goal)
    {
        // A goal counts as ours when its preset is the cached copy, or when it carries the same
        // name.
        var preset = goal?.preset;
        if (preset == null) return false;
        if (_goalPreset != null && preset.Pointer == _goalPreset.Pointer) return true;
        return preset.name == GoalName;
    }

    // A shared part of a building: an address that is neither a home nor a workplace.
    private static bool IsTransient(NewGameLocation loc)
    {
        // A location that is an address with neither a residence nor a company.
        var address = loc?.thisAsAddress;
        return address != null && address.residence == null && address.company == null;
    }

    // Where the team is sent: the suspect's home when they are in a shared part
    // of their own building, otherwise where they are.
    private static NewGameLocation Destination(Human target)
    {
        // Example: a suspect in the stairwell of their own block sends the team to their flat. A
        // suspect in a shop, or in another building, sends it to where they are.
        var here = target.currentGameLocation;
        if (here == null) return null;
        var home = target.home;
        if (home != null && IsTransient(here) && here.building != null && home.building != null &&
            home.building.Pointer == here.building.Pointer)
            return home;
        return here;
    }

    /// <summary>
    /// Locations in the same building get the same key, because the building's pointer is used when
    /// there is one.
    /// </summary>
    private static nint KeyOf(NewGameLocation loc) =>
        loc.building != null ? loc.building.Pointer : loc.Pointer;

    private static bool Reached(Human h, Human target)
    {
        // Sharing a location counts as arrival regardless of distance.
        var there = target.currentGameLocation;
        if (there != null && h.currentGameLocation != null && h.currentGameLocation.Pointer == there.Pointer)
            return true;

        // Otherwise both must be in the same building, or both outside any building, and close by.
        var sameBuilding = h.currentBuilding != null && target.currentBuilding != null
            ? h.currentBuilding.Pointer == target.currentBuilding.Pointer
            : h.currentBuilding == null && target.currentBuilding == null;
        if (!sameBuilding) return false;

        var from = h.transform.position;
        var to = target.transform.position;
        // Height and horizontal distance are checked separately. Example: 6 units across and 1 up
        // arrives; 6 across and 3 up does not.
        return Mathf.Abs(from.y - to.y) < ArrivalHeight &&
               Vector2.Distance(new Vector2(from.x, from.z), new Vector2(to.x, to.z)) < ArrivalRadius;
    }

    // Gives a member the response goal to the destination, waking them first if asleep.
    private static string Respond(Member m, Human h, NewGameLocation dest)
    {
        // Returns a status text for the logs, and gives or prepares the member's goal as it goes.
        var ai = h.ai;
        if (ai == null) return "no AI";

        var preset = GoalPreset();
        // Without the copied preset, the member patrols the destination instead of responding.
        if (preset == null)
        {
            ai.Patrol(dest);
            return $"patrol fallback, priority {(ai.patrolGoal?.priority ?? 0f):0.#}";
        }

        // Any earlier response goal or patrol is removed first, so a member never holds two.
        DropGoal(h);
        // A sleeper is only woken on this call. KeepResponding sends them once they are up.
        if (h.isAsleep)
        {
            h.WakeUp(false);
            _waking[m.HumanId] = Time.unscaledTime;
            return "was asleep, woken up (current goal " + (ai.currentGoal?.preset?.name ?? "none") + "); will go once up";
        }

        // While the game's awaken goal runs, and for up to WakeWaitSeconds, the member is left to
        // get up.
        if (_waking.TryGetValue(m.HumanId, out var since) && Time.unscaledTime - since < WakeWaitSeconds && IsAwakening(ai))
            return "still getting up";
        _waking.Remove(m.HumanId);

        // The goal is aimed at the destination location.
        var goal = ai.CreateNewGoal(preset, 0f, 0f, null, null, dest, null, null, -2);
        if (goal == null) return "the game refused the goal";
        // Stored so KeepResponding can tell whether the AI still holds this goal.
        _goals[m.HumanId] = goal;
        // Every action of the new goal is set to force-run.
        ForceRun(goal);
        return $"goal priority {goal.priority:0.#}, current goal {CurrentGoal(ai)}";
    }

    private static bool IsAwakening(NewAIController ai)
    {
        // True while the member's current goal uses the game's awaken preset.
        var awaken = RoutineControls.Instance?.awakenGoal;
        var current = ai.currentGoal?.preset;
        return awaken != null && current != null && current.Pointer == awaken.Pointer;
    }

    private static string CurrentGoal(NewAIController ai)
    {
        var goal = ai.currentGoal;
        if (goal != null) return $"{goal.preset?.name ?? "?"} ({goal.priority:0.#})";
        return "none";
    }

    private static void ForceRun(NewAIGoal goal)
    {
        // Only actions that are not yet force-run are changed. It is called again on each tick for
        // goals that are kept.
        var actions = goal.actions;
        if (actions == null) return;
        foreach (var action in actions)
            if (action != null && !action.forceRun)
                action.forceRun = true;
    }

    // Puts the response goal back on anyone of the team who has lost it.
    private static void KeepResponding(Operation op, NewGameLocation dest)
    {
        // A failure for one member is logged and the rest are still handled.
        foreach (var m in op.Team)
        {
            try
            {
                var h = HumanById(m.HumanId);
                if (h?.ai == null || h.isDead) continue;

                // A woken member stays out of the normal check until they are awake and either
                // past the wait or out of the awaken goal. Then they get a fresh goal.
                if (_waking.ContainsKey(m.HumanId))
                {
                    if (h.isAsleep || (IsAwakening(h.ai) && Time.unscaledTime - _waking[m.HumanId] < WakeWaitSeconds)) continue;
                    Plugin.Log.LogInfo($"[arrest] {m.Name} is up, sent to {dest.name}: {Respond(m, h, dest)}");
                    continue;
                }

                // In patrol fallback mode nothing is checked here.
                if (GoalPreset() == null) continue;

                // A goal that is not stored, or no longer in the AI's goal list, is counted as
                // lost and given again.
                if (!_goals.TryGetValue(m.HumanId, out var goal) || !HasGoal(h.ai, goal))
                {
                    var times = _lost.TryGetValue(m.HumanId, out var lost) ? lost + 1 : 1;
                    _lost[m.HumanId] = times;
                    var result = Respond(m, h, dest);
                    // Example: losses 1, 2, 3, 20 and 40 are logged, and loss 4 is not.
                    if (times <= 3 || times % 20 == 0)
                        Plugin.Log.LogInfo($"[arrest] {m.Name} lost the response goal (time {times}), set again: {result}");
                    continue;
                }

                // A goal that is still held gets force-run again.
                ForceRun(goal);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[arrest] could not keep {m.Name} on the way: {e.Message}"); }
        }
    }

    private static bool HasGoal(NewAIController ai, NewAIGoal goal)
    {
        // Goals are compared by native pointer, not by reference equality of the wrappers.
        var goals = ai.goals;
        if (goals == null) return false;
        foreach (var g in goals)
            if (g != null && g.Pointer == goal.Pointer) return true;
        return false;
    }

    private static void ReportGoals(Operation op, string when)
    {
        // Members without AI are skipped. The rest are logged with their current goal, running and
        // sleep state and location.
        foreach (var m in op.Team)
        {
            var h = HumanById(m.HumanId);
            if (h?.ai == null) continue;
            var ours = IsOurGoal(h.ai.currentGoal);
            Plugin.Log.LogInfo($"[arrest] {when}: {m.Name} current goal {CurrentGoal(h.ai)}{(ours ? " = ours" : "")}, " +
                $"running {h.isRunning}, asleep {h.isAsleep}, at {h.currentGameLocation?.name ?? "?"}");
        }
    }

    private static void DropGoal(Human h)
    {
        // The _goals entry is removed before the AI's goal list is touched.
        var ai = h.ai;
        if (ai == null) return;
        _goals.Remove(h.humanID);

        var goals = ai.goals;
        if (goals != null)
        {
            // Our goals are collected first and removed afterwards, so the goal list is not
            // changed while it is being read.
            var ours = new List<NewAIGoal>();
            foreach (var g in goals)
                if (IsOurGoal(g)) ours.Add(g);
            foreach (var g in ours)
                g.Remove();
        }

        // The patrol fallback is cleared as well, including the patrol location.
        ai.patrolGoal?.Remove();
        ai.patrolGoal = null;
        ai.patrolLocation = null;
    }

    // Team size: the minimum, more for each known victim beyond the first and for a gun.
    public static int Danger(bool armed, out int victims)
    {
        // Config values are guarded: the minimum is at least 1, the maximum at least the minimum,
        // and the bonuses are never negative.
        var min = Math.Max(1, Plugin.Cfg.ArrestMinTeam.Value);
        var max = Math.Max(min, Plugin.Cfg.ArrestMaxTeam.Value);
        victims = KnownVictims();
        var victimBonus = Math.Min(Math.Max(0, Plugin.Cfg.ArrestMaxVictimBonus.Value),
            Math.Max(0, victims - 1) * Math.Max(0, Plugin.Cfg.ArrestPerExtraVictim.Value));
        // Example: min 2, max 8, 3 victims at 1 each with a bonus cap of 3 gives 2, plus a firearm
        // bonus of 2, for 6. The clamp would cut 9 down to 8.
        return Math.Clamp(min + victimBonus + (armed ? Math.Max(0, Plugin.Cfg.ArrestFirearmBonus.Value) : 0), min, max);
    }

    /// <summary>
    /// The same sizing with the victim count thrown away.
    /// </summary>
    public static int ExpectedTeam(bool armed) => Danger(armed, out _);

    /// <summary>
    /// Enforcers count as officers, and so does anyone employed by a division.
    /// </summary>
    public static bool IsOfficer(Human h) =>
        h != null && (h.isEnforcer || Divisions.IsDivision(h.job?.employer));

    public static int KnownVictims()
    {
        // Counts victims only for the current murderer, whoever the arrest target is.
        var murderer = MurderController.Instance?.currentMurderer;
        return murderer != null ? Impatience.FoundVictims(murderer.humanID) : 0;
    }

    /// <summary>
    /// With debug keys on, the test option makes every target armed. Otherwise a target is armed
    /// only if they are a murderer whose murders used a firearm.
    /// </summary>
    private static bool ReallyArmed(int humanId) =>
        (Plugin.Cfg.DebugKeys.Value && Plugin.Cfg.ArrestTestArmed.Value) || (IsMurderer(humanId) && UsesFirearm(humanId));

    private static bool IsMurderer(int humanId)
    {
        var murderer = MurderController.Instance?.currentMurderer;
        if (murderer != null && murderer.humanID == humanId) return true;
        // Also counts anyone named as the killer in an active or inactive murder.
        return MurdersBy(humanId).Any();
    }

    private static bool UsesFirearm(int humanId)
    {
        // A murder whose weapon data cannot be read is skipped.
        foreach (var murder in MurdersBy(humanId))
        {
            try
            {
                var type = murder.weaponPreset?.weapon?.type;
                if (type.HasValue && Firearms.Contains(type.Value)) return true;
            }
            catch { }
        }
        return false;
    }

    private static IEnumerable<MurderController.Murder> MurdersBy(int humanId)
    {
        // Yields murders lazily from the active list and then the inactive list, and yields
        // nothing without a murder controller.
        var murders = MurderController.Instance;
        if (murders == null) yield break;
        foreach (var list in new[] { murders.activeMurders, murders.inactiveMurders })
        {
            if (list == null) continue;
            foreach (var murder in list)
                if (murder != null && murder.murdererID == humanId)
                    yield return murder;
        }
    }

    private static bool Available(Human h, Human target, HashSet<int> busy)
    {
        // The player, the dead, the removed and the target are never enlisted.
        if (h == null || h.isPlayer || h.isDead || h.removedFromWorld || h.Pointer == target.Pointer) return false;
        if (h.ai == null || h.ai.restrained || h.ai.ko) return false;
        if (h.job?.employer == null || busy.Contains(h.humanID)) return false;
        if (SickLeave.OnLeave(h.humanID)) return false;
        // Someone who is the target of a running operation is never on a team.
        if (AgainstNow(h.humanID) != null) return false;
        try
        {
            // A failing guard lookup is ignored, so the person stays available.
            if (CrimeScenes.GuardedBy(h) != null) return false;
        }
        catch { }
        return true;
    }

    // Picks the team nearest the suspect: the own division's captain and officers
    // on duty first, then the best-staffed other division, then those off duty.
    // A captain from another division who leads brings their own people first.
    public static List<Member> PickTeam(Human target, int size, Company own, Human lead = null)
    {
        // Returns an empty team when there are no enforcers or the size is zero or less. TeamNames
        // then reads "the duty patrol".
        var team = new List<Member>();
        var enforcers = GameplayController.Instance?.enforcers;
        if (enforcers == null || size <= 0) return team;

        // Only members of teams currently on their way are busy. Teams in custody or regrouping do
        // not hold their people back.
        var busy = new HashSet<int>(Active
            .Where(o => o.State == OpState.EnRoute)
            .SelectMany(o => o.Team)
            .Select(m => m.HumanId));

        // If the target's position cannot be read, distances are measured from the origin.
        var at = Vector3.zero;
        try { at = target.transform.position; }
        catch { }

        float DistanceSq(Human h)
        {
            // Someone whose position cannot be read sorts last.
            try { return (h.transform.position - at).sqrMagnitude; }
            catch { return float.MaxValue; }
        }
        // Everyone is a helper when there is no own division.
        bool Ours(Human h) => own != null && h.job.employer.companyID == own.companyID;
        IEnumerable<Human> Nearest(IEnumerable<Human> list) => list.OrderBy(DistanceSq);
        // Only members who are not extra fill the size.
        int Filled() => team.Count(m => !m.Extra);
        void Enlist(Human h, bool emergency, bool captain, bool extra = false, bool leads = false)
        {
            // Extra members join even when the team is full. Duplicates are never added.
            if ((!extra && Filled() >= size) || team.Any(m => m.HumanId == h.humanID)) return;
            var employer = h.job.employer;
            // A new leader takes over, so only the latest leader keeps the flag.
            if (leads)
                foreach (var m in team) m.Leads = false;
            team.Add(new Member
            {
                HumanId = h.humanID,
                Name = h.GetCitizenName(),
                CompanyId = employer.companyID,
                Division = employer.name ?? "",
                OwnDivision = Ours(h),
                Emergency = emergency,
                Captain = captain,
                Extra = extra,
                Leads = leads,
            });
        }

        var available = new List<Human>();
        foreach (var h in enforcers)
            if (Available(h, target, busy)) available.Add(h);

        // A visiting leader is used only when they work for another division and are themselves
        // available.
        if (lead != null && lead.job?.employer != null &&
            (own == null || lead.job.employer.companyID != own.companyID) &&
            available.Any(h => h.humanID == lead.humanID))
        {
            var leadDivision = lead.job.employer.companyID;
            // The visiting captain leads as an extra, and is marked emergency when off duty.
            Enlist(lead, !lead.isOnDuty, true, true, true);
            var theirs = available.Where(h => h.job.employer.companyID == leadDivision && !h.job.isOwner).ToList();
            var ours = available.Where(h => Ours(h) && !h.job.isOwner).ToList();
            var ourChief = available.FirstOrDefault(h => Ours(h) && h.job.isOwner);
            var oursTaken = 0;

            // Once two of our officers have been taken, our own captain joins as an extra and
            // takes over the lead. Example: their two, then our first two officers, then our
            // captain leading.
            void EnlistOurs(IEnumerable<Human> people)
            {
                foreach (var p in people)
                {
                    if (Filled() >= size) return;
                    Enlist(p, !p.isOnDuty, false);
                    if (++oursTaken == 2 && ourChief != null)
                        Enlist(ourChief, !ourChief.isOnDuty, true, true, true);
                }
            }

            // Fill order: their people on duty, our people on duty, their people off duty, our
            // people off duty, each nearest first.
            foreach (var p in Nearest(theirs.Where(h => h.isOnDuty)))
                Enlist(p, false, false);
            EnlistOurs(Nearest(ours.Where(h => h.isOnDuty)).ToList());
            foreach (var p in Nearest(theirs.Where(h => !h.isOnDuty)))
                Enlist(p, true, false);
            EnlistOurs(Nearest(ours.Where(h => !h.isOnDuty)).ToList());
            return team;
        }

        // Without a visiting leader, our captain leads as an extra whenever they are available.
        var chief = available.FirstOrDefault(h => Ours(h) && h.job.isOwner);
        if (chief != null) Enlist(chief, !chief.isOnDuty, true, true, true);

        var officers = available.Where(h => Ours(h) && !h.job.isOwner).ToList();
        // Our officers on duty come next, nearest first.
        foreach (var p in Nearest(officers.Where(h => h.isOnDuty)))
            Enlist(p, false, false);
        if (Filled() >= size) return team;

        // The helping division is the one with the most officers on duty, with ties broken by
        // total headcount.
        var helping = available
            .Where(h => !Ours(h))
            .GroupBy(h => h.job.employer.companyID)
            .OrderByDescending(g => g.Count(h => h.isOnDuty && !h.job.isOwner))
            .ThenByDescending(g => g.Count())
            .FirstOrDefault();
        var helpingCaptain = helping != null ? helping.FirstOrDefault(h => h.job.isOwner) : null;
        var taken = 0;

        void EnlistHelping(IEnumerable<Human> people)
        {
            foreach (var p in people)
            {
                if (Filled() >= size) return;
                Enlist(p, !p.isOnDuty, false);
                // After two helpers, their captain joins as a regular member who fills a place,
                // not as a leader. Enlist refuses them when the team is already full.
                if (++taken == 2 && helpingCaptain != null)
                    Enlist(helpingCaptain, !helpingCaptain.isOnDuty, true);
            }
        }

        if (helping != null)
            EnlistHelping(Nearest(helping.Where(h => !h.job.isOwner && h.isOnDuty)).ToList());
        if (Filled() >= size) return team;

        // Our own off-duty officers are called in before off-duty helpers.
        foreach (var p in Nearest(officers.Where(h => !h.isOnDuty)))
            Enlist(p, true, false);
        if (Filled() >= size || helping == null) return team;

        EnlistHelping(Nearest(helping.Where(h => !h.job.isOwner && !h.isOnDuty)).ToList());
        // If fewer than two helpers were taken, the helping captain is still offered a place.
        if (taken < 2 && helpingCaptain != null)
            Enlist(helpingCaptain, !helpingCaptain.isOnDuty, true);
        return team;
    }

    /// <summary>
    /// The division's own captain.
    /// </summary>
    public static bool IsOwnCaptain(Member m) => m.Captain && m.OwnDivision;

    /// <summary>
    /// The size of the team without its extras.
    /// </summary>
    public static int Officers(Operation op) => op.Team.Count(m => !m.Extra);

    public static Member LeadingCaptain(Operation op) => op.Team.FirstOrDefault(m => m.Leads);

    // The own captain on the team is out of the office until the team stands down.
    private static void CaptainLeaves(Operation op, float now)
    {
        // Only the own captain is logged as out.
        var captain = op.Team.FirstOrDefault(IsOwnCaptain);
        if (captain == null) return;
        op.CaptainAway ??= new List<Away>();
        // An interval that is still open is not duplicated, so a retry does not stack a second
        // one.
        if (op.CaptainAway.Any(a => a.To < 0f)) return;
        op.CaptainAway.Add(new Away { From = now });
        Plugin.Log.LogInfo($"[arrest] {captain.Name} goes with the team for {op.TargetName}: out of the office, no warrant reviews or report reading until the team stands down");
    }

    private static void CaptainReturns(Operation op, float now)
    {
        if (op.CaptainAway == null) return;
        foreach (var away in op.CaptainAway)
        {
            if (away.To >= 0f) continue;
            // Math.Max keeps To from falling before From.
            away.To = Math.Max(away.From, now);
            Plugin.Log.LogInfo($"[arrest] the captain is back from the {op.TargetName} operation ({away.To - away.From:0.#}h out)");
        }
    }

    public static bool CaptainOut(float time)
    {
        // Example: an interval from 10 to 14 covers times 10 up to 13.99 but not 14. An open
        // interval covers every time from 10 on.
        foreach (var op in _ops)
        {
            var aways = op.CaptainAway;
            if (aways == null) continue;
            foreach (var away in aways)
                if (time >= away.From && (away.To < 0f || time < away.To))
                    return true;
        }
        return false;
    }

    /// <summary>
    /// The running operation whose captain is still out, if there is one.
    /// </summary>
    public static Operation CaptainOutOn() =>
        Active.FirstOrDefault(op => op.CaptainAway != null && op.CaptainAway.Any(a => a.To < 0f));
}
