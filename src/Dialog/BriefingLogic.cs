/*
 * Offers a guard at a crime scene an extra line, briefs the player on that scene and then lets
 * them in. IsDialogShown and ShouldDialogSucceedOverride record the guard in _subject, and Answer,
 * which takes no arguments, reads it back to find the scene. Answer writes its reply to _last and
 * Brief writes a debug summary to _facts, and OnDialogExecute logs both. The guard must therefore
 * be recorded before Answer runs, or the reply falls back to the "nothing to tell" line.
 */
using SOD.Common.Helpers.DialogObjects;
using System;
using System.Collections.Generic;
using SOD.Common.Lib;
using UnityEngine;
using DetectiveRoutine.Model;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// The enforcer guarding a crime scene gets a new line: "What have we got?"
/// He answers at a detective's level of detail: the victim, who found the body,
/// and once enough hours have passed on scene the time of death and the weapon.
/// Asking him also lets you in (SceneAccess.Enter).
/// </summary>
public class BriefingLogic : IDialogLogic
{
    /// <summary>
    /// The option appears only while the player is employed and the citizen is an enforcer whom
    /// CrimeScenes reports as guarding a scene.
    /// </summary>
    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            if (!Employment.Employed || saysTo == null || !saysTo.isEnforcer) return false;
            if (CrimeScenes.GuardedBy(saysTo) == null) return false;
            // Answer has no parameters, so the guard is kept here for it to use.
            _subject = saysTo;
            Retitle(preset);
            return true;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[briefing] {e.Message}"); return false; }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance,
        EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
    {
        // Replaces the remembered guard with the citizen actually being addressed; a null saysTo
        // keeps the earlier one.
        if (saysTo != null) _subject = saysTo;
        return DialogController.ForceSuccess.success;
    }

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
        NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    {
        // A failed entry is caught and logged, so the debug line below still runs.
        try { if (saysTo != null) SceneAccess.Enter(saysTo); }
        catch (Exception e) { Plugin.Log.LogError($"[access] could not let you in: {e}"); }
        if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[briefing] {saysTo?.GetCitizenName() ?? "?"}: {_last} ({_facts})");
    }

    public string Answer()
    {
        try
        {
            // Looks the scene up again, because the guard may no longer be guarding one by the
            // time the answer is built.
            var scene = _subject == null ? null : CrimeScenes.GuardedBy(_subject);
            if (scene == null) return _last = "Nothing to tell you, detective.";
            // The invitation to go inside is added only when SceneAccess can name an address for
            // the scene.
            string invitation = SceneAccess.AddressOf(scene) != null
                ? " Go ahead inside. Don't touch anything you don't have to." : "";
            return _last = Greeting(_subject) + invitation + " " + Brief(scene);
        }
        catch (Exception e) { Plugin.Log.LogError($"[briefing] could not brief: {e}"); return "Give me a minute, detective."; }
    }

    // A colleague or the captain greets you by name; anyone else just says detective.
    static readonly string[] Colleague =
        { "About time, {0}.", "There you are.", "Took your time, {0}.", "Good, you made it." };
    static readonly string[] Other =
        { "Detective.", "Good, you're here, detective.", "About time, detective." };

    string _last = "";
    Human _subject;
    string _shownText;
    static string _facts = "";

    static string Greeting(Human guard)
    {
        string surname = Player.Instance?.GetSurName();
        // A null or empty surname falls back to a lowercase "detective".
        string who = surname != null && surname.Length > 0 ? "Detective " + surname.Trim() : "detective";
        string[] pool = CaptainCalls.IsColleague(guard) || CaptainCalls.IsCaptain(guard) ? Colleague : Other;
        // Picks the line from the guard's humanID, so the same guard always greets the same way.
        // For example, humanID 7 against the four Colleague lines gives 7 % 4 = 3, which is "Good,
        // you made it.". Lines without {0} ignore the name.
        return string.Format(pool[Math.Abs(guard.humanID) % pool.Length], who);
    }

