using System;
using System.Collections.Generic;
using System.Linq;
using SOD.Common.Lib;
using BepInEx.Logging;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>
/// Shifts, a.k.a. on-call duty.
///
/// The calendar is per week. Each configured work day has one shift starting at the
/// configured hour. When the end hour is earlier than the start hour, the shift runs
/// on past midnight.
/// </summary>
public static class Shifts
{
    const float KeepHours = 24f * 14f; // fourteen days
    const float EarlyHours = 1f;
    public const int ExtraSearchDays = 7;

    const InterfaceControls.Icon ReminderIcon = (InterfaceControls.Icon)27;
    const InterfaceControls.Icon SignedInIcon = (InterfaceControls.Icon)28;

    static float _nextCheck;

    public sealed class Shift
    {
        public float Start { get; set; }
        public float End { get; set; }
        public State State { get; set; } = State.Scheduled;
        public float CheckedInAt { get; set; } = -1f;
        public bool Reminded { get; set; }
        public bool Reported { get; set; }
        public bool Paid { get; set; }
        public bool Extra { get; set; }
        public bool Moved { get; set; }                     // start pushed back for rest
        public string CancelReason { get; set; }            // "leave" / "hospital"
    }

    public enum State { Scheduled, OnTime, Late, Missed, Cancelled }

    static List<Shift> _shifts = new();

    /// <summary>
    /// End of the sick window opened by a hospital stay.
    /// </summary>
    public static float SickUntil { get; set; } = -1f;

    /// <summary>
    /// Every shift record, read-only.
    /// </summary>
    public static IReadOnlyList<Shift> All => _shifts;

    /// <summary>
    /// The whole schedule, for the save file.
    /// </summary>
    public static List<Shift> Save() => _shifts.ToList();

    public static void Load(List<Shift> shifts)
    {
        // A null list loads as an empty calendar.
        _shifts = shifts ?? new List<Shift>();
    }

    /// <summary>
    /// Nothing on the calendar, as if the case were starting over. The sick window
    /// outlasts it.
    /// </summary>
    public static void Reset()
    {
        // SickUntil is left alone here on purpose.
        _shifts = new();
    }

    /// <summary>
    /// Prefers a still-scheduled shift whose window has opened, so the shift you can still sign in
    /// for wins over an already-resolved one that overlaps it. The window opens one hour before
    /// Start.
    /// </summary>
    public static Shift Current(float now) =>
        _shifts.FirstOrDefault(s => now >= s.Start - EarlyHours && now < s.End && s.State == State.Scheduled) ??
        _shifts.FirstOrDefault(s => now >= s.Start - EarlyHours && now < s.End);

    public static Shift Next(float now) => _shifts.Where(s => s.Start > now).OrderBy(s => s.Start).FirstOrDefault();

    /// <summary>
    /// Keeps the calendar built from the current config. Matching is by start
    /// time rather than day index, so changing the shift hours or the work
    /// days on a save that is already running re-times the shifts still in
    /// the future instead of leaving a stale week of them behind.
    /// </summary>
    static void Plan(float now)
    {
        var data = SessionData.Instance;
        var midnight = now - data.decimalClock;
        var days = WorkDays();

        var startHour = Plugin.Cfg.ShiftStart.Value;
        var endHour = Plugin.Cfg.ShiftEnd.Value;
        // A night shift wraps past midnight. With a start of 22 and an end of 6, the end becomes
        // 30, so the shift runs from 22:00 to 06:00 the next day.
        if (endHour <= startHour) endHour += 24;

        // Eight days, 0 through 7, so today's weekday is also planned one week ahead.
        for (var d = 0; d <= 7; d++)
        {
            var dayStart = midnight + (24f * d);
            // Reads the weekday at noon, well clear of either midnight, so the day boundary cannot
            // shift the result.
            var wday = WeekDayAt(dayStart + 12f);
            if (!days.Contains(wday)) continue;

            var s = dayStart + startHour;
            var e = dayStart + endHour;

            // A regular record within 12 hours of the computed start counts as the same shift.
            // That lets a change of hours re-time it instead of adding a second one. Extra shifts
            // never match.
            var same = _shifts.Where(x => !x.Extra && Math.Abs(x.Start - s) < 12f).ToList();
            if (same.Count > 0)
            {
                Realign(same, s, e, now);
                continue;
            }

            // A shift with no record whose start has passed is not created after the fact. It
            // would only be marked missed at once.
            if (s < now) continue; // today's shift has already been and gone

            var fresh = new Shift { Start = s, End = e };
            _shifts.Add(fresh);
            if (Plugin.Cfg.DebugLogging.Value)
                Plugin.Log.LogInfo($"[shift] scheduled {Describe(fresh)}");
        }

        // Kept sorted by Start, which later code and the save rely on.
        _shifts.Sort((a, b) => a.Start.CompareTo(b.Start));
    }

