using System;
using System.Collections.Generic;
using static DetectiveRoutine.Plugin;

namespace DetectiveRoutine.Model;

public static partial class SickLeave
{
    /// <summary>
    /// Rebuilds the citizen's AI work goal after their work days or hours changed: the goal
    /// planned for the old schedule is dropped, and one for the new schedule is created at the
    /// workplace, starting at the next (or current) stretch of work and lasting its hours. With no
    /// work days left, as on sick leave, no work goal is made, so they stay away from work.
    /// </summary>
    internal static void RefreshWorkGoal(Human h)
    {
        try
        {
            var ai = h?.ai;
            var preset = RoutineControls.Instance?.workGoal;
            if (ai == null || preset == null)
                return;

            // Collected first, because Remove changes the list being walked.
            var old = new List<NewAIGoal>();
            if (ai.goals != null)
                foreach (var g in ai.goals)
                    if (g?.preset != null && g.preset.Pointer == preset.Pointer)
                        old.Add(g);
            foreach (var g in old)
                g.Remove();

            var job = h.job;
            var workplace = job?.employer?.address;
            var session = SessionData.Instance;
            if (job == null || workplace == null || session == null || job.workDaysList == null || job.workDaysList.Count == 0 || job.workHours <= 0f)
            {
                if (Cfg.DebugLogging.Value)
                    Log.LogInfo($"[leave] {h.GetCitizenName()}: no work days, no work goal");
                return;
            }

            float now = session.gameTime;
            float start = NextWorkStart(job, now, session);
            var goal = ai.CreateNewGoal(preset, start, job.workHours, null, null, workplace, null, null, -2);
            if (Cfg.DebugLogging.Value)
                Log.LogInfo(goal == null
                    ? $"[leave] {h.GetCitizenName()}: the game refused the new work goal"
                    : $"[leave] {h.GetCitizenName()}: work goal rebuilt, next at {Shifts.Day(start)} {Shifts.Clock(start)} for {job.workHours:0.#}h at {workplace.name}");
        }
        catch (Exception e)
        {
            Log.LogWarning($"[leave] could not rebuild the work goal of {h?.GetCitizenName()}: {e.Message}");
        }
    }

    /// <summary>
    /// Game time when the job's current or next stretch of work starts. A shift under way, also
    /// one that began the day before and runs past midnight, counts from its start.
    /// </summary>
    private static float NextWorkStart(Occupation job, float now, SessionData session)
    {
        float hour = 0f;
        SessionData.WeekDay weekDay = default;
        int day = 0;
        SessionData.Month month = default;
        int year = 0;
        session.ParseTimeData(now, ref hour, ref weekDay, ref day, ref month, ref year);
        float midnight = now - hour;

        var days = new HashSet<int>();
        foreach (var d in job.workDaysList)
            days.Add((int)d);

        // From yesterday (a night shift still running) up to a week ahead. For example, a job on
        // Mondays from 22 to 6 seen on Tuesday at 3 starts at Monday 22, already under way.
        for (int offset = -1; offset <= 7; offset++)
        {
            int weekday = (((int)weekDay + offset) % 7 + 7) % 7;
            if (!days.Contains(weekday))
                continue;
            float start = midnight + offset * 24f + job.startTimeDecimalHour;
            if (start + job.workHours > now)
                return start;
        }
        // Unreachable with at least one work day, as a week ahead always has one.
        return now;
    }
}
