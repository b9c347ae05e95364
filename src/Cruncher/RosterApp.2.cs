/*
 * A duty-roster app for the in-game computer that lists the player's own shift book and the
 * enforcers of the player's division, and shows details for whichever row is selected. Build runs
 * once, from Setup or OnSetup. With the retro look configured, it takes the fonts and leaves
 * building the RosterRetroView to Update once the window has a height; if that fails, it falls
 * back to the vanilla widgets. On the vanilla path, Fill maps each list option's native pointer to
 * an Entry in _byOption. Update recomputes every subtitle once per unscaled second and redraws the
 * selection through Show. The status helpers are static and read only game state and the Model
 * classes, not this instance's widgets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DetectiveRoutine.Cruncher.Retro;
using Il2CppInterop.Runtime.Attributes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DetectiveRoutine.Cruncher
{
    /// <summary>
    /// Duty Roster. What each enforcer in your division is doing, plus your own shift calendar.
    ///
    /// The force roster itself (name, division, on/off duty) is vanilla data: the mod owns nobody. On top of it the
    /// mod adds what the force book doesn't keep: whether the officer is wanted or in custody, on an arrest team,
    /// guarding a scene, on sick leave and back when, and for your own shifts whether they were worked, reported
    /// and paid.
    ///
    /// Your own division is shown in full. Anyone from another division only shows name, division and whether
    /// they're on duty, behind "Details restricted".
    /// </summary>
    public class RosterApp : CruncherAppContent
    {
        // Child paths inside the app's window, found by transform path.
        private const string ListPath = "VmaiList";
        /// <summary>
        /// These paths are looked up under this component's transform. A miss only logs a warning
        /// through Find, and the feature tied to that path is then skipped.
        /// </summary>
        private const string HeaderPath = "VmailDisplay/ToFromText";
        private const string BodyPath = "VmailDisplay/VmaiDisplay/ElementParent/VmailText";
        private const string BackPath = "VmailDisplay/VmaiDisplay/PageBackButton";
        private const string ForwardPath = "VmailDisplay/VmaiDisplay/PageForwardButton";
        private const string PrintPath = "VmailDisplay/VmaiDisplay/Print";

        /// <summary>
        /// Set by the first Build, so calling both Setup and OnSetup still builds only once.
        /// </summary>
        private bool _built;
        private ComputerOSMultiSelect _list;
        private TextMeshProUGUI _header;
        private TextMeshProUGUI _body;
        /// <summary>
        /// The list element last rendered; Update compares it with the list's current selection to
        /// notice a change.
        /// </summary>
        private ComputerOSMultiSelectElement _shown;
        /// <summary>
        /// Unscaled-time deadline for the next once-a-second refresh. It starts at zero, so the
        /// first Update refreshes at once.
        /// </summary>
        private float _nextRefresh;

        // The retro view is built from Update() once the app's window has a non-zero height; until then it is
        // pending. If building it fails, the vanilla look is used instead.
        private bool _retroPending;
        /// <summary>
        /// Non-null only after a successful retro build. From then on, Update hands every frame to
        /// its Tick, and the vanilla fields stay unused.
        /// </summary>
        private RosterRetroView _retro;

        // How far either side of "now" the calendar shows: three days back, a week ahead.
        private const float CalendarPastDays = 3f;
        /// <summary>
        /// With now at hour 100, the window keeps shifts ending at or after hour 28 and starting no
        /// later than hour 268.
        /// </summary>
        private const float CalendarAheadDays = 7f;

        /// <summary>
        /// Keyed by the native pointer of each OSMultiOption, because the list hands back its own
        /// option objects rather than Entry data. Fill clears and refills it.
        /// </summary>
        private readonly Dictionary<IntPtr, Entry> _byOption = new();

        /// <summary>
        /// One list row: either the player's shift book (MyShifts) or an enforcer. Own marks the
        /// player's division, and Subtitle caches the painted second line.
        /// </summary>
        private sealed class Entry
        {
            public bool MyShifts;
            public Human Human;
            public bool Own;
            public string Subtitle = "";
        }

        /// <summary>
        /// The pointer constructor lets the Il2Cpp runtime wrap the native object behind this
        /// component.
        /// </summary>
        public RosterApp(IntPtr ptr) : base(ptr) { }

        public override void Setup(ComputerController cc)
        {
            // The controller must be stored before Build, which returns early while it is null.
            controller = cc;
            Build();
        }

        /// <summary>
        /// A call before Setup does nothing, and a call after a successful build is a no-op.
        /// </summary>
        public override void OnSetup() => Build();

        /// <summary>
        /// Printing does nothing here; BuildVanilla also hides the print button.
        /// </summary>
        public override void PrintButton() { }

        [HideFromIl2Cpp]
        private void Build()
        {
            // _built is set before any work, so a build that fails part-way is not retried.
            if (_built || controller == null) return;
            _built = true;

            if (Plugin.Cfg.RetroLook.Value)
            {
                try
                {
                    // Fonts now; the retro view itself waits until the window is laid out (see _retroPending).
                    RetroUi.TakeFonts(transform);
                    // Returning here skips BuildVanilla. Only a font failure falls through to the
                    // vanilla look.
                    _retroPending = true;
                    return;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[cruncher] roster retro: fonts failed, using the old look: {e}");
                }
            }
            BuildVanilla();
        }

        [HideFromIl2Cpp]
        private bool TryBuildRetro()
        {
            // Not laid out yet: try again next frame.
            var rect = GetComponent<RectTransform>();
            // A missing RectTransform counts as zero height, so the retro view stays pending until
            // a laid-out rect exists.
            if ((rect != null ? rect.rect.height : 0f) <= 0.0001f)
                return false;

            // Pending is cleared before the attempt, so a failing retro build is tried once rather
            // than every frame.
            _retroPending = false;
            var retro = new RosterRetroView(this);
            try
            {
                retro.Build(rect);
                _retro = retro;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[cruncher] roster retro failed, using the old look: {e}");
                // Undo runs before the vanilla fallback. Its own failure is only logged, so the
                // fallback still happens.
                try { retro.Undo(); } catch (Exception undo) { Plugin.Log.LogError($"[cruncher] roster retro undo: {undo.Message}"); }
                BuildVanilla();
            }
            // True covers both success and fallback; false means only that the window is not laid
            // out yet.
            return true;
        }

        [HideFromIl2Cpp]
        private void BuildVanilla()
        {
            try
            {
                SetText("AppTitleText", "Duty Roster");
                SetText("Exit/Text (TMP)", "Exit");
                OnClick("Exit", () => controller.OnAppExit());

                OnClick(BackPath, () => Turn(-1));
                OnClick(ForwardPath, () => Turn(1));

                var print = transform.Find(PrintPath);
                // The print button is hidden because PrintButton has no behaviour.
                if (print != null) print.gameObject.SetActive(false);

                _header = Find<TextMeshProUGUI>(HeaderPath);
                _body = Find<TextMeshProUGUI>(BodyPath);
                if (_body != null)
                {
                    _body.enableAutoSizing = false;
                    // Page overflow splits a long body into pages that Turn steps through. With
                    // auto sizing off, the font size stays fixed, so the page count follows the
                    // text length.
                    _body.overflowMode = TextOverflowModes.Page;
                    _body.pageToDisplay = 1;
                }

                _list = Find<ComputerOSMultiSelect>(ListPath);
                _list?.Setup(controller);

                // Fill needs _list, _header and _body assigned first, since it ends by writing
                // subtitles and calling Show.
                Fill();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[cruncher] duty roster setup failed: {e}");
            }
        }

        private void Update()
        {
            try
            {
                // While the retro view is pending, no vanilla refresh runs.
                if (_retroPending)
                {
                    TryBuildRetro();
                    return;
                }
                if (_retro != null) { _retro.Tick(); return; }
                // A null list means the vanilla list was never found, or the retro path is in use.
                if (_list == null) return;

                // Live state is sampled at most once per unscaled second, so the Model lookups
                // behind each subtitle do not run every frame.
                bool tick = Time.unscaledTime >= _nextRefresh;
                if (tick)
                {
                    _nextRefresh = Time.unscaledTime + 1f;
                    float now = SessionData.Instance.gameTime;
                    // Subtitles are recomputed from current game time, so activity, leave and
                    // shift status move on without rebuilding the list.
                    foreach (var entry in _byOption.Values) entry.Subtitle = Subtitle(entry, now);
                }
                // Cached subtitles are applied every frame; only rows whose text differs are
                // touched, so between ticks this is one comparison per row.
                Subtitles();

                // A new selection starts at the first page.
                var selected = _list.selected;
                // A change of selection redraws at once and goes back to page 1, so a long body
                // never opens mid-way.
                if (selected != _shown)
                {
                    _shown = selected;
                    if (_body != null) _body.pageToDisplay = 1;
                    Show();
                }
                else if (tick)
                {
                    // The same selection is redrawn on each tick but keeps its current page.
                    Show();
                }
            }
            catch (Exception e)
            {
                // Errors are logged by message only, and the next frame simply tries again.
                Plugin.Log.LogError($"[cruncher] duty roster: {e.Message}");
            }
        }

        // "Your shifts" first, then your own division, the captain ahead of the officers.
        [HideFromIl2Cpp]
        private void Fill()
        {
            if (_list == null) return;

            // Fill is a full rebuild, so stale option pointers from an earlier call are dropped.
            _byOption.Clear();
            var options = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
            float now = SessionData.Instance.gameTime;
            // "Your shifts" is your own book, so it's only here for a citizen under contract.
            if (Model.Employment.Employed) Add("Your shifts", new Entry { MyShifts = true });

            var own = Model.Employment.Employed ? Model.Employment.Division : null;
            // The captain (company owner) sorts first, then officers by name; for example, captain
            // "Zed" comes before officer "Abe".
            foreach (var h in Enforcers().Where(h => IsOwn(h, own))
                                         .OrderByDescending(h => h.job.isOwner).ThenBy(h => h.GetCitizenName()))
                Add(h.GetCitizenName(), new Entry { Human = h, Own = true });

            // The local function captures now and options, so every row's first subtitle uses the
            // same game time.
            void Add(string text, Entry entry)
            {
                var option = new ComputerOSMultiSelect.OSMultiOption { text = text };
                entry.Subtitle = Subtitle(entry, now);
                // The option's native pointer is the key that Subtitles and Selected later use to
                // find this Entry.
                _byOption[option.Pointer] = entry;
                options.Add(option);
            }

            // Elements are created first, so Subtitles has text fields to write into; Show then
            // renders the selection, or the summary when there is none.
            _list.UpdateElements(options);
            Subtitles();
            Show();
        }

        // The whole force, every division, without the player, the dead, the removed and anyone without an
        // employer; each officer once.
        [HideFromIl2Cpp]
        internal static System.Collections.Generic.IEnumerable<Human> Enforcers()
        {
            // With no GameplayController, the sequence is empty and the roster shows only "Your
            // shifts".
            var all = GameplayController.Instance?.enforcers;
            if (all == null) yield break;

            // Officers are matched by humanID, so the first occurrence of each one is kept.
            var seen = new System.Collections.Generic.HashSet<int>();
            foreach (var h in all)
            {
                if (h == null || h.isPlayer || h.isDead || h.removedFromWorld) continue;
                if (h.job?.employer == null) continue;
                if (!seen.Add(h.humanID)) continue;  // duplicate Add for the same officer: show him once
                yield return h;
            }
        }

        [HideFromIl2Cpp]
        internal static bool IsOwn(Human h, Company own) => own != null && h.job.employer.companyID == own.companyID;

        // Subtitles only, selection left alone.
        [HideFromIl2Cpp]
        private void Subtitles()
        {
            var options = _list?.options;
            if (options == null) return;
            foreach (var o in options)
            {
                // Rows without a second text field, or without an option, are skipped rather than
                // failing the whole pass.
                if (o?.elementText2 == null || o.option == null) continue;
                if (!_byOption.TryGetValue(o.option.Pointer, out var entry)) continue;
                // Only rows whose text actually changed are written.
                if (o.elementText2.text != entry.Subtitle) o.elementText2.text = entry.Subtitle;
            }
        }

        internal enum Activity { Wanted, Custody, Arrest, Guard, SickLeave, Patrol, OffDuty }

        // First match wins: a warrant, sick leave, an arrest team, a guarded scene, then plain duty.
        [HideFromIl2Cpp]
        internal static Activity ActivityOf(Human h, float now, out string detail)
        {
            // detail stays empty for wanted, custody, patrol and off-duty results.
            detail = "";
            // A warrant outranks everything else; an officer already arrested reads as custody,
            // and any other warrant state reads as wanted.
            var wanted = Model.Arrests.AgainstNow(h.humanID);
            if (wanted != null)
                return wanted.State == Model.Arrests.OpState.InCustody ? Activity.Custody : Activity.Wanted;

            var leave = Model.SickLeave.Of(h.humanID);
            // For sick leave, detail is the day the leave ends.
            if (leave != null) { detail = Model.Shifts.Day(leave.Until); return Activity.SickLeave; }

            var op = Model.Arrests.TeamOf(h.humanID, now);
            // Item1 is the operation; its target name and state text make up the detail.
            if (op != null) { detail = op.Value.Item1.TargetName + ", " + Model.Arrests.StateText(op.Value.Item1); return Activity.Arrest; }

            Model.CrimeScenes.Scene scene = null;
            // A failing lookup is treated as not guarding, so the officer falls through to plain
            // duty.
            try { scene = Model.CrimeScenes.GuardedBy(h); } catch { }
            if (scene != null) { detail = PlaceName(scene.Location); return Activity.Guard; }

            // With nothing else matching, the game's own on-duty flag decides between patrol and
            // off duty.
            return h.isOnDuty ? Activity.Patrol : Activity.OffDuty;
        }

        // An address by its own name, any other location by its object name.
        [HideFromIl2Cpp]
        internal static string PlaceName(NewGameLocation location) =>
            location.thisAsAddress != null ? Model.MailLinks.AddressName(location.thisAsAddress) : location.name ?? "a crime scene";

        [HideFromIl2Cpp]
        private static string Subtitle(Entry e, float now)
        {
            // The shift-book row has no Human, so it is handled before the null check.
            if (e.MyShifts) return ShiftsSubtitle(now);
            var h = e.Human;
            if (h == null) return "";
            // Other divisions get only duty state and division name, matching the restriction in
            // ShowOther.
            if (!e.Own) return h.isOnDuty ? ReportsApp.Paint("#1C7A35", "On duty", h.job.employer.name)
                                          : ReportsApp.Paint("#5E5E70", "Off duty", h.job.employer.name);
            return OwnSubtitle(h, now);
        }

        [HideFromIl2Cpp]
        internal static string OwnSubtitle(Human h, float now)
        {
            var act = ActivityOf(h, now, out var detail);
            // Patrol and off duty share colours with the foreign-division subtitles; the default
            // arm covers OffDuty.
            return act switch
            {
                Activity.Wanted => ReportsApp.Paint("#B0182A", "Suspended", "wanted"),
                Activity.Custody => ReportsApp.Paint("#B0182A", "In custody"),

                Activity.Arrest => ReportsApp.Paint("#2343A8", "Arrest team", detail),
                Activity.Guard => ReportsApp.Paint("#A85F00", "Guarding scene", detail),

                Activity.SickLeave => ReportsApp.Paint("#B0182A", "Sick leave", "back " + detail),

                Activity.Patrol => ReportsApp.Paint("#1C7A35", "On shift", "on patrol"),
                _ => ReportsApp.Paint("#5E5E70", "Off duty"),
            };
        }

        [HideFromIl2Cpp]
        private Entry Selected()
        {
            // Null when nothing is selected, or when the selected option's pointer is not in
            // _byOption.
            var op = _list?.selected?.option;
            return op != null && _byOption.TryGetValue(op.Pointer, out var entry) ? entry : null;
        }

        [HideFromIl2Cpp]
        private void Show()
        {
            var header = new List<string>();
            var body = new List<string>();
            float now = SessionData.Instance.gameTime;

            var selected = Selected();
            // The shift-book check comes first because that Entry has no Human; a row with neither
            // becomes the summary.
            if (selected != null && selected.MyShifts)
                ShowShifts(header, body, now);
            else if (selected?.Human != null && selected.Own)
                ShowOwn(selected.Human, header, body, now);
            else if (selected?.Human != null)
                ShowOther(selected.Human, header, body);
            else
                ShowSummary(header, body, now);

            // Lines are joined with newlines, and the TextMeshPro rich-text tags in them are kept.
            if (_header != null) _header.text = string.Join("\n", header);
            if (_body != null) _body.text = string.Join("\n", body);
        }

        [HideFromIl2Cpp]
        internal static void ShowSummary(List<string> header, List<string> body, float now)
        {
            var own = Model.Employment.Employed ? Model.Employment.Division : null;
            header.Add(own != null ? "Duty roster: " + own.name : "Duty roster");
            if (own != null)
            {
                var force = Enforcers().Where(h => IsOwn(h, own)).ToList();
                // Counts only the player's division, for example "3 of 5 on shift".
                header.Add($"{force.Count(h => h.isOnDuty)} of {force.Count} on shift");
            }
            // Without employment, the summary offers nothing to pick, since Fill then lists no
            // division rows.
            body.Add(own == null
                ? "You're not on the force. Assignments are restricted."
                : "Pick a name to see what they're on. Other divisions' assignments are restricted.");
            // Arrest operations get one pointer line, not a listing.
            if (Model.Arrests.Active.Any())
            {
                body.Add("");
                body.Add("Arrest operations are listed in Warrant Requests.");
            }
        }

        [HideFromIl2Cpp]
        private static void ShowOwn(Human h, List<string> header, List<string> body, float now)
        {
            header.Add(h.GetCitizenName());
            header.Add(JobText(h));
            header.Add(DutyWord(h, now));
            body.AddRange(OwnDetails(h, now));
            body.Add("");
            // The shift line reads like "9AM-5PM, Mon Tue Wed", or without the days when the job
            // lists none.
            body.Add("Shift: " + ShiftText(h));
        }

        // The company's owner is the captain; everyone else is an officer.
        [HideFromIl2Cpp]
        internal static string JobText(Human h) =>
            (h.job.isOwner ? "Captain" : "Officer") + ", " + h.job.employer.name;

        [HideFromIl2Cpp]
        internal static string DutyWord(Human h, float now)
        {
            // Only a warrant or custody gives "Suspended"; an arrest team, a guard post or sick
            // leave still reads on or off shift from the game's flag.
            var act = ActivityOf(h, now, out var detail);
            if (act != Activity.Wanted && act != Activity.Custody)
                return h.isOnDuty ? "On shift" : "Off duty";
            return "Suspended";
        }

        [HideFromIl2Cpp]
        internal static string ShiftText(Human h)
        {
            // Each end of the shift goes through Hour, so values past 24 or below zero wrap to a
            // clock time.
            return Hour(h.job.startTimeDecimalHour) + "-" + Hour(h.job.endTimeDecialHour) + Days(h.job);
        }

        [HideFromIl2Cpp]
        internal static List<string> OwnDetails(Human h, float now)
        {
            var lines = new List<string>();
            var act = ActivityOf(h, now, out var detail);
            var wanted = Model.Arrests.AgainstNow(h.humanID);
            // An officer with a warrant gets only warrant lines; the early return skips activity,
            // emergency call-in and leave.
            if (wanted != null)
            {
                // Custody shows when the arrest happened, regrouping shows when the retry goes in,
                // and any other state says a team is on its way.
                lines.Add(wanted.State switch
                {
                    Model.Arrests.OpState.InCustody =>
                        $"Suspended: in custody since {Model.Shifts.Day(wanted.ArrestedAt)}, {Model.Shifts.Clock(wanted.ArrestedAt)}.",
                    Model.Arrests.OpState.Regrouping =>
                        $"Suspended, wanted for arrest. The first attempt failed; another team goes in {Model.Shifts.Day(wanted.RetryAt)}, {Model.Shifts.Clock(wanted.RetryAt)}.",
                    _ => "Suspended, wanted for arrest. A team is on its way.",
                });
                lines.Add("Badge and keys are with the captain. The operation is in Warrant Requests.");
                return lines;
            }

            lines.Add(act switch
            {
                Activity.Arrest => "On arrest team: " + detail + ".",
                Activity.Guard => "Guarding scene at " + detail + ".",
                Activity.SickLeave => "On sick leave (injured), back " + detail + ".",
                Activity.Patrol => "On patrol.",
                _ => "Off duty.",
            });
            // TeamOf is asked again because ActivityOf exposes only the detail text, not the
            // emergency flag on Item2.
            var op2 = Model.Arrests.TeamOf(h.humanID, now);
            if (op2 != null && op2.Value.Item2.Emergency) lines.Add("Called in off shift for the arrest.");

            var leave = Model.SickLeave.Of(h.humanID);
            if (leave != null)
            {
                // Every "hurt " is removed from the reason, so "hurt in a fall" reads "Hurt: in a
                // fall."; an empty reason adds no line.
                if (leave.Reason.Length > 0) lines.Add("Hurt: " + leave.Reason.Replace("hurt ", "") + ".");
                lines.Add($"Back {Model.Shifts.Day(leave.Until)}, {Model.Shifts.Clock(leave.Until)}.");
            }
            return lines;
        }

        // Another division's detail is restricted: name, division and duty only.
        [HideFromIl2Cpp]
        private static void ShowOther(Human h, List<string> header, List<string> body)
        {
            // Only name, division and duty flag are shown, with no call into ActivityOf.
            header.Add(h.GetCitizenName());
            header.Add(h.job.employer.name);
            header.Add(h.isOnDuty ? "On duty" : "Off duty");
            body.Add("Details restricted.");
            body.Add("");
            body.Add("You don't have clearance for other divisions' assignments.");
        }

        // The shifts inside the calendar window (CalendarPastDays back, CalendarAheadDays ahead), in order.
        [HideFromIl2Cpp]
        internal static IEnumerable<Model.Shifts.Shift> CalendarShifts(float now) =>
            Model.Shifts.All.Where(s => s.End >= now - CalendarPastDays * 24f &&
                                        s.Start <= now + CalendarAheadDays * 24f).OrderBy(s => s.Start);

        [HideFromIl2Cpp]
        internal static string ShiftsSubtitle(float now)
        {
            // The current shift is the first non-cancelled shift containing now. While it is still
            // Scheduled, the player has not signed in, so the row reads red "Sign in"; any later
            // state reads "On shift".
            var current = Model.Shifts.All.FirstOrDefault(s => now >= s.Start && now < s.End &&
                                                               s.State != Model.Shifts.State.Cancelled);
            if (current != null)
                return current.State != Model.Shifts.State.Scheduled
                    ? ReportsApp.Paint("#1C7A35", "On shift", "until " + Model.Shifts.Clock(current.End))
                    : ReportsApp.Paint("#B0182A", "Sign in", "shift until " + Model.Shifts.Clock(current.End));

            // Only shifts that are still Scheduled and start strictly after now count as next.
            var next = Model.Shifts.All.Where(s => s.Start > now && s.State == Model.Shifts.State.Scheduled)
                                       .OrderBy(s => s.Start).FirstOrDefault();
            if (next == null) return ReportsApp.Paint("#5E5E70", "No shifts", "planned");
            // For example, a shift tomorrow at 9 gives "Next" with "Tomorrow 9AM".
            return ReportsApp.Paint("#2343A8", "Next", ShortDay(next.Start, now) + " " + Model.Shifts.Clock(next.Start));
        }

        // Every shift in the calendar window, grouped by day.
        [HideFromIl2Cpp]
        private static void ShowShifts(List<string> header, List<string> body, float now)
        {
            // Header and body share the same now, so the day labels agree.
            header.AddRange(ShiftsHeader(now));
            ShowShiftsBody(body, CalendarShifts(now).ToList(), now);
        }

        [HideFromIl2Cpp]
        internal static List<string> ShiftsHeader(float now)
        {
            var header = new List<string> { "Your shifts" };
            var next = Model.Shifts.All.Where(s => s.Start > now && s.State == Model.Shifts.State.Scheduled)
                                       .OrderBy(s => s.Start).FirstOrDefault();
            header.Add(next != null ? "Next: " + ShortDay(next.Start, now) + ", " + Model.Shifts.Clock(next.Start)
                                    : "Next: none planned");

            // Shifts that started within the last 168 game hours, up to now. OnTime and Late both
            // count as worked; cancelled and scheduled shifts count as neither.
            var reported = Model.Shifts.All.Where(s => s.Start <= now && s.Start >= now - 7 * 24f).ToList();
            int onTime = reported.Count(s => s.State == Model.Shifts.State.OnTime ||
                                             s.State == Model.Shifts.State.Late);
            int missed = reported.Count(s => s.State == Model.Shifts.State.Missed);
            header.Add($"Last 7 days: {onTime} worked, {missed} missed");
            return header;
        }

        [HideFromIl2Cpp]
        private static void ShowShiftsBody(List<string> body, List<Model.Shifts.Shift> list, float now)
        {
            // An empty window gives one line and no day headings.
            if (list.Count == 0)
            {
                body.Add("No shifts on the roster.");
                return;
            }

            // The list is sorted by start, so shifts with the same day label sit next to each
            // other. A bold heading opens each day, with a blank line between days.
            string day = null;
            foreach (var s in list)
            {
                string d = ShortDay(s.Start, now);
                if (d != day)
                {
                    if (day != null) body.Add("");
                    body.Add("<b>" + d + "</b>");
                    day = d;
                }
                // A "+" marks an extra shift, and the hours are left-aligned in ten characters so
                // the statuses line up.
                var hours = ShiftHour(s.Start) + "-" + ShiftHour(s.End) + (s.Extra ? "+" : "");
                body.Add($"  {hours,-10} {ShiftStatusPainted(s, now)}");
            }

            // The legend for "+" is added only when at least one extra shift is listed.
            if (list.Any(s => s.Extra)) { body.Add(""); body.Add("+ extra shift"); }
        }

        // A game-time instant shown as the clock hour of its own day.
        [HideFromIl2Cpp]
        internal static string ShiftHour(float t) =>
            Hour(t - (SessionData.Instance.gameTime - SessionData.Instance.decimalClock));

        [HideFromIl2Cpp]
        private static string ShiftStatusPainted(Model.Shifts.Shift s, float now)
        {
            // The colour wraps only the label, as TextMeshPro rich text.
            var (colour, label) = ShiftState(s, now);
            return $"<color={colour}>{label}</color>";
        }

        // The calendar view and the plain list above both paint from the same word, so a missed shift can't read
        // green in one of them only.
        [HideFromIl2Cpp]
        internal static (string colour, string label) ShiftState(Model.Shifts.Shift s, float now)
        {
            // Scheduled reads red once its start has passed without a sign-in, and grey before
            // that.
            switch (s.State)
            {
                case Model.Shifts.State.Scheduled:
                    return now >= s.Start ? ("#B0182A", "not signed in") : ("#5E5E70", "planned");

                case Model.Shifts.State.Missed:
                    return ("#B0182A", "missed");
                case Model.Shifts.State.Cancelled:
                    // A hospital cancellation reads "sick", and any other cancellation reads
                    // "cancelled".
                    return ("#5E5E70", s.CancelReason == "hospital" ? "sick" : "cancelled");
                case Model.Shifts.State.OnTime:
                case Model.Shifts.State.Late:
                    // OnTime and Late fall through to the payment checks below; any other state
                    // shows its enum name in lower case.
                    break;
                default:
                    return ("#5E5E70", s.State.ToString().ToLowerInvariant());
            }

            bool late = s.State == Model.Shifts.State.Late;
            if (s.Paid) return ("#1C7A35", late ? "late, paid" : "paid");   // reporting made it official
            if (s.Reported) return ("#2343A8", late ? "late, reported" : "reported"); // docs in, still unpaid
            // A worked shift without papers is "report due" from one game hour before its end; a
            // shift ending at 17 is due from 16.
            if (now >= s.End - 1f) return ("#A85F00", "report due");
            return late ? ("#A85F00", "late") : ("#1C7A35", "on time");    // worked, paper not in yet
        }

        [HideFromIl2Cpp]
        internal static string ShiftStatus(Model.Shifts.Shift s, float now)
        {
            // This plain-text version uses the same precedence without colours: paid, then
            // reported, then report due, and only for OnTime or Late.
            string status = s.State switch
            {
                Model.Shifts.State.Scheduled => now >= s.Start ? "not signed in" : "scheduled",
                Model.Shifts.State.OnTime => "on time",
                Model.Shifts.State.Late => "late",
                Model.Shifts.State.Missed => "missed",
                Model.Shifts.State.Cancelled => s.CancelReason == "hospital" ? "cancelled (hospital)" : "cancelled",
                _ => s.State.ToString().ToLowerInvariant(),
            };
            if (s.State == Model.Shifts.State.OnTime || s.State == Model.Shifts.State.Late)
            {
                if (s.Paid) status += ", paid";
                else if (s.Reported) status += ", reported";
                else if (now >= s.End - 1f) status += ", report due";
            }
            return status;
        }

        // Days are counted from the start of today on the game clock; further away than a day, the weekday.
        [HideFromIl2Cpp]
        internal static string ShortDay(float t, float now)
        {
            // offset is the game time at the start of today. With now=250 and decimalClock=10,
            // offset is 240; t=265 gives floor(25/24)=1, "Tomorrow", and t=230 gives
            // floor(-10/24)=-1, "Yesterday".
            float offset = now - SessionData.Instance.decimalClock;
            int days = Mathf.FloorToInt((t - offset) / 24f);
            if (days == 0)  return "Today";
            if (days == 1)  return "Tomorrow";
            if (days == -1) return "Yesterday";
            var full = Model.Shifts.Day(t);
            // Further days keep the first three letters of Model.Shifts.Day.
            return full.Length > 3 ? full[..3] : full;
        }

        // 12-hour clock, minutes only when there are any: "9AM", "5:30PM".
        [HideFromIl2Cpp]
        internal static string Hour(float decimalHour)
        {
            // The double modulo maps negatives into 0–24, so -1 becomes 23, which is 11PM.
            float h = (decimalHour % 24f + 24f) % 24f;
            int hours = Mathf.FloorToInt(h);
            int minutes = Mathf.RoundToInt((h - hours) * 60f);
            // Rounding can reach 60 minutes, so 9.999 carries over to 10AM rather than 9:60.
            if (minutes == 60) { hours = (hours + 1) % 24; minutes = 0; }
            // Hour 0 shows as 12AM and hour 12 as 12PM; 13.5 gives "1:30PM".
            int shown = hours % 12 == 0 ? 12 : hours % 12;
            return $"{shown}{(minutes > 0 ? $":{minutes:00}" : "")}{(hours < 12 ? "AM" : "PM")}";
        }

        [HideFromIl2Cpp]
        private static string Days(Occupation job)
        {
            var days = DayNames(job);
            return days.Length > 0 ? ", " + days : "";
        }

        [HideFromIl2Cpp]
        internal static string DayNames(Occupation job)
        {
            var days = job.workDaysList;
            // No work days gives an empty string, so Days adds no comma.
            if (days == null || days.Count == 0) return "";

            // WeekDay spells out to nine letters; the listing isn't the place for that.
            var names = new List<string>();
            foreach (var d in days)
            {
                var s = d.ToString();
                // "Monday" becomes "Mon"; names shorter than three characters are kept as they
                // are.
                names.Add(s.Length < 3 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1, 2));
            }
            return string.Join(" ", names);
        }

        [HideFromIl2Cpp]
        private void Turn(int delta)
        {
            if (_body == null) return;
            // The mesh is refreshed first, so pageCount reflects the current text before clamping.
            _body.ForceMeshUpdate();
            int pages = Math.Max(1, _body.textInfo.pageCount);
            // Paging is clamped: on page 3 of 3, forward stays on 3, and with no text, one page is
            // assumed.
            _body.pageToDisplay = Math.Clamp(_body.pageToDisplay + delta, 1, pages);
        }

        // ---- lookups that log when they miss -----------------------------------------------------------------

        [HideFromIl2Cpp]
        private T Find<T>(string path) where T : Component
        {
            var t = transform.Find(path);
            var c = t != null ? t.GetComponent<T>() : default;
            // A missing object or component is logged with its type and path, and null is
            // returned, so callers must check.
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
            // Listeners are added, not replaced; BuildVanilla runs only once because of _built, so
            // each button gets one listener.
            if (b != null) b.onClick.AddListener(action);
        }
    }
}
