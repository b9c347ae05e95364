using DetectiveRoutine.Model;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace DetectiveRoutine.Effects;

/// <summary>
/// Restricted floors of a building are opened to you while you are on shift,
/// on an open assignment tied to that building, or at a recent murder call-out,
/// by raising the security clearance upgrade effect during the check.
/// </summary>
public static class EchelonAccess
{
    /// <summary>
    /// Game hours to look back for murder scenes.
    /// </summary>
    private const float CallOutHours = 24f;

    private static int _cachedBuilding = int.MinValue;
    /// <summary>
    /// With -1 the first call always misses the cache, because unscaled time is never negative.
    /// </summary>
    private static float _cachedAt = -1f;
    private static bool _cachedAllowed;
    private static int _announcedBuilding = int.MinValue;

    private static bool Allowed(NewBuilding building)
    {
        // The check runs for every room of the building, so keep the verdict
        // for a second per building instead of going back through our lists.
        int buildingId = building.buildingID;
        // Unscaled time keeps the one-second window real time, whatever the game's time scale.
        float now = Time.unscaledTime;
        // Only one building is cached, so checks that alternate between buildings recompute every
        // time.
        if (buildingId == _cachedBuilding && now - _cachedAt < 1f) return _cachedAllowed;
        _cachedBuilding = buildingId; _cachedAt = now;

        string why = Why(building);
        _cachedAllowed = why != null;

        // Logs once per building until another building is announced, so re-entering the same one
        // stays quiet.
        if (why != null && buildingId != _announcedBuilding)
        {
            _announcedBuilding = buildingId;
            Plugin.Log.LogInfo($"[access] echelons in {building.name} open to you: {why}");
        }
        return _cachedAllowed;
    }

    /// <returns>A plain reason for the log, or null for an ordinary trespass.</returns>
    private static string Why(NewBuilding building)
    {
        if (!Employment.Employed) return null;

        float now = SessionData.Instance?.gameTime ?? 0f;

        // Being on shift opens every building. A sick shift does not count.
        if (!Shifts.Sick(now) && Shifts.Current(now) != null) return "you're on shift";

        int here = building.buildingID;

        foreach (var a in Tasks.Active)
        {
            if (a.Done) continue;

            if (a.BuildingId == here || BuildingOf(a.AddressId) == here)
                return $"assignment #{a.Id}";

            if (a.TargetId >= 0)
            {
                var target = Arrests.HumanById(a.TargetId);
                var home = target?.home?.building?.buildingID;
                var employer = target?.job?.employer?.address?.building?.buildingID;
                // A target whose home and employer are elsewhere doesn't end the search; later
                // assignments are still checked.
                if (home != here && employer != here) continue;
                return $"assignment #{a.Id}";
            }
        }

        // Only scenes from the last 24 game hours count.
        return CallOuts.SceneBuildings(now - CallOutHours).Contains(here)
            ? "a murder call-out" : null;
    }

    private static int BuildingOf(int addressId)
    {
        var dict = CityData.Instance?.addressDictionary;
        if (addressId < 0 || dict == null
            || !dict.TryGetValue(addressId, out var addr) || addr == null) return -1;
        return addr.building?.buildingID ?? -1;
    }

    /// <summary>
    /// The clearance lookup names no room, so remember the room that
    /// IsTrespassing is checking while it runs.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.IsTrespassing))]
    public static class Scope
    {
        [HarmonyPrefix] public static void Prefix(NewRoom room) => _checking = room;
        /// <summary>
        /// A finalizer runs even when IsTrespassing throws, so a stale room cannot leak into later
        /// lookups.
        /// </summary>
        [HarmonyFinalizer] public static void Finalizer() => _checking = null;
    }

    [HarmonyPatch(typeof(UpgradeEffectController), nameof(UpgradeEffectController.GetUpgradeEffect))]
    public static class Grant
    {
        [HarmonyPostfix]
        public static void Postfix(SyncDiskPreset.Effect effect, ref float __result)
        {
            // Only the security level is touched, and a value already at 1 or more is left as is.
            if (effect != SyncDiskPreset.Effect.InterfaceSecurityLevel || __result >= 1f) return;

            try
            {
                // Outside an IsTrespassing check, fall back to the player's current building.
                var building = _checking?.building ?? Player.Instance?.currentBuilding;
                if (building != null && Allowed(building))
                    __result = 1f;
            }
            catch (System.Exception ex)
            { Plugin.Log.LogWarning($"[access] echelons check failed: {ex.Message}"); }
        }
    }

    private static NewRoom _checking;
}
