/*
 * Lets the player type a fingerprint code, with letters plus '-' for smudged positions, and submit
 * it as a print search. It also lists searches still waiting to be written up, at the lab or
 * answered. Build runs once, from Setup or OnSetup, and picks one of two looks. The retro view is
 * built a frame later from Update, once its RectTransform has a height. The vanilla list-and-text
 * layout is used otherwise, and also when the retro build throws. Update then drives either
 * RetroUpdate or the vanilla path, and both share _input, _length, _cursor and _lastResult. Submit
 * turns the input into a result message through PrintSearch and Reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.Attributes;
using SOD.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DetectiveRoutine.Model;
using DetectiveRoutine.Cruncher.Retro;

namespace DetectiveRoutine.Cruncher;

/// Search an employer's print records, over the Cruncher. Partial prints work: letters you
/// know, '-' for the ones that are too smudged.
public partial class PrintsApp : CruncherAppContent
{
    /// <summary>
    /// Paths are resolved under this app's transform by Find; a missing one only logs a warning and
    /// leaves that part unwired.
    /// </summary>
    private const string ListPath = "VmaiList";
    private const string HeaderPath = "VmailDisplay/ToFromText";
    private const string BodyPath = "VmailDisplay/VmaiDisplay/ElementParent/VmailText";
    private const string BackPath = "VmailDisplay/VmaiDisplay/PageBackButton";
    private const string ForwardPath = "VmailDisplay/VmaiDisplay/PageForwardButton";
    private const string SubmitPath = "VmailDisplay/VmaiDisplay/Print";
    /// <summary>
    /// Input cap used when the bridge reports a code length of 0 or less, the same case in which
    /// the header says print records aren't available.
    /// </summary>
    private const int FallbackMaxLength = 12;
    /// <summary>
    /// Passed to GameMessage.Broadcast in Submit along with ResultIcon.
    /// </summary>
    private const InterfaceController.GameMessageType ResultMessageType = 0;
    private const InterfaceControls.Icon ResultIcon = (InterfaceControls.Icon)7;

    private bool _built;
    private ComputerOSMultiSelect? _list;
    private TextMeshProUGUI? _header;
    private TextMeshProUGUI? _body;
    /// <summary>
    /// Maps each list option's native pointer to its print, so a selected or displayed list element
    /// can be traced back to the print; Fill rebuilds it from scratch.
    /// </summary>
    private readonly Dictionary<IntPtr, CaseBoard.Print> _byOption = new();
    /// <summary>
    /// The element last copied into the input; comparing against it copies a selection once rather
    /// than every frame, so typing after a click isn't overwritten.
    /// </summary>
    private ComputerOSMultiSelectElement? _shown;
    private string _input = "";
    /// <summary>
    /// Code length from the bridge; 0 or less means unknown and switches to FallbackMaxLength.
    /// </summary>
    private int _length;
    /// <summary>
    /// Message from the last Submit; every input change clears it so an old answer never sits under
    /// new input.
    /// </summary>
    private string? _lastResult;
    private bool _cursor;
    /// <summary>
    /// Unscaled time of the next cursor toggle, half a second apart.
    /// </summary>
    private float _nextBlink;

    // The retro look: the pinned prints show as chips; click one and its code goes in the box.
    private readonly List<CaseBoard.Print> _retroPrints = new();
    /// <summary>
    /// Index into _retroPrints of the highlighted chip; -1 means none.
    /// </summary>
    private int _retroPick = -1;
    /// <summary>
    /// Set by Build; while true Update does nothing but retry TryBuildRetro.
    /// </summary>
    private bool _retroPending;
    /// <summary>
    /// Marks the retro screen for a redraw; RetroUpdate clears it when it calls Show.
    /// </summary>
    private bool _retroDirty;
    private ForensicsRetroView? _retro;
    /// <summary>
    /// Unscaled time of the next forced once-a-second redraw.
    /// </summary>
    private float _retroNext;
    /// <summary>
    /// After an exception in the retro look, Update skips RetroUpdate until this time.
    /// </summary>
    private float _retroQuiet;

    public PrintsApp(IntPtr ptr) : base(ptr) { }

    public override void Setup(ComputerController cc)
    {
        // The controller has to be set before Build, which returns early without one.
        controller = cc;
        Build();
    }

    public override void OnSetup() => Build();

    /// Overridden empty: this app prints nothing.
    public override void PrintButton() { }

    [HideFromIl2Cpp]
    private void Build()
    {
        // Both Setup and OnSetup call this, so _built keeps the listeners and views from being
        // added twice.
        if (_built || controller == null) return;
        _built = true;
        if (Plugin.Cfg.RetroLook.Value)
        {
            try
            {
                RetroUi.TakeFonts(transform);
                _length = PartialPrintsBridge.CodeLength();
                _retroPrints.Clear();
                // The chips are a snapshot taken here; RetroScreen and OnOf read this list, not
                // CaseBoard.
                _retroPrints.AddRange(CaseBoard.Prints());
                _retroPending = true;     // its rect isn't laid out on the first frame
                return;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[cruncher] prints retro failed, using the old look: {e}");
            }
        }
        BuildVanilla();
    }

    [HideFromIl2Cpp]
    private void TryBuildRetro()
    {
        var r = GetComponent<RectTransform>();
        if (r == null || r.rect.height <= 0.0001f) return;   // not laid out yet, try again next frame
        _retroPending = false;
        // The view gets two callbacks: one leaves the app, the other forwards a chip click index
        // to RetroSelect.
        var view = new ForensicsRetroView(this, () => controller?.OnAppExit(), i => RetroSelect(i));
        try
        {
            view.Build(r);
            _retro = view;
            _retroDirty = true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[cruncher] prints retro failed, using the old look: {e}");
            // Removes whatever the failed Build already added before the vanilla layout is wired
            // onto the same objects.
            try { view.Undo(); }
            catch (Exception u) { Plugin.Log.LogError($"[cruncher] prints retro undo: {u.Message}"); }
            _retro = null;
            BuildVanilla();
        }
    }

    [HideFromIl2Cpp]
    private void BuildVanilla()
    {
        try
        {
            SetText("AppTitleText", "Print Search");
            SetText("Exit/Text (TMP)", "Exit");
            SetText("VmailDisplay/VmaiDisplay/Print/Text (TMP)", "Submit");
            OnClick("Exit", () => controller.OnAppExit());
            OnClick(SubmitPath, Submit);
            OnClick(BackPath, () => Turn(-1));
            OnClick(ForwardPath, () => Turn(1));

            _header = Find<TextMeshProUGUI>(HeaderPath);
            _body = Find<TextMeshProUGUI>(BodyPath);
            // Page overflow splits long body text into pages, which Turn steps through with the
            // back and forward buttons.
            if (_body != null)
            {
                _body.enableAutoSizing = false;
                _body.overflowMode = TextOverflowModes.Page;
                _body.pageToDisplay = 1;
            }
            _list = Find<ComputerOSMultiSelect>(ListPath);
            _list?.Setup(controller!);
            _length = PartialPrintsBridge.CodeLength();
            // Fill ends with Show, so the body text is filled straight away.
            Fill();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[cruncher] prints app setup failed: {e}");
        }
    }

    // Give the typing field back when the app closes.
    private void OnDisable() => CruncherTyping.Release();

    private void Update()
    {
        try
        {
            // Nothing else runs until the retro view is built or has fallen back to the vanilla
            // layout.
            if (_retroPending) { TryBuildRetro(); return; }
            if (_retro != null)
            {
                // After something broke, stop for a few seconds rather than log 60 times a
                // second.
                if (Time.unscaledTime >= _retroQuiet) RetroUpdate();
                return;
            }
            // No list means the vanilla setup failed or didn't find it, so there is nothing to
            // keep in sync.
            if (_list == null) return;
            // Rewritten every frame, so each list element's second line keeps saying where its
            // print is.
            Subtitles();
            var chosen = _list.selected;
            if (chosen != _shown)
            {
                _shown = chosen;
                // Only options found in _byOption count: clicking one copies its code into the
                // input and drops the old result.
                if (chosen?.option is { } o && _byOption.TryGetValue(o.Pointer, out var print))
                {
                    _input = print.Code;
                    _lastResult = null;
                    Show();
                }
            }
            if (Typing())
            {
                // Held every frame it's typed, not only on the frame it's picked up.
                CruncherTyping.Hold();
                // Returning skips the blink step for this frame; Show has already redrawn the
                // header.
                if (ReadKeys()) { _lastResult = null; Show(); return; }
            }
            // Every 0.5 s the cursor flips and only the header is redrawn, not the body.
            if (Time.unscaledTime >= _nextBlink)
            {
                _nextBlink = Time.unscaledTime + 0.5f;
                _cursor = !_cursor;
                Header();
            }
        }
        catch (Exception e)
        {
            // In the retro look, back off for five seconds rather than log every frame.
            if (_retro != null) _retroQuiet = Time.unscaledTime + 5f;
            Plugin.Log.LogError($"[cruncher] prints app: {e.Message}");
        }
    }

    [HideFromIl2Cpp]
    private bool ReadKeys()
    {
        // With an unknown length of 0, for example, up to 12 characters can be typed.
        var max = _length > 0 ? _length : FallbackMaxLength;
        bool changed = false;
        // KeyCode.A + i walks the 26 letter keys in order; each one pressed this frame is appended
        // while there is room.
        for (int i = 0; i < 26; i++)
        {
            if (Input.GetKeyDown(KeyCode.A + i) && _input.Length < max)
            {
                _input += (char)('A' + i);
                changed = true;
            }
        }
        // Minus, keypad minus and space each add one smudge, at most one per frame.
        if ((Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)
             || Input.GetKeyDown(KeyCode.Space)) && _input.Length < max)
        {
            _input += "-";
            changed = true;
        }
        if (Input.GetKeyDown(KeyCode.Backspace) && _input.Length > 0)
        {
            // Drops the last character only; Delete below clears everything.
            _input = _input[..^1];
            changed = true;
        }
        if (Input.GetKeyDown(KeyCode.Delete) && _input.Length > 0)
        {
            _input = "";
            changed = true;
        }
        // Returns false because Submit has already set the result and called Show.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { Submit(); return false; }
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Let go of the typing field before leaving.
            CruncherTyping.Release();
            controller?.OnAppExit();
            return false;
        }
        return changed;
    }

    [HideFromIl2Cpp]
    private void Fill()
    {
        if (_list == null) return;
        _byOption.Clear();
        // UpdateElements takes an Il2Cpp list, so the options are built into one.
        var items = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
        foreach (var p in CaseBoard.Prints())
        {
            var option = new ComputerOSMultiSelect.OSMultiOption { text = p.Code };
            // The pointer of this new option is the key that Update and Subtitles later look up
            // through el.option.
            _byOption[option.Pointer] = p;
            items.Add(option);
        }
        _list.UpdateElements(items);
        Subtitles();
        Show();
    }

    [HideFromIl2Cpp]
    private void Subtitles()
    {
        var options = _list?.options;
        if (options == null) return;
        var list = options;
        foreach (var el in list)
        {
            if (el?.elementText2 == null || el.option == null) continue;
            if (!_byOption.TryGetValue(el.option.Pointer, out var print)) continue;
            var onto = print.Evidence.parent;
            // A print lying on an object reads "On: " plus its name; one with no parent reads
            // "Pinned print".
            el.elementText2.text = onto != null ? $"On: {CaseBoard.NameOf(onto)}" : "Pinned print";
        }
    }

    [HideFromIl2Cpp]
    private void Show()
    {
        // In the retro look nothing is drawn here; RetroUpdate redraws on its next frame.
        if (_retro != null) { _retroDirty = true; return; }
        Header();
        if (_body != null) _body.text = string.Join("\n", BodyLines());
    }

    [HideFromIl2Cpp]
    private List<string> BodyLines()
    {
        var lines = new List<string>
        {
            "Type the print on your keyboard: the letters you can read, '-' (or space) for a " +
            "smudged one. Backspace deletes, Delete clears, Enter submits.",
            "",
            _byOption.Count == 0
                ? "Pin fingerprints to your case board and they'll show up on the left."
                : "Click a print on the left to copy it here. Several smudged prints of the " +
                  "same person add up to one better search.",
            "",
            "The more letters you know, the sooner the lab answers.",
        };
        // Searches still to be written up, then the ones at the lab.
        var waiting = Reports.Pending.Where(r => r.Kind == Reports.Kind.PrintSearch).ToList();
        // Searches already at the lab, each with the game time at which it is due.
        var labCleared = PrintSearch.Pending;
        if (waiting.Count > 0 || labCleared.Count > 0)
        {
            lines.Add("");
            float now = SessionData.Instance.gameTime;
            foreach (var r in waiting)
                lines.Add($"- {r.Pattern}: write it up in Reports");
            foreach (var p in labCleared)
                // max(1,...): an answer that's due any moment still says "about 1h left".
                lines.Add($"- {p.Pattern}: at the lab, about {Math.Max(1, Mathf.CeilToInt(p.ReadyAt - now))}h left");
        }
        // The last Submit's message always comes last, after the queue.
        if (_lastResult != null) { lines.Add(""); lines.Add(_lastResult); }
        return lines;
    }

    [HideFromIl2Cpp]
    private void Header()
    {
        if (_header == null) return;
        _header.text = string.Join("\n", HeaderLines());
    }

    [HideFromIl2Cpp]
    private List<string> HeaderLines()
    {
        var lines = new List<string>();
        var max = _length > 0 ? _length : FallbackMaxLength;
        // The underscore shows only during the blink's on phase and while there is room, so a full
        // code shows no cursor.
        lines.Add("Print: " + _input + (_cursor && _input.Length < max ? "_" : ""));
        lines.Add(_length > 0
            ? $"{_length} characters, A-{PartialPrintsBridge.LastLetter()}, '-' for a smudge"
            : "Print records aren't available");
        // The not-employed message is shown before any check of the input itself.
        var problem = Employment.Employed ? PrintSearch.Validate(_input) : "You're not on the force.";
        if (problem != null)
        {
            lines.Add(problem);
        }
        else
        {
            // With no problem the status line gives lab hours in format 0.#, such as "2.5h", and
            // the write-up minutes; a PrintSearchWriteHours of 0.25 gives "15 min".
            var wild = PrintSearch.Wildcards(_input);
            // max(1,...): a very short write-up never reads as "a 0 min write-up".
            lines.Add($"Lab: about {PrintSearch.LabHours(_input):0.#}h ({wild} smudged), " +
                $"after a {Math.Max(1, (int)Math.Round(Plugin.Cfg.PrintSearchWriteHours.Value * 60f))} min write-up");
        }
        return lines;
    }

    // ------------------------------------------------------------------
    // Retro look, beside the vanilla build.
    // ------------------------------------------------------------------

    [HideFromIl2Cpp]
    private void RetroUpdate()
    {
        if (Typing())
        {
            // Every frame it is typed, not the frame it is picked up -- see the vanilla build.
            CruncherTyping.Hold();
            // Input changes only mark the screen dirty; the redraw happens once at the end of this
            // method.
            if (ReadKeys()) { _lastResult = null; _retroDirty = true; }
        }
        if (Time.unscaledTime >= _nextBlink)
        {
            _nextBlink = Time.unscaledTime + 0.5f;
            _cursor = !_cursor;
            _retroDirty = true;
        }
        // Redraw once a second anyway: the hours left at the lab follow game time, which
        // nothing here watches.
        if (Time.unscaledTime >= _retroNext) { _retroNext = Time.unscaledTime + 1f; _retroDirty = true; }
        // Tick runs every frame, and Show runs at most once a frame, only when something changed.
        _retro!.Tick();
        if (_retroDirty) { _retroDirty = false; _retro.Show(RetroScreen()); }
    }

    /// Clicking a chip copies that pinned print's code into the box.
    [HideFromIl2Cpp]
    private void RetroSelect(int index)
    {
        // Indexes outside the snapshot are ignored and leave the current pick alone.
        if (index < 0 || index >= _retroPrints.Count) return;
        _retroPick = index;
        _input = _retroPrints[index].Code;
        _lastResult = null;
        _retroDirty = true;
    }

    [HideFromIl2Cpp]
    private ForensicsScreen RetroScreen()
    {
        float now = SessionData.Instance.gameTime;
        // Index 1 of the header lines is the format line and index 2 the status line; the guards
        // cover shorter lists.
        var lines = HeaderLines();
        var problem = Employment.Employed ? PrintSearch.Validate(_input) : "You're not on the force.";
        // StatusOk is true only when the player is employed and the input passes validation.
        var ok = problem == null;
        // Format and status are the same lines the vanilla header shows.
        var shot = new ForensicsScreen
        {
            Input = _input,
            Cursor = _cursor,
            Length = _length > 0 ? _length : FallbackMaxLength,
            Format = lines.Count > 1 ? lines[1] : "",
            Status = lines.Count > 2 ? lines[2] : "",
            StatusOk = ok,
            Result = _lastResult,
            Chip = _retroPick,
            Hint = "Click a pinned print to fill in its code.",
            NoChips = "Pin fingerprints to your case board and they'll show up here.",
            Tip = "Nothing at the lab. The more letters you know, the sooner the lab answers.",
        };
        var division = Employment.Employed ? Employment.Division : null;
        int at = PrintSearch.Pending.Count;
        // For example a division and 2 pending searches give "<short division> · 2 at the lab", no
        // division gives "2 at the lab", and neither gives an empty subtitle.
        shot.Subtitle = (division != null ? RetroUi.ShortDivision(division.name) : "")
            + (at > 0 ? $"{(division != null ? " · " : "")}{at} at the lab" : "");
        foreach (var p in _retroPrints) shot.Chips.Add(p.Code);
        // Rows go in order: searches to write up, then those at the lab, then answered ones.
        foreach (var r in Reports.Pending)
        {
            // Searches still to be written up point the player to Reports.
            if (r.Kind == Reports.Kind.PrintSearch)
                shot.Queue.Add(new LabRow(r.Pattern ?? "", OnOf(r.Pattern), "write it up", "#A85F00", "in Reports", false));
        }
        foreach (var p in PrintSearch.Pending)
        {
            shot.Queue.Add(new LabRow(p.Pattern, OnOf(p.Pattern), "at the lab", "#2343A8",
                $"about {Math.Max(1, Mathf.CeilToInt(p.ReadyAt - now))}h left", false));
        }
        // Filed print-search reports become "answered" rows unless the same pattern is still
        // pending at the lab.
        foreach (var r in Reports.Filed(now))
        {
            if (r.Kind != Reports.Kind.PrintSearch) continue;
            // Still at the lab: already listed above.
            if (PrintSearch.Pending.Any(p => p.Pattern == r.Pattern)) continue;
            shot.Queue.Add(new LabRow(r.Pattern ?? "", OnOf(r.Pattern), "answered", "#1C7A35", "see your vmail", true));
        }
        // The Submit action calls the same Submit as the vanilla button and Enter.
        shot.Actions.Add(new RetroAction("Submit", Submit, false));
        return shot;
    }

    /// What a pattern's print is on, "pinned print" if it's on nothing, "-" if it isn't pinned.
    [HideFromIl2Cpp]
    private string OnOf(string? pattern)
    {
        // Looks for the first chip with exactly this code; prints pinned after the snapshot aren't
        // found and give "-".
        var print = pattern == null ? null : _retroPrints.FirstOrDefault(p => p.Code == pattern);
        var onto = print?.Evidence.parent;
        return onto != null ? CaseBoard.NameOf(onto) : print != null ? "pinned print" : "-";
    }

    [HideFromIl2Cpp]
    private void Turn(int delta)
    {
        if (_body == null) return;
        // Forces a layout so pageCount matches the current text before the page is clamped.
        _body.ForceMeshUpdate();
        // At least one page keeps Clamp's range valid; at page 3 of 3, forward stays at 3 and back
        // from 1 stays at 1.
        var pages = Math.Max(1, _body.textInfo.pageCount);
        _body.pageToDisplay = Math.Clamp(_body.pageToDisplay + delta, 1, pages);
    }

    [HideFromIl2Cpp]
    private void Submit()
    {
        // Copies the input so the validation and the report get the same string.
        var input = _input;
        _lastResult = Employment.Employed
            ? PrintSearch.Validate(input) ?? Reports.ExpectPrintSearch(input, Station())
            : "You're not on the force.";
        Show();
        // The same message is shown in the app and broadcast as an in-game message.
        Lib.GameMessage.Broadcast(_lastResult, ResultMessageType, ResultIcon, null, 0f);
    }

    /// <summary>
    /// Null if any link in the chain from the controller to the location's address is missing.
    /// </summary>
    [HideFromIl2Cpp]
    private NewAddress? Station() => controller?.ic?.interactable?.node?.gameLocation?.thisAsAddress;

    [HideFromIl2Cpp]
    private T? Find<T>(string path) where T : Component
    {
        var t = transform.Find(path);
        var c = t != null ? t.GetComponent<T>() : null;
        // Logs the type and path of anything not found, so a missing UI part is visible in the
        // log.
        if (c == null) Plugin.Log.LogWarning($"[cruncher] no {typeof(T).Name} at {path}");
        return c;
    }

    [HideFromIl2Cpp]
    private void SetText(string path, string text)
    {
        var t = Find<TextMeshProUGUI>(path);
        if (t != null) t.text = text;
    }

    [HideFromIl2Cpp]
    private void OnClick(string path, Action action)
    {
        var b = Find<Button>(path);
        // Each call adds another listener; Build's _built flag keeps these from being wired twice.
        if (b != null) b.onClick.AddListener(action);
    }
}
