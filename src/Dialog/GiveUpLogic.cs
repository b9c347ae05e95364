/*
 * Lets the player hand a troubled assignment back to the captain, and words the captain's
 * reaction. The button needs the same captain checks as asking for work, plus Tasks.Troubled
 * returning an assignment. Act looks the assignment up again rather than trusting the earlier
 * check. It reads the colleague's name and whether the shift is still on before calling
 * Tasks.GiveUp. It then uses the count that GiveUp returns to choose between the ordinary replies
 * and the pointed ones.
 */
using System;
using DetectiveRoutine.Model;
using DialogObjects = SOD.Common.Helpers.DialogObjects.DialogObjects;
using IDialogLogic = SOD.Common.Helpers.DialogObjects.IDialogLogic;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Handing an assignment back is an options button: "I can't crack this.",
/// shown while there is one in trouble to have it back off you. He gives it
/// back to the colleague who holds the case.
/// </summary>
public class GiveUpLogic : IDialogLogic
{
    /// <summary>What they say at random if there was nothing to give back.</summary>
    public const string Fallback = "All right. I'll give it back.";

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            // Troubled() sits last in the chain, so it is called only once every cheaper check has
            // passed.
            return Tasks.Enabled && Employment.Employed && saysTo != null && CaptainCalls.IsCaptain(saysTo) && Recognise.AsEnforcer(saysTo)
                && Tasks.Troubled() != null;
        }
        catch (Exception ex)
        {
            // Any exception is logged and hides the button rather than breaking the dialogue.
            Plugin.Log.LogWarning($"[dialog] give up: {ex.Message}");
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
        // Checked again here, because the assignment may be gone by the time the button is
        // pressed.
        Tasks.Assignment a = Tasks.Troubled();
        if (a == null)
        {
            return "Can't crack what? You've got nothing on.";
        }
        Human colleague = Arrests.HumanById(a.ColleagueId);
        string name = colleague == null ? "the division" : CaseMail.Surname(colleague);
        // Read before GiveUp runs, so it describes the assignment as it stood when it was handed
        // back.
        bool shiftStillOn = Tasks.ShiftStillOn(a);
        // The returned count drives the reply. For example, 3 reaches the branch below and reads
        // "That's 3 this week", or "your third" in the formal voice.
        int gaveUp = Tasks.GiveUp(a);
        // Starts with a space and is empty when no shift is still on, so it can be appended to
        // every line as it stands.
        string owes = shiftStillOn ? " You still owe me a shift report." : "";
        Voice v = CaptainVoice.Of(saysTo);
        // A third this week, and he has opinions.
        if (gaveUp >= 3)
        {
            return CaptainVoice.Pick(v,
                new[] { $"That's {gaveUp} this week. I'll give it back to {name}, but I'm starting to wonder what you do all day.{owes}" },
                new[] { $"{gaveUp} this week. Noted. {name} has it back.{owes}" },
                new[] { $"That's {gaveUp} this week. Is everything all right? I'll give it back to {name}; come talk to me if something's wrong.{owes}" },
                new[] { $"Again? That's {gaveUp} this week. People are going to notice. Fine, {name} has it back.{owes}" },
                new[] { "Assignment returned. That is your " + Ordinal(gaveUp) + " this week, and it has been noted." + owes },
                new[] { $"{gaveUp} this week. At this rate I'll start assigning them straight to {name} and save us both the walk.{owes}" });
        }

        // Fewer than three given up this week gets a milder line. The same owes suffix is still
        // added.
        return CaptainVoice.Pick(v,
            new[] { "Happens. I'll give it back to " + name + "." + owes },
            new[] { "Fine. " + name + " has it back." + owes },
            new[] { "Don't worry about it, not every one breaks. I'll give it back to " + name + "." + owes },
            new[] { "Oh. Well. I'll give it back to " + name + ", I suppose." + owes },
            new[] { "Assignment returned without penalty. The lead goes back to " + name + "." + owes },
            new[] { "Can't win them all. " + name + " will be thrilled to have it back." + owes });
    }

    /// <summary>
    /// Only 3, 4 and 5 are spelled out. Any other number gets its digits and "th", so 6 becomes
    /// "6th". Here it is only called with counts of 3 or more.
    /// </summary>
    private static string Ordinal(int n) => n switch { 3 => "third", 4 => "fourth", 5 => "fifth", _ => $"{n}th" };
}
