using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using SOD.Common.Lib;
using UnityEngine;
using static DetectiveRoutine.Plugin;

namespace DetectiveRoutine.Model;

/// <summary>
/// Sick leave after an arrest. The game puts work days back on its own and across a save/load, so this
/// tracks who is on leave and for how long and re-applies it.
///
/// Applying means clearing the human's work days. When the leave is over, their usual work days are
/// given back.
/// </summary>
public static partial class SickLeave
{
    public sealed class Leave
    {
        public int         HumanId   { get; set; } = -1;
        public string      Name      { get; set; } = "";
        public float       Start     { get; set; }
        public float       Until     { get; set; }

        /// <summary>The human's usual work days (SessionData.WeekDay ints), so they can be given back.</summary>
        public List<int>?  Days      { get; set; }
        public float       StartHour { get; set; } = -1f;
        public float       WorkHours { get; set; } = -1f;
        public string      Reason    { get; set; } = "";
    }

    private static List<Leave> _leaves = new();
    private static float       _nextCheck;

    public static IReadOnlyList<Leave> All => _leaves;

    // --- save -------------------------------------------------------------------------------------

    public static List<Leave> Save() => _leaves.ToList();

    public static void Load(List<Leave>? saved)
    {
        // A null save (no leaves stored) is treated as an empty list so later queries never see
        // null.
        _leaves = saved ?? new List<Leave>();
        // Delays the first Tick after loading by 2 real seconds so humans and jobs exist before
        // leaves are re-applied.
        _nextCheck = Time.unscaledTime + 2f;   // give the game a moment to finish loading
        foreach (var leave in _leaves)
            Log.LogInfo($"[leave] loaded: {leave.Name} on sick leave until {Shifts.Day(leave.Until)} {Shifts.Clock(leave.Until)}");
    }

    /// <summary>Full reset (main menu / new game).</summary>
    public static void Reset()
    {
        _leaves = new List<Leave>();
        _nextCheck = 0f;
    }

    // --- queries ----------------------------------------------------------------------------------

    public static Leave? Of(int humanId) => _leaves.FirstOrDefault(l => l.HumanId == humanId);

    public static bool OnLeave(int humanId) => _leaves.Any(l => l.HumanId == humanId);

    // --- actions ----------------------------------------------------------------------------------

    /// <summary>Puts a human on sick leave for the configured number of arrest leave days, extending any
    /// existing leave.</summary>
    public static Leave? Start(Human h, string reason)
    {
        try
        {
            float now = SessionData.Instance.gameTime;
            // Game time is in hours, so 3 configured days gives now + 72; the 0.1 floor means a
            // zero or negative setting still gives a leave of 2.4 hours.
            float until = now + 24f * Math.Max(0.1f, Cfg.ArrestLeaveDays.Value);
            var existing = Of(h.humanID);

            if (existing != null)
            {
                // Extending never shortens: a new arrest with fewer configured days keeps the
                // later end time.
                existing.Until = Math.Max(existing.Until, until);
                existing.Reason = reason;
                Log.LogInfo($"[leave] {existing.Name}'s sick leave extended until {Shifts.Day(existing.Until)} {Shifts.Clock(existing.Until)}");
                return existing;
            }

            // Usual days and hours are read before Apply clears them; reading after would store an
            // empty schedule.
            var occ = h.job;
            var leave = new Leave
            {
                HumanId = h.humanID, Name = h.GetCitizenName(), Start = now, Until = until,
                Days = ReadDays(occ), StartHour = occ?.startTimeDecimalHour ?? -1f, WorkHours = occ?.workHours ?? -1f,
                Reason = reason
            };
            _leaves.Add(leave);
            Apply(h, leave);
            Log.LogInfo($"[leave] {leave.Name} on sick leave until {Shifts.Day(until)} {Shifts.Clock(until)} ({reason}); " +
                        $"usual days: {DaysText(leave.Days)}");
            return leave;
        }
        catch (Exception e)
        {
            Log.LogError($"[leave] could not start sick leave for {h?.GetCitizenName()}: {e}");
            return null;
        }
    }

