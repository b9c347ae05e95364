using System;
using DetectiveRoutine.Model;
using DialogObjects = SOD.Common.Helpers.DialogObjects.DialogObjects;
using IDialogLogic = SOD.Common.Helpers.DialogObjects.IDialogLogic;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// "I need more time" is an options button, shown only when the captain is
/// the one addressed and the assignment in trouble can still be extended:
/// CanExtend is the rule, so he is asked only when the rule is going to allow it.
/// </summary>
public class MoreTimeLogic : IDialogLogic
{
    /// <summary>What they say at random if the allocation couldn't be read.</summary>
    public const string Fallback = "Fine. One more shift.";

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            // CanExtend is checked here and again in Act, so the button appears only when the
            // extension will be granted.
            return Tasks.Enabled && Employment.Employed
                && saysTo != null && CaptainCalls.IsCaptain(saysTo) && Recognise.AsEnforcer(saysTo)
                && Tasks.Troubled() is Tasks.Assignment a && Tasks.CanExtend(a);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[dialog] more time: {ex.Message}");
            return false;
        }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => TaskTalk.Success;

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    { }

    // ---- the words ---------------------------------------------------------

    public static string Act(Citizen saysTo)
    {
        Tasks.Assignment a = Tasks.Troubled();
        // Checked again when the line is spoken. If there is nothing left to extend, nothing
        // changes and he refuses.
        if (a == null || !Tasks.CanExtend(a))
        {
            return "You've had your extra time.";
        }
        // Read before Extend is called, so the reply reflects lateness under the old deadline.
        bool wasLate = a.Overdue;
        Tasks.Extend(a);
        // Built after Extend, so until gives the new DueAt.
        string spoken = Tasks.Spoken(a);
        // Said as a day and a time.
        string until = Shifts.Day(a.DueAt) + ", " + Shifts.Clock(a.DueAt);

        // Only the second set of lines depends on wasLate.
        return CaptainVoice.Pick(CaptainVoice.Of(saysTo),
            new[] { $"All right, one more shift for {spoken}. That's {until}. Don't ask again." },
            new[] { wasLate ? "You're already late. One more shift. " + until + ". That's it." : "One shift. " + until + ". Don't make me regret it." },
            new[] { $"Of course. Take one more shift for {spoken}, until {until}. Tell me if you get stuck again." },
            new[] { "One more shift, then. " + until + ". Please, I really can't stretch it further than that." },
            new[] { $"An extension of one shift is granted on {spoken}. New deadline: {until}. Extensions are granted once." },
            new[] { $"Fine, one more shift for {spoken}. {until}. Use it wisely. Or at all." });
    }
}
