using System.Text.Json.Serialization;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>
/// How the forces rate their people.
///
/// Every week each officer and each captain gets a score. Points come in for closing cases, for sitting in on an arrest,
/// for getting in off shift when you're called, for taking the lead, and for catching the killer. Points are lost for a
/// stalled case, for a colleague hurt because the team wasn't warned, and for every victim the same killer takes after
/// the second.
///
/// A week runs at least four and at most ten days, and ends on the first day of the captain's week. At the roll every
/// running total is folded into the settled score, the captain is paid a share of his division's closed cases, and the
/// captain sends the standings.
///
/// A division's score is its officers averaged, plus its captain's score, plus what the division itself did.
///
/// Tracked per save. Only while ratings and cases are on and you're on the force.
/// </summary>
public static class Ratings
{
    public sealed class Entry
    {
        public int Id { get; set; }
        public float Score { get; set; }
        /// <summary>This week's running total, settled into the score at the roll.</summary>
        public float Week { get; set; }
        /// <summary>The score before the last roll.</summary>
        public float Before { get; set; }
    }

    private const float MinDaysBetween = 4f;
    private const float MaxDaysBetween = 10f;

    private static Dictionary<int, Entry> _people = new Dictionary<int, Entry>();
    private static Dictionary<int, Entry> _divisions = new Dictionary<int, Entry>();
    /// <summary>Case points per division this week. The captain's share is paid from it at the roll.</summary>
    private static Dictionary<int, float> _casePoints = new Dictionary<int, float>();
    private static float _weekStart = -1f;
    private static float _nextCheck;
    /// <summary>The order the divisions were in at the last roll, so the next letter can say up, down, or holding.</summary>
    private static List<int> _lastOrder = new List<int>();

    public sealed class SavedState
    {
        public List<Entry> People { get; set; }
        public List<Entry> Divisions { get; set; }
        public Dictionary<int, float> CasePoints { get; set; }
        public float WeekStart { get; set; } = -1f;
        public int VictimsSeen { get; set; }
        public int Murderer { get; set; } = -1;
        public List<int> LastOrder { get; set; }
    }

    /// <summary>
    /// Ratings need cases switched on as well.
    /// </summary>
    public static bool Enabled => Plugin.Cfg.RatingsEnabled.Value && Plugin.Cfg.CasesEnabled.Value;

    /// <summary>
    /// The lists are new, but they hold the live Entry objects.
    /// </summary>
    public static SavedState Save() => new SavedState
    {
        People = _people.Values.ToList(),
        Divisions = _divisions.Values.ToList(),
        CasePoints = new Dictionary<int, float>(_casePoints),
        WeekStart = _weekStart,
        Murderer = _murderer,
        VictimsSeen = _victimsSeen,
        LastOrder = _lastOrder.ToList(),
    };

    public static void Load(SavedState s)
    {
        // Clears everything first, so a null state loads as a fresh save. If Ids are duplicated,
        // the last one wins.
        Reset();
        if (s == null) return;
        foreach (var p in s.People ?? new List<Entry>()) _people[p.Id] = p;
        foreach (var p in s.Divisions ?? new List<Entry>()) _divisions[p.Id] = p;
        _casePoints = s.CasePoints ?? new Dictionary<int, float>();
        _weekStart = s.WeekStart;
        _murderer = s.Murderer;
        _victimsSeen = s.VictimsSeen;
        _lastOrder = s.LastOrder ?? new List<int>();
    }

    public static void Reset()
    {
        _people = new Dictionary<int, Entry>();
        _divisions = new Dictionary<int, Entry>();
        _casePoints = new Dictionary<int, float>();
        _weekStart = -1f;
        _victimsSeen = 0;
        _murderer = -1;
        _lastOrder = new List<int>();
        _nextCheck = 0f;
    }

    /// <summary>
    /// Creates a record on first use. Find never creates one, so reads add no entries.
    /// </summary>
    private static Entry Of(Dictionary<int, Entry> map, int id)
    {
        if (!map.TryGetValue(id, out var e)) map[id] = e = new Entry { Id = id };
        return e;
    }

