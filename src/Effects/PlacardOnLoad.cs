using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DetectiveRoutine.Effects;

/// <summary>
/// Holds back the compile of the player's own name placard while the player has no job preset,
/// so the placard is not built from a jobless background. Recompile builds the held-back
/// placards later.
/// </summary>
[HarmonyPatch(typeof(EvidenceNamePlacard), nameof(EvidenceNamePlacard.Compile))]
public static class PlacardOnLoad
{
    static readonly List<EvidenceNamePlacard> Pending = new List<EvidenceNamePlacard>();

    [HarmonyPrefix]
    public static bool Prefix(EvidenceNamePlacard __instance)
    {
        try
        {
            var human = __instance.belongsTo;
            // Only the player's own placard is held back, and only while the player has no job
            // preset; every other placard compiles as usual.
            if (human == null || !human.isPlayer || human.job?.preset != null) return true;
            Pending.Add(__instance);
            // Returning false skips the factory Compile for now; Recompile runs it later.
            return false;
        }
        catch (Exception e) { Plugin.Log.LogError($"[job] name placard check failed: {e.Message}"); return true; }
    }

    /// <summary>
    /// Compiles every placard that was held back.
    /// </summary>
    public static void Recompile()
    {
        if (Pending.Count == 0) return;
        // The list is copied and cleared before compiling, since a placard compiled while the
        // player still has no job preset is held back and added again.
        var all = Pending.ToArray();
        Pending.Clear();
        foreach (var placard in all)
            try { placard.Compile(); }
            catch (Exception e) { Plugin.Log.LogError($"[job] could not finish your name placard: {e.Message}"); }
        if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[job] name placard restored after loading ({all.Length})");
    }

}
