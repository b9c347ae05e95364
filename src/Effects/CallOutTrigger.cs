using System;
using DetectiveRoutine.Model;
using HarmonyLib;

namespace DetectiveRoutine.Effects;

// The game announces a new murder case here; the radio call-outs hang off it (CallOuts.OnEnforcerCall).
[HarmonyPatch(typeof(GameplayController), "NewMurderCaseNotify")]
public static class CallOutTrigger
{
    /// <summary>
    /// Runs after the game's own notification. Exceptions are caught here so they never reach the
    /// game's murder-case flow.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(NewGameLocation newLocation)
    {
        try { CallOuts.OnEnforcerCall(newLocation); }
        catch (Exception e) { Plugin.Log.LogError($"[callout] could not handle the enforcer call: {e.Message}"); }
    }
}
