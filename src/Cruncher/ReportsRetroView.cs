using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DetectiveRoutine.Cruncher.Retro;

namespace DetectiveRoutine.Cruncher;

// The reports app, drawn in the retro menu's window frame.
//
// One board carries the whole screen: the report stack on the left, the current report on a paper
// on the right.
//
//   Left: "To write" header (+ the empty line if nothing is due), each report as a framed sheet
//   with its title, state and progress, then "Filed this week" above the filed ones; paginated to
//   what the column holds, with a page turn under it.
//   Right: the report's title, then its fields and text, paginated to what the paper holds.
//   Bottom right: the page turn, then the actions.
internal sealed class ReportsRetroView
{
    private const float ItemH = 0.105f;
    private const float SectionH = 0.05f;
    private const float Gap = 0.008f;
    private const float Split = 0.40f;   // stack share of the body strip
    private const float NavY1 = 0.11f;   // page turn and actions: one band at the bottom
    private const float BodyY0 = 0.125f; // where the body starts, above the bottom band

    private static readonly Color PaperFill = Retro.RetroUi.Hex("FAFBFD");
    private static readonly Color FiledFill = Retro.RetroUi.Hex("E6EAF0");

    private readonly CruncherAppContent _app;
    private readonly Action _exit;
    private readonly Action<int> _select;

    // Width follows the content: the wrap column is what the detail area can show at the text size.
    public int Wrap { get; private set; } = 30;
    private int _rows = 6;

    private RectTransform? _window, _stack, _stackNav, _top, _rowsArea, _bottom;
    private TextMeshProUGUI? _subtitle;
    private readonly List<GameObject> _hidden = new();
    private int _listPage, _listPages = 1, _page, _pages = 1;
    private ReportsScreen? _last;
    private string _pageKey = "";
    private bool _redraw;

    private string _sigSub = "";
    private string _sigStack = "";
    private string _sigTop = "";
    private string _sigRows = "";
    private string _sigBottom = "";

    private readonly struct Item
    {
        public readonly string Section;
        public readonly int Row;

        public Item(string section, int row)
        {
            Section = section;
            Row = row;
        }

        /// <summary>
        /// Row -2 is the "nothing to write" line, drawn shorter than a report sheet; any other row
        /// uses the full sheet height.
        /// </summary>
        public float Height => Section.Length > 0 ? SectionH : Row == -2 ? 0.063f : ItemH;
    }

    public ReportsRetroView(CruncherAppContent app, Action exit, Action<int> select)
    {
        _app = app;
        _exit = exit;
        _select = select;
    }

    public void Build(RectTransform root)
    {
        Transform parent = _app.transform;

        RetroUi.Height = root.rect.height;
        for (int i = 0; i < parent.childCount; i++)
        {
            GameObject child = parent.GetChild(i).gameObject;
            // Only children active now are hidden and remembered, so Undo turns back on just those
            // and leaves already inactive ones off.
            if (child.activeSelf) { _hidden.Add(child); child.SetActive(false); }
        }

        (RectTransform window, TextMeshProUGUI subtitle, (float x0, float y0, float x1, float y1) frame) =
            RetroUi.Window(parent, "Reports Due", Exit);
        _window = window;
        _subtitle = subtitle;
        RectTransform win = RetroUi.Rect(window, "ReportsUI", frame.x0, frame.y0, frame.x1, frame.y1);

        _stack = RetroUi.Rect(win, "Stack", 0f, BodyY0, Split, 1f);
        _stackNav = RetroUi.Rect(win, "StackNav", 0f, 0f, Split, NavY1);
        RectTransform paper = RetroUi.Frame(win, "Paper", PaperFill, true, Split + 0.01f, BodyY0, 1f, 1f);
        RectTransform inner = RetroUi.Rect(paper, "Inner", 0.03f, 0.02f, 0.97f, 0.98f);
        float ih = Math.Max(0.0001f, inner.rect.height);
        // Title height as a share of the inner rect, so it stays one line tall whatever the paper
        // size.
        float titleArea = RetroUi.Size(0.068f) / ih;
        _top = RetroUi.Rect(inner, "Title", 0f, 1f - titleArea, 1f, 1f);
        // The documents fill the paper under the title.
        _rowsArea = RetroUi.Rect(inner, "Rows", 0f, 0f, 1f, 1f - titleArea * 1.10f);
        _bottom = RetroUi.Rect(win, "Bottom", Split + 0.01f, 0f, 1f, NavY1);

        // How much the window gives: one line is RetroUi.Size(0.068).
        _rows = Math.Max(3, (int)(_rowsArea.rect.height / RetroUi.Size(RetroUi.RowH)));
        // Characters per line from an average glyph width of 60% of the text size, less two for
        // margin, kept between 16 and 90; a 300 wide area at size 10 gives 300/6 - 2 = 48.
        Wrap = Math.Clamp((int)(_rowsArea.rect.width / (RetroUi.Size(RetroUi.Text) * 0.60f)) - 2, 16, 90);
        if (Plugin.Cfg.DebugLogging.Value)
            Plugin.Log.LogInfo($"[cruncher] reports retro: window {root.rect.width:0.###}×{root.rect.height:0.###}, {_rows} rows, wrap {Wrap}; hid [{string.Join(", ", _hidden.Select(g => g.name))}]; fonts {RetroUi.FontsText()}");
    }