    /// <summary>One line per event: coarse, and enough to explain a week's standings without being noisy.</summary>
    public static void Add(int humanId, float points, string why)
    {
        // Negative ids are dropped, and so are zero points. This includes the -1 used when there
        // is no player.
        if (!Enabled || humanId < 0 || points == 0f) return;
        Of(_people, humanId).Week += points;
        if (Plugin.Cfg.DebugLogging.Value)
            Plugin.Log.LogInfo($"[rating] {NameOf(humanId)} {points:+0.#;-0.#}: {why}");
    }

    private static void AddDivision(int companyId, float points, string why)
    {
        if (!Enabled || companyId < 0 || points == 0f) return;
        Of(_divisions, companyId).Week += points;
        Plugin.Log.LogInfo($"[rating] {DivisionCases.DivisionById(companyId)?.name ?? $"division {companyId}"} {points:+0.#;-0.#}: {why}");
    }

    private static int PlayerId => (Player.Instance as Human)?.humanID ?? -1;

    /// <summary>A person's settled score. 0 when there is no record.</summary>
    public static float ScoreOf(int humanId) => _people.TryGetValue(humanId, out var e) ? e.Score : 0f;

    /// <summary>This week, for the player. Ignored once employment has ended: sacked is sacked, and the score stops here.</summary>
    public static void Me(float points, string why)
    {
        // With no player, PlayerId is -1, and Add drops it.
        if (Employment.Employed) Add(PlayerId, points, why);
    }

    public static void CaseClosed(DivisionCases.Case c)
    {
        if (!Enabled) return;
        Add(c.ClosedBy, c.Size, $"closed {c.Title}");
        // A missing division starts at 0.
        _casePoints.TryGetValue(c.DivisionId, out var sofar);
        _casePoints[c.DivisionId] = sofar + c.Size;
    }

    public static void CaseStalled(DivisionCases.Case c) =>
        Add(c.StalledBy, -2f, $"{c.Title} stalled");

    /// <summary>The arrest went in. Everyone on the team but the captains gets a point, one more if they were called in
    /// off shift, and one more if they came from another division. When anyone was called in, whoever led it gets two
    /// more.</summary>
    public static void Arrested(Arrests.Operation op, IEnumerable<Arrests.Member> injured)
    {
        // These colleague events are recorded before the Enabled check, so they happen with
        // ratings off too.
        foreach (var m in op.Team.Where(m => m.OwnDivision && !m.Captain))
            Colleagues.Event(m.HumanId, Colleagues.Kind.ArrestTogether, 1f);

        if (!Enabled)
        {
            Injured(op, injured);
            return;
        }
        var emergency = false;
        foreach (var m in op.Team)
        {
            if (m.Captain) continue;
            // An officer called in off shift from another division gets 3.
            var points = 1f + (m.Emergency ? 1f : 0f) + (m.OwnDivision ? 0f : 1f);
            if (m.Emergency) emergency = true;
            Add(m.HumanId, points,
                $"arrest of {op.TargetName}" +
                (m.Emergency ? ", called in off shift" : "") +
                (m.OwnDivision ? "" : ", helping another division"));
        }
        // Only non-captains can set emergency, because captains are skipped above. The bonus then
        // goes to every team member marked Leads.
        if (emergency) foreach (var m in op.Team.Where(m => m.Leads)) Add(m.HumanId, 2f, $"led the arrest of {op.TargetName} with officers called in");
        Injured(op, injured);
    }

    public static void Injured(Arrests.Operation op, IEnumerable<Arrests.Member> injured)
    {
        // Colleagues remember one of their own going down, whether or not ratings are switched on.
        foreach (var m in injured.Where(m => m.OwnDivision)) Colleagues.Event(m.HumanId, Colleagues.Kind.Injured, -3f);

        if (!Enabled) return;
        foreach (var m in injured)
        {
            Me(-10, $"{m.Name} hurt: the team wasn't warned {op.TargetName} was armed");
        }
    }

    // ===== the killer resolved =====

    /// <summary>Victims of the current killer counted so far, reset when he changes or is caught.</summary>
    private static int _victimsSeen;
    private static int _murderer = -1;

