/*
 * Runs once, as a Harmony postfix on the main menu's Start, and only when debug logging is
 * enabled. It writes the survey to the plugin log under a "[cruncher]" prefix. The whole survey
 * sits in one try block, so a failure in any part logs one error and skips the rest. Content and
 * hierarchy output both go through Components, which lists each object's component type names.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace DetectiveRoutine.Survey;

/// <summary>Logs what the Cruncher is made of when the game reaches the main menu:
/// every app preset, and the extra apps each InteractablePreset lists in additionalApps.</summary>
[HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.Start))]
public static class CruncherSurvey
{
    static bool _done;
    static readonly string[] DumpApps = [];

    [HarmonyPostfix]
    public static void Postfix()
    {
        // If debug logging is off, the flag stays unset, so a later main-menu visit with logging
        // turned on still runs the survey.
        if (_done || !Plugin.Cfg.DebugLogging.Value) return;
        // The flag is set before the work begins, so a survey that throws is not retried on the
        // next visit.
        _done = true;
        try
        {
            var presets = Resources.FindObjectsOfTypeAll<CruncherAppPreset>();
            Plugin.Log.LogInfo($"[cruncher] {presets.Length} app presets");
            foreach (var app in presets)
            {
                var content = app.appContent;
                // A missing content list prints "-", and each null entry prints "null". Other
                // entries print as name<components>, e.g. "Panel<RectTransform+Image>".
                var parts = content == null ? "-"
                    : string.Join(", ", Enumerable.Range(0, content.Count).Select(i =>
                        content[i] == null ? "null"
                            : $"{content[i].name}<{Components(content[i])}>"));
                var addrs = app.onlyInAddresses == null ? ""
                    : string.Join(",", Enumerable.Range(0, app.onlyInAddresses.Count)
                        .Select(i => app.onlyInAddresses[i]?.name ?? "?"));
                Plugin.Log.LogInfo($"[cruncher]   {app.name}: alwaysInstalled {app.alwaysInstalled}, " +
                    $"companyOnly {app.companyOnly}, " +
                    $"onlyIfOwner {app.onlyIfOwner}, residential {app.onlyIfResidential}, " +
                    $"conditions {app.installationConditions?.Count ?? 0}, addresses [{addrs}], content {parts}");
            }
            foreach (var p in Resources.FindObjectsOfTypeAll<InteractablePreset>())
            {
                var extra = p.additionalApps;
                if (extra != null && extra.Count > 0)
                    Plugin.Log.LogInfo($"[cruncher] computer {p.name}: " +
                        string.Join(", ", Enumerable.Range(0, extra.Count)
                            .Select(i => extra[i]?.name ?? "null")));
            }
            foreach (var name in DumpApps)
            {
                // If several presets share a name, only the first match is dumped.
                var p = presets.FirstOrDefault(a => a.name == name);
                if (p?.appContent != null)
                    for (var i = 0; i < p.appContent.Count; i++) Dump(p.appContent[i]?.transform, 0);
            }
        }
        catch (Exception e) { Plugin.Log.LogError($"[cruncher] survey failed: {e}"); }
    }

    /// <summary>
    /// Null components print as "null", so a GameObject with a missing component still yields a
    /// full list.
    /// </summary>
    static string Components(GameObject go)
        => string.Join("+", go.GetComponents<Component>()
            .Select(c => c == null ? "null" : c.GetIl2CppType().Name));

    static void Dump(Transform t, int depth)
    {
        // The depth cap stops recursion after nine levels, 0 through 8. Each level indents by two
        // spaces, so depth 3 gets six.
        if (t == null || depth > 8) return;
        var sb = new StringBuilder();
        sb.Append(' ', depth * 2).Append(t.name).Append(" <").Append(Components(t.gameObject)).Append('>');
        var txt = t.GetComponent<TMPro.TextMeshProUGUI>();
        // Newlines are flattened so each node stays on a single log line.
        if (txt != null) sb.Append(" \"").Append(txt.text?.Replace("\n", " ")).Append('"');
        if (!t.gameObject.activeSelf) sb.Append(" (inactive)");
        // TryCast yields null when the transform is not a RectTransform, so plain transforms get
        // no size or position. Values print with three decimals.
        var rt = t.TryCast<RectTransform>();
        if (rt != null) sb.Append($" rect {rt.rect.width:F3}x{rt.rect.height:F3} at {rt.anchoredPosition.x:F3},{rt.anchoredPosition.y:F3}");
        Plugin.Log.LogInfo($"[cruncher] tree {sb}");
        for (var i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1);
    }
}
