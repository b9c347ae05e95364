/*
 * Lets an employed detective ask the captain for more work, and builds the captain's reply.
 * IsDialogShown offers the button only while the task system is enabled, the player is employed,
 * and the speaker is a captain who recognises the player as an enforcer. Act turns the player down
 * in a fixed order before it gives anything out: rest first, then an overdue assignment, then the
 * limit on active assignments. Only after all three does it call Tasks.IssueOnRequest. Every reply
 * passes six line sets, in the same order each time, to CaptainVoice.Pick along with the captain's
 * voice.
 */
using System;
using System.Linq;
using DetectiveRoutine.Model;
using DialogObjects = SOD.Common.Helpers.DialogObjects.DialogObjects;
using IDialogLogic = SOD.Common.Helpers.DialogObjects.IDialogLogic;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Asking the captain for work is an options button: "Anything for me?",
/// shown while you are employed, the person is the captain and he recognises
/// you as one of his own.
/// </summary>
public class AskForWorkLogic : IDialogLogic
{
    /// <summary>What they say at random if the allocation couldn't be read.</summary>
    public const string Fallback = "Nothing right now.";

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            // The && chain runs left to right and stops at the first false, so the null check on
            // saysTo runs before IsCaptain and AsEnforcer are given it.
            return Tasks.Enabled && Employment.Employed && saysTo != null && CaptainCalls.IsCaptain(saysTo) && Recognise.AsEnforcer(saysTo);
        }
        catch (Exception ex)
        {
            // Any exception is logged with its message only and hides the button, so the
            // conversation can go on without it.
            Plugin.Log.LogWarning($"[dialog] anything for me: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns the same TaskTalk.Success value that the other task buttons use.
    /// </summary>
    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => TaskTalk.Success;

    /// <summary>
    /// Left empty, because the assignment is issued and the reply is built in Act.
    /// </summary>
    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    { }

    // ---- the words ---------------------------------------------------------

    /// <summary>Either it turns nothing into something, or the entire reply is
    /// to steer the player back to rest or to their open work. One at a time -
    /// asking for more while one is open is how a detective ends up with
    /// nothing finished at all.</summary>
    public static string Act(Citizen saysTo)
    {
        Voice v = CaptainVoice.Of(saysTo);
        // Rest is checked first, so a player who is due rest is sent home even when overdue or
        // open work exists.
        if (Rest.ShouldRest(SessionData.Instance.gameTime))
        {
            return CaptainVoice.Pick(v,
                new[] { "You? Go home." },
                new[] { "You? No. Home." },
                new[] { "You? The only thing I've got for you is a bed. Go home." },
                new[] { "More? You've done more than enough. Please, go home." },
                new[] { "You are due mandatory rest. No assignments until you've had it." },
                new[] { "You? Sure: go home, lie down, close your eyes. Report back in eight hours." });
        }
        // The overdue assignment is checked before the active limit, so it is the one named even
        // when other assignments are open.
        Tasks.Assignment overdue = Tasks.OverdueTask;
        if (overdue != null)
        {
            string spoken = Tasks.Spoken(overdue);
            return CaptainVoice.Pick(v,
                new[] { "More work? You're late with " + spoken + ". Finish that, then ask." },
                new[] { CaseMail.Cap(spoken) + " is overdue. No." },
                new[] { "Let's get " + spoken + " off your plate first. It's overdue." },
                new[] { "You still haven't finished " + spoken + "! It's overdue. Please, that first." },
                new[] { "You have an overdue assignment: " + spoken + ". No further assignments until it is complete." },
                new[] { "Bold of you to ask, with " + spoken + " overdue. Finish it and we'll talk." });
        }
        // Count() walks Extras each time it is called. When the number of open extras reaches
        // MaxActive, the player is refused, and the first open extra is the one named.
        if (Tasks.Extras.Count() >= Tasks.MaxActive)
        {
            string spoken = Tasks.Spoken(Tasks.Extras.First());
            return CaptainVoice.Pick(v,
                new[] { "You've already got " + spoken + ". Finish that first.",
                    "You're on " + spoken + ". One thing at a time." },
                new[] { "You have " + spoken + ". Finish it.",
                    CaseMail.Cap(spoken) + " first." },
                new[] { "You've got " + spoken + " already. Don't take on too much.",
                    "Finish " + spoken + " first. I don't want you burning out." },
                new[] { "You still have " + spoken + "! Please finish that first.",
                    "One at a time, please. " + CaseMail.Cap(spoken) + " is still open." },
                new[] { "You have an open assignment: " + spoken + ". Complete it first.",
                    "Policy is one at a time. " + CaseMail.Cap(spoken) + " is still open." },
                new[] { "Bored already? You've got " + spoken + ". It won't finish itself.",
                    "Ambitious. Finish " + spoken + " and we'll talk." });
        }

        // Reached only after rest, overdue and the active limit have all passed. A null result
        // means there is nothing to hand out, and the player gets a plain refusal.
        Tasks.Assignment next = Tasks.IssueOnRequest();
        if (next == null)
        {
            return CaptainVoice.Pick(v,
                new[] { "Nothing right now. Go solve a murder.",
                    "Nothing for you today. Everyone's cases are moving." },
                new[] { "No. Go solve a murder.",
                    "Nothing. Get back to work." },
                new[] { "Nothing right now. Thanks for asking, though.",
                    "Not today. Take a breath while you can." },
                new[] { "Nothing right now, which worries me. Something's coming.",
                    "Not at the moment. Ask me again tomorrow?" },
                new[] { "No assignments pending.",
                    "Nothing on the books for you. Carry on with your own cases." },
                new[] { "Nothing. Enjoy it. Or go solve a murder, the city's full of them.",
                    "Nothing. Even crime takes a day off." });
        }
        // The case or the colleague may not be found. The fallbacks "a case" and "The division"
        // keep the sentence readable either way.
        DivisionCases.Case divisionCase = DivisionCases.ById(next.CaseId);
        Human colleague = Arrests.HumanById(next.ColleagueId);
        string name = colleague == null ? "The division" : CaseMail.Surname(colleague);
        string caseRef = divisionCase == null ? "a case" : DivisionCases.RefOf(divisionCase);
        // A Summons gets the written-description wording. Every other type gets the door-knocking
        // wording, built from the building, floors and people.
        string how = next.Type == Tasks.Type.Summons
            ? "There's someone to find and serve a summons on. I've put a description in writing"
            : $"Knock on doors in {next.Building}, {Tasks.FloorsText(next)}: {Tasks.PeopleText(next)}";
        // The picked opener is followed by a space and how. The closing text then adds the full
        // stop that how lacks, plus the pointer to the cruncher and the board.
        return CaptainVoice.Pick(v,
            new[] { $"As it happens, yes. {name} could use help with {caseRef}.",
                $"Yes. {name} is stuck on {caseRef}." },
            new[] { $"Yes. {CaseMail.Cap(caseRef)}, with {name}.",
                name + ". " + CaseMail.Cap(caseRef) + ". Help." },
            new[] { $"Actually, yes, thank you. {name} could use a hand with {caseRef}.",
                $"You're a lifesaver. {name} is stuck on {caseRef}." },
            new[] { $"Yes, please! {name} is stuck on {caseRef}.",
                $"Oh, would you? {CaseMail.Cap(caseRef)} is going nowhere." },
            new[] { $"Yes. Support on {caseRef}, lead officer {name}.",
                $"There is. {CaseMail.Cap(caseRef)}, {name}'s case." },
            new[] { $"Careful what you wish for. {name} needs help with {caseRef}.",
                $"Look at you, volunteering. {name} is drowning in {caseRef}." }) + " " + how + ". Details are on your cruncher, and the case is on your board.";
    }

}
