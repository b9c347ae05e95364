using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DetectiveRoutine.Cruncher.Retro;

namespace DetectiveRoutine.Cruncher;

/// The Lab in the retro style: a terminal readout reflecting the print code you are
/// building, the prints for it, the lab's queue, Enter. The keyboard handling is not here.
internal sealed class ForensicsRetroView
{
    private static readonly Color TermBg = RetroUi.Hex("0B1A2E");
    private static readonly Color TermText = RetroUi.Hex("A6E8F2");
    private static readonly Color TermDim = RetroUi.Hex("5F8CA6");
    private static readonly Color TermOk = RetroUi.Hex("8FE3A1");
    private static readonly Color TermWarn = RetroUi.Hex("F2C46D");
    private static readonly Color ReadyFill = RetroUi.Hex("CBEAD2");

    private readonly CruncherAppContent _app;
    private readonly System.Action _exit;
    private readonly System.Action<int> _select;
    private RectTransform? _window;
    private RectTransform? _terminal, _chips, _queue, _bottom;
    private TextMeshProUGUI? _subtitle;

    private readonly List<GameObject> _hidden = new();
    private int _chipPages = 1, _chipPage;
    private int _chipsPerPage = 5, _queueRows = 4;

    // What is on screen right now, so a polling tick can refresh it, and what each
    // panel last drew, so a redraw only rebuilds the panel that changed.
    private ForensicsScreen? _last;
    private bool _redraw;
    private string _sigSub = "", _sigTerminal = "", _sigChips = "", _sigQueue = "", _sigBottom = "";

    // Equal gaps and widths for the chip slots, plus page arrows at the right.
    private const float ChipW = 0.15f, ChipGap = 0.012f;

    public ForensicsRetroView(CruncherAppContent app, System.Action exit, System.Action<int> select)
    {
        _app = app;
        _exit = exit;
        _select = select;
    }

    public void Build(RectTransform root)
    {
        var host = _app.transform;
        // Every card's size is a share of the window's height, so the window has to know it.
        RetroUi.Height = root.rect.height;
        for (int i = 0; i < host.childCount; i++)
        {
            var go = host.GetChild(i).gameObject;
            // Only objects that were active are recorded, so Undo re-enables only what this view
            // turned off.
            if (go.activeSelf) { _hidden.Add(go); go.SetActive(false); }
        }

        var (window, subtitle, content) = RetroUi.Window(host, "Print Search", Exit);
        _window = window;
        _subtitle = subtitle;

        var rows = RetroUi.Rect(window, "ForensicsUI", content.xMin, content.yMin, content.xMax, content.yMax);

        // The terminal: the fake code, what it prints, what happened.
        _terminal = RetroUi.Frame(rows, "Terminal", TermBg, false, 0, 0.63f, 1f, 1f);

        // The prints to weigh up, paged when there are more.
        _chips = RetroUi.Rect(rows, "Chips", 0f, 0.500f, 1f, 0.615f);

        // The lab's queue, printing and ready, inside its own frame.
        var queuePanel = RetroUi.Frame(rows, "Queue", RetroUi.Field, false, 0, 0.125f, 1f, 0.49f);
        _queue = RetroUi.Rect(queuePanel, "Rows", 0.010f, 0.020f, 0.990f, 0.980f);

        _bottom = RetroUi.Rect(rows, "Bottom", 0f, 0f, 1f, 0.11f);

        // How tall the queue panel comes out decides how many rows fit.
        _queueRows = Math.Max(2, (int)(_queue.rect.height / RetroUi.Size(0.068f)) - 1);
        // This works out to (int)5.10 = 5 chips a page. Math.Max keeps it at 2 or more.
        _chipsPerPage = Math.Max(2, (int)(5 / 0.98f));
        if (Plugin.Cfg.DebugLogging.Value)
            Plugin.Log.LogInfo($"[cruncher] prints retro: window {root.rect.width:0.###}×{root.rect.height:0.###}, "
                + $"{_queueRows} queue rows, {_chipsPerPage} chips a page; hid [{string.Join(", ", _hidden.Select(g => g.name))}]; "
                + $"fonts {RetroUi.FontsText()}");
    }

    public void Undo()
    {
        if (_window != null)
        {
            // Destroy takes effect later in the frame, so the window is deactivated first and
            // disappears at once.
            _window.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(_window.gameObject);
            _window = null;
        }
        // Objects on the host may have been destroyed since Build, so null entries are skipped.
        foreach (var go in _hidden) if (go != null) go.SetActive(true);
        _hidden.Clear();
    }

    private void Exit()
    {
        // The exit callback runs from a button click. A throw is logged here so it does not leave
        // the button handler half done.
        try { _exit(); }
        catch (System.Exception ex) { Plugin.Log.LogError($"[cruncher] prints retro exit: {ex.Message}"); }
    }

    /// Called by the view's polling tick: redraws after the chip page was turned.
    public void Tick()
    {
        // A chip-page button only sets _redraw, so the next tick replays the last screen to draw
        // the new page.
        if (!_redraw || _last == null) return;
        _redraw = false;
        Show(_last);
    }