    /// <summary>Called from the main mod tick. Re-applies active leaves (the game puts work days back)
    /// and releases humans whose leave is over.</summary>
    public static void Tick()
    {
        if (_leaves.Count == 0 || Time.unscaledTime < _nextCheck)
            return;
        // Throttles the scan to every 5 real seconds; unscaled time keeps the interval fixed when
        // the game is paused or sped up.
        _nextCheck = Time.unscaledTime + 5f;

        var session = SessionData.Instance;
        if (session == null)
            return;
        float now = session.gameTime;

        // Iterates over a copy because finished leaves are removed from the list inside the loop.
        foreach (var leave in _leaves.ToList())
        {
            try
            {
                var h = Arrests.HumanById(leave.HumanId);

                // Release is checked before the dead/removed test so a leave always ends and
                // leaves the list, even when the human can no longer be found.
                if (now >= leave.Until)
                {
                    if (h != null)
                        Restore(h, leave);
                    _leaves.Remove(leave);
                    Log.LogInfo($"[leave] {leave.Name} is back from sick leave");
                    // The return is announced only when the human works for the same company as
                    // the player's division.
                    if (h != null && Employment.Employed && Employment.Division != null
                        && h.job?.employer?.companyID == Employment.Division.companyID)
                        GameMessage.Broadcast($"{leave.Name} is back from sick leave.");
                    continue;
                }

                if (h == null || h.isDead || h.removedFromWorld)
                    continue;

                var work = h.job?.workDaysList;
                // An empty list is the state Apply leaves behind, so only a non-empty list means
                // the game restored days; re-applying an already empty list is skipped.
                if (work != null && work.Count > 0)   // the game put days back - lay them off again
                {
                    // Days are captured here only if the leave was loaded or started without them
                    // (e.g. the human had no job at start), so a later Restore can still give a
                    // schedule back.
                    leave.Days ??= ReadDays(h.job);
                    Apply(h, leave);
                    Log.LogInfo($"[leave] {leave.Name}'s schedule cleared again (sick leave until {Shifts.Day(leave.Until)})");
                }
            }
            catch (Exception e)
            {
                Log.LogError($"[leave] {leave.Name}: {e}");
            }
        }
    }

    // --- job handling -----------------------------------------------------------------------------

    private static List<int>? ReadDays(Occupation? job)
    {
        var list = job?.workDaysList;
        if (list == null)
            return null;
        var days = new List<int>();
        // Stored as ints so the leave can be saved without the Il2Cpp enum type.
        foreach (var d in list)
            days.Add((int)d);
        return days;
    }

    private static string DaysText(List<int>? days) => days == null
        ? "unknown" : days.Count == 0 ? "none" : string.Join(",", days.Select(d => ((SessionData.WeekDay)d).ToString()));

    /// <summary>Takes them off their regular work days.</summary>
    private static void Apply(Human h, Leave leave)
    {
        var occ = h.job;
        if (occ == null)
            return;
        // A fresh empty list is assigned rather than clearing the existing one.
        occ.workDaysList = new Il2CppSystem.Collections.Generic.List<SessionData.WeekDay>();
        RefreshWorkGoal(h);
    }

    private static void Restore(Human h, Leave leave)
    {
        var occ = h.job;
        if (occ == null)
            return;
        // Null Days means the schedule was never read; an empty list is a real "no work days" and
        // is restored as such.
        if (leave.Days == null)
        {
            Log.LogWarning($"[leave] {leave.Name}: the usual work days are unknown, leaving the schedule as the game has it");
            return;
        }

        var list = new Il2CppSystem.Collections.Generic.List<SessionData.WeekDay>();
        foreach (int d in leave.Days)
            list.Add((SessionData.WeekDay)d);
        occ.workDaysList = list;
        RefreshWorkGoal(h);
        Log.LogInfo($"[leave] {leave.Name}'s work days restored: {DaysText(leave.Days)}");
    }
}
