/*
 * Keeps a disciplinary strike count in static state and turns each new strike into a harsher
 * consequence: a warning, a pay deduction, a probation window with paperwork, then dismissal.
 * Strike records the game time, picks the captain's wording and sends a memo. Tick lowers the
 * count by one after each clean stretch, measured from the last strike or the last easing. Callers
 * draw the owed deduction down through TakeDeduction, and Load and Reset set all four values
 * together.
 */
using System;

namespace DetectiveRoutine.Model;

/// <summary>The strikes ledger: earned by serious cock-ups, easing off a clean stretch at a time.</summary>
public static class Discipline
{
    /// <summary>
    /// Strike raises this and Tick lowers it; only Load sets it directly.
    /// </summary>
    public static int Strikes { get; private set; }
    /// <summary>
    /// Uses the same units as SessionData gameTime, and the 24f factors treat a day as 24 of them.
    /// A value of -1 means no strike is on record, and Tick will not ease while it is negative.
    /// </summary>
    public static float LastStrikeAt { get; private set; } = -1f;
    /// <summary>
    /// A value of -1 means no probation: OnProbation is false once game time is -1 or later.
    /// </summary>
    public static float ProbationUntil { get; private set; } = -1f;
    /// <summary>Cash owed from docked shifts.</summary>
    public static int Deduction { get; set; }

    /// <summary>Strike two withholds Plugin.Cfg.DockShifts shifts of the shift's own pay.
    /// Strike three starts probation for Plugin.Cfg.ProbationDays: warrant requests go to the bottom of the pile, the uniforms keep clear, and there is paperwork to file.
    /// Strike four means they let you go.</summary>
    public static void Strike(string subject, string what)
    {
        // Someone who is not employed gets no strike and no memo.
        if (!Employment.Employed) return;
        float now = SessionData.Instance.gameTime;
        // The count goes up before the switch, so the switch sees the new strike's number.
        Strikes++;
        LastStrikeAt = now;
        Plugin.Log.LogInfo($"[discipline] strike {Strikes}: {subject}");
        string said;
        // Every count above 3 falls to the default case. A count loaded above 3 that then takes
        // another strike also ends in dismissal.
        switch (Strikes)
        {
            case 1: // now a line in their file, not in their pay
                said = CaptainVoice.Pick(
                    new[] { "Consider this a warning." },
                    new[] { "First warning. There won't be many.", "That's a warning. You're better than this." },
                    new[] { "Let's call this a warning and leave it there.", "Consider it a warning. I know you can do better." },
                    new[] { "Consider this a warning. Please don't make me write another one.", "It's a warning, for now. I'd rather not go further." },
                    new[] { "This is a formal warning and it goes in your file.", "A first warning has been recorded." },
                    new[] { "Consider this a warning. A friendly one; the next one comes with paperwork.", "That's a warning. Frame it if you like, just don't collect the set." });
                break;
            case 2:
                // The product is truncated to an int. If PerShift gives 120 and DockShifts is 1.5,
                // then 180 is docked.
                int docked = (int)(Payroll.PerShift() * Plugin.Cfg.DockShifts.Value);
                // This adds to any amount still owed. A second strike that comes again after
                // cooling back down adds a fresh amount on top.
                Deduction += docked;
                said = CaptainVoice.Pick(
                    new[] { $"Cr {docked} will come out of your next pay." },
                    new[] { $"Cr {docked} off your next pay.", $"That's Cr {docked} out of your pay. Learn from it." },
                    new[] { $"I hate doing this, but Cr {docked} will come out of your next pay.", $"I've had to take Cr {docked} out of your next pay. Let's make it the last time." },
                    new[] { $"Accounts are taking Cr {docked} out of your next pay, and they're asking me questions.", $"Cr {docked} will come out of your next pay. I couldn't talk them out of it." },
                    new[] { $"Per regulations, Cr {docked} will be deducted from your next pay.", $"Second strike: Cr {docked} is deducted from your next pay, as the rules require." },
                    new[] { $"Cr {docked} will come out of your next pay. Think of it as a donation to the division coffee fund.", $"Accounts are taking Cr {docked} out of your next pay. They were thrilled; it's the most excitement they've had all month." });
                break;
            case 3:
                // A strike at game time 100 with ProbationDays 3 sets this to 172. A later third
                // strike restarts the window from the current time and does not extend the old
                // one.
                ProbationUntil = now + 24f * Plugin.Cfg.ProbationDays.Value;
                Reports.Expect(Reports.Kind.Paperwork, "Disciplinary paperwork", now);
                // The "0" format rounds to a whole number, so 2.6 days reads as "3 days".
                string days = $"{Plugin.Cfg.ProbationDays.Value:0} days";
                said = CaptainVoice.Pick(
                    new[] { $"You're on probation for {days}: your warrant requests go to the bottom of the pile, and the uniforms have been told to keep you at arm's length. You also have paperwork to catch up on." },
                    new[] { $"Probation, {days}. Your warrant requests go to the bottom of the pile. The uniforms keep you at arm's length. And there's paperwork waiting." },
                    new[] { $"I've had to put you on probation for {days}. Your warrant requests go to the bottom of the pile, and the uniforms will keep you at arm's length for a while. There's some paperwork too. Get through it and we start fresh." },
                    new[] { $"Upstairs made me put you on probation for {days}. Your warrant requests go to the bottom of the pile, and the uniforms have been told to keep you at arm's length. There's paperwork too. Please just get through it." },
                    new[] { $"You are on probation for {days}. During that time your warrant requests go to the bottom of the pile and the uniforms keep you at arm's length. Disciplinary paperwork has been issued to you." },
                    new[] { $"Congratulations, you've unlocked probation: {days}. Your warrant requests go to the bottom of the pile, and the uniforms have been told to keep you at arm's length. There's paperwork too, my gift to you. Get through it and we'll all pretend this never happened." });
                break;
            default:
                said = CaptainVoice.Pick(
                    new[] { "That's the last one. You're dismissed. Hand in your badge at the front desk on your way out." },
                    new[] { "That's it. You're dismissed. Badge at the front desk on your way out.", "That's it. You're dismissed. Badge at the front desk on your way out. Shame. You had it in you." },
                    new[] { "I'm sorry, that's the last one. You're dismissed. Hand in your badge at the front desk on your way out. Take care of yourself." },
                    new[] { "That was the last one. I can't cover for you anymore. You're dismissed. Hand in your badge at the front desk on your way out." },
                    new[] { "That's four strikes. You're dismissed, effective immediately. Hand in your badge at the front desk on your way out." },
                    new[] { "Well, that's four. You're dismissed. Hand in your badge at the front desk on your way out. It was never boring, I'll give you that.", "And that's the set. You're dismissed. Hand in your badge at the front desk on your way out; try not to badge your way back in." });
                break;
        }
        // The memo joins the caller's description with the picked line. The placeholder text is
        // passed on unchanged.
        Captain.Memo(subject, $"|receiver.casualname|, {what} {said}");
        // Dismissal comes after the memo, so the last memo goes out while the player is still
        // employed.
        if (Strikes >= 4) Employment.Dismiss();
    }

