using HarmonyLib;

namespace DetectiveRoutine.Effects;

/// <summary>Queue the written report for a case that has just been closed. Right after Case.Resolve the case instance is
/// still whole, so the case's warrants and arrests are withdrawn and its report is expected under the case id.</summary>
[HarmonyPatch(typeof(Case), "Resolve")]
public static class CaseReports
{
    [HarmonyPostfix]
    public static void Postfix(Case __instance)
    {
        try
        {
            // Does nothing while the player is not employed, so closing a case off duty queues no
            // report and withdraws nothing.
            if (!Model.Employment.Employed || __instance == null) return;
            Model.Impatience.OnCaseResolved(__instance);
            // Warrants and arrests are withdrawn before the report is queued.
            // Arrests.OnCaseResolved runs after its own withdrawal.
            Model.Warrants.WithdrawForCase(__instance);
            Model.Arrests.WithdrawForCase(__instance);
            Model.Arrests.OnCaseResolved(__instance);
            // The case id is the key the report is expected under.
            Model.Reports.Expect(Model.Reports.Kind.Case, $"Case report: {__instance.name}", __instance.id);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[report] could not queue the case report: {e.Message}");
        }
    }
}
