using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace DetectiveRoutine.Dialog
{
    /// <summary>
    /// Why does a destroyed preset still reach the dialog pool? Log the frame that asks about
    /// one, once per preset (a game asks this all the time, so logging every call would flood).
    /// </summary>
    [HarmonyPatch(typeof(DialogController), nameof(DialogController.TestSpecialCaseAvailability))]
    public static class DeadPresetProbe
    {
        /// <summary>Every preset this mod registered: a custom one we do NOT find here is foreign.</summary>
        public static readonly HashSet<IntPtr> Ours = new();
        /// <summary>
        /// Keyed by native pointer, so each destroyed preset is reported at most once for the whole
        /// session.
        /// </summary>
        private static readonly HashSet<IntPtr> Reported = new();

        [HarmonyPriority(Priority.First), HarmonyPrefix]
        public static void Prefix(DialogPreset preset)
        {
            try
            {
                // The first test is a plain reference check. The second uses Unity's equality,
                // which also treats a destroyed object as null. Only a live managed wrapper around
                // a destroyed native preset gets past both.
                if ((object)preset == null) return;
                if (preset != null) return;
                var p = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)preset).Pointer;
                // HashSet.Add returns false for a pointer already seen, which ends the repeat
                // here.
                if (!Reported.Add(p)) return;

                Plugin.Log.LogWarning($"[dialog] a destroyed dialog preset is still offered " +
                    $"({(Ours.Contains(p) ? "one of ours" : "not ours")}, {p})");
            }
            catch { }
        }
    }
}