    public void Undo()
    {
        // Deactivated before Destroy, which only takes effect at the end of the frame, so the
        // window vanishes at once.
        if (_window != null) { _window.gameObject.SetActive(false); UnityEngine.Object.Destroy(_window.gameObject); _window = null; }
        foreach (GameObject gameObject in _hidden)
            if (gameObject != null) gameObject.SetActive(true);
        _hidden.Clear();
    }

    private void Exit()
    {
        // Errors from the exit callback are logged rather than thrown back into the button's click
        // handler.
        try { _exit(); } catch (Exception e) { Plugin.Log.LogError($"[cruncher] reports retro exit: {e.Message}"); }
    }

    public void Tick()
    {
        // Page turns only set a flag; the repaint happens here on the next tick with the last
        // screen shown.
        if (!_redraw || _last == null) return;
        _redraw = false;
        Show(_last);
    }

    private void TurnList(int delta)
    {
        // Clamped to the known page range, and a turn that lands on the same page skips the
        // repaint.
        int target = System.Math.Clamp(_listPage + delta, 0, System.Math.Max(0, _listPages - 1));
        if (target == _listPage) return;
        _listPage = target;
        _redraw = true;
    }

    private void TurnPage(int delta)
    {
        int target = System.Math.Clamp(_page + delta, 0, System.Math.Max(0, _pages - 1));
        if (target == _page) return;
        _page = target;
        _redraw = true;
    }

    // The stack's items with their section headers, paginated to what the column actually holds.
    private List<List<Item>> StackPages(ReportsScreen s)
    {
        var items = new List<Item>();
        bool seenFiled = false;
        // A header above its group even when the group is empty: "To write" followed instantly by
        // "Filed this week" read as the filed reports being the ones to write.
        if (!s.Rows.Any(r => !r.Filed)) { items.Add(new("To write", -1)); items.Add(new("", -2)); }
        for (int i = 0; i < s.Rows.Count; i++)
        {
            // Only a first row that is still to write gets this header; rows are taken to list
            // unfiled reports before filed ones.
            if (i == 0 && !s.Rows[i].Filed) items.Add(new("To write", -1));
            if (s.Rows[i].Filed && !seenFiled) { seenFiled = true; items.Add(new("Filed this week", -1)); }
            items.Add(new("", i));
        }

        float available = _stack.rect.height / Math.Max(0.0001f, RetroUi.Size(1f));
        var result = new List<List<Item>> { new() };
        float used = 0;
        for (int i = 0; i < items.Count; i++)
        {
            // A section header reserves room for the item after it too, so a header is never left
            // alone at the foot of a page.
            float next = items[i].Height + Gap + (items[i].Section.Length > 0 && i + 1 < items.Count ? items[i + 1].Height + Gap : 0);
            // A page that is still empty takes the item even when it overflows, so an oversized
            // item can't loop into endless empty pages.
            if (used + next > available && result[^1].Count > 0)
            {
                result.Add(new List<Item>());
                used = 0;
            }
            result[^1].Add(items[i]);
            used += items[i].Height + Gap;
        }
        return result;
    }