    /// <summary>
    /// Keeps one record per shift.
    ///
    /// The detailed save sync and a checkpoint taken after the case was accepted
    /// could each plan, while detectives and doors were still being recreated,
    /// and both would add the week. That put two identical week-4 Saturdays into
    /// the save, which kept them on the record through weeks five and six.
    /// </summary>
    static void Realign(List<Shift> same, float s, float e, float now)
    {
        // One record per shift. The detailed save sync and a checkpoint taken just
        // after the case was accepted could each plan while detectives and doors
        // were still being recreated, and each added the week. Two week-4 Saturdays
        // went into the save, and stayed on the record for weeks five and six.
        var keep = same.FirstOrDefault(x => x.State != State.Scheduled || x.Reported || x.Paid)
                   ?? same.OrderBy(x => Math.Abs(x.Start - s)).First();
        // Only untouched duplicates are removed. Any record that has been signed in, reported or
        // paid stays, even if it is not the one kept.
        foreach (var x in same)
        {
            if (ReferenceEquals(x, keep)) continue;
            if (x.State != State.Scheduled || x.Reported || x.Paid) continue;
            _shifts.Remove(x);
            Plugin.Log.LogInfo($"[shift] removed a duplicate shift ({Describe(x)})");
        }

        // Only a still-scheduled future shift moves, and only to a start that is also in the
        // future.
        if (keep.State != State.Scheduled) return;
        if (keep.Moved) return;        // rest moved it; it stays where rest put it
        if (keep.Start <= now) return; // never pull a shift you are probably already working
        if (s <= now) return;          // nor one the new settings would start in the past
        // Below 0.01h the difference is treated as float noise, so nothing is logged or changed.
        if (Math.Abs(keep.Start - s) < 0.01f) return;

        if (Plugin.Cfg.DebugLogging.Value)
            Plugin.Log.LogInfo($"[shift] realigned {Describe(keep)} by {s - keep.Start:+0.##;-0.##}h");

        keep.Start = s;
        keep.End = e;
    }

    /// <summary>
    /// Work days in week order, Sunday first, as a game list.
    /// </summary>
    public static Il2CppSystem.Collections.Generic.List<SessionData.WeekDay> WorkDayList()
    {
        var l = new Il2CppSystem.Collections.Generic.List<SessionData.WeekDay>();
        foreach (var d in new[] { SessionData.WeekDay.sunday, SessionData.WeekDay.monday,
                                   SessionData.WeekDay.tuesday, SessionData.WeekDay.wednesday,
                                   SessionData.WeekDay.thursday, SessionData.WeekDay.friday,
                                   SessionData.WeekDay.saturday })
            if (WorkDays().Contains(d)) l.Add(d);
        return l;
    }

    static HashSet<SessionData.WeekDay> WorkDays()
    {
        var days = new HashSet<SessionData.WeekDay>();
        foreach (var part in Plugin.Cfg.ShiftDays.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Enum.TryParse<SessionData.WeekDay>(part, true, out var d)) days.Add(d);
        return days;
    }