    /// <summary>Called when a case is handed in. Scored by how many victims the killer took, and only when the killer is
    /// actually off the streets: removed from the world or convicted.</summary>
    public static void MurderResolved(Case resolved)
    {
        if (!Enabled || !Employment.Employed) return;
        if (resolved.caseType != Case.CaseType.Murder && resolved.caseType != Case.CaseType.Crime) return;
        var killer = MurderController.Instance?.currentMurderer;
        if (killer == null) return;
        // Not caught, means not caught - no points.
        if (!killer.removedFromWorld && !(killer.ai?.isConvicted ?? false))
        {
            Plugin.Log.LogInfo($"[rating] case \"{resolved.name}\" handed in without a conviction: no points");
            return;
        }
        // A count of zero still scores as a first victim.
        var victims = Math.Max(1, Impatience.Victims());
        Me(victims switch { 1 => 8f, 2 => 3f, _ => 0f },
            $"caught the killer after {victims} victim(s)");
        // The division credited is the one whose captain led the latest arrest of the killer, or the player's own.
        var arrest = Arrests.Operations.Where(o => o.TargetId == killer.humanID).OrderByDescending(o => o.GrantedAt).FirstOrDefault();
        var lead = arrest == null ? null : Arrests.LeadingCaptain(arrest);
        // The player's division is credited when no arrest is found, the leading captain is from
        // the player's own division, or he has no company. A negative result means no division
        // points.
        var owner = lead == null || lead.OwnDivision || lead.CompanyId < 0 ? Employment.Division?.companyID ?? -1 : lead.CompanyId;
        if (owner >= 0) AddDivision(owner,
            victims switch { 1 => Plugin.Cfg.RatingsSolvedFirst.Value, 2 => Plugin.Cfg.RatingsSolvedSecond.Value, _ => 0 },
            $"killer caught after {victims} victim(s)" + (lead != null && !lead.OwnDivision ? $", arrest led by {lead.Name} ({lead.Division}) standing in" : ""));
        _victimsSeen = 0; // the tally is next killer's
    }

    /// <summary>Called from Bootstrap every few seconds while employed: counts victims and rolls the weeks.</summary>
    public static void Tick()
    {
        if (!Enabled || !Employment.Employed) return;
        if (UnityEngine.Time.unscaledTime < _nextCheck) return;
        // Real, unscaled seconds, so pausing or changing the time scale doesn't change how often
        // this runs. Reset sets this to 0, so the first tick after a load checks at once.
        _nextCheck = UnityEngine.Time.unscaledTime + 5f;
        var now = SessionData.Instance.gameTime;
        // The week starts on the first tick, and NextRoll reports -1 until then.
        if (_weekStart < 0f) _weekStart = now;
        CountVictims();
        var weekAge = now - _weekStart;
        // At most ten days, and from the fourth day on the week ends at the start of the captain's week.
        if (weekAge >= MaxDaysBetween * 24f ||
            (weekAge >= MinDaysBetween * 24f && Captain.FirstDayOfHisWeek(now)))
        {
            try { Roll(now); }
            catch (Exception ex) { Plugin.Log.LogError($"[rating] weekly standings failed: {ex}"); }
            // The week restarts even when the roll throws, so a failing roll is not retried every
            // five seconds.
            _weekStart = now;
        }
    }

    /// <summary>Counts the current killer's victims as they appear; from the third on, each costs the player's division.
    /// The count starts over when the killer changes.</summary>
    private static void CountVictims()
    {
        var killer = MurderController.Instance?.currentMurderer;
        if (killer == null) return;
        if (killer.humanID != _murderer) { _murderer = killer.humanID; _victimsSeen = 0; }
        var seen = Impatience.Victims();
        // If the count drops, the tally follows it down, so later victims are still charged.
        if (seen < _victimsSeen) _victimsSeen = seen;
        var division = Employment.Division;
        // Steps one victim at a time, so each victim from the third on is charged once even when
        // several appear between checks. A jump from 1 to 4 charges #3 and #4.
        while (_victimsSeen < seen)
        {
            _victimsSeen++;
            // Victims are always counted. The penalty needs the player to have a division.
            if (_victimsSeen >= 3 && division != null)
                AddDivision(division.companyID, -Plugin.Cfg.RatingsVictimPenalty.Value,
                    $"victim #{_victimsSeen} of the same killer");
        }
    }

    // ===== the totals =====

    public sealed class Standing
    {
        public Company Division;
        public float Score;
        public float Before;
        public List<(Human Who, float Score, float Before)> People = new();
        public Human Captain;
        public float CaptainScore;
    }

