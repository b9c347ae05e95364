/*
 * Two Harmony postfixes on Player share IsStation, which matches any address whose preset name
 * contains "Enforcer". One of them overturns a trespassing verdict on such premises for an
 * auto-hired detective who has no division address yet. The other, when debug logging is on, logs
 * each address preset the player enters for the first time.
 */
using DetectiveRoutine.Model;
using HarmonyLib;
using System.Collections.Generic;

namespace DetectiveRoutine.Effects;

public static class StationAccess
{
    /// <summary>
    /// A null address or preset gives false; the match is a case-sensitive substring test on the
    /// preset name.
    /// </summary>
    private static bool IsStation(NewAddress address)
    {
        string name = address?.addressPreset?.name;
        return name != null && name.Contains("Enforcer");
    }

    /// <summary>
    /// An auto-hired detective without an assigned division address is not trespassing
    /// on enforcer premises: the result is cleared and the escalation reset to zero.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.IsTrespassing))]
    public static class Newcomer
    {
        [HarmonyPostfix]
        public static void Postfix(NewRoom room, ref int trespassEscalation, ref bool __result)
        {
            // Only a positive trespass verdict is examined; a false result is left as it is.
            if (!__result) return;
            if (!Employment.AutoHire) return;
            // A non-negative id means a division address has been assigned, so normal trespass
            // rules apply again.
            if (Employment.DivisionAddressId >= 0) return;
            try
            {
                if (!IsStation(room?.gameLocation?.thisAsAddress)) return;
                __result = false;
                trespassEscalation = 0;
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"[access] station check failed: {ex.Message}"); }
        }
    }

    /// <summary>Diagnostic only: the addresses the player walks through.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnGameLocationChange))]
    public static class Survey
    {
        /// <summary>
        /// Keyed by preset name, not address, so only the first address of each preset is logged;
        /// nothing here ever clears it.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();

        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            if (!Plugin.Cfg.DebugLogging.Value) return;
            NewAddress address = __instance.currentGameLocation?.thisAsAddress;
            string preset = address?.addressPreset?.name;
            if (address != null && preset != null && Seen.Add(preset))
                Plugin.Log.LogInfo(
                    $"[access] entered {address.name} ({preset})" +
                    (IsStation(address) ? ", enforcer premises" : ""));
        }
    }
}
