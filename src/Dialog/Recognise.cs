using BepInEx.Logging;
using DetectiveRoutine.Model;
using System;
using System.Linq;
using SOD.Common;
using SOD.Common.Helpers.DialogObjects;
using UnityEngine;
using static EvidenceWitness;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Whether someone can be told apart as an enforcer: on a phone call, on duty, in a work outfit,
/// by evidence tied to their face, or - for the captain - once his name is known.
/// </summary>
internal static class Recognise
{
    public static bool AsEnforcer(Human h)
    {
        if (h == null) return false;
        try
        {
            // Any remote interaction counts, so verbs offered on a call never depend on the outfit
            // or the evidence below.
            if (InteractionController.Instance?.isRemote == true) return true; // on a call
            if (h.isOnDuty) return true;
            var outfit = h.outfitController?.currentOutfit;
            if (outfit == ClothesPreset.OutfitCategory.DetectiveOutfit
                || outfit == ClothesPreset.OutfitCategory.PatrolOutfit) return true;
            // The evidence tied to their face: badge, keycard, or the captain's name.
            var keys = h.evidenceEntry?.GetTiedKeys(Evidence.DataKey.photo);
            if (keys != null && (keys.Contains(Evidence.DataKey.badge) || keys.Contains(Evidence.DataKey.keycard)))
                return true;
            // A known name is enough only for the captain; other enforcers need a badge or keycard
            // tied to their face.
            if (CaptainCalls.IsCaptain(h) && keys != null && keys.Contains(Evidence.DataKey.name))
                return true;
        }
        catch (Exception e)
        {
            // After a failure the check falls through to false, so the verb is not offered.
            Plugin.Log.LogWarning($"[dialog] could not tell whether {h.GetCitizenName()} looks like an enforcer: {e.Message}");
        }
        return false;
    }
}

/// <summary>
/// Getting into a crime scene: the enforcer guarding it gives the player a guest pass to the
/// scene's address.
/// </summary>
internal static class SceneAccess
{
    /// <summary>
    /// Grants a guest pass to the scene this citizen guards and marks the scene as attended.
    /// Returns false when they guard no scene or the scene has no address to let the player into.
    /// </summary>
    public static bool Enter(Citizen saysTo)
    {
        var scene = CrimeScenes.GuardedBy(saysTo);
        if (scene == null) return false;
        var address = AddressOf(scene);
        // No pass is granted, and the scene is marked as attended only when it has a key.
        if (address == null)
        {
            // No address to let the player into: the scene is only marked as attended when it has a key.
            var sceneKey = CallOuts.SceneKey(scene.Location);
            if (sceneKey != null) CallOuts.Attend(sceneKey.Value, "reported to the guard");
            return false;
        }
        // On probation the pass lasts a quarter as long.
        var g = GameplayController.Instance;
        // With SceneAccessHours at 4, a detective on probation gets a 1-hour pass.
        var hours = Plugin.Cfg.SceneAccessHours.Value * (Discipline.OnProbation ? 0.25f : 1f);
        g.AddGuestPass(address, hours);
        // The scene is marked as attended under the address id, the same key the pass was granted
        // for.
        CallOuts.Attend(address.id, "asked the enforcer on the door");
        if (Plugin.Cfg.DebugLogging.Value)
        {
            var until = g.guestPasses.TryGetValue(address, out var v) ? v.ToString() : "none";
            Plugin.Log.LogInfo($"[access] {saysTo.GetCitizenName()} let you into {address.name} " +
                $"for {hours:0.#}h (now {SessionData.Instance.gameTime:F2}, pass {until})");
        }
        return true;
    }

    /// <summary>The scene's address, or null when the scene is outside or in a lobby.</summary>
    internal static NewAddress AddressOf(CrimeScenes.Scene scene)
    {
        var loc = scene.Location;
        // An outside or lobby location yields null, so no guest pass can be given there.
        if (loc == null || loc.isOutside || loc.isLobby) return null;
        return loc.thisAsAddress;
    }
}
