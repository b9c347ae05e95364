using System;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace DetectiveRoutine.Model;

// The captain of the player's division: his shift, his workweek, his memos
// and the pay of the staff under him.
public static class Captain
{
    private static IntPtr _adjusted;

    // The division's owner occupation, as long as someone holds it.
    public static Occupation Job()
    {
        var roster = Employment.Division?.companyRoster;
        if (roster == null) return null;
        foreach (var co in roster)
            if (co != null && co.isOwner && co.employee != null) return co;
        return null;
    }

    // Whether a moment falls within the captain's shift. Without a captain,
    // every moment does.
    public static bool OnDuty(float time)
    {
        var job = Job();
        if (job == null) return true;

        var c = SessionData.Instance;
        var from = job.startTimeDecimalHour;
        var to = job.endTimeDecialHour;
        c.ParseTimeData(time, out var hour, out var day, out _, out _, out _);
        // A shift whose end is not after its start runs past midnight; equal times fall through to
        // the overnight branch.
        if (to > from) return hour >= from && hour < to && Works(job, day);
        if (hour >= from) return Works(job, day);
        // Overnight shift: the small hours belong to the one that began last day.
        c.ParseTimeData(time - 24, out _, out var wd, out _, out _, out _);
        return hour < to && Works(job, wd);
    }

    // The on-duty hours between two moments, counted hour by hour; hours the
    // captain is out don't count. Spans of two days or more count nothing.
    public static float DutyHours(float from, float to)
    {
        var span = to - from;
        // A reversed or empty span counts as zero, and so does any span of 48 hours or more.
        if (span <= 0 || span >= 48f) return 0;
        var hours = 0f;
        for (var t = from; t < to; t += 1)
        {
            var step = MathF.Min(1, to - t);
            // Each step is judged by its midpoint, so a final partial hour counts only its own
            // length; 2.5 hours from 9:00 samples 9:30, 10:30 and 11:25.
            var mid = t + step * 0.5f;
            if (OnDuty(mid) && !Arrests.CaptainOut(mid)) hours += step;
        }
        return hours;
    }

    private static bool Works(Occupation job, SessionData.WeekDay day)
    {
        var days = job.workDaysList;
        // An empty or missing workday list means the captain works every day.
        if (days == null || days.Count == 0) return true;
        foreach (var d in days) if (d == day) return true;
        return false;
    }

    // Sets the captain's workdays to Monday to Friday, once per captain.
    public static void EnsureWorkweek()
    {
        if (!Plugin.Cfg.CaptainWorkweek.Value) return;
        var job = Job();
        // The native pointer marks which captain was already handled, so a new captain gets the
        // workweek again.
        if (job == null || job.Pointer == _adjusted) return;

        SessionData.WeekDay[] week =
            [
            SessionData.WeekDay.MONDAY,
            SessionData.WeekDay.TUESDAY,
            SessionData.WeekDay.WEDNESDAY,
            SessionData.WeekDay.THURSDAY,
            SessionData.WeekDay.FRIDAY,
        ];
        var have = job.workDaysList;
        // Only exactly the five weekdays in any order count as already set; a list with extra days
        // is replaced.
        var already = have != null && have.Count == week.Length;
        if (already)
            foreach (var d in week)
                if (!have.Contains(d)) already = false;
        if (!already)
        {
            var list = new Il2CppSystem.Collections.Generic.List<SessionData.WeekDay>();
            foreach (var d in week) list.Add(d);
            job.workDaysList = list;
            Plugin.Log.LogInfo($"[pay] {Name()} now works Monday to Friday");
        }
        _adjusted = job.Pointer;
    }

    // A memo to the player's inbox, sent by the division's director or else by
    // the usual warrant sender, optionally with a line on the captain's mood.
    public static void Memo(string subject, string text, bool mood = true)
    {
        var div = Employment.Division;
        var boss = div?.director;
        var from = boss ?? WarrantMail.Sender();
        if (from == null) return;

        // The mood line is based on the director, even when the memo is sent by the warrant
        // sender.
        var line = mood ? Impatience.MoodLine(CaptainVoice.Of(boss)) : null;
        WarrantMail.Letter(from, text, subject.ToUpperInvariant(),
            MailLinks.CaptainSignature(boss, div), "memo '" + subject + "'",
            line == null ? null : [line]);
    }

    // The daily salary of the first paid worker on the roster who is neither
    // the owner nor a team leader.
    public static float RankAndFileSalary()
    {
        var roster = Employment.Division?.companyRoster;
        if (roster == null) return 0;
        foreach (var co in roster)
            if (co != null && !co.isOwner && !co.teamLeader && co.salary > 0f)
                return co.salary;
        return 0;
    }

    public static string Name() => Job()?.employee?.GetCitizenName() ?? "the captain";
}
