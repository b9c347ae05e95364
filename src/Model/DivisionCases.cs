using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Lib = SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Model
{
    /// <summary>
    /// The division's own caseload. Open cases are abstract: a case has no scene, no evidence, no
    /// money. Progress is a number, and the title names something real in the city. The division
    /// keeps roughly three open cases per two officers. Each officer on duty works her current case
    /// every few hours with a roll of dice. Her skill adds up to two dice. Her conscientiousness adds
    /// one, and where the kind of case calls for it, so does her extraversion or agreeableness. The
    /// best die is counted, or the lowest of two when she has none. Two sixes are a breakthrough, a
    /// six is clean progress, a 4-5 is progress with a setback, and anything lower is a setback. Four
    /// setbacks stall the case. The captain hands stalled cases to a free colleague when she is at
    /// her desk. With nobody free, the owner carries on with a clean slate after a day. Closures and
    /// stalls are reported to you in a letter from the captain. All changes are logged.
    ///
    /// Cases live in save data. Loading a save resets the pool and then restores the saved state. The
    /// tick is a cheap scan behind a 2-second gate.
    /// </summary>
    public static class DivisionCases
    {
        public const int SetbackSize = 4;
        private const float KeepClosedDays = 3f;
        private const float ReassignAfterHours = 2f;
        private const float RetryAloneHours = 24f;

        public enum Kind { Burglary, MissingPerson, Assault, Fraud, Noise, Vandalism }

        /// <summary>Which of the three detective traits supplies the civilian trait die for this kind of case.</summary>
        public enum Trait { Conscientiousness, Extraversion, Agreeableness }

        public sealed class Case
        {
            public int Id { get; set; }
            /// <summary>
            /// -1 marks "none" for every id and time field here.
            /// </summary>
            public int DivisionId { get; set; } = -1;
            public Kind Kind { get; set; }
            public int OwnerId { get; set; } = -1;
            public float AssignedAt { get; set; } = -1f;
            public string Title { get; set; } = "";
            public string Short { get; set; } = "";
            public string Ref { get; set; } = "";
            public int AddressId { get; set; } = -1;
            public int HumanId { get; set; } = -1;
            public int CompanyId { get; set; } = -1;
            public int StreetId { get; set; } = -1;
            public int Progress { get; set; }
            /// <summary>
            /// Create overwrites this with the size for the kind.
            /// </summary>
            public int Size { get; set; } = 6;
            public int Setbacks { get; set; }
            public int Rolls { get; set; }
            public float OpenedAt { get; set; }
            public float ClosedAt { get; set; } = -1f;
            public int ClosedBy { get; set; } = -1;
            public float StalledAt { get; set; } = -1f;
            public int StalledBy { get; set; } = -1;
            public bool Claimed { get; set; }
            public bool StallReported { get; set; }
            public bool CloseReported { get; set; }
            public bool Helped { get; set; }
            public bool Thanked { get; set; }

            /// <summary>
            /// ClosedAt is the only record of closure, and -1 means open. A closed case never
            /// counts as stalled, whatever StalledAt holds.
            /// </summary>
            public bool Closed { get { return ClosedAt >= 0f; } }
            public bool IsStalled { get { return !Closed && StalledAt >= 0f; } }
        }

        private static readonly System.Random Dice = new();

        private static List<Case> _cases = new();
        /// <summary>
        /// Officer id -&gt; skill 0 to 2, drawn once per officer and kept.
        /// </summary>
        private static Dictionary<int, int> _skills = new();
        /// <summary>
        /// Officer id -&gt; game time of her last roll. It is saved, so timers carry over a load.
        /// </summary>
        private static Dictionary<int, float> _rolled = new();
        /// <summary>Division id -> when a case was last opened for it. Never forgotten, so a division
        /// is seeded with a whole batch only once.</summary>
        private static Dictionary<int, float> _newCaseAt = new();
        private static float _lastDigest = -1f;
        private static int _nextId = 1;

        private static float _nextTick;
        private static float _readyAt = -1f;
        /// <summary>
        /// This makes the one-line pool summary appear once after each reset or load.
        /// </summary>
        private static bool _summaryPending;

        public static event Action<Case> Stalled;

        public sealed class SavedState
        {
            public List<Case> Cases { get; set; }
            public Dictionary<int, int> Skills { get; set; }
            public Dictionary<int, float> Rolled { get; set; }
            public Dictionary<int, float> NewCaseAt { get; set; }
            public float LastDigest { get; set; } = -1f;
            public int NextId { get; set; } = 1;
        }

        // ------------------------------------------------------------------ queries

        public static IReadOnlyList<Case> All { get { return _cases; } }
        public static bool Enabled { get { return Plugin.Cfg.CasesEnabled.Value; } }

        // ------------------------------------------------------------------ save / load

        public static SavedState Save()
        {
            // The lists and dictionaries are new, but the Case objects in them are shared with the
            // live pool. Later changes to a case also show in a state that is still held.
            return new SavedState
            {
                Cases = _cases.ToList(),
                Skills = new Dictionary<int, int>(_skills),
                Rolled = new Dictionary<int, float>(_rolled),
                NewCaseAt = new Dictionary<int, float>(_newCaseAt),
                LastDigest = _lastDigest,
                NextId = _nextId,
            };
        }

        public static void Load(SavedState saved)
        {
            // Reset runs first so the 3-second start delay, the tick timer and the summary flag
            // apply on every load. With a null save the pool stays empty.
            Reset();
            if (saved != null)
            {
                // The saved collections are adopted by reference, not copied.
                _cases = saved.Cases ?? new List<Case>();
                _skills = saved.Skills ?? new Dictionary<int, int>();
                _rolled = saved.Rolled ?? new Dictionary<int, float>();
                _newCaseAt = saved.NewCaseAt ?? new Dictionary<int, float>();
                _lastDigest = saved.LastDigest;
                // This guards against a saved NextId that is behind the saved cases, so a new case
                // never reuses an id. Example: NextId 1 with saved cases 3 and 7 gives 8.
                _nextId = Math.Max(saved.NextId, _cases.Count == 0 ? 1 : _cases.Max(c => c.Id) + 1);
            }
            _summaryPending = true;
        }

        public static void Reset()
        {
            _cases = new List<Case>();
            _skills = new Dictionary<int, int>();
            _rolled = new Dictionary<int, float>();
            _newCaseAt = new Dictionary<int, float>();
            _lastDigest = -1f;
            _nextId = 1;
            _nextTick = 0f;
            // Ticks wait 3 real seconds after a reset or load before doing any work.
            _readyAt = Time.unscaledTime + 3f;
            _summaryPending = true;
        }

        // ------------------------------------------------------------------ queries

        public static IEnumerable<Case> Open(int divisionId) { return _cases.Where(c => !c.Closed && c.DivisionId == divisionId); }
        public static IEnumerable<Case> OwnedBy(int humanId) { return _cases.Where(c => !c.Closed && c.OwnerId == humanId); }

        /// <summary>The case this officer is working: the earliest assigned of hers that is neither
        /// stalled nor claimed, or else the earliest assigned she owns at all.</summary>
        public static Case CurrentOf(int humanId)
        {
            // The id breaks ties between cases assigned at the same moment.
            var current = OwnedBy(humanId).Where(c => !c.IsStalled && !c.Claimed).OrderBy(c => c.AssignedAt).ThenBy(c => c.Id).FirstOrDefault();
            // The fallback may return a stalled or claimed case, so callers still get the
            // officer's case to show.
            if (current == null) current = OwnedBy(humanId).OrderBy(c => c.AssignedAt).FirstOrDefault();
            return current;
        }

        /// <summary>A missing person case whose task is still at the summons stage does not name the
        /// person yet.</summary>
        public static bool NameHidden(Case c)
        {
            if (c.Kind != Kind.MissingPerson) return false;
            if (c.Closed) return false;
            var task = Tasks.ForCase(c.Id);
            // Without a task, the name is shown.
            return task != null && task.Type == Tasks.Type.Summons;
        }
        /// <summary>The street the missing person lives on, or null.</summary>
        internal static string HiddenStreet(Case c) { return Anchors.StreetOf(Arrests.HumanById(c.HumanId)?.home); }
        /// <summary>Case title for pool lines, notes, track notes, the log — naming a missing person before anything has been done on them withheld ("Missing person, Cotswold Way").</summary>
        public static string TitleOf(Case c) { if (!NameHidden(c)) return c.Title; string st = HiddenStreet(c); return st == null ? "Missing person" : "Missing person, " + st; }
        public static string ShortOf(Case c) { if (!NameHidden(c)) return c.Short; string st = HiddenStreet(c); return st == null ? "Missing person" : "Missing, " + st; }
        public static string RefOf(Case c) { if (!NameHidden(c)) return c.Ref; string st = HiddenStreet(c); return st == null ? "the missing person case" : "the missing person case on " + st; }

        public static Case ById(int id)                  { return _cases.FirstOrDefault(c => c.Id == id); }

        /// <summary>Moves a case along from the detective's own work. `clean` also clears its setbacks
        /// and any stall.</summary>
        public static void Help(Case c, int gain, bool clean, float now, string why)
        {
            if (c.Closed) return;
            // A negative gain counts as zero, and progress never passes Size.
            c.Progress = Math.Min(c.Size, c.Progress + Math.Max(0, gain));
            c.Helped = true;
            if (clean)
            {
                // StalledBy is not cleared here, and the digest lists any open case with StalledBy
                // set and StallReported unset. Marking it reported keeps a stall the detective has
                // already cleared out of the next letter.
                if (c.StalledAt >= 0f) c.StallReported = true;
                c.Setbacks = 0;
                c.StalledAt = -1f;
            }
            Log($"[cases] #{c.Id} {c.Title}: +{gain} from the detective ({why}); progress {c.Progress}/{c.Size}, setbacks {c.Setbacks}/{SetbackSize}");
            if (c.Progress >= c.Size)
            {
                c.ClosedAt = now;
                // A case with no owner is credited to whoever stalled it, which can still be -1.
                c.ClosedBy = c.OwnerId >= 0 ? c.OwnerId : c.StalledBy;
                c.CloseReported = false;
                c.Claimed = false;
                Log($"[cases] #{c.Id} {c.Title}: closed by {NameOf(c.ClosedBy)} with the detective's help");
                Ratings.CaseClosed(c);
            }
        }

        public static void ForceStall(Case c, float now)
        {
            // A case that is already stalled keeps its original stall time and officer.
            if (c.Closed || c.IsStalled) return;
            c.Setbacks = SetbackSize;
            c.StalledAt = now;
            c.StalledBy = c.OwnerId;
            c.StallReported = false;
            Log($"[cases] #{c.Id} {c.Title}: stalled for testing");
        }

        public static IEnumerable<Case> ClosedBy(int humanId) { return _cases.Where(c => c.Closed && c.ClosedBy == humanId).OrderByDescending(c => c.ClosedAt); }

        public static int Size(Kind kind)
        {
            switch (kind)
            {
                case Kind.Burglary:      case Kind.Assault:      return 6;
                case Kind.MissingPerson: case Kind.Fraud:        return 8;
                default:                                         return 4;
            }
        }

        /// <summary>The detective trait a case of this kind calls on for help.</summary>
        public static Trait HelpingTrait(Kind kind)
        {
            switch (kind)
            {
                case Kind.MissingPerson: case Kind.Assault: return Trait.Extraversion;
                case Kind.Noise:                            return Trait.Agreeableness;
                default:                                    return Trait.Conscientiousness;
            }
        }

        public static string KindName(Kind kind)
        {
            switch (kind)
            {
                case Kind.Burglary:      return "Burglary";
                case Kind.MissingPerson: return "Missing person";
                case Kind.Assault:       return "Assault";
                case Kind.Fraud:         return "Fraud";
                case Kind.Noise:         return "Noise complaints";
                default:                 return "Vandalism";
            }
        }

        public static float Fraction(Case c)
        {
            // A size of 0 or less gives 0 instead of dividing by it.
            return c.Size > 0 ? Mathf.Clamp01((float)c.Progress / c.Size) : 0f;
        }

        // ------------------------------------------------------------------ tick

        public static void Tick()
        {
            if (!Enabled) return;
            float now = UnityEngine.Time.unscaledTime;
            if (_readyAt >= 0f && now < _readyAt) return;
            if (now < _nextTick) return;
            // The gate uses real time, so game speed does not change how often the pool is
            // scanned.
            _nextTick = now + 2f;

            var session = SessionData.Instance;
            var city    = CityData.Instance;
            // Nothing happens until the city has citizens.
            if (session == null || city?.citizenDirectory == null || city.citizenDirectory.Count == 0) return;
            float gameTime = session.gameTime;
            try
            {
                var divisions = Divisions.AllDivisions();
                if (divisions.Count == 0) return;
                foreach (var division in divisions) TickDivision(division, gameTime, force: false);
                Trim(gameTime);
                Digest(gameTime);
                if (_summaryPending)
                {
                    _summaryPending = false;
                    Plugin.Log.LogInfo("[cases] " + _cases.Count(c => !c.Closed) + " open cases (" + _cases.Count(c => c.IsStalled) + " stalled), " + _cases.Count(c => c.Closed) + " closed recently, in " + divisions.Count + " divisions");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[cases] tick failed: " + ex);
                // After a failure the next attempt comes 10 seconds later instead of 2.
                _nextTick = now + 10f;
            }
        }

        /// <summary>Tester hotkey: roll every officer's case this instant, whether or not her timer has
        /// expired, and log a full per-officer breakdown of what the pool is doing.</summary>
        public static void DebugRollNow()
        {
            if (!Enabled)
            {
                Plugin.Log.LogInfo("[cases] the division case pool is off (Cases.Enabled = false)");
                return;
            }
            float gameTime = SessionData.Instance.gameTime;
            int before = _cases.Sum(c => c.Rolls);
            foreach (var division in Divisions.AllDivisions()) TickDivision(division, gameTime, force: true);
            Plugin.Log.LogInfo("[cases] debug: " + (_cases.Sum(c => c.Rolls) - before) + " rolls made now");
            LogPool(gameTime);
            Lib.GameMessage.Broadcast("Division cases: " + _cases.Count(c => !c.Closed) + " open. Rolled and written to the log.", InterfaceController.GameMessageType.notification, InterfaceControls.Icon.answerPhone);
        }

        private static void LogPool(float now)
        {
            foreach (var g in _cases.GroupBy(c => c.DivisionId).OrderBy(g => g.Key))
            {
                var division = DivisionById(g.Key);
                // A division that has vanished is shown by its id, with a target of 2.
                Plugin.Log.LogInfo("[cases] " + (division?.name ?? "division " + g.Key) + ": " + g.Count(c => !c.Closed) + " open, target " + Target(Officers(division).Count));
                foreach (var c in g.OrderBy(c => c.Closed).ThenBy(c => c.Id))
                    Plugin.Log.LogInfo("[cases]   #" + c.Id + " " + c.Title + ": " + Describe(c, now));
            }
        }

        private static string Describe(Case c, float now)
        {
            string owner = Arrests.HumanById(c.OwnerId)?.GetCitizenName() ?? "unassigned";
            string status = !c.Closed
                ? (!c.IsStalled ? "open" : "stalled since " + Shifts.Day(c.StalledAt) + " " + Shifts.Clock(c.StalledAt) + (c.Claimed ? ", claimed" : ""))
                : "closed by " + (Arrests.HumanById(c.ClosedBy)?.GetCitizenName() ?? "?") + " " + Shifts.Day(c.ClosedAt);
            return owner + ", progress " + c.Progress + "/" + c.Size + ", setbacks " + c.Setbacks + "/" + SetbackSize + ", " + c.Rolls + " rolls, " + status;
        }

        // ------------------------------------------------------------------ the per-division work

        private static void TickDivision(Company division, float now, bool force)
        {
            int divId = division.companyID;
            var officers = Officers(division);

            foreach (var c in Open(divId).ToList())
                if (c.OwnerId < 0 || !officers.Any(o => o.humanID == c.OwnerId))
                {
                    string owner = c.OwnerId < 0 ? "nobody" : Arrests.HumanById(c.OwnerId)?.GetCitizenName() ?? "#" + c.OwnerId;
                    // An unowned case stays unowned while there are no officers. A departed
                    // owner's case is always reassigned, and if no one else is left, it goes to
                    // nobody.
                    if (c.OwnerId >= 0 || officers.Count > 0)
                        Assign(c, officers, now, exclude: c.OwnerId, reason: c.OwnerId >= 0 ? owner + " is no longer with the division" : "unassigned");
                }

            // A division that has never had a case opened is seeded with its whole target at once,
            // part-way along. After that, it gets at most one new case a day while it is under target.
            int target = officers.Count == 0 ? 0 : Target(officers.Count);
            int current = Open(divId).Count();
            // _newCaseAt is saved and never cleared, so a division gets its batch of seed cases
            // only once. A division with no officers gets no cases.
            if (!_newCaseAt.ContainsKey(divId) && target > 0)
            {
                for (int n = 0; n < target; n++) Create(division, officers, now, seed: true);
                _newCaseAt[divId] = now;
            }
            else if (current < target && now - _newCaseAt.GetValueOrDefault(divId, -1000f) >= RetryAloneHours)
            {
                Create(division, officers, now, seed: false);
                _newCaseAt[divId] = now;
            }

            // A stalled case goes to a free colleague once it has sat two hours and the captain is at
            // her desk. With no one free, its owner takes it up again with a clean slate after a day.
            foreach (var c in Open(divId).Where(c => c.IsStalled && !c.Claimed).ToList())
            {
                // Free means fit for work, not on duty. While anyone is free, only the captain can
                // move the case. The one-day fallback applies only when nobody is free.
                var free = officers.Where(o => o.humanID != c.OwnerId && CanWork(o)).ToList();
                if (free.Count > 0)
                {
                    if (now - c.StalledAt >= ReassignAfterHours && CaptainAt(division, now))
                    {
                        // The slate is cleared before the handover, so the new owner starts with
                        // no setbacks. Her old owner is already left out of `free`.
                        c.StalledAt = -1f;
                        c.Setbacks = 0;
                        Assign(c, free, now, exclude: -1, reason: "stalled, the captain hands it over");
                    }
                }
                else if (now - c.StalledAt >= RetryAloneHours)
                {
                    c.StalledAt = -1f;
                    c.Setbacks = 0;
                    c.AssignedAt = now;
                    Log($"[cases] #{c.Id} {c.Title}: no one else free, back to {NameOf(c.OwnerId)} with a clean slate");
                }
            }

            // The rolls: each officer who is on duty and fit for work rolls her current case once per
            // roll interval.
            float interval = Math.Max(0.25f, Plugin.Cfg.CasesRollHours.Value);
            foreach (var officer in officers)
            {
                // Officers with no case, or whose current case is stalled or claimed, do not roll.
                // CurrentOf can return such a case as a fallback.
                if (!(CurrentOf(officer.humanID) is { } mine && !mine.IsStalled && !mine.Claimed)) continue;
                // On sick leave, suspended, stood down from the department, or taken off mid-shift: not at their case — and the clock restarts when they are, so they are not rolling the instant they are back.
                if (!CanWork(officer) || !officer.isOnDuty) { if (!force) _rolled.Remove(officer.humanID); continue; }
                if (!force)
                {
                    // When an officer is first seen, only her clock starts. Her first roll comes
                    // one full interval after that.
                    if (!_rolled.TryGetValue(officer.humanID, out float last)) { _rolled[officer.humanID] = now; continue; }
                    if (now - last < interval) continue;
                }
                // A forced roll also resets the officer's clock, so her next timed roll is a full
                // interval later.
                _rolled[officer.humanID] = now;
                Roll(mine, officer, now);
            }
        }

        /// <summary>Fit for work: not dead, not on sick leave, and not suspended, locked up, or away on a post of his own.</summary>
        private static bool CanWork(Human h)
        {
            // The team check reads the live game time, not the tick's `now`.
            return !h.isDead && !SickLeave.OnLeave(h.humanID) && Arrests.AgainstNow(h.humanID) == null && !Arrests.TeamOf(h.humanID, SessionData.Instance.gameTime).HasValue;
        }

        /// <summary>Whether the captain is at her desk: in the detective's own division, on duty and
        /// not out; elsewhere, the director on duty, or no director at all.</summary>
        private static bool CaptainAt(Company division, float now)
        {
            if (Employment.Division is { } own && own.companyID == division.companyID) return Captain.OnDuty(now) && !Arrests.CaptainOut(now);
            return division.director == null || division.director.isOnDuty;
        }

        // ------------------------------------------------------------------ staffing

        /// <summary>The division keeps roughly three cases in hand per two officers, between two and
        /// six.</summary>
        public static int Target(int officers) { return Math.Clamp((3 * officers + 1) / 2, 2, 6); }

        /// <summary>The division's own officers: employees in the Enforcer role, not the owner, not the
        /// player, not dead and not removed from the world.</summary>
        public static List<Human> Officers(Company division)
        {
            var list = new List<Human>();
            var roster = division?.companyRoster;
            if (roster == null) return list;
            var it = roster.GetEnumerator();
            while (it.MoveNext())
            {
                var occ = it.Current;
                var emp = occ?.employee;
                if (emp == null || occ.isOwner || emp.isPlayer || emp.isDead || emp.removedFromWorld) continue;
                if (occ.preset == null || occ.preset.name != "Enforcer") continue;
                // Staff whose job lies with another employer are left out even if they appear on
                // this roster.
                if (emp.job == null || emp.job.employer == null || emp.job.employer.companyID != division.companyID) continue;
                list.Add(emp);
            }
            return list;
        }

        public static Company DivisionById(int companyId) { return Divisions.AllDivisions().FirstOrDefault(c => c.companyID == companyId); }

        /// <summary>`exclude` keeps a stalled case away from the officer who just lost it. Staff who are not fit for work come last; then the fewest cases in hand, ties broken at random.</summary>
        private static void Assign(Case c, List<Human> officers, float now, int exclude, string reason)
        {
            // If nobody is left after `exclude`, the owner becomes -1. The order is: fit for work
            // first, then the fewest open cases, then at random.
            var best = officers.Where(o => o.humanID != exclude)
                .OrderBy(o => CanWork(o) ? 0 : 1).ThenBy(o => OwnedBy(o.humanID).Count()).ThenBy(o => Dice.Next())
                .FirstOrDefault();
            int previous = c.OwnerId;
            c.OwnerId = best?.humanID ?? -1;
            c.AssignedAt = now;
            if (best != null) EnsureSkill(best);
            // A reassignment to the same officer is not logged, but AssignedAt still moves.
            if (previous != c.OwnerId) Log($"[cases] #{c.Id} {c.Title}: assigned to {best?.GetCitizenName() ?? "nobody"} ({reason})");
        }

        private static int EnsureSkill(Human h)
        {
            if (!_skills.TryGetValue(h.humanID, out int skill))
            {
                skill = Dice.Next(3);
                _skills[h.humanID] = skill;
            }
            return skill;
        }

        private static float TraitOf(Human h, Trait t)
        {
            float value;
            switch (t)
            {
                case Trait.Extraversion:       value = h.extraversion; break;
                case Trait.Agreeableness:      value = h.agreeableness; break;
                default:                       value = h.conscientiousness; break;
            }
            // Traits are clamped to 0..1 before the 0.6 test.
            return Mathf.Clamp01(value);
        }

        public static int Pool(Human h, Case c, out string why)
        {
            int skill = EnsureSkill(h);
            var helping = HelpingTrait(c.Kind);
            bool major = TraitOf(h, Trait.Conscientiousness) >= 0.6f;
            bool minor = TraitOf(h, helping) >= 0.6f;
            // The helping trait adds a die only when it differs from conscientiousness, so a
            // conscientious officer never counts that trait twice. The result is capped at 4.
            // Example: skill 2, conscientiousness 0.7 and extraversion 0.8 on an assault give 1 +
            // 1 + 2 = 4 dice. The same officer on a fraud case gets 1 + 2 = 3.
            int pool = Math.Clamp((helping == Trait.Conscientiousness ? (major ? 1 : 0) : (major ? 1 : 0) + (minor ? 1 : 0)) + skill, 0, 4);
            why = "conscientiousness " + TraitOf(h, Trait.Conscientiousness).ToString("0.00")
                + (helping == Trait.Conscientiousness ? "" : ", " + helping.ToString().ToLowerInvariant() + " " + TraitOf(h, helping).ToString("0.00"))
                + ", skill " + skill;
            return pool;
        }

        private static void Roll(Case c, Human officer, float now)
        {
            int pool = Pool(officer, c, out string why);
            var dice = new List<int>();
            // An empty pool still rolls two dice but keeps the lower one and counts no sixes. Such
            // an officer can reach clean progress only on a double six and never gets a
            // breakthrough.
            int n = pool == 0 ? 2 : pool;
            for (int i = 0; i < n; i++) dice.Add(Dice.Next(1, 7));
            int best = pool == 0 ? dice.Min() : dice.Max();
            int sixes = pool == 0 ? 0 : dice.Count(d => d == 6);
            int gain; int setback; string outcome;
            // Every roll below 6 adds a setback. Four of them stall the case: at best four rolls
            // of 4 or 5 in a row, each of which also gains 1.
            if (sixes >= 2)      { gain = 3; setback = 0; outcome = "breakthrough"; }
            else if (best == 6)  { gain = 2; setback = 0; outcome = "clean progress"; }
            else if (best >= 4)  { gain = 1; setback = 1; outcome = "progress with a setback"; }
            else                 { gain = 0; setback = 1; outcome = "setback"; }
            c.Rolls++;
            c.Progress = Math.Min(c.Size, c.Progress + gain);
            c.Setbacks = Math.Min(SetbackSize, c.Setbacks + setback);
            Log($"[cases] {officer.GetCitizenName()} works #{c.Id} {c.Title}: {pool} dice ({why}) [{string.Join(" ", dice)}]{(pool == 0 ? " lowest" : "")} -> {best}, {outcome}; progress {c.Progress}/{c.Size}, setbacks {c.Setbacks}/{SetbackSize}");

            // Closure is checked before the stall. A roll that fills the case closes it even if it
            // also brings the fourth setback.
            if (c.Progress >= c.Size)
            {
                c.ClosedAt = now;
                c.ClosedBy = officer.humanID;
                Log($"[cases] #{c.Id} {c.Title}: closed by {officer.GetCitizenName()} after {c.Rolls} rolls");
                Ratings.CaseClosed(c);
            }
            else if (c.Setbacks >= SetbackSize)
            {
                c.StalledAt = now;
                c.StalledBy = officer.humanID;
                c.StallReported = false;
                Log($"[cases] #{c.Id} {c.Title}: stalled with {officer.GetCitizenName()}");
                Ratings.CaseStalled(c);
                // A failing subscriber is logged and cannot stop the rest of the tick.
                try { Stalled?.Invoke(c); }
                catch (Exception ex) { Plugin.Log.LogError("[cases] stalled hook: " + ex); }
            }
        }

        private static void Create(Company division, List<Human> officers, float now, bool seed)
        {
            var have = Open(division.companyID).Select(c => c.Kind).ToList();
            // Kinds are tried from the least represented among the division's open cases, with
            // ties broken at random. A kind is skipped when Anchors.Make finds nothing for it.
            foreach (var kind in Enum.GetValues(typeof(Kind)).Cast<Kind>().OrderBy(k => have.Count(h => h == k)).ThenBy(k => Dice.Next()).ToList())
            {
                var c = Anchors.Make(kind, _cases);
                if (c == null) continue;
                // An id is taken only after a case has actually been made, so failed attempts
                // leave no gaps.
                c.Id = _nextId++;
                c.DivisionId = division.companyID;
                c.Size = Size(kind);
                c.OpenedAt = now;
                // The upper bound of Next is exclusive. A size-8 seed starts at 0 to 4 and a
                // size-4 seed at 0 to 2.
                if (seed) c.Progress = Dice.Next(0, c.Size / 2 + 1);
                _cases.Add(c);
                Log($"[cases] new case #{c.Id} for {division.name}: {c.Title} (size {c.Size}, helps: {HelpingTrait(kind).ToString().ToLowerInvariant()}{(c.Progress > 0 ? ", already " + c.Progress + "/" + c.Size : "")})");
                Assign(c, officers, now, exclude: -1, reason: "new case");
                return;
            }
            Log($"[cases] {division.name}: could not find anything in the city to anchor a new case to");
        }

        private static void Trim(float now)
        {
            // Closed cases stay 72 game hours for lists and letters, then go.
            _cases.RemoveAll(c => c.Closed && now - c.ClosedAt > KeepClosedDays * 24f);
            var alive = new HashSet<int>(Divisions.AllDivisions().Select(d => d.companyID));
            // Cases of a division that no longer exists are dropped, whether open or closed.
            _cases.RemoveAll(c => !alive.Contains(c.DivisionId));
        }

        // ------------------------------------------------------------------ caseload digest

        /// <summary>
        /// Once every configured number of days, while the captain is on duty, she writes the detective
        /// a letter: the cases her division closed and those that stalled since the last letter, and
        /// how many are still open. With nothing closed or stalled, no letter is sent.
        /// </summary>
        private static void Digest(float now)
        {
            if (!Employment.Employed) return;
            var division = Employment.Division;
            if (division == null) return;
            // The first call only starts the clock, so the first letter covers one full interval
            // and nothing from before it.
            if (_lastDigest < 0f) { _lastDigest = now; return; }             // first stop: start her report from now
            // Game time is in hours, and one day is 24 of them. Days below 0.25 are raised, so
            // letters come at most every 6 hours.
            float interval = RetryAloneHours * Math.Max(0.25f, Plugin.Cfg.CasesDigestDays.Value);
            if (now - _lastDigest < interval) return;
            // This check comes after the interval test and leaves _lastDigest alone. While the
            // captain is away, every tick tries again until she is back.
            if (!Captain.OnDuty(now) || Arrests.CaptainOut(now)) return;     // nobody to write it
            float since = _lastDigest;
            // The clock moves before anything is known to be worth sending. A skipped letter still
            // starts a new period.
            _lastDigest = now;

            var ours = _cases.Where(c => c.DivisionId == division.companyID).ToList();
            // Only closures within the period that are not yet reported are listed.
            var closed = ours.Where(c => c.Closed && !c.CloseReported && c.ClosedAt >= since).OrderBy(c => c.ClosedAt).ToList();
            var stalled = ours.Where(c => c.StalledBy >= 0 && !c.StallReported && !c.Closed).ToList();
            // Every closed case in the division is marked, including any that closed before
            // `since`. Those are never listed in a later letter.
            foreach (var c in ours.Where(c => c.Closed)) c.CloseReported = true;
            foreach (var c in stalled) c.StallReported = true;
            if (closed.Count == 0 && stalled.Count == 0)
            {
                Log("[cases] digest skipped: nothing closed or stalled in " + division.name + " since " + Shifts.Day(since));
                return;
            }

            var captain = division.director;
            var voice = CaptainVoice.Of(captain);
            // With no director the letter comes from WarrantMail.Sender(). If both are null,
            // nothing is sent.
            var sender = captain ?? WarrantMail.Sender();
            if (sender == null) return;

            var lines = new List<string>();
            // Only the first closed line is built with the leading flag.
            for (int n = 0; n < closed.Count; n++) lines.Add(CaseMail.ClosedLine(closed[n], voice, n == 0));
            foreach (var c in stalled) lines.Add(CaseMail.StalledLine(c, voice));
            int open = ours.Count(c => !c.Closed);
            lines.Add(CaseMail.OpenLine(open, voice));

            WarrantMail.Letter(sender, CaseMail.Opening(voice), "CASELOAD", MailLinks.CaptainSignature(captain, division), "caseload digest", lines, null);
            Log($"[cases] digest sent: {closed.Count} closed, {stalled.Count} stalled, {open} open");
        }

        internal static string NameOf(int humanId) { return Arrests.HumanById(humanId)?.GetCitizenName() ?? "nobody"; }

        internal static void Log(string text)
        {
            // With debug logging off, case events are written at debug level only.
            if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo(text);
            else Plugin.Log.LogDebug(text);
        }
    }
}
