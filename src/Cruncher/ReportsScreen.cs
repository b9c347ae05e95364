using System;
using System.Collections.Generic;
using TMPro;

namespace DetectiveRoutine.Cruncher;

/// One report, as the app list draws it.
internal sealed record ReportRow(string Title, string Status, float Progress, string BarColour, bool Filed);

/// Everything one screen of the report list paints.
internal sealed class ReportsScreen
{
    /// <summary>
    /// The detail lines drawn on the paper ahead of the body text.
    /// </summary>
    public readonly List<Retro.RetroUi.Line> Fields = new();
    public readonly List<string> Body = new();
    public readonly List<Retro.RetroAction> Actions = new();
    public string Subtitle = "";
    public readonly List<ReportRow> Rows = new();
    /// <summary>
    /// Index into Rows, matched against each row's index when drawing; -1 marks none selected.
    /// </summary>
    public int Selected = -1;
    public string EmptyRows = "";
    /// <summary>
    /// A change of key sends the paper back to its first page.
    /// </summary>
    public string PageKey = "";
    public string Title = "";
}
