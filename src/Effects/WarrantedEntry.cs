using HarmonyLib;
using UnityEngine;

namespace DetectiveRoutine.Effects;

// A warrant covers the breaking and entering offence itself: an entry through a door
// of a warranted address draws no fine; a door with no warrant still draws the fine.
[HarmonyPatch(typeof(StatusController), nameof(StatusController.AddFineRecord))]
public static class WarrantedEntry
{
    [HarmonyPrefix]
    public static bool Prefix(NewAddress address, Interactable obj, StatusController.CrimeType crime)
    {
        // Only breaking and entering is weighed here; every other crime goes on to the normal fine
        // untouched.
        if (crime != StatusController.CrimeType.breakingAndEntering) return true;
        try
        {
            NewDoor door = obj?.objectRef?.TryCast<NewDoor>();
            NewAddress near = door?.wall?.node?.gameLocation?.thisAsAddress;
            NewAddress far = door?.wall?.otherWall?.node?.gameLocation?.thisAsAddress;
            // A door joins two locations, so a warrant for either side excuses the entry, as does
            // one for the address the fine names; the door's near side is checked first.
            NewAddress covering = Model.Warrants.Covers(near) ? near
                : Model.Warrants.Covers(far) ? far
                : Model.Warrants.Covers(address) ? address : null;
            if (Plugin.Cfg.DebugLogging.Value)
                Plugin.Log.LogInfo($"[warrant] breaking and entering at {address?.name ?? "?"}, door between {near?.name ?? "?"} and {far?.name ?? "?"}: " +
                    (covering != null ? $"excused by warrant for {covering.name}" : "no warrant, fined"));
            // Returning false skips AddFineRecord, so no fine is recorded.
            return covering == null;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[warrant] could not check the warrant: {e.Message}");
            // If the check fails, the fine goes through as usual.
            return true;
        }
    }
}
