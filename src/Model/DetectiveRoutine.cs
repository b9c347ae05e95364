using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using SOD.Common.Lib;
using Il2CppInterop.Runtime;

namespace DetectiveRoutine.Model;

/// <summary>
/// Sick leave for arrested hires: while the leave runs, their work days are cleared; when it
/// ends, their usual work days come back. Saved with the game.
/// </summary>
public static partial class SickLeave
{
    private const InterfaceController.GameMessageType BackMessageType = 0;
    private const InterfaceControls.Icon BackIcon = (InterfaceControls.Icon)28;

    public sealed class Leave
    {
        public int HumanId { get; set; } = -1;
        public string Name { get; set; } = "";
        public float Start { get; set; }       // gameTime they were sent
        public float Until { get; set; }        // gameTime they get their shifts back
        public List<int>? Days { get; set; }    // their usual work days (SessionData.WeekDay ints)
        public float StartHour { get; set; } = -1f;
        public float WorkHours { get; set; } = -1f;
        public string Reason { get; set; } = "";
    }

    public static IReadOnlyList<Leave> All => _leaves;

    /// <summary>
    /// This is a new list, but it holds the same Leave objects.
    /// </summary>
    public static List<Leave> Save() => _leaves.ToList();

    public static void Load(List<Leave>? saved)
    {
        // A save without leaves loads as an empty list.
        _leaves = saved ?? new List<Leave>();
        _nextCheck = Time.unscaledTime + 2f;

        foreach (var l in _leaves)
            Plugin.Log.LogInfo($"[leave] loaded: {l.Name} on sick leave until {Shifts.Day(l.Until)} {Shifts.Clock(l.Until)}");
    }

    public static void Reset()
    {
        _leaves = new List<Leave>();
        _nextCheck = 0f;
    }

    public static Leave? Of(int humanId) => _leaves.FirstOrDefault(l => l.HumanId == humanId);

    public static bool OnLeave(int humanId) => _leaves.Any(l => l.HumanId == humanId);

    /// <summary>
    /// Put a hire on the configured days of sick leave. Repeats only ever extend it.
    /// </summary>
    public static Leave? Start(Human h, string reason)
    {
        try
        {
            float now = SessionData.Instance.gameTime;
            // Leave length is in game hours, with a floor of 0.1 days. For example, 3 days from
            // gameTime 100 gives Until 172, and a setting of 0 or less still gives 2.4 hours.
            float until = now + 24f * Math.Max(0.1f, Plugin.Cfg.ArrestLeaveDays.Value);

            var existing = Of(h.humanID);
            if (existing != null)
            {
                // A repeat keeps the work days captured the first time, because the hire's current
                // list is already cleared and re-reading it would store an empty schedule. The
                // leave can grow but never shrinks.
                existing.Until = Math.Max(existing.Until, until);
                existing.Reason = reason;
                Plugin.Log.LogInfo($"[leave] {existing.Name}'s sick leave extended until {Shifts.Day(existing.Until)} {Shifts.Clock(existing.Until)}");
                return existing;
            }

            Occupation? job = h.job;
            var leave = new Leave
            {
                HumanId = h.humanID,
                Name = h.GetCitizenName(),
                Start = now,
                Until = until,
                Days = ReadDays(job),
                StartHour = job?.startTimeDecimalHour ?? -1f,
                WorkHours = job?.workHours ?? -1f,
                Reason = reason
            };
            _leaves.Add(leave);

            // This must run after ReadDays in the initializer above, or the usual days would be
            // recorded as the emptied list.
            Apply(h, leave);
            Plugin.Log.LogInfo($"[leave] {leave.Name} on sick leave until {Shifts.Day(until)} {Shifts.Clock(until)} ({reason}); usual days: {DaysText(leave.Days)}");
            return leave;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[leave] could not start sick leave for {h?.GetCitizenName()}: {e}");
            return null;
        }
    }

