/*
 * At the first main-menu Start, and only when debug logging is on, logs every loaded Cruncher app
 * preset with its install flags and content objects, then each interactable preset that lists
 * additional apps. It then walks the content hierarchies of the apps named in DumpApps. The static
 * _done flag limits the pass to once per session, and one try/catch turns any failure into a
 * single error line. Components names an object's component types and is shared by the preset
 * lines and the recursive Dump.
 */
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace DetectiveRoutine.Survey;

/// A one-shot dump of the Cruncher app presets and their prefab trees. Fires
/// once at the main menu and is silent unless debug logging is on.

[HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.Start))]
public static class CruncherSurvey
{
    /// <summary>
    /// Set before any work starts, so a later Start call skips the survey even if this pass threw.
    /// </summary>
    private static bool _done;

    [HarmonyPostfix]
    public static void Postfix()
    {
        if (_done || !Plugin.Cfg.DebugLogging.Value) return;
        _done = true;

        try
        {
            // FindObjectsOfTypeAll returns loaded assets as well as scene objects, so presets not
            // currently in use are listed too.
            CruncherAppPreset[] presets = Resources.FindObjectsOfTypeAll<CruncherAppPreset>();
            Plugin.Log.LogInfo($"[cruncher] {presets.Length} app presets");

            foreach (CruncherAppPreset app in presets)
            {
                // Null lists print as 0 conditions, empty brackets, or '-' for content, and null
                // entries print as '?' or 'null', so a missing reference doesn't throw while the
                // line is built.
                Plugin.Log.LogInfo(
                    $"[cruncher]   {app.name}: alwaysInstalled {app.alwaysInstalled}, companyOnly {app.companyOnly}, " +
                    $"onlyIfOwner {app.onlyIfOwner}, residential {app.onlyIfResidential}, " +
                    $"conditions {app.installationConditions?.Count ?? 0}, " +
                    $"addresses [{(app.onlyInAddresses == null ? "" : string.Join(",", Enumerable.Range(0, app.onlyInAddresses.Count).Select(i => app.onlyInAddresses[i]?.name ?? "?")))}], " +
                    $"content {(app.appContent == null ? "-" : string.Join(", ", Enumerable.Range(0, app.appContent.Count).Select(i => app.appContent[i] == null ? "null" : $"{app.appContent[i].name}<{Components(app.appContent[i])}>")))}");
            }

            // The computers themselves: which ones carry additional apps.
            foreach (InteractablePreset computer in Resources.FindObjectsOfTypeAll<InteractablePreset>())
            {
                var extra = computer.additionalApps;
                if (extra != null && extra.Count > 0)
                {
                    Plugin.Log.LogInfo($"[cruncher] computer {computer.name}: " +
                        string.Join(", ", Enumerable.Range(0, extra.Count).Select(i => extra[i]?.name ?? "null")));
                }
            }

            // Names must match a preset name exactly. An unmatched name or a preset without
            // content is skipped, and each content object is dumped from depth 0.
            foreach (string name in DumpApps)
            {
                CruncherAppPreset app = presets.FirstOrDefault(a => a.name == name);
                if (app?.appContent == null) continue;
                for (int i = 0; i < app.appContent.Count; i++) Dump(app.appContent[i]?.transform, 0);
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[cruncher] survey failed: {e}");
        }
    }

    /// <summary>
    /// Joins component type names with '+', for example 'RectTransform+Image'. A missing component
    /// shows as 'null'; the Il2Cpp type gives the game's own class names.
    /// </summary>
    private static string Components(GameObject go)
        => string.Join("+", go.GetComponents<Component>().Select(c => c == null ? "null" : c.GetIl2CppType().Name));

    /// Which apps to expand into a full tree dump.
    private static readonly string[] DumpApps = new string[0];

    private static void Dump(Transform t, int depth)
    {
        // Nothing deeper than depth 8 is printed, so at most nine levels appear, and a null
        // transform ends that branch.
        if (t == null || depth > 8) return;

        var sb = new StringBuilder();
        sb.Append(' ', depth * 2).Append(t.name).Append(" <").Append(Components(t.gameObject)).Append('>');

        var label = t.GetComponent<TMPro.TextMeshProUGUI>();
        if (label != null) sb.Append(" \"").Append(label.text?.Replace("\n", " ")).Append('"');

        if (!t.gameObject.activeSelf) sb.Append(" (inactive)");

        // TryCast yields null for a plain Transform, so only UI elements get a size and anchored
        // position, printed to three decimals.
        var rect = t.TryCast<RectTransform>();
        if (rect != null)
            sb.Append($" rect {rect.rect.width:F3}x{rect.rect.height:F3} at {rect.anchoredPosition.x:F3},{rect.anchoredPosition.y:F3}");

        Plugin.Log.LogInfo($"[cruncher] tree {sb}");
        for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1);
    }
}
