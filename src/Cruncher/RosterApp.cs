/*
 * Runs a duty-roster app on the in-game computer by reusing a mail layout: a list of rows (the
 * player's own shifts, then the officers of the player's division) beside a header and body pane
 * that show the picked row or a summary page. Setup or OnSetup calls Build once, which either
 * takes fonts and hands the layout to a retro view once the pane has a size, or wires the stock
 * layout and fills the list. Update then refreshes every row's subtitle once a second and redraws
 * the pane, going back to page one when the selection changes. The internal static helpers turn
 * arrests, sick leave, cases and shifts into the coloured words both views show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using TMPro;
using DetectiveRoutine.Cruncher.Retro;
using DetectiveRoutine.Model;
using Arrests = DetectiveRoutine.Model.Arrests;
using Shifts = DetectiveRoutine.Model.Shifts;
using SickLeave = DetectiveRoutine.Model.SickLeave;
using Tasks = DetectiveRoutine.Model.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace DetectiveRoutine.Cruncher
{
    /// <summary>
    /// Duty roster. The officers of the player's division and what each
    /// of them is on, and the player's own shifts.
    /// </summary>
    public class RosterApp : CruncherAppContent
    {
        /// <summary>
        /// Constructor taking the native object pointer, the form Il2CppInterop needs for a type it
        /// registers.
        /// </summary>
        public RosterApp(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// The controller is stored before Build because Build returns at once while the controller
        /// is null.
        /// </summary>
        public override void Setup(ComputerController cc)
        {
            base.controller = cc;
            Build();
        }

        /// <summary>
        /// Calls Build again; the _built flag makes this a no-op when Setup has already built.
        /// </summary>
        public override void OnSetup()
        {
            Build();
        }

        /// <summary>
        /// Does nothing when print is pressed; BuildVanilla also hides the print button.
        /// </summary>
        public override void PrintButton()
        {
        }

        // Paths into the V-Mail layout this app reuses.
        const string ListPath = "VmaiList";
        /// <summary>
        /// All paths are relative to this component's transform and looked up through Find, which
        /// logs and returns null when a path is missing.
        /// </summary>
        const string HeaderPath = "VmailDisplay/ToFromText";
        const string BodyPath = "VmailDisplay/VmaiDisplay/ElementParent/VmailText";
        const string BackPath = "VmailDisplay/VmaiDisplay/PageBackButton";
        const string ForwardPath = "VmailDisplay/VmaiDisplay/PageForwardButton";
        const string PrintPath = "VmailDisplay/VmaiDisplay/Print";

        /// <summary>
        /// Set before any building is tried, so a failed build is never retried.
        /// </summary>
        bool _built;
        ComputerOSMultiSelect _list;
        TextMeshProUGUI _header;
        TextMeshProUGUI _body;
        /// <summary>Who'd been picked when the body was last drawn, so the periodic refresh doesn't throw the reader back to page one.</summary>
        ComputerOSMultiSelectElement _shown;
        /// <summary>
        /// Unscaled time of the next subtitle refresh; it starts at zero, so the first Update
        /// refreshes at once.
        /// </summary>
        float _nextRefresh;
        /// <summary>Build the retro look once the pane has a size.</summary>
        bool _retroPending;
        /// <summary>
        /// Non-null only after a successful retro build; from then on Update hands every frame to
        /// it and skips the stock refresh.
        /// </summary>
        RosterRetroView _retro;

        /// <summary>
        /// Window for CalendarShifts in days; it is multiplied by 24 because game time is counted
        /// in hours.
        /// </summary>
        const float CalendarPastDays = 3f;
        const float CalendarAheadDays = 7f;

        /// <summary>One row in the list, and what it shows.</summary>
        sealed class Entry
        {
            /// <summary>The row for the player's own shifts.</summary>
            public bool MyShifts;
            /// <summary>Null for the own shifts row.</summary>
            public Human Human;
            /// <summary>True when this officer works for the player's division.</summary>
            public bool Own;
            /// <summary>The line painted under the name; refreshed with the page.</summary>
            public string Subtitle = "";
        }

        /// <summary>
        /// ActivityOf picks one of these; its checks do not run in this order, so arrest outranks
        /// sick leave only by enum position, not by priority.
        /// </summary>
        internal enum Activity
        {
            Wanted,
            Custody,
            Arrest,
            Guard,
            SickLeave,
            Patrol,
            OffDuty,
        }

        /// <summary>
        /// Maps each list option, by its native pointer, to the row it stands for; Fill rebuilds
        /// it, and Subtitles and Selected look rows up through it.
        /// </summary>
        readonly Dictionary<IntPtr, Entry> _byOption = new Dictionary<IntPtr, Entry>();

        [HideFromIl2Cpp]
        void Build()
        {
            // Without a controller nothing is built and _built stays false, so a later call can
            // still build.
            if (_built || controller == null) return;
            _built = true;

            // In the retro path the fonts are taken now, but the layout waits for Update; if
            // taking fonts throws, the stock layout is built instead.
            if (Plugin.Cfg.RetroLook.Value)
                // The pane has no size yet, so the look goes on when it gets one.
                try { RetroUi.TakeFonts(transform); _retroPending = true; return; }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[cruncher] roster retro: fonts failed, using the old look: {ex}");
                }

            BuildVanilla();
        }

        /// <summary>True once it's tried; false while the pane has no size yet.</summary>
        [HideFromIl2Cpp]
        bool TryBuildRetro()
        {
            // A pane that has not been laid out yet reports zero height; returning false leaves
            // _retroPending set, so Update tries again next frame.
            var pane = GetComponent<RectTransform>();
            if ((pane != null ? pane.rect.height : 0f) <= 0.0001f) return false;
            // Cleared before building, so a build that throws is not retried every frame.
            _retroPending = false;

            // _retro is assigned only after Build succeeds; on failure it stays null and Update
            // runs the stock refresh instead.
            var retro = new RosterRetroView(this);
            try
            {
                retro.Build(pane);
                _retro = retro;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[cruncher] roster retro failed, using the old look: {ex}");
                // Undo is asked to remove what the failed build left behind; if it also throws,
                // that is only logged so the stock layout is still built.
                try { retro.Undo(); }
                catch (Exception ex2) { Plugin.Log.LogError($"[cruncher] roster retro undo: {ex2.Message}"); }
                BuildVanilla();
            }
            // Returns true on the fallback too, since an attempt was made.
            return true;
        }

        [HideFromIl2Cpp]
        void BuildVanilla()
        {
            try
            {
                // Each SetText and OnClick skips a missing path after a warning, so a changed
                // layout loses that control rather than stopping setup.
                SetText("AppTitleText", "Duty Roster");
                SetText("Exit/Text (TMP)", "Exit");
                OnClick("Exit", () => controller.OnAppExit());
                OnClick(BackPath, () => Turn(-1));
                OnClick(ForwardPath, () => Turn(1));
                // A duty roster has nothing to print.
                var print = transform.Find(PrintPath);
                if (print != null) print.gameObject.SetActive(false);

                _header = Find<TextMeshProUGUI>(HeaderPath);
                _body = Find<TextMeshProUGUI>(BodyPath);
                if (_body != null)
                {
                    // Fixed size, paged with the back and forward buttons.
                    _body.enableAutoSizing = false;
                    // Page overflow splits long text into pages; pageToDisplay is 1-based and Turn
                    // moves through it.
                    _body.overflowMode = TextOverflowModes.Page;
                    _body.pageToDisplay = 1;
                }

                _list = Find<ComputerOSMultiSelect>(ListPath);
                // The list may be missing; Fill then returns at once and Update does nothing
                // further.
                _list?.Setup(controller);
                Fill();
            }
            catch (Exception ex) { Plugin.Log.LogError($"[cruncher] duty roster setup failed: {ex}"); }
        }

        void Update()
        {
            try
            {
                // While the retro view waits for a size, each frame only retries it and does
                // nothing else.
                if (_retroPending) { TryBuildRetro(); return; }
                if (_retro != null) { _retro.Tick(); return; }
                if (_list == null) return;
                // Shift states change without anyone pressing anything, so
                // the subtitles and the open page are refreshed once a second.
                bool due;
                // due is true when a second has passed; e.g. with _nextRefresh at 10.0 and
                // unscaledTime 10.2, subtitles are recomputed and the next refresh is set to 11.2.
                if (due = Time.unscaledTime >= _nextRefresh)
                {
                    _nextRefresh = Time.unscaledTime + 1f;
                    float now = SessionData.Instance.gameTime;
                    foreach (var e in _byOption.Values) e.Subtitle = Subtitle(e, now);
                }
                // Runs every frame, not only when due; it writes only text that differs, so most
                // frames cost one comparison per row.
                Subtitles();
                var selected = _list.selected;
                // A new selection resets to page one and redraws at once; the same selection is
                // redrawn only when due, keeping the reader's page.
                if (selected != _shown) { _shown = selected; if (_body != null) _body.pageToDisplay = 1; Show(); }
                else if (due) Show();
            }
            catch (Exception ex) { Plugin.Log.LogError($"[cruncher] duty roster: {ex.Message}"); }
        }

        [HideFromIl2Cpp]
        void Fill()
        {
            if (_list == null) return;
            // Cleared first so pointers from an earlier fill never map to stale rows.
            _byOption.Clear();
            var options = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
            float now = SessionData.Instance.gameTime;

            // Each row gets its subtitle when added, so the first paint already shows it.
            void Add(string text, Entry entry)
            {
                var option = new ComputerOSMultiSelect.OSMultiOption { text = text };
                entry.Subtitle = Subtitle(entry, now);
                _byOption[option.Pointer] = entry;
                options.Add(option);
            }

            // Your own shifts at the top.
            if (Employment.Employed && CruncherUser.IsPlayer(controller))
                Add("Your shifts", new Entry { MyShifts = true });

            // Unemployed gives a null division, and IsOwn is false for everyone, so only the
            // own-shifts row can appear.
            var own = Employment.Employed ? Employment.Division : null;
            // OrderByDescending on a bool puts true first, so captains come before officers, each
            // group sorted by name.
            foreach (var h in Enforcers().Where(h => IsOwn(h, own)).OrderByDescending(h => h.job.isOwner).ThenBy(h => h.GetCitizenName()))
                Add(h.GetCitizenName(), new Entry { Human = h, Own = true });

            // UpdateElements replaces the rows; Subtitles then paints the subtitles onto the new
            // elements and Show draws the pane.
            _list.UpdateElements(options);
            Subtitles();
            Show();
        }

        /// <summary>Every living enforcer other than the player who has an employer, once each.</summary>
        [HideFromIl2Cpp]
        internal static IEnumerable<Human> Enforcers()
        {
            // With no gameplay controller or enforcer list the sequence is empty.
            var all = GameplayController.Instance?.enforcers;
            if (all == null) yield break;
            // Keyed by humanID so someone listed twice is yielded once; the first entry wins.
            var seen = new HashSet<int>();
            foreach (var h in all)
                if (h != null && !h.isPlayer && !h.isDead && !h.removedFromWorld)
                    if (h.job?.employer != null && seen.Add(h.humanID))
                        yield return h;
        }

        /// <summary>
        /// Compares company ids; relies on the employer being set, which Enforcers checks. A null
        /// division matches no one.
        /// </summary>
        [HideFromIl2Cpp]
        internal static bool IsOwn(Human h, Company own) => own != null && h.job.employer.companyID == own.companyID;

        /// <summary>Writes Entry.Subtitle onto the rows already shown.</summary>
        [HideFromIl2Cpp]
        void Subtitles()
        {
            var options = _list?.options;
            if (options == null) return;
            foreach (var element in options)
            {
                // Rows with no second text line or no option are skipped, as are options not
                // created by Fill.
                if (element?.elementText2 == null || element.option == null) continue;
                if (!_byOption.TryGetValue(element.option.Pointer, out var e)) continue;
                // Writes only what changed.
                if (element.elementText2.text != e.Subtitle) element.elementText2.text = e.Subtitle;
            }
        }

        /// <summary>What an officer is on right now, with a detail for the words that need one.</summary>
        [HideFromIl2Cpp]
        internal static Activity ActivityOf(Human h, float now, out string detail)
        {
            // Stays empty for Wanted, Custody, Patrol and OffDuty.
            detail = "";
            // Checked in priority order: an arrest operation against the officer, then sick leave,
            // then an arrest team, then guarding a scene, then the duty flag.
            var op = Arrests.AgainstNow(h.humanID);
            if (op != null)
                return op.State == Arrests.OpState.InCustody ? Activity.Custody : Activity.Wanted;
            var leave = SickLeave.Of(h.humanID);
            if (leave != null)
            {
                // Detail is the day name of the end of the leave.
                detail = Shifts.Day(leave.Until);
                return Activity.SickLeave;
            }
            var team = Arrests.TeamOf(h.humanID, now);
            if (team.HasValue)
            {
                detail = team.Value.Item1.TargetName + ", " + Arrests.StateText(team.Value.Item1);
                return Activity.Arrest;
            }
            CrimeScenes.Scene guarded = null;
            // An exception from GuardedBy is swallowed and treated as not guarding, so one bad
            // scene cannot break the roster.
            try { guarded = CrimeScenes.GuardedBy(h); } catch { }
            if (guarded != null)
            {
                detail = PlaceName(guarded.Location);
                return Activity.Guard;
            }
            return h.isOnDuty ? Activity.Patrol : Activity.OffDuty;
        }

        [HideFromIl2Cpp]
        internal static string PlaceName(NewGameLocation location)
        {
            // An address gets its address name; otherwise the location's own name, or a fixed
            // phrase when that is null.
            if (location.thisAsAddress != null)
                return MailLinks.AddressName(location.thisAsAddress);
            return location.name ?? "a crime scene";
        }

        /// <summary>The row you see while scanning; the detail page already has the words.</summary>
        [HideFromIl2Cpp]
        static string Subtitle(Entry e, float now)
        {
            if (e.MyShifts) return ShiftsSubtitle(now);
            var h = e.Human;
            if (h == null) return "";
            // Officers of other divisions show only the duty flag and employer name, never their
            // activity.
            if (!e.Own)
                return h.isOnDuty
                    ? ReportsApp.Paint(ReportsApp.Green, "On duty", h.job.employer.name)
                    : ReportsApp.Paint(ReportsApp.Gray, "Off duty", h.job.employer.name);
            return OwnSubtitle(h, now);
        }

        /// <summary>The coloured line under the name of an officer of the player's division.</summary>
        [HideFromIl2Cpp]
        internal static string OwnSubtitle(Human h, float now)
        {
            string detail;
            // Wanted shows as Suspended with the word wanted; sick leave gets "back" plus the
            // return day.
            switch (ActivityOf(h, now, out detail))
            {
                case Activity.Wanted: return ReportsApp.Paint(ReportsApp.Red, "Suspended", "wanted");
                case Activity.Custody: return ReportsApp.Paint(ReportsApp.Red, "In custody", null);
                case Activity.Arrest: return ReportsApp.Paint(ReportsApp.Blue, "Arrest team", detail);
                case Activity.Guard: return ReportsApp.Paint(ReportsApp.Amber, "Guarding scene", detail);
                case Activity.SickLeave: return ReportsApp.Paint(ReportsApp.Red, "Sick leave", "back " + detail);
                case Activity.Patrol: return ReportsApp.Paint(ReportsApp.Green, "On shift", "on patrol");
                default: return ReportsApp.Paint(ReportsApp.Gray, "Off duty", null);
            }
        }

        /// <summary>What the pane is showing, or null on the summary page.</summary>
        [HideFromIl2Cpp]
        Entry Selected()
        {
            // Null when nothing is selected or the option is not in the map, which sends Show to
            // the summary page.
            var option = _list?.selected?.option;
            return option != null && _byOption.TryGetValue(option.Pointer, out var e) ? e : null;
        }

        [HideFromIl2Cpp]
        void Show()
        {
            var header = new List<string>();
            var body = new List<string>();
            float now = SessionData.Instance.gameTime;

            var selected = Selected();
            // The own-shifts row is tested first because it has no Human; a Human row then splits
            // on whether it belongs to the player's division.
            if (selected != null && selected.MyShifts)
                ShowShifts(header, body, now);
            else if (selected?.Human != null && selected.Own)
                ShowOwn(selected.Human, header, body, now);
            else if (selected?.Human != null)
                ShowOther(selected.Human, header, body);
            else
                ShowSummary(header, body, now);

            // Each list becomes one text with a line per entry.
            if (_header != null) _header.text = string.Join("\n", header);
            if (_body != null) _body.text = string.Join("\n", body);
        }

        [HideFromIl2Cpp]
        internal static void ShowSummary(List<string> header, List<string> body, float now)
        {
            var own = Employment.Employed ? Employment.Division : null;
            header.Add(own != null ? "Duty roster: " + own.name : "Duty roster");
            if (own != null)
            {
                var officers = Enforcers().Where(h => IsOwn(h, own)).ToList();
                // Counts only the player's division; e.g. five officers with three on duty gives
                // "3 of 5 on shift".
                header.Add($"{officers.Count(h => h.isOnDuty)} of {officers.Count} on shift");
            }
            body.Add(own == null
                ? "You're not on the force. Assignments are restricted."
                : "Pick a name to see what they're on. Other divisions' assignments are restricted.");
            // The pointer to Warrant Requests is added only while any arrest operation is active.
            if (Arrests.Active.Any())
            {
                body.Add("");
                body.Add("Arrest operations are listed in Warrant Requests.");
            }
        }

        [HideFromIl2Cpp]
        static void ShowOwn(Human h, List<string> header, List<string> body, float now)
        {
            header.Add(h.GetCitizenName());
            header.Add(JobText(h));
            header.Add(DutyWord(h, now));
            body.AddRange(OwnDetails(h, now));
            // The case block and its blank separator are added only when CaseText returns lines;
            // it returns none when cases are turned off.
            var cases = CaseText(h, now);
            if (cases.Count > 0)
            {
                body.Add("");
                body.AddRange(cases);
            }
            body.Add("");
            body.Add("Shift: " + ShiftText(h));
        }

        /// <summary>A captain sees the division's open and recently closed cases; an officer sees their own.</summary>
        [HideFromIl2Cpp]
        internal static List<string> CaseText(Human h, float now)
        {
            var lines = new List<string>();
            if (!Plugin.Cfg.CasesEnabled.Value) return lines;

            // A captain gets the whole division: open cases ordered by id, then closed ones newest
            // first.
            if (h.job.isOwner)
            {
                var open = DivisionCases.Open(h.job.employer.companyID).OrderBy(c => c.Id).ToList();
                lines.Add($"Division cases: {open.Count} open");
                foreach (var c in open)
                    lines.Add($"  {DivisionCases.ShortOf(c)}: {DivisionCases.NameOf(c.OwnerId)}, {CaseState(c)}");
                // RecentClosed returns every closed case of the division, newest first, with no
                // cut-off.
                foreach (var c in RecentClosed(h.job.employer.companyID, now))
                    lines.Add("  " + DivisionCases.ShortOf(c) + ": " + ReportsApp.Paint(ReportsApp.Green, "closed", ShortDay(c.ClosedAt, now) + ", by " + DivisionCases.NameOf(c.ClosedBy)));
                return lines;
            }

            // Anyone else sees only cases they own and cases they closed.
            var current = DivisionCases.CurrentOf(h.humanID);
            lines.Add(current == null ? "Case: none assigned." : "Case: " + DivisionCases.TitleOf(current));
            if (current != null)
                lines.Add($"  {CaseState(current)}, setbacks {current.Setbacks}/4"
                    + (current.Claimed && Tasks.ForCase(current.Id) != null ? ", " + HelpingWho() + " is helping" : ""));
            // Owned cases other than the current one are listed as Next.
            foreach (var next in DivisionCases.OwnedBy(h.humanID).Where(c => current == null || c.Id != current.Id))
                lines.Add("  Next: " + DivisionCases.ShortOf(next));
            foreach (var closed in DivisionCases.ClosedBy(h.humanID))
                lines.Add("  " + DivisionCases.ShortOf(closed) + ": " + ReportsApp.Paint(ReportsApp.Green, "closed", ShortDay(closed.ClosedAt, now)));
            return lines;
        }

        [HideFromIl2Cpp]
        internal static string HelpingWho()
        {
            var surname = CaseMail.PlayerSurname();
            // An empty surname falls back to "a detective".
            return surname.Length > 0 ? "Detective " + surname : "a detective";
        }

        [HideFromIl2Cpp]
        internal static string CaseState(DivisionCases.Case c)
        {
            // The progress fraction is rounded to a whole percent, e.g. 0.456 gives 46%; a stalled
            // case shows "stuck" with the percent as detail.
            int percent = Mathf.RoundToInt(DivisionCases.Fraction(c) * 100f);
            return c.IsStalled
                ? ReportsApp.Paint(ReportsApp.Amber, "stuck", $"{percent}%")
                : ReportsApp.Paint(ReportsApp.Blue, $"{percent}%", null);
        }

        [HideFromIl2Cpp]
        internal static IEnumerable<DivisionCases.Case> RecentClosed(int divisionId, float now)
        {
            return DivisionCases.All
                .Where(c => c.Closed && c.DivisionId == divisionId)
                .OrderByDescending(c => c.ClosedAt);
        }

        [HideFromIl2Cpp]
        internal static string JobText(Human h) => (h.job.isOwner ? "Captain" : "Officer") + ", " + h.job.employer.name;

        [HideFromIl2Cpp]
        internal static string DutyWord(Human h, float now)
        {
            // Only Wanted and Custody override the duty flag; every other activity reads as on
            // shift or off duty from isOnDuty alone.
            var activity = ActivityOf(h, now, out _);
            if (activity == Activity.Wanted || activity == Activity.Custody) return "Suspended";
            return h.isOnDuty ? "On shift" : "Off duty";
        }

        [HideFromIl2Cpp]
        internal static string ShiftText(Human h) =>
            Hour(h.job.startTimeDecimalHour) + "-" + Hour(h.job.endTimeDecialHour) + Days(h.job);

        [HideFromIl2Cpp]
        internal static List<string> OwnDetails(Human h, float now)
        {
            var lines = new List<string>();
            var activity = ActivityOf(h, now, out var detail);
            // Any operation against the officer returns early with its own lines, so the activity,
            // emergency and leave lines are skipped.
            var op = Arrests.AgainstNow(h.humanID);
            if (op != null)
            {
                switch (op.State)
                {
                    case Arrests.OpState.InCustody:
                        lines.Add($"Suspended: in custody since {Shifts.Day(op.ArrestedAt)}, {Shifts.Clock(op.ArrestedAt)}.");
                        break;
                    case Arrests.OpState.Regrouping:
                        // Only the regrouping state names when the next team goes in.
                        lines.Add($"Suspended, wanted for arrest. The first attempt failed; another team goes in {Shifts.Day(op.RetryAt)}, {Shifts.Clock(op.RetryAt)}.");
                        break;
                    default:
                        lines.Add("Suspended, wanted for arrest. A team is on its way.");
                        break;
                }
                lines.Add("Badge and keys are with the captain. The operation is in Warrant Requests.");
                return lines;
            }

            // Wanted and Custody cannot reach here, since an operation would have returned above.
            switch (activity)
            {
                case Activity.Arrest: lines.Add("On arrest team: " + detail + "."); break;
                case Activity.Guard: lines.Add("Guarding scene at " + detail + "."); break;
                case Activity.SickLeave: lines.Add("On sick leave (injured), back " + detail + "."); break;
                case Activity.Patrol: lines.Add("On patrol."); break;
                default: lines.Add("Off duty."); break;
            }

            // An arrest team flagged as emergency means the officer was called in off shift.
            var team = Arrests.TeamOf(h.humanID, now);
            if (team.HasValue && team.Value.Item2.Emergency)
                lines.Add("Called in off shift for the arrest.");

            var leave = SickLeave.Of(h.humanID);
            if (leave != null)
            {
                // The leave reason has "hurt " removed wherever it appears before being shown.
                if (leave.Reason.Length > 0) lines.Add("Hurt: " + leave.Reason.Replace("hurt ", "") + ".");
                lines.Add($"Back {Shifts.Day(leave.Until)}, {Shifts.Clock(leave.Until)}.");
            }
            return lines;
        }

        [HideFromIl2Cpp]
        static void ShowOther(Human h, List<string> header, List<string> body)
        {
            header.Add(h.GetCitizenName());
            header.Add(h.job.employer.name);
            header.Add(h.isOnDuty ? "On duty" : "Off duty");
            body.Add("Details restricted.");
            body.Add("");
            body.Add("You don't have clearance for other divisions' assignments.");
        }

        /// <summary>The player's shifts from a few days back to a week ahead, in order.</summary>
        [HideFromIl2Cpp]
        internal static IEnumerable<Shifts.Shift> CalendarShifts(float now)
        {
            // Keeps shifts that overlap the window; e.g. at now 100 a shift counts if it ends at
            // or after hour 28 and starts at or before hour 268.
            return Shifts.All
                .Where(s => s.End >= now - CalendarPastDays * 24f && s.Start <= now + CalendarAheadDays * 24f)
                .OrderBy(s => s.Start);
        }

        [HideFromIl2Cpp]
        internal static string ShiftsSubtitle(float now)
        {
            // The shift under way is the first one covering now, start inclusive and end
            // exclusive, that is not cancelled; if it is still Scheduled the player has not signed
            // in, so the row shows a red prompt.
            var current = Shifts.All.FirstOrDefault(s => now >= s.Start && now < s.End && s.State != Shifts.State.Cancelled);
            if (current != null)
                return current.State != Shifts.State.Scheduled
                    ? ReportsApp.Paint(ReportsApp.Green, "On shift", "until " + Shifts.Clock(current.End))
                    : ReportsApp.Paint(ReportsApp.Red, "Sign in", "shift until " + Shifts.Clock(current.End));

            // Otherwise the earliest scheduled shift starting strictly after now.
            var next = Shifts.All
                .Where(s => s.Start > now && s.State == Shifts.State.Scheduled)
                .OrderBy(s => s.Start)
                .FirstOrDefault();
            if (next == null) return ReportsApp.Paint(ReportsApp.Gray, "No shifts", "planned");
            return ReportsApp.Paint(ReportsApp.Blue, "Next", ShortDay(next.Start, now) + " " + Shifts.Clock(next.Start));
        }

        [HideFromIl2Cpp]
        static void ShowShifts(List<string> header, List<string> body, float now)
        {
            header.AddRange(ShiftsHeader(now));
            // Active tasks are listed above the calendar, with a blank line, only when tasks are
            // enabled and any exist.
            if (Tasks.Enabled && Tasks.Active.Count > 0)
            {
                foreach (var task in Tasks.Active)
                    body.Add(Tasks.Label(task) + ": " + ReportsApp.Paint(ReportsApp.Blue, Tasks.ProgressText(task), "due " + ShortDay(task.DueAt, now) + " " + ShiftHour(task.DueAt)));
                body.Add("");
            }
            ShowShiftsBody(body, CalendarShifts(now).ToList(), now);
        }

        [HideFromIl2Cpp]
        internal static List<string> ShiftsHeader(float now)
        {
            var header = new List<string> { "Your shifts" };
            var next = Shifts.All
                .Where(s => s.Start > now && s.State == Shifts.State.Scheduled)
                .OrderBy(s => s.Start)
                .FirstOrDefault();
            header.Add(next != null ? "Next: " + ShortDay(next.Start, now) + ", " + Shifts.Clock(next.Start) : "Next: none planned");

            // Shifts that started in the last 168 game hours; on time and late both count as
            // worked.
            var week = Shifts.All.Where(s => s.Start <= now && s.Start >= now - 7 * 24f).ToList();
            int worked = week.Count(s => s.State == Shifts.State.OnTime || s.State == Shifts.State.Late);
            int missed = week.Count(s => s.State == Shifts.State.Missed);
            header.Add($"Last 7 days: {worked} worked, {missed} missed");
            return header;
        }

        [HideFromIl2Cpp]
        static void ShowShiftsBody(List<string> body, List<Shifts.Shift> list, float now)
        {
            if (list.Count == 0)
            {
                body.Add("No shifts on the roster.");
                return;
            }

            // Shifts are grouped by their ShortDay label, each group under a bold rich-text
            // heading and separated by a blank line.
            string lastDay = null;
            foreach (var shift in list)
            {
                var day = ShortDay(shift.Start, now);
                if (day != lastDay)
                {
                    if (lastDay != null) body.Add("");
                    body.Add("<b>" + day + "</b>");
                    lastDay = day;
                }
                // The span is left-aligned in 10 characters and marked with a plus for extra
                // shifts, explained by the note at the end.
                var span = ShiftHour(shift.Start) + "-" + ShiftHour(shift.End) + (shift.Extra ? "+" : "");
                body.Add($"  {span,-10} {ShiftStatusPainted(shift, now)}");
            }

            if (list.Any(s => s.Extra))
            {
                body.Add("");
                body.Add("+ extra shift");
            }
        }

        /// <summary>A game time as the hour of its own day.</summary>
        [HideFromIl2Cpp]
        internal static string ShiftHour(float t) =>
            Hour(t - (SessionData.Instance.gameTime - SessionData.Instance.decimalClock));

        [HideFromIl2Cpp]
        static string ShiftStatusPainted(Shifts.Shift s, float now)
        {
            var (color, text) = ShiftState(s, now);
            // Wrapped in a TextMeshPro colour tag.
            return $"<color={color}>{text}</color>";
        }

        /// <summary>A shift's status word and its colour.</summary>
        [HideFromIl2Cpp]
        internal static (string Color, string Text) ShiftState(Shifts.Shift s, float now)
        {
            string color, text;
            switch (s.State)
            {
                case Shifts.State.Scheduled:
                    // A scheduled shift whose start has passed is shown in red as not signed in.
                    if (now >= s.Start) { color = "#B0182A"; text = "not signed in"; }
                    else { color = "#5E5E70"; text = "planned"; }
                    break;
                case Shifts.State.Missed:
                    color = "#B0182A";
                    text = "missed";
                    break;
                case Shifts.State.Cancelled:
                    color = "#5E5E70";
                    // The cancel reason codes "hospital" and "rest" get their own words; any other
                    // reason shows as cancelled.
                    text = s.CancelReason == "hospital" ? "sick" : s.CancelReason == "rest" ? "rest (paid)" : "cancelled";
                    break;
                case Shifts.State.OnTime:
                case Shifts.State.Late:
                    bool late = s.State == Shifts.State.Late;
                    // Paid outranks reported, which outranks report due; report due starts one
                    // game hour before the end, e.g. end 20 and now 19.5.
                    if (s.Paid) { color = "#1C7A35"; text = late ? "late, paid" : "paid"; }
                    else if (s.Reported) { color = "#2343A8"; text = late ? "late, reported" : "reported"; }
                    else if (now >= s.End - 1f) { color = "#A85F00"; text = "report due"; }
                    else { color = late ? "#A85F00" : "#1C7A35"; text = late ? "late" : "on time"; }
                    break;
                default:
                    color = "#5E5E70";
                    text = s.State.ToString().ToLowerInvariant();
                    break;
            }
            return (color, text);
        }

        [HideFromIl2Cpp]
        internal static string ShiftStatus(Shifts.Shift s, float now)
        {
            // Plain-text form of the same states with no colour and somewhat different wording,
            // e.g. "scheduled" where ShiftState says "planned".
            string status;
            switch (s.State)
            {
                case Shifts.State.Scheduled: status = now >= s.Start ? "not signed in" : "scheduled"; break;
                case Shifts.State.OnTime: status = "on time"; break;
                case Shifts.State.Late: status = "late"; break;
                case Shifts.State.Missed: status = "missed"; break;
                case Shifts.State.Cancelled:
                    status = s.CancelReason == "hospital" ? "cancelled (hospital)" : s.CancelReason == "rest" ? "off to rest (paid)" : "cancelled";
                    break;
                default: status = s.State.ToString().ToLowerInvariant(); break;
            }
            if (s.State == Shifts.State.OnTime || s.State == Shifts.State.Late)
            {
                if (s.Paid) status += ", paid";
                else if (s.Reported) status += ", reported";
                else if (now >= s.End - 1f) status += ", report due";
            }
            return status;
        }

        /// <summary>Today, Tomorrow, Yesterday, or the day's name cut to three letters.</summary>
        [HideFromIl2Cpp]
        internal static string ShortDay(float t, float now)
        {
            // Days are counted from today's midnight; e.g. now 250 with decimalClock 10 gives a
            // day start of 240, so t 265 is Tomorrow, t 230 floors to -1 and is Yesterday, and t
            // 300 shows its day name.
            float dayStart = now - SessionData.Instance.decimalClock;
            int days = Mathf.FloorToInt((t - dayStart) / 24f);
            if (days == 0) return "Today";
            if (days == 1) return "Tomorrow";
            if (days == -1) return "Yesterday";
            var name = Shifts.Day(t);
            return name.Length > 3 ? name.Substring(0, 3) : name;
        }

        /// <summary>A decimal hour as a 12-hour clock, e.g. 9AM or 5:30PM.</summary>
        [HideFromIl2Cpp]
        internal static string Hour(float decimalHour)
        {
            // Wraps any value into 0 to 24, so -1 becomes 23.
            float wrapped = (decimalHour % 24f + 24f) % 24f;
            int hour = Mathf.FloorToInt(wrapped);
            int minute = Mathf.RoundToInt((wrapped - hour) * 60f);
            // Rounding can give 60 minutes, e.g. 9.999 becomes hour 9 minute 60, carried to 10AM.
            if (minute == 60)
            {
                hour = (hour + 1) % 24;
                minute = 0;
            }
            // Hour 0 shows as 12AM and hour 12 as 12PM; e.g. 17.5 gives 5:30PM, and whole hours
            // drop the minutes.
            int hour12 = hour % 12 == 0 ? 12 : hour % 12;
            return $"{hour12}{(minute > 0 ? $":{minute:00}" : "")}{(hour < 12 ? "AM" : "PM")}";
        }

        [HideFromIl2Cpp]
        static string Days(Occupation job)
        {
            var names = DayNames(job);
            return names.Length > 0 ? ", " + names : "";
        }

        [HideFromIl2Cpp]
        internal static string DayNames(Occupation job)
        {
            var days = job.workDaysList;
            if (days == null || days.Count == 0) return "";
            var names = new List<string>();
            foreach (var day in days)
            {
                var name = day.ToString();
                // Names of three or more letters are cut to three with the first letter uppercased
                // and the other two kept as they are, e.g. "friday" gives "Fri".
                names.Add(name.Length >= 3 ? char.ToUpperInvariant(name[0]) + name.Substring(1, 2) : name);
            }
            return string.Join(" ", names);
        }

        [HideFromIl2Cpp]
        void Turn(int delta)
        {
            if (_body == null) return;
            // Forces a mesh update so pageCount matches the current text before clamping; e.g.
            // with three pages, going forward from page 3 stays on 3.
            _body.ForceMeshUpdate(false, false);
            int pages = Math.Max(1, _body.textInfo.pageCount);
            _body.pageToDisplay = Math.Clamp(_body.pageToDisplay + delta, 1, pages);
        }

        [HideFromIl2Cpp]
        T Find<T>(string path) where T : Component
        {
            var child = transform.Find(path);
            // A missing child or component gives null, and a warning names the type and path.
            var found = child == null ? default : child.GetComponent<T>();
            if (found == null) Plugin.Log.LogWarning($"[cruncher] no {typeof(T).Name} at {path}");
            return found;
        }

        [HideFromIl2Cpp]
        void SetText(string path, string text)
        {
            var label = Find<TextMeshProUGUI>(path);
            if (label != null) label.text = text;
        }

        [HideFromIl2Cpp]
        void OnClick(string path, Action action)
        {
            var button = Find<Button>(path);
            // The Action is cast to UnityAction, the listener type onClick takes.
            if (button != null) button.onClick.AddListener((UnityEngine.Events.UnityAction)action);
        }
    }
}