    /// <summary>A while without a strike and you get one back.</summary>
    public static void Tick()
    {
        if (!Employment.Employed || Strikes <= 0) return;
        float now = SessionData.Instance.gameTime;
        // With CoolDays 2, a strike at 50 eases at any Tick from 98 on. Resetting LastStrikeAt
        // means each further strike removed needs another full stretch.
        if (LastStrikeAt >= 0f && now - LastStrikeAt >= 24f * Plugin.Cfg.CoolDays.Value)
        {
            Strikes--;
            LastStrikeAt = now;
            Plugin.Log.LogInfo($"[discipline] a clean stretch: strikes down to {Strikes}");
        }
    }

    /// <summary>
    /// Returns false while there is no session, rather than reading gameTime from a null instance.
    /// </summary>
    public static bool OnProbation => SessionData.Instance != null && SessionData.Instance.gameTime < ProbationUntil;
    /// <summary>Takes up to the given amount from what is still owed and returns what it took.</summary>
    public static int TakeDeduction(int amount)
    {
        // If 180 is owed, a call for 100 takes 100 and leaves 80, and the next call for 100 takes
        // only 80.
        int took = Math.Min(amount, Deduction);
        Deduction -= took;
        return took;
    }
    public static void Load(int strikes, float last, float probation, int deduction)
    {
        // The values go in as given, with no checks, and are used as saved state.
        Strikes = strikes; LastStrikeAt = last; ProbationUntil = probation; Deduction = deduction;
    }
    /// <summary>
    /// Puts back the -1 markers, so there is no last strike, no probation and nothing owed.
    /// </summary>
    public static void Reset() => Load(0, -1, -1, 0);
}
