/*
 * Logs, under a "[furniture]" prefix, what the player's current address holds. It lists furniture
 * ownership, each room's furniture with the interactables on it, work-position totals and each
 * employee's assigned work position. Describe and Collect format the furniture and interactables
 * for every section. Any exception is caught and logged as one error. Output from sections
 * finished before the failure stays in the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace DetectiveRoutine.Survey;

/// <summary>Lists the furniture at the player's current address: who owns each piece,
/// what every room holds, how many work positions are free, and where each employee works.</summary>
public static class FurnitureSurvey
{
    public static void Run()
    {
        try
        {
            var address = Player.Instance?.currentGameLocation?.thisAsAddress;
            if (address == null) { Plugin.Log.LogInfo("[furniture] not at an address"); return; }
            Plugin.Log.LogInfo($"[furniture] {address.name} [{address.addressPreset?.name}]");
            // Nested map: each outer key maps furniture locations to the citizens they belong to.
            // One line is logged per furniture location.
            var b = address.furnitureBelongsTo;
            if (b != null)
                foreach (var own in b)
                    foreach (var loc in own.Value)
                    {
                        var who = new List<string>();
                        if (loc.Value != null)
                            foreach (var h in loc.Value) who.Add(h?.GetCitizenName() ?? "?");
                        // A null or empty citizen list prints "nobody".
                        Plugin.Log.LogInfo($"[furniture]   owned {own.Key}: {Describe(loc.Key)} -> {(who.Count == 0 ? "nobody" : string.Join(", ", who))}");
                    }
            if (address.rooms != null)
                foreach (var room in address.rooms)
                {
                    var items = room?.individualFurniture;
                    if (items == null) continue;
                    Plugin.Log.LogInfo($"[furniture]   room {room.name} ({items.Count} pieces)");
                    foreach (var f in items)
                    {
                        // Pieces with no furniture preset are skipped, since Describe would
                        // otherwise print "none".
                        if (f?.furniture == null) continue;
                        var users = new List<string>();
                        // Integrated and spawned interactables go into one list, so a piece shows
                        // every user-facing object it carries.
                        Collect(f.integratedInteractables, users);
                        Collect(f.spawnedInteractables, users);
                        Plugin.Log.LogInfo($"[furniture]     {Describe(f)}{(users.Count == 0 ? "" : ": " + string.Join(", ", users))}");
                    }
                }
            // Work-position counts are only logged for addresses with a company.
            if (address.company != null)
                Plugin.Log.LogInfo($"[furniture]   work positions: {Model.Desks.All(address).Count}, free: {Model.Desks.Free(address).Count}");
            var roster = address.company?.companyRoster;
            if (roster != null)
                foreach (var o in roster)
                {
                    var h = o?.employee;
                    if (h == null) continue;
                    var wp = h.workPosition;
                    Plugin.Log.LogInfo($"[furniture]   {h.GetCitizenName()} ({o.name}) works at " +
                        (wp != null ? $"{wp.preset?.presetName} #{wp.id} on {Describe(wp.furnitureParent)}" : "nothing"));
                }
        }
        catch (Exception e) { Plugin.Log.LogError($"[furniture] survey failed: {e}"); }
    }

    /// <summary>
    /// Work-position furniture is tagged, e.g. "Desk #12 (work position)".
    /// </summary>
    static string Describe(FurnitureLocation f)
        => f?.furniture == null ? "none"
            : $"{f.furniture.name} #{f.id}{(f.furniture.isWorkPosition ? " (work position)" : "")}";

    static void Collect(Il2CppSystem.Collections.Generic.List<Interactable> list, List<string> into)
    {
        // A null list adds nothing. Interactables without a preset are skipped.
        if (list == null) return;
        foreach (var i in list)
            if (i?.preset != null)
                into.Add($"{i.preset.presetName} #{i.id}{(i.belongsTo != null ? " [" + i.belongsTo.GetCitizenName() + "]" : "")}");
    }
}
