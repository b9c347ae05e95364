using System;
using System.Collections.Generic;
using HarmonyLib;

namespace DetectiveRoutine.Effects
{
    // The police station. A newcomer who was hired automatically and has not
    // yet been given a division address is not trespassing there.
    public static class StationAccess
    {
        [HarmonyPatch(typeof(Player), nameof(Player.IsTrespassing))]
        public static class Newcomer
        {
            [HarmonyPostfix]
            public static void Postfix(NewRoom room, ref int trespassEscalation, ref bool __result)
            {
                // Only overrides a trespass the game already found. It applies only to an
                // automatic hire whose division address id is still negative.
                if (!__result || !Model.Employment.AutoHire || Model.Employment.DivisionAddressId >= 0)
                    return;
                try
                {
                    if (!IsStation(room?.gameLocation?.thisAsAddress))
                        return;
                    // Escalation is zeroed too, so the visit does not raise the trespass level.
                    __result = false;
                    trespassEscalation = 0;
                }
                catch (Exception e) { Plugin.Log.LogError($"[access] station check failed: {e.Message}"); }
            }
        }

        // An address is the station when the name of its preset mentions the
        // Enforcers.
        static bool IsStation(NewAddress address)
        {
            var name = address?.addressPreset?.name;
            // Case-sensitive match against the preset name.
            return name != null && name.Contains("Enforcer");
        }

        // With DebugLogging on, each address preset entered is logged once.
        [HarmonyPatch(typeof(Player), nameof(Player.OnGameLocationChange))]
        public static class Survey
        {
            /// <summary>
            /// Kept for the whole session, so a preset is logged once even across many visits.
            /// </summary>
            static readonly HashSet<string> Seen = new HashSet<string>();

            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                if (!Plugin.Cfg.DebugLogging.Value)
                    return;
                var address = __instance.currentGameLocation?.thisAsAddress;
                var name = address?.addressPreset?.name;
                if (address == null || name == null || !Seen.Add(name))
                    return;
                Plugin.Log.LogInfo($"[access] entered {address.name} ({name})" +
                                   (IsStation(address) ? ", enforcer premises" : ""));
            }
        }
    }
}
