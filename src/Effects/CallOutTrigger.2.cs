/*
 * Forwards each new murder case the game announces to the call-outs, through a Harmony postfix
 * that runs after the game's own notification method.
 */
using System;
using System.Text.Json;
using BepInEx.Logging;
using DetectiveRoutine.Effects;
using DetectiveRoutine.Model;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using SOD.Common;
using SOD.Common.Helpers;
using TMPro;
using static DetectiveRoutine.Model.Employment;
using static DetectiveRoutine.Effects.IdCard;
using static DetectiveRoutine.Effects.Notifications;

namespace DetectiveRoutine.Effects
{
    /// <summary>Hands a new murder case to the call-outs when the game announces it.</summary>
    [HarmonyPatch(typeof(GameplayController), "NewMurderCaseNotify")]
    public static class CallOutTrigger
    {
        [HarmonyPostfix]
        public static void Postfix(NewGameLocation newLocation)
        {
            // Errors are logged by message only and not rethrown, so they don't propagate back
            // into the game's notification call.
            try { CallOuts.OnEnforcerCall(newLocation); }
            catch (System.Exception e) { Plugin.Log.LogError($"[callout] could not handle the enforcer call: {e.Message}"); }
        }
    }
}
