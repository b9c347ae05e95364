using System.Collections.Generic;
using HarmonyLib;
using SOD.Common.Helpers.DialogObjects;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Reports a dialog preset that the game is about to test after it has been destroyed.
/// Runs first on DialogController.TestSpecialCaseAvailability and logs each destroyed preset
/// once, saying whether it is one of ours.
/// </summary>
[HarmonyPatch(typeof(DialogController), nameof(DialogController.TestSpecialCaseAvailability))]
public static class DeadPresetProbe
{
    /// <summary>
    /// Pointers of our own presets, so a report can say whose preset it is.
    /// </summary>
    public static readonly HashSet<System.IntPtr> Ours = new();

    static readonly HashSet<System.IntPtr> Reported = new();

    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    public static void Prefix(DialogPreset preset)
    {
        try
        {
            // This `is null` tests the managed reference only; the overloaded == below tests
            // whether the native object still exists.
            if (preset is null) return;

            // The wrapper is still there; its own == operator tells whether the native object is gone.
            if (!(preset == null)) return;

            var pointer = preset.Pointer;
            // A pointer is reported only once, so a preset tested again and again does not flood
            // the log.
            if (!Reported.Add(pointer)) return;

            Plugin.Log.LogWarning($"[dialog] a destroyed dialog preset is still offered " +
                                  $"({(Ours.Contains(pointer) ? "one of ours" : "not ours")}, " +
                                  $"{pointer})");
        }
        catch { }
    }
}
