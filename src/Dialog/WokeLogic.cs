using System;
using DetectiveRoutine.Cruncher;
using DetectiveRoutine.Model;
using DialogObjects = SOD.Common.Helpers.DialogObjects.DialogObjects;
using IDialogLogic = SOD.Common.Helpers.DialogObjects.IDialogLogic;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Just woken at the cruncher: "...Huh? I'm up. I'm up." and "Don't tell the captain.",
/// each its own button, shown only to the one who woke you, and only for a short while
/// after. Either answer closes the matter.
/// </summary>
public class WokeLogic : IDialogLogic
{
    public const string Fallback = "You fell asleep.";

    /// <summary>Game hours after waking during which the two lines are offered.</summary>
    private const float ShowHours = 0.25f;

    /// <summary>True when the button reads "Don't tell the captain.".</summary>
    private readonly bool _secret;

    /// <summary>
    /// There is one instance per button. secret is fixed at construction.
    /// </summary>
    public WokeLogic(bool secret)
    {
        _secret = secret;
    }

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            if (saysTo == null || saysTo.isPlayer || saysTo.humanID != Doze.WokenBy || SessionData.Instance == null)
                return false;
            if (SessionData.Instance.gameTime - Doze.WokenAt > ShowHours) return false;
            // Asking the captain not to tell the captain makes no sense, so he only gets the
            // first line.
            return !_secret || !CaptainCalls.IsCaptain(saysTo);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[doze] woke line: {ex.Message}");
            return false;
        }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => TaskTalk.Success;

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    { }

    // ---- the words ---------------------------------------------------------

    /// <summary>"...Huh? I'm up." - they say again what they woke you with.</summary>
    public static string ActHuh(Citizen saysTo)
    {
        string line = Doze.WokenLine;
        Doze.Forget();
        Plugin.Log.LogInfo($"[doze] you told {saysTo.GetCitizenName()} you're up");
        return string.IsNullOrWhiteSpace(line) ? Fallback : line;
    }

    /// <summary>"Don't tell the captain." - asked, they are less likely to.</summary>
    public static string ActSecret(Citizen saysTo)
    {
        Doze.AskedSecret = true;
        Doze.Forget();
        Plugin.Log.LogInfo($"[doze] you asked {saysTo.GetCitizenName()} not to tell the captain");
        // Gruff is checked before nervous, and nervous before chatty. Anyone else gets the plain
        // pair.
        if (TaskTalk.Gruff(saysTo))
            return TaskTalk.One("No promises.", "Then don't sleep on shift.");
        if (TaskTalk.Nervous(saysTo))
            return TaskTalk.One("I... okay. I won't. Probably.", "I won't say anything. Unless he asks.");
        if (TaskTalk.Chatty(saysTo))
            return TaskTalk.One("My lips are sealed! Mostly.", "Your secret's safe with me. For a coffee.");
        return TaskTalk.One("I won't.", "It stays between us.");
    }
}
