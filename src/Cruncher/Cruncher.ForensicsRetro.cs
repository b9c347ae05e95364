/*
 * Draws a retro print-search screen on top of the Cruncher app. Build hides the app's active
 * children and lays out a window with a terminal, a chip tray, a queue list and a bottom bar. Show
 * takes a ForensicsScreen snapshot and redraws only the regions whose joined-string signature
 * differs from the last one drawn. Chip paging sets a flag so that Tick replays the last snapshot
 * once. Undo destroys the window and reactivates what Build hid. Show does nothing until Build has
 * run.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DetectiveRoutine.Cruncher
{
    /// <summary>
    /// What the retro print-search screen shows: the code being typed in a
    /// terminal, the chips to pick from, the crafting queue and the action
    /// buttons along the bottom.
    /// </summary>
    internal sealed class ForensicsScreen
    {
        /// <summary>
        /// Shown in the window's subtitle. It is compared on its own, apart from the other
        /// signatures.
        /// </summary>
        public string Subtitle = "";
        /// <summary>The code typed so far; Length is how long it must be.</summary>
        public string Input = "";
        /// <summary>
        /// When true, the first missing position is drawn as an underscore instead of a dim dot.
        /// </summary>
        public bool Cursor;
        /// <summary>
        /// Zero or less means no fixed length. The terminal then pads to at least eight positions,
        /// or to one more than the input.
        /// </summary>
        public int Length;
        /// <summary>
        /// Characters per group in the terminal. Values below 1 act as 1, and 2 with exactly ten
        /// groups gets the R/L halves.
        /// </summary>
        public int Group = 1;
        /// <summary>What shape the typed characters take.</summary>
        public string Format = "";
        public string Status = "";
        /// <summary>
        /// Picks green for the status line when true and amber when false.
        /// </summary>
        public bool StatusOk;
        /// <summary>
        /// Shown above the chips only when there is at least one chip. NoChips takes its place
        /// otherwise.
        /// </summary>
        public string Hint = "";
        public readonly List<string> Chips = new List<string>();
        /// <summary>
        /// Index into Chips of the highlighted chip. -1 matches no chip.
        /// </summary>
        public int Chip = -1;
        public string NoChips = "";
        /// <summary>The result the device reports, shown beneath the status.</summary>
        public string Result;
        public readonly List<LabRow> Queue = new List<LabRow>();
        /// <summary>The crafting queue's own empty-state line.</summary>
        public string Tip = "";
        /// <summary>
        /// Drawn right to left from the bottom bar's right edge, so the last action sits rightmost.
        /// </summary>
        public readonly List<Retro.RetroAction> Actions = new List<Retro.RetroAction>();
    }

    internal sealed class ForensicsRetroView
    {
        private readonly CruncherAppContent _app;
        private readonly Action _exit;
        /// <summary>
        /// Receives the chip's index in the whole Chips list, not its position on the page.
        /// </summary>
        private readonly Action<int> _select;
        private RectTransform _window, _terminal, _chips, _queue, _bottom;
        private TextMeshProUGUI _subtitle;
        /// <summary>
        /// Only children that were active before Build. Undo turns these back on and leaves already
        /// inactive ones alone.
        /// </summary>
        private readonly List<GameObject> _hidden = new List<GameObject>();
        private int _chipPage, _chipPages = 1, _chipsPerPage = 5, _queueRows = 4;
        /// <summary>
        /// The latest snapshot, kept so Tick can redraw without a new one.
        /// </summary>
        private ForensicsScreen _last;
        private bool _redraw;
        /// <summary>
        /// Last drawn signature of each region. The terminal signature always contains separators,
        /// so the first Show always draws the terminal.
        /// </summary>
        private string _sigSub = "", _sigTerminal = "", _sigChips = "", _sigQueue = "", _sigBottom = "";
        /// <summary>
        /// Control characters unlikely to appear in display text, so joined fields cannot run
        /// together into the same signature. Sep1 separates fields and Sep2 separates list items.
        /// </summary>
        private const string Sep1 = "\u001F";
        private const string Sep2 = "\u001E";
        /// <summary>First chip of each page, computed in Show: chips are as wide as
        /// their words are long, so paging moves whole rows.</summary>
        private readonly List<int> _chipStarts = new List<int> { 0 };
        /// <summary>A chip's narrowest width, the gap between chips and the width
        /// of a row, as fractions of the tray.</summary>
        private const float ChipW = 0.15f;
        private const float ChipGap = 0.012f;
        private const float ChipRow = 0.85f;
        /// <summary>
        /// Example: a 10-character label gives 0.03 + 0.135 = 0.165. A 5-character one gives
        /// 0.0975, raised to 0.15. Anything over 60 characters is capped at the 0.85 row.
        /// </summary>
        private static float ChipWidth(string text) =>
            Math.Min(ChipRow, Math.Max(ChipW, 0.03f + text.Length * 0.0135f));

        /// <summary>
        /// Only stores the callbacks; nothing is created until Build.
        /// </summary>
        public ForensicsRetroView(CruncherAppContent app, Action exit, Action<int> select)
        {
            _app = app;
            _exit = exit;
            _select = select;
        }

        public void Build(RectTransform root)
        {
            Transform content = _app.transform;
            Retro.RetroUi.Height = root.rect.height;
            // Hides each active child of the app content so that only the retro window is visible.
            for (int i = 0; i < content.childCount; i++)
            {
                GameObject child = content.GetChild(i).gameObject;
                if (child.activeSelf)
                {
                    _hidden.Add(child);
                    child.SetActive(false);
                }
            }

            (_window, _subtitle, var field) = Retro.RetroUi.Window(content, "Print Search", Exit);
            // The tuple from Window gives the anchors of the window's inner area, and the reader
            // fills it.
            RectTransform reader = Retro.RetroUi.Rect(_window, "ForensicsUI", field.Item1, field.Item2, field.Item3, field.Item4);
            // Regions are fractions of the reader's height: terminal at the top 37%, chips at
            // 0.5–0.615, queue at 0.125–0.49, bottom bar at 0–0.11.
            _terminal = Retro.RetroUi.Frame(reader, "Terminal", TermBg, false, 0f, 0.63f, 1f, 1f);
            _chips = Retro.RetroUi.Rect(reader, "Chips", 0f, 0.5f, 1f, 0.615f);
            RectTransform list = Retro.RetroUi.Frame(reader, "Queue", Retro.RetroUi.Field, false, 0f, 0.125f, 1f, 0.49f);
            _queue = Retro.RetroUi.Rect(list, "Rows", 0.01f, 0.02f, 0.99f, 0.98f);
            _bottom = Retro.RetroUi.Rect(reader, "Bottom", 0f, 0f, 1f, 0.11f);
            // How many queue rows the list's height holds, derived from the same
            // row size the drawing uses, so the overflow line agrees with it.
            _queueRows = Math.Max(2, (int)(_queue.rect.height / Retro.RetroUi.Size(Retro.RetroUi.RowH)) - 1);
            _chipsPerPage = Math.Max(2, 5);
            // The debug log reports the window size, derived row and chip counts, the hidden
            // children and the fonts.
            if (Plugin.Cfg.DebugLogging.Value)
            {
                Plugin.Log.LogInfo($"[cruncher] prints retro: window {root.rect.width:0.###}×{root.rect.height:0.###}, {_queueRows} queue rows, {_chipsPerPage} chips a page; hid [{string.Join(", ", _hidden.Select(g => g.name))}]; fonts {Retro.RetroUi.FontsText()}");
            }
        }

        /// <summary>
        /// Can be called repeatedly: the window is nulled and the hidden list cleared after the
        /// first call.
        /// </summary>
        public void Undo()
        {
            // Unity's Destroy takes effect only at the end of the frame, so the window is
            // deactivated first to vanish at once.
            if (_window != null) { _window.gameObject.SetActive(false); UnityEngine.Object.Destroy(_window.gameObject); _window = null; }
            // Hidden children may have been destroyed meanwhile; Unity's null check skips them.
            foreach (GameObject child in _hidden) if (child != null) child.SetActive(true);
            _hidden.Clear();
        }

        /// <summary>
        /// Handles the window's close button. A throwing exit callback is logged instead of
        /// escaping the button's handler.
        /// </summary>
        private void Exit()
        {
            try { _exit(); }
            catch (Exception exception) { Plugin.Log.LogError($"[cruncher] prints retro exit: {exception.Message}"); }
        }

        /// <summary>A requested redraw happens once, on the next tick.</summary>
        public void Tick()
        {
            if (!_redraw || _last == null) return;
            _redraw = false;
            Show(_last);
        }

        /// <summary>
        /// Sets a flag instead of calling Show, so the tray, including the arrow being clicked, is
        /// not cleared from inside its own click. The redraw then happens on the next Tick.
        /// </summary>
        private void TurnChips(int delta)
        {
            // Example: on page 2 of 3, delta +1 clamps back to 2, so nothing changes and no redraw
            // is requested.
            int page = Math.Clamp(_chipPage + delta, 0, Math.Max(0, _chipPages - 1));
            if (page == _chipPage) return;
            _chipPage = page;
            _redraw = true;
        }

        public void Show(ForensicsScreen s)
        {
            // Without the regions from Build there is nothing to draw into, and the snapshot is
            // not even kept.
            if (_terminal == null || _chips == null || _queue == null || _bottom == null) return;
            _last = s;
            if (_subtitle != null && s.Subtitle != _sigSub) { _sigSub = s.Subtitle; _subtitle.text = s.Subtitle; }
            string terminalSignature = string.Join(Sep1, s.Input, s.Cursor, s.Length, s.Format, s.Status, s.StatusOk, s.Result ?? "");
            if (terminalSignature != _sigTerminal)
            {
                _sigTerminal = terminalSignature;
                Retro.RetroUi.Clear(_terminal);
                DrawTerminal(s);
            }
            // Chips are as wide as their words; a new page starts where a chip
            // would run past the row.
            _chipStarts.Clear();
            // Starting at MaxValue forces the first chip to open page 0. Example: widths 0.3, 0.3,
            // 0.3 put the cursor at 0.312, then 0.612. The third chip would reach 0.912 > 0.85, so
            // the starts are {0, 2}.
            float cursor = float.MaxValue;
            for (int i = 0; i < s.Chips.Count; i++)
            {
                float width = ChipWidth(s.Chips[i]);
                if (cursor + width > ChipRow) { _chipStarts.Add(i); cursor = 0f; }
                cursor += width + ChipGap;
            }
            // An empty chip list still counts as one page.
            if (_chipStarts.Count == 0) _chipStarts.Add(0);
            _chipPages = _chipStarts.Count;
            // Keeps the current page in range when the chip list shrinks between snapshots.
            _chipPage = Math.Clamp(_chipPage, 0, _chipPages - 1);
            // The page is part of the signature, so turning a page redraws the tray.
            string chipSignature = string.Join(Sep1, s.Chip, _chipPage, _chipPages, s.Hint, s.NoChips,
                string.Join(Sep2, s.Chips));
            if (chipSignature != _sigChips)
            {
                _sigChips = chipSignature;
                Retro.RetroUi.Clear(_chips);
                DrawChips(s);
            }
            string queueSignature = string.Join(Sep2, s.Queue.Select(q => $"{q.Code}:{q.On}:{q.Status}:{q.Time}:{q.Ready}")) + Sep1 + s.Tip;
            if (queueSignature != _sigQueue)
            {
                _sigQueue = queueSignature;
                Retro.RetroUi.Clear(_queue);
                DrawQueue(s);
            }
            string bottomSignature = string.Join(Sep2, s.Actions.Select(a => a.Label + a.Pressed));
            if (bottomSignature != _sigBottom)
            {
                _sigBottom = bottomSignature;
                Retro.RetroUi.Clear(_bottom);
                // The key help sits in the left two-thirds, and the buttons fill from the right.
                Retro.RetroUi.Label(_bottom, "Enter submits · Backspace deletes · Delete clears", 0.036550004f, Retro.RetroUi.Grey,
                    0.01f, 0f, 0.66f, 1f, TextAlignmentOptions.Left, null, 0.025800003f);
                // Each button is 0.22 wide with a 0.015 gap. With three actions they span 0.78–1,
                // 0.545–0.765 and 0.31–0.53.
                float x = 1f;
                for (int i = s.Actions.Count - 1; i >= 0; i--)
                {
                    Retro.RetroUi.ButtonAt(_bottom, s.Actions[i].Label, s.Actions[i].Click, x - 0.22f, 0f, x, 1f, s.Actions[i].Pressed, 0.043f, true);
                    x -= 0.235f;
                }
            }
        }

        // Terminal palette: blue-black glass, pale cyan.
        private static readonly Color TermBg = Retro.RetroUi.Hex("0B1A2E");
        private static readonly Color TermText = Retro.RetroUi.Hex("A6E8F2");
        /// <summary>
        /// The same colour as the #5F8CA6 used in the rich-text dot and R/L tags below.
        /// </summary>
        private static readonly Color TermDim = Retro.RetroUi.Hex("5F8CA6");
        private static readonly Color TermOk = Retro.RetroUi.Hex("8FE3A1");
        private static readonly Color TermWarn = Retro.RetroUi.Hex("F2C46D");
        private static readonly Color ReadyFill = Retro.RetroUi.Hex("CBEAD2");

        /// <summary>The code on a blue-black terminal: typed characters, a cursor or
        /// dim dots for the positions still missing, in groups; beneath it the
        /// format, the status and the device's result.</summary>
        private void DrawTerminal(ForensicsScreen s)
        {
            RectTransform terminal = _terminal;
            Retro.RetroUi.Label(terminal, "PRINT CODE", 0.036000002f, TermDim,
                0.025f, 0.8f, 0.6f, 0.97f, TextAlignmentOptions.Left, Retro.RetroUi.CapsFont, 0f);
            // Example: with Length 0 and input "ABC" this is max(4, 8) = 8. With a 9-character
            // input it is 10, so one free position always remains.
            int total = s.Length > 0 ? s.Length : Math.Max(s.Input.Length + 1, 8);
            // Input longer than Length leaves nothing missing, so no cursor or dots are drawn.
            int missing = Math.Max(0, total - s.Input.Length);
            // Groups are set one space apart; a ten-pair code is split into two
            // marked halves.
            const string blockGap = "   ";
            const string pairGap = " ";
            // One cell per typed character. Padding cells are markup strings, but each still
            // counts as one cell when grouping.
            List<string> cells = s.Input.Select(c => c.ToString()).ToList();
            if (missing > 0) cells.Add(s.Cursor ? "_" : "<color=#5F8CA6>.</color>");
            for (int i = 1; i < missing; i++) cells.Add("<color=#5F8CA6>.</color>");
            // Example: Length 6, Group 2, input "A1B" with the cursor on gives cells A,1,B,_,.,.
            // and the groups "A1 B_ ..".
            int groupSize = Math.Max(1, s.Group);
            var groups = new List<string>();
            for (int i = 0; i < cells.Count; i += groupSize)
                groups.Add(string.Concat(cells.Skip(i).Take(groupSize)));
            string joined = string.Join(pairGap, groups);
            // Exactly ten pairs, i.e. twenty cells, are split into halves of five labelled R and
            // L, with a wider gap between them.
            if (groupSize == 2 && groups.Count == 10)
                joined = $"<color=#5F8CA6>R</color> {string.Join(pairGap, groups.Take(5))}{blockGap}<color=#5F8CA6>L</color> {string.Join(pairGap, groups.Skip(5))}";
            Retro.RetroUi.Label(terminal, $"<b>{joined}</b>", 0.081700005f, TermText,
                0.025f, 0.42f, 0.975f, 0.82f, TextAlignmentOptions.Left, null, 0.047300003f);
            Retro.RetroUi.Label(terminal, s.Format, 0.036550004f, TermDim,
                0.025f, 0.27f, 0.975f, 0.42f, TextAlignmentOptions.Left, null, 0.025800003f);
            Retro.RetroUi.Label(terminal, s.Status, 0.0387f, s.StatusOk ? TermOk : TermWarn,
                0.025f, 0.13f, 0.975f, 0.28f, TextAlignmentOptions.Left, null, 0.025800003f);
            // A null Result hides the line, while an empty string still shows "> ".
            if (s.Result != null)
                Retro.RetroUi.Label(terminal, $"> {s.Result}", 0.036550004f, TermText,
                    0.025f, 0.01f, 0.975f, 0.14f, TextAlignmentOptions.Left, null, 0.023650002f);
        }

        /// <summary>One button per chip on the current page, packed by width, and
        /// paging arrows when the chips need more than one page.</summary>
        private void DrawChips(ForensicsScreen s)
        {
            RectTransform tray = _chips;
            Retro.RetroUi.Label(tray, s.Chips.Count > 0 ? s.Hint : s.NoChips, 0.0387f, Retro.RetroUi.Grey,
                0.005f, 0.56f, 0.995f, 1f, TextAlignmentOptions.Left, null, 0.0344f);
            if (s.Chips.Count == 0) return;
            // The page's chips run from its start to the next page's start. The last page runs to
            // the end of the list.
            int first = _chipStarts[Math.Clamp(_chipPage, 0, _chipStarts.Count - 1)];
            int last = _chipPage + 1 < _chipStarts.Count ? _chipStarts[_chipPage + 1] : s.Chips.Count;
            float x = 0f;
            for (int i = first; i < last; i++)
            {
                // A per-iteration copy, because a C# for-loop variable is shared by every closure
                // made in the loop.
                int printIndex = i;
                float width = ChipWidth(s.Chips[i]);
                Retro.RetroUi.ButtonAt(tray, s.Chips[i], () => _select(printIndex),
                    x, 0f, x + width, 0.52f, i == s.Chip, 0.0344f, true);
                x += width + ChipGap;
            }
            // The arrows sit at 0.86–1, right of the 0.85 chip row. Each is passed as pressed when
            // its page limit is reached.
            if (_chipPages > 1)
            {
                Retro.RetroUi.ButtonAt(tray, "<", () => TurnChips(-1),
                    0.86f, 0f, 0.925f, 0.52f, _chipPage == 0, 0.05f, true);
                Retro.RetroUi.ButtonAt(tray, ">", () => TurnChips(1),
                    0.935f, 0f, 1f, 0.52f, _chipPage >= _chipPages - 1, 0.05f, true);
            }
        }

        /// <summary>The crafting queue: a header strip, one row per item (ready rows
        /// tinted, every other row striped), "+N more" when the queue is longer
        /// than its window, the tip when there is none.</summary>
        private void DrawQueue(ForensicsScreen s)
        {
            RectTransform list = _queue;
            // Guards the division against a zero-height list.
            float listHeight = Math.Max(1e-4f, list.rect.height);
            // Row height as a fraction of the list, using the same size that Build used to count
            // _queueRows.
            float rowHeight = Retro.RetroUi.Size(Retro.RetroUi.RowH) / listHeight;
            // The four queue columns across the list's width.
            float[] column = { 0.02f, 0.25f, 0.52f, 0.8f, 0.98f };
            // The header takes the top row slot, inset by 8% of a row at the top and bottom.
            RectTransform head = Cruncher.Retro.RetroUi.Panel(list, "Head",
                Retro.RetroUi.Strip, 0f, 1f - rowHeight * 0.92f, 1f, 1f - rowHeight * 0.08f);
            string[] headings = { "Code", "On", "Status", "Time" };
            for (int index = 0; index < 4; index++)
                Retro.RetroUi.Label(head, headings[index], 0.038250003f, Retro.RetroUi.Ink, column[index],
                    0f, column[index + 1] - 0.01f, 1f, index == 3 ? TextAlignmentOptions.Right : TextAlignmentOptions.Left,
                    Retro.RetroUi.CapsFont, 0.027000003f);
            // With no items, the tip goes in the slot below the header.
            if (s.Queue.Count == 0)
            {
                Retro.RetroUi.Label(list, s.Tip, 0.0387f, Retro.RetroUi.Grey, 0.02f,
                    1f - rowHeight * 2f, 0.98f, 1f - rowHeight, TextAlignmentOptions.Left, null, 0.025800003f);
                return;
            }
            // When the items overflow, one slot is kept for the "+N more" line. Example: 4 slots
            // and 6 items show 3 rows and "+3 more", while 4 items show all 4.
            int shown = Math.Min(s.Queue.Count, s.Queue.Count > _queueRows ? _queueRows - 1 : _queueRows);
            for (int i = 0; i < shown; i++)
            {
                LabRow row = s.Queue[i];
                // Item i goes in slot i + 1 under the header, and its bottom is clamped at the
                // list's edge.
                float top = 1f - (i + 1) * rowHeight, bottom = Math.Max(0f, top - rowHeight);
                // The ready tint takes precedence over the alternating stripe.
                if (row.Ready)
                    Retro.RetroUi.Panel(list, "Ready", ReadyFill, 0f, bottom, 1f, top);
                else if (i % 2 == 1)
                    Retro.RetroUi.Panel(list, "Zebra", Cruncher.Retro.RetroUi.Zebra, 0f, bottom, 1f, top);
                // The status colour is a hex string, with or without a leading '#'.
                Color colour = Cruncher.Retro.RetroUi.Hex(row.StatusColour.TrimStart('#'));
                Retro.RetroUi.Label(list, $"<b>{row.Code}</b>", 0.0387f, Retro.RetroUi.Ink, column[0],
                    bottom, column[1] - 0.01f, top, TextAlignmentOptions.Left, null, 0.025800003f);
                Retro.RetroUi.Label(list, row.On, 0.036550004f, Retro.RetroUi.Grey, column[1],
                    bottom, column[2] - 0.01f, top, TextAlignmentOptions.Left, null, 0.025800003f);
                Retro.RetroUi.Label(list, $"<b>{row.Status}</b>", 0.036550004f, colour, column[2],
                    bottom, column[3] - 0.01f, top, TextAlignmentOptions.Left, null, 0.025800003f);
                Retro.RetroUi.Label(list, row.Time, 0.036550004f, Retro.RetroUi.Ink, column[3],
                    bottom, column[4], top, TextAlignmentOptions.Right, null, 0.025800003f);
            }
            // Placed in the slot right after the last shown row, which is the one kept free above.
            if (shown < s.Queue.Count)
                Retro.RetroUi.Label(list, $"+{s.Queue.Count - shown} more", 0.036550004f, Retro.RetroUi.Grey,
                    0.02f, Math.Max(0f, 1f - (shown + 2) * rowHeight), 0.98f, 1f - (shown + 1) * rowHeight,
                    TextAlignmentOptions.Left, null, 0f);
        }
    }
}
