using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using DetectiveRoutine.Cruncher.Retro;
using DetectiveRoutine.Model;
using Il2CppInterop.Runtime.Attributes;
using SOD.Common.Lib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static DetectiveRoutine.Model.CaseBoard;
using static DetectiveRoutine.Model.Reports;
using Object = UnityEngine.Object;

namespace DetectiveRoutine.Cruncher;

/// <summary>
/// The print search app: type a fingerprint code, with '-' for a smudged mark, and submit it to the lab.
/// The player's pinned prints are listed, and a click copies one in.
/// </summary>
public class PrintsApp(IntPtr ptr) : CruncherAppContent(ptr)
{
    /// <summary>
    /// These paths point into the vmail page layout that the old look reuses. Any of them may be
    /// missing, and Find only logs a warning when one is.
    /// </summary>
    private const string ListPath = "VmaiList";
    private const string HeaderPath = "VmailDisplay/ToFromText";
    private const string BodyPath = "VmailDisplay/VmaiDisplay/ElementParent/VmailText";
    private const string BackPath = "VmailDisplay/VmaiDisplay/PageBackButton";
    private const string ForwardPath = "VmailDisplay/VmaiDisplay/PageForwardButton";
    private const string SubmitPath = "VmailDisplay/VmaiDisplay/Print";
    /// <summary>
    /// Used as the code length whenever Fingerprints.CodeLength() gives zero or less.
    /// </summary>
    private const int FallbackMaxLength = 12;

    private bool _built;
    private string _input = "";
    private ComputerOSMultiSelect? _list;
    private TextMeshProUGUI? _header;
    private TextMeshProUGUI? _body;
    private ComputerOSMultiSelectElement? _shown;
    /// <summary>
    /// Maps each list option's native pointer to its print, so the selected element and its
    /// subtitle can be traced back to the print.
    /// </summary>
    private readonly Dictionary<IntPtr, Print> _byOption = new();
    private int _length;
    private string? _lastResult;
    private bool _cursor;
    private float _nextBlink;

    // The retro look, built on the first Update once the page has its size; the old page is the fallback.
    private bool _retroPending;
    private bool _retroDirty;
    private ForensicsRetroView? _retro;
    private readonly List<Print> _retroPrints = [];
    private int _retroPick = -1;
    private float _retroNext;
    private float _retroQuiet;

    public override void Setup(ComputerController cc)
    {
        controller = cc;
        Build();
    }

    public override void OnSetup() => Build();

    // Type the print and submit; there's no paper copy to take away.
    public override void PrintButton() { }

    // Runs once, and only when there is a controller to build for.
    [HideFromIl2Cpp]
    private void Build()
    {
        // Setup and OnSetup both call this, and the flag keeps the second call from building the
        // page again.
        if (_built || controller == null)
            return;
        _built = true;

        if (Plugin.Cfg.RetroLook.Value)
        {
            try
            {
                RetroUi.TakeFonts(transform);
                _length = Fingerprints.CodeLength();
                _retroPrints.Clear();
                // The retro chips are taken from this list once, here. The indexes that
                // RetroSelect receives refer to positions in it.
                _retroPrints.AddRange(MyPrints());
                // Don't build now: the page has no real size until its first layout pass.
                _retroPending = true;
                // Returning here skips BuildVanilla. If anything above throws, control falls
                // through and the old page is built instead.
                return;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[cruncher] prints retro failed, using the old look: {e}");
            }
        }

        BuildVanilla();
    }

    // Once the page has its real size, build the retro look; if that fails, undo it and fall back to the
    // old page so the page is never blank.
    [HideFromIl2Cpp]
    private void TryBuildRetro()
    {
        var app = GetComponent<RectTransform>();
        // With no height yet, _retroPending stays set and the build is tried again on the next
        // Update.
        if (app == null || app.rect.height <= 1e-4f)
            return;
        _retroPending = false;

        var retro = new ForensicsRetroView(this, () => controller?.OnAppExit(), RetroSelect);
        try
        {
            retro.Build(app);
            _retro = retro;
            _retroDirty = true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[cruncher] prints retro failed, using the old look: {e}");
            // Undo removes whatever the failed build had already added before the old page is
            // built in its place.
            try { retro.Undo(); }
            catch (Exception u) { Plugin.Log.LogError($"[cruncher] prints retro undo: {u.Message}"); }
            _retro = null;
            BuildVanilla();
        }
    }

