using System;
using System.Linq;
using BepInEx.Logging;
using Lib = SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>
/// Pays the player for the shifts the captain approved, when the week closes.
/// </summary>
public static class Payroll
{
    /// <summary>The start of the week being paid. -1 until the captain's week is known.</summary>
    public static float WeekStart { get; set; } = -1f;

    private static bool? _wasOnDuty;
    private static float _nextCheck;

    public static void Reset()
    {
        WeekStart = -1f;
        _wasOnDuty = null;
    }

    /// <summary>
    /// Forgets whether the player was on duty, so the first check after a transfer
    /// starts from "unknown" rather than producing a payday.
    /// </summary>
    public static void OnTransfer() => _wasOnDuty = null;

    /// <summary>
    /// What one shift is worth: the player's yearly salary, else the rank-and-file
    /// salary, divided over the working year. The fallback stands in when there is no
    /// salary at all.
    /// </summary>
    public static float PerShift()
    {
        var salary = Player.Instance?.job?.salary ?? Captain.RankAndFileSalary();

        // A salary below a thousand is scaled up rather than paid as it stands.
        if (salary > 0f && salary < 1000f)
        {
            // For example a salary of 45 becomes 45000; at 250 work days that is 180 per shift.
            salary *= 1000f;
        }

        return Mathf.Round(
            salary > 0f
                ? salary / Mathf.Max(1f, Plugin.Cfg.WorkDaysPerYear!.Value)
                : Plugin.Cfg.FallbackShiftPay!.Value);
    }

    public static void Tick()
    {
        if (!Employment.Employed)
        {
            _wasOnDuty = null;
            return;
        }

        if (Time.unscaledTime < _nextCheck)
        {
            return;
        }

        // Polls every five seconds of real time, so pausing or time scale does not change how
        // often duty is checked.
        _nextCheck = Time.unscaledTime + 5f;

        Captain.EnsureWorkweek();

        var now = SessionData.Instance.gameTime;

        // The first check after a reset starts the week at the current game time, so the first
        // bonus window is a full 168 hours from then.
        if (WeekStart < 0f)
        {
            WeekStart = now;
        }

        var onDuty = Captain.OnDuty(now);

        if (!_wasOnDuty.HasValue && Plugin.Cfg.DebugLogging!.Value)
        {
            var job = Captain.Job();
            var days = job?.workDaysList == null
                ? "?"
                : string.Join(",", job.workDaysList.ToArray().Select(d => d.ToString()));

            Plugin.Log.LogInfo(
                $"[pay] {Captain.Name()} works {(job?.startTimeDecimalHour ?? -1f):0.#}-{(job?.endTimeDecialHour ?? -1f):0.#} on {days}; " +
                $"on duty now: {onDuty}; pay per shift {PerShift()} " +
                $"(raw salary {(Player.Instance?.job?.salary ?? -1f)}, '{Player.Instance?.job?.salaryString}', " +
                $"rank-and-file {Captain.RankAndFileSalary()})");
        }

        // A payday is only the falling edge from known on-duty to off-duty; starting from unknown
        // (null) never pays, so a load or transfer mid-shift does not pay twice.
        var payday = _wasOnDuty == true && !onDuty;

        // Stored after the edge test, so each shift end is seen exactly once per five-second poll.
        _wasOnDuty = onDuty;

        if (payday)
        {
            Payday(now);
        }
    }