    public static void Tick()
    {
        // Checks run at most every 5 real seconds, and unscaled time keeps this independent of
        // game speed. After Load the first check waits 2 seconds; after Reset it runs on the next
        // tick.
        if (_leaves.Count == 0 || Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 5f;

        SessionData s = SessionData.Instance;
        if (s == null) return;
        float now = s.gameTime;

        // Loop over a copy, because expired entries are removed from _leaves inside the loop.
        foreach (Leave leave in _leaves.ToList())
        {
            try
            {
                Human? h = Arrests.HumanById(leave.HumanId);

                // An expired leave is dropped even when the hire can't be found, so their days are
                // never restored in that case.
                if (now >= leave.Until)
                {
                    if (h != null) Restore(h, leave);
                    _leaves.Remove(leave);
                    Plugin.Log.LogInfo($"[leave] {leave.Name} is back from sick leave");

                    // Tell the player when the one coming back works for the player's company.
                    if (h != null && Employment.Employed && Employment.Division != null
                        && h.job?.employer?.companyID == Employment.Division.companyID)
                        GameMessage.Broadcast($"{leave.Name} is back from sick leave.", BackMessageType, BackIcon, null, 0f);
                    continue;
                }

                // The game gave them work days again during the leave: clear them again.
                if (h == null || h.isDead || h.removedFromWorld) continue;
                // Apply leaves an empty list, so only a non-empty list means the game handed days
                // back. This keeps the schedule from being re-cleared every tick.
                var cleared = h.job?.workDaysList;
                if (cleared != null && cleared.Count > 0)
                {
                    // Days is null when the job had no list at start, so take the days the game
                    // has now as the ones to restore.
                    leave.Days ??= ReadDays(h.job);
                    Apply(h, leave);
                    Plugin.Log.LogInfo($"[leave] {leave.Name}'s schedule cleared again (sick leave until {Shifts.Day(leave.Until)})");
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"[leave] {leave.Name}: {e}"); }
        }
    }

    /// <summary>The work days of one job, as ints, so they can be restored later;
    /// null if the job or its list is missing.</summary>
    private static List<int>? ReadDays(Occupation? job)
    {
        var days = job?.workDaysList;
        if (days == null) return null;
        var list = new List<int>();
        foreach (SessionData.WeekDay d in days) list.Add((int)d);
        return list;
    }

    private static string DaysText(List<int>? days)
        => days == null ? "unknown" : days.Count == 0 ? "none" : string.Join(",", days.Select(d => ((SessionData.WeekDay)d).ToString()));

    /// <summary>
    /// Clear their work days so the game doesn't expect them at work, then refresh their work goal.
    /// </summary>
    private static void Apply(Human h, Leave leave)
    {
        Occupation? job = h.job;
        if (job == null) return;

        job.workDaysList = new Il2CppSystem.Collections.Generic.List<SessionData.WeekDay>();
        RefreshWorkGoal(h);
    }

    /// <summary>
    /// Back to their usual work days, then refresh their work goal.
    /// </summary>
    private static void Restore(Human h, Leave leave)
    {
        Occupation? job = h.job;
        if (job == null) return;

        // Null means no days were ever captured, which differs from an empty list.
        if (leave.Days == null)
        {
            Plugin.Log.LogWarning($"[leave] {leave.Name}: the usual work days are unknown, leaving the schedule as the game has it");
            return;
        }

        // Days are stored as plain ints so they go into the save; rebuild the game's list from
        // them here.
        var days = new Il2CppSystem.Collections.Generic.List<SessionData.WeekDay>();
        foreach (int d in leave.Days) days.Add((SessionData.WeekDay)d);
        job.workDaysList = days;
        RefreshWorkGoal(h);

        Plugin.Log.LogInfo($"[leave] {leave.Name}'s work days restored: {DaysText(leave.Days)}");
    }

    private static List<Leave> _leaves = new();
    private static float _nextCheck;
}
