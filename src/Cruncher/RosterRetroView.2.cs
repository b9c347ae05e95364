/*
 * Shows the duty roster in a paged window drawn over the app. Build hides the app's active
 * children, lays out a tile list, a header, a body and two page bars, sets row, tile and wrap
 * counts from the measured rects, and draws once. Tick redraws at most once a second: Render
 * gathers tiles, picks a screen for the selected tile, splits its lines into pages, and rebuilds
 * only when a signature of the visible content changes. Clicks change selection or page and call
 * Refresh, so the next Tick redraws; Undo destroys the window and reactivates the hidden children.
 */
using System.Collections.Generic;
using System.Linq;
using DetectiveRoutine.Cruncher.Retro;
using DetectiveRoutine.Model;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static DetectiveRoutine.Cruncher.Retro.RetroUi;

#nullable enable

namespace DetectiveRoutine.Cruncher;

/// <summary>
/// The CRUNCHER window in the Windows 3.1 look, built from the framework's own
/// plates so it sits on the same desktop as the apps. Where its contents do not
/// fit in the rows the listing shows, '<' and '>' turn the page; nothing scrolls
/// and nothing leaves the window.
/// </summary>
internal sealed class RosterRetroView
{
    /// <summary>
    /// Sentinel tile keys. Both are negative, so Render treats any `_selected &gt;= 0` as a
    /// person's humanID.
    /// </summary>
    private const int None = -2;
    private const int MyShifts = -1;
    // Tile height and gap are fixed in points, so a taller window reads more
    // tiles rather than handing them more screen than they need.
    private const float TileH = 0.15f;
    private const float TileGap = 0.012f;
    // Where the body frame and the tile list stop above the window bottom; the
    // navs sit in that strip.
    private const float BodyBottom = 0.125f;

    /// <summary>
    /// Children of the app that Build deactivated and Undo turns back on.
    /// </summary>
    private readonly List<GameObject> _hidden = new();
    private readonly RosterApp _app;
    private RectTransform _window = null!;
    private RectTransform _tiles = null!;
    private RectTransform _listNav = null!;
    private RectTransform _header = null!;
    private RectTransform _body = null!;
    private RectTransform _bodyNav = null!;
    private TextMeshProUGUI _subtitle = null!;
    /// <summary>
    /// Defaults only; Build replaces these from the laid-out rects.
    /// </summary>
    private int _rows = 6;
    private int _tilesPerPage = 5;
    private int _wrap = 30;
    /// <summary>
    /// Holds a tile key. While _chosen is false, Render keeps resetting it to the first tile.
    /// </summary>
    private int _selected = None;
    private bool _chosen;
    /// <summary>
    /// Page indices and counts. Render recomputes the counts and clamps the indices against them.
    /// </summary>
    private int _listPage;
    private int _bodyPage;
    private int _bodyPages = 1;
    private int _listPages = 1;
    /// <summary>
    /// Signature of the content last drawn; the empty string forces the next Render to rebuild.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// Unscaled time before which Tick does nothing.
    /// </summary>
    private float _next;

    public RosterRetroView(RosterApp app) => _app = app;

