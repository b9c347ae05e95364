// 2026-07-23 21:30 +2 - Dialog logic for "how's the work?" at the division, answered from the model
using System.Linq;
using DetectiveRoutine.Model;
using SOD.Common.Helpers;
using SOD.Common.Helpers.DialogObjects;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Asked at your own division: your colleagues and the
/// captain answer out of the shared state:
/// open cases and the week's closures for the captain ("quiet, for once"),
/// then per colleague stalled / nearly there / early days, overlaid with
/// mood: an abrasive colleague downplays, an outgoing one oversells. Not on
/// duty, the line reports the division as a private matter.
/// </summary>
public class HowsWorkLogic : IDialogLogic
{
    /// <summary>
    /// Returned by Act when the officer has no employer or when building the answer throws.
    /// </summary>
    public const string Fallback = "Busy. Always busy.";
    private static readonly System.Random Dice = new();

    /// <summary>
    /// The option shows only when cases are enabled and the target is a non-player enforcer whose
    /// employer counts as a division and who passes Recognise.AsEnforcer. A missing job or employer
    /// is passed on as null to Divisions.IsDivision. Any exception is logged as a warning and hides
    /// the option rather than breaking the dialog menu.
    /// </summary>
    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            return Plugin.Cfg.CasesEnabled.Value && saysTo != null && !saysTo.isPlayer &&
                   saysTo.isEnforcer && DetectiveRoutine.Model.Divisions.IsDivision(saysTo.job?.employer) &&
                   Recognise.AsEnforcer(saysTo);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"[dialog] how's work: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Always forces success, so an officer's mood or relationship never blocks the answer.
    /// </summary>
    public DialogController.ForceSuccess ShouldDialogSucceedOverride(
        DialogController instance, EvidenceWitness.DialogOption dialog,
        Citizen saysTo, NewNode where, Actor saidBy)
        => DialogController.ForceSuccess.success;