    private void TurnChips(int delta)
    {
        // The page stays within 0 to _chipPages − 1. Pressing at either end changes nothing and
        // asks for no redraw.
        int page = Math.Clamp(_chipPage + delta, 0, Math.Max(0, _chipPages - 1));
        if (page == _chipPage) return;
        _chipPage = page;
        _redraw = true;
    }

    public void Show(ForensicsScreen s)
    {
        if (_terminal == null || _chips == null || _queue == null || _bottom == null) return;
        _last = s;
        // Each panel redraws only when what it shows changed.
        if (_subtitle != null && s.Subtitle != _sigSub) { _sigSub = s.Subtitle; _subtitle.text = s.Subtitle; }

        // Fields are joined with the unit separator so that two different screens cannot produce
        // the same signature by shifting text from one field into the next.
        string terminal = string.Join("\x1f", s.Input, s.Cursor, s.Length, s.Format, s.Status, s.StatusOk, s.Result ?? "");
        if (terminal != _sigTerminal) { _sigTerminal = terminal; RetroUi.Clear(_terminal); DrawTerminal(s); }

        // Paging keeps every slot the same size, so a lab with few prints does not
        // blow them up.
        _chipPages = Math.Max(1, (s.Chips.Count + _chipsPerPage - 1) / _chipsPerPage);
        // The chip list can shrink between screens, so the saved page is pulled back into range
        // before it is used or put into the signature.
        _chipPage = Math.Clamp(_chipPage, 0, _chipPages - 1);
        string chips = string.Join("\x1f", s.Chip, _chipPage, _chipPages, s.Hint, s.NoChips, string.Join("\x1e", s.Chips));
        if (chips != _sigChips) { _sigChips = chips; RetroUi.Clear(_chips); DrawChips(s); }

        string queue = string.Join("\x1e", s.Queue.Select(q => $"{q.Code}:{q.On}:{q.Status}:{q.Time}:{q.Ready}"))
            + "\x1f" + s.Tip;
        if (queue != _sigQueue) { _sigQueue = queue; RetroUi.Clear(_queue); DrawQueue(s); }

        string bottom = string.Join("\x1e", s.Actions.Select(a => a.Label + a.Pressed));
        if (bottom != _sigBottom)
        {
            _sigBottom = bottom;
            RetroUi.Clear(_bottom);
            // The key hints, left of the buttons.
            RetroUi.Label(_bottom, "Enter submits · Backspace deletes · Delete clears",
                          0.03655f, RetroUi.Grey, 0.010f, 0f, 0.66f, 1f, TextAlignmentOptions.Left, null, 0.0258f);
            float x = 1f;
            // Buttons are laid out from the right edge leftward. Each is 0.220 wide with a 0.015
            // gap, so the last action sits flush right.
            for (int i = s.Actions.Count - 1; i >= 0; i--)
            {
                RetroUi.ButtonAt(_bottom, s.Actions[i].Label, s.Actions[i].Click, x - 0.220f, 0f, x, 1f, s.Actions[i].Pressed, 0.043f);
                x -= 0.235f;
            }
        }
    }

    private void DrawTerminal(ForensicsScreen s)
    {
        var t = _terminal!;
        RetroUi.Label(t, "PRINT CODE", 0.036f, TermDim, 0.025f, 0.80f, 0.6f, 0.97f, TextAlignmentOptions.Left, RetroUi.CapsFont);

        // One slot per character of the real code, the current one carrying the light.
        int width = s.Length > 0 ? s.Length : Math.Max(s.Input.Length + 1, 8);
        int blanks = Math.Max(0, width - s.Input.Length);
        var cells = s.Input.Select(c => c.ToString()).ToList();
        // Only the first blank can carry the cursor. The rest stay dim dots.
        if (blanks > 0) cells.Add(s.Cursor ? "_" : "<color=#5F8CA6>.</color>");
        for (int i = 1; i < blanks; i++) cells.Add("<color=#5F8CA6>.</color>");
        string code = string.Join(" ", cells);
        RetroUi.Label(t, $"<b>{code}</b>", 0.0817f, TermText, 0.025f, 0.42f, 0.975f, 0.82f, TextAlignmentOptions.Left, null, 0.0473f);

        // Which prints those characters try.
        RetroUi.Label(t, s.Format, 0.03655f, TermDim, 0.025f, 0.27f, 0.975f, 0.42f, TextAlignmentOptions.Left, null, 0.0258f);
        RetroUi.Label(t, s.Status, 0.0387f, s.StatusOk ? TermOk : TermWarn, 0.025f, 0.13f, 0.975f, 0.28f, TextAlignmentOptions.Left, null, 0.0258f);
        if (s.Result != null)
            RetroUi.Label(t, "> " + s.Result, 0.03655f, TermText, 0.025f, 0.01f, 0.975f, 0.14f, TextAlignmentOptions.Left, null, 0.02365f);
    }