    /// <summary>
    /// Must run before Tick can draw anything, because Render returns early while the region fields
    /// are null.
    /// </summary>
    public void Build(RectTransform root)
    {
        var roomy = _app.transform;
        Height = root.rect.height;
        // Whatever the app shows is taken out of the way, and everything put
        // back on close.
        for (int i = 0; i < roomy.childCount; i++)
        {
            // Only children that are active themselves are recorded, so ones already hidden stay
            // hidden after Undo.
            var child = roomy.GetChild(i).gameObject;
            if (!child.activeSelf) continue;
            _hidden.Add(child);
            child.SetActive(false);
        }

        (_window, _subtitle, var area) = Retro.RetroUi.Window(roomy, "Duty Roster", Exit);
        var host = Rect(_window, "RosterUI", area.Item1, area.Item2, area.Item3, area.Item4);
        // The list column spans the body's height.
        _tiles = Rect(host, "Tiles", 0f, BodyBottom, 0.36f, 1f);
        // The nav strips fill 0 to 0.11, just under BodyBottom at 0.125. The right column starts
        // at 0.37, which leaves a gap after the list's 0.36.
        _listNav = Rect(host, "TilesNav", 0f, 0f, 0.36f, 0.11f);
        _header = Frame(host, "Header", Field, false, 0.37f, 0.79f, 1f, 1f);
        var bodyFrame = Frame(host, "Body", Field, false, 0.37f, BodyBottom, 1f, 0.78f);
        _body = Rect(bodyFrame, "Rows", 0.015f, 0.02f, 0.985f, 0.98f);
        _bodyNav = Rect(host, "BodyNav", 0.37f, 0f, 1f, 0.11f);
        // Rows that fit the body, never fewer than 3. A body 300 high with Size(0.068) of 40 gives
        // 7 rows.
        _rows = Mathf.Max(3, (int)(_body.rect.height / Size(0.068f)));
        // n tiles take n heights and n−1 gaps, so one extra gap is added before dividing. A height
        // of 400, a tile of 60 and a gap of 5 give 405 / 65, which is 6 tiles.
        _tilesPerPage = Mathf.Max(2, (int)((_tiles.rect.height + Size(TileGap)) / Size(TileH + TileGap)));
        // About 60% of the point size per wrapping glyph column, less two
        // columns of slack, so a wrapped row stays inside the frame.
        _wrap = Mathf.Clamp((int)(_body.rect.width / (Size(0.043f) * 0.6f)) - 2, 16, 90);
        if (Plugin.Cfg.DebugLogging.Value)
            Plugin.Log.LogInfo($"[cruncher] roster retro: window {root.rect.width:0.###}×{root.rect.height:0.###}, {_rows} rows, " +
                $"{_tilesPerPage} tiles a page, wrap {_wrap}; hid [{string.Join(", ", _hidden.Select(g => g.name))}]; " +
                $"fonts {FontsText()}");
        // Draws at once. The first Tick then renders again, finds the same signature and stops.
        Render();
    }

    /// <summary>
    /// The window is deactivated before Destroy because Unity only removes it at the end of the
    /// frame. Clearing the field makes a second Undo skip it.
    /// </summary>
    public void Undo()
    {
        if (_window != null)
        {
            _window.gameObject.SetActive(false);
            Object.Destroy(_window.gameObject);
            _window = null!;
        }
        foreach (var child in _hidden)
            if (child != null) child.SetActive(true);
        _hidden.Clear();
    }

    /// <summary>
    /// A render that throws is logged, and the next try waits five seconds instead of one, so the
    /// error is not repeated every second.
    /// </summary>
    public void Tick()
    {
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;
        try { Render(); }
        catch (System.Exception e) { Plugin.Log.LogError($"[cruncher] roster retro: {e}"); _next = Time.unscaledTime + 5f; }
    }

    /// <summary>
    /// Errors from the controller are logged and not passed back into the click that fired them.
    /// </summary>
    private void Exit()
    {
        try { _app.controller?.OnAppExit(); }
        catch (System.Exception e) { Plugin.Log.LogError($"[cruncher] roster retro exit: {e.Message}"); }
    }

    /// <summary>
    /// Redraws on the next Tick rather than inside the click: the signature and the timer are both
    /// reset.
    /// </summary>
    private void Refresh()
    {
        _signature = "";
        _next = 0f;
    }

    /// <summary>
    /// The body page goes back to 0 because the old index belongs to the other screen. Setting
    /// _chosen stops Render from overriding the choice.
    /// </summary>
    private void Select(int key)
    {
        _selected = key;
        _chosen = true;
        _bodyPage = 0;
        Refresh();
    }

    /// <summary>
    /// Clamped to the existing pages, and a turn that lands on the same page is ignored. For
    /// example, "&lt;" on page 0 does nothing.
    /// </summary>
    private void TurnList(int delta)
    {
        var to = Mathf.Clamp(_listPage + delta, 0, Mathf.Max(0, _listPages - 1));
        if (to == _listPage) return;
        _listPage = to;
        Refresh();
    }

    private void TurnBody(int delta)
    {
        var to = Mathf.Clamp(_bodyPage + delta, 0, Mathf.Max(0, _bodyPages - 1));
        if (to == _bodyPage) return;
        _bodyPage = to;
        Refresh();
    }

