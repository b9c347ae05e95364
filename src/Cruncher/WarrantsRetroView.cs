/*
 * Builds a paper-style warrants screen inside the app's transform, hiding the app's own active
 * children until Undo brings them back. Build must run first: it creates the window, search box,
 * filter grid, tile list, paper and bottom bar, and sizes rows, tiles per page and wrap width from
 * their measured rects. Show is then called with each screen state and redraws a region only when
 * a signature string built from that region's inputs differs from the one last drawn. Page-turn
 * buttons only move a page index and set a flag, and Tick replays the last screen so the new page
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DetectiveRoutine.Cruncher.Retro;
using TMPro;
using UnityEngine;

namespace DetectiveRoutine.Cruncher
{
    /// <summary>
    /// The warrants screen, drawn with the retro controls. The title, search and
    /// filters share one column and the list takes the rest of it; the form is
    /// paged on the paper beside it instead of scrolling in a box.
    /// </summary>
    internal sealed class WarrantsRetroView
    {
        /// <summary>
        /// Callbacks from the owner: _select receives a tile's index across the whole list, not its
        /// slot on the page, and _filter receives an index into Filters.
        /// </summary>
        private readonly CruncherAppContent _app;
        private readonly Action _exit;
        private readonly Action _focus;
        private readonly Action<int> _select;
        private readonly Action<int> _filter;

        /// <summary>
        /// These stay null until Build runs, and Show does nothing while any of the layout areas is
        /// missing.
        /// </summary>
        private RectTransform? _window, _search, _filters, _tiles, _listNav, _paper, _rowsArea, _bottom;
        private TextMeshProUGUI? _subtitle;
        /// <summary>
        /// Only children that were active when Build ran are kept here, so Undo reactivates those
        /// and leaves inactive ones alone.
        /// </summary>
        private readonly List<GameObject> _hidden = new();
        /// <summary>
        /// The first two defaults are replaced in Build. The page counts are recomputed in Show and
        /// bound the page turns.
        /// </summary>
        private int _rows = 8, _tilesPerPage = 4, _listPages = 1, _pages = 1;
        /// <summary>
        /// When the screen's list key or page key changes, the matching page index goes back to the
        /// first page.
        /// </summary>
        private string _pageKey = "", _listKey = "";
        /// <summary>
        /// The signature each region was last drawn with. A region is cleared and rebuilt only when
        /// its new signature differs.
        /// </summary>
        private string _sigSub = "", _sigSearch = "", _sigFilters = "", _sigTiles = "", _sigPaper = "", _sigBottom = "";
        private int _listPage, _page;
        private WarrantsScreen? _last;
        /// <summary>
        /// Set by a page turn that changed the page and cleared by Tick.
        /// </summary>
        private bool _redraw;

        public WarrantsRetroView(CruncherAppContent app, Action exit, Action<int> select, Action<int> filter, Action focus)
        { _app = app; _exit = exit; _select = select; _filter = filter; _focus = focus; }

        /// <summary>
        /// The order matters: a button's position is the index passed to _filter and compared with
        /// the screen's Filter.
        /// </summary>
        public static readonly string[] Filters = { "All", "Grounds", "Active", "Arrest" };

        /// <summary>
        /// Fractions passed through RetroUi.Size. TileH also sets the width of the bottom bar's
        /// "&lt;" button.
        /// </summary>
        const float TileH = 0.12f, TileGap = 0.01f;
        const float SearchY0 = 0.925f;
        const float FilterY0 = 0.765f, FilterY1 = 0.91f;
        const float TilesY1 = 0.75f, NavY1 = 0.11f;
        const float TilesY0 = 0.125f;

        /// <summary>Columns the wrapped text on the paper allows in.</summary>
        public int Wrap { get; private set; } = 30;

        /// <summary>
        /// Hides the app's active children, builds the layout, then derives the page capacities
        /// from the rect sizes that come out.
        /// </summary>
        public void Build(RectTransform root)
        {
            var app = _app.transform;
            RetroUi.Height = root.rect.height;
            // Every currently active child is hidden and remembered, so the retro window is the
            // only visible content.
            for (int i = 0; i < app.childCount; i++)
            {
                var go = app.GetChild(i).gameObject;
                if (go.activeSelf) { _hidden.Add(go); go.SetActive(false); }
            }
            var (window, subtitle, area) = RetroUi.Window(app, "Warrant Requests", Exit);
            _window = window; _subtitle = subtitle;
            var content = RetroUi.Rect(window, "WarrantsUI", area.Item1, area.Item2, area.Item3, area.Item4);
            var (searchField, search) = RetroUi.Framed(content, "Search", RetroUi.Field, false, 0, SearchY0, 0.36f, 1f, 0.006f);
            RetroUi.Clickable(searchField, () => _focus());
            _search = search;
            _filters = RetroUi.Rect(content, "Filters", 0, FilterY0, 0.36f, FilterY1);
            _tiles = RetroUi.Rect(content, "Tiles", 0, TilesY0, 0.36f, TilesY1);
            _listNav = RetroUi.Rect(content, "TilesNav", 0, 0, 0.36f, NavY1);
            _paper = RetroUi.Frame(content, "Paper", RetroUi.Hex("FAFBFD"), true, 0.37f, TilesY0, 1f, 1f);
            _rowsArea = RetroUi.Rect(_paper, "Rows", 0.03f, 0.02f, 0.97f, 0.98f);
            _bottom = RetroUi.Rect(content, "Bottom", 0.37f, 0, 1, NavY1);
            // Floors the row area's height divided by one row's size, with at least 4. Example:
            // 400 / 30 gives 13 rows.
            _rows = Math.Max(4, (int)(_rowsArea.rect.height / RetroUi.Size(RetroUi.RowH)));
            // 0.13 is TileH plus TileGap, and the extra gap added to the height lets n tiles fit
            // with only n-1 gaps. Example: (500 + 10) / 130 floors to 3, and the minimum is 2.
            _tilesPerPage = Math.Max(2, (int)((_tiles.rect.height + RetroUi.Size(TileGap))
                                              / RetroUi.Size(0.13f)));
            // Treats 0.6 of the text size as one character's width, subtracts two columns and
            // clamps to 16..90. Example: 600 / (20 × 0.6) = 50, minus 2 is 48.
            Wrap = Math.Clamp((int)(_rowsArea.rect.width / (RetroUi.Size(RetroUi.Text) * 0.6f)) - 2, 16, 90);
            if (Plugin.Cfg.DebugLogging.Value)
                Plugin.Log.LogInfo($"[cruncher] warrants retro: window {root.rect.width:0.###}×{root.rect.height:0.###}, "
                    + $"{_rows} rows, {_tilesPerPage} tiles a page, wrap {Wrap}; "
                    + $"hid [{string.Join(", ", _hidden.Select(g => g.name))}]; "
                    + $"fonts {RetroUi.FontsText()}");
        }

        /// <summary>
        /// The window is deactivated before Destroy because Unity delays Destroy to the end of the
        /// frame, so this way it vanishes at once.
        /// </summary>
        public void Undo()
        {
            if (_window != null) { _window.gameObject.SetActive(false); UnityEngine.Object.Destroy(_window.gameObject); _window = null; }
            foreach (var g in _hidden) if (g != null) g.SetActive(true);
            _hidden.Clear();
        }

        /// <summary>
        /// Any exception from the exit callback is logged here instead of escaping into the
        /// window's close handler.
        /// </summary>
        private void Exit() { try { _exit(); } catch (Exception e) { Plugin.Log.LogError($"[cruncher] warrants retro exit: {e.Message}"); } }

        /// <summary>Redraws the last screen after a page turn asked for it.</summary>
        public void Tick()
        {
            // Does nothing until a page turn has set the flag and Show has been given a screen at
            // least once.
            if (!_redraw || _last == null) return;
            _redraw = false;
            Show(_last);
        }

        private void TurnList(int delta)
        {
            // Clamped to the valid pages. The Max keeps the upper bound from going negative. A
            // turn past either end changes nothing and asks for no redraw.
            int next = Math.Clamp(_listPage + delta, 0, Math.Max(0, _listPages - 1));
            if (next == _listPage) return;
            _listPage = next; _redraw = true;
        }

        private void TurnPage(int delta)
        {
            int next = Math.Clamp(_page + delta, 0, Math.Max(0, _pages - 1));
            if (next == _page) return;
            _page = next; _redraw = true;
        }

        public void Show(WarrantsScreen s)
        {
            // Without the areas from Build there is nothing to draw into.
            if (_search == null || _filters == null || _tiles == null || _listNav == null || _rowsArea == null || _bottom == null) return;
            _last = s;

            if (_subtitle != null && s.Subtitle != _sigSub) { _sigSub = s.Subtitle; _subtitle.text = s.Subtitle; }

            // The cursor and focus are part of the signature, so a cursor blink alone redraws the
            // box. The separator keeps the query from running into the values after it.
            string sigSearch = s.Query + "\x1F" + s.Cursor + s.Focused;
            if (sigSearch != _sigSearch)
            {
                _sigSearch = sigSearch;
                RetroUi.Clear(_search);
                if (s.Focused) RetroUi.Panel(_search, "Focus", RetroUi.Selected, 0, 0, 1, 1);
                // An empty query shows a hint instead. The underscore cursor shows only while the
                // box has focus.
                if (s.Query.Length == 0)
                    RetroUi.Label(_search, s.Focused ? $"Type to search{(s.Cursor ? "_" : "")}" : "Click to search",
                        0.043f * 0.9f, RetroUi.Grey, 0.04f, 0, 0.97f, 1, rowsSize: 0.043f * 0.7f);
                else
                    RetroUi.Label(_search, $"Search: <b>{s.Query}</b>" + (s.Cursor ? "_" : ""),
                        0.043f * 0.9f, RetroUi.Ink, 0.04f, 0, 0.97f, 1, rowsSize: 0.043f * 0.7f);
            }

            string sigFilters = s.Filter.ToString();
            if (sigFilters != _sigFilters)
            {
                _sigFilters = sigFilters;
                RetroUi.Clear(_filters);
                // Lays the filters out in a 2×2 grid: i % 2 picks the column and i / 2 the row.
                // Example: i = 3 gives x = 0.515 and top = 1 − 0.54 = 0.46.
                float cell = 0.485f, tall = 0.46f;
                for (int i = 0; i < Filters.Length; i++)
                {
                    int index = i;
                    float x = (i % 2) * (cell + 0.03f);
                    float top = 1 - (i / 2) * (tall + 0.08f);
                    RetroUi.ButtonAt(_filters, Filters[i], () => _filter(index),
                        x, top - tall, x + cell, top, i == s.Filter, 0.043f * 0.9f, false);
                }
            }

            // A new filter or query sends the list back to its first page.
            string listKey = s.Filter + "\x1F" + s.Query;
            if (listKey != _listKey) { _listKey = listKey; _listPage = 0; }
            // Ceiling division with at least one page. Example: 9 tiles at 4 a page gives 3 pages,
            // and 0 tiles gives 1.
            _listPages = Math.Max(1, (s.Tiles.Count + _tilesPerPage - 1) / _tilesPerPage);
            // Clamping keeps a page that is kept after the list shrinks inside the new count.
            _listPage = Math.Clamp(_listPage, 0, _listPages - 1);
            var visible = s.Tiles.Skip(_listPage * _tilesPerPage).Take(_tilesPerPage).ToList();

            string sigTiles = string.Join("\x1F", s.Selected, _listPage, _listPages, s.EmptyTiles,
                string.Join("\x1E", visible.Select(x => x.Title + "\x1D" + x.Status)));
            if (sigTiles != _sigTiles)
            {
                _sigTiles = sigTiles;
                RetroUi.Clear(_tiles);
                RetroUi.Clear(_listNav);
                for (int i = 0; i < visible.Count; i++)
                    DrawTile(i, _listPage * _tilesPerPage + i, visible[i], s.Selected);
                // The empty-list message is wrapped at 20 columns, and each line is placed 0.08
                // lower than the one before.
                if (s.Tiles.Count == 0 && s.EmptyTiles.Length > 0)
                {
                    int row = 0;
                    foreach (var l in RetroUi.Paragraph(s.EmptyTiles, 20))
                    { RetroUi.Label(_tiles, l.Left, 0.043f, RetroUi.Grey, 0.04f, 0.9f - row * 0.08f, 0.98f, 0.98f - row * 0.08f); row++; }
                }
                // Nav draws nothing for a single page, so the cleared nav area stays empty.
                Nav(_listNav, _listPage, _listPages, TurnList);
            }

            if (s.PageKey != _pageKey) { _pageKey = s.PageKey; _page = 0; }
            var (lines, titleRows) = PaperLines(s.Form);
            // The lines are measured against the row area before they are split into pages of
            // _rows rows.
            RetroUi.Measure(lines, _rowsArea);
            var bound = RetroUi.Pages(lines, _rows);
            _pages = bound.Count;
            _page = Math.Clamp(_page, 0, _pages - 1);
            var page = bound[_page];

            // Covers the page number, the stamp text and each visible line's kind, text, check
            // state and whether it is clickable.
            string sigPaper = string.Join("\x1F", _page, s.Form.Stamp?.Item1 ?? "",
                string.Join("\x1E", page.Select(l => $"{l.Kind}:{l.Left}:{l.Right}:{l.Checked}:{l.Click != null}")));
            if (sigPaper != _sigPaper)
            {
                _sigPaper = sigPaper;
                RetroUi.Clear(_rowsArea);
                RetroUi.Draw(_rowsArea, page);
                // The stamp goes only on the first page, offset by the summed rows of the title
                // and field lines.
                if (_page == 0 && s.Form.Stamp is { } stamp)
                    DrawStamp(stamp.Item1, stamp.Item2, page.Take(Math.Min(titleRows, page.Count)).Sum(l => l.Rows));
            }

            // The bottom bar depends on the form's page position as well as the actions, because
            // DrawBottom adds the page arrows.
            string sigBottom = _page + "\x1F" + _pages + "\x1F" + string.Join("\x1E", s.Actions.Select(a => a.Label + a.Pressed));
            if (sigBottom != _sigBottom)
            {
                _sigBottom = sigBottom;
                RetroUi.Clear(_bottom);
                DrawBottom(s.Actions);
            }
        }

        /// <summary>What the paper says: the title and fields, any notes, and the
        /// operation section when it has lines. The title block's row count comes
        /// back too, so the stamp can sit on it.</summary>
        private (List<RetroUi.Line>, int) PaperLines(WarrantForm f)
        {
            var lines = new List<RetroUi.Line> { RetroUi.Line.StripLine(f.Title) };
            lines.AddRange(f.Fields);
            // Counted before notes and the operation section are added, so it covers only the
            // title strip and the fields.
            int titleRows = lines.Count;
            if (f.Notes.Count > 0)
            {
                lines.Add(RetroUi.Line.HalfGap());
                // Notes and operation text are wrapped to the width computed in Build.
                lines.AddRange(RetroUi.FromText(f.Notes, Wrap));
            }
            if (f.Operation.Count > 0)
            {
                lines.Add(RetroUi.Line.HalfGap());
                lines.Add(RetroUi.Line.StripLine(f.OperationTitle));
                lines.AddRange(RetroUi.FromText(f.Operation, Wrap));
            }
            return (lines, titleRows);
        }

        /// <summary>The outcome's stamp over the header block: two borders in the
        /// outcome's colour, a little askew.</summary>
        private void DrawStamp(string text, string colour, float formRows)
        {
            var rows = _rowsArea!;
            // Guards the division below against a zero-height area. row is one row's size as a
            // fraction of the area's height.
            float height = Math.Max(0.0001f, rows.rect.height);
            float row = RetroUi.Size(RetroUi.RowH) / height;
            // stampTop is the box's lower anchor: just above the bottom of the header block, with
            // the box reaching 1.5 rows up. Example: row 0.05 and 6 rows gives 0.7075 and 0.7825.
            float stampTop = Math.Max(0, 1 - formRows * row) + row * 0.15f;
            float stampBottom = Math.Min(1, stampTop + row * 1.5f);
            // Colours may arrive with a leading '#', which is removed before Hex.
            var ink = RetroUi.Hex(colour.TrimStart('#'));
            var edge = new Color(ink.r, ink.g, ink.b, 0.85f);
            var box = RetroUi.Rect(rows, "Stamp", 0.56f, stampTop, 0.97f, stampBottom);
            // Tilted 6 degrees.
            box.localRotation = Quaternion.Euler(0, 0, 6);
            float w = RetroUi.Size(0.005f);
            Border(box, edge, w, 0);
            // A second border, half as thick and inset by two widths, gives the double-ruled edge.
            Border(box, edge, w * 0.5f, w * 2);
            RetroUi.Label(box, $"<b>{text}</b>", 0.0675f * 0.7f, edge,
                0.05f, 0.05f, 0.95f, 0.95f, TextAlignmentOptions.Center, RetroUi.CapsFont, 0.045f * 0.6f);
        }

        /// <summary>
        /// Four strips anchored to the top, bottom, left and right edges, each w thick and pulled
        /// in from the box's sides by the inset.
        /// </summary>
        private static void Border(RectTransform parent, Color colour, float w, float inset)
        {
            var a = RetroUi.Panel(parent, "Edge", colour, 0, 1, 1, 1);
            a.offsetMin = new Vector2(inset, -inset - w); a.offsetMax = new Vector2(-inset, -inset);
            var b = RetroUi.Panel(parent, "Edge", colour, 0, 0, 1, 0);
            b.offsetMin = new Vector2(inset, inset); b.offsetMax = new Vector2(-inset, inset + w);
            var c = RetroUi.Panel(parent, "Edge", colour, 0, 0, 0, 1);
            c.offsetMin = new Vector2(inset, inset); c.offsetMax = new Vector2(inset + w, -inset);
            var d = RetroUi.Panel(parent, "Edge", colour, 1, 0, 1, 1);
            d.offsetMin = new Vector2(-inset - w, inset); d.offsetMax = new Vector2(-inset, -inset);
        }

        private void DrawTile(int slot, int index, RetroTile tile, int selected)
        {
            // Tile size and gap become fractions of the list's height, and the slot steps down
            // from the top. Example: 0.12 and 0.01 put slot 2 at top 0.74 and bottom 0.62.
            float height = Math.Max(0.0001f, _tiles!.rect.height);
            float tileH = RetroUi.Size(TileH) / height;
            float gap = RetroUi.Size(TileGap) / height;
            float top = 1 - slot * (tileH + gap);
            float bottom = Math.Max(0, top - tileH);
            // Compared with the index across the whole list, so only the selected tile's own page
            // shows it.
            bool chosen = index == selected;
            var (field, inner) = RetroUi.Framed(_tiles!, "Tile", chosen ? RetroUi.Selected : RetroUi.Field,
                !chosen, 0, bottom, 1, top, 0.006f);
            if (chosen) RetroUi.Panel(inner, "Marker", RetroUi.Marker, 0, 0, 0.025f, 1);
            RetroUi.Label(inner, tile.Title, 0.045f * 0.9f, RetroUi.Ink,
                0.05f, 0.5f, 0.97f, 0.96f, font: RetroUi.CapsFont, rowsSize: 0.035f * 0.9f);
            RetroUi.Label(inner, tile.Status, 0.043f * 0.9f, RetroUi.Grey, 0.05f, 0.04f, 0.97f, 0.5f, rowsSize: 0.043f * 0.7f);
            RetroUi.Clickable(field, () => _select(index));
        }

        private void DrawBottom(List<RetroAction> actions)
        {
            var buttons = _bottom!;
            float left = 0, right = 1;
            // The page arrows and an "n / m" label appear only when the form runs to more than one
            // page, and they narrow the span left for the actions.
            if (_pages > 1)
            {
                RetroUi.ButtonAt(buttons, "<", () => TurnPage(-1), 0, 0, TileH, 1, _page == 0, 0.055f, true);
                RetroUi.ButtonAt(buttons, ">", () => TurnPage(1), 0.88f, 0, 1, 1, _page >= _pages - 1, 0.055f, true);
                left = 0.135f; right = 0.865f;
                RetroUi.Label(buttons, $"{_page + 1} / {_pages}", 0.043f, RetroUi.Grey,
                    left, 0, actions.Count == 0 ? right : left + 0.12f, 1,
                    actions.Count == 0 ? TextAlignmentOptions.Center : TextAlignmentOptions.MidlineLeft);
                // When there are actions, the label takes a 0.12 slot and the actions start after
                // it.
                left += 0.13f;
            }
            if (actions.Count == 0) return;
            // Splits the free width less 0.015 gaps evenly, capped at 0.3. Example: three actions
            // with no paging gives min(0.3, 0.97 / 3) = 0.3.
            float each = Math.Min(0.3f, (right - left - 0.015f * (actions.Count - 1)) / actions.Count);
            float x = right;
            // Placed from the right edge leftwards in reverse, so the last action sits rightmost
            // and the list reads in order.
            for (int i = actions.Count - 1; i >= 0; i--)
            {
                RetroUi.ButtonAt(buttons, actions[i].Label, actions[i].Click, x - each, 0, x, 1,
                    actions[i].Pressed, 0.043f, true);
                x -= each + 0.015f;
            }
        }

        private static void Nav(RectTransform a, int page, int pages, Action<int> turn)
        {
            // A single page needs no arrows or counter.
            if (pages <= 1) return;
            RetroUi.ButtonAt(a, "<", () => turn(-1), 0, 0, 0.2f, 1, page == 0, 0.055f, true);
            RetroUi.ButtonAt(a, ">", () => turn(1), 0.8f, 0, 1, 1, page >= pages - 1, 0.055f, true);
            RetroUi.Frame(a, "Plate", RetroUi.Pale, false, 0.22f, 0, 0.78f, 1);
            RetroUi.Label(a, $"{page + 1} / {pages}", 0.043f, RetroUi.Grey, 0.22f, 0, 0.78f, 1, TextAlignmentOptions.Center);
        }
    }
}
