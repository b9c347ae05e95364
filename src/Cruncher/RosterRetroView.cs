using System;
using System.Collections.Generic;
using System.Linq;
using DetectiveRoutine.Cruncher.Retro;
using DetectiveRoutine.Model;
using TMPro;
using SOD.Common;
using UnityEngine;
using Object = UnityEngine.Object;
using UI = DetectiveRoutine.Cruncher.Retro.RetroUi;

namespace DetectiveRoutine.Cruncher;

/// <summary>
/// The duty roster on the phone — a smaller copy of the Console's roster in the same
/// language. Tiles down the left, the chosen one's page to the right.
/// </summary>
internal sealed class RosterRetroView
{
    // Sentinels sit below every real humanID.
    private const int None = -2;
    /// <summary>
    /// Render looks up an officer only when _selected &gt;= 0, which is what keeps these sentinels
    /// apart from humanIDs.
    /// </summary>
    private const int MyShifts = -1;
    private const int Standings = -3;

    private readonly RosterApp _app;

    public RosterRetroView(RosterApp app) { _app = app; }

    // Tile height, in screen-relative units.
    private const float TileH = 0.15f;

    // The gap between tiles, where the tiles area ends above its buttons, and the height
    // of the standings button, likewise in screen-relative units.
    private const float TileGap = 0.012f;
    private const float BodyBottom = 0.125f;
    private const float ButtonH = 0.075f;

    private RectTransform _window, _tiles, _listNav, _header, _body, _bodyNav;
    private RectTransform _bodyField;

    // The standings page lays its two tables side by side across the window. Its own
    // panels, so the swap hides and shows rather than rebuilds, and its own wrap count.
    private RectTransform _wideHeader, _wideField, _wideBody, _wideNav;
    private RectTransform _wideField2, _wideBody2;
    private int _wrapWide = 60;
    private TextMeshProUGUI _subtitle;
    private int _rows = 6;              // description rows that fit the body panel
    private int _tilesPerPage = 5;      // tiles that fit the column

    // Everything the view hid on opening, shown again on closing.
    private readonly List<GameObject> _hidden = new();

    // The standings' right-hand table.
    private readonly List<RetroUi.Line> _right = new();

    // What wraps, worked from the body's width.
    private int _wrap = 30;
    private int _selected = None;
    private bool _chosen;
    private int _listPage, _bodyPage = 0;
    private int _bodyPages = 1;
    private int _listPages = 1;
    private string _signature = "";
    private float _next;

    // The page to return to when closing the standings — they close back to whatever
    // was open before them.
    private int _beforeStandings = None;

    public void Build(RectTransform root)
    {
        Transform c = _app.transform;

        RetroUi.Height = root.rect.height;

        // Everything already on the screen is hidden — the view takes the whole window
        // until it closes.
        for (int i = 0; i < c.childCount; i++)
        {
            GameObject child = c.GetChild(i).gameObject;
            // Children that were already hidden are not recorded, so Undo does not reveal them.
            if (!child.activeSelf) continue;
            _hidden.Add(child);
            child.SetActive(false);
        }

        (RectTransform win, TextMeshProUGUI subtitle, (float l, float b, float r, float t) body) =
            RetroUi.Window(c, "Duty Roster", Exit);
        _window = win;
        _subtitle = subtitle;

        RectTransform area = RetroUi.Rect(win, "RosterUI", body.l, body.b, body.r, body.t);
        _tiles = RetroUi.Rect(area, "Tiles", 0f, BodyBottom, 0.36f, 1f);
        _listNav = RetroUi.Rect(area, "TilesNav", 0f, 0f, 0.36f, 0.11f);
        _header = RetroUi.Frame(area, "Header", RetroUi.Field, false, 0.37f, 0.79f, 1f, 1f);
        _bodyField = RetroUi.Frame(area, "Body", RetroUi.Field, false, 0.37f, BodyBottom, 1f, 0.78f);
        _body = RetroUi.Rect(_bodyField, "Rows", 0.015f, 0.02f, 0.985f, 0.98f);
        _bodyNav = RetroUi.Rect(area, "BodyNav", 0.37f, 0f, 1f, 0.11f);

        // The same window again for the side-by-side standings: a header across the top,
        // the body split in two, and its own page buttons. The swap hides one set of
        // panels and shows the other, so nothing rebuilds.
        _wideHeader = RetroUi.Frame(area, "WideHeader", RetroUi.Field, false, 0f, 0.79f, 1f, 1f);
        _wideField = RetroUi.Frame(area, "WideBody", RetroUi.Field, false, 0f, BodyBottom, 0.495f, 0.78f);
        _wideBody = RetroUi.Rect(_wideField, "Rows", 0.02f, 0.02f, 0.98f, 0.98f);
        _wideField2 = RetroUi.Frame(area, "WideBody2", RetroUi.Field, false, 0.505f, BodyBottom, 1f, 0.78f);
        _wideBody2 = RetroUi.Rect(_wideField2, "Rows", 0.02f, 0.02f, 0.98f, 0.98f);
        _wideNav = RetroUi.Rect(area, "WideNav", 0.505f, 0f, 1f, 0.11f);

        // For example, a body 340 high with rows of 34 gives 10 rows. There are never fewer than
        // 3.
        _rows = Math.Max(3, (int)(_body.rect.height / RetroUi.Size(RetroUi.RowH)));

        // The standings button takes its height and a gap from the column when it shows.
        float ownRow = Employment.Employed && Ratings.Enabled ? RetroUi.Size(ButtonH + TileGap) : 0f;
        // One gap is added back because n tiles have only n-1 gaps between them. For example, a
        // column of 800 with tiles of 150 and gaps of 12 gives (800+12)/162 = 5 tiles, taking
        // 5×150 + 4×12 = 798. There are never fewer than 2 tiles.
        _tilesPerPage = Math.Max(2, (int)
            ((_tiles.rect.height - ownRow + RetroUi.Size(TileGap)) / RetroUi.Size(TileH + TileGap)));

        // Characters per line, derived from the room and the font size. A glyph averages
        // about 0.6 of the font size; two characters are left spare for the indent and padding.
        _wrapWide = Math.Clamp((int)(_wideBody.rect.width / (RetroUi.Size(RetroUi.Text) * 0.6f)) - 2, 16, 120);
        _wrap = Math.Clamp((int)(_body.rect.width / (RetroUi.Size(RetroUi.Text) * 0.6f)) - 2, 16, 90);

        if (Plugin.Cfg.DebugLogging.Value)
            Plugin.Log.LogInfo(
                $"[cruncher] roster retro: window {root.rect.width:0.###}×{root.rect.height:0.###}, " +
                $"{_rows} rows, {_tilesPerPage} tiles a page, wrap {_wrap}; hid [{string.Join(", ", _hidden.Select(g => g.name))}]; " +
                $"fonts {RetroUi.FontsText()}");

        Render();
    }