    private void Render()
    {
        // Returns until Build has created every region.
        if (_tiles == null || _header == null || _body == null || _listNav == null || _bodyNav == null) return;
        var now = SessionData.Instance.gameTime;
        // When not employed, own is null, force is empty and no tiles are made.
        var own = Employment.Employed ? Employment.Division : null;
        // Division owners sort first, then everyone by name.
        var force = own == null ? new List<Human>() : RosterApp.Enforcers()
            .Where(h => RosterApp.IsOwn(h, own)).OrderByDescending(h => h.job.isOwner)
            .ThenBy(h => h.GetCitizenName()).ToList();
        var tiles = new List<Tile>();
        if (Employment.Employed) tiles.Add(new Tile(MyShifts, "Your shifts", ShiftsTileStatus(now)));
        foreach (var h in force) tiles.Add(new Tile(h.humanID, h.GetCitizenName(), TileStatus(h, now)));
        // Until something is chosen, and whenever the chosen entry is no longer
        // in the list, the first tile is shown.
        if (!_chosen || (_selected != None && tiles.All(x => x.Key != _selected)))
            _selected = tiles.Count > 0 ? tiles[0].Key : None;
        var subtitle = own == null ? "" :
            $"{ShortDivision(own.name)} · {force.Count(h => h.isOnDuty)} of {force.Count} on shift";

        var header = new List<string>();
        var lines = new List<RetroUi.Line>();
        // Only non-negative keys are looked up. MyShifts picks the shifts screen, and None or a
        // key with no match falls to the summary.
        var who = _selected >= 0 ? force.FirstOrDefault(h => h.humanID == _selected) : null;
        if (_selected == MyShifts) ShiftsScreen(header, lines, now);
        else if (who != null) PersonScreen(who, header, lines, now);
        else SummaryScreen(header, lines, now);
        var pages = Retro.RetroUi.Pages(lines, _rows);
        _bodyPages = pages.Count;
        // Keeps the page in range after the content shrinks.
        _bodyPage = Mathf.Clamp(_bodyPage, 0, _bodyPages - 1);
        // Ceiling division: 11 tiles at 5 a page make 3 pages, and no tiles still make 1 page.
        _listPages = Mathf.Max(1, (tiles.Count + _tilesPerPage - 1) / _tilesPerPage);
        _listPage = Mathf.Clamp(_listPage, 0, _listPages - 1);
        var shown = tiles.Skip(_listPage * _tilesPerPage).Take(_tilesPerPage).ToList();

        // Only built lines are compared, never the scan model: a rescan that
        // turns up the same people writes the same lines, and rebuilding on
        // every tick would throw away what a click is in the middle of doing.
        var signature = string.Join("\u001f", _selected, _listPage, _listPages, _bodyPage, _bodyPages, subtitle,
            string.Join("\u001e", shown.Select(x => $"{x.Key}:{x.Title}:{x.Status}")),
            string.Join("\u001e", header),
            string.Join("\u001e", pages[_bodyPage].Select(l => $"{l.Kind}:{l.Left}:{l.Right}:{Tag(l.LeftColour)}{Tag(l.RightColour)}")));
        // Fields are joined with control characters so neighbouring texts cannot run together into
        // a matching signature. An unchanged signature returns before anything is destroyed.
        if (signature == _signature) return;
        _signature = signature;
        if (_subtitle != null) _subtitle.text = subtitle;
        // All five regions are emptied and rebuilt from scratch.
        Clear(_tiles);
        Clear(_listNav);
        Clear(_header);
        Clear(_body);
        Clear(_bodyNav);
        for (var i = 0; i < shown.Count; i++) DrawTile(i, shown[i]);
        if (tiles.Count == 0) Label(_tiles, "No one listed", 0.043f, Grey, 0.04f, 0.9f, 0.98f, 1f, TextAlignmentOptions.MidlineLeft);
        Nav(_listNav, _listPage, _listPages, TurnList);
        Header(header);
        Retro.RetroUi.Draw(_body, pages[_bodyPage]);
        Nav(_bodyNav, _bodyPage, _bodyPages, TurnBody);
    }

    /// <summary>
    /// Used in the signature so that a colour change alone forces a redraw.
    /// </summary>
    private static string Tag(UnityEngine.Color c) => Retro.RetroUi.Tag(c);