    /// <summary>
    /// Nothing runs after execution; the spoken answer is built by Act.
    /// </summary>
    public void OnDialogExecute(
        DialogController instance, Citizen saysTo, Interactable saysToInteractable,
        NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    { }

    /// <summary>
    /// Act picks one of three answers. It gives the confidential brush-off when the player holds no
    /// job or works for a different company. It gives the captain's report plus a task reminder
    /// when the officer owns the company. Otherwise it gives the officer's own case line. Any
    /// exception is logged and yields Fallback.
    /// </summary>
    public static string Act(Citizen saysTo)
    {
        try
        {
            var employer = saysTo?.job?.employer;
            if (saysTo == null || employer == null) return Fallback;
            // Not on duty: not our division to talk about, whoever they are.
            var mine = Employment.Employed ? Employment.Division : null;
            if (mine == null || mine.companyID != employer.companyID) return Confidential(saysTo);
            return saysTo.job.isOwner ? CaptainLine(employer) + TaskTail() : OfficerLine(saysTo);
        }
        catch (System.Exception ex) { Plugin.Log.LogError($"[dialog] how's work answer: {ex.Message}"); return Fallback; }
    }

    // Curt or polite, by temperament.
    private static string Confidential(Human h)
    {
        // Humility counts half as much as agreeableness. Agreeableness 0.3 with humility 0.2 gives
        // 0.4, below 0.45, so curt. Agreeableness 0.4 with humility 0.2 gives 0.5, so polite.
        float civility = h.agreeableness + 0.5f * h.humility;
        if (civility < 0.45f) return One("Confidential. Mind your own division.", "None of your business, detective.", "Not your division, not your business.");
        return One("That's confidential.", "Sorry, detective, that's confidential.", "Can't talk about it. Different division, different cases.");
    }

    /// <summary>
    /// Dice.Next(n) returns 0 to n-1, so each line is equally likely; every caller here passes two
    /// or three lines.
    /// </summary>
    private static string One(params string[] lines)
        => lines[Dice.Next(lines.Length)];
    /// <summary>
    /// Uppercases only the first character, so "one case" becomes "One case" and "3 cases" is
    /// unchanged. An empty string is returned as is instead of being indexed.
    /// </summary>
    private static string Cap(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>Open cases and closures for the captain: her own report of her own division.</summary>
    private static string CaptainLine(Company division)
    {
        float now = SessionData.Instance.gameTime;
        // Materialised once so the count and the stalled count read the same list.
        var open = DivisionCases.Open(division.companyID).ToList();
        int stalled = open.Count(c => c.IsStalled);
        // Counts closures across all cases of this division, not just the open list, within 168
        // game-time units of now, the week of hours the captain speaks of.
        int closedLately = DivisionCases.All.Count(c => c.DivisionId == division.companyID && c.Closed && now - c.ClosedAt <= 168f);
        // Singular only for exactly one; zero is caught on the next line before this text is used.
        string n = open.Count == 1 ? "one case" : $"{open.Count} cases";
        if (open.Count == 0) return One("Quiet, for once. Nothing open. Enjoy it, it won't last.",
                                        "Nothing open. Which means something's coming.");
        // Zero stalled adds nothing; one is singular; for example 3 gives " 3 of them are stuck.",
        // appended after the sentence's period.
        string worry = stalled switch { 0 => "", 1 => " One of them is stuck.", _ => $" {stalled} of them are stuck." };
        return One($"We've got {n} open, {closedLately} closed lately.{worry}",
                   Cap(n) + " on the board." + worry + " Same as ever.",
                   Cap(n) + " open, and the people to work them. Mostly." + worry);
    }

    /// <summary>The first task on your board, tacked onto the captain's line.</summary>
    private static string TaskTail()
    {
        // Returns an empty tail when tasks are off or the board is empty. Only the first active
        // task is ever mentioned.
        if (!Tasks.Enabled || Tasks.Active.Count == 0) return "";
        string t = Tasks.Spoken(Tasks.Active[0]);
        return One($" And you've got {t}. How's that going?", $" Don't forget {t}.", $" How's {t} coming along?");
    }

    /// <summary>What this officer is on: a closure to thank you for, or the state of their case.</summary>
    private static string OfficerLine(Human h)
    {
        float now = SessionData.Instance.gameTime;
        // Prickly wins over warm: never both.
        bool prickly = h.agreeableness < 0.4f, warm = !prickly && h.extraversion >= 0.6f;
        var mine = DivisionCases.CurrentOf(h.humanID);
        // A closure by this officer within the last 24 units of game time counts as fresh news.
        var finished = DivisionCases.ClosedBy(h.humanID).FirstOrDefault(x => now - x.ClosedAt <= 24f);
        // Help come back with the closure: their own line, once per help.
        var thankTo = Employment.Employed && CaptainCalls.IsColleague(h)
            ? DivisionCases.ClosedBy(h.humanID).FirstOrDefault(x => x.Helped && !x.Thanked && now - x.ClosedAt <= 168f) : null;
        if (thankTo != null)
        {
            // Marked before returning so the next ask falls through to the other lines; each
            // helped case is thanked at most once.
            thankTo.Thanked = true;
            string r = DivisionCases.RefOf(thankTo);
            if (prickly) return One($"Closed {r}. Your part helped. Don't make it weird.",
                                    Cap(r) + "'s done. You pulled your weight on that one. Fine. Thanks.");
            return warm ? One($"Closed {r}, and I owe you for it! Next coffee's on me, I mean it.",
                            $"You know {r}? Done! Couldn't have cracked it without your legwork.")
                : One($"Closed {r}. Thanks for your help with it.",
                      $"Wrapped up {r}. Your part made the difference, thanks.");
        }
        // A fresh closure is mentioned only when the officer has no current case or has made no
        // progress on it; otherwise the new case takes over.
        if (finished != null && (mine == null || mine.Progress == 0))
        {
            string r = DivisionCases.RefOf(finished);
            if (prickly) return One($"Closed {r}. Don't expect a parade.", $"Wrapped up {r}. Next.");
            return warm ? One($"Just closed {r}! Best feeling in the world.", $"Wrapped up {r}. Drinks are on me. Well, maybe.")
                : One($"Just closed {r}. Feels good.", $"Wrapped up {r}. Waiting for the next one.");
        }
        // Reached with no current case and no fresh closure to report.
        if (mine == null)
        {
            if (prickly) return One("Nothing on my desk. Don't jinx it.", "Nothing. Keep it that way.");
            return warm ? One("Nothing on my desk right now. Don't tell the captain.", "Between cases. Pure bliss. Coffee?")
                : One("Nothing on my desk right now.", "Between cases, for the moment.");
        }
        string kindName = DivisionCases.KindName(mine.Kind), caseRef = DivisionCases.RefOf(mine);
        // Stalled wins over the progress bands, whatever fraction the case has reached.
        if (mine.IsStalled)
        {
            if (prickly) return One($"Don't ask. {Cap(caseRef)} is dead in the water.", $"{kindName} case. Stuck. Happy now?");
            return warm ? One($"Honestly? {Cap(caseRef)} has me stumped. Every lead goes nowhere.", $"I've hit a wall with {caseRef}. If you've got ideas, I'm all ears.")
                : One($"{Cap(caseRef)} has stalled. Can't see a way forward.", $"Stuck on {caseRef}, I'm afraid.");
        }
        // Three bands by fraction. For example 0.2 gives early days, 0.5 gives the middle, and 0.7
        // gives nearly done.
        float f = DivisionCases.Fraction(mine);
        // Two or more setbacks switch to rougher wording in the early and middle bands only; the
        // nearly-done lines ignore it.
        bool hard = mine.Setbacks >= 2;   // heavy weather
        if (f < 0.34f)
        {
            if (hard)
            {
                if (prickly) return One($"{kindName} case. Going nowhere fast.", Cap(caseRef) + ". It's a mess.");
                return warm ? One($"{kindName} case. Going nowhere fast, honestly. Everyone I talk to says something different.",
                                  $"Oh, {caseRef}. Every time I think I've got a lead, it falls apart.")
                    : One($"{kindName} case. Going nowhere fast, honestly.", $"Still on {caseRef}. Rough start.");
            }
            if (prickly) return One($"Just started {caseRef}. Leave me to it.", $"{kindName} case. Early days.");
            return warm ? One($"Just picked up {caseRef}. Fresh case, fresh coffee.", $"Starting on {caseRef}. Already talked to half the block.")
                : One($"Just getting started on {caseRef}.", $"{kindName} case. Early days yet.");
        }
        if (f < 0.67f)
        {
            if (hard)
            {
                if (prickly) return One($"Still on {caseRef}. Two steps forward, one back.", Cap(caseRef) + ". Slow going.");
                return warm ? One($"Still on {caseRef}. Two steps forward, one back, you know how it is.",
                                  $"{Cap(caseRef)} is getting there, slowly. Some days I wonder.")
                    : One($"Still on {caseRef}. Two steps forward, one back.", $"Halfway through {caseRef}, give or take a setback.");
            }
            if (prickly) return One($"Still on {caseRef}. Getting somewhere.", Cap(caseRef) + ". Moving.");
            return warm ? One($"Still on {caseRef}. Getting somewhere, actually. Feels good.", $"{Cap(caseRef)} is coming together nicely.")
                : One($"Still on {caseRef}. Getting somewhere.", $"Making progress on {caseRef}.");
        }
        // Only fractions of 0.67 or more reach here.
        if (prickly) return One($"Nearly done with {caseRef}. Don't distract me.", Cap(caseRef) + ". Almost there.");
        return warm ? One($"Nearly there with {caseRef}! A couple more days, tops.", $"I can smell the end of {caseRef}. Paperwork, here I come.")
            : One($"Nearly there with {caseRef}.", $"Wrapping up {caseRef}, a couple more days.");
    }
}