    // Put the desktop back the way the app opened it.
    public void Undo()
    {
        if (_window != null)
        {
            // Destroy takes effect at the end of the frame; deactivating first takes the window
            // off screen at once.
            _window.gameObject.SetActive(false);
            Object.Destroy(_window.gameObject);
            _window = null;
        }

        foreach (GameObject g in _hidden)
            if (g != null) g.SetActive(true);
        // Cleared so a second Undo shows nothing again.
        _hidden.Clear();
    }

    public void Tick()
    {
        // Unscaled time keeps the roster updating while the game is paused.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;

        try
        {
            Render();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[cruncher] roster retro: {ex}");
            // After a failure the next try waits five seconds, so a repeating error does not flood
            // the log every second.
            _next = Time.unscaledTime + 5f;
        }
    }

    // The standings and the page that was open swap places with their trigger.
    private void ToggleStandings()
    {
        if (_selected == Standings)
        {
            // Opened from nothing chosen, closing ends the choosing. Otherwise the
            // standings close back to the page that was open.
            if (_beforeStandings == None)
            {
                _chosen = false;
                _bodyPage = 0;
                Refresh();
                return;
            }

            // If that officer is no longer listed, Render falls back to the default choice.
            Select(_beforeStandings);
            return;
        }

        _beforeStandings = _selected;
        Select(Standings);
    }

    private void Exit()
    {
        try
        {
            _app.controller?.OnAppExit();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[cruncher] roster retro exit: {ex.Message}");
        }
    }

    private void Refresh()
    {
        // An empty signature never matches, so the next render redraws. A zero _next lets the next
        // Tick render at once rather than within the second.
        _signature = "";
        _next = 0f;
    }

    private void Select(int key)
    {
        _selected = key;
        _chosen = true;
        _bodyPage = 0;
        Refresh();
    }

    private void TurnList(int delta)
    {
        int page = Math.Clamp(_listPage + delta, 0, Math.Max(0, _listPages - 1));
        if (page == _listPage) return;
        _listPage = page;
        Refresh();
    }

    private void TurnBody(int delta)
    {
        int page = Math.Clamp(_bodyPage + delta, 0, Math.Max(0, _bodyPages - 1));
        if (page == _bodyPage) return;
        _bodyPage = page;
        Refresh();
    }

