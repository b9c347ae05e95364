/*
 * Runs the laptop's Reports Due screen: it lists pending reports and then filed ones, shows the
 * selected report, and lets the player write it by spending game time. There are two ways to draw
 * it. The stock widgets are relabelled and extended with cloned buttons. The Retro view is built
 * one frame later in Update and is redrawn from a ReportsScreen snapshot whenever _retroDirty is
 * set. Toggle starts writing by saving the time speed, switching to x3 and starting Doze. Each
 * Update then turns the game-time delta into progress through Reports.Write. StopWriting is the
 * single place that ends writing and restores the clock. Most methods branch on _retro, and when
 * the Retro view is active they only mark it dirty instead of touching widgets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using DetectiveRoutine.Cruncher.Retro;
using DetectiveRoutine.Model;
using static DetectiveRoutine.Model.Reports;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DetectiveRoutine.Cruncher;

/// <summary>
/// Reports Due. The list on the left, the buttons under the pane (Write / Discard / To),
/// and the report itself as prose on the right. A report is written by spending hours on
/// it, and the game clock sits at x3 while it is being written.
/// </summary>
public class ReportsApp : CruncherAppContent
{
    /// <summary>
    /// Child paths relative to this component's transform. If one stops matching, Find logs a
    /// warning and the field stays null, and every later use checks for null.
    /// </summary>
    const string ListPath = "VmaiList";
    const string HeaderPath = "VmailDisplay/ToFromText";
    const string BodyPath = "VmailDisplay/VmaiDisplay/ElementParent/VmailText";
    const string ButtonPath = "VmailDisplay/VmaiDisplay/Print";
    const string BackPath = "VmailDisplay/VmaiDisplay/PageBackButton";
    const string ForwardPath = "VmailDisplay/VmaiDisplay/PageForwardButton";

    /// <summary>
    /// Set on the first Build that has a controller, so calls from both Setup and OnSetup build
    /// only once.
    /// </summary>
    bool _built;
    ComputerOSMultiSelect _list;
    TextMeshProUGUI _header, _body, _buttonText;
    GameObject _button, _discard;
    TextMeshProUGUI _discardText;
    GameObject _target;
    TextMeshProUGUI _targetText;
    /// <summary>
    /// Maps each stock list option's native Pointer to its Report. Fill rebuilds it, and Subtitles
    /// and Selected look up the option's Pointer in it.
    /// </summary>
    readonly Dictionary<IntPtr, Report> _byOption = new();
    /// <summary>
    /// The report armed by a first Discard press. A second press on the same report discards it.
    /// Changing the selection, retargeting a transfer or starting to write clears it.
    /// </summary>
    Report _confirmDiscard;
    /// <summary>
    /// The list element Update last reacted to, compared by reference each frame to notice a new
    /// selection.
    /// </summary>
    ComputerOSMultiSelectElement _shown;
    /// <summary>
    /// Non-null means writing is in progress: the clock was set to x3 and Doze was started. Only
    /// Toggle sets it and only StopWriting clears it.
    /// </summary>
    Report _writing;
    /// <summary>
    /// Game time at the previous writing frame, so each Update adds only the time since then.
    /// </summary>
    float _lastTime;
    /// <summary>
    /// Time speed captured by Toggle before switching to x3, restored by StopWriting.
    /// </summary>
    SessionData.TimeSpeed _speedBefore;
    /// <summary>
    /// Unscaled time of the next quarter-second report refresh and redraw while writing.
    /// </summary>
    float _nextRefresh;

    // The Retro look.
    bool _retroPending, _retroDirty;
    /// <summary>
    /// Non-null once the Retro view has been built. From then on Show and Fill only mark it dirty,
    /// and RetroScreen supplies the content.
    /// </summary>
    ReportsRetroView _retro;
    /// <summary>
    /// Rows of the last RetroScreen in display order. RetroSelect indexes into it, so a row index
    /// always refers to the screen most recently shown.
    /// </summary>
    readonly List<Report> _retroList = new();
    /// <summary>
    /// The report picked in the Retro list. It plays the role of the stock list's selection.
    /// </summary>
    Report _retroPick;
    // One-second tick while the Retro paper is open, and a 5 s pause after a failure.
    float _retroNext, _retroQuiet;

    /// <summary>
    /// Pointer constructor needed for an IL2CPP-registered component.
    /// </summary>
    public ReportsApp(IntPtr ptr) : base(ptr) { }

    public override void Setup(ComputerController cc)
    {
        // The controller is stored before Build because Build does nothing until a controller
        // exists.
        base.controller = cc;
        Build();
    }

    /// <summary>
    /// Reached again after Setup. Build returns at once when it has already run.
    /// </summary>
    public override void OnSetup() => Build();

    // The work here is clicking, not printing.
    public override void PrintButton() { }

    [HideFromIl2Cpp]
    void Build()
    {
        // _built is set before the look is chosen, so a failing Retro attempt falls back to the
        // stock build instead of retrying the whole Build.
        if (_built) return;
        if (controller == null) return;
        _built = true;
        if (Plugin.Cfg.RetroLook.Value)
        {
            try
            {
                // Only the fonts are taken here. The Retro view itself is built later by
                // TryBuildRetro from Update, once the layout has a size.
                RetroUi.TakeFonts(transform);
                _retroPending = true;
                return;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[cruncher] reports retro failed, using the old look: {e}");
            }
        }
        BuildVanilla();
    }

    // The stock widgets exist at prefab time but their positions are computed at
    // runtime, so the built-in relayout gets one more frame to finish.
    [HideFromIl2Cpp]
    void TryBuildRetro()
    {
        // Returning with _retroPending still set makes the next Update try again. This repeats
        // until the rect has a real height.
        var rt = GetComponent<RectTransform>();
        if (rt == null || rt.rect.height <= 0.0001f) return;
        _retroPending = false;
        // The view's exit callback stops writing before leaving, so the clock is restored. Row
        // presses go to RetroSelect.
        var view = new ReportsRetroView(this, () => { StopWriting(); controller?.OnAppExit(); }, RetroSelect);
        try
        {
            view.Build(rt);
            _retro = view;
            _retroDirty = true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[cruncher] reports retro failed, using the old look: {e}");
            // A partly built Retro view is undone before falling back, so the stock widgets are
            // left to work on their own. An undo failure is only logged.
            try { view.Undo(); }
            catch (Exception undo) { Plugin.Log.LogError($"[cruncher] reports retro undo: {undo.Message}"); }
            _retro = null;
            BuildVanilla();
        }
    }

    // Everything the stock screen always did; reached directly when the Retro look is
    // off, and as the fallback when taking it over fails.
    [HideFromIl2Cpp]
    void BuildVanilla()
    {
        try
        {
            // The stock widgets are relabelled in place. A missing child only logs a warning
            // through Find.
            SetText("AppTitleText", "Reports Due");
            SetText("Exit/Text (TMP)", "Exit");
            _buttonText = Find<TextMeshProUGUI>(ButtonPath + "/Text (TMP)");
            // Exit stops any writing first, so leaving never keeps the clock at x3.
            OnClick("Exit", () => { StopWriting(); controller.OnAppExit(); });
            // Write / Stop: the print button is taken over for writing.
            OnClick(ButtonPath, Toggle);
            // Kept so Show can hide the Write button while a filed report is selected.
            _button = transform.Find(ButtonPath)?.gameObject;
            // The page arrows are not used on this screen.
            foreach (var arrow in new[] { BackPath, ForwardPath })
            {
                // Hidden rather than destroyed.
                var t = transform.Find(arrow);
                if (t != null) t.gameObject.SetActive(false);
            }
            // Both clones copy the Print button. Discard sits one button-width step to its left
            // and the target picker two steps.
            MakeDiscard();
            MakeTarget();
            // The reading pane: the header gets title, due time and progress, and the body gets
            // the brief.
            _header = Find<TextMeshProUGUI>(HeaderPath);
            _body = Find<TextMeshProUGUI>(BodyPath);
            if (_body != null)
            {
                // The body keeps the prefab's size and pages when it runs long.
                _body.enableAutoSizing = false;
                _body.overflowMode = TextOverflowModes.Page;
            }
            // The list is set up with the controller before Fill fills it.
            _list = Find<ComputerOSMultiSelect>(ListPath);
            _list?.Setup(controller);
            Fill();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[cruncher] reports app setup failed: {e}");
        }
    }

    /// <summary>
    /// The writing block runs before either look is handled, so writing advances the same way
    /// whichever look is in use.
    /// </summary>
    void Update()
    {
        try
        {
            if (_writing != null)
            {
                // Writing stops as soon as there is no controller or the player no longer controls
                // the laptop.
                if (controller == null || !controller.playerControlled)
                {
                    // Never leave the game at x3 just because the laptop was put away.
                    StopWriting();
                    return;
                }
                // Game time in hours, as Subtitle and DueText read it when dividing by 24 for
                // days.
                var now = SessionData.Instance.gameTime;
                var delta = now - _lastTime;
                _lastTime = now;
                // The report is refreshed on the same quarter-second clock as the redraw.
                if (Time.unscaledTime >= _nextRefresh) Reports.Refresh(_writing);
                // Dozing off over the report holds the writing until you wake.
                var asleep = delta < 1f && Doze.Tick(delta) == Doze.State.Asleep;
                // Progress is added only for a positive delta under one hour, so a single large
                // jump in game time writes nothing. For example, a delta of 0.02 h adds 0.02 ×
                // WriteRate. Write returning true ends writing and refills the list so the report
                // moves to the filed part.
                var finished = !asleep && delta > 0f && delta < 1f && Reports.Write(_writing, delta * Reports.WriteRate());
                if (finished)
                {
                    StopWriting();
                    Fill();
                    return;
                }
                // The header and body are redrawn at most four times a second of real time while
                // writing.
                if (Time.unscaledTime >= _nextRefresh)
                {
                    _nextRefresh = Time.unscaledTime + 0.25f;
                    Show();
                }
            }
            // While the Retro view is pending, the frame goes to building it and the stock path is
            // skipped.
            if (_retroPending) { TryBuildRetro(); return; }
            // With the Retro view active, RetroUpdate runs every frame, except during the
            // five-second pause after a failure.
            if (_retro != null) { if (Time.unscaledTime >= _retroQuiet) RetroUpdate(); return; }
            if (_list == null) return;
            // Stock path: descriptions age every frame, and the pane is redrawn only when the
            // list's selection object changes.
            Subtitles();
            var selected = _list.selected;
            if (selected == _shown) return;
            _shown = selected;
            // A new selection drops a pending discard confirmation and stops writing on the old
            // report.
            _confirmDiscard = null;
            StopWriting();
            Show();
        }
        catch (Exception e)
        {
            // Any failure ends writing first, so the clock is not left at x3.
            StopWriting();
            // One retry on the retro path's own cadence, so a one-off failure does not
            // leave a still-looking screen that never updates.
            if (_retro != null) _retroQuiet = Time.unscaledTime + 5f;
            Plugin.Log.LogError($"[cruncher] reports app: {e.Message}");
        }
    }

    // Leaving the screen stops any writing in progress.
    void OnDisable() => StopWriting();

    [HideFromIl2Cpp]
    void Fill()
    {
        // The Retro view rebuilds its own list in RetroScreen, so marking it dirty is enough.
        if (_retro != null) { _retroDirty = true; return; }
        if (_list == null) return;
        // The pointer map is emptied before new options are made, so stale rows cannot resolve to
        // old reports.
        _byOption.Clear();
        var options = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
        // Pending reports come first, then the reports Reports.Filed returns for the current game
        // time.
        foreach (var r in Reports.Pending.Concat(Reports.Filed(SessionData.Instance.gameTime)))
        {
            // Each option is recorded under its native pointer before it is handed to the list.
            var o = new ComputerOSMultiSelect.OSMultiOption { text = ListTitle(r.Title) };
            _byOption[o.Pointer] = r;
            options.Add(o);
        }
        _list.UpdateElements(options);
        Subtitles();
        Show(); // the list repositions the selection; keep the description in step with it.
    }

    // Shorter titles for the list; the paper keeps the report's own title.
    [HideFromIl2Cpp]
    static string ListTitle(string title)
    {
        // For example, "Warrant application: 4 Elm Row" becomes "Warrant: 4 Elm Row". Titles
        // without either prefix pass through unchanged.
        if (title.StartsWith("Arrest warrant application: ")) return "Arrest: " + title.Substring("Arrest warrant application: ".Length);
        if (title.StartsWith("Warrant application: ")) return "Warrant: " + title.Substring("Warrant application: ".Length);
        return title;
    }

    // Ages the subtitles of the screen that is open, without a full Fill: the rows keep
    // their place, only their descriptions run on.
    [HideFromIl2Cpp]
    void Subtitles()
    {
        // Nothing to do before the list exists or has options.
        var options = _list?.options;
        if (options == null) return;
        var now = SessionData.Instance.gameTime;
        foreach (var o in options)
        {
            // Rows without a second text or an option are skipped. Rows not in _byOption keep
            // their text.
            if (o?.elementText2 == null || o.option == null) continue;
            if (_byOption.TryGetValue(o.option.Pointer, out var r)) o.elementText2.text = Subtitle(r, now);
        }
    }

    [HideFromIl2Cpp]
    static string Subtitle(Report r, float now)
    {
        // Pending reports show time left. Due 100 at now 52 leaves 48 h, floor(48/24) = 2, so "2d
        // left". With 5.2 h left, days is 0, so ceil gives "6h left". With a negative time left,
        // it shows Overdue, marked urgent if the report is urgent.
        if (!r.Done)
        {
            var left = r.Due - now;
            if (left < 0) return Paint(Red, "Overdue", r.Urgent ? "urgent" : null);
            var days = Mathf.FloorToInt(left / 24f);
            var timeLeft = days >= 1 ? $"{days}d left" : $"{Mathf.CeilToInt(left)}h left";
            // Urgent reports are painted red and other pending ones amber.
            return r.Urgent ? Paint(Red, "Urgent", timeLeft) : Paint(Amber, "To write", timeLeft);
        }
        // Filed reports show their outcome. Warrant and arrest outcomes go through WarrantStatus,
        // print searches check the lab queue, transfers use their stamped state, and every other
        // kind shows whether the captain has read it.
        return r.Kind switch
        {
            Kind.Warrant or Kind.Arrest => WarrantStatus(r) switch
            {
                WarrantState.UnderReview => Paint(Blue, "Under review"),
                WarrantState.Granted => Paint(Green, "Granted"),
                WarrantState.Refused => Paint(Red, "Refused"),
                WarrantState.Withdrawn => Paint(Gray, "Withdrawn"),
                WarrantState.NotFiled => Paint(Gray, "Not filed"),
                _ => Paint(Gray, "Filed"),
            },
            Kind.PrintSearch => WithLab(r) ? Paint(Blue, "At the lab") : Paint(Green, "Answered"),
            Kind.Transfer => r.State switch
            {
                WarrantState.UnderReview => Paint(Blue, "Under review"),
                WarrantState.Granted => Paint(Green, "Approved"),
                WarrantState.Refused => Paint(Red, "Refused"),
                WarrantState.NotFiled => Paint(Gray, "Not filed"),
                _ => Paint(Gray, "Filed"),
            },
            _ => r.ReadAt >= 0f ? Paint(Green, "Read", "by the captain") : Paint(Gray, "Filed", "unread"),
        };
    }

    // Status colours for the descriptions and the Retro paper.
    internal const string Amber = "#A85F00";
    internal const string Red = "#B0182A";
    internal const string Gray = "#5E5E70";
    internal const string Green = "#1C7A35";
    internal const string Blue = "#2343A8";

    /// <summary>
    /// TextMeshPro rich text. Paint(Red, "Overdue", "urgent") gives
    /// "&lt;color=#B0182A&gt;&lt;b&gt;Overdue&lt;/b&gt;, urgent&lt;/color&gt;". A null rest adds
    /// nothing after the status.
    /// </summary>
    [HideFromIl2Cpp]
    internal static string Paint(string colour, string status, string rest = null)
        => $"<color={colour}><b>{status}</b>{(rest != null ? ", " + rest : "")}</color>";

    /// <summary>
    /// Plain-text outcome with the same cases as Subtitle, used in the pane header and the Retro
    /// Outcome field.
    /// </summary>
    [HideFromIl2Cpp]
    static string FiledText(Report r) => r.Kind switch
    {
        Kind.Warrant or Kind.Arrest => WarrantStatus(r) switch
        {
            WarrantState.UnderReview => "Under review",
            WarrantState.Granted => "Granted",
            WarrantState.Refused => "Refused",
            WarrantState.Withdrawn => "Withdrawn",
            WarrantState.NotFiled => "Not filed",
            _ => "Filed",
        },
        Kind.PrintSearch => WithLab(r) ? "With the lab" : "Lab answered",
        Kind.Transfer => r.State switch
        {
            WarrantState.UnderReview => "Under review",
            WarrantState.Granted => "Approved",
            WarrantState.Refused => "Refused",
            WarrantState.NotFiled => "Not filed",
            _ => "Filed",
        },
        _ => r.ReadAt >= 0f ? "Read by the captain" : "Filed, unread",
    };

    /// <summary>
    /// A stamped State wins. Otherwise, an arrest counts as under review when the current arrest
    /// targets r.Ref, and a warrant when the current warrant's AddressId equals r.Ref. Anything
    /// else is None, which the callers show as Filed.
    /// </summary>
    [HideFromIl2Cpp]
    static WarrantState WarrantStatus(Report r)
    {
        // Rows without a stamped outcome: the linked record still has the truth, so
        // read it there.
        if (r.State != WarrantState.None) return r.State;
        if (r.Kind == Kind.Arrest)
            return Arrests.Current?.TargetId == (int)r.Ref ? WarrantState.UnderReview : WarrantState.None;
        return Warrants.Current is { AddressId: var a } && a == (int)r.Ref ? WarrantState.UnderReview : WarrantState.None;
    }

    // A print request the lab is still running, matched by pattern.
    [HideFromIl2Cpp]
    static bool WithLab(Report r)
        => r.Pattern != null && PrintSearch.Pending.Any(p => p.Pattern == r.Pattern);

    /// <summary>
    /// Sentence-style due time for the pane. 30 h left gives days 1, so "Due in 1 day". 0.3 h left
    /// gives "Due in 1h". An urgent report keeps the lowercase part after "Urgent, ".
    /// </summary>
    [HideFromIl2Cpp]
    static string DueText(Report r, float now)
    {
        var left = r.Due - now;
        if (left < 0) return r.Urgent ? "Urgent, overdue" : "Overdue";
        var days = Mathf.FloorToInt(left / 24f);
        var when = days < 1 ? $"due in {Mathf.CeilToInt(left)}h" : $"due in {days} day{(days == 1 ? "" : "s")}";
        return r.Urgent ? "Urgent, " + when : char.ToUpperInvariant(when[0]) + when.Substring(1);
    }

    // Whichever list is on screen: the stock multi-select or the Retro list.
    [HideFromIl2Cpp]
    Report Selected()
    {
        // In the Retro look the pick is kept in _retroPick. On the stock path it is looked up from
        // the selected option's pointer, and null means nothing is selected or the option is not
        // mapped.
        if (_retro != null) return _retroPick;
        var op = _list?.selected?.option;
        return op != null && _byOption.TryGetValue(op.Pointer, out var r) ? r : null;
    }

    [HideFromIl2Cpp]
    void Show()
    {
        if (_retro != null) { _retroDirty = true; return; }
        var r = Selected();
        var now = SessionData.Instance.gameTime;
        // The button's label follows the writing state.
        if (_buttonText != null) _buttonText.text = _writing != null ? "Stop" : "Write";
        // Write stays visible with no selection or an unfinished report, and is hidden for filed
        // ones. SetActive is only called when the state actually changes.
        if (_button != null && _button.activeSelf != (r == null || !r.Done)) _button.SetActive(r == null || !r.Done);
        // Discard appears only for unfinished request kinds and never while writing, so a report
        // being written cannot be dropped.
        var discardable = r != null && !r.Done && Reports.IsRequest(r.Kind) && _writing == null;
        if (_discard != null && _discard.activeSelf != discardable) _discard.SetActive(discardable);
        // The label reads Confirm only while this exact report is armed.
        if (_discardText != null) _discardText.text = _confirmDiscard != null && _confirmDiscard == r ? "Confirm" : "Discard";
        // The division picker appears only for an unfinished transfer that is not being written.
        var canRetarget = r != null && !r.Done && r.Kind == Kind.Transfer && _writing == null;
        if (_target != null && _target.activeSelf != canRetarget) _target.SetActive(canRetarget);
        if (canRetarget && _targetText != null) _targetText.text = Transfer.Target(r) is { } tt ? "To: " + Transfer.ShortName(tt) : "To: none";
        // The total row count lets the empty pane tell "no reports" apart from "nothing selected".
        var (header, body) = Content(r, now, _byOption.Count);
        if (_header != null) _header.text = header;
        if (_body != null) _body.text = body;
    }

    // The reading pane: a title, the due clock and the progress; a report handed in
    // swaps the brief for the outcome. The Retro look uses the empty case as well.
    [HideFromIl2Cpp]
    (string, string) Content(Report r, float now, int count)
    {
        // A filed report's header is title, outcome and filing time, and its body is the filed
        // brief.
        if (r is { Done: true })
            return ($"{r.Title}\n{FiledText(r)}\nFiled {Shifts.Day(r.DoneAt)}, {Shifts.Clock(r.DoneAt)}", FiledBrief(r));
        if (r == null)
            return (count == 0 ? "No reports due" : "Select a report",
                count == 0 ? "You're all caught up. Reports come in at the end of your shift, after a crime scene, and when you slip up."
                           : "Pick a report on the left and press Write.");
        // The report is refreshed before its progress and hours are read.
        Reports.Refresh(r);
        // Progress 1.5 of 4 hours gives floor(37.5) = 37%. The 0.01 floor on hours keeps a
        // zero-hour report from dividing by zero.
        var pct = Mathf.FloorToInt(100f * r.Progress / Mathf.Max(0.01f, r.Hours));
        var header = $"{r.Title}\n{DueText(r, now)}\nWritten: {pct}%"
                     + (_writing == r ? Reports.Focused() ? " (writing, focused)" : " (writing...)" : "");
        // The discard note is appended only while this report is armed.
        var brief = Brief(r) + (_confirmDiscard == r ? "\n\n" + ConfirmNote(r) : "");
        return (header, brief);
    }

    [HideFromIl2Cpp]
    static string ConfirmNote(Report r)
        => r.Kind == Kind.Transfer
            ? "Press Confirm to drop this request. Nothing goes to the captain, and it doesn't count against you."
            : "Press Confirm to drop this application. Nothing goes to the captain, and it doesn't count against you.";

    // One-second tick of the open Retro paper, so due times and colours move on.
    [HideFromIl2Cpp]
    void RetroUpdate()
    {
        // A dirty mark every real second makes due times and colours move on even when nothing
        // else changes.
        if (Time.unscaledTime >= _retroNext)
        {
            _retroNext = Time.unscaledTime + 1f;
            _retroDirty = true;
        }
        // The view is ticked every frame but only redrawn when something marked it dirty.
        _retro.Tick();
        if (!_retroDirty) return;
        _retroDirty = false;
        _retro.Show(RetroScreen());
    }

    // A Retro row pressed: select that report and stop any writing.
    [HideFromIl2Cpp]
    void RetroSelect(int index)
    {
        // Out-of-range indices are ignored. Pressing the row already picked returns early, so it
        // does not stop writing.
        if (index < 0 || index >= _retroList.Count) return;
        var r = _retroList[index];
        if (r == _retroPick) return;
        _retroPick = r;
        _confirmDiscard = null;
        StopWriting();
        _retroDirty = true;
    }

    [HideFromIl2Cpp]
    ReportsScreen RetroScreen()
    {
        var now = SessionData.Instance.gameTime;
        // The row list is rebuilt on every redraw, in the same order as the stock list.
        _retroList.Clear();
        _retroList.AddRange(Reports.Pending.Concat(Reports.Filed(now)));
        // A pick that is no longer listed is dropped, and writing on it stops.
        if (_retroPick != null && !_retroList.Contains(_retroPick)) { _retroPick = null; StopWriting(); }
        var r = _retroPick;
        var s = new ReportsScreen
        {
            Selected = r != null ? _retroList.IndexOf(r) : -1,
            PageKey = r?.Id ?? "",
            EmptyRows = "No reports due. You're all caught up.",
        };
        // With 3 pending reports of which 1 is past due, the subtitle reads "3 to write, 1
        // overdue", prefixed by the short division name while employed.
        var div = Employment.Employed ? Employment.Division : null;
        var pending = Reports.Pending.ToList();
        var overdue = pending.Count(p => p.Due < now);
        var left = pending.Count == 0 ? "all caught up" : $"{pending.Count} to write" + (overdue > 0 ? $", {overdue} overdue" : "");
        s.Subtitle = div != null ? RetroUi.ShortDivision(div.name) + " · " + left : left;
        foreach (var row in _retroList)
        {
            // Filed rows get -1 instead of a progress fraction. Pending rows get progress over
            // hours, clamped to 0..1.
            var frac = row.Done ? -1f : Mathf.Clamp01(row.Progress / Mathf.Max(0.01f, row.Hours));
            s.Rows.Add(new ReportRow(ListTitle(row.Title), Subtitle(row, now), frac, UrgencyColour(row, now), row.Done));
        }
        if (r == null) // the pane caption states the empty reason, not a bare card
        {
            var (title, brief) = Content(null, now, _retroList.Count);
            s.Title = title;
            s.Body.Add(brief);
            return s;
        }
        s.Title = r.Title;
        // Every picked report gets a Type field. Filed ones then get filing and reader or outcome
        // fields, and pending ones get due, target and progress fields.
        s.Fields.Add(RetroUi.Line.WrapField("Type", KindName(r.Kind)));
        if (r.Done)
        {
            // Filing after the due time is flagged late, except for request kinds and print
            // searches.
            var late = r.DoneAt > r.Due && !Reports.IsRequest(r.Kind) && r.Kind != Kind.PrintSearch;
            s.Fields.Add(RetroUi.Line.WrapField("Filed", Shifts.Day(r.DoneAt) + ", " + Shifts.Clock(r.DoneAt) + (late ? ", after the deadline" : ""), late ? RetroUi.Hex(Red.TrimStart('#')) : null));
            // Kinds the captain reads show who read them and when. The other kinds show their
            // outcome in its status colour.
            if (Reports.CaptainReads(r.Kind))
                s.Fields.Add(RetroUi.Line.WrapField("Read by", r.ReadAt >= 0f ? $"{Captain.Name()}, {Shifts.Day(r.ReadAt)} {Shifts.Clock(r.ReadAt)}" : "not read yet", r.ReadAt >= 0f ? RetroUi.Hex(Green.TrimStart('#')) : RetroUi.Grey));
            else
                s.Fields.Add(RetroUi.Line.WrapField("Outcome", $"<b>{FiledText(r)}</b>", RetroUi.Hex(FiledColour(r).TrimStart('#'))));
            AddEvidence(s, r);
            // FiledNotes drops the summary line and the lines that the fields above already show.
            s.Body.AddRange(FiledNotes(r));
            return s;
        }
        Reports.Refresh(r);
        var dueIn = r.Due - now;
        // The due field is red when overdue or urgent, otherwise amber.
        s.Fields.Add(RetroUi.Line.WrapField("Due", DueText(r, now), RetroUi.Hex((dueIn < 0 || r.Urgent ? Red : Amber).TrimStart('#'))));
        if (r.Kind == Kind.Transfer)
        {
            var tgt = Transfer.Target(r);
            // The To field names the target's company, or its short name when there is no company
            // name. With no target it explains that no division has a free desk.
            s.Fields.Add(RetroUi.Line.WrapField("To", tgt != null ? tgt.company?.name ?? Transfer.ShortName(tgt) : "no division with a free desk", tgt != null ? null : RetroUi.Grey));
        }
        AddEvidence(s, r);
        var writingState = _writing == r ? Reports.Focused() ? "writing, focused" : "writing..." : "";
        // Progress bar: the percentage label, the writing state in green when focused or blue
        // otherwise, the clamped fill fraction, and the bar in the urgency colour.
        s.Fields.Add(RetroUi.Line.BarLine($"Written: {Mathf.FloorToInt(100f * r.Progress / Mathf.Max(0.01f, r.Hours))}%", writingState, RetroUi.Hex((Reports.Focused() ? Green : Blue).TrimStart('#')), Mathf.Clamp01(r.Progress / Mathf.Max(0.01f, r.Hours)), RetroUi.Hex(UrgencyColour(r, now).TrimStart('#'))));
        s.Body.Add(Brief(r));
        if (_confirmDiscard == r) { s.Body.Add(""); s.Body.Add(ConfirmNote(r)); }
        // Change division and Discard are offered only while not writing, matching the stock
        // buttons. Write/Stop is always added, last.
        if (r.Kind == Kind.Transfer && _writing == null) s.Actions.Add(new RetroAction("Change division", CycleTarget));
        if (Reports.IsRequest(r.Kind) && _writing == null) s.Actions.Add(new RetroAction(_confirmDiscard == r ? "Confirm" : "Discard", Discard));
        s.Actions.Add(new RetroAction(_writing != null ? "Stop" : "Write", Toggle, Pressed: _writing != null));
        return s;
    }

    // The filed report's notes, minus the summary line, the filing lines and the bare
    // outcomes the fields already show.
    [HideFromIl2Cpp]
    static IEnumerable<string> FiledNotes(Report r)
    {
        // FiledBrief's first line is the summary and is skipped. Blank lines, "Filed …" and "Read
        // by …" lines, and the bare outcomes listed here are filtered out. For a refused warrant
        // nothing is left.
        var bare = new HashSet<string> { "Refused.", "Sent for review.", "Under review.", "Withdrawn before the captain decided." };
        return FiledBrief(r).Split('\n').Skip(1).Where(l => l.Length > 0 && !l.StartsWith("Filed ") && !l.StartsWith("Read by ") && !bare.Contains(l));
    }

    [HideFromIl2Cpp]
    static string KindName(Kind kind) => kind switch
    {
        Kind.Shift => "Shift report",
        Kind.Late => "Late sign-in explanation",
        Kind.Missed => "Missed shift explanation",
        Kind.CrimeScene => "Crime scene report",
        Kind.Paperwork => "Disciplinary paperwork",
        Kind.Case => "Case report",
        Kind.Warrant => "Search warrant application",
        Kind.PrintSearch => "Print search request",
        Kind.Arrest => "Arrest warrant application",
        Kind.Transfer => "Transfer request",
        _ => "Report",
    };

    // The evidence field: linked pieces, grounds, or the print pattern.
    [HideFromIl2Cpp]
    static void AddEvidence(ReportsScreen s, Report r)
    {
        // Crime scenes show linked evidence, warrant and arrest applications show their grounds,
        // and print searches show their pattern when one is set. Other kinds get no field.
        if (r.Kind == Kind.CrimeScene) s.Fields.Add(RetroUi.Line.WrapField("Evidence", $"{r.Grounds} piece{(r.Grounds == 1 ? "" : "s")} linked"));
        else if (r.Kind == Kind.Warrant || r.Kind == Kind.Arrest) s.Fields.Add(RetroUi.Line.WrapField("Grounds", $"{r.Grounds}"));
        else if (r.Kind == Kind.PrintSearch && r.Pattern != null) s.Fields.Add(RetroUi.Line.WrapField("Print", r.Pattern));
    }

    [HideFromIl2Cpp]
    static string UrgencyColour(Report r, float now)
        => r.Due - now < 0f ? Red : r.Urgent ? Amber : Blue;

    // Outcome colour: green granted, red refused, blue still open.
    [HideFromIl2Cpp]
    static string FiledColour(Report r) => r.Kind switch
    {
        Kind.Warrant or Kind.Arrest => WarrantStatus(r) switch
        {
            WarrantState.UnderReview => Blue,
            WarrantState.Granted => Green,
            WarrantState.Refused => Red,
            _ => Gray,
        },
        Kind.PrintSearch => WithLab(r) ? Blue : Green,
        Kind.Transfer => r.State switch
        {
            WarrantState.UnderReview => Blue,
            WarrantState.Granted => Green,
            WarrantState.Refused => Red,
            _ => Gray,
        },
        _ => r.ReadAt >= 0f ? Green : Gray,
    };

    [HideFromIl2Cpp]
    static string FiledBrief(Report r)
    {
        // The layout is summary, blank line, filing line, then the outcome line added below.
        // FiledNotes relies on this order and on the "Filed " prefix.
        var lines = new List<string>
        {
            r.Kind switch
            {
                Kind.Shift => "Your account of a shift.",
                Kind.Late => "Your explanation for signing in late.",
                Kind.Missed => "Your explanation for a missed shift.",
                Kind.CrimeScene => $"Your crime scene write-up, with {r.Grounds} piece{(r.Grounds == 1 ? "" : "s")} of evidence linked to the scene or the victim.",
                Kind.Paperwork => "Disciplinary paperwork.",
                Kind.Case => "Your case report.",
                Kind.Warrant => $"Your search warrant application, with {r.Grounds} ground{(r.Grounds == 1 ? "" : "s")}.",
                Kind.PrintSearch => "Your request to search the print records for " + r.Pattern + ".",
                Kind.Arrest => $"Your arrest warrant application, with {r.Grounds} ground{(r.Grounds == 1 ? "" : "s")}.",
                Kind.Transfer => "Your request for a transfer to another division.",
                _ => "A report.",
            },
            "",
            "Filed " + Shifts.Day(r.DoneAt) + " at " + Shifts.Clock(r.DoneAt)
                + (r.DoneAt > r.Due && !Reports.IsRequest(r.Kind) && r.Kind != Kind.PrintSearch ? ", after the deadline." : "."),
        };
        // The outcome sentence matches the states in FiledText, with the detail the player needs,
        // such as where to withdraw or when an answer is due.
        lines.Add(r.Kind switch
        {
            Kind.Warrant => WarrantStatus(r) switch
            {
                WarrantState.UnderReview => "Under review. The captain only reviews during working hours; you can withdraw it in Warrant Requests.",
                WarrantState.Granted => "Granted. The warrant came by vmail.",
                WarrantState.Refused => "Refused.",
                WarrantState.Withdrawn => "Withdrawn before the captain decided.",
                WarrantState.NotFiled => "It never went to review: the place left your case board, or another request was already under review.",
                _ => "Sent for review.",
            },
            Kind.Arrest => WarrantStatus(r) switch
            {
                WarrantState.UnderReview => "Under review. The captain only reviews during working hours; you can withdraw it in Warrant Requests.",
                WarrantState.Granted => "Granted. A team went to make the arrest; the captain's letters have the details.",
                WarrantState.Refused => "Refused.",
                WarrantState.Withdrawn => "Withdrawn before the captain decided.",
                WarrantState.NotFiled => "It never went to review: the person left your case board, or another arrest request was already under review.",
                _ => "Sent for review.",
            },
            Kind.Transfer => r.State switch
            {
                WarrantState.UnderReview => Transfer.Current is { } tq ? $"Under review. The answer is due {Shifts.Day(tq.DecideAt)}, around {Shifts.Clock(tq.DecideAt)}." : "Under review.",
                WarrantState.Granted => "Approved. Your new captain's letter has the details.",
                WarrantState.Refused => "Refused. The captain's vmail says why.",
                WarrantState.NotFiled => "It never went to review: no division was picked.",
                _ => "Sent for review.",
            },
            Kind.PrintSearch => WithLab(r) ? "The lab is on it; the answer comes by vmail." : "The lab has answered by vmail.",
            _ => r.ReadAt >= 0f
                ? $"Read by {Captain.Name()} {Shifts.Day(r.ReadAt)} at {Shifts.Clock(r.ReadAt)}."
                : "Not read yet. The captain reads filed reports during working hours.",
        });
        return string.Join("\n", lines);
    }

    [HideFromIl2Cpp]
    static string Brief(Report r)
    {
        return r.Kind switch
        {
            Kind.Shift => "Account for your shift: where you went, who you spoke to, what came of it. " +
                          "The captain pays for shifts with a report on file.",
            Kind.Late => "Explain why you signed in late. Keep it short and keep it believable.",
            Kind.Missed => "Explain why you never showed up for your shift. The captain will read this one.",
            Kind.CrimeScene => "Write up the crime scene: the victim, the scene, what was found and who found it. " +
                               $"Evidence on your board linked to the scene or the victim: {r.Grounds}. The more you found, the longer it takes.",
            Kind.Paperwork => "Disciplinary paperwork: catch up on the division's filing. Long, dull, and the captain will check.",
            Kind.Case => "The case report: who did it, how you know, and what you can prove.",
            Kind.Warrant => $"Write up the application with your {r.Grounds} ground{(r.Grounds == 1 ? "" : "s")}. " +
                            "Once it's written, it goes to the captain for review.",
            Kind.PrintSearch => "Write up the request to search the print records for " + r.Pattern +
                                ". Once it's written, it goes to the lab; the answer comes by vmail.",
            Kind.Arrest => $"Write up the arrest warrant application with your {r.Grounds} ground{(r.Grounds == 1 ? "" : "s")}. " +
                           "Once it's written, it goes to the captain for review.",
            Kind.Transfer => TransferBrief(r),
            _ => "",
        };
    }

    [HideFromIl2Cpp]
    static string TransferBrief(Report r)
    {
        // With no target, the brief only explains how to look again or discard the request.
        var target = Transfer.Target(r);
        if (target == null) return "No other division has a free desk right now, so there's nowhere to ask for. Press the To button to look again, or discard the request.";
        // The desk count and captain come from the target. A null director gives "No captain right
        // now".
        var free = Desks.Free(target).Count;
        var boss = target.company?.director;
        var lines = new List<string>
        {
            "Transfer to " + target.company?.name + ".",
            boss != null ? "Captain " + boss.GetCitizenName() + "." : "No captain right now.",
            $"Office: City Hall, floor {target.floor?.floor}" + (string.IsNullOrEmpty(target.name) ? "" : ", " + target.name) + ".",
            $"Free desks: {free}" + (Transfer.DeskRoom(target) is { } room ? $" (yours would be in the {room})" : "") + ".",
            "",
            "Press the To button to pick another division with a free desk. " +
            $"Once it's written, the request takes about {Mathf.Max(0f, Plugin.Cfg.TransferReviewDays.Value):0.#} days to decide. " +
            "Your shifts, pay, reports and record go with you.",
        };
        return string.Join("\n", lines);
    }

    // Withdraw a request nothing has been done about. Two presses, so one stray press
    // never throws a request away.
    [HideFromIl2Cpp]
    void Discard()
    {
        var r = Selected();
        // The same conditions that show the Discard button, checked again in case of a stale
        // press.
        if (r == null || r.Done || !Reports.IsRequest(r.Kind) || _writing != null) return;
        // The first press only arms and redraws. The second press on the same report discards it
        // and refills the list.
        if (_confirmDiscard != r) { _confirmDiscard = r; Show(); return; }
        _confirmDiscard = null;
        Reports.Discard(r);
        Fill();
    }

    // A second button beside Write, cloned from it so it looks like the stock one.
    [HideFromIl2Cpp]
    void MakeDiscard()
    {
        var slot = transform.Find(ButtonPath);
        if (slot == null) return;
        // The clone is parented beside the Print button so it shares its parent and layout space.
        var go = Instantiate(slot.gameObject, slot.parent);
        go.name = "Discard";
        var rt = go.GetComponent<RectTransform>();
        var src = slot.gameObject.GetComponent<RectTransform>();
        // Width from the laid-out rect, or from the size delta before layout has run.
        var width = src == null ? 0f : src.rect.width > 0.0001f ? src.rect.width : Mathf.Abs(src.sizeDelta.x);
        if (rt != null && src != null) rt.anchoredPosition = src.anchoredPosition - new Vector2(width * 1.15f, 0f);
        var button = go.GetComponent<Button>();
        if (button != null)
        {
            // A fresh click event drops whatever listeners came with the clone, so the copy runs
            // only Discard.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener((UnityEngine.Events.UnityAction)Discard);
        }
        _discardText = go.transform.Find("Text (TMP)")?.GetComponent<TextMeshProUGUI>();
        if (_discardText != null) _discardText.text = "Discard";
        // Hidden until Show finds a discardable report.
        go.SetActive(false);
        _discard = go;
        if (Plugin.Cfg.DebugLogging.Value && src != null)
            Plugin.Log.LogInfo($"[cruncher] reports app: Discard button next to Print at {src.anchoredPosition}, width {width:0.###}");
    }

    // A third button, beyond Discard: picks the division a transfer request goes to.
    // Hidden on every other kind.
    [HideFromIl2Cpp]
    void MakeTarget()
    {
        var slot = transform.Find(ButtonPath);
        if (slot == null) return;
        // Built the same way as the Discard clone, but placed two steps left of Print and wired to
        // CycleTarget.
        var go = Instantiate(slot.gameObject, slot.parent);
        go.name = "TransferTarget";
        var rt = go.GetComponent<RectTransform>();
        var src = slot.gameObject.GetComponent<RectTransform>();
        var width = src == null ? 0f : src.rect.width > 0.0001f ? src.rect.width : Mathf.Abs(src.sizeDelta.x);
        if (rt != null && src != null) rt.anchoredPosition = src.anchoredPosition - new Vector2(width * 1.15f * 2f, 0f);
        var button = go.GetComponent<Button>();
        if (button != null)
        {
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener((UnityEngine.Events.UnityAction)CycleTarget);
        }
        _targetText = go.transform.Find("Text (TMP)")?.GetComponent<TextMeshProUGUI>();
        if (_targetText != null)
        {
            _targetText.text = "To: ...";
            // The stock label is sized for one word; a division name is longer and would
            // draw across the Discard button beside it.
            _targetText.enableWordWrapping = false;
            // Auto-sizing runs between 55% and 100% of the stock font size, so longer division
            // names shrink to fit one line.
            _targetText.fontSizeMax = _targetText.fontSize;
            _targetText.fontSizeMin = _targetText.fontSize * 0.55f;
            _targetText.enableAutoSizing = true;
        }
        // Hidden until Show finds an unfinished transfer.
        go.SetActive(false);
        _target = go;
        if (Plugin.Cfg.DebugLogging.Value && src != null)
            Plugin.Log.LogInfo($"[cruncher] reports app: transfer target button at {rt?.anchoredPosition}, width {width:0.###}");
    }

    // Point the transfer request at the next division with a free desk, or at none when
    // no division has one. Nothing is spent, so a pending discard confirmation is dropped.
    [HideFromIl2Cpp]
    void CycleTarget()
    {
        try
        {
            var r = Selected();
            // Only an unfinished transfer that is not being written can be retargeted.
            if (r == null || r.Done || r.Kind != Kind.Transfer || _writing != null) return;
            // Transfer.Cycle gives the new target or null. Show reads the target again through
            // Transfer.Target.
            var at = Transfer.Cycle(r);
            _confirmDiscard = null;
            if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[transfer] target: {at?.company?.name ?? "none (no free desks anywhere)"}");
            Show();
        }
        catch (Exception e) { Plugin.Log.LogError($"[cruncher] transfer target: {e.Message}"); }
    }

    [HideFromIl2Cpp]
    void Toggle()
    {
        // A press while writing stops it and redraws.
        if (_writing != null) { StopWriting(); Show(); return; }
        var r = Selected();
        if (r == null || r.Done) return;
        // A transfer with nowhere to go cannot be written.
        if (r.Kind == Kind.Transfer && Transfer.Target(r) == null) { Show(); return; }
        // Starting to write drops any armed discard.
        _confirmDiscard = null;
        _writing = r;
        // The last time is taken now, so the first writing frame adds only the time since this
        // press.
        Doze.Start();
        _lastTime = SessionData.Instance.gameTime;
        // The current speed is saved before switching to x3, so StopWriting can put it back.
        _speedBefore = SessionData.Instance.currentTimeSpeed;
        SessionData.Instance.SetTimeSpeed(SessionData.TimeSpeed.x3);
        Show();
    }

    [HideFromIl2Cpp]
    void StopWriting()
    {
        // Safe to call at any time. It does nothing unless writing is in progress.
        if (_writing == null) return;
        _writing = null;
        Doze.Stop();
        var data = SessionData.Instance;
        // The speed is restored only if the clock is still at x3, so a speed the player changed
        // meanwhile is left alone. If the saved speed was itself x3, it drops to x1.
        if (data != null && data.currentTimeSpeed == SessionData.TimeSpeed.x3)
            data.SetTimeSpeed(_speedBefore == SessionData.TimeSpeed.x3 ? SessionData.TimeSpeed.x1 : _speedBefore);
    }

    [HideFromIl2Cpp]
    T Find<T>(string path) where T : Component
    {
        // A child that moved or changed in a game update should log, not vanish silently.
        var t = transform.Find(path);
        var c = t?.GetComponent<T>();
        if (c == null) Plugin.Log.LogWarning($"[cruncher] no {typeof(T).Name} at {path}");
        return c;
    }

    [HideFromIl2Cpp]
    void SetText(string path, string text)
    {
        var t = Find<TextMeshProUGUI>(path);
        if (t != null) t.text = text;
    }

    [HideFromIl2Cpp]
    void OnClick(string path, Action action)
    {
        var b = Find<Button>(path);
        if (b != null) b.onClick.AddListener((UnityEngine.Events.UnityAction)action);
    }
}