    private void DrawTile(int index, Tile tile)
    {
        // Heights are fixed in points, against the actual canvas height, so the
        // rows keep their intended size in the middle as well as at the edges,
        // and a taller window adds tiles instead of making each one bigger.
        var canvas = System.Math.Max(1e-4f, _tiles.rect.height);
        // The height is floored at 1e-4 so a rect not yet laid out cannot divide by zero. With a
        // canvas of 400, a tile of 60 and a gap of 5, h is 0.15 and the gap 0.0125, so tile 2
        // spans 0.525 to 0.675.
        var h = Size(TileH) / canvas;
        var gap = Size(TileGap) / canvas;
        var top = 1f - index * (h + gap);
        // A tile past the bottom is squashed at 0 rather than placed below the list.
        var bottom = Mathf.Max(0f, top - h);
        var chosen = tile.Key == _selected;
        var (plate, well) = Framed(_tiles, "Tile", chosen ? Selected : Field, !chosen, 0f, bottom, 1f, top, 0.006f);
        if (chosen) Panel(well, "Marker", Marker, 0f, 0f, 0.025f, 1f);
        Label(well, tile.Title, 0.045f, Ink, 0.05f, 0.5f, 0.97f, 0.95f, TextAlignmentOptions.MidlineLeft, font: CapsFont, size: 0.036000002f);
        Label(well, tile.Status, 0.043f, Grey, 0.05f, 0.05f, 0.97f, 0.5f, TextAlignmentOptions.MidlineLeft, size: 0.032250002f);
        // Copied to a local so each click handler keeps its own tile's key.
        var key = tile.Key;
        Clickable(plate, () => Select(key));
    }

    /// <summary>
    /// Shows up to three lines: the name in caps, then ink, then grey. Any further entries are
    /// ignored.
    /// </summary>
    private void Header(List<string> header)
    {
        var parent = _header;
        if (header.Count > 0) Label(parent, header[0], 0.045f, Ink, 0.025f, 0.66f, 0.975f, 0.98f, TextAlignmentOptions.MidlineLeft, font: CapsFont);
        if (header.Count > 1) Label(parent, header[1], 0.043f, Ink, 0.025f, 0.34f, 0.975f, 0.66f, TextAlignmentOptions.MidlineLeft);
        if (header.Count > 2) Label(parent, header[2], 0.043f, Grey, 0.025f, 0.02f, 0.975f, 0.34f, TextAlignmentOptions.MidlineLeft);
    }

    /// <summary>
    /// Nothing is drawn for a single page. The label is one-based, so page 0 of 3 reads "1 / 3".
    /// </summary>
    private static void Nav(RectTransform parent, int page, int pages, System.Action<int> turn)
    {
        if (pages <= 1) return;
        ButtonAt(parent, "<", () => turn(-1), 0f, 0f, 0.2f, 1f, page == 0, 0.055f, enabled: true);
        ButtonAt(parent, ">", () => turn(1), 0.8f, 0f, 1f, 1f, page >= pages - 1, 0.055f, enabled: true);
        Frame(parent, "Plate", Pale, false, 0.22f, 0f, 0.78f, 1f);
        Label(parent, $"{page + 1} / {pages}", 0.043f, Grey, 0.22f, 0f, 0.78f, 1f, TextAlignmentOptions.Center);
    }

    /// <summary>
    /// The match ignores case. "Central Enforcer Division" becomes "Central" and "North Division"
    /// becomes "North"; a name that is only the suffix stays unchanged.
    /// </summary>
    private static string ShortDivision(string name)
    {
        if (name.EndsWith(" Enforcer Division", System.StringComparison.OrdinalIgnoreCase) &&
            name.Length > " Enforcer Division".Length) return name.Substring(0, name.Length - " Enforcer Division".Length);
        return name.EndsWith(" Division", System.StringComparison.OrdinalIgnoreCase) && name.Length > " Division".Length
            ? name.Substring(0, name.Length - " Division".Length) : name;
    }

    /// <summary>
    /// TextMeshPro rich text: the status is bold, and rest follows after a space, all in the given
    /// colour.
    /// </summary>
    private static string Short(string colour, string status, string? rest = null) =>
        $"<color={colour}><b>{status}</b>{(rest != null ? " " + rest : "")}</color>";

    private static string TileStatus(Human h, float now)
    {
        // Sick adds "till" and a day only when SickLeave has a record for this person.
        var a = RosterApp.ActivityOf(h, now, out var suspect);
        return a switch
        {
            RosterApp.Activity.Wanted => Short("#B0182A", "Suspended", "wanted"),
            RosterApp.Activity.Custody => Short("#B0182A", "In custody"),
            RosterApp.Activity.Arrest => Short("#2343A8", "Arrest team"),
            RosterApp.Activity.Guard => Short("#A85F00", "Guarding scene"),
            RosterApp.Activity.SickLeave => Short("#B0182A", "Sick", SickLeave.Of(h.humanID) is { } l ? "till " + RosterApp.ShortDay(l.Until, now) : null),
            RosterApp.Activity.Patrol => Short("#1C7A35", "On patrol"),
            _ => Short("#5E5E70", "Off duty")
        };
    }