    private void Render()
    {
        if (_tiles == null || _header == null || _body == null || _listNav == null || _bodyNav == null)
            return;

        float now = SessionData.Instance.gameTime;

        // The division's officers, captain first, then by name; empty without a division.
        Company own = Employment.Employed ? Employment.Division : null;

        List<Human> enforcers = own == null
            ? new List<Human>()
            : RosterApp.Enforcers().Where(h => RosterApp.IsOwn(h, own))
                .OrderByDescending(h => h.job.isOwner).ThenBy(h => h.GetCitizenName()).ToList();

        List<Tile> tiles = new();
        bool player = CruncherUser.IsPlayer(_app.controller);

        // For the player, their own page leads.
        if (Employment.Employed && player)
            tiles.Add(new Tile(MyShifts, "Your shifts", ShiftsTileStatus(now)));

        List<Ratings.Standing>? table = Employment.Employed && Ratings.Enabled ? Ratings.Table() : null;

        // No score and no previous score for anyone means nothing has been graded yet.
        bool noStandings = table == null ||
                           table.All(s => Math.Abs(s.Score) < 0.001f && Math.Abs(s.Before) < 0.001f);
        // RankOf reads a rank from list position, so this sort must happen before StandingsScreen.
        // Ties on score go to the higher DivisionWeek.
        if (table != null)
            table = table
                .OrderByDescending(s => s.Score).ThenByDescending(s => Ratings.DivisionWeek(s.Division)).ToList();

        foreach (Human h in enforcers)
            tiles.Add(new Tile(h.humanID, h.GetCitizenName(), TileStatus(h, now)));

        // Without a table or a division the standings have nothing to show; choose afresh.
        if (_selected == Standings && (table == null || own == null)) _chosen = false;

        // Re-pick when nothing was chosen, or when the chosen officer has left the tiles. None and
        // Standings are not tile keys, so they are exempt from the "left" test. _chosen stays
        // false after this automatic pick, so the default is worked out again on every render
        // until a tile is clicked.
        if (!_chosen || (_selected != None && _selected != Standings && tiles.All(x => x.Key != _selected)))
        {
            int me = CruncherUser.Current(_app.controller)?.humanID ?? None;
            // Someone other than the player gets their own officer tile if it is listed. The
            // player gets the first tile, which is "Your shifts" while employed. With no tiles,
            // None leads to the summary.
            _selected = !player && tiles.Any(x => x.Key == me)
                ? me
                : tiles.Count > 0 ? tiles[0].Key : None;
        }

        string subtitle = own == null
            ? ""
            : $"{ShortDivision(own.name)} · {enforcers.Count(h => h.isOnDuty)} of {enforcers.Count} on shift";

        List<string> header = new();
        List<RetroUi.Line> lines = new();
        Human? chosen = _selected >= 0 ? enforcers.FirstOrDefault(h => h.humanID == _selected) : null;

        if (_selected == MyShifts)
            ShiftsScreen(header, lines, now);
        else if (_selected == Standings && table != null && own != null)
            StandingsScreen(table, own, noStandings, header, lines, _right, now);
        else if (chosen != null)
            PersonScreen(chosen, header, lines, now);
        else
            SummaryScreen(header, lines, now);

        List<List<RetroUi.Line>> pages = RetroUi.Pages(lines, _rows);

        // The standings' right-hand table. Side by side, the left table stands beside every
        // page of the right; otherwise the right is padded with empty pages to match the left.
        bool sideBySide = _selected == Standings && table != null && own != null;
        List<List<RetroUi.Line>> rpages = sideBySide
            ? RetroUi.Pages(_right, _rows)
            : new List<List<RetroUi.Line>> { new() };

        if (sideBySide)
            pages = Enumerable.Repeat(pages[0], rpages.Count).ToList();
        else
            while (rpages.Count < pages.Count)
                rpages.Add(new List<RetroUi.Line>());

        _bodyPages = pages.Count;
        _bodyPage = Math.Clamp(_bodyPage, 0, _bodyPages - 1);
        // Ceiling division: 7 tiles at 5 a page gives 2 pages. With 0 tiles the result is 1 page.
        _listPages = Math.Max(1, (tiles.Count + _tilesPerPage - 1) / _tilesPerPage);
        // Keeps the page in range when the list shrinks.
        _listPage = Math.Clamp(_listPage, 0, _listPages - 1);

        List<Tile> page = tiles.Skip(_listPage * _tilesPerPage).Take(_tilesPerPage).ToList();

        // Unit and record separator characters split the fields, since they are unlikely to occur
        // in names or text, so neighbouring fields cannot run together into a false match. Only
        // what is drawn goes in: the visible page of tiles and the visible body page, left and
        // right.
        string signature = string.Join("\x1F",
            _selected, _listPage, _listPages, _bodyPage, _bodyPages, subtitle,
            string.Join("\x1E", page.Select(x => $"{x.Key}:{x.Title}:{x.Status}")),
            string.Join("\x1E", header),
            string.Join("\x1E", pages[_bodyPage].Concat(rpages[_bodyPage])
                .Select(l => $"{l.Kind}:{l.Left}:{l.Right}:{Tag(l.LeftColour)}{Tag(l.RightColour)}")));

        // Nothing visible changed, so the clear-and-rebuild below is skipped. Together with the
        // one-second tick, a steady roster is not redrawn at all.
        if (signature == _signature) return;
        _signature = signature;

        if (_subtitle != null) _subtitle.text = subtitle;

        // The standings page spreads its two tables across the whole window; every other
        // page keeps the tiles beside the body.
        bool wide = _selected == Standings && _wideHeader != null && _wideBody != null && _wideNav != null
                    && _wideField != null;

        // Header and body are inner rects; Outer hides the visible frame around them as well, not
        // only the inner rect.
        foreach (Transform f in new[] { _tiles, _listNav, Outer(_header), Outer(_bodyField), _bodyNav })
            f?.gameObject.SetActive(!wide);
        foreach (Transform f in new[] { Outer(_wideHeader), Outer(_wideField), Outer(_wideField2), _wideNav })
            f?.gameObject.SetActive(wide);

        // Two tables side by side, and a back button in the header.
        if (wide)
        {
            RetroUi.Clear(_wideHeader); RetroUi.Clear(_wideBody); RetroUi.Clear(_wideBody2); RetroUi.Clear(_wideNav);
            // Stops short of 0.80, where the Back button starts.
            Header(_wideHeader, header, 0.78f);  // leaves room for the button
            RetroUi.ButtonAt(_wideHeader, "Back", ToggleStandings, 0.80f, 0.50f, 0.985f, 0.95f, size: 0.045f);

            RetroUi.Draw(_wideBody, pages[_bodyPage]);
            RetroUi.Draw(_wideBody2, rpages[_bodyPage]);

            Nav(_wideNav, _bodyPage, _bodyPages, TurnBody);
            // The narrow panels keep their old contents while hidden. They are cleared before
            // being drawn again.
            return;
        }

        RetroUi.Clear(_tiles);
        RetroUi.Clear(_listNav);
        RetroUi.Clear(_header);
        RetroUi.Clear(_body);
        RetroUi.Clear(_bodyNav);

        for (int i = 0; i < page.Count; i++)
            DrawTile(i, page[i]);

        if (tiles.Count == 0)
            RetroUi.Label(_tiles, "No one listed", 0.043f, RetroUi.Grey, 0.04f, 0.9f, 0.98f, 1f,
                align: TextAlignmentOptions.Left);

        if (table != null && own != null) StandingsButton();

        Nav(_listNav, _listPage, _listPages, TurnList);

        Header(_header, header, 0.975f);
        RetroUi.Draw(_body, pages[_bodyPage]);
        Nav(_bodyNav, _bodyPage, _bodyPages, TurnBody);
    }

