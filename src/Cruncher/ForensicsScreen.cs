using System.Collections.Generic;
using DetectiveRoutine.Cruncher.Retro;

namespace DetectiveRoutine.Cruncher;

/// <summary>
/// What the cruncher's forensics screen shows: the entry field, the evidence chips,
/// the lab queue and its actions.
/// </summary>
internal sealed class ForensicsScreen
{
    public string Subtitle = "";
    public string Input = "";
    public string Format = "";
    public string Status = "";
    public string Hint = "";

    /// <summary>Tooltip text, empty for none.</summary>
    public string Tip = "";

    public bool Cursor;
    public int Length;
    public bool StatusOk;

    /// <summary>The chips to pick from, the picked index (-1 for none), and the text shown when there are none.</summary>
    public readonly List<string> Chips = new List<string>();
    /// <summary>
    /// Should stay −1 or a valid index into Chips.
    /// </summary>
    public int Chip = -1;
    public string NoChips = "";

    public readonly List<LabRow> Queue = new List<LabRow>();
    public readonly List<RetroAction> Actions = new List<RetroAction>();
    /// <summary>
    /// Null when no result is shown.
    /// </summary>
    public string Result;
}