    /// <summary>Every division, best first, with its officers in order. Everyone is in it, including officers the player
    /// has never talked to.</summary>
    public static List<Standing> Table()
    {
        var table = new List<Standing>();
        var player = Player.Instance as Human;
        var own = Employment.Division;
        foreach (var division in Divisions.AllDivisions())
        {
            var standing = new Standing { Division = division, Captain = division.director };
            var people = DivisionCases.Officers(division).Select(h => (Who: h, Entry: Find(h.humanID))).ToList();
            // The player counts as an officer of his own division.
            if (player != null && own != null && own.companyID == division.companyID) people.Add((player, Find(player.humanID)));
            standing.People = people.Select(p => (p.Who, p.Entry?.Score ?? 0f, p.Entry?.Before ?? 0f))
                .OrderByDescending(p => p.Item2).ToList();
            var captainEntry = standing.Captain != null ? Find(standing.Captain.humanID) : null;
            standing.CaptainScore = captainEntry?.Score ?? 0f;
            var divisionEntry = Find(_divisions, division.companyID);
            // An empty division averages to 0, because Average throws on an empty sequence.
            // Officers at 2 and 4, a captain at 5 and a division entry at -1 make 7.
            var officers = people.Count == 0 ? 0f : people.Average(p => p.Entry?.Score ?? 0f);
            var officersBefore = people.Count == 0 ? 0f : people.Average(p => p.Entry?.Before ?? 0f);
            standing.Score = officers + standing.CaptainScore + (divisionEntry?.Score ?? 0f);
            standing.Before = officersBefore + (captainEntry?.Before ?? 0f) + (divisionEntry?.Before ?? 0f);
            table.Add(standing);
        }
        return table.OrderByDescending(s => s.Score).ToList();
    }

    /// <summary>This week so far, for a colleague or the player, as it stands right now.</summary>
    public static float WeekOf(int humanId) => Find(humanId)?.Week ?? 0f;

    /// <summary>A division's week so far: its officers averaged, plus its captain's week and the division's own entry.</summary>
    public static float DivisionWeek(Company division)
    {
        var people = DivisionCases.Officers(division).Select(h => h.humanID).ToList();
        // The player is included the same way as in Table, so this week's figure matches the
        // standings.
        if (Player.Instance is Human player && Employment.Division?.companyID == division.companyID)
            people.Add(player.humanID);
        return (people.Count == 0 ? 0f : people.Average(WeekOf))
            + (division.director != null ? WeekOf(division.director.humanID) : 0f)
            + (Find(_divisions, division.companyID)?.Week ?? 0f);
    }

    /// <summary>The next time the board would roll, or -1 while it has never been dealt: the first start of the captain's
    /// week after the shortest week, or the longest week's end.</summary>
    public static float NextRoll(float now)
    {
        if (_weekStart < 0f) return -1f;
        var from = Math.Max(now, _weekStart + MinDaysBetween * 24f);
        var end = _weekStart + MaxDaysBetween * 24f;
        // Walks whole hours between the earlier of the two week limits' bounds. With a start at
        // 100 and now at 150, it checks from hour 196 up to the end at 340.
        for (var hour = Mathf.Ceil(from); hour < end; hour++)
            if (Captain.FirstDayOfHisWeek(hour)) return hour;
        return end;
    }

    private static Entry Find(int id) => Find(_people, id);
    private static Entry Find(Dictionary<int, Entry> map, int id) => map.TryGetValue(id, out var e) ? e : null;

    // ===== the roll =====