    // The visible panel around a bare inner rect.
    private static Transform? Outer(RectTransform field) => field == null ? null : field.parent;

    // Pinned to the bottom of the tiles area, a fixed height measured against this window.
    private void StandingsButton()
    {
        // Guards against division by zero before layout gives the area a height. top is capped so
        // the button never exceeds the area.
        float height = Math.Max(0.0001f, _tiles.rect.height);
        float top = Math.Min(1f, RetroUi.Size(ButtonH) / height);
        RetroUi.ButtonAt(_tiles, "Standings", ToggleStandings, 0f, 0f, 1f, top, size: 0.045f);
    }

    private static string Tag(Color c) => RetroUi.Tag(c);

    private void DrawTile(int index, Tile tile)
    {
        float height = Math.Max(0.0001f, _tiles.rect.height);
        float h = RetroUi.Size(TileH) / height;
        float gap = RetroUi.Size(TileGap) / height;

        // Positions are fractions of the column, counted from the top. For example, with a height
        // of 800, h = 0.15 and gap = 0.015, tile 2 spans 0.52 to 0.67.
        float ti = 1f - index * (h + gap);
        float tb = Math.Max(0f, ti - h);

        // The chosen tile lies flat on the selected colour; the others stand raised. A tile
        // that would overrun the column bottoms out at its floor.

        bool active = tile.Key == _selected;
        var (frame, inner) = RetroUi.Framed(_tiles, "Tile", active ? RetroUi.Selected : RetroUi.Field,
            raised: !active, 0f, tb, 1f, ti, 0.006f);

        // A margin marker on the chosen tile, within the frame.
        if (active)
            RetroUi.Panel(inner, "Marker", RetroUi.Marker, 0f, 0f, 0.025f, 1f);

        RetroUi.Label(inner, tile.Title, 0.045f, RetroUi.Ink, 0.05f, 0.5f, 0.97f, 0.95f,
            TextAlignmentOptions.Left, RetroUi.CapsFont, 0.045f * 0.8f);
        RetroUi.Label(inner, tile.Status, 0.043f, RetroUi.Grey, 0.05f, 0.05f, 0.97f, 0.5f,
            TextAlignmentOptions.Left, null, 0.043f * 0.75f);

        int key = tile.Key;
        RetroUi.Clickable(frame, () => Select(key));
    }