    // The old page: its own controls and the pinned prints in its list. Used when the retro look is
    // switched off or couldn't be built.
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
            if (_body != null)
            {
                // A page turn needs the text clipped to one sheet.
                _body.enableAutoSizing = false;
                _body.overflowMode = TextOverflowModes.Page;
                _body.pageToDisplay = 1;
            }

            _list = Find<ComputerOSMultiSelect>(ListPath);
            _list?.Setup(controller);

            _length = Fingerprints.CodeLength();
            Fill();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[cruncher] prints app setup failed: {e}");
        }
    }

    /// <summary>
    /// Drops the typing hold so keys aren't kept captured after the app closes.
    /// </summary>
    private void OnDisable() => CruncherTyping.Release();

    private void Update()
    {
        try
        {
            // Laying the face out can't run until the window has its final size; that's the first Update.
            if (_retroPending)
            {
                TryBuildRetro();
                return;
            }

            if (_retro != null)
            {
                // After an error, rest a few seconds rather than failing every frame.
                if (Time.unscaledTime < _retroQuiet)
                    return;
                RetroUpdate();
                return;
            }

            if (_list == null)
                return;

            Subtitles();

            var picked = _list.selected;
            // The code is copied only when the selection changes. Otherwise typing would be
            // overwritten every frame while an entry stays selected.
            if (picked != _shown)
            {
                _shown = picked;
                if (picked?.option != null &&
                    _byOption.TryGetValue(picked.option.Pointer, out var print))
                {
                    _input = print.Code;
                    _lastResult = null;
                    Show();
                }
            }

            if (Typing())
            {
                CruncherTyping.Hold();
                // Returning after a change skips this frame's blink. Show has already redrawn the
                // header.
                if (ReadKeys())
                {
                    _lastResult = null;
                    Show();
                    return;
                }
            }

            if (Time.unscaledTime >= _nextBlink)
            {
                _nextBlink = Time.unscaledTime + 0.5f;
                _cursor = !_cursor;
                Header();
            }
        }
        catch (Exception e)
        {
            if (_retro != null)
                _retroQuiet = Time.unscaledTime + 5f;
            Plugin.Log.LogError($"[cruncher] prints app: {e.Message}");
        }
    }

    // Letters A-Z, digits and their keypad keys, '-' (and keypad '-'/space for it), Backspace,
    // Delete to clear, Return (and keypad) to submit, Escape to leave.
    [HideFromIl2Cpp]
    private bool ReadKeys()
    {
        var max = _length > 0 ? _length : FallbackMaxLength;
        var changed = false;

        // KeyCode A to Z, Alpha0 to 9 and Keypad0 to 9 are contiguous runs, so an offset from the
        // first key reaches each one. When several keys come in one frame, they are appended in
        // this order (letters, digits, dash) rather than the order they were pressed.
        for (var i = 0; i < 26; i++)
        {
            if (!Input.GetKeyDown(KeyCode.A + i))
                continue;
            var letter = (char)('A' + i);
            // Letters and digits are checked against the position they would land at. Dashes skip
            // this check and are allowed anywhere up to max.
            if (_input.Length < max && Fingerprints.Accepts(_input.Length, letter))
            {
                _input += letter;
                changed = true;
            }
        }

        for (var i = 0; i < 10; i++)
        {
            if (!(Input.GetKeyDown(KeyCode.Alpha0 + i) || Input.GetKeyDown(KeyCode.Keypad0 + i)))
                continue;
            var digit = (char)('0' + i);
            if (_input.Length < max && Fingerprints.Accepts(_input.Length, digit))
            {
                _input += digit;
                changed = true;
            }
        }

        if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus) ||
            Input.GetKeyDown(KeyCode.Space))
        {
            if (_input.Length < max)
            {
                _input += '-';
                changed = true;
            }
        }

        // Backspace runs after this frame's additions, so it removes the last character added in
        // the same frame.
        if (Input.GetKeyDown(KeyCode.Backspace) && _input.Length > 0)
        {
            _input = _input[..^1];
            changed = true;
        }
        if (Input.GetKeyDown(KeyCode.Delete) && _input.Length > 0)
        {
            _input = "";
            changed = true;
        }

        // Returning false keeps the caller from clearing the _lastResult that Submit just set.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            Submit();
            return false;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            CruncherTyping.Release();
            controller?.OnAppExit();
            return false;
        }

        return changed;
    }

    // The list holds your own fingerprints from the case board.
    [HideFromIl2Cpp]
    private void Fill()
    {
        if (_list == null)
            return;

        _byOption.Clear();
        // UpdateElements takes an Il2Cpp list, so the options are gathered into one.
        var options = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
        foreach (var print in MyPrints())
        {
            var option = new ComputerOSMultiSelect.OSMultiOption { text = print.Code };
            // The map is cleared above so pointers from an earlier fill don't linger.
            _byOption[option.Pointer] = print;
            options.Add(option);
        }

        _list.UpdateElements(options);
        // Runs after UpdateElements so the new elements exist. Update also calls it every frame.
        Subtitles();
        Show();
    }

    // Each entry's subtitle says whose print it is.
    [HideFromIl2Cpp]
    private void Subtitles()
    {
        var entries = _list?.options;
        if (entries == null)
            return;

        foreach (var element in entries)
        {
            if (element?.elementText2 == null || element.option == null)
                continue;
            if (!_byOption.TryGetValue(element.option.Pointer, out var print))
                continue;
            var owner = print.Evidence.parent;
            element.elementText2.text = owner != null ? $"On: {CaseBoard.NameOf(owner)}" : "Pinned print";
        }
    }

    // Everything at once: the code, whether it parses, what it would cost, and what happens on submit.
    [HideFromIl2Cpp]
    private void Show()
    {
        // On the retro screen there is no separate box to fill; the screen is taken from the same lines.
        if (_retro != null)
        {
            _retroDirty = true;
            return;
        }

        Header();
        if (_body != null)
            _body.text = string.Join("\n", BodyLines());
    }

    // How to use the page, what is waiting on the lab, and the last submit's result.
    [HideFromIl2Cpp]
    private List<string> BodyLines()
    {
        var lines = new List<string>
        {
            "Type the print on your keyboard: the letters you can read, '-' (or space) for a smudged one. " +
            "Backspace deletes, Delete clears, Enter submits.",
            "",
            _byOption.Count == 0
                ? "Pin fingerprints to your case board and they'll show up on the left."
                : "Click a print on the left to copy it here. Several smudged prints of the same person " +
                  "add up to one better search.",
            "",
            "The more of the print you can read, the sooner the lab answers."
        };

        // Another login sees no queue at all.
        var filed = CruncherUser.IsPlayer(controller)
            ? Reports.Pending.Where(r => r.Kind == Kind.PrintSearch).ToList()
            : [];
        var sent = CruncherUser.IsPlayer(controller) ? PrintSearch.Pending : [];
        if (filed.Count > 0 || sent.Count > 0)
        {
            lines.Add("");

            var now = SessionData.Instance.gameTime;
            foreach (var r in filed)
                lines.Add($"- {Fingerprints.Format(r.Pattern ?? "", true)}: write it up in Reports");
            foreach (var p in sent)
                lines.Add($"- {Fingerprints.Format(p.Pattern, true)}: at the lab, about " +
                          $"{Math.Max(1, Mathf.CeilToInt(p.ReadyAt - now))}h left");
        }

        if (_lastResult != null)
        {
            lines.Add("");
            lines.Add(_lastResult);
        }

        return lines;
    }

    [HideFromIl2Cpp]
    private void Header()
    {
        if (_header == null)
            return;
        _header.text = string.Join("\n", HeaderLines());
    }

    [HideFromIl2Cpp]
    private List<string> HeaderLines()
    {
        var lines = new List<string>();

        var max = _length > 0 ? _length : FallbackMaxLength;
        // The cursor shows only while there is room for another character.
        lines.Add("Print: " + _input + (_cursor && _input.Length < max ? "_" : ""));
        lines.Add(_length > 0 ? Fingerprints.FormatHint(_length) : "Print records aren't available");

        // Say why a search can't go out, or what it would come to.
        var why = Why(_input);
        // When a search can't go out, the reason takes the third line in place of the lab
        // estimate. RetroScreen reads that line as Status.
        if (why != null)
        {
            lines.Add(why);
            return lines;
        }

        var smudges = PrintSearch.Wildcards(_input);
        // Write-up minutes are the configured hours times 60, rounded, with a minimum of 1. For
        // example, 0.25h gives 15 min, and 0.005h rounds to 0 and shows 1 min.
        lines.Add($"Lab: about {PrintSearch.LabHours(_input):0.#}h ({smudges} {Fingerprints.UnreadWord}), " +
                  $"after a {Math.Max(1, (int)Math.Round(Plugin.Cfg.PrintSearchWriteHours.Value * 60f))} min write-up");

        return lines;
    }

    // Repaint whenever something on the screen changes, and at least once a second so the lab's hours
    // stay current.
    [HideFromIl2Cpp]
    private void RetroUpdate()
    {
        if (Typing())
        {
            CruncherTyping.Hold();
            if (ReadKeys())
            {
                // A new key clears the last result.
                _lastResult = null;
                _retroDirty = true;
            }
        }

        if (Time.unscaledTime >= _nextBlink)
        {
            _nextBlink = Time.unscaledTime + 0.5f;
            _cursor = !_cursor;
            _retroDirty = true;
        }

        if (Time.unscaledTime >= _retroNext)
        {
            // Forces a repaint at least once a second so the hours left keep up with game time.
            _retroNext = Time.unscaledTime + 1f;
            _retroDirty = true;
        }

        // Tick runs every frame, even when nothing needs repainting.
        _retro!.Tick();
        if (!_retroDirty)
            return;

        _retroDirty = false;
        _retro.Show(RetroScreen());
    }

    // Clicking a pinned print fills its code in.
    [HideFromIl2Cpp]
    private void RetroSelect(int index)
    {
        if (index < 0 || index >= _retroPrints.Count)
            return;
        _retroPick = index;
        // The code is normalized before it goes in. The old page copies Code as it is.
        _input = Fingerprints.Normalize(_retroPrints[index].Code);
        _lastResult = null;
        _retroDirty = true;
    }

    // The retro screen: the code being typed, the pinned prints, what is waiting to be written up, at the
    // lab or answered, and the Submit button. The words are the same ones the old page uses.
    [HideFromIl2Cpp]
    private ForensicsScreen RetroScreen()
    {
        var now = SessionData.Instance.gameTime;
        var lines = HeaderLines();
        var why = Why(_input);

        var screen = new ForensicsScreen
        {
            Input = _input,
            Cursor = _cursor,
            Length = _length > 0 ? _length : FallbackMaxLength,
            Group = Fingerprints.CellWidth,
            Format = lines.Count > 1 ? lines[1] : "",
            Status = lines.Count > 2 ? lines[2] : "",
            StatusOk = why == null,
            Result = _lastResult,
            Chip = _retroPick,
            Hint = "Click a pinned print to fill in its code.",
            NoChips = "Pin fingerprints to your case board and they'll show up here.",
            Tip = "Nothing at the lab. The more of the print you can read, the sooner the lab answers."
        };

        var division = Employment.Employed ? Employment.Division : null;
        var working = CruncherUser.IsPlayer(controller) ? PrintSearch.Pending.Count : 0;
        // The separator appears only when there is both a division and a count, as in "Division ·
        // 2 at the lab".
        screen.Subtitle = (division != null ? RetroUi.ShortDivision(division.name) : "") +
                          (working > 0 ? $"{(division != null ? " · " : "")}{working} at the lab" : "");

        foreach (var print in _retroPrints)
            screen.Chips.Add(Fingerprints.Format(print.Code, true));

        if (CruncherUser.IsPlayer(controller))
        {
            foreach (var r in Reports.Pending.Where(r => r.Kind == Kind.PrintSearch))
                screen.Queue.Add(new LabRow(Fingerprints.Format(r.Pattern ?? "", true), OnOf(r.Pattern),
                    "write it up", "#A85F00", "in Reports", false));
            foreach (var p in PrintSearch.Pending)
                screen.Queue.Add(new LabRow(Fingerprints.Format(p.Pattern, true), OnOf(p.Pattern),
                    "at the lab", "#2343A8", $"about {Math.Max(1, Mathf.CeilToInt(p.ReadyAt - now))}h left", false));
            foreach (var r in Reports.Filed(now).Where(r => r.Kind == Kind.PrintSearch))
            {
                // A filed print report counts as answered only once no lab job with the same
                // pattern is still pending.
                if (!PrintSearch.Pending.Any(p => p.Pattern == r.Pattern))
                    screen.Queue.Add(new LabRow(Fingerprints.Format(r.Pattern ?? "", true), OnOf(r.Pattern),
                        "answered", "#1C7A35", "see your vmail", Ready: true));
            }
        }

        screen.Actions.Add(new RetroAction("Submit", Submit));
        return screen;
    }

    // Only the player's own pinned prints; another login gets none.
    [HideFromIl2Cpp]
    private IEnumerable<Print> MyPrints()
    {
        if (!CruncherUser.IsPlayer(controller))
            return Enumerable.Empty<Print>();
        return CaseBoard.Prints();
    }

    [HideFromIl2Cpp]
    private string? Why(string pattern)
    {
        // Null means the search may go out. Non-null is the message to show in its place.
        if (CruncherUser.IsPlayer(controller))
            return Employment.Employed ? PrintSearch.Validate(pattern) : "You're not on the force.";
        return $"{CruncherUser.LoggedInAs(controller)} No print searches on this account.";
    }

    // Whose print a pattern is, for telling two jobs on one screen apart.
    [HideFromIl2Cpp]
    private string OnOf(string? pattern)
    {
        // Matching is by exact code and only against the retro chips. The result is the owner's
        // name, "pinned print" for a print with no owner, or "-" when nothing matches.
        var print = pattern == null ? null : _retroPrints.FirstOrDefault(p => p.Code == pattern);
        var owner = print?.Evidence.parent;
        return owner != null ? CaseBoard.NameOf(owner) : print != null ? "pinned print" : "-";
    }

    [HideFromIl2Cpp]
    private void Turn(int delta)
    {
        if (_body == null)
            return;
        // Layout has to be current before pages can be counted.
        _body.ForceMeshUpdate();
        // pageCount can be 0 for empty text. The floor of 1 keeps Math.Clamp's maximum from
        // falling below its minimum, which would throw.
        var pages = Math.Max(1, _body.textInfo.pageCount);
        _body.pageToDisplay = Math.Clamp(_body.pageToDisplay + delta, 1, pages);
    }

    // Checks the code and files the search as a report to write up.
    [HideFromIl2Cpp]
    private void Submit()
    {
        var pattern = _input;
        // ExpectPrintSearch is reached only when Why returns null. Either way the string is kept
        // as the result.
        _lastResult = Why(pattern) ?? Reports.ExpectPrintSearch(pattern, Station());
        Show();
        // The result also shows as a notification.
        GameMessage.Broadcast(_lastResult, InterfaceController.GameMessageType.notification,
            InterfaceControls.Icon.sent);
    }

    [HideFromIl2Cpp]
    private NewAddress? Station() => controller?.ic?.interactable?.node?.gameLocation?.thisAsAddress;

    // Keys are read only while the player types here.
    [HideFromIl2Cpp]
    private bool Typing() => CruncherTyping.Typing(this);

    // Not every path exists on every page, so a miss is only a warning.
    [HideFromIl2Cpp]
    private T? Find<T>(string path) where T : Component
    {
        var found = transform.Find(path)?.GetComponent<T>();
        if (found == null)
            Plugin.Log.LogWarning($"[cruncher] no {typeof(T).Name} at {path}");
        return found;
    }

    [HideFromIl2Cpp]
    private void SetText(string path, string text)
    {
        var tmp = Find<TextMeshProUGUI>(path);
        if (tmp != null)
            tmp.text = text;
    }

    [HideFromIl2Cpp]
    private void OnClick(string path, Action action)
    {
        var button = Find<Button>(path);
        if (button != null)
            button.onClick.AddListener((UnityAction)action);
    }
}