    void Retitle(DialogPreset preset)
    {
        string surname = Player.Instance?.GetSurName();
        var title = surname != null && surname.Length > 0
            ? "Detective " + surname.Trim() + ". What have we got?" : "Detective here. What have we got?";
        // Rewrites the first block of the preset's DDS message only when the title has changed
        // since the last write. It does nothing when the message is missing or has no blocks.
        if (title == _shownText || string.IsNullOrEmpty(preset?.msgID)) return;
        var all = Toolbox.Instance?.allDDSMessages;
        if (all == null || !all.TryGetValue(preset.msgID, out var msg) || msg?.blocks == null || msg.blocks.Count == 0) return;
        DdsStrings.AddOrUpdate("dds.blocks", msg.blocks[0].blockID, title);
        _shownText = title;
    }

    static string Brief(CrimeScenes.Scene scene)
    {
        float now = SessionData.Instance.gameTime;
        // Hours on scene are counted from the call's arrival time, and an arrival time of zero or
        // less counts as zero hours. For example, arrival at 10.0 and now at 12.5 gives 2.5 hours.
        // With HoursToTimeOfDeath at 2 and HoursToWeapon at 3, the brief then includes the time of
        // death but leaves out the weapon line.
        float hoursOn = scene.Call.arrivalTime > 0f ? now - scene.Call.arrivalTime : 0f;
        MurderController.Murder m = scene.Murder;
        Human victim = m?.victim;
        // Returns early without touching _facts.
        if (victim == null) return "We're still working out what happened here. Keep out of the way for now.";
        var lines = new List<string>();

        Human.Death death = victim.death;
        lines.Add($"Victim is {victim.GetCitizenName()}.");
        if (death != null)
        {
            Human found = death.GetDiscoverer();
            // A discovery time of zero or less leaves out the " at ..." clause.
            string when = death.discoveredAt > 0f ? " at " + Clock(death.discoveredAt) : "";
            if (found == null) lines.Add("Called in" + when + ", caller didn't leave a name.");
            else if (found.isPlayer) lines.Add("You found the body yourself" + when + ".");
            else lines.Add($"{found.GetCitizenName()} found the body" + when + ".");
        }

        // On probation the brief stops after the victim and discoverer lines, so no coroner or
        // weapon details are given.
        if (Discipline.OnProbation)
        {
            lines.Add("That's all you get from me, detective. Word from upstairs.");
            return string.Join(" ", lines);
        }

        // The time-of-death window needs both a death record and enough hours on scene. The lower
        // bound of the range is printed as the start and the upper bound as the end.
        if (death != null && hoursOn >= Plugin.Cfg.HoursToTimeOfDeath.Value)
        {
            var t = death.timeOfDeathRange;
            lines.Add($"Coroner puts time of death between {Clock(t.x)} and {Clock(t.y)}.");
        }
        else
            lines.Add("Coroner's still working on time of death.");

        // Before the weapon threshold, nothing at all is said about the weapon.
        if (hoursOn >= Plugin.Cfg.HoursToWeapon.Value)
        {
            string weapon = WeaponName(m);
            lines.Add(weapon == null
                ? "We can't tell yet what did it."
                : "Looks like it was done with " + weapon + ".");
        }

        // Only a brief that gets this far updates this summary, which OnDialogExecute logs.
        _facts = $"on scene {hoursOn:F2}h, murder state {m.state}, "
               + $"weapon preset {m.weaponPreset?.presetName ?? "none"}";
        return string.Join(" ", lines);
    }

    internal static string Clock(float gameTime) =>
        SessionData.Instance.GameTimeToClock12String(gameTime, false);

    /// <summary>"a knife": the weapon preset's display name, or its preset name when there is none.</summary>
    internal static string WeaponName(MurderController.Murder murder)
    {
        InteractablePreset preset = murder.weaponPreset;
        if (preset == null) return null;
        string word = null;
        // A failed lookup is swallowed, so the preset name below is used instead.
        try { word = DdsStrings.Get("evidence.names", preset.presetName); }
        catch {}
        if (string.IsNullOrWhiteSpace(word)) word = preset.presetName;
        return "a " + word.ToLowerInvariant();
    }
}