    private static void Payday(float now)
    {
        var perShift = PerShift();
        var pay = 0;

        // Routine shifts that were reported and not paid yet.
        var reported = Shifts.All.Where(s => s.Reported && !s.Paid).ToList();

        if (reported.Count > 0)
        {
            foreach (var shift in reported)
            {
                // Marked paid here so the same reported shift is never counted on a later payday.
                shift.Paid = true;
            }

            // The total is truncated once over all shifts, so 3 shifts at 133.4 give 400 rather
            // than 3 × 133 = 399. The broadcast recomputes the same expression, so the two agree.
            pay += (int)(perShift * reported.Count);
        }

        // Early call-in bonuses for the shifts being paid.
        var emergencyPay = 0;
        var earlyCount = 0;

        foreach (var shift in reported)
        {
            foreach (var callOut in CallOuts.EarlyPayable(shift))
            {
                // What the lead-time earns for this one depends on what the shift pays.
                var bonus = CallOuts.EarlyBonus(callOut, shift, perShift);

                callOut.Paid = true;
                emergencyPay += bonus;
                earlyCount++;

                Plugin.Log.LogInfo(
                    $"[callout] early call-in bonus for {callOut.Place}: Cr {bonus} " +
                    $"({Mathf.Max(0f, shift.Start - callOut.CalledAt):0.##}h before {Shifts.Describe(shift)})");
            }
        }

        pay += emergencyPay;

        var called = CallOuts.Payable();
        var callOutPay = 0;

        if (called.Count > 0)
        {
            // The multiplier is floored at one, so an emergency shift never pays less than a
            // routine one.
            var each = (int)Mathf.Round(
                perShift * Mathf.Max(1f, Plugin.Cfg.CallOutPayMultiplier!.Value));

            foreach (var callOut in called)
            {
                callOut.Paid = true;
            }

            callOutPay = each * called.Count;
            pay += callOutPay;

            Plugin.Log.LogInfo(
                $"[pay] {called.Count} emergency shift(s): Cr {callOutPay} " +
                $"({string.Join(", ", called.Select(c => c.Place))})");
        }

        var bonusNote = "";

        // 168 hours is one week of game time; the bonus is judged at the first payday at or after
        // that, and the next week starts from this payday, not from the old start plus 168.
        if (now - WeekStart >= 168f)
        {
            // Late and missed shifts both count as slips, as do overdue reports.
            var slips = Shifts.All.Count(s => s.Start >= WeekStart && s.Start < now && s.State is Shifts.State.Late or Shifts.State.Missed)
                      + Reports.Overdue(WeekStart, now);

            // Worked: on time or late, plus the emergency shifts worked this week.
            var worked = Shifts.All.Count(s => s.Start >= WeekStart && s.Start < now && s.State is Shifts.State.OnTime or Shifts.State.Late)
                       + CallOuts.WorkedBetween(WeekStart, now);
            var cancelled = Shifts.All.Count(s => s.Start >= WeekStart && s.Start < now && s.State == Shifts.State.Cancelled);

            // Each cancelled shift lowers the number needed, to no less than one.
            var needed = cancelled == 0
                ? Plugin.Cfg.BonusMinShifts!.Value
                : Math.Max(1, Plugin.Cfg.BonusMinShifts!.Value - cancelled);
            var earned = worked >= needed;

            if (slips == 0 && earned)
            {
                var bonus = (int)(perShift * Plugin.Cfg.BonusShifts!.Value);

                pay += bonus;
                bonusNote = $" Clean week: a bonus of Cr {bonus}.";
                Plugin.Log.LogInfo($"[pay] weekly bonus {bonus}");
            }
            else
            {
                Plugin.Log.LogInfo($"[pay] no weekly bonus: {slips} slips, {worked} shifts worked of {needed} needed ({cancelled} cancelled)");
            }

            WeekStart = now;
        }

        // The deduction comes off before the net amount is paid.
        var deducted = Discipline.TakeDeduction(pay);

        // When the deduction takes everything, nothing is paid and only the deduction message is
        // shown.
        pay -= deducted;

        if (deducted > 0)
        {
            bonusNote += $" Docked: Cr {deducted}.";
        }

        if (pay <= 0)
        {
            if (deducted > 0)
            {
                Lib.GameMessage.Broadcast($"Your pay went to the deduction (Cr {deducted}).", icon: InterfaceControls.Icon.cross);
            }

            return;
        }

        GameplayController.Instance.AddMoney(pay, true, "salary");

        Plugin.Log.LogInfo(
            $"[pay] paid {pay} for {reported.Count} shifts ({perShift} each), {called.Count} emergency shifts" +
            $" and {earlyCount} early call-in(s) (Cr {emergencyPay})");

        var callOutNote = called.Count == 0 ? "" : $" Emergency shift{(called.Count == 1 ? "" : "s")}: Cr {callOutPay}.";
        var earlyNote = earlyCount == 0 ? "" : $" Early call-in: Cr {emergencyPay}.";
        var paidFor = callOutNote + earlyNote;

        Lib.GameMessage.Broadcast(
            ((reported.Count > 0
                ? $"{Captain.Name()} approved {reported.Count} shift report{(reported.Count == 1 ? "" : "s")}: Cr {(int)(perShift * reported.Count)}."
                : "") + paidFor + bonusNote).Trim(),
            icon: InterfaceControls.Icon.money);
    }
}