    private static void Roll(float now)
    {
        // The captain's share of the cases his division closed this week.
        foreach (var c in Divisions.AllDivisions())
        {
            if (c.director == null || !_casePoints.TryGetValue(c.companyID, out var point) || point <= 0) continue;
            Add(c.director.humanID, point * Plugin.Cfg.RatingsLeadership.Value, "running the division's cases");
        }

        // The clamp keeps at least a tenth of each week in the score, so a low setting can never
        // freeze scores in place.
        var smoothing = Math.Clamp(Plugin.Cfg.RatingsSmoothing.Value, 0.1f, 1f);
        foreach (var e in _people.Values.Concat(_divisions.Values))
        {
            // Before is taken before Score changes, so it holds the previous settled score.
            e.Before = e.Score;
            // Blends the week into the old score. With smoothing 0.5, a score of 10 and a week of
            // 4 settle to 7; at the upper clamp of 1 the score is simply the week.
            e.Score = smoothing * e.Week + (1 - smoothing) * e.Score;
            e.Week = 0f;
        }
        _casePoints.Clear();
        // The table is built after the settle so it ranks the new scores. The old order is copied
        // before _lastOrder is overwritten, so the letter can compare against it.
        var table = Table();
        var previous = _lastOrder.ToList();
        _lastOrder = table.Select(s => s.Division.companyID).ToList();
        Plugin.Log.LogInfo($"[rating] weekly standings: {string.Join(", ", table.Select((s, i) => $"{i + 1}. {s.Division.name} {s.Score:0.0}"))}");
        StandingsLetter(table, previous);
    }

    /// <summary>A score now against where it was at the last roll, as a word.</summary>
    private static string Arrow(float now, float before) =>
        now > before + 0.05f ? "up" : now < before - 0.05f ? "down" : "same";

    private static void StandingsLetter(List<Standing> table, List<int> previous)
    {
        var own = Employment.Division;
        if (own == null || table.Count == 0) return;
        var rank = table.FindIndex(s => s.Division.companyID == own.companyID) + 1;
        // If the player's division is missing from the table, no letter is sent.
        if (rank <= 0) return;
        // This is 0 when the division wasn't ranked at the last roll. The mood then uses none of
        // the up or down lines.
        var before = previous.IndexOf(own.companyID) + 1;
        var mine = table[rank - 1];
        var rows = new List<string>();
        // The whole table, with each division's move since the last letter.
        for (var i = 0; i < table.Count; i++)
        {
            var s = table[i];
            var was = previous.IndexOf(s.Division.companyID) + 1;
            // Divisions new to the table show no move.
            var move = was <= 0 || was == i + 1 ? "" : was > i + 1 ? $" (up from {was})" : $" (down from {was})";
            rows.Add($"{i + 1}. {s.Division.name}: {s.Score:0.0}{move}");
        }
        rows.Add("In this division:");
        var player = Player.Instance as Human;
        for (var i = 0; i < mine.People.Count; i++)
        {
            var p = mine.People[i];
            // The player is matched by native pointer rather than by wrapper reference.
            var name = player != null && p.Who.Pointer == player.Pointer ? player.GetCitizenName() : MailLinks.Name(p.Who);
            rows.Add($"{i + 1}. {name}: {p.Score:0.0}");
        }
        var count = table.Count;
        // The top rank is tested before the last, so a table with one division reads as being on
        // top.
        var mood = rank == 1 ? (before == 1 ? "We're still on top. Keep it that way." : "We're on top this week. Good work, all of you.")
            : rank == count ? "We're last. I don't need to tell you what that means upstairs. Next week looks different."
            : before > 0 && rank < before ? $"We're {Ordinal(rank)} of {count}, up from {Ordinal(before)}. Better. Not good enough yet."
            : before > 0 && rank > before ? $"We've slipped to {Ordinal(rank)} of {count}. I want to know why by Friday."
            : $"We're {Ordinal(rank)} of {count} this week.";
        Captain.Memo("Division standings", mood + " The standings, as City Hall has them:", false, rows);
    }

    /// <summary>
    /// Past ten, this falls back to a number with "th".
    /// </summary>
    private static string Ordinal(int n) =>
        n switch { 1 => "first", 2 => "second", 3 => "third", 4 => "fourth", 5 => "fifth", 6 => "sixth", 7 => "seventh", 8 => "eighth", 9 => "ninth", 10 => "tenth", _ => $"{n}th" };

    private static string NameOf(int humanId) => humanId == PlayerId ? "you" : Arrests.HumanById(humanId)?.GetCitizenName() ?? $"human {humanId}";

    // ===== debug =====

    /// <summary>Roll the standings now, without waiting out the week: the same roll as the natural cadence.</summary>
    public static void DebugRollNow()
    {
        if (!Employment.Employed) { Plugin.Log.LogInfo("[rating] debug: you're not on the force"); return; }
        var now = SessionData.Instance.gameTime;
        // After a debug roll the week starts again from now, as it does after a natural roll.
        Roll(now);
        _weekStart = now;
    }
}
