using BepInEx.Logging;
using SOD.Common.Helpers.DialogObjects;
using SOD.Common.Lib;
using UnityEngine;
using DetectiveRoutine.Model;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// "What have we got?" A detective on the scene asking the officer guarding it what there is.
/// </summary>
public class BriefingLogic : IDialogLogic
{
    // Set when the option is shown or chosen; Answer() is not handed the citizen it is said to
    private Human _subject;

    // Read by OnDialogExecute for the debug log
    private string _last = "";
    /// <summary>
    /// Shared by every briefing; holds the facts from the last full briefing and is not cleared
    /// when a later briefing returns early.
    /// </summary>
    private static string _facts = "";

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            if (!Employment.Employed || saysTo == null || !saysTo.isEnforcer) return false;

            // Only an officer guarding a scene has something to tell
            var scene = CrimeScenes.GuardedBy(saysTo);
            if (scene == null) return false;

            // Remembered here because Answer() takes no arguments; the last guard for whom the
            // option was shown is the one Answer() looks up.
            _subject = saysTo;
            return true;
        }
        catch (System.Exception e)
        {
            // Any failure hides the option rather than letting an exception escape into the game's
            // dialog check.
            Plugin.Log.LogWarning($"[briefing] {e.Message}");
            return false;
        }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(
        DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
    {
        // Remember who the line is said to, so Answer() can work out which scene it belongs to
        if (saysTo != null) _subject = saysTo;

        return DialogController.ForceSuccess.success;
    }

    public void OnDialogExecute(
        DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode where,
        Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    {
        if (!Plugin.Cfg.DebugLogging.Value) return;
        Plugin.Log.LogInfo($"[briefing] {saysTo?.GetCitizenName() ?? "?"}: {_last} ({_facts})");
    }

    /// <summary>What the guard has seen, said the way they would say it on the spot.</summary>
    public string Answer()
    {
        try
        {
            // The scene is looked up again at answer time, so a guard who stopped guarding since
            // the option was shown gets the "nothing to tell" line.
            var scene = _subject == null ? null : CrimeScenes.GuardedBy(_subject);
            _last = scene == null ? "Nothing to tell you, detective." : Brief(scene);
            return _last;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[briefing] could not brief: {e}");
            // A failure still yields a spoken reply, so the conversation never shows an empty
            // response.
            return "Give me a minute, detective.";
        }
    }

    static string Brief(CrimeScenes.Scene scene)
    {
        float now = SessionData.Instance.gameTime;
        // With no arrival time recorded, elapsed stays 0, so only thresholds of 0 or less unlock
        // the time of death and the weapon.
        float elapsed = scene.Call.arrivalTime > 0f ? now - scene.Call.arrivalTime : 0f;

        var murder = scene.Murder;
        var victim = murder?.victim;
        // Without a victim there is nothing to brief; the early return also leaves _facts as it
        // was.
        if (victim == null) return "We're still working out what happened here. Keep out of the way for now.";

        var lines = new System.Collections.Generic.List<string>();

        var death = victim.death;
        lines.Add($"Victim is {victim.GetCitizenName()}.");

        if (death != null)
        {
            var found = death.GetDiscoverer();
            // A discovery time of 0 or less is treated as unknown and the clock part is left out.
            string when = death.discoveredAt > 0f ? $" at {Clock(death.discoveredAt)}" : "";
            if (found == null) lines.Add($"Called in{when}, caller didn't leave a name.");
            else if (found.isPlayer) lines.Add($"You found the body yourself{when}.");
            else lines.Add($"{found.GetCitizenName()} found the body{when}.");
        }

        // On probation a detective hears who the victim is and who found the body, nothing more.
        if (Discipline.OnProbation)
        {
            // The probation check comes after the victim and discoverer lines and before the
            // coroner and weapon lines, which decides what a detective on probation hears.
            lines.Add("That's all you get from me, detective. Word from upstairs.");
            return string.Join(" ", lines);
        }

        // Elapsed and the threshold share a unit; with a threshold of 2, a scene reached at 14.0
        // and asked at 15.5 still gives "still working on time of death".
        if (death != null && elapsed >= Plugin.Cfg.HoursToTimeOfDeath.Value)
        {
            var window = death.timeOfDeathRange;
            lines.Add($"Coroner puts time of death between {Clock(window.x)} and {Clock(window.y)}.");
        }
        else lines.Add("Coroner's still working on time of death.");

        // Before this threshold no weapon line is added at all, not even the "can't tell yet" one.
        if (elapsed >= Plugin.Cfg.HoursToWeapon.Value)
        {
            string weapon = WeaponName(murder);
            lines.Add(weapon == null
                ? "We can't tell yet what did it."
                : $"Looks like it was done with {weapon}.");
        }

        _facts = $"on scene {elapsed:F2}h, murder state {murder.state}, " +
                 $"weapon preset {murder.weaponPreset?.presetName ?? "none"}";
        return string.Join(" ", lines);
    }

    internal static string Clock(float gameTime) => SessionData.Instance.GameTimeToClock12String(gameTime, false);

    // The weapon's display name where the game has one, else the raw preset name.
    internal static string WeaponName(MurderController.Murder murder)
    {
        var preset = murder.weaponPreset;
        if (preset == null) return null;

        string friendly = null;
        // A failed lookup is swallowed on purpose; the raw preset name below takes its place.
        try { friendly = DdsStrings.Get("evidence.names", preset.presetName); }
        catch { }

        if (string.IsNullOrWhiteSpace(friendly)) friendly = preset.presetName;
        // A preset name "Knife" comes out as "a knife"; the article is always "a", whatever the
        // first letter.
        return $"a {friendly.ToLowerInvariant()}";
    }
}