    // The page's title and the two lines under it.
    private static void Header(RectTransform f, List<string> header, float right)
    {
        if (header.Count > 0)
            RetroUi.Label(f, header[0], 0.045f, RetroUi.Ink, 0.025f, 0.66f, right, 0.98f,
                align: TextAlignmentOptions.Left, font: RetroUi.CapsFont);
        if (header.Count > 1)
            RetroUi.Label(f, header[1], 0.043f, RetroUi.Ink, 0.025f, 0.34f, right, 0.66f,
                align: TextAlignmentOptions.Left);
        if (header.Count > 2)
            RetroUi.Label(f, header[2], 0.043f, RetroUi.Grey, 0.025f, 0.02f, right, 0.34f,
                align: TextAlignmentOptions.Left);
    }

    // Page buttons either side of a plate with the page count.
    private static void Nav(RectTransform a, int page, int pages, Action<int> turn)
    {
        if (pages <= 1) return;

        RetroUi.ButtonAt(a, "<", () => turn(-1), 0f, 0f, 0.20f, 1f, page == 0, size: 0.055f);
        RetroUi.ButtonAt(a, ">", () => turn(1), 0.80f, 0f, 1f, 1f, page >= pages - 1, size: 0.055f);

        RetroUi.Frame(a, "Plate", RetroUi.Pale, false, 0.22f, 0f, 0.78f, 1f);
        RetroUi.Label(a, $"{page + 1} / {pages}", 0.043f, RetroUi.Grey, 0.22f, 0f, 0.78f, 1f,
            align: TextAlignmentOptions.Center);
    }

    // A division's name without its " Enforcer Division" or " Division" ending. Names
    // sometimes come in all capitals, so the shedding is case-blind.
    private static string ShortDivision(string name)
    {
        // The longer ending is tested first; otherwise "X Enforcer Division" would leave "X
        // Enforcer". The length test keeps a name that is only the ending from becoming empty.
        if (name.EndsWith(" Enforcer Division", StringComparison.OrdinalIgnoreCase) &&
            name.Length > " Enforcer Division".Length)
            return name[..^" Enforcer Division".Length];

        // 9 is the length of " Division".
        return name.EndsWith(" Division", StringComparison.OrdinalIgnoreCase) && name.Length > 9
            ? name[..^9]
            : name;
    }

    // The tile's second line, coloured. The word is what is read first, and it leads.
    private static string Short(string colour, string status, string? rest = null) =>
        $"<color={colour}><b>{status}</b>{(rest != null ? " " + rest : "")}</color>";

    private static string TileStatus(Human h, float now)
    {
        RosterApp.Activity a = RosterApp.ActivityOf(h, now, out _);

        switch (a)
        {
            case RosterApp.Activity.Wanted:
                return Short("#B0182A", "Suspended", "wanted");
            case RosterApp.Activity.Custody:
                return Short("#B0182A", "In custody");
            case RosterApp.Activity.Arrest:
                return Short("#2343A8", "Arrest team");
            case RosterApp.Activity.Guard:
                return Short("#A85F00", "Guarding scene");
            case RosterApp.Activity.SickLeave:
                SickLeave.Leave leave = SickLeave.Of(h.humanID);
                return Short("#B0182A", "Sick", leave != null ? "till " + RosterApp.ShortDay(leave.Until, now) : null);
            case RosterApp.Activity.Patrol:
                return Short("#1C7A35", "On patrol");
            default:
                // Every activity not listed above, off duty included, lands here. Being at their
                // own address adds "in office".
                if (!Employment.IsOwn(h.currentGameLocation?.thisAsAddress))
                    return Short("#5E5E70", "Off duty");
                return Short("#5E5E70", "Off duty", "in office");
        }
    }

    private static string ShiftsTileStatus(float now)
    {
        // Start is inclusive and end exclusive, so a shift ending now no longer counts. Any state
        // other than Scheduled or Cancelled reads as on shift.
        Shifts.Shift? current = Shifts.All.FirstOrDefault(s =>
            now >= s.Start && now < s.End && s.State != Shifts.State.Cancelled);

        if (current != null)
            return current.State != Shifts.State.Scheduled
                ? Short("#1C7A35", "On shift", "till " + RosterApp.ShiftHour(current.End))
                : Short("#B0182A", "Sign in", "till " + RosterApp.ShiftHour(current.End));

        // Only scheduled shifts strictly in the future count, and the earliest one wins.
        Shifts.Shift? next = Shifts.All
            .Where(s => s.Start > now && s.State == Shifts.State.Scheduled)
            .OrderBy(s => s.Start).FirstOrDefault();

        return next == null
            ? Short("#5E5E70", "No shifts")
            : Short("#2343A8", "Next", RosterApp.ShortDay(next.Start, now) + " " + RosterApp.ShiftHour(next.Start));
    }

    /// <summary>
    /// Ranks are 1-based; a division not in the table gives 0.
    /// </summary>
    private static int RankOf(List<Ratings.Standing> table, Company division) =>
        table.FindIndex(s => s.Division.companyID == division.companyID) + 1;

