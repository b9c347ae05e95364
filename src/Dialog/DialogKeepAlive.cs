using System;
using HarmonyLib;
using SOD.Common.Helpers.DialogObjects;
using SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Dialog
{
    /// <summary>
    /// Keeps registered mod dialog presets from being unloaded, and drops any that were destroyed
    /// before the game's dialog controller starts.
    /// </summary>
    public static class DialogKeepAlive
    {
        /// <summary>
        /// Mark every registered mod dialog preset so the game's unloading of unused
        /// assets leaves it alone.
        /// </summary>
        public static void Protect()
        {
            try
            {
                int n = 0;
                foreach (DialogObject d in Dialogs.KnownModDialogs)
                {
                    DialogPreset p = d?.Preset;
                    // A missing or destroyed preset has nothing to flag, so it is skipped.
                    if (p == null) continue;
                    // Only presets still without the flag are counted. Repeat calls then leave n
                    // at zero and log nothing.
                    if ((p.hideFlags & HideFlags.DontUnloadUnusedAsset) == 0)
                    {
                        p.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                        n++;
                    }
                }
                if (n > 0 && Plugin.Cfg.DebugLogging.Value)
                    Plugin.Log.LogInfo($"[dialog] protected {n} mod dialog presets from asset unloading");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[dialog] could not protect dialog presets: {e.Message}");
            }
        }

        /// <summary>The main menu has loaded, so its asset load is already over.</summary>
        [HarmonyPatch(typeof(MainMenuController), "Start")]
        public static class OnMainMenu
        {
            /// <summary>
            /// This runs after the main menu's Start, once its asset load is finished.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix() => Protect();
        }

        /// <summary>
        /// Runs before DialogController.Start: take out any registered dialog whose preset
        /// was already destroyed, then shield what is left.
        /// </summary>
        [HarmonyPatch(typeof(DialogController), "Start")]
        public static class BeforeStart
        {
            /// <summary>
            /// Priority.First lets the pruning happen ahead of other prefixes on the same Start.
            /// </summary>
            [HarmonyPriority(Priority.First), HarmonyPrefix]
            public static void Prefix()
            {
                try
                {
                    // Only a List can be pruned in place. Any other collection type returns early,
                    // and Protect is skipped on this path too.
                    var list = Dialogs.KnownModDialogs as System.Collections.Generic.List<DialogObject>;
                    if (list == null) return;

                    // Unity equality makes d.Preset == null true for destroyed presets as well, so
                    // those entries are removed. Otherwise they would stay in the list with no
                    // live preset.
                    int removed = list.RemoveAll(d => d == null || d.Preset == null);
                    if (removed > 0)
                        Plugin.Log.LogWarning($"[dialog] {removed} mod dialog line(s) were destroyed before the " +
                            "game loaded; dropped them so the rest still work");

                    // Shielding happens after pruning, so it only walks the survivors.
                    Protect();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[dialog] dialog preset check failed: {e.Message}");
                }
            }
        }
    }
}
