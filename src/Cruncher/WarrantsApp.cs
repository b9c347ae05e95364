/*
 * Runs the warrant requests app on the in-game computer. It builds its list from the case board:
 * search warrants for places, an arrest warrant for the killer named on the Resolution Form, and
 * arrest operations still shown. Build picks one of two front ends. The retro view is built later,
 * from Update, once its rect has a height; the vanilla layout reuses the existing list and display
 * children under this transform. Update refreshes the page about once a second. Submit also serves
 * as a two-press withdraw. The fields _lastResult and _confirmWithdraw are shared by both front
 * ends and are reset whenever the selection changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DetectiveRoutine.Cruncher.Retro;
using DetectiveRoutine.Model;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SOD.Common;
using SOD.Common.Lib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DetectiveRoutine.Cruncher
{
    /// Search warrants and arrest warrants, each from the case board. Grounds come from
    /// there.
    public partial class WarrantsApp : CruncherAppContent
    {
        /// <summary>
        /// One row of the list. CollectEntries sets exactly one of Place, Suspect, Hint or Op on
        /// each entry, and the rest of the code branches on which one is set. Grounds is an empty
        /// list for Hint and Op entries.
        /// </summary>
        private sealed record Entry(
            CaseBoard.Place Place,
            CaseBoard.Suspect Suspect,
            List<CaseBoard.Ground> Grounds,
            ResolveForm.Answer? Hint = null,
            Arrests.Operation? Op = null,
            /// The arrest comes from your Resolution Form, so naming a different killer
            /// applies for that person instead.
            bool FromForm = true)
        {
            /// <summary>
            /// A Hint entry has no place, suspect or operation, so it falls through to the fixed
            /// "Arrest warrant" name.
            /// </summary>
            public string Name => Place != null ? Place.Address.name :
                Suspect != null ? Suspect.Human.GetCitizenName() :
                Op != null ? Op.TargetName : "Arrest warrant";

            /// <summary>
            /// The prefix letter keeps place and person ids apart: address 12 gives "p12" and human
            /// 12 gives "c12". Every Hint entry shares "h". Submit compares this key with
            /// _confirmWithdraw, and the retro screen uses it as PageKey.
            /// </summary>
            public string Key => Place != null ? "p" + Place.Address.id : Suspect != null ? "c" + Suspect.Human.humanID :
                Op != null ? "o" + Op.Id : "h";

            /// <summary>
            /// Gives -1 for place and hint entries, which have no target person.
            /// </summary>
            public int TargetId => Suspect?.Human.humanID ?? Op?.TargetId ?? -1;
        }

        /// <summary>
        /// Child paths are relative to this transform, into the reused mail-style layout. Find logs
        /// a warning for any path that does not resolve and returns null.
        /// </summary>
        private const string ListPath = "VmaiList";
        private const string HeaderPath = "VmailDisplay/ToFromText";
        private const string BodyPath = "VmailDisplay/VmaiDisplay/ElementParent/VmailText";
        private const string BackPath = "VmailDisplay/VmaiDisplay/PageBackButton";
        private const string ForwardPath = "VmailDisplay/VmaiDisplay/PageForwardButton";
        private const string SubmitPath = "VmailDisplay/VmaiDisplay/Print";

        /// <summary>
        /// Setup and OnSetup both call Build; this flag makes the second call do nothing.
        /// </summary>
        private bool _built;
        private ComputerOSMultiSelect? _list;
        private TextMeshProUGUI? _header;
        private TextMeshProUGUI? _body;
        /// <summary>
        /// The unscaled time at which Update next recomputes subtitles and redraws the page.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// The list element whose page is currently drawn. Update compares it with _list.selected
        /// to notice a new selection.
        /// </summary>
        private ComputerOSMultiSelectElement? _shown;
        /// <summary>
        /// The text appended to the page after the last action, such as a withdraw prompt or a
        /// submit outcome. It is cleared when the selection changes.
        /// </summary>
        private string? _lastResult;
        private TextMeshProUGUI? _submitText;
        /// <summary>
        /// The Key of the entry whose Withdraw was pressed once. A second press while the same key
        /// is held performs the withdraw.
        /// </summary>
        private string? _confirmWithdraw;

        /// <summary>
        /// Keyed by the native pointer of each OSMultiOption, because the list hands back interop
        /// wrappers rather than entries. Fill rebuilds it.
        /// </summary>
        private readonly Dictionary<nint, Entry> _byOption = new Dictionary<nint, Entry>();
        /// <summary>
        /// Subtitle text per option pointer, computed by ComputeSubtitles and written to the list
        /// elements by Subtitles.
        /// </summary>
        private readonly Dictionary<nint, string> _subtitles = new Dictionary<nint, string>();

        /// <summary>
        /// The interop constructor that takes a native object pointer, passed straight to the base
        /// class.
        /// </summary>
        public WarrantsApp(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// The controller must be stored before Build runs, because Build returns at once while
        /// controller is null.
        /// </summary>
        public override void Setup(ComputerController cc)
        {
            controller = cc;
            Build();
        }

        /// <summary>
        /// The second entry point. _built keeps it from building twice.
        /// </summary>
        public override void OnSetup() => Build();

        /// <summary>
        /// Left empty. The Print button's work is done by Submit, which BuildVanilla adds as a
        /// click listener.
        /// </summary>
        public override void PrintButton() { }

        [HideFromIl2Cpp]
        private void Build()
        {
            // The flag is set before any work starts, so a build that throws is not attempted
            // again.
            if (_built || controller == null) return;
            _built = true;
            // The retro path does only cheap setup here and leaves _retroPending set. Update then
            // calls TryBuildRetro once the layout exists. If anything throws, control falls
            // through to the vanilla layout below.
            if (Plugin.Cfg.RetroLook.Value)
            {
                try
                {
                    RetroUi.TakeFonts(transform);
                    var station = Station();
                    // Remembers the station address this computer sits in, when it has one.
                    if (station != null) DetectiveRoutine.Model.Warrants.LastStationId = station.id;
                    // The retro list works from this snapshot. Later redraws filter it rather than
                    // collecting entries again.
                    _retroEntries.Clear();
                    _retroEntries.AddRange(CollectEntries());
                    _retroPending = true;
                    return;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[cruncher] warrants retro failed, using the old look: {e}");
                }
            }
            BuildVanilla();
        }

        [HideFromIl2Cpp]
        private void TryBuildRetro()
        {
            // Before layout, the rect can report zero height. Returning leaves _retroPending true,
            // so the next frame tries again.
            var rect = GetComponent<RectTransform>();
            if (rect == null || rect.rect.height <= 0.0001f) return;
            // Cleared before building, so a build that throws is not repeated every frame.
            _retroPending = false;
            // The view calls back into this class for exit, tile selection, filter change and
            // search focus toggling.
            var view = new WarrantsRetroView(this,
                () => controller?.OnAppExit(),
                RetroSelect,
                RetroFilter,
                () => RetroFocus());
            try
            {
                view.Build(rect);
                // _retro is set only after a successful build. Update, Fill, Show and Selected all
                // branch on it being non-null.
                _retro = view;
                // Forces the first RetroUpdate to draw the screen.
                _retroDirty = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[cruncher] warrants retro failed, using the old look: {e}");
                // Removes whatever the failed build left behind before the vanilla layout is set
                // up on the same transform.
                try { view.Undo(); }
                catch (Exception u) { Plugin.Log.LogError($"[cruncher] warrants retro undo: {u.Message}"); }
                _retro = null;
                BuildVanilla();
            }
        }

        [HideFromIl2Cpp]
        private void BuildVanilla()
        {
            try
            {
                // Relabels the reused layout's title and exit text. SetText skips any path that is
                // missing.
                SetText("AppTitleText", "Warrant Requests");
                SetText("Exit/Text (TMP)", "Exit");
                // The Print button's label becomes Submit here. Show later switches it between
                // Submit, Withdraw and Confirm.
                _submitText = Find<TextMeshProUGUI>("VmailDisplay/VmaiDisplay/Print/Text (TMP)");
                if (_submitText != null) _submitText.text = "Submit";

                // Wires the exit, submit and page-turn buttons. Each path that is missing is
                // logged and skipped.
                OnClick("Exit", () => controller.OnAppExit());
                OnClick(SubmitPath, Submit);
                OnClick(BackPath, () => Turn(-1));
                OnClick(ForwardPath, () => Turn(1));
                // Clones the Submit button before the text fields are looked up. The clone stays
                // hidden until Show finds a suspect entry.
                MakeArmedButton();

                _header = Find<TextMeshProUGUI>(HeaderPath);
                _body = Find<TextMeshProUGUI>(BodyPath);
                if (_body != null)
                {
                    // With auto-sizing off and page overflow on, long bodies keep their font size
                    // and spill onto further pages, which Turn steps through.
                    _body.enableAutoSizing = false;
                    _body.overflowMode = TextOverflowModes.Page;
                    _body.pageToDisplay = 1;
                }
                // The list needs Setup with the controller before Fill can hand it options.
                _list = Find<ComputerOSMultiSelect>(ListPath);
                _list?.Setup(controller);
                var station = Station();
                if (station != null) DetectiveRoutine.Model.Warrants.LastStationId = station.id;
                // Populates the list, computes subtitles and draws the first page.
                Fill();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[cruncher] warrants app setup failed: {e}");
            }
        }

        /// <summary>
        /// Drops search focus and releases the typing hold, so key capture does not outlast the
        /// app.
        /// </summary>
        private void OnDisable()
        {
            _searchFocus = false;
            CruncherTyping.Release();
        }

        /// <summary>
        /// Runs in one of three modes: waiting to build the retro view, running the retro view, or
        /// running the vanilla list.
        /// </summary>
        private void Update()
        {
            try
            {
                if (_retroPending) { TryBuildRetro(); return; }
                if (_retro != null)
                {
                    // After an exception, _retroQuiet is pushed five seconds ahead (see the catch
                    // below), so RetroUpdate pauses instead of failing every frame.
                    if (Time.unscaledTime >= _retroQuiet) RetroUpdate();
                    return;
                }
                if (_list == null) return;
                // Once a second, the subtitles are recomputed and, if the selection is unchanged,
                // the page is redrawn so statuses and clocks move on.
                var refresh = Time.unscaledTime >= _nextRefresh;
                if (refresh)
                {
                    _nextRefresh = Time.unscaledTime + 1f;
                    ComputeSubtitles();
                }
                // Applied every frame, but Subtitles writes only the lines whose text differs.
                Subtitles();
                var selected = _list.selected;
                // With the selection unchanged, only the once-a-second refresh redraws the page.
                if (selected == _shown)
                {
                    if (refresh) Show();
                    return;
                }
                // A new selection starts on page 1, and any result or pending withdraw
                // confirmation from the previous entry is dropped.
                _shown = selected;
                _lastResult = null;
                _confirmWithdraw = null;
                if (_body != null) _body.pageToDisplay = 1;
                Show();
            }
            catch (Exception e)
            {
                // Only the retro mode backs off after an error. The vanilla mode simply logs the
                // error and tries again on the next frame.
                if (_retro != null) _retroQuiet = Time.unscaledTime + 5f;
                Plugin.Log.LogError($"[cruncher] warrants app: {e.Message}");
            }
        }

        [HideFromIl2Cpp]
        private void Fill()
        {
            // In retro mode, Fill only asks for a redraw from the existing snapshot.
            if (_retro != null) { _retroDirty = true; return; }
            if (_list == null) return;
            _byOption.Clear();
            // UpdateElements takes an interop list, so the options are built as native objects.
            var options = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
            foreach (var entry in CollectEntries())
            {
                var option = new ComputerOSMultiSelect.OSMultiOption { text = entry.Name };
                // Each new option's pointer maps back to its entry. This is how Selected and
                // ComputeSubtitles find entries later.
                _byOption[option.Pointer] = entry;
                options.Add(option);
            }
            // Replaces the list contents, then subtitles and the page are brought in line with the
            // new options.
            _list.UpdateElements(options);
            ComputeSubtitles();
            Subtitles();
            Show();
        }

        /// Places on your board first, then the person your Resolution Form names, the target
        /// of an arrest application under review, and the arrest operations still shown.
        [HideFromIl2Cpp]
        private static List<Entry> CollectEntries()
        {
            // Order matters for the display: places first, then the person or hint from the
            // Resolution Form, then the target under review, then the operations still shown.
            var entries = new List<Entry>();
            // The pinned ids are passed to every GroundsFor call for places.
            var pin = CaseBoard.PinnedIds();
            foreach (var place in CaseBoard.Places()) entries.Add(new Entry(place, null, CaseBoard.GroundsFor(place.Evidence, pin), null, null, true));
            // With arrest warrants turned off in the config, only places are listed.
            if (Plugin.Cfg.ArrestWarrants.Value)
            {
                // The humanIDs already given a row. A person named on the form, under review and
                // with an operation gets one row, not three.
                var listed = new HashSet<int>();
                Action<Human, bool> addSuspect = (human, fromForm) =>
                {
                    var suspect = CaseBoard.SuspectFor(human);
                    entries.Add(new Entry(null, suspect, CaseBoard.GroundsFor(suspect), null, null, fromForm));
                    listed.Add(human.humanID);
                };
                var answer = ResolveForm.ReadActive();
                // A Named answer with a person gives a suspect row. Any other non-default state,
                // for example NotMurder, gives a Hint row explaining why there is no one to
                // arrest. The default state adds nothing.
                if (answer.State == ResolveForm.State.Named && answer.Human != null) addSuspect(answer.Human, true);
                else if (answer.State != default(ResolveForm.State))
                    entries.Add(new Entry(null, null, new List<CaseBoard.Ground>(), answer, null, true));
                // A warrant out, or on its way to one, is listed whoever you have named since:
                // a suspect under arrest is never taken off because the form moved on.
                var current = DetectiveRoutine.Model.Arrests.Current;
                // Covers an arrest under review whose target is no longer the form's answer. That
                // row has FromForm set to false.
                if (current != null && !listed.Contains(current.TargetId))
                {
                    // If the id no longer resolves to a person, no row is added for the review.
                    var human = DetectiveRoutine.Model.Arrests.HumanById(current.TargetId);
                    if (human != null) addSuspect(human, false);
                }
                // listed.Add returns false for a target who already has a row, so each person
                // appears at most once.
                foreach (var op in Arrests.Shown(SessionData.Instance.gameTime))
                    if (listed.Add(op.TargetId)) entries.Add(new Entry(null, null, new List<CaseBoard.Ground>(), null, op, true));
            }
            return entries;
        }

        /// The line under each option's name, shown with it, so every entry says where it stands.
        [HideFromIl2Cpp]
        private void ComputeSubtitles()
        {
            // One game time is used for every entry, so all subtitles agree on "now".
            var now = SessionData.Instance.gameTime;
            // The clear happens before the loop, so an entry whose subtitle throws has no
            // dictionary line. Subtitles then leaves that element's previous text in place.
            _subtitles.Clear();
            foreach (var (pointer, entry) in _byOption)
            {
                try { _subtitles[pointer] = SubtitleOf(entry, now); }
                catch (Exception e) { Plugin.Log.LogError($"[cruncher] warrants app subtitle for {entry.Name}: {e.Message}"); }
            }
        }

        [HideFromIl2Cpp]
        private static string SubtitleOf(Entry entry, float now)
        {
            // Every hint state other than NotMurder reads "Name the killer first", because naming
            // someone is the way out of those states.
            if (entry.Hint != null) return entry.Hint.State != ResolveForm.State.NotMurder ? "Name the killer first" : "Murder cases only";
            if (entry.Op != null) return OpSubtitle(entry.Op);
            var n = entry.Grounds.Count;
            // 0 gives "no grounds", 1 gives "1 ground" and 3 gives "3 grounds".
            var grounds = n == 1 ? "1 ground" : n == 0 ? "no grounds" : $"{n} grounds";
            // Place rows show only the ground count, capitalised: "No grounds" or "3 grounds".
            if (entry.Suspect == null)
                return char.ToUpperInvariant(grounds[0]) + grounds.Substring(1);
            var id = entry.Suspect.Human.humanID;
            // Checked in this order: under review, then a draft in Reports, then an operation
            // still shown. Only when none of these apply does the row read "Arrest" with the
            // ground count.
            if (DetectiveRoutine.Model.Arrests.Current?.TargetId == id) return ReportsApp.Paint(ReportsApp.Amber, "Under review");
            if (Reports.UnwrittenArrest(id) != null) return $"Arrest, {grounds}";
            var op = Arrests.ShownFor(id, now);
            return op == null ? $"Arrest, {grounds}" : OpSubtitle(op);
        }

        /// <summary>
        /// Regrouping also shows the retry time. Any state not listed reads "Called off".
        /// </summary>
        [HideFromIl2Cpp]
        private static string OpSubtitle(Arrests.Operation op) => op.State switch
        {
            Arrests.OpState.EnRoute => ReportsApp.Paint(ReportsApp.Blue, "Team en route"),
            Arrests.OpState.Regrouping => ReportsApp.Paint(ReportsApp.Red, "Retry", Shifts.Clock(op.RetryAt)),
            Arrests.OpState.InCustody => ReportsApp.Paint(ReportsApp.Green, "In custody"),
            Arrests.OpState.Convicted => ReportsApp.Paint(ReportsApp.Green, "Convicted"),
            Arrests.OpState.Released => ReportsApp.Paint(ReportsApp.Gray, "Released"),
            _ => ReportsApp.Paint(ReportsApp.Gray, "Called off"),
        };

        [HideFromIl2Cpp]
        private void Subtitles()
        {
            // Elements without a second text line or an option are skipped, as are options with no
            // computed subtitle.
            var options = _list?.options;
            if (options == null) return;
            foreach (var element in options)
            {
                if (element?.elementText2 == null || element.option == null) continue;
                if (!_subtitles.TryGetValue(element.option.Pointer, out var line)) continue;
                if (element.elementText2.text != line) element.elementText2.text = line;
            }
        }

        [HideFromIl2Cpp]
        private Entry? Selected()
        {
            // The retro view keeps its own pick. The vanilla list is mapped back through the
            // selected element's option pointer.
            if (_retro != null) return _retroPick;
            var option = _list?.selected?.option;
            return option != null && _byOption.TryGetValue(option.Pointer, out var entry) ? entry : null;
        }

        [HideFromIl2Cpp]
        private void Show()
        {
            // In retro mode, redrawing is left to RetroUpdate, which builds the whole screen from
            // FormOf.
            if (_retro != null) { _retroDirty = true; return; }
            var header = new List<string>();
            var body = new List<string>();
            var entry = Selected();
            Compose(entry, _byOption.Count, header, body);
            if (_submitText != null) _submitText.text = SubmitLabel(entry);
            if (_armedButton != null)
            {
                // The Armed button appears only for suspect rows while the application is still
                // editable, and SetActive is called only when visibility actually changes.
                var visible = entry?.Suspect != null && ArmedEditable(entry);
                if (_armedButton.activeSelf != visible) _armedButton.SetActive(visible);
                if (visible && _armedText != null) _armedText.text = ArmedFor(entry!) ? "Armed" : "Unarmed";
            }
            // Header and body are each joined with newlines. The body is paged by TMP.
            if (_header != null) _header.text = string.Join("\n", header);
            if (_body != null) _body.text = string.Join("\n", body);
        }

        [HideFromIl2Cpp]
        private string SubmitLabel(Entry? entry)
        {
            // When the entry can be withdrawn, the first press shows "Withdraw" and the armed
            // state shows "Confirm". Every other case shows "Submit".
            if (entry != null && Withdrawable(entry)) return _confirmWithdraw == entry.Key ? "Confirm" : "Withdraw";
            return "Submit";
        }

        /// The page for an entry: header lines on top, the body below, the last result at the end.
        [HideFromIl2Cpp]
        private void Compose(Entry? entry, int count, List<string> header, List<string> body)
        {
            // Fills the vanilla page. FormOf also reuses it for the retro form when nothing is
            // picked.
            var pending = Warrants.Current;
            if (entry == null)
            {
                // count is the number of entries, which chooses between "nothing on the board" and
                // "select something".
                header.Add(count == 0 ? "Nothing on your case board" : "Select a place or a person");
                if (pending != null) header.Add("Under review: " + pending.AddressName);
                if (Arrests.Current != null) header.Add("Under review: arrest of " + Arrests.Current.TargetName);
                body.Add(count == 0
                    ? "Pin a place to your case board for a search warrant, or name the killer on your Resolution Form for an arrest warrant, then link evidence to it."
                    : "Pick a place for a search warrant, or the person named as the killer on your Resolution Form for an arrest warrant, to see your grounds.");
            }
            else if (entry.Hint != null)
            {
                // A Hint row always heads its page "Arrest warrant", since no one is named yet.
                header.Add("Arrest warrant");
                if (Arrests.Current != null) header.Add("Under review: arrest of " + Arrests.Current.TargetName);
                body.AddRange(HintText(entry.Hint));
            }
            else if (entry.Suspect != null) ShowSuspect(entry, ArmedFor(entry), header, body);
            else if (entry.Op != null)
            {
                // If the operation is still active, a note follows saying the warrant stays on
                // this person even though the form has moved on.
                ShowOperation(entry.Op, header, body);
                if (Arrests.IsActive(entry.Op))
                {
                    body.Add("");
                    body.Add("Your Resolution Form names someone else now. The warrant stays on this person until the operation ends.");
                }
            }
            else
            {
                // Everything that is not a hint, suspect or operation row is a place row.
                var place = entry.Place!;
                var grounds = entry.Grounds;
                header.Add(place.Address.name);
                // ReviewHours is rounded up, so 2.3 hours shows as "about 3h".
                header.Add($"Review: about {Mathf.CeilToInt(Warrants.ReviewHours(grounds.Count))}h");
                // The chance depends only on the number of grounds. Likelihood turns it into
                // words.
                header.Add("Likely: " + Likelihood(Warrants.Chance(grounds.Count)));
                header.Add(PlaceStatus(place));
                if (grounds.Count == 0)
                {
                    body.Add("No grounds on your board.");
                    body.Add("");
                    body.Add("Link evidence to this place on your case board to make your case. Your own links count.");
                }
                else
                {
                    body.Add("Grounds:");
                    foreach (var g in grounds)
                        body.Add("- " + (g.Label != null ? g.Name + ": " + g.Label : g.Name));
                }
            }
            // The result of the last action always comes last, after a blank line.
            if (_lastResult != null)
            {
                body.Add("");
                body.Add(_lastResult);
            }
        }

        /// <summary>
        /// The search text is held to at most 24 characters.
        /// </summary>
        private const int QueryMax = 24;

        /// <summary>
        /// True from Build until TryBuildRetro has a laid-out rect to build into.
        /// </summary>
        private bool _retroPending;
        /// <summary>
        /// Set whenever the retro screen needs drawing; RetroUpdate consumes it.
        /// </summary>
        private bool _retroDirty;
        private WarrantsRetroView? _retro;
        /// <summary>
        /// The full snapshot from Build. _retroVisible is the filtered subset, and its indices
        /// match the tile indices the view reports back.
        /// </summary>
        private readonly List<Entry> _retroEntries = new List<Entry>();
        private readonly List<Entry> _retroVisible = new List<Entry>();
        private Entry? _retroPick;
        /// <summary>
        /// Forces a retro redraw once a second, so statuses and clocks keep moving.
        /// </summary>
        private float _retroNext;
        private float _retroQuiet; // after an error the retro screen stands down for a while

        private string _retroQuery = "";
        /// <summary>
        /// The time of the next cursor blink.
        /// </summary>
        private float _retroBlink;
        /// <summary>
        /// Filter index as read by Passes: 0 all, 1 with grounds, 2 with an operation or request, 3
        /// arrests only.
        /// </summary>
        private int _retroFilter;
        private bool _retroCursor;
        /// <summary>
        /// While true, key presses go to the search box, not the game.
        /// </summary>
        private bool _searchFocus;

        [HideFromIl2Cpp]
        private void RetroUpdate()
        {
            // Typing is read only while the search box has focus and Typing allows it. Hold keeps
            // the game from acting on those keys.
            if (_searchFocus && Typing())
            {
                CruncherTyping.Hold();
                if (ReadSearch()) _retroDirty = true;
            }
            // The cursor flips every half second. A redraw is forced even if nothing else changed.
            if (Time.unscaledTime >= _retroBlink)
            {
                _retroBlink = Time.unscaledTime + 0.5f;
                _retroCursor = !_retroCursor;
                _retroDirty = true;
            }
            // The once-a-second redraw lets operation states and times update without any input.
            if (Time.unscaledTime >= _retroNext)
            {
                _retroNext = Time.unscaledTime + 1f;
                _retroDirty = true;
            }
            // Tick runs every frame. The full screen is rebuilt only when something marked it
            // dirty.
            _retro!.Tick();
            if (!_retroDirty) return;
            _retroDirty = false;
            _retro.Show(RetroScreen());
        }

        [HideFromIl2Cpp]
        private bool ReadSearch()
        {
            // && binds tighter than ||, so Enter leaves the box at any time, while Escape leaves
            // only when the query is already empty. Returning true redraws the screen without the
            // cursor.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) ||
                Input.GetKeyDown(KeyCode.Escape) && _retroQuery.Length == 0)
            {
                _searchFocus = false;
                CruncherTyping.Release();
                return true;
            }
            var was = _retroQuery;
            // More than one key can land in a single frame. For example, at 23 characters two
            // letters make 25, and the check below trims back to 24.
            if (_retroQuery.Length < QueryMax)
            {
                // Letters are added upper-case. Top-row and keypad digits both count.
                for (var i = 0; i < 26; i++) if (Input.GetKeyDown(KeyCode.A + i)) _retroQuery += ((char)('A' + i)).ToString();
                for (var i = 0; i < 10; i++) if (Input.GetKeyDown(KeyCode.Alpha0 + i) || Input.GetKeyDown(KeyCode.Keypad0 + i)) _retroQuery += ((char)('0' + i)).ToString();
                // A space is added only after some text, so the query never starts with one.
                if (Input.GetKeyDown(KeyCode.Space) && _retroQuery.Length > 0) _retroQuery += " "; // no leading space
            }
            if (Input.GetKeyDown(KeyCode.Backspace) && _retroQuery.Length > 0) _retroQuery = _retroQuery.Substring(0, _retroQuery.Length - 1);
            // Reached only when Escape did not leave the box above. Escape with text clears it, as
            // Delete does.
            if (Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Escape)) _retroQuery = "";
            if (_retroQuery.Length > QueryMax) _retroQuery = _retroQuery.Substring(0, QueryMax);
            // True only when the query changed, so the caller marks a redraw only then.
            return _retroQuery != was;
        }

        [HideFromIl2Cpp]
        private void RetroFocus()
        {
            // Clicking the search box toggles focus. Losing focus releases the typing hold at
            // once.
            _searchFocus = !_searchFocus;
            if (!_searchFocus) CruncherTyping.Release();
            _retroDirty = true;
        }

        [HideFromIl2Cpp]
        private void RetroFilter(int index)
        {
            // Selecting the filter already active changes nothing and causes no redraw.
            if (index == _retroFilter) return;
            _retroFilter = index;
            _retroDirty = true;
        }

        /// <summary>
        /// Filter 2 keeps rows with an operation, a request that can be withdrawn, or a suspect
        /// with an operation still shown. Filter 3 keeps every arrest-related row.
        /// </summary>
        [HideFromIl2Cpp]
        private static bool Passes(Entry e, int filter, float now) => filter switch
        {
            1 => e.Grounds.Count > 0,
            2 => e.Op != null || Withdrawable(e) || e.Suspect != null && Arrests.ShownFor(e.Suspect.Human.humanID, now) != null,
            3 => e.Suspect != null || e.Hint != null || e.Op != null,
            _ => true,
        };

        [HideFromIl2Cpp]
        private void RetroSelect(int index)
        {
            // The index is into _retroVisible as RetroScreen last built it. Out-of-range indices
            // are ignored.
            if (index < 0 || index >= _retroVisible.Count) return;
            var pick = _retroVisible[index];
            // Re-picking the same entry keeps its result and confirmation. A new pick clears both.
            if (pick == _retroPick) return;
            _retroPick = pick;
            _lastResult = null;
            _confirmWithdraw = null;
            _retroDirty = true;
        }

        /// The retro screen: the entries that pass the filter and the search, the picked
        /// entry's form, and the submit action.
        [HideFromIl2Cpp]
        private WarrantsScreen RetroScreen()
        {
            // The visible list is rebuilt on every redraw from the snapshot, the filter and the
            // query.
            var now = SessionData.Instance.gameTime;
            _retroVisible.Clear();
            foreach (var e in _retroEntries)
                if (Passes(e, _retroFilter, now) && (_retroQuery.Length == 0 || e.Name.IndexOf(_retroQuery, StringComparison.OrdinalIgnoreCase) >= 0))
                    _retroVisible.Add(e);
            // A pick that the filter or search has hidden is dropped, together with its result and
            // withdraw confirmation.
            if (_retroPick != null && !_retroVisible.Contains(_retroPick))
            {
                _retroPick = null;
                _lastResult = null;
                _confirmWithdraw = null;
            }
            var pick = _retroPick;
            var screen = new WarrantsScreen
            {
                Selected = pick != null ? _retroVisible.IndexOf(pick) : -1,
                PageKey = pick?.Key ?? "",
                Query = _retroQuery,
                Cursor = _retroCursor && _searchFocus,
                Focused = _searchFocus,
                Filter = _retroFilter,
                EmptyTiles = _retroEntries.Count == 0 ? "Nothing on your case board." : "Nothing matches.",
            };
            var division = Employment.Employed ? Employment.Division : null;
            // Counts at most one search and one arrest under review. With both, the line reads "2
            // under review".
            var awaiting = (Warrants.Current != null ? 1 : 0) + (Arrests.Current != null ? 1 : 0);
            var tail = awaiting > 0 ? $"{awaiting} under review" : "";
            // The short division name leads when employed. The review count follows after a middle
            // dot, or stands alone.
            screen.Subtitle = division != null ? RetroUi.ShortDivision(division.name) + (tail.Length > 0 ? " · " + tail : "") : tail;
            foreach (var e in _retroVisible)
            {
                var sub = "";
                // A subtitle that throws leaves that tile with an empty subtitle rather than
                // dropping it.
                try { sub = SubtitleOf(e, now); }
                catch (Exception ex) { Plugin.Log.LogError($"[cruncher] warrants app subtitle for {e.Name}: {ex.Message}"); }
                screen.Tiles.Add(new RetroTile(e.Name, sub));
            }
            screen.Form = FormOf(pick, now);
            // One action only. Its label and behaviour follow the pick through SubmitLabel and
            // Submit.
            screen.Actions.Add(new RetroAction(SubmitLabel(pick), Submit, false));
            return screen;
        }

        [HideFromIl2Cpp]
        private WarrantForm FormOf(Entry? entry, float now)
        {
            // Builds the retro form for the pick. The branch order is the same as Compose: nothing
            // picked, hint, operation, place, suspect.
            var form = new WarrantForm();
            if (entry == null)
            {
                form.Title = "WARRANT REQUESTS";
                var header = new List<string>();
                // Compose fills Notes directly and also appends any last result there.
                Compose(null, _retroEntries.Count, header, form.Notes);
                // The first header line becomes the opening note, with a full stop. Any later
                // header lines, the reviews in progress, become Pending fields.
                foreach (var line in header.Skip(1)) AddWrapped(form, "Pending", line);
                form.Notes.Insert(0, header.Count > 0 ? header[0] + "." : "");
                return form;
            }
            if (entry.Hint != null)
            {
                // A hint has no subject yet, so the Subject field is greyed out.
                form.Title = "ARREST WARRANT APPLICATION";
                form.Fields.Add(RetroUi.Line.Field("Subject", "not named yet", RetroUi.Grey, true));
                if (Arrests.Current != null)
                    form.Fields.Add(RetroUi.Line.WrapField("Status", "Under review: arrest of " + Arrests.Current.TargetName, null, true));
                form.Notes.AddRange(HintText(entry.Hint));
                AddResult(form);
                return form;
            }
            if (entry.Op != null)
            {
                // An operation row shows the granted warrant, not an application.
                var op = entry.Op;
                form.Title = "ARREST WARRANT";
                form.Fields.Add(RetroUi.Line.WrapField("Subject", op.TargetName, null, true));
                form.Fields.Add(RetroUi.Line.WrapField("Granted", Shifts.Day(op.GrantedAt) + ", " + Shifts.Clock(op.GrantedAt), null, true));
                if (op.Team.Count > 0) form.Fields.Add(RetroUi.Line.WrapField("Team", TeamSize(op), null, true));
                AddWrapped(form, "Status", "<b>" + StateHeader(op) + "</b>", OpColour(op));
                form.Stamp = OpStamp(op);
                // The title says whether the operation is still active or over.
                form.OperationTitle = Arrests.IsActive(op) ? "Arrest operation" : "Arrest operation (over)";
                OperationLines(op, form.Operation, now);
                if (Arrests.IsActive(op)) form.Notes.Add("Your Resolution Form names someone else now. The warrant stays on this person until the operation ends.");
                AddResult(form);
                return form;
            }
            var grounds = entry.Grounds;
            // Built once for both place and suspect forms, for example "about 3h, likely:
            // probably".
            var review = $"about {Mathf.CeilToInt(Warrants.ReviewHours(grounds.Count))}h, likely: {Likelihood(Warrants.Chance(grounds.Count))}";
            if (entry.Place != null)
            {
                var place = entry.Place;
                form.Title = "SEARCH WARRANT APPLICATION";
                form.Fields.Add(RetroUi.Line.WrapField("Subject", place.Address.name, null, true));
                AddGrounds(form, grounds);
                form.Fields.Add(RetroUi.Line.WrapField("Review", review, null, true));
                AddWrapped(form, "Status", PlaceStatus(place));
                // The stamp is chosen in order: under review, then no stamp while a draft exists
                // in Reports, otherwise the newest filed report for this address, if any.
                form.Stamp = Warrants.Current?.AddressId == place.Address.id ? ("UNDER REVIEW", "#A85F00")
                    : Reports.UnwrittenWarrant(place.Address.id) == null ? FiledStamp(Reports.Kind.Warrant, place.Address.id, now) : null;
                if (grounds.Count == 0) form.Notes.Add("Link evidence to this place on your case board to make your case. Your own links count.");
                AddResult(form);
                return form;
            }
            var suspect = entry.Suspect!;
            // Armed comes from the draft, the review, or the local mark, in that order (see
            // ArmedFor).
            var armed = ArmedFor(entry);
            form.Title = "ARREST WARRANT APPLICATION";
            form.Fields.Add(RetroUi.Line.WrapField("Subject", entry.Name, null, true));
            AddGrounds(form, grounds);
            // The toggle sits right above its team line, so flipping it reads as what it changes.
            var toggle = new RetroUi.Line
            {
                Kind = RetroUi.Kind.Check, Left = "Armed", Rule = true, Checked = armed,
                Right = armed ? "Suspect is armed" : "Not marked as armed",
                RightColour = ArmedEditable(entry) ? RetroUi.Ink : RetroUi.Grey,
            };
            if (ArmedEditable(entry)) toggle.Click = ToggleArmed;
            form.Fields.Add(toggle);
            AddWrapped(form, "Team", SuspectTeam(entry, armed));
            form.Fields.Add(RetroUi.Line.WrapField("Review", review, null, true));
            var shown = Arrests.ShownFor(suspect.Human.humanID, now);
            // Prefers the operation against this person now, and falls back to the one still
            // shown.
            var active = Arrests.AgainstNow(suspect.Human.humanID) ?? shown;
            // A bold, coloured status appears only when an operation is the newest thing for this
            // person: not under review and with no draft.
            if (active != null && DetectiveRoutine.Model.Arrests.Current?.TargetId != suspect.Human.humanID && Reports.UnwrittenArrest(suspect.Human.humanID) == null)
                AddWrapped(form, "Status", "<b>" + SuspectStatus(entry) + "</b>", OpColour(active));
            else AddWrapped(form, "Status", SuspectStatus(entry));
            // Stamp precedence: under review, then no stamp while drafting, then the operation's
            // stamp, then the newest filed arrest report.
            form.Stamp = DetectiveRoutine.Model.Arrests.Current?.TargetId == suspect.Human.humanID ? ("UNDER REVIEW", "#A85F00")
                : Reports.UnwrittenArrest(suspect.Human.humanID) != null ? null
                : active != null ? OpStamp(active) : FiledStamp(Reports.Kind.Arrest, suspect.Human.humanID, now);
            // The same rule as the bold status decides whether the operation section is shown.
            // Once it is over, its title carries the grant time.
            if (shown != null && DetectiveRoutine.Model.Arrests.Current?.TargetId != suspect.Human.humanID && Reports.UnwrittenArrest(suspect.Human.humanID) == null)
            {
                form.OperationTitle = Arrests.IsActive(shown) ? "Arrest operation" : "Last operation, granted " + Shifts.Day(shown.GrantedAt) + " " + Shifts.Clock(shown.GrantedAt);
                OperationLines(shown, form.Operation, now);
            }
            if (grounds.Count == 0) form.Notes.Add("Link evidence to this person on your case board to make your case. Your own links count.");
            // FromForm false means the row exists only because of the review, so the note explains
            // how to switch to the newly named person.
            form.Notes.Add(entry.FromForm
                ? "Named as the killer on your Resolution Form. Change the name there to apply for someone else."
                : "Your Resolution Form names someone else now. The request under review is still for this person: withdraw it to apply for whoever you named.");
            form.Notes.Add("");
            form.Notes.Add("Mark the suspect as armed if you think they have a gun: more officers go. An armed suspect the team wasn't warned about can hurt officers and get away.");
            form.Notes.Add("");
            form.Notes.Add("If the captain signs it, a team of enforcers brings them in. You don't take part in the arrest.");
            AddResult(form);
            return form;
        }

        /// Each ground on its own line, with a hanging indent.
        [HideFromIl2Cpp]
        private static void AddGrounds(WarrantForm form, List<CaseBoard.Ground> grounds)
        {
            // With no grounds, a single grey "none yet" field stands in.
            if (grounds.Count == 0)
            {
                form.Fields.Add(RetroUi.Line.Field("Grounds", "none yet", RetroUi.Grey, true));
                return;
            }
            for (var i = 0; i < grounds.Count; i++)
            {
                var g = grounds[i];
                var text = g.Label != null ? g.Name + ": " + g.Label : g.Name;
                // Only the first line carries the "Grounds" label. The last argument is true only
                // on the last ground, and the indent tag makes wrapped text hang under the dash.
                var line = RetroUi.Line.WrapField(i == 0 ? "Grounds" : "", "-<indent=4%>" + text + "</indent>", null,
                    i == grounds.Count - 1);
                // Every ground after the first is kept with the one before it.
                line.KeepWithPrevious = i > 0;
                form.Fields.Add(line);
            }
        }

        [HideFromIl2Cpp]
        private static void AddWrapped(WarrantForm form, string label, string value, Color? colour = null)
            => form.Fields.Add(RetroUi.Line.WrapField(label, value, colour, true));

        [HideFromIl2Cpp]
        private static (string Text, string Hex) OpStamp(Arrests.Operation op) => op.State switch
        {
            Arrests.OpState.InCustody => ("IN CUSTODY", "#1C7A35"),
            Arrests.OpState.Convicted => ("CONVICTED", "#1C7A35"),
            Arrests.OpState.Released => ("RELEASED", "#5E5E70"),
            Arrests.OpState.EnRoute or Arrests.OpState.Regrouping => ("GRANTED", "#1C7A35"),
            _ => ("CALLED OFF", "#5E5E70"),
        };

        [HideFromIl2Cpp]
        private static Color OpColour(Arrests.Operation op) => RetroUi.Hex((op.State switch
        {
            Arrests.OpState.InCustody or Arrests.OpState.Convicted => "#1C7A35",
            Arrests.OpState.EnRoute => "#2343A8",
            Arrests.OpState.Regrouping => "#B0182A",
            _ => "#5E5E70",
        }).TrimStart('#'));

        [HideFromIl2Cpp]
        private void AddResult(WarrantForm form)
        {
            if (_lastResult != null)
            {
                // The blank separator is added only when there are notes above.
                if (form.Notes.Count > 0) form.Notes.Add("");
                form.Notes.Add(_lastResult);
            }
        }

        /// What was done with this warrant lately enough to still read as paper in the file.
        [HideFromIl2Cpp]
        private static (string Text, string Hex)? FiledStamp(Reports.Kind kind, int id, float now)
        {
            // Takes the newest report, by DoneAt, of this kind whose Ref matches the id among
            // those Reports.Filed returns for now. If there is none, the form has no stamp.
            var report = Reports.Filed(now).Where(r => r.Kind == kind && (int)r.Ref == id).OrderByDescending(r => r.DoneAt).FirstOrDefault();
            if (report == null) return null;
            return report.State switch
            {
                Reports.WarrantState.Granted => ("GRANTED", "#1C7A35"),
                Reports.WarrantState.Refused => ("REFUSED", "#B0182A"),
                Reports.WarrantState.Withdrawn => ("WITHDRAWN", "#5E5E70"),
                Reports.WarrantState.NotFiled => ("NOT FILED", "#5E5E70"),
                Reports.WarrantState.UnderReview => ("UNDER REVIEW", "#A85F00"),
                _ => null,
            };
        }

        /// Why there is nothing to ask for yet, with the thing to do about it.
        [HideFromIl2Cpp]
        private static IEnumerable<string> HintText(ResolveForm.Answer answer)
        {
            // NotMurder and NoQuestion give one line and stop. Unknown and Unavailable give a
            // reason and a blank line, then fall through to the general instructions. Other states
            // get only the general instructions. Submit uses the first non-empty line.
            switch (answer.State)
            {
                case ResolveForm.State.NotMurder:
                    yield return "Arrest warrants are for murder cases. Make a murder case the active case on your board.";
                    yield break;
                case ResolveForm.State.NoQuestion:
                    yield return "This case's Resolution Form has no question about the killer, so there is no one to arrest.";
                    yield break;
                case ResolveForm.State.Unknown:
                    yield return $"No one called \"{answer.Input}\" lives in the city.";
                    yield return "";
                    break;
                case ResolveForm.State.Unavailable:
                    var human = answer.Human;
                    // Unavailable is split by cause: no person, the player, already removed from
                    // the world, or otherwise dead.
                    yield return human == null ? "The person named on your Resolution Form can't be arrested." :
                        human.isPlayer ? "Your Resolution Form names you as the killer." :
                        human.removedFromWorld ? $"{human.GetCitizenName()} is already off the streets." : $"{human.GetCitizenName()} is dead.";
                    yield return "";
                    break;
            }
            yield return "An arrest warrant is made out for the person you name as the killer on your Resolution Form. Fill in the killer's full name there (\"What is the full name of the killer?\"), then come back here.";
            yield return "";
            yield return "Your grounds are the evidence linked to that person on your case board.";
        }

        [HideFromIl2Cpp]
        private static string PlaceStatus(CaseBoard.Place place)
        {
            // Any search under review blocks every place, so the status names that review's
            // address even for a different place.
            var current = Warrants.Current;
            if (current == null)
            {
                if (Reports.UnwrittenWarrant(place.Address.id) != null) return "Application started (write it in Reports)";
                // With nothing under review and no draft, the status is the reason Warrants.WhyNot
                // gives, or "Ready to submit".
                var why = Warrants.WhyNot(SessionData.Instance.gameTime);
                return why == null ? "Ready to submit" : why;
            }
            return "Under review: " + current.AddressName;
        }

        /// The team as it would go, for the person up front. If one is already out, the team out.
        [HideFromIl2Cpp]
        private static string SuspectTeam(Entry entry, bool armed)
        {
            // When an operation is out against this person and has members, its actual team is
            // shown instead of an estimate.
            var human = entry.Suspect!.Human;
            var op = Arrests.AgainstNow(human.humanID);
            if (op != null && op.Team.Count > 0) return TeamSize(op);
            var defended = Arrests.IsOfficer(human);
            // An officer as target is sized like an armed one. Unarmed but an officer reads
            // "captain + N officers, armed: an officer".
            var expected = Arrests.ExpectedTeam(armed || defended);
            return $"captain + {expected} officers" + (armed ? ", told the suspect is armed" : defended ? ", armed: an officer" : "");
        }

        [HideFromIl2Cpp]
        private static string SuspectStatus(Entry entry)
        {
            // Checked in order: under review, draft in Reports, operation against now, not on the
            // form, then Arrests.WhyNot, else "Ready to submit".
            var human = entry.Suspect!.Human;
            var op = Arrests.AgainstNow(human.humanID);
            return Arrests.Current?.TargetId == human.humanID ? "Under review" :
                Reports.UnwrittenArrest(human.humanID) != null ? "Application started (write it in Reports)" :
                op != null ? StateHeader(op) :
                !entry.FromForm ? "Not on your Resolution Form" :
                (Arrests.WhyNot(human) ?? "Ready to submit");
        }

        [HideFromIl2Cpp]
        private static void ShowSuspect(Entry entry, bool armed, List<string> header, List<string> body)
        {
            var human = entry.Suspect!.Human;
            var grounds = entry.Grounds;
            header.Add(entry.Name + " (arrest)");
            header.Add($"Review: about {Mathf.CeilToInt(Warrants.ReviewHours(grounds.Count))}h, likely: {Likelihood(Warrants.Chance(grounds.Count))}");
            var now = SessionData.Instance.gameTime;
            header.Add("Team: " + SuspectTeam(entry, armed));
            header.Add(SuspectStatus(entry));
            var op = Arrests.ShownFor(human.humanID, now);
            // This is the same rule as in FormOf, so both front ends show or hide the operation
            // section together.
            if (op != null && DetectiveRoutine.Model.Arrests.Current?.TargetId != human.humanID && Reports.UnwrittenArrest(human.humanID) == null)
            {
                body.Add(Arrests.IsActive(op) ? "Arrest operation:" : $"Last arrest operation, warrant granted {Shifts.Day(op.GrantedAt)}, {Shifts.Clock(op.GrantedAt)}:");
                OperationLines(op, body, now);
                body.Add("");
            }
            if (grounds.Count == 0)
            {
                body.Add("No grounds on your board.");
                body.Add("");
                body.Add("Link evidence to this person on your case board to make your case. Your own links count.");
            }
            else
            {
                body.Add("Grounds:");
                foreach (var g in grounds)
                    body.Add("- " + (g.Label != null ? g.Name + ": " + g.Label : g.Name));
            }
            body.Add("");
            // The same notes as the retro form, written into the vanilla body.
            body.Add(entry.FromForm
                ? "Named as the killer on your Resolution Form. Change the name there to apply for someone else."
                : "Your Resolution Form names someone else now. The request under review is still for this person: withdraw it to apply for whoever you named.");
            body.Add("");
            body.Add("Suspect is armed: " + (armed ? "yes" : "no") + ". Mark it if you think the suspect has a gun: more officers go. An armed suspect the team wasn't warned about can hurt officers and get away.");
            body.Add("");
            body.Add("If the captain signs it, a team of enforcers brings them in. You don't take part in the arrest.");
        }

        [HideFromIl2Cpp]
        private static string StateHeader(Arrests.Operation op) => op.State switch
        {
            Arrests.OpState.EnRoute => op.Attempts > 1 ? "Second team en route" : "Team en route",
            Arrests.OpState.Regrouping => "Attempt failed, regrouping",
            Arrests.OpState.InCustody => "In custody",
            Arrests.OpState.Released => "Released",
            Arrests.OpState.Convicted => "Convicted",
            _ => "Called off",
        };

        [HideFromIl2Cpp]
        private static string TeamSize(Arrests.Operation op)
        {
            // One officer reads "1 officer". Four with a leading captain read "4 officers +
            // captain".
            var n = Arrests.Officers(op);
            return $"{n} officer{(n == 1 ? "" : "s")}" + (Arrests.LeadingCaptain(op) != null ? " + captain" : "");
        }

        /// Everything about an operation after the warrant is granted: who goes, what went wrong.
        [HideFromIl2Cpp]
        private static void ShowOperation(Arrests.Operation op, List<string> header, List<string> body)
        {
            var now = SessionData.Instance.gameTime;
            header.Add("Arrest: " + op.TargetName);
            header.Add(StateHeader(op));
            header.Add("Warrant granted " + Shifts.Day(op.GrantedAt) + ", " + Shifts.Clock(op.GrantedAt));
            if (op.Team.Count > 0) header.Add("Team: " + TeamSize(op));
            OperationLines(op, body, now);
        }

        /// The part that reads the same whichever suspect it comes down from.
        [HideFromIl2Cpp]
        private static void OperationLines(Arrests.Operation op, List<string> body, float now)
        {
            // The target's officer status decides the "treated as armed" wording for the first
            // attempt.
            var defended = Arrests.IsOfficer(Arrests.HumanById(op.TargetId));
            // The precedence is: the player's own mark, then officer status on the first attempt,
            // then reassessment after a failure, else not armed.
            body.Add(op.MarkedArmed ? "You marked the suspect as armed." :
                defended && op.Attempts <= 1 ? "Treated as armed: the suspect is an officer." :
                op.Reassessed ? "Treated as armed after the first attempt failed." :
                "Not marked as armed.");
            // The victims line is added only when the count is positive.
            if (op.Victims > 0) body.Add($"Known victims: {op.Victims}.");
            switch (op.State)
            {
                case Arrests.OpState.EnRoute:
                    body.Add(op.Attempts > 1 ? "Status: the second team is on its way." : "Status: the team is on its way.");
                    break;
                case Arrests.OpState.Regrouping:
                    body.Add($"Status: the arrest failed. A bigger team goes in {Shifts.Day(op.RetryAt)}, {Shifts.Clock(op.RetryAt)}.");
                    break;
                case Arrests.OpState.InCustody:
                {
                    body.Add("Status: in custody since " + Shifts.Day(op.ArrestedAt) + ", " + Shifts.Clock(op.ArrestedAt) +
                        (op.HoldName.Length > 0 ? $", held at {op.HoldName}." : ", restrained where they were found."));
                    // Hold length is ArrestedAt plus 24 times the configured days, with days
                    // floored at 0.1. For example, 2 days gives ArrestedAt + 48, and 0 days gives
                    // ArrestedAt + 2.4.
                    var holdUntil = op.ArrestedAt + 24f * Math.Max(0.1f, Plugin.Cfg.ArrestHoldDays.Value);
                    body.Add($"Hold ends {Shifts.Day(holdUntil)}, {Shifts.Clock(holdUntil)}, unless the case is handed in.");
                    break;
                }
                default:
                    // A negative EndedAt means no end time is given, and the time is left out of
                    // the line.
                    var at = op.EndedAt >= 0f ? " " + Shifts.Day(op.EndedAt) + ", " + Shifts.Clock(op.EndedAt) : "";
                    // Released and called-off lines add the outcome after a colon when there is
                    // one.
                    if (op.State == Arrests.OpState.Convicted) body.Add("Status: convicted" + at + ". The case is closed.");
                    else body.Add("Status: " + (op.State == Arrests.OpState.Released ? "released" : "called off") + at +
                        (string.IsNullOrEmpty(op.Outcome) ? "." : ": " + op.Outcome + "."));
                    break;
            }
            body.Add("");
            if (op.Team.Count > 0)
            {
                // Active operations list "Team:", finished ones "The team:".
                body.Add(Arrests.IsActive(op) ? "Team:" : "The team:");
                foreach (var m in op.Team) body.Add(MemberLine(m));
            }
            else if (op.State == Arrests.OpState.Regrouping) body.Add("Team: picked when the next attempt goes in. Injured officers stay out.");
            else body.Add(Arrests.IsActive(op) ? "Team: no officers were free." : "Team: none was sent.");
            // The team from the failed attempt is listed separately under its own heading.
            if (op.FailedTeam != null && op.FailedTeam.Count > 0)
            {
                body.Add("");
                body.Add("Failed attempt:");
                foreach (var m in op.FailedTeam) body.Add(MemberLine(m));
            }
        }

        [HideFromIl2Cpp]
        private static string MemberLine(Arrests.Member m)
        {
            // Notes join in a fixed order, giving for example "- <name> (<division>, captain,
            // leading, injured, back <day>)".
            var notes = new List<string>();
            if (!m.OwnDivision) notes.Add(m.Division);
            if (Arrests.IsOwnCaptain(m)) notes.Add("captain, leading");
            else if (m.Captain) notes.Add("captain");
            if (m.Emergency) notes.Add("called in off shift");
            if (m.Injured)
            {
                var leave = SickLeave.Of(m.HumanId);
                // The return day is shown only when a sick-leave record exists for the member.
                notes.Add(leave != null ? "injured, back " + Shifts.Day(leave.Until) : "injured");
            }
            return "- " + m.Name + (notes.Count > 0 ? " (" + string.Join(", ", notes) + ")" : "");
        }

        [HideFromIl2Cpp]
        private bool ArmedFor(Entry entry)
        {
            // The draft in Reports wins, then the request under review. Otherwise the local mark
            // is used, which is false when unset.
            var id = entry.Suspect!.Human.humanID;
            var report = Reports.UnwrittenArrest(id);
            if (report != null) return report.Armed;
            if (DetectiveRoutine.Model.Arrests.Current?.TargetId == id) return DetectiveRoutine.Model.Arrests.Current.Armed;
            return _armed.TryGetValue(id, out var v) && v;
        }

        /// <summary>
        /// Armed marks per humanID made before any draft exists. They live with this app instance.
        /// </summary>
        private readonly Dictionary<int, bool> _armed = new Dictionary<int, bool>();

        /// Editable while the application is still your draft: not bound for the captain, and
        /// no operation out against this person.
        [HideFromIl2Cpp]
        private static bool ArmedEditable(Entry entry)
        {
            // Editable only while the person is not the target under review and no active
            // operation targets them.
            var id = entry.Suspect!.Human.humanID;
            var current = DetectiveRoutine.Model.Arrests.Current;
            return (current == null || current.TargetId != id) &&
                !Arrests.Active.Any(o => o.TargetId == id);
        }

        [HideFromIl2Cpp]
        private void ToggleArmed()
        {
            try
            {
                var entry = Selected();
                // Re-checks editability at click time. The button or toggle may have been drawn
                // before the state changed.
                if (entry?.Suspect == null || !ArmedEditable(entry)) return;
                var id = entry.Suspect.Human.humanID;
                var value = !ArmedFor(entry);
                var draft = Reports.UnwrittenArrest(id);
                // Writing to the draft too keeps the application in Reports in step with the
                // toggle.
                if (draft != null) draft.Armed = value;
                _armed[id] = value;
                // Changing the mark cancels a pending withdraw confirmation and clears the old
                // result.
                _confirmWithdraw = null;
                _lastResult = null;
                if (Plugin.Cfg.DebugLogging.Value)
                    Plugin.Log.LogInfo($"[arrest] {entry.Name} marked {(value ? "armed" : "not armed")}{(draft != null ? " (application in Reports)" : "")}");
                // In retro mode, this only marks the screen dirty.
                Show();
            }
            catch (Exception e) { Plugin.Log.LogError($"[cruncher] armed toggle: {e.Message}"); }
        }

        /// A copy of the Submit button, placed to its left, that toggles whether the suspect
        /// is marked as armed.
        [HideFromIl2Cpp]
        private void MakeArmedButton()
        {
            // Used only for the debug log line below.
            string Pos(string path)
            {
                var r = transform.Find(path)?.GetComponent<RectTransform>();
                return r == null ? "?" : $"{r.anchoredPosition}";
            }

            var submit = transform.Find(SubmitPath);
            if (submit == null) return;
            // A clone of Submit under the same parent, so it inherits its look and size.
            var button = UnityEngine.Object.Instantiate(submit.gameObject, submit.parent);
            button.name = "Armed";
            var rect = button.GetComponent<RectTransform>();
            var submitRect = submit.gameObject.GetComponent<RectTransform>();
            // The laid-out width is used when it is positive; before layout, sizeDelta.x is used
            // instead. Without a RectTransform the width is 0.
            var width = submitRect == null ? 0f : submitRect.rect.width > 0.0001f ? submitRect.rect.width : Mathf.Abs(submitRect.sizeDelta.x);
            // Shifts the clone left by 1.15 widths. A 100-wide Submit puts it 115 units to the
            // left, leaving a small gap.
            if (rect != null && submitRect != null) rect.anchoredPosition = submitRect.anchoredPosition - new Vector2(width * 1.15f, 0f);
            var btn = button.GetComponent<Button>();
            if (btn != null)
            {
                // A fresh click event, so nothing carried over from the Submit clone fires. Only
                // ToggleArmed is listened for.
                btn.onClick = new Button.ButtonClickedEvent();
                btn.onClick.AddListener((UnityEngine.Events.UnityAction)new Action(ToggleArmed));
            }
            _armedText = button.transform.Find("Text (TMP)")?.GetComponent<TextMeshProUGUI>();
            if (_armedText != null)
            {
                _armedText.text = "Unarmed";
                _armedText.enableWordWrapping = false;
            }
            // Hidden until Show finds an editable suspect row.
            button.SetActive(false);
            _armedButton = button;
            if (Plugin.Cfg.DebugLogging.Value && submitRect != null)
                Plugin.Log.LogInfo($"[cruncher] warrants app: Armed button next to Submit at {submitRect.anchoredPosition}, width {width:0.###}; page buttons at {Pos(BackPath)} and {Pos(ForwardPath)}");
        }

        private GameObject? _armedButton;
        private TextMeshProUGUI? _armedText;

        /// The page count is only settled once TMP has laid the text out.
        [HideFromIl2Cpp]
        private void Turn(int delta)
        {
            // ForceMeshUpdate makes TMP lay out the current text, so pageCount is up to date
            // before it is read.
            if (_body == null) return;
            _body.ForceMeshUpdate();
            var pages = Math.Max(1, _body.textInfo.pageCount);
            // Clamped to 1..pages, so moving forward from page 3 of 3 stays on page 3.
            _body.pageToDisplay = Math.Clamp(_body.pageToDisplay + delta, 1, pages);
        }

        /// <summary>
        /// Thresholds are checked from the top: 0.95 gives "almost certainly", 0.75 "probably", 0.5
        /// "maybe", 0.3 "unlikely".
        /// </summary>
        [HideFromIl2Cpp]
        private static string Likelihood(float chance) => chance >= 0.9f ? "almost certainly" : chance >= 0.7f ? "probably" : chance >= 0.5f ? "maybe" : "unlikely";

        /// A request under review, or one started in Reports, can be taken back.
        [HideFromIl2Cpp]
        private static bool Withdrawable(Entry entry)
        {
            // A place can be withdrawn when its search is under review or a draft for it exists in
            // Reports. Hint and Op rows never can.
            if (entry.Place != null) return Warrants.Current?.AddressId == entry.Place.Address.id ||
                    Reports.UnwrittenWarrant(entry.Place.Address.id) != null;
            if (entry.Suspect == null) return false;
            var id = entry.Suspect.Human.humanID;
            return DetectiveRoutine.Model.Arrests.Current?.TargetId == id || Reports.UnwrittenArrest(id) != null;
        }

        [HideFromIl2Cpp]
        private static bool DoWithdraw(Entry entry)
        {
            // A review in progress takes precedence over a draft. Returns whether anything was
            // actually withdrawn or discarded.
            if (entry.Place != null)
            {
                var id = entry.Place.Address.id;
                var warrantDraft = Reports.UnwrittenWarrant(id);
                return Warrants.Current?.AddressId == id ? Warrants.Withdraw() : warrantDraft != null && Reports.Discard(warrantDraft);
            }
            // Only places and suspects can have something to withdraw.
            if (entry.Suspect == null) return false;
            var targetId = entry.Suspect.Human.humanID;
            var draft = Reports.UnwrittenArrest(targetId);
            return DetectiveRoutine.Model.Arrests.Current?.TargetId == targetId ? DetectiveRoutine.Model.Arrests.Withdraw() : draft != null && Reports.Discard(draft);
        }

        /// <summary>
        /// Tells Submit which withdraw prompt to use: stopping a review rather than dropping a
        /// draft.
        /// </summary>
        [HideFromIl2Cpp]
        private static bool UnderReview(Entry entry) => entry.Place != null ? Warrants.Current?.AddressId == entry.Place.Address.id :
            entry.Suspect != null && DetectiveRoutine.Model.Arrests.Current?.TargetId == entry.Suspect.Human.humanID;

        [HideFromIl2Cpp]
        private void Submit()
        {
            var entry = Selected();
            if (entry != null && Withdrawable(entry))
            {
                // The first press only arms the withdraw and explains what it will do. The second
                // press with the same key carries it out.
                if (_confirmWithdraw != entry.Key)
                {
                    _confirmWithdraw = entry.Key;
                    _lastResult = UnderReview(entry) ? (entry.Place != null ?
                        "Press Confirm to withdraw. The review stops and no warrant will come; today's request still counts." :
                        "Press Confirm to withdraw. The review stops and no arrest warrant will come.") :
                        "Press Confirm to drop the application. It hasn't gone to the captain yet, so nothing counts against you.";
                    Show();
                    return;
                }
                _confirmWithdraw = null;
                // The result reports success, or "Nothing to withdraw" when DoWithdraw found
                // nothing.
                _lastResult = DoWithdraw(entry) ? $"Request for {entry.Name} withdrawn." : "Nothing to withdraw.";
                Show();
                return;
            }
            _confirmWithdraw = null;
            // For everything else the result text comes from a chain. A hint gives its first
            // non-empty line. An operation row gives the arrest block or a prompt to name the
            // person again. A suspect no longer on the form gives a prompt. A place gives
            // Warrants.WhyNot for the filer, else ExpectWarrant. A suspect gives the player's or a
            // colleague's WhyNot, else ExpectArrest.
            _lastResult = entry == null ? "Select a place or a person first." :
                entry.Hint != null ? string.Join(" ", HintText(entry.Hint).Where(l => l.Length > 0).Take(1)) :
                entry.Op != null ? Arrests.WhyNot(Arrests.HumanById(entry.Op.TargetId)) ?? $"Name {entry.Op.TargetName} on your Resolution Form to apply for an arrest warrant again." :
                entry.Suspect != null && !entry.FromForm ? $"Your Resolution Form names someone else. Name {entry.Name} there to apply again." :
                entry.Suspect == null ? (Warrants.WhyNot(SessionData.Instance.gameTime, Filer()) ?? Reports.ExpectWarrant(entry.Place!, entry.Grounds.Count, Station(), Filer())) :
                ((Filer() == Warrants.PlayerFiler ? Arrests.WhyNot(entry.Suspect.Human) : ColleagueArrests.WhyNot(Filer())) ?? Reports.ExpectArrest(entry.Suspect, entry.Grounds.Count, Station(), ArmedFor(entry), Filer()));
            Show();
            // The same text is also broadcast as a game notification with the caution icon.
            GameMessage.Broadcast(_lastResult, InterfaceController.GameMessageType.notification, InterfaceControls.Icon.caution);
        }

        /// <summary>
        /// The address of the location this computer sits in. It is null if any link along the way
        /// is missing.
        /// </summary>
        [HideFromIl2Cpp]
        private NewAddress? Station() => controller?.ic?.interactable?.node?.gameLocation?.thisAsAddress;

        /// <summary>Whose account files the request: the player's own, or whoever is logged in here.</summary>
        [HideFromIl2Cpp]
        private int Filer() => CruncherUser.Current(controller) is { isPlayer: false } h ? h.humanID : Warrants.PlayerFiler;

        #region Vanilla layout

        [HideFromIl2Cpp]
        private T? Find<T>(string path) where T : Component
        {
            // Logs a warning for a missing path or component, so a changed layout shows up in the
            // log.
            var t = transform.Find(path);
            var c = t == null ? default(T) : t.GetComponent<T>();
            if (c == null) Plugin.Log.LogWarning($"[cruncher] no {typeof(T).Name} at {path}");
            return c;
        }

        [HideFromIl2Cpp]
        private void SetText(string path, string text)
        {
            var txt = Find<TextMeshProUGUI>(path);
            if (txt != null) txt.text = text;
        }

        /// <summary>
        /// A missing button is logged by Find and skipped. The action is added alongside any
        /// existing listeners.
        /// </summary>
        [HideFromIl2Cpp]
        private void OnClick(string path, Action action)
        {
            var button = Find<Button>(path);
            if (button != null) button.onClick.AddListener((UnityEngine.Events.UnityAction)action);
        }

        #endregion
    }
}