    private void DrawChips(ForensicsScreen s)
    {
        var row = _chips!;
        RetroUi.Label(row, s.Chips.Count > 0 ? s.Hint : s.NoChips, 0.0387f, RetroUi.Grey,
                      0.005f, 0.56f, 0.995f, 1f, TextAlignmentOptions.Left, null, 0.0344f);
        if (s.Chips.Count == 0) return;

        int start = _chipPage * _chipsPerPage;
        for (int i = start; i < Math.Min(s.Chips.Count, start + _chipsPerPage); i++)
        {
            // The loop variable is copied so each chip's click selects its own index and not the
            // final value of i.
            int index = i;
            // Slots step by 0.162, so five chips end at 0.798. That stays left of the page arrows,
            // which start at 0.860.
            float x = (i - start) * (ChipW + ChipGap);
            RetroUi.ButtonAt(row, s.Chips[i], () => _select(index), x, 0f, x + ChipW, 0.52f, i == s.Chip, 0.0344f);
        }
        // Page arrows when the prints do not fit on one page.
        if (_chipPages > 1)
        {
            RetroUi.ButtonAt(row, "<", () => TurnChips(-1), 0.860f, 0f, 0.925f, 0.52f, _chipPage == 0, 0.050f);
            RetroUi.ButtonAt(row, ">", () => TurnChips(1), 0.935f, 0f, 1.000f, 0.52f, _chipPage >= _chipPages - 1, 0.050f);
        }
    }

    private void DrawQueue(ForensicsScreen s)
    {
        var panel = _queue!;
        // Guard against a panel reporting zero height.
        float win = Math.Max(0.0001f, panel.rect.height);
        float row = RetroUi.Size(0.068f) / win;
        float[] cols = { 0.020f, 0.250f, 0.520f, 0.800f, 0.980f };

        var head = RetroUi.Panel(panel, "Head", RetroUi.Strip, 0f, 1f - row * 0.92f, 1f, 1f - row * 0.08f);
        string[] heads = { "Code", "On", "Status", "Time" };
        for (int i = 0; i < 4; i++)
            RetroUi.Label(head, heads[i], 0.03825f, RetroUi.Ink, cols[i], 0f, cols[i + 1] - 0.01f, 1f,
                          i == 3 ? TextAlignmentOptions.Right : TextAlignmentOptions.Left, RetroUi.CapsFont, 0.027f);

        if (s.Queue.Count == 0)
        {
            RetroUi.Label(panel, s.Tip, 0.0387f, RetroUi.Grey, 0.02f, 1f - row * 2f, 0.98f, 1f - row, TextAlignmentOptions.Left, null, 0.0258f);
            return;
        }
        // When there are more jobs than rows, the last one says so instead of leaving
        // whoever is waiting to wonder where theirs went.
        int rows = Math.Min(s.Queue.Count, s.Queue.Count > _queueRows ? _queueRows - 1 : _queueRows);
        for (int r = 0; r < rows; r++)
        {
            var q = s.Queue[r];
            // Add one to r to skip the header strip. Row 0 spans from 1 − row down to 1 − 2·row.
            float top = 1f - (r + 1) * row;
            // Clamped so a row that overruns the panel ends at its bottom edge instead of below
            // it.
            float bottom = Math.Max(0f, top - row);
            // Ready rows take their own fill in place of the zebra stripe.
            if (q.Ready) RetroUi.Panel(panel, "Ready", ReadyFill, 0f, bottom, 1f, top);
            else if (r % 2 == 1) RetroUi.Panel(panel, "Zebra", RetroUi.Zebra, 0f, bottom, 1f, top);

            // The status colour may arrive with or without a leading '#'. It is stripped before
            // being passed to Hex.
            Color c = RetroUi.Hex(q.StatusColour.TrimStart('#'));
            RetroUi.Label(panel, $"<b>{q.Code}</b>", 0.0387f, RetroUi.Ink, cols[0], bottom, cols[1] - 0.01f, top, TextAlignmentOptions.Left, null, 0.0258f);
            RetroUi.Label(panel, q.On, 0.03655f, RetroUi.Grey, cols[1], bottom, cols[2] - 0.01f, top, TextAlignmentOptions.Left, null, 0.0258f);
            RetroUi.Label(panel, $"<b>{q.Status}</b>", 0.03655f, c, cols[2], bottom, cols[3] - 0.01f, top, TextAlignmentOptions.Left, null, 0.0258f);
            RetroUi.Label(panel, q.Time, 0.03655f, RetroUi.Ink, cols[3], bottom, cols[4], top, TextAlignmentOptions.Right, null, 0.0258f);
        }
        // When there are more jobs than rows, the last one says so instead of leaving
        // whoever is waiting to wonder where theirs went.
        if (rows < s.Queue.Count)
            RetroUi.Label(panel, $"+{s.Queue.Count - rows} more", 0.03655f, RetroUi.Grey,
                          0.02f, Math.Max(0f, 1f - (rows + 2) * row), 0.98f, 1f - (rows + 1) * row);
    }
}