    /// <summary>
    /// Adds an extra shift in the first free slot far enough ahead: the regular hours
    /// on a day off, or straight after the regular shift on a work day.
    /// </summary>
    /// <remarks>
    /// Flagged <see cref="Shift.Extra"/> so the planner never matches or realigns it.
    /// At most one extra shift per day, and never one that overlaps another shift.
    /// Returns null when nothing fits.
    /// </remarks>
    public static Shift AddExtra(float now)
    {
        var data = SessionData.Instance;
        var midnight = now - data.decimalClock;
        var days = WorkDays();

        var startHour = Plugin.Cfg.ShiftStart.Value;
        var endHour = Plugin.Cfg.ShiftEnd.Value;
        if (endHour <= startHour) endHour += 24;
        var length = endHour - startHour;

        // Only ones someone could still be asked to cover.
        var leadFrom = now + Math.Max(0f, Plugin.Cfg.ExtraShiftMinLeadHours.Value);

        // Candidates over the next nine days, but none that starts more than a week out.
        for (var day = 0; day <= 8; day++)
        {
            var dayStart = midnight + (24f * day);
            var wday = WeekDayAt(dayStart + 12f);

            // On a work day the extra shift starts when the regular one ends. With hours 9 to 17,
            // that is 17 to 25, which is 5PM to 1AM. On a day off it takes the regular 9 to 17.
            var s = dayStart + (days.Contains(wday) ? endHour : startHour);
            var e = s + length;
            if (s < leadFrom) continue;
            // Starts only grow with day, so once one is past a week out, none later can fit.
            if (s > now + 24f * ExtraSearchDays) break;

            // The small epsilon keeps a start that lands exactly on midnight from being floored
            // into the day before through float error.
            int dayOf(float t) => (int)Math.Floor((t - midnight) / 24f + 0.0001f);
            var startDay = dayOf(s);

            // One extra shift per calendar day, counted from today's midnight.
            if (_shifts.Any(x => x.Extra && dayOf(x.Start) == startDay)) continue;
            // Half-open overlap test: a shift that ends exactly when this one starts does not
            // block it.
            if (_shifts.Any(x => x.Start < e && s < x.End)) continue;

            var extra = new Shift { Start = s, End = e, Extra = true };
            _shifts.Add(extra);
            _shifts.Sort((a, b) => a.Start.CompareTo(b.Start));

            Plugin.Log.LogInfo($"[shift] extra shift added: {Describe(extra)}");
            return extra;
        }

        return null;
    }

    /// <summary>
    /// Off sick: the window opened by a hospital stay has not run out yet.
    /// </summary>
    public static bool Sick(float now) => now < SickUntil;

    /// <summary>
    /// Cancels every scheduled shift that overlaps the given hours from now, and drops
    /// the reports expected for them. A hospital stay also opens the sick window for
    /// that long. Returns the cancelled shifts.
    /// </summary>
    public static List<Shift> CancelWithin(float now, float hours, string reason)
    {
        // Only a hospital stay opens the sick window.
        if (reason == "hospital") SickUntil = Math.Max(SickUntil, now + hours);

        var cancelled = new List<Shift>();
        foreach (var s in _shifts)
        {
            // Only scheduled shifts that have not ended and start before now + hours are
            // cancelled. Shifts already worked or missed keep their state.
            if (s.State != State.Scheduled) continue;
            if (s.End <= now) continue;
            if (s.Start >= now + hours) continue;

            s.State = State.Cancelled;
            s.CancelReason = reason;
            cancelled.Add(s);
            Reports.DropForShift(s.Start);
            Plugin.Log.LogInfo($"[shift] cancelled ({reason}): {Describe(s)}");
        }

        return cancelled;
    }

