// 2026-07-23 21:30 +2 - Dialog logic for the housemate that answers when you're at their door
using DetectiveRoutine.Model;
using SOD.Common;
using SOD.Common.Helpers;
using SOD.Common.Helpers.DialogObjects;
using SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Asked at a door: the housemate who answered goes
/// to fetch the person asked for, or says why they can't. The line names
/// that person, or asks for anyone else home when a task needs it.
/// </summary>
public partial class HousemateLogic : IDialogLogic
{
    /// <summary>
    /// Returned by Act when anything in it throws, so the player always hears some answer.
    /// </summary>
    public const string Fallback = "Hold on.";
    private static readonly System.Random Dice = new();

    /// <summary>
    /// Shown only with the option enabled, at a non-player's own door, and when Pick finds someone
    /// to ask for. Any throw hides the line rather than breaking the menu.
    /// </summary>
    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            if (!Plugin.Cfg.FetchFromWorkspace.Value ||
                saysTo == null || saysTo.isPlayer || !AtTheirDoor(saysTo)) return false;
            var (person, task) = Pick(saysTo);
            if (person == null) return false;
            // Rewrites the line's text as a side effect of deciding to show it, so the menu names
            // the right person.
            Retitle(preset, person, task);
            return true;
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"[dialog] housemate: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Forced to succeed so that asking always leads on to Act.
    /// </summary>
    public DialogController.ForceSuccess ShouldDialogSucceedOverride(
        DialogController instance, EvidenceWitness.DialogOption dialog,
        Citizen saysTo, NewNode where, Actor saidBy)
        => DialogController.ForceSuccess.success;   // saying it fetches them, whatever their mood

    public void OnDialogExecute(
        DialogController instance, Citizen saysTo, Interactable saysToInteractable,
        NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    {
        // Nothing to do after: the fetched person does the talking.
    }

    /// <summary>
    /// Compares the native pointers, so two wrappers of the same location still count as home.
    /// </summary>
    private static bool Home(Human h)
        => h.home != null && h.currentGameLocation != null &&
           h.currentGameLocation.Pointer == h.home.Pointer;

    // The line names who is asked for; the DDS text is only rewritten when it changes.
    private void Retitle(DialogPreset preset, Human who, bool task)
    {
        string text = task ? "Is anyone else home? I'd like a word with them too."
                           : "Is " + FetchLogic.Named(who) + " home? I need a word with them.";
        // Skips the rewrite when the text is unchanged or the preset has no message id.
        if (text == _shownText || string.IsNullOrEmpty(preset?.msgID)) return;
        var dict = Toolbox.Instance?.allDDSMessages;
        if (dict == null || !dict.TryGetValue(preset.msgID, out var msg) ||
            msg?.blocks == null || msg.blocks.Count == 0) return;
        // Only the first block of the message is replaced.
        DdsStrings.AddOrUpdate("dds.blocks", msg.blocks[0].blockID, text);
        // Recorded only after a successful write, so a failed lookup is retried the next time the
        // menu is built.
        _shownText = text;
    }
    private string _shownText;

    /// <summary>
    /// Picks uniformly. Needs at least one line, or the index throws.
    /// </summary>
    private static string One(params string[] lines)
        => lines[Dice.Next(lines.Length)];

    /// <summary>
    /// Returns the spoken answer and, when possible, sends the person to the door. Checks run in
    /// order: nobody or no home, then not home, then asleep, then no door. Each of these only
    /// speaks and moves no one.
    /// </summary>
    public static string Act(Citizen saysTo)
    {
        try
        {
            var (person, task) = Pick(saysTo);
            var home = saysTo.home;
            if (person == null || home == null) return "It's just me here.";
            // The name first: person.name is cached at spawn and has come out as
            // a bare number ("50379")
            var name = person.GetCitizenName();
            if (!Home(person) || person.ai == null)
            {
                Plugin.Log.LogInfo($"[dialog] housemate: {name} isn't home (at {person.currentGameLocation?.name ?? "?"})");
                return One("They're out. Try again later.", "Not home right now, sorry.");
            }
            if (person.isAsleep)
            {
                // Walking to an asleep person used to make the whole press
                // silent: the unhandled throw killed the door's advance too, so
                // the player kept getting this same question forever.
                Plugin.Log.LogInfo($"[dialog] housemate: {name} is asleep");
                return One("They're asleep. I'm not waking them, come back later.", "They're in bed. Try tomorrow.");
            }
            var player = Player.Instance;
            var loc = home ?? player?.currentGameLocation;
            // The door is chosen from the player's position.
            var door = FetchLogic.DoorFor(home, player.transform.position);
            if (door == null || loc == null)
            {
                Plugin.Log.LogInfo($"[dialog] housemate: no door found at {home.name}");
                // Nobody moves here, but the answer still promises to fetch them.
                return "Hold on, I'll get them.";   // can't open it, but say the right thing anyway
            }
            person.ai.AnswerDoor(door, loc, player);
            // The door is the expected outcome of the OFFICER's goal, not a
            // fallback: but a goal that never registers the wait (InteractWith's
            // GoToStep) spun at the door forever, and even a callback that never
            // fires would strand it. Completing the goal early stops both; the
            // GoTo already in flight still takes them to the person.
            try { saysTo.ai?.currentGoal?.Complete(); }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[dialog] housemate: {saysTo.GetCitizenName()} stays at the door: {ex.Message}"); }
            Plugin.Log.LogInfo($"[dialog] housemate: {saysTo.GetCitizenName()} sends {name} to the door at {home.name} " +
                $"(current goal {person.ai.currentGoal?.preset?.name ?? "none"})");
            return One("Hold on, I'll get them.", "One sec. They'll be right out.", "Sure, wait here.");
        }
        catch (System.Exception ex) { Plugin.Log.LogError($"[dialog] housemate: {ex}"); return Fallback; }
    }
}
