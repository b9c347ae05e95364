using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DetectiveRoutine.Cruncher;

/// <summary>
/// Desktop icons. The game draws the Employee Database and the Gov Database, and so every app
/// cloned from them, with the same paper sheet. With Settings > RestyleVanillaIcons the two get an
/// ID badge and a filing drawer, and each division app always gets its own: a sealed warrant, a
/// page and pencil, a fingerprint, a calendar. The pictures are not in this build: each icon is a
/// blank placeholder sprite made here, so they need no files.
/// </summary>
public static class AppIcons
{
    private const string GovDatabase = "GovDatabase";
    // The game's employee directory app; its exact name is matched loosely.
    private const string Employee = "Employee";

    /// <summary>Each icon is Size × Size pixels, drawn with point filtering so it stays crisp.</summary>
    private const int Size = 16;

    // The art keys: the two databases and the four division apps.
    private static readonly HashSet<string> Art = new()
    {
        Employee, GovDatabase, WarrantsAppInstaller.AppName, WarrantsAppInstaller.ReportsName,
        WarrantsAppInstaller.PrintsName, WarrantsAppInstaller.RosterName,
    };

    /// <summary>
    /// Sprites by art key. A sprite Unity has since destroyed compares equal to null and is drawn
    /// again.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Made = new();

    /// <summary>The presets given an icon here, with the art each gets; EnsureVanilla goes over them.</summary>
    private static readonly List<(CruncherAppPreset Preset, string Art)> Given = new();

    /// <summary>The two database apps get their own icons, when the option is on.</summary>
    public static void RestyleVanilla(IEnumerable<CruncherAppPreset> presets)
    {
        if (!Plugin.Cfg.RestyleVanillaIcons.Value || presets == null) return;
        int done = 0;
        foreach (var preset in presets)
        {
            var art = VanillaArt(preset);
            if (art == null) continue;
            Give(preset, art);
            done++;
        }
        Plugin.Log.LogInfo($"[cruncher] restyled {done} database icons");
    }

    /// <summary>A division app, by the name its preset was given: its own icon.</summary>
    public static void Apply(CruncherAppPreset preset)
    {
        var name = preset != null ? ((Object)preset).name : null;
        if (name == null || !Art.Contains(name)) return;
        Give(preset, name);
    }

    /// <summary>
    /// Before the desktop is set up: every icon given here is put back if the preset lost it.
    /// The database apps are left to the game once the option is off.
    /// </summary>
    public static void EnsureVanilla()
    {
        bool vanilla = Plugin.Cfg.RestyleVanillaIcons.Value;
        // A preset the game has unloaded since compares equal to null and is dropped.
        Given.RemoveAll(g => g.Preset == null);
        foreach (var (preset, art) in Given.ToList())
        {
            if (!vanilla && (art == Employee || art == GovDatabase)) continue;
            var sprite = Draw(art);
            if (sprite != null && preset.desktopIcon != sprite) preset.desktopIcon = sprite;
        }
    }

    private static string VanillaArt(CruncherAppPreset preset)
    {
        var name = preset != null ? ((Object)preset).name : null;
        if (name == null) return null;
        if (name == GovDatabase) return GovDatabase;
        return name.Contains(Employee) ? Employee : null;
    }

    private static void Give(CruncherAppPreset preset, string art)
    {
        var sprite = Draw(art);
        if (sprite == null) return;
        preset.desktopIcon = sprite;
        // Listed once per preset, compared by native pointer; a second call changes its art.
        Given.RemoveAll(g => g.Preset.Pointer == preset.Pointer);
        Given.Add((preset, art));
    }

    private static Sprite Draw(string art)
    {
        if (Made.TryGetValue(art, out var made) && made != null) return made;
        if (!Art.Contains(art)) return null;
        // HideAndDontSave keeps the icons through scene loads, as RetroUi does with its shades.
        var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            name = "DetectiveRoutine_icon_" + art,
            hideFlags = HideFlags.HideAndDontSave,
        };
        // Blank: every pixel clear.
        t.SetPixels(new Color[Size * Size]);
        t.Apply();
        var sprite = Sprite.Create(t, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = t.name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return Made[art] = sprite;
    }
}
