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
/// page and pencil, a fingerprint, a calendar. The icons are small pixel drawings made here, so
/// they need no files.
/// </summary>
public static class AppIcons
{
    private const string GovDatabase = "GovDatabase";
    // The game's employee directory app; its exact name is matched loosely.
    private const string Employee = "Employee";

    /// <summary>Each icon is Size × Size pixels, drawn with point filtering so it stays crisp.</summary>
    private const int Size = 16;

    private static readonly Dictionary<char, Color> Ink = new()
    {
        ['k'] = new Color(0.13f, 0.13f, 0.17f),   // outline
        ['w'] = new Color(0.95f, 0.95f, 0.92f),   // paper
        ['g'] = new Color(0.72f, 0.72f, 0.75f),   // steel
        ['d'] = new Color(0.42f, 0.42f, 0.47f),   // shade
        ['b'] = new Color(0.14f, 0.26f, 0.66f),   // ink blue
        ['r'] = new Color(0.69f, 0.09f, 0.16f),   // seal red
        ['y'] = new Color(0.85f, 0.63f, 0.13f),   // pencil
        ['n'] = new Color(0.54f, 0.35f, 0.16f),   // wood
    };

    // One string a row, top row first; '.' is clear.
    private static readonly Dictionary<string, string[]> Art = new()
    {
        // An ID badge on its clip: a photo, a name and a blue band.
        [Employee] = new[]
        {
            "......kkkk......",
            ".....kggggk.....",
            "..kkkkkggkkkkk..",
            ".kwwwwwwwwwwwwk.",
            ".kbbbbbbbbbbbbk.",
            ".kwwwwwwwwwwwwk.",
            ".kwkkkkwwwwwwwk.",
            ".kwkddkwkkkkkwk.",
            ".kwkddkwwwwwwwk.",
            ".kwkkkkwkkkkwwk.",
            ".kwwwwwwwwwwwwk.",
            ".kwkkkkkkkkkwwk.",
            ".kwwwwwwwwwwwwk.",
            ".kbbbbbbbbbbbbk.",
            "..kkkkkkkkkkkk..",
            "................",
        },
        // A filing cabinet of three drawers, each with its label and handle.
        [GovDatabase] = new[]
        {
            "..kkkkkkkkkkkk..",
            "..kggggggggggk..",
            "..kgddddddddgk..",
            "..kgdwwwwwwdgk..",
            "..kgddkkkkddgk..",
            "..kgddddddddgk..",
            "..kggggggggggk..",
            "..kgddddddddgk..",
            "..kgdwwwwwwdgk..",
            "..kgddkkkkddgk..",
            "..kgddddddddgk..",
            "..kggggggggggk..",
            "..kgddddddddgk..",
            "..kgdwwwwwwdgk..",
            "..kgddkkkkddgk..",
            "..kkkkkkkkkkkk..",
        },
        // A warrant with a red seal.
        [WarrantsAppInstaller.AppName] = new[]
        {
            "..kkkkkkkkkk....",
            "..kwwwwwwwwkk...",
            "..kwkkkkkkwwkk..",
            "..kwwwwwwwwwwk..",
            "..kwkkkkkkkkwk..",
            "..kwwwwwwwwwwk..",
            "..kwkkkkkkkkwk..",
            "..kwwwwwwwwwwk..",
            "..kwkkkkkwwwwk..",
            "..kwwwwwwwrrrk..",
            "..kwwwwwwrrrrr..",
            "..kwwwwwwrryrr..",
            "..kwwwwwwrrrrr..",
            "..kkkkkkkkrrrk..",
            ".........r...r..",
            "................",
        },
        // A report page with a pencil across it.
        [WarrantsAppInstaller.ReportsName] = new[]
        {
            ".kkkkkkkkkk.....",
            ".kwwwwwwwwk.....",
            ".kwkkkkkkwk.....",
            ".kwwwwwwwwk..kk.",
            ".kwkkkkkkwk.kyyk",
            ".kwwwwwwwwkkyyk.",
            ".kwkkkkkwwkyyk..",
            ".kwwwwwwwkyyk...",
            ".kwkkkkwkyyk....",
            ".kwwwwwkyyk.....",
            ".kwkkkknyk......",
            ".kwwwwknk.......",
            ".kwwwwwkwk......",
            ".kwwwwwwwk......",
            ".kkkkkkkkkk.....",
            "................",
        },
        // A fingerprint, ridges in ink.
        [WarrantsAppInstaller.PrintsName] = new[]
        {
            "................",
            ".....kkkkkk.....",
            "...kkbbbbbbkk...",
            "..kbbwwwwwwbbk..",
            "..kbwbbbbbbwbk..",
            ".kbwbwwwwwwbwbk.",
            ".kbwbwbbbbwbwbk.",
            ".kbwbwbwwbwbwbk.",
            ".kbwbwbwbbwbwbk.",
            ".kbwbwbwbwbwbbk.",
            ".kbwbwbbwbwbwbk.",
            "..kbwbwwbwbwbk..",
            "..kbbwbbwbwbbk..",
            "...kbbwwbbbkk...",
            ".....kkbbkk.....",
            "................",
        },
        // A calendar page: rings, a red header and the days, one of them marked.
        [WarrantsAppInstaller.RosterName] = new[]
        {
            "................",
            "...k..k..k..k...",
            ".kkkkkkkkkkkkkk.",
            ".krrrrrrrrrrrrk.",
            ".krrrrrrrrrrrrk.",
            ".kkkkkkkkkkkkkk.",
            ".kwwkwwkwwkwwwk.",
            ".kwwkwwkwwkwwwk.",
            ".kkkkkkkkkkkkkk.",
            ".kwwkbbkwwkwwwk.",
            ".kwwkbbkwwkwwwk.",
            ".kkkkkkkkkkkkkk.",
            ".kwwkwwkwwkwwwk.",
            ".kwwkwwkwwkwwwk.",
            ".kkkkkkkkkkkkkk.",
            "................",
        },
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
        if (name == null || !Art.ContainsKey(name)) return;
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
        if (!Art.TryGetValue(art, out var rows)) return null;
        // HideAndDontSave keeps the icons through scene loads, as RetroUi does with its shades.
        var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            name = "DetectiveRoutine_icon_" + art,
            hideFlags = HideFlags.HideAndDontSave,
        };
        var pixels = new Color[Size * Size];
        for (int y = 0; y < Size; y++)
        {
            // Texture row 0 is the bottom, so the first string fills the top row.
            string row = rows[Size - 1 - y];
            for (int x = 0; x < Size; x++)
                pixels[y * Size + x] = x < row.Length && Ink.TryGetValue(row[x], out var c) ? c : Color.clear;
        }
        t.SetPixels(pixels);
        t.Apply();
        var sprite = Sprite.Create(t, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = t.name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return Made[art] = sprite;
    }
}
