/*
 * Once the game has set up its desktop app, this rearranges a desktop holding more than eight
 * icons into five columns and shrinks the icons to fit. If the icons' parent has a
 * GridLayoutGroup, the grid's column count, cell size and spacing are rewritten and each icon is
 * scaled, and the layout group does the placing. Otherwise a scale is worked out and each icon is
 * placed by anchoredPosition, row by row, from the first icon's corner. Either path logs the new
 * layout once when debug logging is on.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DetectiveRoutine.Cruncher;

public static class CompactDesktop
{
    private const int Columns = 5;
    /// <summary>
    /// Desktops with this many icons or fewer keep the vanilla layout.
    /// </summary>
    private const int VanillaMax = 8;

    // The vanilla desktop layout: left margin, gap between icons, right edge.
    private const float VanillaMargin = 0.034f;
    private const float VanillaGap = 0.034f;
    private const float VanillaRight = 0.966f;

    /// <summary>
    /// Set after the first diagnostic log, so later setups do not log the layout again.
    /// </summary>
    private static bool _logged;

    private static void Apply(DesktopApp desktop)
    {
        if (!Plugin.Cfg.CompactDesktop.Value || desktop == null) return;
        var icons = desktop.spawnedIcons;
        if (icons == null || icons.Count <= VanillaMax) return;
        var first = icons[0];
        if (first == null || first.rect == null) return;
        // Deliberately not cached: looked up on every setup.
        var container = first.rect.parent?.TryCast<RectTransform>();
        bool diag = Plugin.Cfg.DebugLogging.Value && !_logged;
        // The prefab's size, not icon[0]'s, which a resize may already have changed.
        var prefab = desktop.desktopIconPrefab != null ? desktop.desktopIconPrefab.GetComponent<RectTransform>() : null;
        var cellSize = prefab != null ? prefab.sizeDelta : first.rect.sizeDelta;
        var cellScale = prefab != null ? prefab.localScale : Vector3.one;
        // The sizes below are divided by, so a non-positive cell leaves the desktop unchanged.
        if (cellSize.x <= 0f || cellSize.y <= 0f) return;

        // A GridLayoutGroup re-places every icon itself whenever anything marks the layout
        // dirty, so set its cells, spacing and column count instead of positions.
        var grid = container != null ? container.GetComponent<GridLayoutGroup>() : null;
        if (grid != null)
        {
            var pad = grid.padding;
            var avail = container.rect.width - pad.left - pad.right;
            // The grid's current spacing is read here, before it is replaced below. Example: 500
            // wide, cell 120, spacing 10 gives 500 / (600 + 40) = 0.78. The scale is capped at 1,
            // so icons never grow.
            float s = Mathf.Min(1f, avail / (Columns * cellSize.x + (Columns - 1) * grid.spacing.x));
            if (diag)
                Plugin.Log.LogInfo($"[cruncher] desktop layout: GridLayoutGroup, cell {grid.cellSize}, spacing {grid.spacing}, " +
                                   $"constraint {grid.constraint}/{grid.constraintCount}, parent {container.rect.size}, {icons.Count} icons");
            var baseCell = new Vector2(cellSize.x, cellSize.y) * s;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = Columns;
            grid.cellSize = baseCell;
            grid.spacing = new Vector2(VanillaGap, VanillaGap) * s;
            for (int i = 0; i < icons.Count; i++)
                if (icons[i]?.rect != null)
                    icons[i].rect.localScale = cellScale * s;
            if (diag)
            {
                Plugin.Log.LogInfo($"[cruncher] desktop layout: now {Columns} columns, cell {grid.cellSize}, spacing {grid.spacing}, scale {s:0.###}");
                _logged = true;
            }
            return;
        }
        var start = first.rect.anchoredPosition;
        float left = start.x;
        float top = start.y;
        float gap = VanillaGap;
        if (icons.Count > 1 && icons[1]?.rect != null)
        {
            // The gap is the distance from the first icon's right side to the second icon's left
            // side. Example: x 0.034 and 0.2 with width 0.132 gives 0.034. It is only used if it
            // is positive and smaller than a cell; otherwise VanillaGap is kept.
            float g = icons[1].rect.anchoredPosition.x - start.x - cellSize.x;
            if (g > 0f && g < cellSize.x) gap = g;
        }

        // Fit the columns between the first icon and the right edge, and the rows into the parent.
        float scale = (VanillaRight - left) / (Columns * cellSize.x + (Columns - 1) * gap);
        // Rounds up, so 11 icons make 3 rows.
        int rows = (icons.Count + Columns - 1) / Columns;
        if (rows > 2 && container != null && container.rect.height > 0f)
        {
            // The height left after the top offset at both ends, divided by the rows stacked with
            // gaps. This only applies with more than two rows, and may only shrink the scale.
            float fitScale = (container.rect.height - 2f * Mathf.Abs(top)) / (rows * cellSize.y + (rows - 1) * gap);
            if (fitScale > 0f) scale = Mathf.Min(scale, fitScale);
        }
        scale = Mathf.Clamp(scale, 0.30f, 1f);

        // Same pivot as the start, so the top-left edge stays there.
        var pivot = first.rect.pivot;
        float step = (cellSize.x + gap) * scale;
        float down = (cellSize.y + gap) * scale;
        // This is the first icon's unscaled top-left corner. Each icon below adds back its scaled
        // pivot offset, so every scaled icon starts from that same corner.
        float leftEdge = left - pivot.x * cellSize.x;
        float topEdge = top + (1f - pivot.y) * cellSize.y;
        for (int i = 0; i < icons.Count; i++)
        {
            var rect = icons[i]?.rect;
            if (rect == null) continue;
            int col = i % Columns;
            int row = i / Columns;
            rect.localScale = cellScale * scale;
            rect.anchoredPosition = new Vector2(
                leftEdge + col * step + pivot.x * cellSize.x * scale,
                topEdge - row * down - (1f - pivot.y) * cellSize.y * scale);
        }
        if (diag)
        {
            var label = first.iconText;
            Plugin.Log.LogInfo($"[cruncher] desktop layout: manual anchoredPosition (no LayoutGroup on {container?.name ?? "?"}), {icons.Count} icons, cell {cellSize}, start {start}, gap {gap:0.####}, right edge {VanillaRight}, " +
                               $"pivot {pivot}, anchors {first.rect.anchorMin}-{first.rect.anchorMax}, parent {(container != null ? container.rect.size.ToString() : "?")}, " +
                               $"label {(label != null ? $"{label.fontSize:0.##}pt" : "none")}");
            Plugin.Log.LogInfo($"[cruncher] desktop layout: now {Columns}x{rows}, scale {scale:0.###}, cell {cellSize * scale}, step ({step:0.####}, {down:0.####})");
            _logged = true;
        }
    }

    [HarmonyPatch(typeof(DesktopApp), nameof(DesktopApp.OnSetup))]
    public static class Patch
    {
        [HarmonyPostfix]
        public static void Postfix(DesktopApp __instance)
        {
            // Errors are caught so a failed layout only logs a warning and does not break OnSetup.
            try { Apply(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning($"[cruncher] could not compact the desktop: {e.Message}"); }
        }
    }
}