    private static int RankBefore(List<Ratings.Standing> table, Company division)
    {
        // 0 means no previous ranking, and the header then reports no movement.
        if (table.All(s => Math.Abs(s.Before) < 0.001f)) return 0;

        // The sort is stable, so divisions tied on Before keep their current order.
        return table.OrderByDescending(s => s.Before).ToList()
            .FindIndex(s => s.Division.companyID == division.companyID) + 1;
    }

    private static string Ordinal(int n)
    {
        string s = n.ToString();
        int t = n % 100;
        // 11 to 13 take "th" in any hundred: 11th, 112th, but 21st and 102nd.
        string suffix = t is >= 11 and <= 13 ? "th" : (n % 10) switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ => "th"
        };
        return s + suffix;
    }

    // A week's change, always signed.
    private static string Points(float p) => p.ToString("+0.0;-0.0;0.0");

    // The leaderboard, passed in rank order, with the own division marked; the division's
    // people go to the right-hand table.
    private void StandingsScreen(List<Ratings.Standing> table, Company own, bool noStandings,
        List<string> header, List<RetroUi.Line> lines, List<RetroUi.Line> right, float now)
    {
        // _right outlives this call, so it is emptied before refilling. It is read only while the
        // standings are shown.
        right.Clear();
        int rank = RankOf(table, own);
        int before = RankBefore(table, own);
        header.Add("Division standings");

        // With nothing graded yet the rank is only this week's so far; otherwise it says
        // how it moved.
        header.Add(noStandings
            ? $"{ShortDivision(own.name)}: {Ordinal(rank)} of {table.Count} so far this week"
            : $"{ShortDivision(own.name)}: {Ordinal(rank)} of {table.Count}" +
              (before == 0 ? "" : before == rank ? ", no change" : ", " + (before > rank ? "up" : "down") + " from " + Ordinal(before)));

        float next = Ratings.NextRoll(now);
        // A negative time from NextRoll is shown as "in a week".
        header.Add("Next standings: " + (next < 0f ? "in a week" : RosterApp.ShortDay(next, now) + " " + RosterApp.ShiftHour(next)) +
                   " · small: this week");

        lines.Add(RetroUi.Line.StripLine("Divisions"));

        for (int i = 0; i < table.Count; i++)
        {
            Ratings.Standing s = table[i];
            bool own_ = s.Division.companyID == own.companyID;
            string name = $"{i + 1}. {ShortDivision(s.Division.name)}";
            string score = Score(s.Score, Ratings.DivisionWeek(s.Division));
            RetroUi.Line row = RetroUi.Line.TextLine(name, score, own_ ? RetroUi.Blue : null, own_ ? RetroUi.Blue : RetroUi.Ink);
            row.Zebra = true;
            lines.Add(row);
        }

        Ratings.Standing chosen = table.First(s => s.Division.companyID == own.companyID);

        right.Add(RetroUi.Line.StripLine("In " + ShortDivision(own.name)));

        // Everyone in the division by score, the player named "You" and marked; the
        // captain last, in grey.
        Player me = Player.Instance;
        List<(Human p, float score, float week)> weekly = chosen.People
            .OrderByDescending(p => p.Item2).ThenByDescending(p => Ratings.WeekOf(p.Item1.humanID)).ToList();

        for (int i = 0; i < weekly.Count; i++)
        {
            (Human h, float score, float week) = weekly[i];
            bool me_ = me != null && h.humanID == me.humanID;
            string name = $"{i + 1}. {(me_ ? "You" : CaseMail.Surname(h))}";
            string rest = Score(score, Ratings.WeekOf(h.humanID));
            RetroUi.Line row = RetroUi.Line.TextLine(name, rest, me_ ? RetroUi.Blue : null,
                me_ ? RetroUi.Blue : RetroUi.Ink);
            row.Zebra = true;
            right.Add(row);
        }

        if (chosen.Captain != null)
            right.Add(RetroUi.Line.TextLine("Capt. " + CaseMail.Surname(chosen.Captain),
                Score(chosen.CaptainScore, Ratings.WeekOf(chosen.Captain.humanID)),
                RetroUi.Grey, RetroUi.Grey));
    }

    // The score in bold, the week's change small after it: green for a gain, red for a loss.
    private static string Score(float score, float week)
    {
        // Changes are printed to one decimal, so anything within ±0.05 reads as nothing and stays
        // grey.
        string colour = week > 0.05f ? "#1C7A35" : week < -0.05f ? "#B0182A" : "#5E5E70";
        return $"<b>{score:0.0}</b> <size=80%><color={colour}>{Points(week)}</color></size>";
    }

    private void ShiftsScreen(List<string> header, List<RetroUi.Line> lines, float now)
    {
        header.AddRange(RosterApp.ShiftsHeader(now));

        TaskBlock(lines, now);

        var shifts = RosterApp.CalendarShifts(now).ToList();
        if (shifts.Count == 0)
        {
            lines.Add(RetroUi.Line.TextLine("No shifts on the roster.", "", RetroUi.Grey));
            return;
        }

        string? day = null;
        foreach (Shifts.Shift s in shifts)
        {
            string d = RosterApp.ShortDay(s.Start, now);
            // A strip is added whenever the day label differs from the previous row's, so one
            // day's shifts must come in together.
            if (d != day)
            {
                lines.Add(RetroUi.Line.StripLine(d));
                day = d;
            }

            var (colour, status) = RosterApp.ShiftState(s, now);
            RetroUi.Line row = RetroUi.Line.TextLine(
                RosterApp.ShiftHour(s.Start) + "-" + RosterApp.ShiftHour(s.End) + (s.Extra ? "+" : ""),
                "<b>" + status + "</b>",
                rightColour: RetroUi.Hex(colour.TrimStart('#')));
            row.Zebra = true;
            lines.Add(row);
        }

        if (shifts.Any(s => s.Extra))
        {
            lines.Add(RetroUi.Line.Gap());
            lines.Add(RetroUi.Line.TextLine("+ extra shift", "", RetroUi.Grey));
        }
    }

    // The captain's assignments under a strip, each with its progress and when it is due.
    private void TaskBlock(List<RetroUi.Line> lines, float now)
    {
        if (!Tasks.Enabled || Tasks.Active.Count == 0) return;

        lines.Add(RetroUi.Line.StripLine(Tasks.Active.Count == 1 ? "Captain's assignment" : "Captain's assignments"));

        foreach (Tasks.Assignment task in Tasks.Active)
        {
            lines.AddRange(RetroUi.Paragraph(Tasks.Label(task), _wrap));

            RetroUi.Line progress = task.Type == Tasks.Type.Canvass
                ? RetroUi.Line.BarLine(Tasks.ProgressText(task), "residents asked",
                    RetroUi.Blue, Tasks.Fraction(task), RetroUi.Blue)
                : RetroUi.Line.TextLine("Summons", Tasks.ProgressText(task),
                    RetroUi.Grey, task.Done ? RetroUi.Green : RetroUi.Blue);
            // The progress and due rows stay with the task's label when the lines are split into
            // pages.
            progress.KeepWithPrevious = true;
            lines.Add(progress);

            // Overdue tasks give a negative difference, so they are amber too.
            bool soon = task.DueAt - now < 24f;
            RetroUi.Line due = RetroUi.Line.TextLine("Due", RosterApp.ShortDay(task.DueAt, now) + " " + RosterApp.ShiftHour(task.DueAt),
                RetroUi.Grey, soon ? RetroUi.Amber : RetroUi.Grey);
            due.KeepWithPrevious = true;
            lines.Add(due);
        }

        lines.Add(RetroUi.Line.Gap());
    }

    // An officer's page: what they are doing, their case and their shift.
    private void PersonScreen(Human h, List<string> header, List<RetroUi.Line> lines, float now)
    {
        header.Add(h.GetCitizenName());
        header.Add(RosterApp.JobText(h));
        header.Add(RosterApp.OwnSubtitle(h, now));

        // What they are doing comes before when they work — the same order the
        // Console's page uses.
        RosterApp.Activity activity = RosterApp.ActivityOf(h, now, out _);

        // Off duty and patrol have no assignment to describe.
        if (activity != RosterApp.Activity.OffDuty && activity != RosterApp.Activity.Patrol)
        {
            lines.Add(RetroUi.Line.StripLine("Assignment"));
            foreach (string d in RosterApp.OwnDetails(h, now)) lines.AddRange(RetroUi.Paragraph(d, _wrap));
        }

        CaseScreen(h, lines, now);

        lines.Add(RetroUi.Line.StripLine("Shift"));

        lines.Add(RetroUi.Line.TextLine("Hours", RosterApp.Hour(h.job.startTimeDecimalHour) +
                                                 "-" + RosterApp.Hour(h.job.endTimeDecialHour)));

        string days = RosterApp.DayNames(h.job);
        if (days.Length > 0)
            lines.Add(RetroUi.Line.TextLine("Days", days));

        lines.Add(RetroUi.Line.TextLine("Now", RosterApp.DutyWord(h, now)));
    }

    // Cases on a person's page: the captain sees the division's open cases and recent
    // closures; an officer sees their own case, what is next and what they closed.
    private void CaseScreen(Human h, List<RetroUi.Line> lines, float now)
    {
        if (!Plugin.Cfg.CasesEnabled.Value) return;

        if (h.job.isOwner)
        {
            // Sorting by Id gives the rows a fixed order between renders, so the signature does
            // not change when nothing has.
            var cases = DivisionCases.Open(h.job.employer.companyID).OrderBy(c => c.Id).ToList();
            lines.Add(RetroUi.Line.StripLine($"Division cases · {cases.Count} open"));

            if (cases.Count == 0)
                lines.Add(RetroUi.Line.TextLine("Nothing open.", "", RetroUi.Grey));

            foreach (DivisionCases.Case c in cases)
            {
                int percent = Mathf.RoundToInt(DivisionCases.Fraction(c) * 100f);
                Human owner = Arrests.HumanById(c.OwnerId);
                string name = owner == null ? "unassigned" : CaseMail.Surname(owner);
                // The person carrying the case and how it stands, in the state's colour.
                AddCaseRow(lines, DivisionCases.ShortOf(c), c.Claimed ? $"{name} · with {RosterApp.HelpingWho()}" :
                    c.IsStalled ? $"{name} · stuck" : $"{name} · {percent}%",
                    c.Claimed ? RetroUi.Blue : c.IsStalled ? RetroUi.Amber : RetroUi.Grey);
            }

            foreach (DivisionCases.Case c in RosterApp.RecentClosed(h.job.employer.companyID, now))
            {
                Human? closer = Arrests.HumanById(c.ClosedBy);
                AddCaseRow(lines, DivisionCases.ShortOf(c),
                    (closer is not null ? CaseMail.Surname(closer) : "someone") + " · closed " + RosterApp.ShortDay(c.ClosedAt, now),
                    RetroUi.Green, RetroUi.Green);
            }

            return;
        }

        lines.Add(RetroUi.Line.StripLine("Case"));

        DivisionCases.Case? current = DivisionCases.CurrentOf(h.humanID);

        if (current == null)
            lines.Add(RetroUi.Line.TextLine("No case assigned.", "", RetroUi.Grey));
        else
        {
            foreach (RetroUi.Line title in RetroUi.Paragraph(DivisionCases.TitleOf(current), _wrap))
                lines.Add(title);

            int percent = Mathf.RoundToInt(DivisionCases.Fraction(current) * 100f);
            RetroUi.Line progressBar = RetroUi.Line.BarLine(percent + "%",
                current.IsStalled ? "stuck" : "in progress",
                current.IsStalled ? RetroUi.Amber : RetroUi.Blue,
                DivisionCases.Fraction(current), current.IsStalled ? RetroUi.Amber : RetroUi.Blue);
            progressBar.KeepWithPrevious = true;
            lines.Add(progressBar);

            RetroUi.Line setbacksLine = RetroUi.Line.TextLine("Setbacks", $"{current.Setbacks} / {DivisionCases.SetbackSize}",
                RetroUi.Grey, current.Setbacks >= DivisionCases.SetbackSize - 2 ? RetroUi.Amber : RetroUi.Grey);
            setbacksLine.KeepWithPrevious = true;
            lines.Add(setbacksLine);

            if (current.Claimed && Tasks.ForCase(current.Id) != null)
            {
                RetroUi.Line helping = RetroUi.Line.TextLine(HelpingText(), "", RetroUi.Blue);
                helping.KeepWithPrevious = true;
                lines.Add(helping);
            }
        }

        // The current case is already shown above and is left out here.
        foreach (DivisionCases.Case other in DivisionCases.OwnedBy(h.humanID).Where(c => current == null || c.Id != current.Id))
            lines.Add(RetroUi.Line.TextLine("Next", DivisionCases.ShortOf(other), RetroUi.Grey));

        foreach (DivisionCases.Case closed in DivisionCases.ClosedBy(h.humanID))
            lines.Add(RetroUi.Line.TextLine(DivisionCases.ShortOf(closed), "closed " + RosterApp.ShortDay(closed.ClosedAt, now),
                null, RetroUi.Green));
    }

    private static string HelpingText()
    {
        string surname = CaseMail.PlayerSurname();
        // With no player surname the line addresses the reader directly.
        return surname.Length > 0 ? $"Detective {surname} is helping" : "You're helping";
    }

    // A case listed: its name on its own row, its person and status right under it in
    // smaller type and set in, kept together with the name.
    private static void AddCaseRow(List<RetroUi.Line> lines, string title, string detail,
        Color detailColour, Color? titleColour = null)
    {
        lines.Add(RetroUi.Line.TextLine(title, "", titleColour));

        RetroUi.Line under = RetroUi.Line.TextLine("<size=85%>   " + detail + "</size>", "", detailColour);
        under.KeepWithPrevious = true;
        lines.Add(under);
    }

    private void SummaryScreen(List<string> header, List<RetroUi.Line> lines, float now)
    {
        // ShowSummary fills plain lines; an empty one is the gap between sections.
        var raw = new List<string>();
        RosterApp.ShowSummary(header, raw, now);

        foreach (string text in raw)
        {
            // Empty strings become gaps instead of wrapped paragraphs.
            if (text.Length == 0) { lines.Add(RetroUi.Line.Gap()); continue; }
            lines.AddRange(RetroUi.Paragraph(text, _wrap));
        }
    }

    // One tile in the column.
    private sealed record Tile(int Key, string Title, string Status);
}
