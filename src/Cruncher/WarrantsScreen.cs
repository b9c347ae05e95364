using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using DetectiveRoutine.Cruncher.Retro;
using DetectiveRoutine.Model;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace DetectiveRoutine.Cruncher;

/// <summary>
/// What a warrant is being requested for.
/// </summary>
internal sealed class WarrantForm
{
    /// <summary>
    /// Null when the form carries no stamp.
    /// </summary>
    public (string Text, string Hex)? Stamp;

    public string Title = "";
    public readonly List<RetroUi.Line> Fields = new();

    public readonly List<string> Notes = new();

    public string OperationTitle = "";

    public readonly List<string> Operation = new();
}

/// <summary>What the Warrants window is showing right now.</summary>
internal sealed class WarrantsScreen
{
    /// <summary>
    /// Kept separately from Focused, so the cursor state can change without focus changing.
    /// </summary>
    public bool Cursor;

    public bool Focused;

    public int Filter;

    public string Subtitle = "";
    public string Query = "";
    public readonly List<RetroTile> Tiles = new();
    /// <summary>
    /// -1 means no tile is selected.
    /// </summary>
    public int Selected = -1;
    /// <summary>
    /// Text shown when Tiles is empty.
    /// </summary>
    public string EmptyTiles = "";

    public WarrantForm Form = new();
    public readonly List<RetroAction> Actions = new();

    /// <summary>The page on screen right now.</summary>
    public string PageKey = "";
}
