using HarmonyLib;
using UnityEngine;

namespace DetectiveRoutine.Effects;

/// <summary>
/// Printouts only offer the static inspect on right click. We clone the
/// Screwdriver's InspectableInventory actions preset, rename its Take entry to
/// "Put away", and give that clone to every printed preset in place of the
/// static Inspectable entry, so the sheet can be carried and put away.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.Start))]
public static class CarryablePrintouts
{
    /// <summary>
    /// Display text for the renamed Take action; also used as the key when registering the prompt
    /// strings.
    /// </summary>
    private const string PutAway = "Put away";
    /// <summary>
    /// Built once and reused, so every printed preset shares the same clone instance.
    /// </summary>
    private static InteractableActionsPreset _ours;

    private static InteractableActionsPreset Ours(InteractableActionsPreset carry)
    {
        // Later calls return the cached clone even if a different carry preset is passed. The
        // Contains check when adding relies on getting this same instance back.
        if (_ours != null) return _ours;

        // Work on a clone so the Screwdriver's own preset keeps its Take entry.
        var copy = UnityEngine.Object.Instantiate(carry);
        copy.name = "CarryablePrintout";
        // Keeps Unity's unused-asset sweep from unloading the clone while printed presets still
        // point at it.
        copy.hideFlags = HideFlags.DontUnloadUnusedAsset;

        if (copy.actions != null)
            foreach (var a in copy.actions)
                if (a != null && a.interactionName == "Take")
                    a.interactionName = PutAway;

        // DDS prompt text is looked up by interactionName. The game forces lower
        // case into objectText (InteractableController.UpdateText), so feed both.
        SOD.Common.Lib.DdsStrings.AddOrUpdate("ui.interaction", PutAway, PutAway);
        SOD.Common.Lib.DdsStrings.AddOrUpdate("ui.interaction", PutAway.ToLowerInvariant(), PutAway);

        return _ours = copy;
    }

    /// <summary>
    /// Where our Put away entry has no sound, borrow the Take sound from the
    /// preset's other action sets so putting the sheet away is not silent.
    /// </summary>
    private static void BorrowSound(InteractablePreset preset, InteractableActionsPreset ours)
    {
        if (ours.actions == null) return;

        AudioEvent take = null;
        foreach (var a in preset.actionsPreset)
        {
            // Skip our own set, since its Take has already been renamed.
            if (a == null || a == ours || a.actions == null) continue;
            foreach (var act in a.actions)
                if (act != null && act.interactionName == "Take" && act.soundEvent != null)
                    take = act.soundEvent;
        }
        // With no Take sound anywhere, Put away stays silent.
        if (take == null) return;

        // Only fills empty sounds, so a sound already set is never replaced. If several sets carry
        // a Take sound, the last one found wins.
        foreach (var act in ours.actions)
            if (act != null && act.interactionName == PutAway && act.soundEvent == null)
            { act.soundEvent = take; act.playOnTrigger = true; }
    }

    [HarmonyPrefix]
    public static void Prefix()
    {
        if (!Plugin.Cfg.CarryablePrintouts.Value) return;

        try
        {
            InteractableActionsPreset carry = null;
            var screwdriver = Toolbox.Instance?.GetInteractablePreset("Screwdriver");
            if (screwdriver?.actionsPreset != null)
                foreach (var a in screwdriver.actionsPreset)
                    if (a != null && a.name == "InspectableInventory")
                        carry = a;
            if (carry == null)
            {
                Plugin.Log.LogWarning("[print] no InspectableInventory actions to borrow, printouts stay on the desk");
                return;
            }

            var ours = Ours(carry);
            var found = new System.Collections.Generic.List<string>();
            foreach (var p in Resources.FindObjectsOfTypeAll<InteractablePreset>())
            {
                if (p?.actionsPreset == null) continue;
                var name = p.presetName ?? p.name ?? "";
                // A case-sensitive substring match; any preset whose name contains "Printed" is
                // changed.
                if (!name.Contains("Printed")) continue;

                // Strip the static Inspectable entries, then add the carry
                // action once.
                for (int i = p.actionsPreset.Count - 1; i >= 0; i--)
                    if (p.actionsPreset[i] != null && p.actionsPreset[i].name == "Inspectable")
                        p.actionsPreset.RemoveAt(i);

                // Runs after the Inspectable sets are removed, so the sound can only come from the
                // sets that remain.
                BorrowSound(p, ours);
                // Guard against a second Player.Start adding the carry set twice.
                if (!p.actionsPreset.Contains(ours)) p.actionsPreset.Add(ours);

                // Only feeds the log lines below.
                var summary = new System.Collections.Generic.List<string>();
                foreach (var a in p.actionsPreset)
                {
                    if (a == null) continue;
                    var inner = new System.Collections.Generic.List<string>();
                    if (a.actions != null)
                        foreach (var act in a.actions)
                            if (act != null)
                                inner.Add(act.interactionName + "/" + act.action?.name);
                    summary.Add(a.name + "[" + string.Join(", ", inner) + "]");
                }
                found.Add(name + ": " + string.Join(" ", summary));
            }
            Plugin.Log.LogInfo($"[print] printouts you can carry: {(found.Count == 0 ? "none found" : found.Count.ToString())}");
            if (Plugin.Cfg.DebugLogging.Value)
                foreach (var f in found) Plugin.Log.LogInfo($"[print]   {f}");
        }
        catch (System.Exception ex)
        {
            // Presets changed before the failure keep their changes.
            Plugin.Log.LogError($"[print] could not make printouts carryable: {ex.Message}");
        }
    }
}
