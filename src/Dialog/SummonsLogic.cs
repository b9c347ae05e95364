using System;
using DetectiveRoutine.Model;
using DialogObjects = SOD.Common.Helpers.DialogObjects.DialogObjects;
using IDialogLogic = SOD.Common.Helpers.DialogObjects.IDialogLogic;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Serving a summons is an options button, shown when the person you're
/// talking to is the one a summons is out for. Asking always succeeds.
/// </summary>
public class SummonsLogic : IDialogLogic
{
    /// <summary>What they say at random if the line couldn't be written for the case behind the summons.</summary>
    public const string Fallback = "A summons? Fine. I'll come by.";

    /// <summary>Shown only to the person being served.</summary>
    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        // Any exception here is logged and the button is hidden, so a failed lookup does not reach
        // the game's dialogue code.
        try
        {
            // The player is never offered this. The person must have a summons out for them
            // specifically.
            return saysTo != null && !saysTo.isPlayer && Tasks.SummonsFor(saysTo) != null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[dialog] summons: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Success is forced, so no roll decides it. Act composes the reply whatever happens.
    /// </summary>
    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => TaskTalk.Success;

    /// <summary>
    /// Nothing happens on execute. The summons is served in Act.
    /// </summary>
    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    { }
    /// <summary>What they say. The reply fits what the case is, so it is
    /// composed here rather than passed through the dialogue picker.</summary>
    public static string Act(Citizen saysTo)
    {
        // Looked up again when the line is spoken. If no summons is found now, nothing is served
        // and the reply says so.
        Tasks.Assignment a = Tasks.SummonsFor(saysTo);
        if (a == null)
        {
            return "A summons? For me? I think you've got the wrong person.";
        }
        // Served before the wording is chosen, so it is recorded even if the case below can't be
        // found.
        Tasks.Serve(a, saysTo);
        // An unknown case id becomes Fraud, which takes the default lines.
        DivisionCases.Kind kind = DivisionCases.ById(a.CaseId)?.Kind ?? DivisionCases.Kind.Fraud;
        string aboutCase = kind switch
        {
            DivisionCases.Kind.MissingPerson => TaskTalk.Gruff(saysTo)
                ? TaskTalk.One("Missing? I wasn't missing. I just didn't want to be found.", "I'm standing right here. Some missing person.")
                : TaskTalk.Nervous(saysTo)
                    ? TaskTalk.One("Someone reported me missing? Oh no. Who? I only needed some time away.", "Missing? I didn't think anyone would notice I was gone.")
                    : TaskTalk.One("Missing? I've been around. Busy, that's all.", "Reported missing? Huh. I suppose I did drop out of sight for a while."),
            DivisionCases.Kind.Assault => TaskTalk.Gruff(saysTo)
                ? TaskTalk.One("Now you want a statement? Took you long enough.", "About the attack? Great. Now they show up.")
                : TaskTalk.Nervous(saysTo)
                    ? TaskTalk.One("About the attack? I... I try not to think about it.", "Do I have to? I still don't sleep well.")
                    : TaskTalk.One("About the attack? Good. Someone should hear what happened.", "Finally. I've been waiting for someone to ask."),
            _ => TaskTalk.Gruff(saysTo)
                ? TaskTalk.One("My lawyer will hear about this.", "This is harassment. My books are clean.")
                : TaskTalk.Nervous(saysTo)
                    ? TaskTalk.One("A statement? About the business? Is this about the accounts?", "Am I in trouble? I only sign what they put in front of me.")
                    : TaskTalk.One("About the company? Of course. We've nothing to hide.", "A statement? Certainly. I'll bring the paperwork."),
        };
        // Chosen separately and appended to aboutCase, which is why every line starts with a space.
        // Temperament is checked in order: gruff, then nervous, then chatty.
        string promise = TaskTalk.Gruff(saysTo)
            ? TaskTalk.One(" Fine. I'll come in when I get a minute.", " I'll come when I come.", " Give it here.")
            : TaskTalk.Nervous(saysTo)
                ? TaskTalk.One(" All right. I'll come to the station.", " I'll be there. I promise.", " Should I bring someone?")
                : TaskTalk.Chatty(saysTo)
                    ? TaskTalk.One(" I'll drop by the station, no problem. Is the coffee any good there?", " Sure, I'll swing by. Haven't been to City Hall in ages.")
                    : TaskTalk.One(" I'll come by the station.", " All right. I'll be there.");
        return aboutCase + promise;
    }
}
