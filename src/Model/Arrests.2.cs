/*
 * Runs arrests from filing to release: at most one pending Application in Current, and the live
 * and finished Operations in _ops. File rolls the outcome at once. Tick counts the captain's
 * working hours off the request, then Decide writes a refusal or calls Dispatch, which sizes a
 * team with Danger, fills it with PickTeam and adds an Operation. TickOperations moves each live
 * operation from EnRoute to InCustody through Arrest, or to Regrouping through Fail, and End
 * closes it. Team members are steered by a copied enforcer response goal, tracked per human in
 * _goals, _waking and _lost, which EndTeamGoals clears when a team stands down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DetectiveRoutine.Model.UI;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SOD.Common.Helpers;
using SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Model
{
    /// <summary>
    /// Arrests, and the division's response to one. "Arrest warrant for {name}" grounds file a real
    /// request here. The captain reviews it during working hours and then grants or refuses it. A
    /// granted warrant sends a team to bring the suspect in, restrained where they are, and then
    /// leaves a custody notice in the vmail.
    /// The suspect is not guilty until the case is handed in: nothing here changes the case or the
    /// killer's name. The team's size comes from the known victim count, plus a bonus when the
    /// application marks the suspect armed. A suspect who is armed when the team wasn't warned may
    /// hurt officers or make the arrest fail.
    /// Dispatch uses a copy of the game's own enforcer response goal, directed at the suspect.
    /// </summary>
    public static partial class Arrests
    {
        /// <summary>How many finished operations are kept.</summary>
        private const int KeepHistory = 40;

        /// <summary>How far back the page shows an operation that is over.</summary>
        public const float RecentHours = 24f;

        /// <summary>
        /// Holds live and finished operations together. Trim caps only the finished ones at
        /// KeepHistory, so live operations are never dropped, and Load swaps in a whole new list.
        /// </summary>
        private static List<Operation> _ops = new();

        // ---- the captain's decision
        private static float _lastTick = float.NaN;

        /// <summary>
        /// One shared random source for the grant roll in File, the injury and failure rolls in
        /// Arrest and RollInjuries, and the tie-break shuffle among exposed officers.
        /// </summary>
        private static readonly System.Random Dice = new();
        /// <summary>
        /// Holds -1 when the form names nobody. The value only serves to log a change: the first
        /// read of a case just records it.
        /// </summary>
        private static readonly Dictionary<int, int> _formNamed = new();         // case id -> the human its form names
        /// <summary>
        /// A real-time (unscaledTime) moment after a load, at which TickOperations sends every live
        /// operation through AfterLoad once. -1 means no such pass is pending.
        /// </summary>
        private static float _afterLoadAt = -1f;
        /// <summary>
        /// The last ticked state of the arrest question for each operation, so custody ticks log
        /// only when it flips.
        /// </summary>
        private static readonly Dictionary<string, bool> _questionValid = new();  // operation id -> arrest question ticked

        /// <summary>The arrest warrant request under review, if any.</summary>
        public static Application Current { get; private set; }

        /// <summary>How often the Resolution Forms are checked, in real seconds.</summary>
        private const float FormCheckSeconds = 2f;

        /// <summary>
        /// Starts at 0, so the first TickForm call checks at once. After that it is pushed
        /// FormCheckSeconds ahead on each check.
        /// </summary>
        private static float _nextFormCheck;

        /// <summary>
        /// The arrest state that survives a save and load: the pending request, the operations and
        /// the sick leaves.
        /// </summary>
        public sealed class SavedState
        {
            /// <summary>
            /// May be null. Load treats a null Current, or a null SavedState, as no pending
            /// request.
            /// </summary>
            public Application Current { get; set; }
            /// <summary>
            /// Includes finished operations, so the page's recent history and the captain's away
            /// spans survive a load.
            /// </summary>
            public List<Operation> Operations { get; set; }
            public List<SickLeave.Leave> Leaves { get; set; }
        }

        public static SavedState Save()
        {
            // ToList gives the save a list of its own, so later adds and trims of _ops don't
            // change it. The Operation objects themselves are the same instances.
            return new SavedState { Current = Current, Operations = _ops.ToList(), Leaves = SickLeave.Save() };
        }

        public static void Load(SavedState saved)
        {
            // A null saved state leaves no pending request, an empty operation list, and a null
            // handed to SickLeave.Load.
            Current = saved?.Current;
            _ops = saved?.Operations ?? new List<Operation>();
            SickLeave.Load(saved?.Leaves);
            // NaN makes the first Tick after a load use a dt of zero, so the time between saving
            // and loading takes nothing off the review.
            _lastTick = float.NaN;
            _formNamed.Clear();
            _questionValid.Clear();
            ResolveForm.Reset();
            // Recovery waits two real seconds after the load and is scheduled only when some
            // operation is still live; -1 turns the pass off.
            _afterLoadAt = Active.Any() ? Time.unscaledTime + 2f : -1f;
            if (Current != null)
            {
                Plugin.Log.LogInfo($"[arrest] loaded pending arrest warrant request for {Current.TargetName}, " +
                                   $"{Current.ReviewLeft:0.#}h of review left");
            }

            foreach (Operation op in Active)
            {
                Plugin.Log.LogInfo($"[arrest] loaded operation against {op.TargetName}: {op.State}");
            }
        }

        /// <summary>
        /// Clears everything, including the dispatch bookkeeping, the op tick throttle and sick
        /// leave. No after-load pass is scheduled, because no operations remain.
        /// </summary>
        public static void Reset()
        {
            Current = null;
            _ops = new List<Operation>();
            _lastTick = float.NaN;
            _afterLoadAt = -1f;
            _dispatchedTo.Clear();
            _nextOpTick = 0f;
            _formNamed.Clear();
            _questionValid.Clear();
            ResolveForm.Reset();
            SickLeave.Reset();
        }

        /// <summary>
        /// IsActive treats EnRoute, InCustody and Regrouping as live. Released, Convicted and
        /// CalledOff are set only through End, which also stamps EndedAt.
        /// </summary>
        public enum OpState { EnRoute, InCustody, Released, Convicted, CalledOff, Regrouping }
        /// <summary>
        /// Compares what the team was told with the truth. Matched means they agree; Under means
        /// armed but not believed armed; Over means believed armed but not armed.
        /// </summary>
        public enum Assessment { Matched, Under, Over }

        /// <summary>
        /// Granted is rolled when the request is filed and only acted on once ReviewLeft runs out,
        /// or at once through GrantNow.
        /// </summary>
        public sealed class Application
        {
            public string ReportId { get; set; }
            /// <summary>
            /// -1 means no target; HumanById returns null for any negative id.
            /// </summary>
            public int TargetId { get; set; } = -1;
            public string TargetName { get; set; } = "";
            public int StationId { get; set; } = -1;
            /// <summary>
            /// In game hours (SessionData.gameTime), like every other time field here.
            /// </summary>
            public float SubmittedAt { get; set; }
            public bool Granted { get; set; }
            public int Grounds { get; set; }
            /// <summary>
            /// Hours of the captain's working time still needed. Tick subtracts Captain.DutyHours
            /// each tick, and Decide runs as soon as this reaches zero or below.
            /// </summary>
            public float ReviewLeft { get; set; }

            /// <summary>The case the application was filed against (id), if any.</summary>
            public int? CaseId { get; set; }

            /// <summary>The application marked the suspect armed and dangerous.</summary>
            public bool Armed { get; set; }
        }

        /// <summary>
        /// One seat on a team. A member with both Captain and OwnDivision set is the leading
        /// captain and does not count against the team size. A helping division's captain has
        /// OwnDivision false, so it does count.
        /// </summary>
        public sealed class Member
        {
            public int HumanId { get; set; }
            public string Name { get; set; } = "";
            public int CompanyId { get; set; } = -1;
            public string Division { get; set; } = "";
            /// <summary>
            /// True when the member's employer is the division the team was picked around (the
            /// player's division, or else the station's).
            /// </summary>
            public bool OwnDivision { get; set; }
            public bool Emergency { get; set; }      // called in off duty
            public bool Captain { get; set; }        // leads the team
            /// <summary>
            /// Set by TickEnRoute once the member reaches the suspect, and never cleared.
            /// RollInjuries puts arrived members first in line.
            /// </summary>
            public bool Arrived { get; set; }
            public bool Injured { get; set; }
        }

        /// <summary>
        /// One span the captain spent out with a team, in game hours. CaptainReturns closes an open
        /// span with To = max(From, now).
        /// </summary>
        public sealed class Away
        {
            public float From { get; set; }
            public float To { get; set; } = -1f;     // -1: out right now
        }

        /// <summary>One operation; the team lives here, so a load finds it again.</summary>
        public sealed class Operation
        {
            /// <summary>
            /// A fresh GUID string per operation. It keys _dispatchedTo, _reportGoals and
            /// _questionValid, and it is saved, so those keys still match after a load.
            /// </summary>
            public string Id { get; set; } = Guid.NewGuid().ToString();
            public int TargetId { get; set; } = -1;
            public string TargetName { get; set; } = "";
            public int StationId { get; set; } = -1;
            public int? CaseId { get; set; }
            /// <summary>
            /// The team size Danger returned, not a separate danger score.
            /// </summary>
            public int Danger { get; set; }
            public int Victims { get; set; }
            public bool Firearm { get; set; }            // the killer really uses one
            public bool Murderer { get; set; }           // the suspect really is the case's killer
            /// <summary>
            /// Starts at 1 for the first dispatch; TickRegroup adds one for each retry.
            /// </summary>
            public int Attempts { get; set; } = 1;
            public float RetryAt { get; set; } = -1f;    // when the next attempt goes, in game time
            public bool MarkedArmed { get; set; }        // the application marked the suspect armed and dangerous
            public bool Reassessed { get; set; }         // treated as armed regardless of the application
            public Assessment Assessment { get; set; }
            /// <summary>
            /// Null until the first Fail, which moves the whole team here and leaves Team empty.
            /// </summary>
            public List<Member> FailedTeam { get; set; } // the teams of failed attempts
            public OpState State { get; set; }
            public List<Member> Team { get; set; } = new();
            public float GrantedAt { get; set; }
            public float Deadline { get; set; }          // it was taking too long: the arrest happens anyway
            /// <summary>
            /// -1 until Arrest sets it; TickCustody measures the hold and TeamOf the team's extra
            /// hour from here.
            /// </summary>
            public float ArrestedAt { get; set; } = -1f;
            /// <summary>
            /// -1 while live. End sets it, and Shown keeps a finished operation on the page for
            /// RecentHours after it.
            /// </summary>
            public float EndedAt { get; set; } = -1f;
            public bool TimedOut { get; set; }
            public string Outcome { get; set; }
            public int HoldAddressId { get; set; } = -1;
            public int HoldRoomId { get; set; } = -1;
            public string HoldName { get; set; } = "";
            public List<Away> CaptainAway { get; set; }  // spans the captain spent out with the team
        }

        /// <summary>
        /// A read-only view of the same list, finished operations included; Active filters it down
        /// to the live ones.
        /// </summary>
        public static IReadOnlyList<Operation> Operations => _ops;

        public static bool IsActive(Operation op) => op.State == OpState.EnRoute || op.State == OpState.InCustody ||
                                                     op.State == OpState.Regrouping;

        /// <summary>Every live operation: table-wide counts only. The page itself shows <see cref="Shown"/>.</summary>
        public static IEnumerable<Operation> Active => _ops.Where(IsActive);

        /// <summary>
        /// The operations the page shows for a shift, newest first: every live one (a team working
        /// houses through the night must stay visible) plus those that ended within a day.
        /// </summary>
        public static IEnumerable<Operation> Shown(float now) =>
            _ops.Where(o => IsActive(o) || (o.EndedAt >= 0f && now - o.EndedAt <= RecentHours))
                .OrderByDescending(IsActive).ThenByDescending(o => o.GrantedAt);

        /// <summary>
        /// Takes the first match in Shown's order, so for one human a live operation wins over a
        /// finished one, then the newest grant.
        /// </summary>
        public static Operation ShownFor(int humanId, float now) =>
            Shown(now).FirstOrDefault(o => o.TargetId == humanId);

        /// <summary>
        /// Only live operations count. Available uses this to keep a wanted suspect off any team.
        /// </summary>
        public static Operation AgainstNow(int humanId) =>
            Active.FirstOrDefault(o => o.TargetId == humanId);

        // ---- filing

        public static string WhyNot(Human target)
        {
            // The checks run in this order and the first match gives the message: config off, not
            // employed, a request already pending, a live operation on the target, then a dead
            // target.
            if (!Plugin.Cfg.ArrestWarrants.Value) return "Arrest warrants are turned off.";
            if (!Employment.Employed) return "You're not on the force.";
            // only one application under review at a time
            if (Current != null) return $"Your arrest warrant request for {Current.TargetName} is still under review.";
            if (target != null)
            {
                // Only a live operation blocks a new request; after a release or a call-off the
                // same person can be named again.
                Operation existing = Active.FirstOrDefault(o => o.TargetId == target.humanID);
                if (existing != null)
                {
                    // Any live state other than EnRoute or Regrouping is InCustody, so it falls
                    // through to the custody message.
                    return existing.State == OpState.EnRoute
                        ? $"A team is already on its way to {existing.TargetName}."
                        : existing.State == OpState.Regrouping
                            ? $"The team is regrouping for another go at {existing.TargetName}."
                            : $"{existing.TargetName} is already in custody.";
                }

                if (target.isDead) return "That person is dead.";
            }

            // A null target skips the target checks, so only the config, employment and
            // pending-request checks apply.
            return null;   // nothing in the way: filing may proceed
        }

        /// <summary>
        /// Returns the text shown to the player: WhyNot's reason when filing is blocked, otherwise
        /// the filing confirmation.
        /// </summary>
        public static string File(CaseBoard.Suspect suspect, List<CaseBoard.Ground> grounds,
                                  NewAddress station = null, bool armed = false)
        {
            string why = WhyNot(suspect.Human);
            if (why != null) return why;

            // The submit time and the decision are fixed here. The review only delays when the
            // already rolled result is acted on.
            float now = SessionData.Instance.gameTime;
            int n = grounds.Count;
            // Both the review length and the grant chance are looked up from the number of grounds
            // given.
            float review = Warrants.ReviewHours(n);
            float chance = Warrants.Chance(n);
            // NextDouble lies in [0, 1). A chance of 0.6 grants on any roll below 0.6, a chance of
            // 1 always grants, and a chance of 0 never does.
            bool granted = Dice.NextDouble() < chance;

            string name = suspect.Human.GetCitizenName();
            // File sets no CaseId here; with CaseId null, WithdrawForCase cannot match this
            // request to a case.
            Current = new Application
            {
                TargetId = suspect.Human.humanID,
                TargetName = name,
                SubmittedAt = now,
                ReviewLeft = review,
                Granted = granted,
                Grounds = n,
                StationId = station?.id ?? Warrants.LastStationId,
                Armed = armed
            };
            Plugin.Log.LogInfo($"[arrest] filed for {name} (human {suspect.Human.humanID}) with {n} grounds, " +
                               $"marked armed: {armed}: " +
                               $"review {review:F1}h, chance {chance:P0}, rolled {(granted ? "granted" : "refused")}");
            // The grounds are listed only with debug logging on. Custom grounds show the player's
            // own label, or "no label".
            if (Plugin.Cfg.DebugLogging.Value && n > 0)
                Plugin.Log.LogInfo("[arrest]   grounds: " + string.Join("; ",
                    grounds.Select(g => g.Custom ? $"{g.Name} [yours: {g.Label ?? "no label"}]" : g.Name)));
            // The shown hours are rounded up: a review of 7.2 hours reads as "about 8 hours".
            return $"Arrest warrant request for {name} filed. It needs about {Mathf.CeilToInt(review)} hours " +
                   $"of {Captain.Name()}'s time; the captain only reviews during working hours.";
        }

        /// <summary>
        /// One tick: the captain's review counts working hours of in-game time; the operations and
        /// the form check are throttled on real time.
        /// </summary>
        public static void Tick()
        {
            SessionData sd = SessionData.Instance;
            if (sd == null) return;
            float now = sd.gameTime;
            // The elapsed game time since the last tick. It is zero on the first tick after a load
            // or a reset, because _lastTick is NaN then.
            float dt = float.IsNaN(_lastTick) ? 0f : now - _lastTick;
            _lastTick = now;

            Application pending = Current;
            if (pending != null)
            {
                // The window (now - dt, now] is handed to Captain.DutyHours, so only the captain's
                // working part of that span comes off the review.
                pending.ReviewLeft -= Captain.DutyHours(now - dt, now);
                // Decide clears Current first, so a request is decided once, and the next tick
                // finds nothing pending.
                if (pending.ReviewLeft <= 0f) Decide(pending);
            }

            // Both calls throttle themselves on real seconds, so Tick can run every frame without
            // redoing their work each time.
            TickOperations(now);
            TickForm();
        }

        // ---- the Resolution Form

        /// <summary>Checks the Resolution Forms of the cases with a request or an operation, every few real seconds.</summary>
        private static void TickForm()
        {
            if (Time.unscaledTime < _nextFormCheck) return;
            // The next check is scheduled before the config test, so a disabled feature is also
            // looked at only every FormCheckSeconds.
            _nextFormCheck = Time.unscaledTime + FormCheckSeconds;
            if (!Plugin.Cfg.ArrestWarrants.Value) return;
            try
            {
                // an unwritten arrest report whose form no longer names its suspect is discarded
                Reports.Report stranded = Reports.UnwrittenArrest();
                // An unwritten arrest report that names a suspect is checked against the form of
                // its case, or against the active case when the report has no case id.
                if (stranded != null)
                {
                    Case c = stranded.CaseId.HasValue ? ResolveForm.ById(stranded.CaseId) : ResolveForm.ActiveCase();
                    if (c != null)
                    {
                        ResolveForm.Answer a = ResolveForm.Read(c);
                        // The report's Ref holds the suspect's human id. The report is discarded
                        // when the form names nobody or names a different human.
                        if (a.Human == null || a.Human.humanID != (int)stranded.Ref)
                        {
                            Reports.Report rpt = stranded;
                            // The discard reason follows the form's state: cleared, someone
                            // unknown, or a different named human.
                            string how = a.State switch
                            {
                                ResolveForm.State.Unanswered => "the killer's name on your Resolution Form was cleared",
                                ResolveForm.State.Unknown => "your Resolution Form names someone else",
                                _ => a.Human != null ? $"your Resolution Form now names {a.Human.GetCitizenName()}" : "your Resolution Form no longer names them",
                            };
                            Reports.Discard(rpt, how);
                        }
                    }
                }

                // Maps each case id to the target name to log. The pending request goes in first,
                // so its name wins when an operation shares the case.
                var cases = new Dictionary<int, string>();
                if (Current?.CaseId != null) cases[Current.CaseId.Value] = Current.TargetName;
                foreach (Operation o in Active)
                    if (o.CaseId != null && !cases.ContainsKey(o.CaseId.Value)) cases[o.CaseId.Value] = o.TargetName;

                foreach (var (id, name) in cases)
                {
                    Case c = ResolveForm.ById(id);
                    if (c == null) continue;
                    // dedupe on the resolved human, so a change is logged once
                    ResolveForm.Answer a = ResolveForm.Read(c);
                    int resolvedName = a.Human?.humanID ?? -1;
                    // Logs only when an earlier value exists and differs. For example, a form
                    // recorded as naming human 12 that now names 15 logs once, then 15 is stored.
                    if (_formNamed.TryGetValue(id, out int wasName) && wasName != resolvedName)
                    {
                        // The log line states that the filed request or operation keeps its
                        // target: nothing here changes Current or an operation when the form
                        // changes.
                        Plugin.Log.LogInfo($"[arrest] the Resolution Form of case {id} now names " +
                                           $"{(a.Human != null ? (object)a.Human.GetCitizenName() : (object)a.State.ToString().ToLowerInvariant())}; " +
                                           $"the filed arrest request/operation keeps its target, {name}");
                    }
                    _formNamed[id] = resolvedName;
                }
            }
            catch (Exception e)
            {
                // Any failure in the check is logged, and the next try comes after the usual
                // interval.
                Plugin.Log.LogError($"[arrest] resolution form check: {e}");
            }
        }

        private static void Decide(Application pending)
        {
            // Cleared before anything else, so a later Tick cannot decide the same request twice
            // and a new request can be filed at once.
            Current = null;

            // the decision goes on file, granted or refused
            Reports.OnArrestDecided(pending, pending.Granted ? Reports.WarrantState.Granted : Reports.WarrantState.Refused);
            // The division is looked up from the station the request was filed at; Letter works
            // with a null division too.
            Company division = Warrants.Division(pending.StationId);
            if (!pending.Granted)
            {
                Plugin.Log.LogInfo($"[arrest] refused for {pending.TargetName}");
                Notify($"Arrest warrant for {pending.TargetName} refused.", InterfaceControls.Icon.POLICE);

                // The refusal letter links the suspect when they can still be found, and otherwise
                // falls back to plain text with the stored name.
                Human named = HumanById(pending.TargetId);
                Letter(division,
                    $"Arrest warrant for {(named != null ? MailLinks.Citizen(named, pending.TargetName) : pending.TargetName)} refused. " +
                    "The grounds you gave me don't hold up. Bring me more and apply again.",
                    "arrest refusal for " + pending.TargetName);
                return;
            }

            Human target = HumanById(pending.TargetId);
            // A grant whose target is dead or gone leaves only a notice: no operation is made and
            // no letter is written.
            if (target == null || target.isDead || target.removedFromWorld)
            {
                Plugin.Log.LogWarning($"[arrest] granted for {pending.TargetName}, but they're dead or gone (human {pending.TargetId})");
                Notify($"Arrest warrant for {pending.TargetName} granted, but there is no one left to arrest.", InterfaceControls.Icon.POLICE);
                return;
            }

            Dispatch(target, pending, division);
        }

        /// <summary>Withdraws the pending application; the record says it was withdrawn.</summary>
        public static bool Withdraw(string reason = null)
        {
            // Returns false when nothing is pending. Otherwise the request is cleared and recorded
            // as Withdrawn; it is never decided.
            Application pending = Current;
            if (pending == null) return false;
            Current = null;
            Reports.OnArrestDecided(pending, Reports.WarrantState.Withdrawn);
            Notify(reason == null ? $"Arrest warrant request for {pending.TargetName} withdrawn."
                                   : $"Arrest warrant request for {pending.TargetName} withdrawn: {reason}.", InterfaceControls.Icon.POLICE);
            Plugin.Log.LogInfo($"[arrest] request withdrawn for {pending.TargetName}{(reason == null ? "" : $" ({reason})")}, " +
                               $"{Math.Max(0f, pending.ReviewLeft):0.#}h of review left");
            return true;
        }

        /// <summary>A verdict hands the case in: the request no longer stands for the file.</summary>
        public static void WithdrawForCase(Case c)
        {
            // Acts only when the pending request names this very case. A request with no CaseId is
            // left alone.
            if (Current?.CaseId is int id && id == c.id) Withdraw("case closed");
        }

        public static void GrantNow()
        {
            if (Current == null)
            {
                Plugin.Log.LogInfo("[arrest] no arrest warrant request under review to grant");
                Notify("No arrest warrant request is under review.", InterfaceControls.Icon.POLICE);
                return;
            }

            // Overrides the result rolled at filing, and zeroes the review so the record shows
            // nothing left.
            Current.Granted = true;
            Current.ReviewLeft = 0f;
            Decide(Current);
        }

        public static Human HumanById(int humanId)
        {
            CityData cd = CityData.Instance;
            // A missing city or a negative id gives null. Ids such as the -1 defaults on
            // Application and Operation fall here.
            if (cd == null || humanId < 0) return null;
            // The dictionary is tried first; the directory scan below is the slower fallback for a
            // human not found there.
            if (cd.citizenDictionary != null && cd.citizenDictionary.TryGetValue(humanId, out Human h) && h != null)
                return h;
            if (cd.citizenDirectory != null)
            {
                foreach (Citizen c in cd.citizenDirectory)
                    if (c != null && c.humanID == humanId) return c;
            }
            return null;
        }

        private static void Notify(string text, InterfaceControls.Icon icon) =>
            GameMessage.Broadcast(text, InterfaceController.GameMessageType.NULL, icon);

        /// <summary>
        /// The division's word on an arrest: an arrest warrant letter signed by the captain. Without a
        /// captain, the mail's default sender signs it.
        /// </summary>
        private static void Letter(Company division, string text, string label)
        {
            // The director signs when there is one, and the signature is built from the director,
            // which may be null.
            Human director = division?.director;
            Human signer = director ?? WarrantMail.Sender();
            // With neither a director nor a default mail sender, no letter is sent and nothing
            // else happens.
            if (signer == null) return;
            WarrantMail.Letter(signer, text, "ARREST WARRANT", MailLinks.CaptainSignature(director, division), label, null);
        }

        private static void Debug(string text)
        {
            // Only with debug logging on; regular milestones go straight to Plugin.Log.
            if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo("[arrest] " + text);
        }

        private static void Trim()
        {
            // Only finished operations are counted and trimmed; live ones stay however many there
            // are.
            List<Operation> done = _ops.Where(o => !IsActive(o)).ToList();
            if (done.Count <= KeepHistory) return;
            // Drops the oldest by GrantedAt beyond KeepHistory: with 43 finished operations, the 3
            // oldest are removed.
            foreach (Operation stale in done.OrderBy(o => o.GrantedAt).Take(done.Count - KeepHistory))
                _ops.Remove(stale);
        }

        private static void Dispatch(Human target, Application pending, Company division)
        {
            // A suspect who is an officer counts as believed armed for the briefing and the team
            // size, even when the request didn't mark them armed.
            bool targetOfficer = IsOfficer(target);
            bool believedArmed = pending.Armed || targetOfficer;   // briefing and team size follow the application
            int size = Danger(believedArmed, out int victims);
            // The truth, kept apart from the briefing: whether the target is a recorded killer,
            // and whether their murders used a firearm.
            bool murderer = IsMurderer(target.humanID);
            bool armed = ReallyArmed(target.humanID);
            // The team is picked around the player's division when there is one, otherwise around
            // the division of the station that granted the warrant.
            Company overOwn = Employment.Division ?? division;        // the team is picked around this division
            List<Member> team = PickTeam(target, size, overOwn);

            float now = SessionData.Instance.gameTime;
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
            _ops.Add(op);
            // Trimming here only touches finished operations, so the new live one is safe.
            Trim();
            // Opens an away span only when the team has the division's own captain.
            CaptainLeaves(op, now);   // the captain is out with the team

            Plugin.Log.LogInfo($"[arrest] warrant granted for {op.TargetName}: team size {size} ({victims} known victims, marked armed {op.MarkedArmed}); " +
                               $"truth: killer {murderer}, armed {armed} -> assessment {op.Assessment}; " +
                               $"{Officers(op)} officers{(LeadingCaptain(op) != null ? " + the captain" : "")}: " +
                               string.Join(", ", team.Select(Describe)));
            // The team is given its goals before the notice and the letter are written.
            SendTeam(op, target);
            Notify($"Arrest warrant for {op.TargetName} granted. Team dispatched: {TeamNames(op)}.", InterfaceControls.Icon.HANDCUFFS);

            string briefed = op.MarkedArmed ? ", briefed that the suspect is armed" : "";
            string subject = MailLinks.Citizen(target, op.TargetName);

            // the captain speaks of going along only when the captain signed the letter
            Member captain = LeadingCaptain(op);
            string lead;
            // The captain writes of going along only when the leading captain is also the letter's
            // signer; otherwise the team is simply listed.
            if (captain != null && SignedBy(division, captain))
            {
                // The other members are linked by name; the leading captain is left out of the
                // list.
                List<string> with = op.Team.Where(m => !IsOwnCaptain(m)).Select(MemberLink).ToList();
                lead = with.Count == 0 ? $"I'm going along myself{briefed}. "
                                       : $"I'm going along myself and leading the team: {string.Join(", ", with)}{briefed}. ";
            }
            else
            {
                // An empty team reads as "the duty patrol" in the letter, as it does in TeamNames.
                lead = $"Team dispatched: {(team.Count == 0 ? "the duty patrol" : string.Join(", ", team.Select(MemberLink)))}{briefed}. ";
            }

            Letter(division,
                $"Arrest warrant for {subject} granted. {OneOfOurs(target, division, granted: true)}{lead}" +
                "You don't need to be there; I'll let you know when the suspect is in custody.",
                "arrest warrant for " + op.TargetName);
        }

        // a suspect who is an officer gets a word of their own in the letter
        private static string OneOfOurs(Human target, Company division, bool granted)
        {
            // Returns an empty string unless the suspect's employer is a division. The text
            // depends on whether that is the signing division, and on whether this is the grant
            // letter or the custody notice.
            Company theirs = target.job?.employer;
            if (theirs == null || !Divisions.IsDivision(theirs)) return "";
            // With no division, same stays false, so the text for an officer of another division
            // is used.
            bool same = division != null && theirs.companyID == division.companyID;
            Voice voice = CaptainVoice.Of(division?.director);
            string nameOf = MailLinks.Division(theirs, "Enforcer Division");
            if (granted)
            {
                // Each array is one set of lines handed to CaptainVoice.Pick together with the
                // voice taken from the director.
                if (!same)
                    return CaptainVoice.Pick(voice,
                        new[] { $"This is an officer of {nameOf}. Their captain has been told; it won't make us any friends over there. " },
                        new[] { $"An officer of {nameOf}. Their captain has been told. Hard news to get. " },
                        new[] { $"This is an officer of {nameOf}. I called their captain myself; it's a hard thing to hear about one of your own. " },
                        new[] { $"This is an officer of {nameOf}. Their captain has been told, and I expect the phone won't stop ringing. " },
                        new[] { $"The suspect is an officer of {nameOf}. Their captain has been notified, as required. " },
                        new[] { $"This is an officer of {nameOf}. I've told their captain; I expect our holiday cards are cancelled. " });
                return CaptainVoice.Pick(voice,
                    new[] { "I don't like signing this one. That's one of our own officers, and everyone here will know by tonight. " },
                    new[] { "One of our own officers. I signed it anyway. Didn't enjoy it. " },
                    new[] { "This one hurt to sign. That's one of our own officers, someone we all worked with. Go easy on the office. " },
                    new[] { "I had to read the name twice. One of our own officers. Everyone here will know by tonight, and I don't know what I'll say to them. " },
                    new[] { "Note that the suspect is an officer of this division. The usual procedure applies, badge or no badge. " },
                    new[] { "A warrant for one of our own officers. Somewhere a recruitment poster just peeled off the wall. Everyone here will know by tonight. " });
            }
            // Reached from the custody notice (granted false): the badge texts replace the grant
            // texts.
            if (!same)
                return CaptainVoice.Pick(voice,
                    new[] { $"{nameOf} has their badge back. " },
                    new[] { $"{nameOf} has their badge back. " },
                    new[] { $"{nameOf} has their badge back. Rough day over there. " },
                    new[] { $"{nameOf} has their badge back. They're not happy with us. " },
                    new[] { $"Their badge has been returned to {nameOf}. " },
                    new[] { $"{nameOf} has their badge back. I resisted the urge to gift-wrap it. " });
            return CaptainVoice.Pick(voice,
                new[] { "Their badge and keys are on my desk. Keep it to yourself in the office for now. " },
                new[] { "Their badge and keys are on my desk. Not a word in the office. " },
                new[] { "Their badge and keys are on my desk. It's a bad day for all of us; keep it to yourself in the office for now. " },
                new[] { "Their badge and keys are on my desk and I can't stop looking at them. Keep it to yourself in the office, please. " },
                new[] { "Their badge and keys have been surrendered to me. Don't discuss it in the office until the case is closed. " },
                new[] { "Their badge and keys are on my desk. Keep it to yourself in the office for now; the coffee machine gossips enough. " });
        }

        private static string TeamNames(Operation op)
        {
            // An empty team reads as "the duty patrol", with no captain wording.
            if (op.Team.Count == 0) return "the duty patrol";
            // the captain is named as the lead, not as a member
            Member captain = LeadingCaptain(op);
            // For example, a leading captain X with members Y and Z reads "Captain X leading Y,
            // Z"; a captain with no one else reads "Captain X alone".
            var rest = op.Team.Where(m => !IsOwnCaptain(m)).Select(m => m.Name).ToList();
            if (captain == null) return string.Join(", ", rest);
            return rest.Count == 0 ? $"Captain {captain.Name} alone" : $"Captain {captain.Name} leading {string.Join(", ", rest)}";
        }

        private static bool SignedBy(Company division, Member m)
        {
            // Compares only human ids, so a helping division's captain never matches the letter's
            // signer.
            Human d = division?.director;
            return d != null && d.humanID == m.HumanId;
        }

        /// <summary>
        /// Marks helpers from other divisions, members called in off duty, and which captain leads
        /// versus which captain only comes along.
        /// </summary>
        private static string Describe(Member m) =>
            $"{m.Name} ({m.Division}{(m.OwnDivision ? "" : ", helping")}{(m.Emergency ? ", emergency shift" : "")}{(IsOwnCaptain(m) ? ", captain, leading" : m.Captain ? ", captain" : "")})";

        /// <summary>
        /// Moves every live operation on: a team on its way, a team regrouping after a failed
        /// attempt, or a suspect in custody. Right after a load each operation is picked up once.
        /// </summary>
        private static void TickOperations(float now)
        {
            // Throttled on real seconds, independent of game speed, like TickForm.
            if (Time.unscaledTime < _nextOpTick) return;
            _nextOpTick = Time.unscaledTime + TickSeconds;
            if (_ops.Count == 0) return;

            // True for exactly one pass once the post-load delay has passed. _afterLoadAt is then
            // cleared, so later passes tick normally.
            bool recovering = _afterLoadAt >= 0f && Time.unscaledTime >= _afterLoadAt;
            if (recovering) _afterLoadAt = -1f;

            // The snapshot is needed because End calls Trim, which removes from _ops while this
            // loop runs.
            foreach (Operation op in _ops.Where(IsActive).ToList())
            {
                // Each operation has its own try, so one that throws doesn't stop the others.
                try
                {
                    if (recovering) AfterLoad(op);
                    else if (op.State == OpState.EnRoute) TickEnRoute(op, now);
                    else if (op.State == OpState.Regrouping) TickRegroup(op, now);
                    else TickCustody(op, now);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[arrest] operation against {op.TargetName}: {e}");
                }
            }
        }

        private static void TickEnRoute(Operation op, float now)
        {
            Human target = HumanById(op.TargetId);
            // A suspect who is dead or gone calls the operation off. The team stands down first,
            // so no goal is left pointing at them.
            if (target == null || target.isDead || target.removedFromWorld)
            {
                EndTeamGoals(op);
                End(op, OpState.CalledOff, "the suspect is dead or gone");
                Notify($"Arrest of {op.TargetName} called off.", InterfaceControls.Icon.POLICE);
                return;
            }

            // place is where the suspect actually is, and the arrival check uses it; where is the
            // team's destination, which may be the suspect's home.
            NewGameLocation place = target.currentGameLocation;
            NewGameLocation where = Destination(target);
            if (where != null)
            {
                // send the team again when the destination has changed; otherwise keep them on the goal
                if (NeedsRedispatch(op, target, where)) SendTeam(op, target);
                else
                {
                    // Remove returns true only the first time, so the goals are reported once
                    // after each dispatch.
                    if (_reportGoals.Remove(op.Id)) ReportGoals(op, "after dispatch");   // the confirmation, once
                    KeepResponding(op, where);
                }
            }

            // able counts members who still exist and are alive, and arrived counts those among
            // them who have reached the suspect.
            int arrived = 0, able = 0;
            foreach (Member member in op.Team)
            {
                Human h = HumanById(member.HumanId);
                if (h == null || h.isDead) continue;
                able++;
                if (place != null && Reached(h, target))
                {
                    if (!member.Arrived) Plugin.Log.LogInfo($"[arrest] {member.Name} reached {op.TargetName} at {place.name} (current goal {(h.ai != null ? CurrentGoal(h.ai) : "none")})");
                    member.Arrived = true;
                    arrived++;
                }
            }

            // The arrest needs every able member on site. With no able members, 0 >= 0 holds, so
            // the arrest happens as soon as the suspect's location is known.
            if (place != null && arrived >= able)
            {
                Arrest(op, target, $"{arrived} of the team reached the suspect at {place.name}");
            }
            else if (now >= op.Deadline)
            {
                // Past the deadline, the members still on the way are moved to the suspect's
                // location when it is known, and the arrest goes ahead either way.
                op.TimedOut = true;
                if (place != null) BringTeam(op, place);                 // the team at the suspect's location
                Arrest(op, target, "timeout");
            }
        }

        /// <summary>Puts the team members who haven't arrived where the suspect is, so the arrest happens.
        ///    The members' own goals are dropped at the arrest (EndTeamGoals).</summary>
        private static void BringTeam(Operation op, NewGameLocation place)
        {
            foreach (Member member in op.Team)
            {
                // Members who reached the suspect stay where they are.
                if (member.Arrived) continue;
                try
                {
                    Human h = HumanById(member.HumanId);
                    if (h == null || h.isDead) continue;
                    // Looks only for an indoor spot in that location; a member with no spot found
                    // is left where they are.
                    NewNode spot = h.FindSafeTeleport(place, allowOutside: false, allowWindowSpawn: true);
                    if (spot == null)
                    {
                        Debug("no safe spot for " + member.Name + " at " + place.name);
                        continue;
                    }
                    h.Teleport(spot, null, true, false, true);
                    Debug(member.Name + " teleported to " + place.name + " (timeout)");
                }
                catch (Exception e)
                {
                    // Each member has their own try, so one failed teleport doesn't stop the rest.
                    Plugin.Log.LogWarning($"[arrest] could not bring {member.Name} to the suspect: {e.Message}");
                }
            }
        }

        private static void EndTeamGoals(Operation op)
        {
            // Closes the captain's open away span before the goals go, so the span ends at this
            // game time.
            CaptainReturns(op, SessionData.Instance.gameTime);
            foreach (Member member in op.Team)
            {
                try
                {
                    // a wake-up still under way must not be handed the response goal afterwards
                    _waking.Remove(member.HumanId);
                    // The lost-goal count starts again at the next dispatch.
                    _lost.Remove(member.HumanId);
                    Human h = HumanById(member.HumanId);
                    // A member who can't be found still has their goal entry forgotten, so _goals
                    // holds nothing for them.
                    if (h != null) DropGoal(h);
                    else _goals.Remove(member.HumanId);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[arrest] could not stand {member.Name} down: {e.Message}");
                }
            }
            _dispatchedTo.Remove(op.Id);                                        // the team's next patrol is theirs to send
            // Drops a pending after-dispatch report, so one isn't written for a team that already
            // stood down.
            _reportGoals.Remove(op.Id);
            Debug("team for " + op.TargetName + " stood down");
        }

        /// <summary>
        /// The arrest: the team stands down and the suspect is restrained where they are. A suspect
        /// who was armed without the team being warned may hurt officers and may make the arrest
        /// fail; the captain writes about it either way.
        /// </summary>
        private static void Arrest(Operation op, Human target, string why, bool quiet = false)
        {
            Plugin.Log.LogInfo($"[arrest] arresting {op.TargetName}: {why}");
            // The team stands down before the restraint and the rolls, so its goals are gone
            // whether the arrest succeeds or fails.
            EndTeamGoals(op);
            // A suspect the game already holds restrained can't fight back: no injury or failure
            // roll is made.
            bool alreadyRestrained = target.ai?.restrained ?? false;
            List<Member> injured = new();
            // Unwarned means the suspect really has a firearm, the request didn't mark it, and the
            // operation wasn't reassessed (an officer target, or a retry after a failure).
            bool unwarned = !alreadyRestrained && op.Firearm && !op.MarkedArmed && !op.Reassessed;
            if (unwarned)
            {
                injured = RollInjuries(op);
                // The failure chance is clamped to [0, 1]; injuries are rolled before it, so a
                // failed arrest can also leave people hurt.
                bool failed = Dice.NextDouble() < Math.Clamp(Plugin.Cfg.ArrestFailChance.Value, 0f, 1f);
                Plugin.Log.LogInfo($"[arrest] {op.TargetName} was armed and the team wasn't warned: {injured.Count} hurt, " +
                                   $"arrest {(failed ? "failed" : "made anyway")}");
                if (failed)
                {
                    // A failure goes to Regrouping and returns; the suspect is neither restrained
                    // nor marked in custody.
                    Fail(op, target, injured);
                    return;
                }
            }

            // Resets the hold fields, so a loaded or retried operation carries no earlier hold.
            op.HoldAddressId = -1;
            op.HoldRoomId = -1;
            op.HoldName = "";
            string at = target.currentGameLocation?.name ?? "";
            Plugin.Log.LogInfo($"[arrest] {op.TargetName} {(alreadyRestrained ? "was already restrained" : "restrained")} where they are" +
                               $"{(at.Length > 0 ? " (" + at + ")" : "")}");
            Restrain(target);
            op.State = OpState.InCustody;
            op.ArrestedAt = SessionData.Instance.gameTime;
            // full is true here, so the arrest question is refreshed and logged at once, whatever
            // its state was.
            MarkArrestQuestion(op, target, true);
            // With quiet set, the operation ends here in custody, with no notice, letter, search
            // warrant or memo.
            if (quiet) return;

            Company division = Warrants.Division(op.StationId);
            Member captain = LeadingCaptain(op);
            string arrestedBy;
            // Only the signing captain speaks in the first person; otherwise the whole team is
            // listed as making the arrest.
            if (captain != null && SignedBy(division, captain))
            {
                List<string> with = op.Team.Where(m => !IsOwnCaptain(m)).Select(MemberLink).ToList();
                arrestedBy = with.Count == 0 ? " I made the arrest myself." : $" I led the team: {string.Join(", ", with)}.";
            }
            else
            {
                arrestedBy = op.Team.Count == 0 ? "" : $" Arrested by {string.Join(", ", op.Team.Select(MemberLink))}.";
            }

            NewGameLocation place = target.currentGameLocation;
            string taken = place == null ? "" : $" Taken at {MailLinks.PlaceLink(place, place.name)}.";
            NewAddress home = target.home;
            bool searchGranted = false;
            try
            {
                // A failed grant is logged and the letter leaves the search-warrant sentence out.
                searchGranted = Warrants.GrantForArrest(home, division, op.TargetName);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[arrest] could not grant a search warrant for {op.TargetName}'s home: {e.Message}");
            }
            string search = searchGranted && home != null
                ? $"I've signed a search warrant for their home at {MailLinks.AddressLink(home)}; it's in your vmail. "
                : "";

            Notify($"Suspect {op.TargetName} is in custody.", InterfaceControls.Icon.HANDCUFFS);
            Letter(division,
                $"Suspect {MailLinks.Citizen(target, op.TargetName)} is in custody.{taken}{arrestedBy} {OneOfOurs(target, division, false)}{search}" +
                $"We can hold them for {HoldText()}; hand the case in before then.",
                "custody notice for " + op.TargetName);
            // The memo follows the custody letter. Its title says "Injured officers" when anyone
            // was hurt, and "Unmarked gun" otherwise.
            if (unwarned)
                Captain.Memo(injured.Count > 0 ? "Injured officers" : "Unmarked gun", InjuredText(op, target, injured, false), true);
        }

        /// <summary>Who gets shot: none, one or two of the officers still standing, those who arrived first.</summary>
        private static List<Member> RollInjuries(Operation op)
        {
            var injured = new List<Member>();
            // The leading captain is never exposed. Members who can't be found or are dead are
            // left out too.
            List<Member> exposed = op.Team
                .Where(m => !IsOwnCaptain(m))
                .Where(m =>
                {
                    Human h = HumanById(m.HumanId);
                    return h != null && !h.isDead;
                })
                .OrderByDescending(m => m.Arrived)
                .ThenBy(_ => Dice.Next())
                .ToList();
            if (exposed.Count == 0) return injured;
            // One roll gates any injury at all. With an injury chance of 0.5, about half the
            // unwarned arrests hurt no one.
            if (Dice.NextDouble() >= Math.Clamp(Plugin.Cfg.ArrestInjuryChance.Value, 0f, 1f)) return injured;

            injured.Add(exposed[0]);
            // A second officer is hurt only when at least two are exposed and a second, separate
            // roll passes, so at most two are ever hurt.
            if (exposed.Count > 1 && Dice.NextDouble() < Math.Clamp(Plugin.Cfg.ArrestSecondInjuryChance.Value, 0f, 1f))
                injured.Add(exposed[1]);

            foreach (Member member in injured)
            {
                member.Injured = true;
                Human h = HumanById(member.HumanId);
                // Each injured member who can still be found is put on sick leave, which keeps
                // them off later teams through Available.
                if (h != null) SickLeave.Start(h, "hurt arresting " + op.TargetName);
            }
            return injured;
        }

        /// <summary>A failed attempt: the team goes home and a bigger one goes later, treating the suspect as armed.</summary>
        private static void Fail(Operation op, Human target, List<Member> injured)
        {
            float now = SessionData.Instance.gameTime;
            // Failed teams pile up across attempts; Team is emptied, so TeamOf and PickTeam's busy
            // set no longer hold these members.
            op.FailedTeam ??= new List<Member>();
            op.FailedTeam.AddRange(op.Team);
            op.Team = new List<Member>();
            // From here on the operation counts as armed, so the next arrest is never unwarned.
            op.Reassessed = true;
            op.State = OpState.Regrouping;
            // Attempts is not raised here; TickRegroup raises it when the new team goes out.
            op.RetryAt = now + Math.Max(0.1f, Plugin.Cfg.ArrestRetryHours.Value);
            // Removes the dispatch record, so the next team is sent fresh.
            _dispatchedTo.Remove(op.Id);
            Plugin.Log.LogInfo($"[arrest] attempt {op.Attempts} on {op.TargetName} failed; " +
                               $"the captain re-assesses (armed) and tries again at {op.RetryAt:0.##}");
            Notify($"The arrest of {op.TargetName} failed: the suspect was armed.", InterfaceControls.Icon.POLICE);
            Captain.Memo("Failed arrest", InjuredText(op, target, injured, true), true);
        }

        private static string InjuredText(Operation op, Human target, List<Member> injured, bool failed)
        {
            Voice voice = CaptainVoice.Current();
            string who = MailLinks.Citizen(target, op.TargetName);
            // Only the first two injured are named, which matches the at most two that
            // RollInjuries hurts.
            string hurt = injured.Count == 0
                ? ""
                : injured.Count == 1
                    ? $"{MemberLink(injured[0])} got shot and is on sick leave for {LeaveDaysText()}. "
                    : $"{MemberLink(injured[0])} and {MemberLink(injured[1])} got shot and are on sick leave for {LeaveDaysText()}. ";
            // The extra lines are added only when someone from the captain's own division was
            // hurt.
            if (injured.Any(m => m.OwnDivision))
            {
                hurt += CaptainVoice.Pick(voice,
                    new[] { "Those are my people, |receiver.casualname|. ", "I'll be the one telling their family. " },
                    new[] { "Those are my people. ", "I'll be telling their family. Hard call to make. " },
                    new[] { "Those are my people, |receiver.casualname|. I was at the hospital half the night. ", "I'll be the one telling their family, and I don't know how. " },
                    new[] { "Those are my people, |receiver.casualname|. My hands are still shaking. ", "I have to call their family. I keep picking up the phone and putting it down. " },
                    new[] { "Those are officers of this division, |receiver.casualname|. ", "I'll be the one notifying their family, as the regulations require. " },
                    new[] { "Those are my people, |receiver.casualname|. I've known them longer than I've known you. ", "I'll be the one telling their family. After that I'll be in my office with the door shut for a while. " });
            }

            if (failed)
            {
                // The retry time is spelled out as a day and a clock time from the operation's
                // RetryAt.
                string when = Shifts.Day(op.RetryAt) + " at " + Shifts.Clock(op.RetryAt);
                return CaptainVoice.Pick(voice,
                    new[]
                    {
                        $"|receiver.casualname|, {who} was armed and we walked in blind. {hurt}The arrest failed. I'm sending a bigger team {when}. Next time the application says so.",
                        $"|receiver.casualname|, your application didn't say {who} had a gun. {who} did. {hurt}We didn't get the suspect. Second team goes in {when}, briefed properly this time.",
                        $"|receiver.casualname|, that arrest was a mess. {who} opened fire on a team that wasn't expecting it. {hurt}We'll try again {when}. Mark an armed suspect as armed."
                    },
                    new[]
                    {
                        $"|receiver.casualname|. {who} was armed. Your application wasn't. {hurt}Arrest failed. Bigger team {when}. Don't do this again.",
                        $"|receiver.casualname|, we walked into {who}'s gun because of your paperwork. {hurt}No arrest. Second team {when}."
                    },
                    new[]
                    {
                        $"|receiver.casualname|, it went wrong. {who} had a gun and the team didn't know. {hurt}We didn't get the suspect. I'm sending a bigger team {when}. Please, next time, put it on the application. You had me worried.",
                        $"|receiver.casualname|, {who} opened fire on the team. {hurt}The arrest failed. We go again {when}, with everyone briefed. I know you didn't mean it, but mark an armed suspect as armed."
                    },
                    new[]
                    {
                        $"|receiver.casualname|, {who} had a gun. A gun! Nobody told us. {hurt}The arrest failed and I'm still shaking. Bigger team {when}. Please, please mark it next time.",
                        $"|receiver.casualname|, I heard the shots over the radio. {who} was armed and we went in blind. {hurt}We didn't get the suspect. I'm sending more people {when}. I can't go through that twice."
                    },
                    new[]
                    {
                        $"|receiver.casualname|, the application for {who} did not state that the suspect was armed. The suspect was. {hurt}The arrest failed. A reinforced team goes in {when}, briefed for an armed suspect. Complete the form properly.",
                        $"|receiver.casualname|, procedure exists for a reason. {who} was armed and the team went in under unarmed rules. {hurt}No arrest. Second attempt {when}, under armed rules."
                    },
                    new[]
                    {
                        $"|receiver.casualname|, one small detail your application left out: {who} had a gun. {who} didn't forget. {hurt}The arrest failed. A bigger team goes in {when}, and this time they'll know. Tick the box next time; it's right there on the form.",
                        $"|receiver.casualname|, {who} was armed, and the team found out the loud way. {hurt}No arrest. We go again {when}, briefed properly. Surprises are lovely at birthdays. Not at doors."
                    });
            }

            // Both texts below are for an arrest that went through; this one is used when nobody
            // was hurt.
            if (injured.Count == 0)
            {
                return CaptainVoice.Pick(voice,
                    new[]
                    {
                        $"|receiver.casualname|, about {who}: nobody got hurt, no thanks to you. The suspect had a gun and your application didn't say so. Finding that out is your job, detective.",
                        $"|receiver.casualname|, {who} was armed, which I had to learn at the door. We were lucky. Don't make me rely on luck again."
                    },
                    new[]
                    {
                        $"|receiver.casualname|. {who} had a gun. Your application didn't. Nobody hurt. Good. Mark the gun next time.",
                        $"|receiver.casualname|, {who} was armed. I found out at the door. Check next time. I want everyone home."
                    },
                    new[]
                    {
                        $"|receiver.casualname|, about {who}: everyone's fine, thank God. But the suspect had a gun and we didn't know. You had me worried. Check next time, for all our sakes.",
                        $"|receiver.casualname|, {who} was armed. We got lucky, and I'd rather not have to. Put it on the application next time."
                    },
                    new[]
                    {
                        $"|receiver.casualname|, {who} had a gun. I only saw it at the door. Nobody got hurt, but I keep thinking about how close that was.",
                        $"|receiver.casualname|, about {who}: armed. Nobody told us. We were lucky. I haven't calmed down yet."
                    },
                    new[]
                    {
                        $"|receiver.casualname|, the application for {who} did not state that the suspect was armed. The suspect was. Nobody was hurt. Assessing the threat is part of the application, not optional.",
                        $"|receiver.casualname|, for your file: {who} was armed and the application said otherwise. No injuries. This goes on the record."
                    },
                    new[]
                    {
                        $"|receiver.casualname|, fun fact about {who}: armed. Your application had other ideas. Nobody got hurt, so I'll spare you the speech. Mostly. Check for a gun next time.",
                        $"|receiver.casualname|, {who} had a gun, which I learned at the door, my least favourite place to learn things. Nobody hurt. Put it on the application next time."
                    });
            }

            return CaptainVoice.Pick(voice,
                new[]
                {
                    $"|receiver.casualname|, we got {who}, but the suspect was armed and nobody warned the team. {hurt}Put it on the application next time.",
                    $"|receiver.casualname|, {who} cost us. {hurt}Your application didn't mention a gun."
                },
                new[]
                {
                    $"|receiver.casualname|. We got {who}. The team got shot at. {hurt}Your application said nothing about a gun.",
                    $"|receiver.casualname|, {who} cost us. {hurt}Mark the gun next time. I mean it."
                },
                new[]
                {
                    $"|receiver.casualname|, we got {who}, but it wasn't clean. {hurt}The suspect was armed and the team didn't know. Please put it on the application next time.",
                    $"|receiver.casualname|, {who} is in custody, but at a price. {hurt}I'm not angry so much as sick about it. Check for a gun."
                },
                new[]
                {
                    $"|receiver.casualname|, we got {who}, but there was shooting. {hurt}Nobody warned the team. I can't stop going over it.",
                    $"|receiver.casualname|, {who} cost us. {hurt}Your application didn't mention a gun, and I didn't check. I should have checked."
                },
                new[]
                {
                    $"|receiver.casualname|, {who} is in custody. {hurt}The application did not state that the suspect was armed. There will be a review.",
                    $"|receiver.casualname|, the arrest of {who} is complete. {hurt}The threat assessment on your application was wrong. Fill it in properly."
                },
                new[]
                {
                    $"|receiver.casualname|, we got {who}. The suspect also got a few shots off, which wasn't on anyone's card. {hurt}No jokes from me about that part. Mark the gun next time.",
                    $"|receiver.casualname|, {who} is in custody. {hurt}Your application forgot the gun. The gun didn't forget us. Put it on the form next time."
                });
        }

        private static string MemberLink(Member m)
        {
            Human h = HumanById(m.HumanId);
            // Falls back to the stored name when the member can no longer be found.
            return h is null ? m.Name : MailLinks.Citizen(h, m.Name);
        }

        private static string HoldText()
        {
            // The hold is at least 0.1 days. For example, 0.5 days reads "12 hours" (0.5 ×
            // RecentHours), 1 reads "a day", and 2.5 reads "2.5 days".
            float days = Math.Max(0.1f, Plugin.Cfg.ArrestHoldDays.Value);
            if (Math.Abs(days - 1f) < 0.01f) return "a day";
            return days < 1f ? $"{days * RecentHours:0} hours" : $"{days:0.#} days";
        }

        private static string LeaveDaysText()
        {
            float days = Math.Max(0.1f, Plugin.Cfg.ArrestLeaveDays.Value);
            // 7 days reads "a week", 1 reads "1 day", and 3 reads "3 days".
            if (Math.Abs(days - 7f) < 0.01f) return "a week";
            return $"{days:0.#} day{(Math.Abs(days - 1f) < 0.01f ? "" : "s")}";
        }

        /// <summary>After a failed attempt: at the retry time a new team goes, sized for an armed suspect.</summary>
        private static void TickRegroup(Operation op, float now)
        {
            Human target = HumanById(op.TargetId);
            // A gone suspect calls the operation off. The team was already emptied by Fail, so no
            // goals need dropping.
            if (target == null || target.isDead || target.removedFromWorld)
            {
                End(op, OpState.CalledOff, "the suspect is dead or gone");
                Notify($"Arrest of {op.TargetName} called off.", InterfaceControls.Icon.POLICE);
                return;
            }
            if (now < op.RetryAt) return;

            // The new team is always sized as for an armed suspect, whatever the request said,
            // using the victim count as it stands now.
            int size = Danger(true, out int victims);
            // The team is picked around the player's division, or else the station's division, as
            // in Dispatch.
            List<Member> team = PickTeam(target, size, Employment.Division ?? Warrants.Division(op.StationId));
            op.Attempts++;
            op.Danger = size;
            op.Victims = victims;
            op.Team = team;
            op.State = OpState.EnRoute;
            op.RetryAt = -1f;
            // The new attempt gets a fresh deadline, counted from now.
            op.Deadline = now + Math.Max(0.1f, Plugin.Cfg.ArrestTimeoutHours.Value);
            // Opens a new away span for the captain when the new team is led by one.
            CaptainLeaves(op, now);

            Plugin.Log.LogInfo($"[arrest] attempt {op.Attempts} on {op.TargetName}: {Officers(op)} officers{(LeadingCaptain(op) != null ? " + the captain" : "")} " +
                               $"(size {size}, treated as armed): " + string.Join(", ", team.Select(Describe)));
            SendTeam(op, target);
            Notify($"Second arrest team sent for {op.TargetName}: {TeamNames(op)}.", InterfaceControls.Icon.ENFORCER);
        }

        private static void Restrain(Human target)
        {
            NewAIController ai = target.ai;
            if (ai == null) return;
            if (!ai.restrained)
            {
                // Big sets a long restraint time on the game's side.
                ai.SetRestrained(true, Big);
                Debug(target.GetCitizenName() + " restrained");
            }
            // Each custody tick tops the restraint time back up to Big once it has dropped below
            // 50000, so it doesn't run out while the hold lasts.
            if (ai.restrainTime < 50000f) ai.restrainTime = Big;
        }

        /// <summary>Keeps the arrest question on the case's Resolution Form in step with the custody.</summary>
        private static void MarkArrestQuestion(Operation op, Human target, bool full)
        {
            try
            {
                // With no case on the operation, the active murder case is used.
                Case c = op.CaseId.HasValue ? ResolveForm.ById(op.CaseId) : MurderController.Instance?.currentActiveCase;
                if (c == null)
                {
                    if (full) Debug("no open case for " + op.TargetName + ": arrest question not updated");
                    return;
                }

                Case.ResolveQuestion question = ResolveForm.ArrestQuestion(c);
                if (question == null)
                {
                    if (full) Debug($"case {c.id} has no arrest question");
                    return;
                }

                // On a regular tick, a question that already holds is just recorded as ticked,
                // with no refresh.
                if (!full && question.isValid)
                {
                    _questionValid[op.Id] = true;
                    return;
                }

                // Anything but a true result counts as not ticked.
                bool ticked = ResolveForm.RefreshArrestQuestion(c, full) == true;
                // Logs on a full update, on the first update for this operation, or when the
                // ticked state has flipped since the last one.
                if (full || !_questionValid.TryGetValue(op.Id, out bool was) || was != ticked)
                {
                    ResolveForm.Answer a = ResolveForm.Read(c);
                    string named = a.Human != null ? a.Human.GetCitizenName() : a.State.ToString().ToLowerInvariant();
                    Plugin.Log.LogInfo($"[arrest] Resolution Form of case {c.id}: arrest question {(ticked ? "ticked" : "not ticked")} " +
                                       $"(form names {named}, we hold {op.TargetName}, restrained {target.ai?.restrained ?? false})");
                }
                _questionValid[op.Id] = ticked;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[arrest] could not update the arrest question for {op.TargetName}: {e}");
            }
        }

        private static void TickCustody(Operation op, float now)
        {
            Human target = HumanById(op.TargetId);
            if (target == null || target.removedFromWorld || target.isDead)
            {
                // A suspect removed from the world counts as convicted, as does one the game marks
                // convicted; a death otherwise ends as CalledOff.
                bool convicted = (target is not null && target.ai?.isConvicted == true) || target?.removedFromWorld == true;
                End(op, convicted ? OpState.Convicted : OpState.CalledOff,
                    target?.isDead == true && !target.removedFromWorld ? "died in custody" : "taken off the streets");
                return;
            }

            // The hold runs RecentHours × days from the arrest: arrested at game hour 100 with a
            // two-day hold, the suspect is released at 148.
            if (now >= op.ArrestedAt + RecentHours * Math.Max(0.1f, Plugin.Cfg.ArrestHoldDays.Value))
            {
                Release(op, target, "hold expired", "we couldn't hold them any longer without the case closed.");
                return;
            }

            Restrain(target);
            // full is false, so only a change in the ticked state is logged.
            MarkArrestQuestion(op, target, false);
        }

        /// <summary>Picks an operation up after a load: a team on its way finishes the arrest off-screen.</summary>
        private static void AfterLoad(Operation op)
        {
            Human target = HumanById(op.TargetId);
            // A missing target is only logged. The operation stays live, and the next regular tick
            // deals with it (TickEnRoute and TickRegroup call it off).
            if (target == null)
            {
                Plugin.Log.LogWarning($"[arrest] after load: {op.TargetName} (human {op.TargetId}) not found");
                return;
            }

            // A regrouping operation waits for its RetryAt as usual; there are no goals to
            // restore.
            if (op.State == OpState.Regrouping)
            {
                Plugin.Log.LogInfo($"[arrest] after load: regrouping for another go at {op.TargetName} at {op.RetryAt:0.##}");
                return;
            }

            if (op.State == OpState.EnRoute)
            {
                Plugin.Log.LogInfo($"[arrest] after load: the team was on its way to {op.TargetName}, finishing the arrest off-screen");
                // The team goals were not saved, so the arrest is made at once; the unwarned-gun
                // rolls still apply.
                Arrest(op, target, "finished off-screen after loading");
                return;
            }

            Plugin.Log.LogInfo($"[arrest] after load: {op.TargetName} in custody; the game kept the restraint: {target.ai?.restrained ?? false}");
            // For a suspect in custody, any team goals left over are cleared, the restraint is set
            // again, and the question is refreshed.
            EndTeamGoals(op);
            Restrain(target);
            MarkArrestQuestion(op, target, true);
        }

        /// <summary>
        /// The only way into Released, Convicted or CalledOff. It closes the captain's span, stamps
        /// EndedAt for Shown, and trims the history.
        /// </summary>
        private static void End(Operation op, OpState state, string outcome)
        {
            CaptainReturns(op, SessionData.Instance.gameTime);
            op.State = state;
            op.EndedAt = SessionData.Instance.gameTime;
            op.Outcome = outcome;
            _dispatchedTo.Remove(op.Id);
            Plugin.Log.LogInfo($"[arrest] operation against {op.TargetName} ended: {state} ({outcome})");
            Trim();
        }

        private static void Release(Operation op, Human target, string outcome, string why)
        {
            try
            {
                // The restraint is lifted only when the suspect is still restrained; a failure is
                // logged and the operation ends anyway.
                if (target.ai != null && target.ai.restrained) target.ai.SetRestrained(false, 0f);
                Debug(op.TargetName + " released where they are");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[arrest] could not release {op.TargetName} cleanly: {e.Message}");
            }

            End(op, OpState.Released, outcome);
            Notify($"{op.TargetName} has been released.", InterfaceControls.Icon.POLICE);
            string who = MailLinks.Citizen(target, op.TargetName);
            // The memo text ends with the given why; the reason passed to End is the shorter
            // outcome.
            Captain.Memo("Released", CaptainVoice.Pick(
                new[] { $"|receiver.casualname|, we had to let {who} go: {why}" },
                new[] { $"|receiver.casualname|. {who} walked: {why}", $"|receiver.casualname|, {who} is back on the street: {why}" },
                new[] { $"|receiver.casualname|, I'm sorry, we had to let {who} go: {why} We'll get there.", $"|receiver.casualname|, {who} is out, I'm afraid: {why} Don't take it too hard." },
                new[] { $"|receiver.casualname|, we had to let {who} go: {why} I hope to God we haven't just let the killer walk.", $"|receiver.casualname|, {who} walked out an hour ago: {why} I don't like it." },
                new[] { $"|receiver.casualname|, {who} has been released: {why}", $"|receiver.casualname|, for your records: {who} has been released. Reason: {why}" },
                new[] { $"|receiver.casualname|, we had to let {who} go: {why} Bit awkward. I held the door, for old times' sake.", $"|receiver.casualname|, {who} is a free citizen again: {why} Don't worry, I didn't apologise. Much." }), true);
        }

        /// <summary>
        /// A handed-in case ends its operations: a team still out is called off, a suspect the game
        /// convicted stays convicted, anyone else in custody is released.
        /// </summary>
        public static void OnCaseResolved(Case c)
        {
            // Operations that have no case are tied to whichever murder or main-story case is
            // handed in.
            bool murderCase = c.caseType == Case.CaseType.murder || c.caseType == Case.CaseType.mainStory;
            // Snapshot, because End changes states and trims _ops during the loop.
            foreach (Operation op in Active.ToList())
            {
                bool ours = op.CaseId.HasValue ? op.CaseId == c.id : murderCase;
                if (!ours) continue;
                try
                {
                    Human target = HumanById(op.TargetId);
                    // A team still out, or one waiting to retry, is called off, whatever the
                    // verdict.
                    if (op.State == OpState.EnRoute || op.State == OpState.Regrouping)
                    {
                        EndTeamGoals(op);
                        End(op, OpState.CalledOff, "case closed before the arrest");
                        Notify($"Arrest of {op.TargetName} called off: case closed.", InterfaceControls.Icon.POLICE);
                        continue;
                    }

                    // A suspect the game removed or convicted ends as Convicted; anyone else in
                    // custody is released below.
                    if (target == null || target.removedFromWorld || (target.ai?.isConvicted ?? false))
                    {
                        End(op, OpState.Convicted, "convicted when the case was handed in");
                        continue;
                    }

                    Release(op, target, "case closed without a conviction", "the case is closed and nothing in it puts them away.");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[arrest] case resolved, operation against {op.TargetName}: {e}");
                }
            }
        }

        /// <summary>The operation and team member a human is out with, until an hour after the arrest.</summary>
        public static (Operation op, Member member)? TeamOf(int humanId, float now)
        {
            foreach (Operation op in Active)
            {
                // A regrouping operation has no team out.
                if (op.State == OpState.Regrouping) continue;
                // A custody team still counts as out for TeamAfterArrestHours after the arrest,
                // then no longer.
                if (op.State == OpState.InCustody && now > op.ArrestedAt + TeamAfterArrestHours) continue;
                foreach (Member m in op.Team)
                    if (m.HumanId == humanId) return (op, m);
            }
            return null;
        }

        /// <summary>
        /// CalledOff has no arm of its own and reads through the default.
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

        /// <summary>
        /// Both the copied preset and its presetName get this name, so IsOurGoal can also tell a
        /// goal apart by name.
        /// </summary>
        private const string GoalName = "DetectiveRoutineArrestResponse";
        /// <summary>
        /// Built once by GoalPreset and then reused for every team.
        /// </summary>
        private static AIGoalPreset _goalPreset;
        /// <summary>
        /// Once building the copy fails, it is not tried again, and every member patrols instead.
        /// </summary>
        private static bool _goalPresetFailed;
        private static readonly Dictionary<int, NewAIGoal> _goals = new();       // the goal we set, per human
        private static readonly Dictionary<int, float> _waking = new();          // woken, waiting on the game: when
        private static readonly Dictionary<int, int> _lost = new();              // times a member's goal went missing
        /// <summary>
        /// Keyed by operation id. The entry is removed in End, Fail and EndTeamGoals, so a team
        /// sent again starts without one.
        /// </summary>
        private static readonly Dictionary<string, (nint dest, nint goal)> _dispatchedTo = new();
        /// <summary>
        /// Operation ids whose team goals are to be logged once, on the first en route tick after
        /// dispatch.
        /// </summary>
        private static readonly HashSet<string> _reportGoals = new();
        /// <summary>
        /// A restraint time set by Restrain and topped up on each custody tick.
        /// </summary>
        private const float Big = 100000f;
        /// <summary>The operations' own tick, in real seconds.</summary>
        private const float TickSeconds = 2f;
        private static float _nextOpTick;
        /// <summary>How long after the arrest the team still counts as out with the operation.</summary>
        private const float TeamAfterArrestHours = 1f;
        private const int GoalPriority = 11;          // above every goal a daytime citizen chooses from
        private const float WakeWaitSeconds = 20f;     // the game's own wake-up takes a while
        private const float ArrivalRadius = 10f;       // horizontal, in metres
        private const float ArrivalHeight = 2.5f;      // same floor only

        /// <summary>
        /// The team's response goal: a copy of the game's enforcer response preset with its own
        /// priority, re-pointed at the destination and run at once (<see cref="ForceRun"/>). The copy
        /// exists only for this run and is never saved.
        /// </summary>
        private static AIGoalPreset GoalPreset()
        {
            // A cached copy is returned; after one failure, null is returned for good.
            if (_goalPreset != null) return _goalPreset;
            if (_goalPresetFailed) return null;
            try
            {
                AIGoalPreset source = RoutineControls.Instance?.enforcerResponse;
                if (source == null)
                {
                    _goalPresetFailed = true;
                    Plugin.Log.LogWarning("[arrest] no enforcer response goal in RoutineControls; the team will patrol instead");
                    return null;
                }

                // A copy, so the game's own enforcer response preset keeps its priority and save
                // setting.
                var preset = UnityEngine.Object.Instantiate(source);
                preset.name = GoalName;
                preset.presetName = GoalName;
                preset.basePriority = GoalPriority;
                preset.minMaxPriority = new Vector2(GoalPriority, GoalPriority);
                // With saving off, a load finds no response goals; AfterLoad and the regular ticks
                // set them up again.
                preset.disableSave = true;
                preset.forcePriorityUpdateOnCreation = true;
                // Keeps the copy from being unloaded as an unused asset while it is cached here.
                preset.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _goalPreset = preset;
                Plugin.Log.LogInfo($"[arrest] response goal: copy of {source.name} (priority {source.basePriority}, category {source.category}, " +
                                   $"location {source.locationOption}) with priority {GoalPriority}, not saved");
                return preset;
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
            AIGoalPreset p = goal?.preset;
            if (p == null) return false;
            // Pointer identity with the cached copy first; the name test also matches a goal whose
            // preset is not that exact object.
            if (_goalPreset != null && p.Pointer == _goalPreset.Pointer) return true;
            return p.name == GoalName;
        }

        /// <summary>An address that is neither a home nor a company.</summary>
        private static bool IsTransient(NewGameLocation loc)
        {
            var addr = loc?.thisAsAddress;
            // Null for a location that is not an address at all, so that case counts as not
            // transient.
            return addr != null && addr.residence == null && addr.company == null;
        }

        /// <summary>Where the team goes: the home when the suspect is elsewhere in the home's building, else where they are.</summary>
        private static NewGameLocation Destination(Human target)
        {
            NewGameLocation place = target.currentGameLocation;
            if (place == null) return null;
            NewAddress home = target.home;
            // The team goes to the home only when the suspect is in a transient address in the
            // same building as that home.
            if (home != null && IsTransient(place) && place.building != null && home.building != null &&
                home.building.Pointer == place.building.Pointer)
                return home;
            return place;
        }

        private static nint KeyOf(NewGameLocation loc) =>
            loc.building != null ? loc.building.Pointer : loc.Pointer;

        private static bool Reached(Human h, Human target)
        {
            NewGameLocation there = target.currentGameLocation;
            if (there != null && h.currentGameLocation != null &&
                h.currentGameLocation.Pointer == there.Pointer)
                return true;                                            // same venue: the arrest finds them
            // Different buildings means not reached, unless both are outside (both buildings
            // null).
            if (!Equals(h.currentBuilding?.Pointer, target.currentBuilding?.Pointer) &&
                !(h.currentBuilding == null && target.currentBuilding == null)) return false;
            Vector3 a = h.transform.position, b = target.transform.position;
            // Same floor within 2.5 metres of height, and within 10 metres across: 8 metres apart
            // on one floor counts, while a 3 metre height gap doesn't.
            return Mathf.Abs(a.y - b.y) < ArrivalHeight &&
                   Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z)) < ArrivalRadius;
        }

        /// <summary>
        /// Returns a short status for the log. It either sets the response goal or explains why the
        /// member isn't on it yet.
        /// </summary>
        private static string Respond(Member m, Human h, NewGameLocation dest)
        {
            NewAIController ai = h.ai;
            if (ai == null) return "no AI";
            AIGoalPreset preset = GoalPreset();
            if (preset == null)
            {
                // Without the copied preset, the member patrols the destination instead.
                ai.Patrol(dest);
                return $"patrol fallback, priority {ai.patrolGoal?.priority ?? 0:0.#}";
            }

            // Clears any earlier response goal and any patrol, so the member never holds two of
            // ours.
            DropGoal(h);                                        // ours before, and the patrol too

            // asleep: wake first; the goal is given once they are up. The wait counts from the
            // wake-up itself.
            if (h.isAsleep)
            {
                // The member is woken and the wake-up time recorded; KeepResponding gives the goal
                // once they are up.
                h.WakeUp(false);
                _waking[m.HumanId] = Time.unscaledTime;
                return $"was asleep, woken up (current goal {ai.currentGoal?.preset?.name ?? "none"}); will go once up";
            }
            // Waits while the member is still on the game's awaken goal, but no longer than
            // WakeWaitSeconds after the wake-up.
            if (_waking.TryGetValue(m.HumanId, out float wakeStart) &&
                Time.unscaledTime - wakeStart < WakeWaitSeconds &&
                IsAwakening(ai))
                return "still getting up";
            _waking.Remove(m.HumanId);

            NewAIGoal goal = ai.CreateNewGoal(preset, 0f, 0f, null, null, dest, null, null, -2);
            // When the game gives no goal, nothing is tracked and KeepResponding tries again on a
            // later tick.
            if (goal == null) return "the game refused the goal";
            // The goal object is kept, so HasGoal can later tell whether the controller still
            // holds it.
            _goals[m.HumanId] = goal;
            ForceRun(goal);
            return $"goal priority {goal.priority:0.#}, current goal {CurrentGoal(ai)}";
        }

        private static bool IsAwakening(NewAIController ai)
        {
            AIGoalPreset awaken = RoutineControls.Instance?.awakenGoal;
            AIGoalPreset cur = ai.currentGoal?.preset;
            // Compares preset pointers with the game's awaken goal; false when either one is
            // missing.
            return awaken != null && cur != null && cur.Pointer == awaken.Pointer;
        }

        private static string CurrentGoal(NewAIController ai)
        {
            NewAIGoal g = ai.currentGoal;
            return g == null ? "none" : $"{g.preset?.name ?? "?"} ({g.priority:0.#})";
        }

        /// <summary>Marks every action of the goal to run at once, so no other goal queues it behind.</summary>
        private static void ForceRun(NewAIGoal goal)
        {
            var actions = goal.actions;
            if (actions == null) return;
            foreach (NewAIAction a in actions)
                if (a != null && !a.forceRun) a.forceRun = true;
        }

        /// <summary>
        /// Keeps each member on the response goal: a woken member gets it once up, a member who
        /// still has it has it run again, and a member who lost it has it set again.
        /// </summary>
        private static void KeepResponding(Operation op, NewGameLocation dest)
        {
            foreach (Member m in op.Team)
            {
                try
                {
                    Human h = HumanById(m.HumanId);
                    if (h?.ai == null || h.isDead) continue;
                    if (_waking.ContainsKey(m.HumanId))
                    {
                        // Skips the member while they are asleep, or awakening within the wait.
                        // After that, Respond hands them the goal and the member is done for this
                        // tick.
                        if (h.isAsleep || (IsAwakening(h.ai) && Time.unscaledTime - _waking[m.HumanId] < WakeWaitSeconds)) continue;
                        Plugin.Log.LogInfo($"[arrest] {m.Name} is up, sent to {dest.name}: {Respond(m, h, dest)}");
                        continue;
                    }
                    // Without the copied preset the members are on a patrol, and there is no goal
                    // to keep.
                    if (GoalPreset() == null) continue;
                    // A goal still held is forced to run again each tick, so another goal cannot
                    // queue it behind.
                    if (_goals.TryGetValue(m.HumanId, out NewAIGoal goal) && HasGoal(h.ai, goal))
                    {
                        ForceRun(goal);
                    }
                    else
                    {
                        // the goal is gone: set it again, logging the first few times and then now and then
                        int times = _lost.TryGetValue(m.HumanId, out int t) ? t + 1 : 1;
                        _lost[m.HumanId] = times;
                        string how = Respond(m, h, dest);
                        if (times <= 3 || times % 20 == 0)
                            Plugin.Log.LogInfo($"[arrest] {m.Name} lost the response goal (time {times}), set again: {how}");
                    }
                }
                catch (Exception e)
                {
                    // Each member has their own try, so one failure doesn't stop the rest of the
                    // team.
                    Plugin.Log.LogWarning($"[arrest] could not keep {m.Name} on the way: {e.Message}");
                }
            }
        }

        /// <summary>Whether the controller still holds this very goal.</summary>
        private static bool HasGoal(NewAIController ai, NewAIGoal goal)
        {
            var goals = ai.goals;
            if (goals == null) return false;
            foreach (NewAIGoal g in goals)
                if (g != null && g.Pointer == goal.Pointer) return true;
            return false;
        }

        /// <summary>What each team member is doing, and whether it is our goal.</summary>
        private static void ReportGoals(Operation op, string when)
        {
            foreach (Member m in op.Team)
            {
                Human h = HumanById(m.HumanId);
                if (h?.ai == null) continue;
                // Marks whether the current goal is ours, by pointer or by name.
                bool ours = IsOurGoal(h.ai.currentGoal);
                Plugin.Log.LogInfo($"[arrest] {when}: {m.Name} current goal {CurrentGoal(h.ai)}{(ours ? " = ours" : "")}, " +
                                   $"running {h.isRunning}, asleep {h.isAsleep}, at {h.currentGameLocation?.name ?? "?"}");
            }
        }

        /// <summary>Removes the response goal and the patrol goal, so nothing of ours is left behind.</summary>
        private static void DropGoal(Human h)
        {
            NewAIController ai = h.ai;
            if (ai == null) return;
            // The tracked entry is dropped even when the controller holds no goals.
            _goals.Remove(h.humanID);
            // on the controller's own list: a copy of the goal is not the object we set
            var goals = ai.goals;
            if (goals != null)
            {
                var ours = new List<NewAIGoal>();
                // Collected first and removed afterwards, so the controller's list is not walked
                // while goals leave it.
                foreach (NewAIGoal g in goals)
                    if (IsOurGoal(g)) ours.Add(g);
                foreach (NewAIGoal g in ours) g.Remove();
            }
            // The patrol from the fallback is removed too, along with the patrol location.
            ai.patrolGoal?.Remove();
            ai.patrolGoal = null;
            ai.patrolLocation = null;
        }

        // ---- the team: nearest first, called in off duty if needed, never the target

        public static int Danger(bool armed, out int victims)
        {
            // The minimum team is at least 1, and the maximum never below that minimum.
            int baseSize = Math.Max(1, Plugin.Cfg.ArrestMinTeam.Value);
            int max = Math.Max(baseSize, Plugin.Cfg.ArrestMaxTeam.Value);
            victims = KnownVictims();
            // Extra victims beyond the first add per-victim seats, capped by the victim bonus.
            // With a minimum of 2, a maximum of 6, 1 per extra victim, a bonus cap of 2, a firearm
            // bonus of 2 and 3 victims: 2 + 2 + 2 = 6 armed, 4 unarmed.
            int bonus = Math.Min(Math.Max(0, Plugin.Cfg.ArrestMaxVictimBonus.Value),
                                 Math.Max(0, victims - 1) * Math.Max(0, Plugin.Cfg.ArrestPerExtraVictim.Value));
            return Math.Clamp(baseSize + bonus + (armed ? Math.Max(0, Plugin.Cfg.ArrestFirearmBonus.Value) : 0), baseSize, max);
        }

        public static int ExpectedTeam(bool armed) => Danger(armed, out _);

        /// <summary>Enforcers, and the staff of any division, count as officers.</summary>
        public static bool IsOfficer(Human h) =>
            h != null && (h.isEnforcer || Divisions.IsDivision(h.job?.employer));

        /// <summary>What the report file knows of the suspect's crimes.</summary>
        public static int KnownVictims()
        {
            Human murderer = MurderController.Instance?.currentMurderer;
            // Counts the current murderer's found victims, whoever the suspect is; with no current
            // murderer the count is 0.
            return murderer == null ? 0 : Impatience.FoundVictims(murderer.humanID);
        }

        private static bool ReallyArmed(int humanId)
        {
            // a debug setting forces an armed suspect
            if (Plugin.Cfg.DebugKeys.Value && Plugin.Cfg.ArrestTestArmed.Value) return true;
            // The debug override needs both settings. Otherwise only a recorded killer whose
            // murders used a gun counts as armed.
            return IsMurderer(humanId) && UsesFirearm(humanId);
        }

        /// <summary>Read-only iteration of the game's own murder records.</summary>
        private static IEnumerable<MurderController.Murder> MurdersBy(int humanId)
        {
            MurderController mc = MurderController.Instance;
            if (mc == null) yield break;
            // Both the active and the inactive murder lists are read; a list that is null is
            // skipped.
            Il2CppSystem.Collections.Generic.List<MurderController.Murder>[] lists = { mc.activeMurders, mc.inactiveMurders };
            foreach (var l in lists)
            {
                if (l == null) continue;
                foreach (MurderController.Murder m in l)
                    if (m != null && m.murdererID == humanId) yield return m;
            }
        }

        private static bool IsMurderer(int humanId)
        {
            Human cur = MurderController.Instance?.currentMurderer;
            // The current murderer counts even before any murder record names them.
            if (cur != null && cur.humanID == humanId) return true;
            return MurdersBy(humanId).Any();
        }

        private static bool UsesFirearm(int humanId)
        {
            foreach (MurderController.Murder m in MurdersBy(humanId))
            {
                try
                {
                    // Handgun, rifle and shotgun count as firearms; any other weapon type, or a
                    // missing one, does not.
                    switch (m.weaponPreset?.weapon?.type)
                    {
                        case MurderWeaponPreset.WeaponType.handgun:
                        case MurderWeaponPreset.WeaponType.rifle:
                        case MurderWeaponPreset.WeaponType.shotgun: return true;
                    }
                }
                catch { /* the weapon record is generated data; keep reading the others */ }
            }
            return false;
        }

        private static bool Available(Human h, Human target, HashSet<int> busy)
        {
            // The player, the dead, the removed and the suspect themselves are never picked.
            if (h == null || h.isPlayer || h.isDead || h.removedFromWorld || h.Pointer == target.Pointer) return false;
            if (h.ai == null || h.ai.restrained || h.ai.ko) return false;
            // someone without an employer can't be sent, nor someone already out on an arrest
            if (h.job?.employer == null || busy.Contains(h.humanID)) return false;
            // Officers on sick leave, those wanted themselves, and those still guarding a crime
            // scene are kept out.
            if (SickLeave.OnLeave(h.humanID)) return false;     // hurt in the field: on sick leave
            if (AgainstNow(h.humanID) != null) return false;     // has an arrest warrant on them
            // A failed guard check leaves the person available.
            try { if (CrimeScenes.GuardedBy(h) != null) return false; }   // still guarding a crime scene
            catch { }
            return true;
        }

        /// <summary>
        /// Picks the team. The division's own captain leads and doesn't count against the size; then
        /// come the division's officers nearest the suspect, those on duty first and then those called
        /// in off duty. If that doesn't fill the team, the division with the most officers on duty
        /// helps out, nearest first, and its captain comes along once two of them have, or at the end
        /// if fewer did.
        /// </summary>
        public static List<Member> PickTeam(Human target, int size, Company own)
        {
            List<Member> team = new();
            var list = GameplayController.Instance?.enforcers;
            // No enforcer list or a size of zero or less gives an empty team; only humans in the
            // game's enforcer list are candidates.
            if (list == null || size <= 0) return team;

            // Only members of teams on their way are busy; officers already holding a suspect in
            // custody can be picked again.
            var busy = new HashSet<int>(Arrests.Active.Where(o => o.State == OpState.EnRoute)
                .SelectMany(o => o.Team).Select(m => m.HumanId));
            Vector3 at = Vector3.zero;
            // If the suspect's position can't be read, distances are measured from the world
            // origin.
            try { at = target.transform.position; } catch { }
            // Squared distance is enough for ordering. A member whose position can't be read sorts
            // last.
            float Dist(Human h) { try { return (h.transform.position - at).sqrMagnitude; } catch { return float.MaxValue; } }

            bool ByCompany(Human h) => own != null && h.job.employer.companyID == own.companyID;
            IEnumerable<Human> Ordered(IEnumerable<Human> humans) => humans.OrderBy(Dist);
            int count() => team.Count(m => !IsOwnCaptain(m));   // the leading captain is not one of the threat-sized seats
            // extra lets the leading captain in past the size limit. Nobody is added twice, and
            // nobody is added once the counted seats are full.
            void Add(Human h, bool emergency, bool captain, bool extra = false)
            {
                if ((!extra && count() >= size) || team.Any(m => m.HumanId == h.humanID)) return;
                Company co = h.job.employer;
                team.Add(new Member
                {
                    HumanId = h.humanID, Name = h.GetCitizenName(), CompanyId = co.companyID,
                    Division = co.name ?? "", OwnDivision = ByCompany(h),
                    Emergency = emergency, Captain = captain
                });
            }

            var free = new List<Human>();
            foreach (Human h in list)
                if (Available(h, target, busy)) free.Add(h);

            // the division's own captain leads
            Human acting = free.FirstOrDefault(h => ByCompany(h) && h.job.isOwner);
            // The first free captain of the division found leads, not the nearest; a captain off
            // duty is marked as an emergency call-in.
            if (acting != null) Add(acting, !acting.isOnDuty, true, true);

            List<Human> ownPeople = free.Where(h => ByCompany(h) && !h.job.isOwner).ToList();
            // Own officers on duty come first, nearest first, and then those called in off duty,
            // until the seats are filled.
            foreach (Human h in Ordered(ownPeople.Where(h => h.isOnDuty)))
                Add(h, false, false);
            // the rest of the division's people, called in off duty
            foreach (Human h in Ordered(ownPeople.Where(h => !h.isOnDuty)))
                Add(h, true, false);
            if (count() >= size) return team;

            // the division with the most people on duty helps out
            var other = free.Where(h => !ByCompany(h)).GroupBy(h => h.job.employer.companyID)
                .OrderByDescending(g => g.Count(h => h.isOnDuty && !h.job.isOwner))
                .ThenByDescending(g => g.Count()).FirstOrDefault();
            // With no other division available, the team stays short of the size.
            if (other == null) return team;

            // Helpers on duty come first, then helpers off duty, each group nearest first; their
            // captain is never among the helpers.
            List<Human> helpers = Ordered(other.Where(h => !h.job.isOwner && h.isOnDuty))
                .Concat(Ordered(other.Where(h => !h.job.isOwner && !h.isOnDuty))).ToList();
            Human boss = other.FirstOrDefault(h => h.job.isOwner);
            int added = 0;
            foreach (Human h in helpers)
            {
                if (count() >= size) break;
                Add(h, !h.isOnDuty, false);
                // The helping captain counts as a seat. With size 4 and one own officer: helper,
                // helper, their captain, and then the loop stops at 4.
                if (++added == 2 && boss != null) Add(boss, !boss.isOnDuty, true);    // their captain comes along once two of theirs have
            }
            // A helping division that gave fewer than two sends its captain at the end, if a seat
            // is still free.
            if (added < 2 && boss != null) Add(boss, !boss.isOnDuty, true);
            return team;
        }

        // ---- the captain goes with the team

        public static bool IsOwnCaptain(Member m) => m.Captain && m.OwnDivision;

        /// <summary>The team members who are not the captain: the seats the team size counts.</summary>
        public static int Officers(Operation op) => op.Team.Count(m => !IsOwnCaptain(m));

        /// <summary>The division's captain leading the team, if any.</summary>
        public static Member LeadingCaptain(Operation op) => op.Team.FirstOrDefault(IsOwnCaptain);

        /// <summary>The captain leaves the report reading for the duration of the operation.</summary>
        private static void CaptainLeaves(Operation op, float now)
        {
            Member captain = LeadingCaptain(op);
            if (captain == null) return;
            op.CaptainAway ??= new List<Away>();
            // Only one open span per operation, so a repeated call during the same run adds
            // nothing.
            if (op.CaptainAway.Any(a => a.To < 0f)) return;   // already away for this one
            op.CaptainAway.Add(new Away { From = now });
            Plugin.Log.LogInfo($"[arrest] {captain.Name} leads the team for {op.TargetName}: out of the office, no warrant reviews or report reading until the team stands down");
        }

        private static void CaptainReturns(Operation op, float now)
        {
            if (op.CaptainAway == null) return;
            foreach (Away a in op.CaptainAway)
                if (a.To < 0f)
                {
                    // Every open span closes; Max keeps To from falling before From.
                    a.To = Math.Max(a.From, now);
                    Plugin.Log.LogInfo($"[arrest] the captain is back from the {op.TargetName} operation ({a.To - a.From:0.#}h out)");
                }
        }

        /// <summary>
        /// Checks the spans of every operation, finished ones included. An open span covers any
        /// time from its start on.
        /// </summary>
        public static bool CaptainOut(float time)
        {
            foreach (Operation op in _ops)
            {
                if (op.CaptainAway == null) continue;
                foreach (Away a in op.CaptainAway)
                    if (time >= a.From && (a.To < 0f || time < a.To)) return true;
            }
            return false;
        }

        /// <summary>
        /// The first live operation with the captain still out on it, or null.
        /// </summary>
        public static Operation CaptainOutOn() => Active.FirstOrDefault(op =>
            op.CaptainAway != null && op.CaptainAway.Any(a => a.To < 0f));
    }
}