    public void Show(ReportsScreen s)
    {
        if (_stack == null || _stackNav == null || _top == null || _rowsArea == null || _bottom == null) return;
        _last = s;

        if (_subtitle != null && s.Subtitle != _sigSub)
        {
            _sigSub = s.Subtitle;
            _subtitle.text = s.Subtitle;
        }

        // The stack.
        var pages = StackPages(s);
        _listPages = pages.Count;
        // Clamping keeps the current page valid when the list shrinks, e.g. on page 3 of 3 and the
        // list drops to 2 pages.
        _listPage = Math.Clamp(_listPage, 0, _listPages - 1);
        List<Item> items = pages[_listPage];
        // Signatures compare everything each area paints; the area is cleared and rebuilt only
        // when its signature changes. The control separators keep fields from running together.
        string stackSig = string.Join("\x1F", s.Selected, _listPage, _listPages, s.EmptyRows,
            string.Join("\x1E", items.Select(it => it.Section.Length > 0 ? "#" + it.Section :
                it.Row < 0 ? "-" : $"{s.Rows[it.Row].Title}\x1D{s.Rows[it.Row].Status}\x1D{s.Rows[it.Row].Progress:0.00}\x1D{s.Rows[it.Row].BarColour}")));
        if (stackSig != _sigStack)
        {
            _sigStack = stackSig;
            RetroUi.Clear(_stack);
            RetroUi.Clear(_stackNav);
            DrawStack(s, items);
            Nav(_stackNav, _listPage, _listPages, TurnList);
        }

        // The report's own title, at the top of the paper.
        string title = s.Title;
        if (title != _sigTop)
        {
            _sigTop = title;
            RetroUi.Clear(_top);
            RetroUi.Label(RetroUi.Panel(_top, "Strip", RetroUi.Strip, 0, 0.08f, 1, 0.92f), s.Title, 0.045f, RetroUi.Ink, 0.020f, 0, 0.98f, 1, TextAlignmentOptions.MidlineLeft, RetroUi.CapsFont, 0.027000003f);
        }

        if (s.PageKey != _pageKey)
        {
            _pageKey = s.PageKey;
            // A new report opens on its first page; the list page is kept.
            _page = 0;
        }

        // The header is part of the flow; a page's lines are only what fits.
        var flow = new List<RetroUi.Line>(s.Fields);
        // A half gap separates the fields from the body text only when both are present.
        if (s.Body.Count > 0)
        {
            if (flow.Count > 0) flow.Add(RetroUi.Line.HalfGap());
            flow.AddRange(RetroUi.FromText(s.Body, Wrap));
        }
        // Measured against the area the lines are drawn in.
        RetroUi.Measure(flow, _rowsArea);
        var turned = RetroUi.Pages(flow, _rows);
        _pages = turned.Count;
        // The page is clamped again after repagination, since a wrap or content change can leave
        // fewer pages.
        _page = Math.Clamp(_page, 0, _pages - 1);
        List<RetroUi.Line> page = turned[_page];
        string rowsSig = string.Join("\x1E", page.Select(l => $"{l.Kind}:{l.Left}:{l.Right}:{RetroUi.Tag(l.RightColour)}:{l.Value:0.000}"));
        if (rowsSig != _sigRows)
        {
            _sigRows = rowsSig;
            RetroUi.Clear(_rowsArea);
            RetroUi.Draw(_rowsArea, page);
        }

        // Page turn with the actions, one row.
        string bottomSig = string.Join("\x1F", _page, _pages,
            string.Join("\x1E", s.Actions.Select(a => a.Label + a.Pressed)));
        if (bottomSig != _sigBottom)
        {
            _sigBottom = bottomSig;
            RetroUi.Clear(_bottom);
            DrawBottom(s.Actions);
        }
    }

    private void DrawStack(ReportsScreen s, List<Item> items)
    {
        RectTransform area = _stack;
        float totalH = Math.Max(0.0001f, area.rect.height);
        float y = 1f;
        foreach (Item item in items)
        {
            // Item heights are in window units; dividing by the column height turns them into
            // anchor fractions, laid top down from 1.
            float hn = RetroUi.Size(item.Height) / totalH;
            // Clamped at 0 so an item taller than what's left stays inside the column.
            float y0 = Math.Max(0, y - hn);
            if (item.Section.Length > 0)
                RetroUi.Label(area, item.Section, 0.038250003f, RetroUi.Grey, 0.02f, y0, 0.98f, y, TextAlignmentOptions.MidlineLeft, RetroUi.CapsFont, 0.027000003f);
            else if (item.Row == -2)
                RetroUi.Label(area, "<i>Nothing to write. All caught up.</i>", 0.0387f, RetroUi.Grey, 0.03f, y0, 0.98f, y, TextAlignmentOptions.MidlineLeft, null, 0.030100001f);
            else
                DrawRow(area, item.Row, s.Rows[item.Row], item.Row == s.Selected, y0, y);
            y = y0 - RetroUi.Size(Gap) / totalH;
        }
    }

