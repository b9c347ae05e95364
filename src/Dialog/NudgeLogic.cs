/*
 * Offers the player two answers to a colleague who is chasing an assignment, and words the
 * colleague's response. Either button shows only for a non-player who has a nudge out, according
 * to Tasks.NudgeFor. ActOnIt and ActSorry both go through Answer. Answer logs which answer was
 * given, then picks a line by the colleague's temperament: gruff first, then nervous, then a
 * default.
 */
using System;
using DetectiveRoutine.Model;
using DialogObjects = SOD.Common.Helpers.DialogObjects.DialogObjects;
using IDialogLogic = SOD.Common.Helpers.DialogObjects.IDialogLogic;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// The two answers to a nudge: "You're on it." and "Sorry, got tied up.",
/// each its own button, shown to the colleague who is chasing an assignment.
/// </summary>
public class NudgeLogic : IDialogLogic
{
    public const string Fallback = "Right. Let me know.";

    /// <summary>True when the button reads "Sorry, got tied up.".</summary>
    private readonly bool _sorry;

    /// <summary>
    /// Records which of the two buttons this instance stands for.
    /// </summary>
    public NudgeLogic(bool sorry)
    {
        _sorry = sorry;
    }

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            // The null check runs before isPlayer is read, so a missing speaker hides the button
            // instead of throwing.
            return saysTo != null && !saysTo.isPlayer && Tasks.NudgeFor(saysTo) != null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[dialog] nudge: {ex.Message}");
            return false;
        }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => TaskTalk.Success;

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    { }

    // ---- the words ---------------------------------------------------------

    /// <summary>"You're on it."</summary>
    public static string ActOnIt(Citizen saysTo) => Answer(saysTo, sorry: false);

    /// <summary>"Sorry, got tied up." - no reason is given.</summary>
    public static string ActSorry(Citizen saysTo) => Answer(saysTo, sorry: true);

    private static string Answer(Citizen saysTo, bool sorry)
    {
        Tasks.Assignment a = Tasks.NudgeFor(saysTo);
        // a?.Id keeps the log line working even if the assignment can no longer be found. The log
        // is written before any reply is chosen.
        Plugin.Log.LogInfo($"[tasks] {saysTo.GetCitizenName()} asked about #{a?.Id}: you said {(sorry ? "sorry" : "you're on it")}");
        // Gruff is checked before nervous, so a colleague who is both gets the gruff lines. A
        // colleague who is neither gets the default pair.
        if (TaskTalk.Gruff(saysTo))
        {
            return sorry
                ? TaskTalk.One("Sorry doesn't close cases.", "Save it. Just get it done.")
                : TaskTalk.One("You'd better be.", "That's what you said last time.");
        }
        if (TaskTalk.Nervous(saysTo))
        {
            return sorry
                ? TaskTalk.One("No, no, it's fine. I just... the captain keeps asking me.", "It's all right. Just, soon, please?")
                : TaskTalk.One("Oh, good. Good. Thank you.", "Okay. Sorry for hovering.");
        }
        return sorry
            ? TaskTalk.One("Happens to all of us. Just don't sit on it.", "Fair enough. Let me know when it's in.")
            : TaskTalk.One("Good. Let me know when it's in.", "Great, thanks. I'll be at my desk.");
    }

}