    private static string ShiftsTileStatus(float now)
    {
        // A shift counts as current when now falls in [Start, End) and it is not cancelled. If it
        // is still Scheduled, the tile asks to sign in; otherwise it reads on shift. With no
        // current shift, the earliest future Scheduled one is shown.
        if (Shifts.All.FirstOrDefault(s => now >= s.Start && now < s.End && s.State != Shifts.State.Cancelled) is { } shift)
            return shift.State != Shifts.State.Scheduled
                ? Short("#1C7A35", "On shift", "till " + RosterApp.ShiftHour(shift.End))
                : Short("#B0182A", "Sign in", "till " + RosterApp.ShiftHour(shift.End));
        return Shifts.All.Where(s => s.Start > now && s.State == Shifts.State.Scheduled).OrderBy(s => s.Start).FirstOrDefault() is { } next
            ? Short("#2343A8", "Next", RosterApp.ShortDay(next.Start, now) + " " + RosterApp.ShiftHour(next.Start))
            : Short("#5E5E70", "No shifts");
    }

    private void ShiftsScreen(List<string> header, List<RetroUi.Line> lines, float now)
    {
        header.AddRange(RosterApp.ShiftsHeader(now));
        // A strip line is added whenever the day label changes, so one day's shifts share a strip
        // only if CalendarShifts yields them in a row.
        var shifts = RosterApp.CalendarShifts(now).ToList();
        if (shifts.Count == 0) { lines.Add(RetroUi.Line.TextLine("No shifts on the roster.", "", Grey)); return; }
        string? day = null;
        foreach (var shift in shifts)
        {
            var section = RosterApp.ShortDay(shift.Start, now);
            if (section != day) { lines.Add(RetroUi.Line.StripLine(section)); day = section; }
            var (tone, status) = RosterApp.ShiftState(shift, now);
            var line = RetroUi.Line.TextLine(RosterApp.ShiftHour(shift.Start) + "-" + RosterApp.ShiftHour(shift.End)
                + (shift.Extra ? "+" : ""), "<b>" + status + "</b>", null, Retro.RetroUi.Hex(tone.TrimStart('#')));
            line.Zebra = true;
            lines.Add(line);
        }
        if (shifts.Any(s => s.Extra)) { lines.Add(RetroUi.Line.Gap()); lines.Add(RetroUi.Line.TextLine("+ extra shift", "", Grey)); }
    }

    private void PersonScreen(Human h, List<string> header, List<RetroUi.Line> lines, float now)
    {
        header.Add(h.GetCitizenName());
        header.Add(RosterApp.JobText(h));
        header.Add(RosterApp.OwnSubtitle(h, now));
        lines.Add(RetroUi.Line.StripLine("Assignment"));
        foreach (var detail in RosterApp.OwnDetails(h, now))
            lines.AddRange(Retro.RetroUi.Paragraph(detail, _wrap));
        lines.Add(RetroUi.Line.StripLine("Shift"));
        lines.Add(RetroUi.Line.TextLine("Hours", RosterApp.Hour(h.job.startTimeDecimalHour) + "-" + RosterApp.Hour(h.job.endTimeDecialHour)));
        var days = RosterApp.DayNames(h.job);
        if (days.Length > 0) lines.Add(RetroUi.Line.TextLine("Days", days));
        lines.Add(RetroUi.Line.TextLine("Now", RosterApp.DutyWord(h, now)));
    }

    private void SummaryScreen(List<string> header, List<RetroUi.Line> lines, float now)
    {
        // Empty lines are blank entries, not paragraph breaks.
        var text = new List<string>();
        // ShowSummary fills both the header and the text list.
        RosterApp.ShowSummary(header, text, now);
        foreach (var t in text)
            if (t.Length == 0) lines.Add(RetroUi.Line.Gap());
            else lines.AddRange(Retro.RetroUi.Paragraph(t, _wrap));
    }

    /// <summary>
    /// Key is either a humanID or MyShifts.
    /// </summary>
    private sealed record Tile(int Key, string Title, string Status);
}
