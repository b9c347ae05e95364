/*
 * Decides whether an enforcer may be asked about his division, and builds the spoken reply.
 * IsDialogShown is the only gate, the success override always succeeds and execution does nothing,
 * so the reply comes from Act alone. Act compares the listener's employer with the player's
 * division and picks a captain line, a tease or a floor description.
 */
using System;
using DetectiveRoutine.Model;
using SOD.Common.Helpers.DialogObjects;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// "What division are you?" and the answer to it.
///
/// An enforcer of another division names his division and the floor it sits on;
/// one of the player's own division teases the player, or, if he is the captain,
/// answers as the captain.
/// </summary>
public class DivisionLogic : IDialogLogic
{
    /// <summary>
    /// Returned when the listener has no employer, or when building the answer throws.
    /// </summary>
    public const string Fallback = "Does it matter? We all work for the same city.";

    /// <summary>
    /// One shared generator picks among the teasing and captain lines, so asking again can give a
    /// different reply.
    /// </summary>
    static readonly System.Random Dice = new();

    // Replies from a colleague of the player's own division.
    static readonly string[] Teasing =
    {
        "Same as you, genius. We share a coffee machine.",
        "Seriously? I sit three desks from you.",
        "Yours. Some detective, can't even recognise your own colleagues.",
        "Ours, detective. Maybe look up from your case board once in a while.",
        "The one that signs your paycheck. Ring any bells?",
    };

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            // The name check applies only while the player is employed, and Recognise.AsEnforcer
            // runs last, so it is reached only when every earlier condition holds.
            return saysTo != null && saysTo.isEnforcer && saysTo.job?.employer != null
                && (!Employment.Employed || IntroduceLogic.KnowsName(saysTo))
                && Recognise.AsEnforcer(saysTo);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[dialog] division: {e.Message}");
            return false;
        }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance,
                                                                     EvidenceWitness.DialogOption dialog,
                                                                     Citizen saysTo,
                                                                     NewNode where,
                                                                     Actor saidBy)
        => DialogController.ForceSuccess.success;

    public void OnDialogExecute(DialogController instance, Citizen saysTo,
                                Interactable saysToInteractable, NewNode where, Actor saidBy,
                                bool success, NewRoom roomRef, SideJob jobRef)
    {
    }

    public static string Act(Citizen saysTo)
    {
        try
        {
            Company employer = saysTo?.job?.employer;
            if (employer == null)
            {
                return Fallback;
            }
            // A blank or whitespace-only employer name becomes a generic label, so every reply
            // format still has a name to show.
            string name = string.IsNullOrWhiteSpace(employer.name) ? "Enforcer Division" : employer.name;
            Company mine = Employment.Division;
            // Compared by pointer: two wrappers of the same company are different objects.
            if (Employment.Employed && mine != null && mine.Pointer == employer.Pointer)
            {
                // Only a colleague of the player's own division is checked for captaincy; the
                // captain lines fill the division name into {0}.
                if (CaptainCalls.IsCaptain(saysTo))
                {
                    return string.Format(CaptainLines[Dice.Next(CaptainLines.Length)], name);
                }
                return Teasing[Dice.Next(Teasing.Length)];
            }
            // A missing address or floor reduces the reply to the name alone, for example
            // "Enforcer Division." instead of "Enforcer Division, 2nd floor at City Hall."
            NewGameLocation address = employer.address;
            int? floor = address?.floor?.floor;
            return floor.HasValue
                ? $"{name}, {Ordinal(floor.Value)} floor at City Hall."
                : $"{name}.";
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[dialog] division answer: {e.Message}");
            return Fallback;
        }
    }

    /// <summary>
    /// Floor 0 reads as "ground", 1 to 3 get their own suffixes, and other numbers add "th", so 5
    /// gives "5th".
    /// </summary>
    static string Ordinal(int floor) => floor switch
    {
        0 => "ground",
        1 => "1st",
        2 => "2nd",
        3 => "3rd",
        _ => $"{floor}th",
    };

    // {0} is the division's name.
    static readonly string[] CaptainLines =
    {
        "I'm your captain, wise guy. Which one do you think?",
        "{0}, the one I run and you work for. I'm your captain, detective.",
        "Mine. Which makes it yours. Any more questions, or can I get back to work?",
    };
}
