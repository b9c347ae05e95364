using System;
using DetectiveRoutine.Model;
using DialogObjects = SOD.Common.Helpers.DialogObjects.DialogObjects;
using IDialogLogic = SOD.Common.Helpers.DialogObjects.IDialogLogic;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// A canvass is an options button, shown when the person standing there is
/// one of the people you were sent to ask. Asking is all it takes.
/// </summary>
public class CanvassLogic : IDialogLogic
{
    /// <summary>What he says when he didn't see anything, and the line's fallback.</summary>
    public const string Fallback = "Can't say I did.";

    // Remembered so we only touch the banner when it would change.
    private string _shownText;

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            // For no one or the player, this gives no assignment and CanvassFor is never called.
            Tasks.Assignment a = saysTo == null || saysTo.isPlayer ? null : Tasks.CanvassFor(saysTo);
            if (a == null) return false;
            // This runs each time the option comes up, so the wording follows whatever this person
            // is being asked about.
            Retitle(preset, a);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[dialog] canvass: {ex.Message}");
            return false;
        }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => TaskTalk.Success;

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    { }

    // ---- the words ---------------------------------------------------------

    /// <summary>
    /// Put the case in the option's wording: "Did you see anything at ...?" for most,
    /// and the one that fits the thing that happened ("Have you heard anything from..."
    /// for a noise complaint; "When did you last see anyone from..." for a missing
    /// person). It is done each time the option comes up, and putting back the same
    /// thing writes nothing.
    /// </summary>
    private void Retitle(DialogPreset preset, Tasks.Assignment a)
    {
        // This is nullable, so a case that can't be found gets the general "Did you see anything"
        // wording.
        DivisionCases.Kind? kind = DivisionCases.ById(a.CaseId)?.Kind;
        string said = kind switch
        {
            DivisionCases.Kind.MissingPerson => "When did you last see anyone from " + a.Place + "?",
            DivisionCases.Kind.Noise => "Have you heard anything from " + a.Place + "?",
            _ => "Did you see anything at " + a.Place + "?",
        };
        // Unchanged text is skipped, which avoids rewriting the string table every time the option
        // is checked. A preset without a msgID has nothing to retitle.
        if (said == _shownText || string.IsNullOrEmpty(preset?.msgID)) return;
        Il2CppSystem.Collections.Generic.Dictionary<string, DDSSaveClasses.DDSMessageSave> all = Toolbox.Instance?.allDDSMessages;
        // If any step of this lookup fails, the wording stays as it was and nothing throws.
        if (all == null || !all.TryGetValue(preset.msgID, out DDSSaveClasses.DDSMessageSave save)
            || save?.blocks == null || save.blocks.Count == 0) return;
        // Only the first block of the message is replaced. It is keyed by that block's ID under
        // "dds.blocks".
        SOD.Common.Lib.DdsStrings.AddOrUpdate("dds.blocks", save.blocks[0].blockID, said);
        // This is recorded only after a successful write, so a message that was missing is tried
        // again the next time.
        _shownText = said;
    }

    /// <summary>What they come out with. A quarter of the time there is something,
    /// said in the voice of the case - a burglary, a missing person and a noise
    /// complaint should not sound alike.</summary>
    public static string Act(Citizen saysTo)
    {
        Tasks.Assignment a = Tasks.CanvassFor(saysTo);
        // With no canvass for this person, Ask is not called.
        if (a == null)
        {
            return "You already asked me that, detective.";
        }
        // Recorded before the roll, so asking counts whether or not they saw anything.
        Tasks.Ask(a, saysTo);
        // An unknown case becomes Burglary, which takes the general lines below.
        DivisionCases.Kind kind = DivisionCases.ById(a.CaseId)?.Kind ?? DivisionCases.Kind.Burglary;
        string where = a.Place;
        // NextDouble is in [0, 1), so below 0.25 is one time in four. These lines ignore
        // temperament.
        if (TaskTalk.Dice.NextDouble() < 0.25)
        {
            return kind switch
            {
                DivisionCases.Kind.Noise => TaskTalk.One(
                    "From " + where + "? Thumping, most nights. Music, shouting, furniture. Somebody should do something.",
                    "Walls are thin here. There was a party going until four. Again.",
                    "I've heard arguing from " + where + ". Couldn't make out the words."),
                DivisionCases.Kind.MissingPerson => TaskTalk.One(
                    "From " + where + "? This morning on the stairs, I think. Looked fine to me.",
                    "Last night, coming in late. Didn't say hello, but they never do.",
                    "Missing? I heard the door at " + where + " go just the other day."),
                DivisionCases.Kind.Vandalism => TaskTalk.One(
                    "Some kids hanging around " + where + " late one night. Or maybe not kids. It was dark.",
                    "I heard glass break near " + where + ". By the time I looked out, nobody.",
                    "Someone was out there with a spray can, I think. Could have been anyone."),
                _ => TaskTalk.One(
                    "There was somebody on the stairs I didn't recognise, late. Couldn't tell you what they looked like.",
                    "I heard a door go around two in the morning. Could have been anyone.",
                    "Someone was hanging around near " + where + " for a while. Then they weren't."),
            };
        }
        // Gruff is checked before nervous, and nervous before chatty. Anyone who is none of these
        // gets the plain answers.
        if (TaskTalk.Gruff(saysTo))
        {
            return TaskTalk.One("Didn't see a thing. I mind my own business.", "No. And I'd like to keep it that way.", "Nothing. Are we done?");
        }
        if (TaskTalk.Nervous(saysTo))
        {
            return TaskTalk.One("I... no. I keep my door locked. Is it safe here?", "Nothing. Should I be worried?", "No, I didn't see anything. I don't go out much after dark.");
        }
        if (TaskTalk.Chatty(saysTo))
        {
            return TaskTalk.One("Wish I could help! I was out most of that week. Terrible business about " + where + ".", "Not a thing, sorry. I'd have told the whole floor if I had.", "No, nothing. But if you find out who, I want to hear it first.");
        }
        return TaskTalk.One("No, sorry. I didn't see anything.", Fallback, "Nothing, I'm afraid.");
    }
}
