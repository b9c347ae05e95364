/*
 * This prefix on StatusController.AddFineRecord returns false to skip the original, so no fine is
 * recorded. Only breaking-and-entering is examined; any other crime returns true and goes through.
 */
using DetectiveRoutine.Model;
using HarmonyLib;

namespace DetectiveRoutine.Effects;

/// <summary>
/// A warrant for either side of a forced door, or for the address itself, waives the
/// breaking-and-entering fine.
/// </summary>
[HarmonyPatch(typeof(StatusController), nameof(StatusController.AddFineRecord))]
public static class WarrantedEntry
{
    [HarmonyPrefix]
    public static bool Prefix(NewAddress address, Interactable obj, StatusController.CrimeType crime)
    {
        if (crime != StatusController.CrimeType.breakingAndEntering) return true;
        try
        {
            // The door's near side is the address of its wall's node, and its far side comes from
            // the opposite wall.
            NewDoor door = obj?.objectRef?.TryCast<NewDoor>();
            NewAddress near = door?.wall?.node?.gameLocation?.thisAsAddress;
            NewAddress far = door?.wall?.otherWall?.node?.gameLocation?.thisAsAddress;
            // The near side, far side and fined address are checked in that order, and the first
            // one covered is named in the log.
            NewAddress covered = Warrants.Covers(near) ? near
                : Warrants.Covers(far) ? far
                : Warrants.Covers(address) ? address
                : null;
            if (Plugin.Cfg.DebugLogging.Value)
                Plugin.Log.LogInfo(
                    $"[warrant] breaking and entering at {address?.name ?? "?"}, door between {near?.name ?? "?"} and {far?.name ?? "?"}: " +
                    (covered != null ? "excused by warrant for " + covered.name : "no warrant, fined"));
            return covered == null;
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"[warrant] could not check the warrant: {ex.Message}");
            // A failed check returns true, so the fine is still applied.
            return true;
        }
    }
}
