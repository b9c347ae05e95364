using HarmonyLib;
using System;

namespace DetectiveRoutine.Effects;

/// <summary>
/// Tells the call-outs about every location an employed player enters, and expects a crime
/// scene report when that location is a crime scene not reported yet.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnGameLocationChange))]
public static class SceneReports
{
    [HarmonyPostfix]
    public static void Postfix(Player __instance)
    {
        try
        {
            if (!Model.Employment.Employed) return;
            var location = __instance.currentGameLocation;
            // Call-outs hear of every location, including null, before the crime scene checks.
            Model.CallOuts.OnEnter(location);
            var address = location?.thisAsAddress;
            if (location == null || address == null || !location.isCrimeScene) return;
            // Keyed by address id, so a scene is expected once however often the player enters it.
            if (Model.Reports.Has(Model.Reports.Kind.CrimeScene, address.id)) return;
            Model.Reports.Expect(Model.Reports.Kind.CrimeScene, "Crime scene: " + address.name, address.id);
        }
        catch (Exception e) { Plugin.Log.LogError($"[report] crime scene check failed: {e.Message}"); }
    }
}