    public static void CheckIn(float? calledAt = null, Shift target = null)
    {
        // Sign-in does nothing when not employed, and nothing for a shift that is not still
        // scheduled.
        if (!Employment.Employed) return;

        var now = SessionData.Instance.gameTime;
        var s = target ?? Current(now);
        if (s == null || s.State != State.Scheduled) return;

        s.CheckedInAt = now;
        // Lateness is judged by calledAt when it is given, not by the moment this runs. Late means
        // more than LateWindowHours after Start.
        var late = (calledAt ?? now) > s.Start + Plugin.Cfg.LateWindowHours.Value;
        s.State = late ? State.Late : State.OnTime;
        Plugin.Log.LogInfo($"[shift] checked in {(late ? "late" : "on time")} for {Describe(s)}");

        if (late)
            Reports.Expect(Reports.Kind.Late, "Late arrival: " + Label(s), s.Start);

        // Only the late one is marked against you. On time, worked, happens every
        // single week, so recording it at that weight meant nothing ever changed.
        if (late) Discipline.Strike("Late for your shift",
            $"you signed in at {Clock(now)} for the shift that started at {Clock(s.Start)}. " +
            CaptainVoice.Pick(
                new[] { "Detectives in this division keep their hours." },
                new[] { "Be on time.", "Be on time. We count on you." },
                new[] { "Everything all right? Either way, I need you here on time.",
                        "If something's going on, tell me. Otherwise, be on time." },
                new[] { "I was starting to think something had happened to you.",
                        "I kept looking at the door. Don't do that to me." },
                new[] { "Shift times are not a suggestion.",
                        "Detectives in this division keep their hours. It's in the handbook." },
                new[] { "Fashionably late is for parties. This isn't one, whatever the coffee suggests.",
                        "The clock on the wall works fine. I had it checked, just in case it was the clock." }));
        else
            Notify($"Signed in for your shift until {Clock(s.End)}.", SignedInIcon);
    }

    public static void Tick()
    {
        if (!Employment.Employed) return;
        // Throttled to once every five real seconds. Unscaled time keeps the rate the same at any
        // game speed or while paused.
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 5f;

        var data = SessionData.Instance;
        if (data == null) return;
        var now = data.gameTime;

        if (_shifts.Count == 0) Plugin.Log.LogInfo("[shift] planning your schedule");
        // Planning runs on every check, so config changes reach future shifts without a reload.
        Plan(now);

        foreach (var s in _shifts)
        {
            // Fires once, in the hour before Start, unless an early call-in already applies to the
            // shift.
            if (!s.Reminded && s.State == State.Scheduled && now >= s.Start - 1f && now < s.Start && !CallOuts.CallingInEarly(s))
            {
                // One warning per shift.
                s.Reminded = true;
                Notify($"Your {(s.Extra ? "extra " : "")}shift starts at {Clock(s.Start)}. Sign in at a division cruncher.", ReminderIcon);
            }

            // Worked, late or not: the report falls due in the last hour unless a call-out or an assignment covers the shift.
            if ((s.State == State.OnTime || s.State == State.Late) && !s.Reported
                && now >= s.End - 1f && !CallOuts.CoversShift(s) && !Tasks.CoversShift(s))
                Reports.Expect(Reports.Kind.Shift, (s.Extra ? "Extra shift" : "Shift") + " report: " + Label(s), s.Start);

            // A shift is only missed once its whole span has passed with no sign-in. Cancelled
            // shifts are never marked missed.
            if (s.State == State.Scheduled && now >= s.End)
            {
                s.State = State.Missed;
                Plugin.Log.LogInfo($"[shift] missed {Describe(s)}");
                // Written the moment it is certain.
                Reports.Expect(Reports.Kind.Missed, "Missed " + (s.Extra ? "extra " : "") + "shift: " + Label(s),
                    s.Start);
                Discipline.Strike("Missed shift",
                    $"you never signed in for your {(s.Extra ? "extra " : "")}shift on {Day(s.Start)} " +
                    $"({Clock(s.Start)} to {Clock(s.End)}). " +
                    CaptainVoice.Pick(
                        new[] { "I expect an explanation." },
                        new[] { "Explain yourself.", "Explain yourself. And tell me you're all right." },
                        new[] { "Is everything all right? I'd like to hear what happened.",
                                "I hope you're all right. Come and tell me what happened." },
                        new[] { "Nobody knew where you were. I was about to send a car round.",
                                "I called your desk three times. What happened?" },
                        new[] { "Explain it in writing.", "An explanation is required for the file." },
                        new[] { "I'm assuming you got stuck in an air vent again. Write it up and surprise me.",
                                "Your chair missed you. I'd like to hear the story, and it had better be a good one." }));
            }
        }

        // Records that ended more than fourteen days ago are dropped. They are pruned after the
        // loop so the list is not changed while it is being iterated.
        _shifts.RemoveAll(s => s.End < now - KeepHours);
    }

