using System;
using System.Collections.Generic;
using System.Linq;

namespace DetectiveRoutine.Survey;

/// <summary>Lists every address in the building the player is in, floor by floor: its preset,
/// its company and the company's staff with their jobs.</summary>
public static class BuildingSurvey
{
    public static void Run()
    {
        // Any exception ends the whole survey and is logged as an error.
        try
        {
            var player = Player.Instance;
            // Inside a building, or failing that at an address that has one.
            var building = Player.Instance?.currentBuilding ?? player?.currentGameLocation?.thisAsAddress?.building;
            if (building == null) { Plugin.Log.LogInfo("[building] not in a building"); return; }
            var directory = CityData.Instance?.addressDirectory;
            if (directory == null) { Plugin.Log.LogInfo("[building] no address directory"); return; }

            // The city's addresses of this building, compared by native pointer, lowest floor
            // first and by name within a floor.
            var addresses = new List<NewAddress>();
            foreach (var a in directory)
                if (a?.building != null && a.building.Pointer == building.Pointer) addresses.Add(a);
            addresses = addresses.OrderBy(a => a.floor?.floor ?? int.MinValue).ThenBy(a => a.name ?? "").ToList();
            Plugin.Log.LogInfo($"[building] {building.name}: {addresses.Count} addresses");

            foreach (var a in addresses)
            {
                var company = a.company;
                Plugin.Log.LogInfo($"[building]   floor {(a.floor != null ? a.floor.floor.ToString() : "?")}: {a.name} (#{a.id}) " +
                                   $"[{a.addressPreset?.name ?? "?"}]" +
                                   (company == null ? ", no company" : $", {company.name}"));
                var roster = company?.companyRoster;
                if (roster == null) continue;
                // Vacant positions are listed too, as "vacant".
                foreach (var o in roster)
                {
                    if (o == null) continue;
                    Plugin.Log.LogInfo($"[building]     {o.name}: {o.employee?.GetCitizenName() ?? "vacant"}");
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogError($"[building] survey failed: {e}"); }
    }
}