    // One report: a framed sheet, the title over the state and its progress.
    private void DrawRow(RectTransform area, int index, ReportRow row, bool on, float y0, float y1)
    {
        Color fill = on ? RetroUi.Selected : row.Filed ? FiledFill : RetroUi.Field;
        var box = RetroUi.Framed(area, "Sheet", fill, !on, 0, y0, 1, y1, 0.0035f);
        RectTransform frame = box.Item1;
        RectTransform body = box.Item2;

        if (on)
            RetroUi.Panel(body, "Marker", RetroUi.Marker, 0, 0, 0.022f, 1);

        // The title in caps, greyed once filed; the state below it in grey.
        RetroUi.Label(body, row.Title, 0.038250003f, row.Filed ? RetroUi.Grey : RetroUi.Ink, SectionH, 0.52f, 0.97f, 0.97f, TextAlignmentOptions.MidlineLeft, RetroUi.CapsFont, 0.02925f);
        // With progress to show, the state moves up over a bar.
        bool hasProgress = row.Progress >= 0;
        RetroUi.Label(body, row.Status, 0.036550004f, RetroUi.Grey, SectionH, hasProgress ? 0.20f : 0.06f, 0.97f, 0.52f, TextAlignmentOptions.MidlineLeft, null, 0.030100001f);
        if (hasProgress)
        {
            RetroUi.Panel(body, "Track", RetroUi.Pale, SectionH, 0.06f, 0.95f, 0.17f);
            // The bar fills at most 90% of the row, matching the track that ends at 0.95 from a
            // start of 0.05.
            float width = Mathf.Clamp01(row.Progress) * 0.90f;
            // A near-zero fill is skipped, leaving just the track.
            if (width > 0.001f)
                RetroUi.Panel(body, "Done", RetroUi.Hex(row.BarColour.TrimStart('#')), SectionH, 0.06f, SectionH + width, 0.17f);
        }

        // The row index is copied into a local for the click handler.
        int captured = index;
        RetroUi.Clickable(frame, () => _select(captured));
    }

    // The page turn and the actions, one row at the foot of the paper.
    private void DrawBottom(List<RetroAction> actions)
    {
        RectTransform area = _bottom;
        float x = 0;
        float end = 1;
        if (_pages > 1)
        {
            RetroUi.ButtonAt(area, "<", () => TurnPage(-1), 0, 0, 0.12f, 1, _page == 0, 0.055f);
            RetroUi.ButtonAt(area, ">", () => TurnPage(1), 0.88f, 0, 1, 1, _page >= _pages - 1, 0.055f);
            x = 0.135f;
            end = 0.865f;
            // With no actions the count centres across the middle; otherwise it takes a short slot
            // left of the buttons.
            RetroUi.Label(area, $"{_page + 1} / {_pages}", 0.043f, RetroUi.Grey, x, 0, actions.Count == 0 ? end : x + 0.12f, 1, actions.Count == 0 ? TextAlignmentOptions.Center : TextAlignmentOptions.MidlineLeft);
            x += 0.13f;
        }
        if (actions.Count == 0) return;
        // Buttons split the free width less 0.015 gaps, capped at 0.34 each; two actions across
        // 0.73 give 0.3575, capped to 0.34.
        float w = Math.Min(0.34f, ((end - x) - 0.015f * (actions.Count - 1)) / actions.Count);
        float at = end;
        // Laid out right to left from the end, so the last action sits rightmost and a short set
        // hugs the right edge.
        for (int i = actions.Count - 1; i >= 0; i--)
        {
            RetroUi.ButtonAt(area, actions[i].Label, actions[i].Click, at - w, 0, at, 1, actions[i].Pressed, 0.043f);
            at -= w + 0.015f;
        }
    }

    // Page arrows around a plate with the page count.
    private static void Nav(RectTransform area, int page, int pages, Action<int> turn)
    {
        // With a single page no arrows or count are drawn.
        if (pages <= 1) return;
        RetroUi.ButtonAt(area, "<", () => turn(-1), 0, 0, 0.20f, 1, page == 0, 0.055f);
        RetroUi.ButtonAt(area, ">", () => turn(1), 0.80f, 0, 1, 1, page >= pages - 1, 0.055f);
        RetroUi.Frame(area, "Plate", RetroUi.Pale, false, 0.22f, 0, 0.78f, 1);
        RetroUi.Label(area, $"{page + 1} / {pages}", 0.043f, RetroUi.Grey, 0.22f, 0, 0.78f, 1, TextAlignmentOptions.Center);
    }
}