    static void Notify(string text, InterfaceControls.Icon icon) => GameMessage.Broadcast(text, icon: icon);

    public static string Clock(float t) => SessionData.Instance.GameTimeToClock12String(t, false);

    // The game hands the parts of a time back by ref only.
    static SessionData.WeekDay WeekDayAt(float t)
    {
        float hour = 0;
        SessionData.WeekDay day = default;
        int date = 0, year = 0;
        SessionData.Month month = default;
        SessionData.Instance.ParseTimeData(t, ref hour, ref day, ref date, ref month, ref year);
        return day;
    }

    public static string Day(float t)
    {
        var day = WeekDayAt(t);
        var name = day.ToString();
        // Capitalises the enum name, so "monday" becomes "Monday".
        return char.ToUpperInvariant(name[0]) + name.Substring(1);
    }

    /// <summary>
    /// The schedule as one line of text. Work days that run on from one another
    /// collapse into a range, the way a rota does.
    /// </summary>
    public static string ScheduleText()
    {
        var order = new[] { SessionData.WeekDay.sunday, SessionData.WeekDay.monday,
                            SessionData.WeekDay.tuesday, SessionData.WeekDay.wednesday,
                            SessionData.WeekDay.thursday, SessionData.WeekDay.friday,
                            SessionData.WeekDay.saturday };
        var days = WorkDays();
        var set = order.Where(days.Contains).ToList();

        string Cap(SessionData.WeekDay d) { var n = d.ToString(); return char.ToUpperInvariant(n[0]) + n.Substring(1); }

        string day;
        if (set.Count == 0) day = "no fixed days";
        else if (set.Count == 1) day = Cap(set[0]);
        else
        {
            var first = Array.IndexOf(order, set[0]);
            // The days form a range when the index span equals the count. Monday to Friday is
            // indices 1..5, count 5, so it prints "Monday to Friday". Sunday and Saturday are
            // indices 0 and 6, so they print "Sunday and Saturday" and never wrap round the week.
            var contiguous = Array.IndexOf(order, set[set.Count - 1]) - first + 1 == set.Count;
            day = contiguous ? Cap(set[0]) + " to " + Cap(set[set.Count - 1])
                             : string.Join(", ", set.Take(set.Count - 1).Select(Cap)) + " and " + Cap(set[set.Count - 1]);
        }

        // Prints the configured hours as set, so a night shift reads "10:00PM to 6:00AM".
        return $"{day}, {Hour(Plugin.Cfg.ShiftStart.Value)} to {Hour(Plugin.Cfg.ShiftEnd.Value)}";
    }

    /// <summary>
    /// 12-hour, the way the rest of the game prints a time.
    /// </summary>
    static string Hour(float h)
    {
        // Wraps any hour into 0..24. For example, -2 becomes 22 and 30 becomes 6.
        h = ((h % 24) + 24) % 24;
        var hh = (int)h;
        var mm = (int)Math.Round((h - hh) * 60f);
        // Rounding can reach 60 minutes. For example, 9.999 rounds to 9:60, which carries to
        // 10:00AM.
        if (mm == 60) { hh = (hh + 1) % 24; mm = 0; }
        var twelve = hh % 12 == 0 ? 12 : hh % 12;
        return $"{twelve}:{mm:00}{(hh < 12 ? "AM" : "PM")}";
    }

    public static string Describe(Shift s) => $"{(s.Extra ? "extra " : "")}{Day(s.Start)} {Clock(s.Start)}-{Clock(s.End)}";

    // An extra shift is labelled with its start time as well, so it can be told apart
    // from the regular shift on the same day.
    static string Label(Shift s) => s.Extra ? Day(s.Start) + " " + Clock(s.Start) : Day(s.Start);
}
