using HarmonyLib;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DetectiveRoutine.Effects;

/// <summary>Make printed documents carryable. Presets whose name holds "Printed" lose their talk-only Inspectable actions
/// and get one shared copy of the Screwdriver's InspectableInventory actions, with Take renamed to Put away. Where the
/// printout already has a Take sound, the Put away action plays it too.</summary>
[HarmonyPatch(typeof(Player), "Start")]
public static class CarryablePrintouts
{
    const string PutAway = "Put away";

    static InteractableActionsPreset? _ours;

    /// <summary>One kept copy of the borrowed carry actions, with Take renamed to Put away. Cloned off the template instead of
    /// mutated, so the Screwdriver keeps its own actions.</summary>
    static InteractableActionsPreset Ours(InteractableActionsPreset carry)
    {
        if (_ours != null) return _ours;
        // Cloning keeps the Screwdriver's own preset untouched. Later calls return this cached
        // copy, so every printout shares one actions preset and the rename runs once.
        var ours = Object.Instantiate(carry);
        ours.name = "CarryablePrintout";
        // Keeps the clone from being dropped when unused assets are unloaded, since it is held
        // only by this static field and the printout presets.
        ours.hideFlags = HideFlags.DontUnloadUnusedAsset;
        if (ours.actions != null)
        {
            var e = ours.actions.GetEnumerator();
            while (e.MoveNext())
            {
                var a = e.Current;
                if (a != null && a.interactionName == "Take") a.interactionName = PutAway;
            }
        }
        // The renamed action needs a display string. It is registered under both the exact and the
        // lower-case key so the lookup finds it in either case.
        SOD.Common.Lib.DdsStrings.AddOrUpdate("ui.interaction", PutAway, PutAway);
        SOD.Common.Lib.DdsStrings.AddOrUpdate("ui.interaction", PutAway.ToLowerInvariant(), PutAway);
        return _ours = ours;
    }

    /// <summary>Give a Put away action without a sound the Take sound found among the preset's other actions.</summary>
    static void BorrowSound(InteractablePreset preset, InteractableActionsPreset ours)
    {
        if (ours.actions == null) return;
        AudioEvent? sound = null;
        var e = preset.actionsPreset.GetEnumerator();
        while (e.MoveNext())
        {
            var b = e.Current;
            // Skips our shared preset, so a sound copied onto it earlier is not read back as the
            // printout's own Take sound.
            if (b == null || b.Pointer == ours.Pointer || b.actions == null) continue;
            var ae = b.actions.GetEnumerator();
            while (ae.MoveNext())
            {
                var ia = ae.Current;
                // When several actions have a Take sound, the last one found wins.
                if (ia != null && ia.interactionName == "Take" && ia.soundEvent != null) sound = ia.soundEvent;
            }
        }
        if (sound == null) return;
        var oe = ours.actions.GetEnumerator();
        while (oe.MoveNext())
        {
            var ia = oe.Current;
            // Only fills an empty sound. Because the preset is shared, the first printout with a
            // Take sound sets it for all printouts.
            if (ia != null && ia.interactionName == PutAway && ia.soundEvent == null)
            {
                ia.soundEvent = sound;
                ia.playOnTrigger = true;
            }
        }
    }

    /// <summary>
    /// Runs before Player.Start, so the presets are changed before the player first interacts with
    /// anything.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix()
    {
        if (!Plugin.Cfg.CarryablePrintouts.Value) return;
        try
        {
            InteractableActionsPreset? take = null;
            var psPreset = Toolbox.Instance?.GetInteractablePreset("Screwdriver");
            if (psPreset?.actionsPreset != null)
            {
                var e = psPreset.actionsPreset.GetEnumerator();
                while (e.MoveNext())
                {
                    var a = e.Current;
                    // The last InspectableInventory found on the Screwdriver is used as the
                    // template.
                    if (a != null && a.name == "InspectableInventory") take = a;
                }
            }
            if (take == null)
            {
                Plugin.Log.LogWarning("[print] no InspectableInventory actions to borrow, printouts stay on the desk");
                return;
            }
            var ours = Ours(take);
            var report = new System.Collections.Generic.List<string>();
            foreach (var preset in Resources.FindObjectsOfTypeAll<InteractablePreset>())
            {
                if (preset?.actionsPreset == null) continue;
                // Falls back to the object name, then to an empty string, so Contains never sees
                // null.
                var pid = preset.presetName ?? preset.name ?? "";
                if (!pid.Contains("Printed")) continue;
                // the talk-only Inspectable goes, so reading and carrying do not fight over one add inventory slot
                for (var i = preset.actionsPreset.Count - 1; i >= 0; i--)
                {
                    if (preset.actionsPreset[i] != null && preset.actionsPreset[i].name == "Inspectable")
                        preset.actionsPreset.RemoveAt(i);
                }
                BorrowSound(preset, ours);
                // Guards against adding the shared preset twice if Player.Start runs again.
                if (!preset.actionsPreset.Contains(ours)) preset.actionsPreset.Add(ours);
                var parts = new System.Collections.Generic.List<string>();
                var it = preset.actionsPreset.GetEnumerator();
                while (it.MoveNext())
                {
                    var b = it.Current;
                    if (b == null) continue;
                    var acts = new System.Collections.Generic.List<string>();
                    if (b.actions != null)
                    {
                        var e = b.actions.GetEnumerator();
                        while (e.MoveNext())
                        {
                            var ia = e.Current;
                            if (ia != null) acts.Add(ia.interactionName + "/" + ia.action?.name);
                        }
                    }
                    parts.Add(b.name + "[" + string.Join(", ", acts) + "]");
                }
                report.Add(pid + ": " + string.Join(" ", parts));
            }
            // The count is printed only when nothing was found. Per-preset details go out only
            // with debug logging on.
            Plugin.Log.LogInfo($"[print] printouts you can carry: {(report.Count == 0 ? "none found" : "")}");
            if (Plugin.Cfg.DebugLogging.Value)
                foreach (var r in report) Plugin.Log.LogInfo($"[print]   {r}");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"[print] could not make printouts carryable: {ex.Message}");
        }
    }
}
