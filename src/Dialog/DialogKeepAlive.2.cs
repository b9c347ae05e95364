using System.Collections.Generic;
using HarmonyLib;
using SOD.Common.Helpers.DialogObjects;
using SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Keeps the registered mod dialog presets from being unloaded, and drops lines whose preset
/// is already gone before the dialog controller starts.
/// </summary>
public static class DialogKeepAlive
{
    /// <summary>
    /// Flags every live mod dialog preset HideFlags.DontUnloadUnusedAsset.
    /// </summary>
    public static void Protect()
    {
        try
        {
            int protect = 0;
            foreach (var entry in Dialogs.KnownModDialogs)
            {
                var preset = entry?.Preset;
                if (preset == null) continue;
                // Presets already flagged are skipped so the count covers only newly protected
                // ones.
                if ((preset.hideFlags & HideFlags.DontUnloadUnusedAsset) != 0) continue;   // already safe

                // OR keeps whatever hide flags the preset already has.
                preset.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                protect++;
            }

            // Protect() runs on the main menu, at each DialogController start and after
            // registration, so the log line appears only when it actually changed something.
            if (protect > 0 && Plugin.Cfg.DebugLogging.Value)
                Plugin.Log.LogInfo($"[dialog] protected {protect} mod dialog presets from asset unloading");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[dialog] could not protect dialog presets: {e.Message}");
        }
    }

    [HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.Start))]
    public static class OnMainMenu
    {
        [HarmonyPostfix]
        public static void Postfix() => Protect();
    }

    [HarmonyPatch(typeof(DialogController), nameof(DialogController.Start))]
    public static class BeforeStart
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        public static void Prefix()
        {
            try
            {
                // Lines whose preset has been destroyed are dropped so the rest still work.
                var dead = Dialogs.KnownModDialogs as List<DialogObject>;
                // If the known-dialog collection is not a List<DialogObject>, nothing is dropped
                // and even Protect() is skipped.
                if (dead == null) return;   // not a list we can edit

                // The == here is Unity's, so a destroyed preset counts as null and its line is
                // removed.
                int gone = dead.RemoveAll(d => d == null || d.Preset == null);

                if (gone > 0)
                    Plugin.Log.LogWarning($"[dialog] {gone} mod dialog line(s) were destroyed before the " +
                                          "game loaded; dropped them so the rest still work");

                // Runs after the removal, so only surviving presets are flagged.
                Protect();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[dialog] dialog preset check failed: {e.Message}");
            }
        }
    }
}
