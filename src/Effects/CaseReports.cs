using DetectiveRoutine.Model;
using HarmonyLib;

namespace DetectiveRoutine.Effects;

/// <summary>
/// Runs after a case is resolved while employed: updates ratings and impatience,
/// withdraws pending warrants and arrests for the case and queues a case report.
/// </summary>
[HarmonyPatch(typeof(Case), nameof(Case.Resolve))]
public static class CaseReports
{
    [HarmonyPostfix]
    public static void Postfix(Case __instance)
    {
        try
        {
            // Only employed resolves count; otherwise nothing below runs.
            if (!Employment.Employed || __instance == null) return;
            // Steps run in order. If one throws, the rest are skipped, including queueing the
            // report.
            Ratings.MurderResolved(__instance);
            Impatience.OnCaseResolved(__instance);
            Warrants.WithdrawForCase(__instance);
            Arrests.WithdrawForCase(__instance);
            Arrests.OnCaseResolved(__instance);
            // The case id is passed with the report.
            Reports.Expect(Reports.Kind.Case, "Case report: " + __instance.name, __instance.id);
        }
        catch (System.Exception ex)
        { Plugin.Log.LogError($"[report] could not queue the case report: {ex.Message}"); }
    }
}
