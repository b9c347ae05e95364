/*
 * Logs details for the address the player is standing in: who each furniture piece belongs to,
 * every piece per room with its integrated and spawned interactables, the company's work-position
 * counts, and where each employee works. Run reads everything through Player.Instance on each call
 * and keeps no state of its own. Describe and Collect format furniture and interactables for the
 * log lines. Any exception ends the run with one error line.
 */
using Il2CppSystem.Collections.Generic;
using DetectiveRoutine.Model;

namespace DetectiveRoutine.Survey;

/// Lists the furniture at the player's current address, who owns what, and
/// which work positions the company's workers sit at.
public static class FurnitureSurvey
{
    public static void Run()
    {
        try
        {
            // The null-conditional chain means no player, no location, or a location that isn't an
            // address all end in the 'not at an address' line.
            NewAddress home = Player.Instance?.currentGameLocation?.thisAsAddress;
            if (home == null)
            {
                Plugin.Log.LogInfo("[furniture] not at an address");
                return;
            }
            Plugin.Log.LogInfo($"[furniture] {home.name} [{home.addressPreset?.name}]");

            // The outer key is the ownership class and the inner key the furniture. A null or
            // empty owner list prints 'nobody', and a null owner prints '?'.
            if (home.furnitureBelongsTo != null)
                foreach (var byClass in home.furnitureBelongsTo)
                    foreach (var pair in byClass.Value)
                    {
                        System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
                        if (pair.Value != null) foreach (var h in pair.Value) names.Add(h?.GetCitizenName() ?? "?");
                        Plugin.Log.LogInfo($"[furniture]   owned {byClass.Key}: {Describe(pair.Key)} -> {(names.Count == 0 ? "nobody" : string.Join(", ", names))}");
                    }

            // Every piece of furniture per room, with its interactables.
            if (home.rooms != null)
                foreach (NewRoom room in home.rooms)
                    if (room?.individualFurniture != null)
                    {
                        Plugin.Log.LogInfo($"[furniture]   room {room.name} ({room.individualFurniture.Count} pieces)");
                        foreach (FurnitureLocation f in room.individualFurniture)
                        {
                            // Entries without furniture are skipped, though the room's piece count
                            // logged above still includes them.
                            if (f?.furniture == null) continue;
                            var things = new System.Collections.Generic.List<string>();
                            Collect(f.integratedInteractables, things);
                            Collect(f.spawnedInteractables, things);
                            Plugin.Log.LogInfo($"[furniture]     {Describe(f)}{(things.Count == 0 ? "" : ": " + string.Join(", ", things))}");
                        }
                    }

            if (home.company != null)
                Plugin.Log.LogInfo($"[furniture]   work positions: {Desks.All(home).Count}, free: {Desks.Free(home).Count}");

            var roster = home.company?.companyRoster;
            if (roster != null)
                foreach (Occupation occupation in roster)
                {
                    Human worker = occupation?.employee;
                    // Vacant roster slots are skipped, and an employee without a work position
                    // prints 'nothing'.
                    if (worker == null) continue;
                    Interactable work = worker.workPosition;
                    Plugin.Log.LogInfo($"[furniture]   {worker.GetCitizenName()} ({occupation.name}) works at {(work != null ? $"{work.preset?.presetName} #{work.id} on {Describe(work.furnitureParent)}" : "nothing")}");
                }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[furniture] survey failed: {e}");
        }
    }

    /// <summary>
    /// Produces text such as '&lt;furniture name&gt; #12 (work position)'. A null location or one
    /// without furniture prints 'none'.
    /// </summary>
    private static string Describe(FurnitureLocation f)
        => f?.furniture == null ? "none" : $"{f.furniture.name} #{f.id}{(f.furniture.isWorkPosition ? " (work position)" : "")}";

    /// <summary>
    /// Appends one 'presetName #id' entry per interactable and adds the owner's name in brackets
    /// when one is set. Null lists, null items and items without a preset add nothing.
    /// </summary>
    private static void Collect(List<Interactable> list, System.Collections.Generic.List<string> into)
    {
        if (list == null) return;
        foreach (Interactable i in list)
            if (i?.preset != null)
                into.Add($"{i.preset.presetName} #{i.id}" + (i.belongsTo != null ? " [" + i.belongsTo.GetCitizenName() + "]" : ""));
    }
}
