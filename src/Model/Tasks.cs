using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using DetectiveRoutine.Dialog;
using HarmonyLib;
using SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>
///     Assignments: errands for the detective on a colleague's stalled case.
///     A summons: find the person and serve them the papers, face to face.
///     A canvass: knock on doors in the building around the site and ask.
///     Each assignment is a case on the player's board, with questions the player
///     fills in; the field texts go through SOD.Common.Lib.DdsStrings on the missions
///     dictionary. The work counts once the assignment report is filed at a division
///     cruncher and the captain has read and accepted it.
/// </summary>
public static partial class Tasks
{
    public enum Type
    {
        Summons,
        Canvass
    }

    /// <summary>A CCTV frame of a summons target is only used when it's newer than this.</summary>
    private const float FrameHours = 24f;

    /// <summary>At most this many people in the frame of a summons target.</summary>
    private const int MaxFramePeople = 3;

    private static List<Assignment> _active = [];
    private static int _nextId = 1;

    /// <summary>Guard against redrawing the form from inside a redraw.</summary>
    private static bool _redrawing;

    /// <summary>
    /// Start of the last shift that got an assignment; -1 before any.
    /// </summary>
    private static float _lastShiftStart = -1;
    /// <summary>
    /// Starts of the shifts that had an assignment, for CoversShift. GiveUp removes the entry of a
    /// shift still being worked.
    /// </summary>
    private static List<float> _taskShifts = [];

    // Two shifts to finish: the one it was issued on, and the next.
    private const int WindowShifts = 2;

    /// <summary>One shift's grace past the deadline before the lead is moved on.</summary>
    private const int GraceShifts = 1;

    /// <summary>A canvass asks no more than this many residents (fewer on a small floor).</summary>
    public const int MaxCanvass = 8;

    /// <summary>A canvass adds floors until it has at least this many residents.</summary>
    private const int MinCanvass = 4;

    /// <summary>
    /// Real time before which Tick does nothing; -1 for no wait.
    /// </summary>
    private static float _readyAt = -1;
    private static float _nextTick;
    private static bool _textsReady;

    /// <summary>When assignments were handed back, for the weekly count.</summary>
    private static List<float> _gaveUp = [];

    /// <summary>How long after the overdue letter the colleague comes to ask about it.</summary>
    private const float NudgeHours = 10f;

    private const float NudgeWalkHours = 0.5f;

    /// <summary>If the colleague couldn't come — asleep, caught up in a job — try again.</summary>
    private const float NudgeRetryHours = 1f;

    private static CitizenContact.Visit? _nudgeVisit;
    private static float _nudgeNextTry;
    /// <summary>
    /// Id of the assignment the colleague came to talk about; -1 for none.
    /// </summary>
    private static int _nudgeTalkId = -1;

    /// <summary>
    /// Every board field of ours starts with this. OwnField, FieldText and FormTexts recognise our
    /// fields by it.
    /// </summary>
    private const string QPrefix = "dr_task_";

    private static string QName(Assignment a, string part)
    {
        // For example "dr_task_12_who".
        return $"{QPrefix}{a.Id}_{part}";
    }

    /// <summary>
    ///     Make the assignment a case on the player's board, with its questions, pin its
    ///     clue to it and make it the active case. Called when the player handles the
    ///     CCTV printout, or straight away when there is no printout.
    /// </summary>
    private static void OpenBoardCase(Assignment a, bool byPlayer = false)
    {
        // Set before anything can fail. A full board, no panel yet, or an exception leaves the
        // assignment without a board case, and it isn't tried again.
        if (a.BoardTried) return;
        a.BoardTried = true;

        try
        {
            var panel = CasePanelController.Instance;
            var cases = panel?.activeCases;
            if (panel == null || cases == null)
            {
                Log($"[tasks] #{a.Id}: no case board yet, no board case");
                return;
            }

            // Respect the game's case cap.
            var max = GameplayControls.Instance != null ? GameplayControls.Instance.maxCases : int.MaxValue;
            if (cases.Count >= max)
            {
                Plugin.Log.LogInfo(
                    $"[tasks] #{a.Id}: your case board is full ({cases.Count} of {max}), no board case for {Label(a)}");
                return;
            }

            // The field texts go into the missions dictionary before the questions join the board.
            RegisterBoardTexts(a);

            // The questions carry the prefixed name our patches look for.
            var board = new Case(Label(a), Case.CaseType.custom, Case.CaseStatus.handInCollected);
            // Created when missing, so the Add calls below have a list.
            if (board.resolveQuestions == null) board.resolveQuestions = new Il2CppSystem.Collections.Generic.List<Case.ResolveQuestion>();
            if (a.Type == Type.Summons)
            {
                // The stored correct answer is the target's id as text. Acceptance rests on the
                // name filed with the report, checked in OnReportRead.
                board.resolveQuestions.Add(Question(QName(a, "who"), Case.InputType.Text,
                    a.TargetId.ToString()));
                board.resolveQuestions.Add(Question(QName(a, "serve"), Case.InputType.Toggle, null));
            }
            else
                board.resolveQuestions.Add(Question(QName(a, "ask"), Case.InputType.Toggle, null));

            cases.Add(board);
            a.BoardCaseId = board.id;
            panel.UpdateCaseControls();

            // Don't take the active case away from an open story, murder or retirement case,
            // unless the player opened this one by picking up the printout.
            var current = panel.activeCase;
            // When true, the open story, murder or retirement case stays active. Picking up the
            // printout (byPlayer) always makes the board case active.
            var keepCurrent = !byPlayer && current != null && (
                current.caseType == Case.CaseType.Murder ||
                current.caseType == Case.CaseType.mainStory ||
                current.caseType == Case.CaseType.retirement);
            if (!keepCurrent) panel.SetActiveCase(board);

            var pinned = PinClue(panel, board, a);
            Log(
                $"[tasks] #{a.Id}: board case \"{board.name}\" (id {board.id}, {board.resolveQuestions.Count} fields)" +
                $"{(keepCurrent ? ", not made active: a murder case is open" : ", made active")}, pinned {pinned}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[tasks] #{a.Id}: could not open a board case: {e.Message}");
        }
    }

    private static Case.ResolveQuestion Question(string name, Case.InputType type, string? correct)
    {
        var q = new Case.ResolveQuestion();
        q.name = name;
        q.inputType = type;
        q.displayObjective = false;
        q.isOptional = false;
        q.reward = 0;
        q.penalty = 0;
        if (q.correctAnswers == null) q.correctAnswers = new Il2CppSystem.Collections.Generic.List<string>();
        if (correct != null) q.correctAnswers.Add(correct);
        return q;
    }

    /// <summary>
    ///     Pin the clue to the board case: the CCTV printout and the person's card when
    ///     there is a frame, otherwise the person's description card, or for a canvass
    ///     the address.
    /// </summary>
    private static string PinClue(CasePanelController panel, Case board, Assignment a)
    {
        var keys = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>();

        if (a.Type == Type.Summons)
        {
            var printout = FramePrintout(a);
            var frame = printout?.evidence;
            if (frame != null)
            {
                // The frame is pinned by its name only. The person's card goes 220 units below it.
                keys.Add(Evidence.DataKey.name);
                panel.PinToCasePanel(board, frame, keys, true, Vector2.zero, false);

                // From a camera frame: only height, build and gender.
                var appearance = Arrests.HumanById(a.TargetId)?.evidenceEntry;
                // The target has no evidence entry, so only the frame is pinned.
                if (appearance == null) return $"the CCTV frame from {a.FramePlace}";
                var cue = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>();
                foreach (var k in new[]
                         {
                             Evidence.DataKey.height, Evidence.DataKey.build,
                             Evidence.DataKey.gender
                         })
                    cue.Add(k);
                panel.PinToCasePanel(board, appearance, cue, true, new Vector2(0f, -220f), false);
                return $"the CCTV frame from {a.FramePlace} and the person in it ({cue.Count} details)";
            }
        }


        // Reached for a canvass, or for a summons with no printout. In both cases keys is still
        // empty here.
        Evidence? entry;
        if (a.Type == Type.Summons)
        {
            var witness = Arrests.HumanById(a.TargetId);
            entry = witness?.evidenceEntry;
            foreach (var key in new[]
                     {
                         Evidence.DataKey.hair, Evidence.DataKey.gender, Evidence.DataKey.build,
                         Evidence.DataKey.height, Evidence.DataKey.age
                     }) keys.Add(key);
            // Place of work when employed, otherwise the home, each only when known.
            if (witness?.job?.employer != null)
            {
                keys.Add(Evidence.DataKey.location);
                keys.Add(Evidence.DataKey.work);
            }
            else if (witness?.home != null)
                keys.Add(Evidence.DataKey.residence);
        }
        else
        {
            var city = CityData.Instance;
            NewAddress address = null;
            if (a.AddressId >= 0) city?.addressDictionary?.TryGetValue(a.AddressId, out address);
            entry = address?.evidenceEntry;
            keys.Add(Evidence.DataKey.name);
        }

        if (entry == null) return "nothing";
        panel.PinToCasePanel(board, entry, keys, true, Vector2.zero, false);
        return a.Type == Type.Summons
            ? $"the person by description ({keys.Count} details)"
            : "the address";
    }

    /// <summary>
    ///     Find a recent CCTV frame of the summons target and print it on the player's desk.
    ///     With more people in the frame a hint tells the target apart; when nothing does, a
    ///     frame of the target alone is used. Without a frame the description card stays.
    /// </summary>
    private static void AttachFrame(Assignment a)
    {
        try
        {
            var hint = "";
            var shot = CctvClue.ForHuman(a.TargetId, FrameHours, MaxFramePeople);
            // With more than one person in the frame, the target needs a tell. Failing that, the
            // frame is swapped for one where they're alone.
            if (shot is { People: > 1 })
            {
                var human = Arrests.HumanById(a.TargetId);
                var told = human == null ? null : Tell(human, CctvClue.Others(shot, a.TargetId));
                if (told != null)
                {
                    hint = told;
                }
                else
                {
                    // Nothing tells them apart: only a frame with the person alone will do.
                    shot = CctvClue.ForHuman(a.TargetId, FrameHours, 1);
                }
            }

            // Also reached when the solo retry found nothing. PrintoutId stays -1, and Tick opens
            // the board case with the description card.
            if (shot == null)
            {
                Log($"[tasks] #{a.Id}: no CCTV frame of {DivisionCases.NameOf(a.TargetId)} in the last {FrameHours:0}h, description card instead");
                return;
            }

            var printout = CctvClue.PrintOnDesk(shot);
            if (printout == null)
            {
                Log($"[tasks] #{a.Id}: no desk to put the CCTV frame on, description card instead");
                return;
            }

            a.CaptureId = shot.Capture.id;
            a.PrintoutId = printout.id;
            a.FramePlace = CctvClue.Where(shot);
            a.FrameAt = shot.Capture.t;
            // At least 1, even if the capture reports nobody.
            a.FramePeople = Math.Max(1, shot.People);
            // The hint is kept only when there is someone to tell the target from.
            a.FrameHint = shot.People > 1 ? hint : "";

            Log(
                $"[tasks] #{a.Id}: CCTV frame {shot.Capture.id} of {DivisionCases.NameOf(a.TargetId)} at {a.FramePlace}, " +
                $"{Shifts.Day(a.FrameAt)} {Shifts.Clock(a.FrameAt)} ({shot.Angle:0}°, {shot.Distance:0.0}m, " +
                $"{a.FramePeople} in frame{(a.FrameHint.Length > 0 ? ", " + a.FrameHint : "")}), printout #{printout.id} on your desk");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[tasks] #{a.Id}: could not attach a CCTV frame: {e.Message}");
        }
    }

    /// <summary>The player pulled the CCTV printout off the desk: open the board case.</summary>
    internal static void FrameTouched(Interactable item)
    {
        if (!Enabled) return;
        foreach (var a in _active)
        {
            // Only before the board case was tried, and only for the first matching summons.
            if (a.Type != Type.Summons || a.BoardTried || a.PrintoutId != item.id) continue;
            Log($"[tasks] #{a.Id}: you picked up the CCTV frame, opening the board case");
            OpenBoardCase(a, true);
            break;
        }
    }

    /// <summary>The printout the frame was issued as, if it's still around.</summary>
    internal static Interactable FramePrintout(Assignment a)
    {
        var savables = CityData.Instance?.savableInteractableDictionary;
        return a.PrintoutId >= 0 && savables != null && savables.TryGetValue(a.PrintoutId, out var item)
            ? item
            : null;
    }

    /// <summary>
    ///     The fields as the player sees them on the board.
    /// </summary>
    private static void RegisterBoardTexts(Assignment a)
    {
        try
        {
            if (a.Type == Type.Summons)
            {
                Set(QName(a, "who"), "Who is the person described in the summons?");
                Set(QName(a, "serve"), a.Served
                    ? "Serve the summons (served)"
                    : "Serve the summons, face to face");
            }
            else
                Set(QName(a, "ask"),
                    $"Ask the residents of {a.Building}, {FloorsText(a)} ({Math.Min(a.Asked.Count, a.Needed)}/{a.Needed})");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[tasks] #{a.Id}: could not register the case field texts: {e.Message}");
        }
    }

    private static void Set(string key, string text)
    {
        DdsStrings.AddOrUpdate("missions.postings", key, text);
    }

    /// <summary>
    ///     An answer changed (ask count, served): refresh the board case, which is how the
    ///     player sees their own progress.
    /// </summary>
    private static void RefreshBoardTexts(Assignment a)
    {
        RegisterBoardTexts(a);
        try
        {
            var board = FindBoardCase(a);
            if (board?.resolveQuestions == null) return;

            foreach (var q in board.resolveQuestions)
            {
                if (q == null) continue;
                // These calls go through FieldValid and FieldCorrect, which set our toggles from
                // their state.
                q.UpdateValid(board);
                q.UpdateCorrect(board, false);

                // The widget keeps the state it was built with until it's asked again.
                if (OwnField(q.name) is { } own)
                    q.SetProgress(own ? 1f : 0f, true);
            }

            // Every open widget for our fields redraws its checkbox; widgets of other cases are
            // left alone.
            foreach (var widget in UnityEngine.Object.FindObjectsOfType<InputFieldController>())
                if (widget?.question != null && OwnField(widget.question.name) != null)
                    widget.UpdateCheckbox();

            RedrawForm();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[tasks] #{a.Id}: could not refresh the case fields: {e.Message}");
        }
    }

    /// <summary>The board case of this assignment, if it's still on the board.</summary>
    private static Case FindBoardCase(Assignment a)
    {
        if (a.BoardCaseId < 0) return null;
        var cases = CasePanelController.Instance?.activeCases;
        if (cases == null) return null;
        foreach (var c in cases)
            if (c != null && c.id == a.BoardCaseId && c.caseType == Case.CaseType.custom) return c;
        return null;
    }

    /// <summary>The assignment whose board case this is.</summary>
    private static Assignment ForBoardCase(Case c)
    {
        if (c == null || c.caseType != Case.CaseType.custom) return null;
        foreach (var a in _active)
            if (a.BoardCaseId >= 0 && a.BoardCaseId == c.id) return a;
        return null;
    }

    /// <summary>
    ///     What the player wrote in "Who is the person described in the summons?". Null when
    ///     the board case is gone, so the comparison can't be made.
    /// </summary>
    private static string BoardAnswer(Assignment a)
    {
        var board = FindBoardCase(a);
        // Null, not empty, when the board case is gone; callers then skip the name check.
        if (board?.resolveQuestions == null) return null;
        var name = QName(a, "who");
        foreach (var q in board.resolveQuestions)
            if (q != null && q.name == name)
            {
                var input = q.input ?? "";
                // "..." is the text of an untouched field; it reads as empty so it never passes as
                // a name.
                return input.Trim() == "..." ? "" : input;
            }

        return null;
    }

    /// <summary>
    ///     The assignment is handed in (or gone): close its board case. The case is
    ///     forgotten either way.
    /// </summary>
    private static void CloseBoardCase(Assignment a, string why)
    {
        if (a.BoardCaseId < 0) return;
        try
        {
            var panel = CasePanelController.Instance;
            var board = FindBoardCase(a);
            if (panel == null) return;

            if (board == null)
            {
                Log($"[tasks] #{a.Id}: board case {a.BoardCaseId} is gone (closed by you?), nothing to close");
                return;
            }

            panel.CloseCase(board);
            Log($"[tasks] #{a.Id}: board case \"{board.name}\" closed ({why})");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[tasks] #{a.Id}: could not close the board case: {e.Message}");
        }

        // Forgotten after a close, after a failed close, and when the case had already left the
        // board.
        a.BoardCaseId = -1;
    }

    /// <summary>
    ///     The state of one of our toggle fields: served, or enough residents asked.
    ///     Null when it's not one of those.
    /// </summary>
    private static bool? OwnField(string name)
    {
        // Names look like "dr_task_12_serve". After the prefix, splitting on "_" gives ["12",
        // "serve"], so part names must not contain an underscore.
        if (name == null || !name.StartsWith(QPrefix, StringComparison.Ordinal)) return null;
        var parts = name.Substring(QPrefix.Length).Split('_');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var id)) return null;
        var a = ById(id);
        // Only the toggles are ours. "who" gives null and is judged as a text field. A toggle
        // whose assignment is gone reads as not done.
        return parts[1] switch
        {
            "serve" => a?.Served ?? false,
            "ask" => a != null && a.Asked.Count >= a.Needed,
            _ => null
        };
    }

    /// <summary>
    ///     The widgets on screen were built with their values: ask again now that the
    ///     answer is there. No-op when the form isn't open.
    /// </summary>
    private static void RedrawForm()
    {
        // BoardValidation and RefreshBoardTexts call this from inside the game's validation path.
        // The flag stops one redraw from starting another.
        if (_redrawing) return;
        _redrawing = true;
        try
        {
            var controller = ResolveController.Instance;
            if (controller != null && controller.gameObject.activeInHierarchy) controller.ValidationUpdate();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[tasks] form redraw: {e.Message}");
        }
        finally
        {
            _redrawing = false;
        }
    }

    /// <summary>Whether a field counts as answered: our toggles by their state, a text field once it holds two words.</summary>
    private static bool FieldValidNow(Case.ResolveQuestion q)
    {
        var done = OwnField(q.name);
        if (done.HasValue) return done.Value;
        var input = (q.input ?? "").Trim();
        if (input.Length == 0 || input == "...") return false;
        // A name needs two words: "Ann Lee" passes, "Ann" doesn't.
        return input.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 2;
    }

    /// <summary>Draw the widget's checkbox as filled or empty.</summary>
    private static void Paint(InputFieldController f, bool done)
    {
        // In results mode the game's own drawing stays.
        if (f.checkbox == null || f.resultsMode) return;
        var sprite = done ? f.filledSprite : f.emptySprite;
        if (sprite != null) f.checkbox.sprite = sprite;
    }

    public static IReadOnlyList<Assignment> Active => _active;

    public static bool Enabled => Plugin.Cfg.TasksEnabled.Value && Plugin.Cfg.CasesEnabled.Value;

    /// <summary>
    /// The setting is kept to 1 or 2. It limits extra work only; the shift's own assignment isn't
    /// counted.
    /// </summary>
    public static int MaxActive => Math.Clamp(Plugin.Cfg.TasksMaxActive.Value, 1, 2);

    /// <summary>Assignments that are extra work on top of the shift.</summary>
    public static IEnumerable<Assignment> Extras => _active.Where(a => !a.Mandatory);

    /// <summary>An assignment past its deadline, which blocks new work until resolved.</summary>
    public static Assignment OverdueTask => _active.FirstOrDefault(a => a.Overdue);

    /// <summary>Whether this shift had an assignment issued for it.</summary>
    public static bool CoversShift(Shifts.Shift s)
    {
        // Shift starts are floats; starts within 0.01 count as the same shift.
        return _taskShifts.Any(t => Math.Abs(t - s.Start) < 0.01f);
    }

    // ------------------------------------------------------------------
    //  Persistence
    // ------------------------------------------------------------------

    public sealed class SavedState
    {
        public List<Assignment> Active { get; set; }
        public List<Visit> Visits { get; set; }
        public int NextId { get; set; } = 1;
        public float LastShiftStart { get; set; } = -1f;
        public List<float> TaskShifts { get; set; }
        public List<float> GaveUp { get; set; }
    }

    public static SavedState Save()
    {
        return new SavedState
        {
            Active = _active.ToList(),
            Visits = _visits.ToList(),
            NextId = _nextId,
            LastShiftStart = _lastShiftStart,
            TaskShifts = _taskShifts.ToList(),
            GaveUp = _gaveUp.ToList()
        };
    }

    public static void Load(SavedState saved)
    {
        // Reset comes first, so a null save leaves a clean state and the 5-second start delay.
        Reset();
        if (saved == null) return;
        _active = saved.Active ?? [];
        foreach (var a in _active)
        {
            // A save may hold null lists. Empty lists keep Contains and Count from throwing.
            a.Asked ??= [];
            a.Eligible ??= [];
            a.Floors ??= [];
        }

        _visits = saved.Visits ?? [];
        // Takes the larger of the saved counter and the highest loaded id plus one. A new
        // assignment never reuses an id, and board field names (dr_task_<id>_...) and report keys
        // depend on ids.
        _nextId = Math.Max(saved.NextId, _active.Count == 0 ? 1 : _active.Max(a => a.Id) + 1);
        _lastShiftStart = saved.LastShiftStart;
        _taskShifts = saved.TaskShifts ?? [];
        _gaveUp = saved.GaveUp ?? [];

        if (_active.Count > 0 || _visits.Count > 0)
            Plugin.Log.LogInfo($"[tasks] loaded {_active.Count} assignments, {_visits.Count} summons visits");
    }

    public static void Reset()
    {
        _active = [];
        _visits = [];
        _visitGoals.Clear();
        _nextId = 1;
        _lastShiftStart = -1;
        _taskShifts = [];
        _gaveUp = [];
        _nextTick = 0;
        _textsReady = false;
        _nudgeVisit = null;
        _nudgeNextTry = 0;
        _nudgeTalkId = -1;
        // Tick waits 5 real seconds after a reset, so leftover assignments aren't judged before
        // play starts.
        _readyAt = Time.unscaledTime + 5f;
    }

    public static void OnStalled(DivisionCases.Case c)
    {
        _nextTick = 0;
    }

    // -------------------------------------------------------------- detection

    /// <summary>The summons assignment for this person, if there is one and it's still open.</summary>
    public static Assignment SummonsFor(Human h)
    {
        // A served summons no longer matches, so the person can't be served twice.
        return h == null || !Enabled
            ? null
            : _active.FirstOrDefault(a => a.Type == Type.Summons && !a.Done && !a.Served && a.TargetId == h.humanID);
    }

    /// <summary>The canvass assignment covering this resident, if they haven't been asked yet.</summary>
    public static Assignment CanvassFor(Human h)
    {
        if (h == null || !Enabled || h.isPlayer || h.isDead) return null;
        // Each resident counts once per canvass; the player and the dead are never counted.
        return _active.FirstOrDefault(a => a.Type == Type.Canvass && !a.Done && a.Eligible.Contains(h.humanID) &&
                                           !a.Asked.Contains(h.humanID));
    }

    public static Assignment ForCase(int caseId)
    {
        return _active.FirstOrDefault(a => a.CaseId == caseId);
    }

    public static Assignment ById(int id)
    {
        return _active.FirstOrDefault(a => a.Id == id);
    }

    // -------------------------------------------------------------- talk

    public static string TypeName(Assignment a)
    {
        return a.Type == Type.Summons ? "Summons" : "Canvass";
    }

    /// <summary>"floor 3", "floors 3-5" or "floors 3, 9", for the subject card and the chat.</summary>
    public static string FloorsText(Assignment a)
    {
        var floors = a.Floors.OrderBy(f => f).ToList();
        if (floors.Count == 0) return "";
        if (floors.Count == 1) return $"floor {floors[0]}";
        // The floors are distinct, so a run with no gaps has last - first + 1 == count. [3, 4, 5]
        // gives "floors 3-5", and [3, 9] gives "floors 3, 9".
        return floors.Last() - floors.First() + 1 == floors.Count
            ? $"floors {floors.First()}-{floors.Last()}"
            : $"floors {string.Join(", ", floors)}";
    }

    /// <summary>"Summons: Longhill Avenue, 12" or "Canvass: King Building, floors 2-5".</summary>
    public static string Label(Assignment a)
    {
        return a.Type == Type.Summons
            ? "Summons: " + a.Place
            : "Canvass: " + a.Building + (a.Floors.Count > 0 ? ", " + FloorsText(a) : "");
    }

    /// <summary>"0 / 4" for a canvass, "served" or "not served" for a summons.</summary>
    public static string ProgressText(Assignment a)
    {
        return a.Type == Type.Canvass
            ? $"{Math.Min(a.Asked.Count, a.Needed)} / {a.Needed}"
            : a.Served
                ? "served"
                : "not served";
    }

    /// <summary>The canvass bar; a summons has none until it's served.</summary>
    public static float Fraction(Assignment a)
    {
        return a.Type == Type.Canvass
            ? Mathf.Clamp01((float)a.Asked.Count / Math.Max(1, a.Needed))
            : a.Served
                ? 1f
                : 0f;
    }

    /// <summary>For speech marks: "the summons (Longhill Avenue, 12)" or "the canvass at King Building".</summary>
    public static string Spoken(Assignment a)
    {
        return a.Type == Type.Summons
            ? "the summons (" + a.Place + ")"
            : "the canvass at " + a.Building;
    }

    /// <summary>Mark the summons as served and put the assignment on the report.</summary>
    public static void Serve(Assignment a, Human h)
    {
        // A second serve does nothing, so the visit is planned only once.
        if (a.Served) return;
        a.Served = true;
        Log($"[tasks] #{a.Id} summons served on {h.GetCitizenName()}");
        Notify(
            "Summons served. Fill in the case and file the assignment report at a division cruncher.",
            InterfaceControls.Icon.text);
        RefreshBoardTexts(a);

        // Once served, the person is expected at the division office.
        if (!Plugin.Cfg.TasksSummonsVisit.Value) return;
        try
        {
            ScheduleVisit(a, SessionData.Instance.gameTime);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[tasks] could not plan the summons visit: {e.Message}");
        }
    }

    /// <summary>Count a resident as asked; the report goes in when the count is met.</summary>
    public static void Ask(Assignment a, Human h)
    {
        if (a.Asked.Contains(h.humanID)) return;
        a.Asked.Add(h.humanID);
        Log($"[tasks] #{a.Id} canvass at {a.Building}: asked {h.GetCitizenName()} ({a.Asked.Count} / {a.Needed})");
        RefreshBoardTexts(a);
        // Every resident asked after the count is met repeats the "Canvass done" notice.
        if (a.Asked.Count >= a.Needed)
        {
            Notify(
                $"Canvass done: {a.Asked.Count} residents asked. File the assignment report at a division cruncher.",
                InterfaceControls.Icon.text);
            return;
        }

        Notify($"Canvass at {a.Building}: {a.Asked.Count} / {a.Needed} residents asked.",
            InterfaceControls.Icon.document);
    }

    // -------------------------------------------------------------- the tick

    public static void Tick()
    {
        var realTime = Time.unscaledTime;
        // A fresh world still holds the last session's assignments for seconds; the
        // expiry clock must not read them as overdue before anyone has played.
        if (_readyAt >= 0 && realTime < _readyAt) return;
        if (realTime < _nextTick) return;
        // Runs at most every 2 seconds of real time. OnStalled and an accepted report set
        // _nextTick to 0 so the next call runs.
        _nextTick = realTime + 2f;

        var session = SessionData.Instance;
        if (session == null || CityData.Instance?.citizenDirectory == null) return;
        var now = session.gameTime;

        // Summons visits run whether or not assignments are on.
        try
        {
            // Visits come before the Enabled check. A served summons still brings the person in
            // after assignments are turned off.
            TickVisits(now);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[tasks] summons visits: {e.Message}");
        }

        try
        {
            // Turning assignments off or leaving the force drops every open one, with no penalty
            // and no letter.
            if (!Enabled || !Employment.Employed)
            {
                if (_active.Count > 0) DropAll(!Enabled ? "assignments are off" : "you're not on the force");
                return;
            }

            var division = Employment.Division;
            if (division == null) return;

            // Register the field texts of loaded assignments once per session.
            if (!_textsReady)
            {
                // Reset clears this flag. After a load, the saved assignments' field texts go back
                // into the missions dictionary on the first tick.
                _textsReady = true;
                foreach (var a in _active) RegisterBoardTexts(a);
            }

            // The loop works on a copy, because Drop, Complete, Expire and TickMandatory remove
            // from _active as it runs.
            foreach (var a in _active.ToList())
            {
                var c = DivisionCases.ById(a.CaseId);
                // A move to another division drops the assignment, the same as a closed case.
                if (c == null || c.Closed || a.DivisionId != division.companyID)
                {
                    Drop(a, c, c == null ? "the case is gone" : c.Closed ? "the case is closed" : "you moved to another division");
                    continue;
                }

                // New assignment: attach a summons' CCTV frame, send the letter and expect the
                // report. With a printout on the desk, the board case opens when the player
                // picks it up.
                if (!a.Announced)
                {
                    a.Announced = true;
                    // The frame comes first. IssueLetter words the summons by whether a printout
                    // exists, and the board case only opens here when there is none. Otherwise it
                    // waits for the printout to be picked up.
                    if (a.Type == Type.Summons) AttachFrame(a);
                    IssueLetter(a, c, division);
                    if (a.PrintoutId < 0) OpenBoardCase(a);
                    // ExpectReport copies DueAt onto the report. For the shift's assignment,
                    // AutoIssue has already replaced the configured deadline with the shift
                    // deadline.
                    ExpectReport(a);
                }

                // The printout is gone before the player picked it up: open the board case without it.
                if (!a.BoardTried && a.PrintoutId >= 0 && FramePrintout(a) == null)
                {
                    Log($"[tasks] #{a.Id}: the CCTV printout #{a.PrintoutId} is gone, opening the board case without it");
                    a.PrintoutId = -1;
                    OpenBoardCase(a);
                }

                // The colleague stops coming round once the captain has accepted the report.
                if (!a.Done) TickNudge(a, c, now);
                // An accepted report completes the assignment however late it is. Only extra work
                // expires on DueAt, and not while the captain holds the report.
                if (a.Done)
                    Complete(a, c, division, now);
                else if (a.Mandatory)
                    TickMandatory(a, c, division, now);
                else if (now >= a.DueAt && !WithCaptain(a))
                    Expire(a, c, division, now);
            }

            // Finally the shift's assignment, unless one is still overdue.
            AutoIssue(division, now);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[tasks] tick failed: {e}");

            // Back off rather than failing and logging on every tick.
            _nextTick = realTime + NudgeHours;
        }
    }

    /// <summary>
    ///     Every shift gets an assignment, unless one is overdue or the officer is off sick.
    /// </summary>
    private static void AutoIssue(Company division, float now)
    {
        // Nothing new while any assignment is overdue or on a sick day, not even the shift's own
        // assignment.
        if (OverdueTask != null || Shifts.Sick(now)) return;
        var shift = Shifts.All.FirstOrDefault(s =>
            now >= s.Start && now < s.End && s.State != Shifts.State.Cancelled && s.State != Shifts.State.Missed);
        // One assignment per shift; float shift starts within 0.01 count as the same shift. With
        // no candidate, _lastShiftStart stays as it is and every tick of the shift tries again.
        if (shift == null || Math.Abs(shift.Start - _lastShiftStart) < 0.01f) return;

        // Stalled cases first, then cases with setbacks, then any open case. Work on request never
        // draws from the last pool.
        var pick = Candidates(division, Pool.Stalled).FirstOrDefault();
        if (pick.Case == null) pick = Candidates(division, Pool.Setbacks).FirstOrDefault();
        if (pick.Case == null) pick = Candidates(division, Pool.Any).FirstOrDefault();
        if (pick.Case == null) return;
        pick.Assignment.Mandatory = true;
        pick.Assignment.ShiftStart = shift.Start;
        // Counting starts at the shift's start, so the issuing shift is the first one
        // TickMandatory counts, once it ends.
        pick.Assignment.LastCounted = shift.Start;
        Issue(pick.Case, pick.Assignment, division, now, false);

        // The deadline counts shifts from the issuing one.
        pick.Assignment.DueAt = MandatoryDue(pick.Assignment, now);
        _lastShiftStart = shift.Start;
        _taskShifts.Add(shift.Start);
        // Shift records older than 14 days of game time are dropped.
        _taskShifts.RemoveAll(t => t < now - 14 * 24f);

        // The officer's report for this shift is the assignment: one thing the work
        // asked of them, not two.
        Reports.DropShiftReport(shift.Start);
    }

    /// <summary>
    ///     The assignment is its shift's work: the deadline counts the shifts that
    ///     end after it was issued (two of them), and a murder during a shift carries
    ///     the work on to the next one. While the captain isn't reading the report, the
    ///     deadline runs: past it the assignment is overdue, and a grace shift later it
    ///     is taken away and goes on the officer's record.
    /// </summary>
    private static void TickMandatory(Assignment a, DivisionCases.Case c, Company division, float now)
    {
        // Only shifts that ended after LastCounted, by now, and after the assignment was issued.
        // They are taken in order of end, so LastCounted only moves forward. Each shift is seen
        // once, including cancelled ones, which move LastCounted without being used.
        foreach (var shift in Shifts.All.Where(s => s.End > a.LastCounted && s.End <= now && s.End > a.IssuedAt)
                     .OrderBy(s => s.End).ToList())
        {
            a.LastCounted = shift.End;
            if (shift.State == Shifts.State.Cancelled) continue;
            if (CallOuts.MurderDuring(shift))
                Log($"[tasks] #{a.Id}: murder during {Shifts.Describe(shift)}, deadline moves a shift");
            else
            {
                a.ShiftsUsed++;
                Log($"[tasks] #{a.Id}: {Shifts.Describe(shift)} over, {a.ShiftsUsed} of {WindowShifts} shifts used");
            }
        }

        // Recomputed every tick, because the shift list and murders can move the deadline. An open
        // report's due time follows it.
        a.DueAt = MandatoryDue(a, now);
        var mine = Reports.ById(a.ReportId);
        if (mine is { Done: false }) mine.Due = a.DueAt;

        // While the captain holds the filed report unread, the assignment can't become overdue or
        // be taken away.
        if (WithCaptain(a)) return;
        var allowed = WindowShifts + a.Extended;
        // With no extension, an assignment is overdue once 2 shifts are counted and taken away at
        // 3. The else keeps these to separate ticks. Even when several shifts are counted at once,
        // the overdue letter goes out a tick before the assignment is taken.
        if (!a.Overdue && a.ShiftsUsed >= allowed)
        {
            a.Overdue = true;
            Log($"[tasks] #{a.Id} overdue: {Label(a)} ({ProgressText(a)}); no new assignments until it's done");
            OverdueLetters(a, c, division);
        }
        else if (a.Overdue && a.ShiftsUsed >= allowed + GraceShifts)
        {
            _active.Remove(a);
            // The lead is released, so Candidates can offer the case again.
            c.Claimed = false;
            CloseBoardCase(a, "taken away");
            WithdrawReport(a);
            Log($"[tasks] #{a.Id} taken away: {Label(a)} ({ProgressText(a)}); #{c.Id} goes back to {DivisionCases.NameOf(c.OwnerId)}");
            Ratings.Me(-3f, $"assignment #{a.Id} taken away");
            Colleagues.Event(a.ColleagueId, Colleagues.Kind.TaskTaken, -2f);
            Discipline.Strike("Assignment taken away", TakenAwayText(a, c));
        }
    }

    /// <summary>End of the second shift (plus any extension), or, overdue, through the grace shift.</summary>
    private static float MandatoryDue(Assignment a, float now)
    {
        // Shifts still to run: two, plus any extension, plus the grace shift once overdue, minus
        // the shifts already counted. Example: at issue nothing is counted, so need is 2 and the
        // deadline is the end of the issuing shift's successor. Once overdue with 2 counted, need
        // is 1, which is the end of the next shift.
        var need = WindowShifts + a.Extended + (a.Overdue ? GraceShifts : 0) - a.ShiftsUsed;
        // Nothing left to run: keep a deadline that has already passed, and never move it later
        // than now.
        if (need <= 0) return Math.Min(a.DueAt, now);
        // Cancelled shifts and shifts with a murder are skipped, the same shifts TickMandatory
        // doesn't count as used.
        foreach (var shift in Shifts.All.Where(s => s.End > a.LastCounted && s.State != Shifts.State.Cancelled)
                     .OrderBy(s => s.End))
        {
            if (CallOuts.MurderDuring(shift)) continue;
            if (--need == 0) return shift.End;
        }

        // The shift list ends before enough shifts are found: the deadline becomes two days from
        // now, until later shifts appear.
        return now + 48f;
    }

    /// <summary>The assignment most in need of a word: overdue first, then the shift's work, then the oldest.</summary>
    public static Assignment Troubled()
    {
        // A descending sort on a bool puts true first.
        return _active.Where(a => !a.Done && !WithCaptain(a)).OrderByDescending(a => a.Overdue)
            .ThenByDescending(a => a.Mandatory).ThenBy(a => a.IssuedAt).FirstOrDefault();
    }

    public static bool CanExtend(Assignment a)
    {
        // Once per shift's assignment; extra work is never extended.
        return a.Mandatory && a.Extended == 0;
    }

    /// <summary>The captain gives one more shift; an overdue assignment within it stops being overdue.</summary>
    public static void Extend(Assignment a)
    {
        var now = SessionData.Instance.gameTime;
        a.Extended++;
        // Example: 2 shifts used and overdue. One more shift makes 3 allowed, so the assignment is
        // no longer overdue and is due at the end of the next counted shift.
        if (a.Overdue && a.ShiftsUsed < WindowShifts + a.Extended) a.Overdue = false;
        a.DueAt = MandatoryDue(a, now);
        var mine = Reports.ById(a.ReportId);
        if (mine is { Done: false }) mine.Due = a.DueAt;
        Log($"[tasks] #{a.Id}: one more shift, due {Shifts.Day(a.DueAt)} {Shifts.Clock(a.DueAt)}{(a.Overdue ? ", still overdue" : "")}");
    }

    /// <summary>The shift the assignment was issued for is still being worked.</summary>
    public static bool ShiftStillOn(Assignment a)
    {
        var now = SessionData.Instance.gameTime;
        return a.Mandatory && Shifts.All.Any(s => Math.Abs(s.Start - a.ShiftStart) < 0.01f && now < s.End);
    }

    /// <summary>
    ///     Hand the assignment back: the officer's ratings go down and the lead returns to
    ///     the case. Returns how many were handed back this week.
    /// </summary>
    public static int GiveUp(Assignment a)
    {
        var now = SessionData.Instance.gameTime;
        var c = DivisionCases.ById(a.CaseId);
        _active.Remove(a);
        if (c != null) c.Claimed = false;
        CloseBoardCase(a, "handed back");
        WithdrawReport(a);

        // The shift was never worked; the payroll shouldn't count it as one.
        if (ShiftStillOn(a)) _taskShifts.RemoveAll(t => Math.Abs(t - a.ShiftStart) < 0.01f);

        _gaveUp.Add(now);
        Ratings.Me(-1f, $"handed assignment #{a.Id} back");
        Colleagues.Event(a.ColleagueId, Colleagues.Kind.TaskReturned, -1f);
        // Pruned after adding, so the returned count includes this one. The third hand-back within
        // 7 game days returns 3.
        _gaveUp.RemoveAll(t => t < now - 7 * 24f);
        Log($"[tasks] #{a.Id} handed back: {Label(a)} ({ProgressText(a)}), {_gaveUp.Count} this week");
        return _gaveUp.Count;
    }

    /// <summary>Extra work on top of the shift, on request: a stalled case first, then one with setbacks.</summary>
    public static Assignment IssueOnRequest()
    {
        var division = Employment.Division;
        // Only extra work counts toward MaxActive. An overdue assignment blocks work on request
        // just as it blocks the shift's work.
        if (!Enabled || !Employment.Employed || division == null || Extras.Count() >= MaxActive ||
            OverdueTask != null)
            return null;

        var now = SessionData.Instance.gameTime;
        var pick = Candidates(division, Pool.Stalled).FirstOrDefault();
        if (pick.Case == null) pick = Candidates(division, Pool.Setbacks).FirstOrDefault();
        return pick.Case == null ? null : Issue(pick.Case, pick.Assignment, division, now, true);
    }

    // -------------------------------------------------------------- issuing

    private static Assignment Issue(DivisionCases.Case c, Assignment a, Company division, float now, bool asked)
    {
        a.Id = _nextId++;
        a.CaseId = c.Id;
        a.DivisionId = division.companyID;
        // With no owner on the case, the colleague is whoever stalled it.
        a.ColleagueId = c.OwnerId >= 0 ? c.OwnerId : c.StalledBy;
        a.IssuedAt = now;
        // Default deadline: 24 game hours per configured day, at least a quarter of a day.
        // Example: 2 days gives now + 48, and 0.1 days gives now + 6. AutoIssue replaces it for
        // the shift's assignment.
        a.DueAt = now + FrameHours * Math.Max(0.25f, Plugin.Cfg.TasksDeadlineDays.Value);
        a.OnRequest = asked;
        c.Claimed = true;
        _active.Add(a);

        Log(
            $"[tasks] #{a.Id} issued{(asked ? " on request" : " for the shift")}: {Label(a)} for #{c.Id} {c.Title} " +
            $"({DivisionCases.NameOf(a.ColleagueId)}'s case, {(c.IsStalled ? "stalled" : $"setbacks {c.Setbacks}")})" +
            $"{(a.Type == Type.Summons ? ", target " + DivisionCases.NameOf(a.TargetId) : $", {a.Needed} residents on {FloorsText(a)}")}" +
            $", due {Shifts.Day(a.DueAt)} {Shifts.Clock(a.DueAt)}");

        return a;
    }

    // -------------------------------------------------------------- finishing

    private static void Complete(Assignment a, DivisionCases.Case c, Company division, float now)
    {
        _active.Remove(a);
        c.Claimed = false;
        CloseBoardCase(a, "done");

        // The legwork helps the case along.
        DivisionCases.Help(c, 2, true, now, TypeName(a).ToLowerInvariant() + " done");

        Ratings.Me(2f, $"assignment #{a.Id} done");
        Colleagues.Event(a.ColleagueId, Colleagues.Kind.TaskDone, 2f);

        var reward = PayReward(a);
        // The accepted report stood in for the shift report, so the shift is paid as reported.
        if (a.Mandatory) foreach (var s in Shifts.All) if (Math.Abs(s.Start - a.ShiftStart) < 0.01f) s.Reported = true;
        Log($"[tasks] #{a.Id} completed: {Label(a)}{(reward > 0 ? $", reward Cr {reward}" : "")}");
        // Written after Help, so c.Closed tells the letter whether this work closed the case.
        DoneLetter(a, c, division, reward);
        try
        {
            Remarks.AssignmentDone(Arrests.HumanById(a.ColleagueId), a.Type == Type.Summons);
        }
        catch (Exception e)
        {
            Log("[remark] assignment done: " + e.Message);
        }
    }

    /// <summary>
    /// Only extra work expires here. There is no rating or record penalty, only the letter.
    /// </summary>
    private static void Expire(Assignment a, DivisionCases.Case c, Company division, float now)
    {
        _active.Remove(a);
        c.Claimed = false;
        CloseBoardCase(a, "expired");
        WithdrawReport(a);

        // The case goes back to its owner.
        Log(
            $"[tasks] #{a.Id} expired: {Label(a)} ({ProgressText(a)}); #{c.Id} goes back to {DivisionCases.NameOf(c.OwnerId)}");
        ExpiredLetter(a, c, division);
    }

    /// <summary>Remove an assignment without drama — its case is gone or closed.</summary>
    private static void Drop(Assignment a, DivisionCases.Case c, string why)
    {
        _active.Remove(a);
        // c is null when the case is gone.
        if (c != null) c.Claimed = false;
        CloseBoardCase(a, why);
        WithdrawReport(a);
        Log($"[tasks] #{a.Id} dropped ({why}): {Label(a)}");
    }

    private static void DropAll(string why)
    {
        foreach (var a in _active.ToList()) Drop(a, DivisionCases.ById(a.CaseId), why);
    }

    /// <summary>
    ///     A bonus for extra work; the shift's own assignment pays nothing extra.
    /// </summary>
    private static int PayReward(Assignment a)
    {
        if (a.Mandatory) return 0;
        try
        {
            // The configured reward times one shift's pay, rounded. Example: 0.5 with a pay of 120
            // per shift gives 60 credits. A negative setting pays nothing.
            var amount = Mathf.RoundToInt(Math.Max(0f, Plugin.Cfg.TasksReward.Value) * Payroll.PerShift());
            if (amount <= 0) return 0;
            GameplayController.Instance.AddMoney(amount, true, "assignment bonus");
            return amount;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[tasks] #{a.Id}: could not pay the bonus: {e.Message}");
            return 0;
        }
    }

    // -------------------------------------------------------------- reporting

    private static void ExpectReport(Assignment a)
    {
        // The report key is unique per attempt while Attempts stays under 100. Assignment 7
        // expects 700 first, then 701 after a returned report.
        var report = Reports.Expect(Reports.Kind.Assignment, "Assignment report: " + Label(a),
            a.Id * 100f + a.Attempts);
        if (report == null)
        {
            Log($"[tasks] #{a.Id}: could not queue the assignment report");
            return;
        }

        report.Due = a.DueAt;
        a.ReportId = report.Id;
        // Counted only when a report was actually queued.
        a.Attempts++;
    }

    private static void WithdrawReport(Assignment a)
    {
        var report = Reports.ById(a.ReportId);
        if (report is { Done: false }) Reports.Withdraw(report);
    }

    /// <summary>The report is in the captain's hand, waiting to be read: the deadline no longer runs.</summary>
    private static bool WithCaptain(Assignment a)
    {
        var report = Reports.ById(a.ReportId);
        // Filed but not yet read. A returned report queues a new one, so the deadline runs again.
        return report is { Done: true, ReadAt: < 0f };
    }

    private static Assignment ForReport(Reports.Report r)
    {
        return _active.FirstOrDefault(a => a.ReportId == r.Id);
    }

    /// <summary>Why the report can't be filed yet, in plain language; null when it can.</summary>
    public static string ReportProblem(Reports.Report r)
    {
        var a = ForReport(r);
        if (a == null) return "This assignment is no longer open.";
        if (a.Type == Type.Canvass)
            return a.Asked.Count >= a.Needed
                ? null
                : $"Not ready to file: you've asked {a.Asked.Count} of the {a.Needed} residents on {FloorsText(a)} of {a.Building}.";

        var answer = BoardAnswer(a);
        var missing = new List<string>();
        // A null answer means the board case is gone, so no name is asked for. An empty field, or
        // one still showing the "..." placeholder, fails because it has fewer than two words.
        if (answer != null && answer.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 2)
            missing.Add("who the person is (first and last name, in the case's resolve form on your board)");
        if (!a.Served) missing.Add("that the summons was served (tell them face to face)");
        return missing.Count == 0 ? null : "Not ready to file. Missing: " + string.Join("; ", missing) + ".";
    }

    /// <summary>The cruncher filed the report: keep the player's answer for the captain.</summary>
    public static void OnReportFiled(Reports.Report r)
    {
        var a = ForReport(r);
        if (a == null) return;
        // Kept at filing time, because the board case may be closed before the captain reads the
        // report.
        a.FiledAnswer = a.Type == Type.Summons ? BoardAnswer(a) : null;
        Log($"[tasks] #{a.Id} report filed{(a.FiledAnswer != null ? ", answer \"" + a.FiledAnswer + "\"" : "")}");
    }

    /// <summary>The captain reads the report. Returns the verdict, or null if it isn't one of ours.</summary>
    public static bool? OnReportRead(Reports.Report r)
    {
        var a = ForReport(r);
        if (a == null) return null;
        var division = Employment.Division;

        // A report on the wrong person, or a summons not served, comes back.
        bool right;
        if (a.Type == Type.Canvass)
        {
            right = a.Asked.Count >= a.Needed;
        }
        else
        {
            var target = Arrests.HumanById(a.TargetId);
            // A null FiledAnswer means the board case was gone at filing, and any name is
            // accepted. Otherwise the name must match the target's, ignoring case and surrounding
            // spaces.
            right = a.Served && target != null && (a.FiledAnswer == null ||
                                                   string.Equals(a.FiledAnswer.Trim(), target.GetCitizenName().Trim(),
                                                       StringComparison.OrdinalIgnoreCase));
        }

        Log($"[tasks] #{a.Id} report read by the captain: {(right ? "accepted" : "wrong")}");
        if (right)
        {
            a.DoneAt = SessionData.Instance.gameTime;
            // The next call to Tick runs straight away, and Complete retires the assignment.
            _nextTick = 0;
            return true;
        }

        var c = DivisionCases.ById(a.CaseId);
        // No letter without a division or case, but a new report is still expected.
        if (division != null && c != null) WrongLetter(a, c, division);
        // A returned report keeps the same deadline and queues a fresh report under the next key.
        ExpectReport(a);
        return false;
    }

    // -------------------------------------------------------------- debug

    /// <summary>
    ///     Give the officer a summons for someone a street camera caught recently, so the
    ///     letter and the frame are produced the same way as in play. They follow on the
    ///     mod's next tick.
    /// </summary>
    public static void DebugGiveCctv()
    {
        var division = Employment.Division;
        string message;
        if (!Enabled)
            message = "Assignments are off (Tasks.Enabled or Cases.Enabled).";
        else if (!Employment.Employed || division == null)
            message = "Join a division first.";
        else
        {
            var now = SessionData.Instance.gameTime;
            var pick = DivisionCases.Open(division.companyID)
                .Where(c => !c.Claimed && _active.All(a => a.CaseId != c.Id)).Select(c => (Case: c, Assignment: Plan(c)))
                .FirstOrDefault(x =>
                    x.Assignment is { Type: Type.Summons } &&
                    CctvClue.ForHuman(x.Assignment.TargetId, FrameHours, MaxFramePeople) != null);
            if (pick.Case == null)
                message = "No summons case whose target is on camera in the last day.";
            else
            {
                var assignment = Issue(pick.Case, pick.Assignment, division, now, true);
                message = $"Assignment given: {Label(assignment)}. The letter and the frame come with the next tick.";
            }
        }

        Plugin.Log.LogInfo($"[tasks] debug: {message}");
        Notify(message, InterfaceControls.Icon.document);
    }

    /// <summary>
    ///     Give the officer an assignment on demand, no stalled case needed: stall the first open
    ///     case that fits one and issue it now.
    /// </summary>
    public static void DebugGive()
    {
        var division = Employment.Division;
        string message;
        if (!Enabled)
            message = "Assignments are off (Tasks.Enabled or Cases.Enabled).";
        else if (!Employment.Employed || division == null)
            message = "Join a division first.";
        else if (Extras.Count() >= MaxActive)
            message = $"You already have {Extras.Count()} extra assignment(s); the limit is {MaxActive}.";
        else
        {
            var now = SessionData.Instance.gameTime;
            var pick = Candidates(division, Pool.Stalled).FirstOrDefault();
            if (pick.Case == null)
            {
                pick = DivisionCases.Open(division.companyID).Where(c => !c.Claimed)
                    .Select(c => (Case: c, Assignment: Plan(c))).FirstOrDefault(x => x.Assignment != null);
                if (pick.Case != null) DivisionCases.ForceStall(pick.Case, now);
            }

            if (pick.Case == null)
                message = "No case in your division fits an assignment.";
            else
            {
                var a = Issue(pick.Case, pick.Assignment, division, now, false);
                message = $"Assignment given: {Label(a)}.";
            }
        }

        Plugin.Log.LogInfo($"[tasks] debug: {message}");
        Notify(message, InterfaceControls.Icon.document);
    }

    /// <summary>Mark the first open assignment done, for testing.</summary>
    public static void DebugComplete()
    {
        var a = _active.FirstOrDefault(x => !x.Done);
        string message;
        if (a == null)
            message = "No assignment to complete.";
        else
        {
            // The report is withdrawn, so nothing is left waiting on the captain.
            WithdrawReport(a);
            a.DoneAt = SessionData.Instance.gameTime;
            message = $"Assignment marked done: {Label(a)}.";
            _nextTick = 0; // let the next tick retire it
        }

        Plugin.Log.LogInfo($"[tasks] debug: {message}");
        Notify(message, InterfaceControls.Icon.text);
    }

    // -------------------------------------------------------------- candidates

    /// <summary>Which of the division's open cases to draw from, by what's wrong with them.</summary>
    private enum Pool
    {
        Stalled,
        Setbacks,
        Any
    }

    private static IEnumerable<(DivisionCases.Case Case, Assignment Assignment)> Candidates(Company division, Pool pool)
    {
        // Skips cases already claimed, and cases that already carry one of our assignments.
        var open = DivisionCases.Open(division.companyID).Where(c =>
            !c.Claimed && _active.All(a => a.CaseId != c.Id));
        // Stalled cases by how long they've been stalled, cases with setbacks by how many,
        // the rest by how little progress they've made.
        var order = pool switch
        {
            Pool.Stalled => open.Where(c => c.IsStalled).OrderBy(c => c.StalledAt),
            Pool.Setbacks => open.Where(c => !c.IsStalled && c.Setbacks >= 1)
                .OrderByDescending(c => c.Setbacks)
                .ThenBy(c => c.Id),
            _ => open.Where(c => !c.IsStalled && c.Setbacks < 1)
                .OrderBy(c => c.Progress)
                .ThenBy(c => c.OpenedAt)
        };

        // The query runs to a list before Plan is called; cases Plan turns down are passed over.
        foreach (var c in order.ToList())
        {
            var a = Plan(c);
            if (a != null) yield return (c, a);
        }
    }

    /// <summary>
    ///     Turn a case into the errand it needs: a summons when the target is a real
    ///     person alive in the city, otherwise a canvass of the building around the site.
    ///     Null when the case has nothing to ask of an officer.
    /// </summary>
    private static Assignment Plan(DivisionCases.Case c)
    {
        var city = CityData.Instance;
        if (city == null) return null;

        switch (c.Kind)
        {
            // SUMMONS: the subject is a living civilian, not an enforcer, and nobody
            // else already has them summonsed.
            case DivisionCases.Kind.MissingPerson or DivisionCases.Kind.Fraud or DivisionCases.Kind.Assault:
            {
                // For fraud, the person summoned is the company's owner, not the case's human.
                var target = c.Kind == DivisionCases.Kind.Fraud ? Director(c.CompanyId) : Arrests.HumanById(c.HumanId);
                if (!Alive(target) || target.isEnforcer) return null;
                // At most one open summons per person.
                if (_active.Any(a => a.Type == Type.Summons && a.TargetId == target.humanID)) return null;
                return new Assignment
                {
                    Type = Type.Summons, TargetId = target.humanID,
                    AddressId = c.AddressId, Place = SummonsPlace(c)
                };
            }
            default:
            {
                if (c.AddressId < 0 || city.addressDictionary == null ||
                    !city.addressDictionary.TryGetValue(c.AddressId, out var address) ||
                    address?.building == null || address.floor == null)
                    return null;
                var building = address.building;
                // At most one canvass per building.
                if (_active.Any(a => a.Type == Type.Canvass && a.BuildingId == building.buildingID)) return null;

                var (floors, people, needed) = CanvassPeople(address);
                // Nobody else lives in the building, so there is no canvass for this case.
                if (people.Count == 0) return null;

                // A vandalised business is named after the company.
                var place = c.Kind == DivisionCases.Kind.Vandalism
                    ? (CompanyName(c.CompanyId) ?? ShortPlace(address))
                    : ShortPlace(address);
                return new Assignment
                {
                    Type = Type.Canvass, AddressId = address.id, BuildingId = building.buildingID,
                    Place = place,
                    Building = string.IsNullOrEmpty(building.name) ? place : building.name,
                    Floors = floors,
                    Eligible = people.Select(h => h.humanID).ToList(), Needed = needed
                };
            }
        }
    }

    /// <summary>The place a summons points at, in the words the letter uses: "missing person, Longhill Avenue", not the case title.</summary>
    private static string SummonsPlace(DivisionCases.Case c)
    {
        // The place is whatever follows the first ", " in the case's short title, so "X, Y" gives
        // "assault, Y". A missing person is placed by the street of their home instead.
        var at = c.Short.IndexOf(", ", StringComparison.Ordinal);
        var rest = at >= 0 ? c.Short.Substring(at + 2) : "";
        return c.Kind switch
        {
            DivisionCases.Kind.MissingPerson => Anchors.StreetOf(Arrests.HumanById(c.HumanId)?.home) is { } miss
                ? "missing person, " + miss
                : "missing person",
            DivisionCases.Kind.Assault => rest.Length > 0 ? "assault, " + rest : "assault",
            _ => rest.Length > 0 ? "fraud, " + rest : "fraud"
        };
    }

    /// <summary>
    ///     The residents of the site's floor, and of the floors around it until there are
    ///     enough; the count to ask is at most <see cref="MaxCanvass" />, and the pool is
    ///     widened to about twice that so the officer still has a choice.
    /// </summary>
    private static (List<int> Floors, List<Human> People, int Needed) CanvassPeople(NewAddress address)
    {
        var building = address.building;
        var start = address.floor.floor;
        var byFloor = new Dictionary<int, List<Human>>();
        var directory = CityData.Instance?.citizenDirectory;
        if (directory != null)
            foreach (var candidate in directory)
            {
                if (!Alive(candidate)) continue;
                var home = candidate.home;
                // The site's own household never enters the pool, whatever the case kind.
                if (home?.building == null || home.floor == null || home.id == address.id) continue;
                if (home.building.buildingID != building.buildingID) continue;
                if (!byFloor.TryGetValue(home.floor.floor, out var group))
                    byFloor[home.floor.floor] = group = [];
                group.Add(candidate);
            }

        var floors = new List<int>();
        var people = new List<Human>();
        void Add(int f)
        {
            if (floors.Contains(f)) return;
            floors.Add(f);
            if (byFloor.TryGetValue(f, out var group)) people.AddRange(group);
        }

        Add(start);
        // The walk is bounded by the lowest and highest floors that have residents. The site floor
        // is always inside those bounds, even when nobody else lives on it.
        var lowest = byFloor.Count == 0 ? start : Math.Min(start, byFloor.Keys.Min());
        var highest = byFloor.Count == 0 ? start : Math.Max(start, byFloor.Keys.Max());
        // First pass: add the floor one step above, then the one below, until at least MinCanvass
        // = 4 residents are in or the floors with residents run out. Example: the site is on
        // floor 3, with 1 other resident on 3, 2 on floor 4 and 2 on floor 2. Step 1 adds floor 4
        // (3 people), then floor 2 (5 people), and the loop stops.
        for (var step = 1; people.Count < MinCanvass && (start + step <= highest || start - step >= lowest); step++)
        {
            if (start + step <= highest) Add(start + step);
            if (people.Count < MinCanvass && start - step >= lowest) Add(start - step);
        }

        // Then widen the pool to about twice the count asked.
        var share = Math.Min(people.Count, MaxCanvass);
        // The second pass starts again at step 1. Add skips floors already in, so it first walks
        // over them again. Step 1 always runs on both sides. After that, floors are added until
        // the pool holds twice the count (10 in the example) or the floors run out. One more floor
        // can push the pool well past twice the count.
        for (var step = 1;
             (step == 1 || people.Count < share * 2) && (start + step <= highest || start - step >= lowest);
             step++)
        {
            if (start + step <= highest) Add(start + step);
            if (step == 1 || people.Count < share * 2)
                if (start - step >= lowest)
                    Add(start - step);
        }

        // Floors with no residents were added on the way out. Only the site's own floor stays when
        // it is empty, so FloorsText names only floors where someone in Eligible lives.
        floors.RemoveAll(f => f != start && !byFloor.ContainsKey(f));
        floors.Sort();
        return (floors, people, share);
    }

    public static string PeopleText(Assignment a)
    {
        // "all" when the pool is no bigger than the count, so every eligible resident has to be
        // asked.
        return a.Eligible.Count <= a.Needed
            ? (a.Needed == 1 ? "the one resident" : $"all {a.Needed} residents")
            : (a.Needed == 1 ? "any one resident" : $"any {a.Needed} residents");
    }

    /// <summary>
    ///     A living citizen who isn't the player.
    /// </summary>
    private static bool Alive(Human h)
    {
        return h != null && !h.isPlayer && !h.isDead && !h.removedFromWorld;
    }

    internal static Company CompanyById(int companyId)
    {
        var list = CityData.Instance?.companyDirectory;
        if (list == null || companyId < 0) return null;
        foreach (var c in list)
            if (c != null && c.companyID == companyId)
                return c;

        return null;
    }

    private static string CompanyName(int companyId)
    {
        var name = CompanyById(companyId)?.name;
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>The owner of a company: the director, else any living owner on the roster.</summary>
    private static Human Director(int companyId)
    {
        var company = CompanyById(companyId);
        if (company == null) return null;
        if (Alive(company.director)) return company.director;
        if (company.companyRoster != null)
            foreach (var o in company.companyRoster)
                if (o != null && o.isOwner && Alive(o.employee))
                    return o.employee;

        return null;
    }

    /// <summary>"Longhill Avenue, 12" or "Apartment 204", for speech marks and the chat.</summary>
    private static string ShortPlace(NewAddress address)
    {
        var name = address.name ?? "";
        // A residence whose name starts with a digit reads as a flat number: "204" becomes
        // "Apartment 204".
        if (address.residence != null && name.Length > 0 && char.IsDigit(name[0])) return "Apartment " + name;
        return name.Length > 0 ? name : MailLinks.AddressName(address);
    }

    private static void Notify(string text, InterfaceControls.Icon icon)
    {
        GameMessage.Broadcast(text, InterfaceController.GameMessageType.notification, icon);
    }

    internal static void Log(string text)
    {
        // Detail: info with debug logging on, otherwise debug.
        if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo(text);
        else Plugin.Log.LogDebug(text);
    }

    /// <summary>The lead's owner if they're alive and a colleague.</summary>
    private static Human NudgeOwner(Assignment a, DivisionCases.Case c)
    {
        var owner = Arrests.HumanById(c.OwnerId >= 0 ? c.OwnerId : a.ColleagueId);
        return owner != null && !owner.isDead && CaptainCalls.IsColleague(owner) ? owner : null;
    }

    private static void ScheduleNudge(Assignment a, DivisionCases.Case c, float now)
    {
        var owner = NudgeOwner(a, c);
        if (owner == null) return;
        // Only when the owner is a living colleague, and their regard drops at once.
        a.NudgeBy = now + NudgeHours;
        Colleagues.Event(owner.humanID, Colleagues.Kind.TaskLate, -1f);
        Log(
            $"[tasks] #{a.Id}: {owner.GetCitizenName()} will come and ask about it (or write by {Shifts.Clock(a.NudgeBy)})");
    }

    /// <summary>How the colleague opens when they've come to ask after a lead that's overdue.</summary>
    private static string NudgeOpening(Assignment a, Human owner)
    {
        var summons = a.Type == Type.Summons;
        if (TaskTalk.Gruff(owner))
            return summons
                ? "Well? Did you track them down or not?"
                : "Well? Did anyone at " + a.Building + " see anything, or not?";
        if (TaskTalk.Nervous(owner))
            return summons
                ? "Sorry, I just... did you track them down? I can't do anything until you do."
                : "Sorry to bother you. Did anyone at " + a.Building + " tell you anything?";
        return summons
            ? "So, did you track them down?"
            : "So, how did it go at " + a.Building + "? Anyone see anything?";
    }

    /// <summary>
    ///     The assignment the colleague who came to talk is asking about, if they came for that.
    /// </summary>
    public static Assignment NudgeFor(Human who)
    {
        // Only while the colleague is still in the approach that brought them.
        if (who == null || _nudgeTalkId < 0 || !CitizenContact.Approach.CameToTalk(who) ) return null;
        return _active.FirstOrDefault(a => a.Id == _nudgeTalkId && !a.Done);
    }

    /// <summary>The colleague's letter about the overdue lead.</summary>
    private static void NudgeLetter(Assignment a, DivisionCases.Case c, Human owner)
    {
        var what = CaseMail.Cap(SafeLinked(c));
        var body = TaskTalk.Gruff(owner)
            ? what + ". I'm still waiting on you. Any day now."
            : TaskTalk.Nervous(owner)
                ? "Sorry to bother you, it's about " + SafeLinked(c) +
                  ". Is there any news? I can't do much until your part is in."
                : "Any news on " + SafeLinked(c) + "? I can't move until your part is in. Thanks.";
        WarrantMail.Letter(owner, body, what.ToUpperInvariant(), owner.GetCitizenName(),
            $"colleague nudge #{a.Id}");
    }

    /// <summary>Debug: bring a colleague over about the open lead now.</summary>
    public static void DebugNudge()
    {
        var now = SessionData.Instance.gameTime;
        var a = _active.Where(x => !x.Done).Select(x => (A: x, C: DivisionCases.ById(x.CaseId))).Where(x => x.C != null)
            .Select(x => (x.A, x.C, Owner: NudgeOwner(x.A, x.C))).FirstOrDefault(x => x.Owner != null);
        string message;
        if (a.A == null)
            message = "No open assignment with a colleague to ask about it.";
        else if (_nudgeVisit != null || CitizenContact.Approach.Busy)
            message = "Someone is already on the way to you.";
        else
        {
            var assignment = a.A;
            var id = assignment.Id;
            // On arrival, the talk is tied to this assignment and its pending nudge is cancelled.
            // On failure, only the visit is cleared.
            _nudgeVisit = CitizenContact.Approach.Start(a.Owner, NudgeOpening(assignment, a.Owner),
                $"colleague nudge #{id} [debug]", v =>
                {
                    _nudgeVisit = null;
                    _nudgeTalkId = id;
                    assignment.NudgeBy = -1f;
                }, _ => _nudgeVisit = null, 2f, 10, false, true, 3f, 0f);
            message = _nudgeVisit == null
                ? a.Owner.GetCitizenName() + " can't come now (asleep, busy or no AI)."
                : a.Owner.GetCitizenName() + " is coming to ask about " + Label(assignment) + ".";
        }

        Plugin.Log.LogInfo($"[tasks] debug: {message}");
        Notify(message, InterfaceControls.Icon.document);
    }

    /// <summary>The letter that hands the assignment out.</summary>
    private static void IssueLetter(Assignment a, DivisionCases.Case c, Company division)
    {
        var chief = division.director;
        // The captain writes in their own voice.
        var voice = CaptainVoice.Of(chief);
        // Without a director the letter comes from the default sender. With neither, no letter is
        // sent, but the assignment stands.
        var sender = chief ?? WarrantMail.Sender();
        if (sender == null) return;
        var officer = Colleague(a);
        var what = SafeLinked(c);
        var subject = CaseMail.Cap(what);
        var body = CaptainVoice.Pick(voice, // formal
            [
                $"{officer}'s case, {what}, needs a hand. I'm putting you on part of it.",
                $"I need you on a piece of {what}. It's {officer}'s case."
            ],
            // basic
            [subject + ". " + officer + " is stuck. You're on it.", subject + " needs moving. You'll help " + officer + "."],
            // progressive
            [
                $"Could you give {officer} a hand? {subject} has hit a wall.",
                officer + " could use your help with " + what + ". I'd appreciate it."
            ],
            // anxious
            [
                subject + " is going nowhere and I need it moving. Please give " + officer + " a hand.",
                $"I'm worried about {what}. {officer} needs help, and you're it."
            ],
            // formal report
            [$"Assignment: support on {what}. Lead officer: {officer}.", $"You are assigned to assist {officer} on {what}."],
            // comic
            [
                officer + " has been staring at " + what + " so long the file is staring back. Go help.",
                $"Good news: you get to help {officer} with {what}. Try to look thrilled."
            ]);
        body = CaseMail.Cap(body);
        var lines = new List<string>();
        if (a.Type == Type.Summons)
            lines.AddRange(SummonsLines(a, c));
        else
            lines.AddRange(CanvassLines(a, c));
        if (a.Mandatory)
            lines.Add(
                $"This is your work for the shift: the assignment report stands in for your shift report. " +
                $"You have this shift and the next one, so by {Shifts.Day(a.DueAt)}, {Shifts.Clock(a.DueAt)}. " +
                "A murder on your shift moves that back.");
        else
            lines.Add($"Due by {Shifts.Day(a.DueAt)}, {Shifts.Clock(a.DueAt)}.");
        lines.Add(CaptainVoice.Pick(voice,
            ["Report back when it's done."],
            ["Get it done."],
            ["Thank you. Tell me if anything comes up."],
            ["Please don't let this one slip."],
            ["Completion will be noted on the case file."],
            ["Fame and glory await. Mostly paperwork."]));
        WarrantMail.Letter(sender, body, "ASSIGNMENT", MailLinks.CaptainSignature(chief, division),
            $"assignment letter #{a.Id}", lines);
    }

    /// <summary>A summons' lines: who they are, where they are believed to be, what to do.</summary>
    private static IEnumerable<string> SummonsLines(Assignment a, DivisionCases.Case c)
    {
        var target = Arrests.HumanById(a.TargetId);
        // With a printout on the desk, the letter describes the person as the frame shows them.
        var frameInHand = a.PrintoutId >= 0;
        var who = target == null ? "" : Describe(target, frameInHand);
        var description = who.Length > 0 ? CaseMail.Cap(who) + "." : "We don't have much of a description.";
        var asTheyAre = frameInHand ? ("From the frame: " + description) : ("Description: " + description);
        switch (c.Kind)
        {
            case DivisionCases.Kind.MissingPerson:
                yield return
                    "The missing person has been seen around town since the report. We need them to come in and close the file.";
                yield return asTheyAre;
                var on = target?.home?.building?.street;
                // Not given when there is a frame; the camera's place stands in for it.
                if (on != null && !frameInHand) yield return "Last seen around " + MailLinks.Street(on, on.name) + ".";
                break;
            case DivisionCases.Kind.Assault:
                yield return
                    "We still have no statement from the victim of the assault. Find them and get them to come in.";
                yield return asTheyAre;
                var where = StreetById(c.StreetId);
                if (where != null) yield return "It happened on " + MailLinks.Street(where, where.name) + "; they live around there.";
                break;
            default:
                var office = CompanyById(c.CompanyId);
                var firm = office?.address != null ? MailLinks.Address(office.address, office.name) : office?.name ?? "the company";
                yield return "Someone senior at " + firm +
                             " has questions to answer about the fraud. We want a statement.";
                yield return asTheyAre;
                break;
        }

        if (frameInHand)
        {
            yield return
                $"We have no photo on file, but a camera at {a.FramePlace} caught them on {Shifts.Day(a.FrameAt)} at {Shifts.Clock(a.FrameAt)}. " +
                "The printout is on your desk.";
            // The tell is named only for a frame with more than one person.
            if (a.FramePeople > 1 && a.FrameHint.Length > 0)
                yield return $"There are {a.FramePeople} people in the frame. Yours is {a.FrameHint}.";
            yield return
                "Start where the camera is: someone there may know them. When you find them, serve the summons face to face, put their name in the case, and file the assignment report at a division cruncher.";
        }
        else
            yield return
                "A photo is pinned to the case on your board: ask around. When you find them, serve the summons face to face, put their name in the case, and file the assignment report at a division cruncher.";
    }

    /// <summary>A description in words: height, build and hair; with eyes and job unless it's from a camera frame.</summary>
    internal static string Describe(Human h, bool fromFrame = false)
    {
        var parts = new List<string>();
        try
        {
            var d = h.descriptors;
            if (d == null) return "";
            parts.Add(Word(d.height.ToString()));
            parts.Add(Word(d.build.ToString()));
            var colour = Word(d.hairColourCategory.ToString());
            var hair = d.hairType.ToString().ToLowerInvariant();
            // Bald replaces both the hair type and the colour.
            if (hair == "bald")
                parts.Add(Word("bald"));
            else
                parts.Add((Word(hair) + " " + colour).Trim());
            // From a frame only height, build and hair are given; eyes and job are left out.
            if (fromFrame) 
                return string.Join(", ",
                    parts.Where(p => !string.IsNullOrWhiteSpace(p)));

            parts.Add(Word(d.eyeColour.ToString()));
            if (h.job?.preset != null)
            {
                var job = DdsStrings.Get("jobs", h.job.preset.name);
                if (!string.IsNullOrWhiteSpace(job)) parts.Add("works as " + Article(job));
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[tasks] description of {h.GetCitizenName()}: {e.Message}");
        }

        parts.RemoveAll(string.IsNullOrWhiteSpace);
        return string.Join(", ", parts);
    }

    /// <summary>
    ///     What tells the target apart from the others in the frame, in the letter's words:
    ///     height, build, baldness or hair colour. Null when nothing does.
    /// </summary>
    internal static string Tell(Human target, List<Human> others)
    {
        if (target.descriptors == null) return null;
        // Traits are checked in order: height, build, baldness, hair colour. The first one nobody
        // else in the frame shares wins. If any other person has no descriptors, nothing tells the
        // target apart.
        var height = Word(target.descriptors.height.ToString());
        var build = Word(target.descriptors.build.ToString());
        // "average" tells nobody apart.
        if (!height.Contains("average") && All(d => d.height, target.descriptors)) return "the " + height + " one";
        if (!build.Contains("average") && All(d => d.build, target.descriptors)) return "the " + build + " one";
        if (target.descriptors.hairType.ToString().ToLowerInvariant() == "bald")
        {
            // A bald target with another bald person in the frame has no tell; hair colour isn't
            // tried.
            if (!others.All(o => o.descriptors != null && o.descriptors.hairType.ToString().ToLowerInvariant() != "bald")) return null;
            return "the bald one";
        }

        var colour = Word(target.descriptors.hairColourCategory.ToString());
        // Colour words that already contain "hair" aren't followed by another "hair".
        if (All(d => d.hairColourCategory, target.descriptors))
            return colour.Contains("hair")
                ? $"the one with {colour}"
                : $"the one with {colour} hair";

        return null;

        bool All<T>(System.Func<Descriptors, T> get, Descriptors d)
        {
            return others.All(o => o.descriptors != null && !Equals(get(o.descriptors), get(d)));
        }
    }

    /// <summary>The dictionary word for a descriptor, or the key itself.</summary>
    private static string Word(string key)
    {
        var lower = key.ToLowerInvariant();
        var word = "";
        try
        {
            word = DdsStrings.Get("descriptors", lower);
        }
        catch
        {
            // Fall back to the key.
        }

        // A missing or blank dictionary word falls back to the lower-case key.
        return string.IsNullOrWhiteSpace(word) ? lower : word;
    }

    /// <summary>The noun with "a" or "an".</summary>
    private static string Article(string noun)
    {
        noun = noun.Trim().ToLowerInvariant();
        // An empty noun gets "a ".
        return ("aeiou".IndexOf(noun.Length > 0 ? noun[0] : 'x') >= 0 ? "an " : "a ") + noun;
    }

    private static StreetController StreetById(int id)
    {
        var list = CityData.Instance?.streetDirectory;
        if (list == null || id < 0) return null;
        foreach (var s in list)
            if (s != null && s.streetID == id)
                return s;

        return null;
    }

    /// <summary>The case's title for speech marks, but never the missing person's name: the officer hasn't been told it.</summary>
    private static string SafeLinked(DivisionCases.Case c)
    {
        if (c.Kind != DivisionCases.Kind.MissingPerson || DivisionCases.NameHidden(c)) return CaseMail.Linked(c);
        var street = DivisionCases.HiddenStreet(c);
        return street == null ? "a missing person case" : "the missing person case on " + street;
    }

    /// <summary>A canvass' lines: where to knock and what to ask.</summary>
    private static IEnumerable<string> CanvassLines(Assignment a, DivisionCases.Case c)
    {
        var city = CityData.Instance;
        NewAddress address = null;
        if (a.AddressId >= 0) city?.addressDictionary?.TryGetValue(a.AddressId, out address);
        var at = address == null ? a.Place : MailLinks.Address(address, a.Place);
        var who = PeopleText(a);
        var where = a.Building + ", " + FloorsText(a);
        switch (c.Kind)
        {
            case DivisionCases.Kind.Noise:
                yield return $"Knock on doors on {where} and ask {who} what they've heard from {at}.";
                break;
            case DivisionCases.Kind.Vandalism:
                yield return $"Knock on doors on {where} and ask {who} whether they saw anything at {at}.";
                break;
            case DivisionCases.Kind.MissingPerson:
                yield return
                    $"Knock on doors on {where} and ask {who} when they last saw {Missing(c)} from {at}.";
                break;
            default:
                yield return $"Knock on doors on {where} and ask {who} whether they saw anything around {at}.";
                break;
        }

        if (c.Kind != DivisionCases.Kind.Vandalism) yield return "Not the household at " + at + " itself.";
        yield return
            "The case is on your board. When you've asked enough of them, file the assignment report at a division cruncher.";
    }

    private static string Missing(DivisionCases.Case c)
    {
        var human = Arrests.HumanById(c.HumanId);
        return human == null ? "the missing person" : MailLinks.Name(human);
    }

    /// <summary>The captain's thanks when the assignment is done.</summary>
    private static void DoneLetter(Assignment a, DivisionCases.Case c, Company division, int reward)
    {
        var chief = division.director;
        var voice = CaptainVoice.Of(chief);
        var sender = chief ?? WarrantMail.Sender();
        if (sender == null) return;
        var errand = a.Type == Type.Summons ? "the summons" : "the canvass";
        var thanks = CaptainVoice.Pick(voice, // formal
            ["Good work on " + errand + ".", "Thanks for handling " + errand + "."],
            // basic
            [CaseMail.Cap(errand) + ". Done. Good.", "Done right. Noted."],
            // progressive
            ["Thank you for " + errand + ", really. That made a difference.", "You came through. Thank you."],
            // anxious
            ["Oh, thank goodness. One less thing.", CaseMail.Cap(errand) + " is done? What a relief."],
            // formal report
            ["Assignment complete: " + errand + ". Noted on the case file.", "Assignment completed within the deadline. Noted."],
            // comic
            [CaseMail.Cap(errand) + ", done. I may have to start trusting you.", "Done already? Don't let it go to your head."]);
        var officer = Colleague(a);
        var what = SafeLinked(c);
        var lines = new List<string>();
        lines.Add(c.Closed
            ? $"That was the last piece: {officer} closed {what}."
            : $"{officer} is moving on {what} again.");
        if (reward > 0)
            lines.Add($"A bonus of Cr {reward} has been paid to you for it.");
        WarrantMail.Letter(sender, thanks, "ASSIGNMENT DONE", MailLinks.CaptainSignature(chief, division),
            $"assignment done letter #{a.Id}",
            lines);
    }

    /// <summary>The withdrawal letter, in the captain's usual voice.</summary>
    private static void ExpiredLetter(Assignment a, DivisionCases.Case c, Company division)
    {
        var chief = division.director;
        var voice = CaptainVoice.Of(chief);
        var sender = chief ?? WarrantMail.Sender();
        if (sender == null) return;
        var officer = Colleague(a);
        var what = SafeLinked(c);
        var withdrawn = CaptainVoice.Pick(voice, // formal
            [
                $"I'm taking {what} back. {officer} will carry on without you.",
                $"Your part of {what} is overdue. It goes back to {officer}."
            ],
            // basic
            [$"Too slow. {What(what)} goes back to {officer}.", $"Out of time. {officer} has {what} back."],
            // progressive
            [
                $"I've given {what} back to {officer}. I know you're busy, but I was counting on you.",
                $"No harm done, but {what} goes back to {officer} now."
            ],
            // anxious
            [
                $"I couldn't wait any longer. {What(what)} is back with {officer}.",
                $"I waited, and waited. {officer} has {what} again."
            ],
            // formal report
            [
                $"The deadline on your assignment has passed. {What(what)} is returned to {officer}.",
                "Assignment withdrawn: deadline exceeded. Lead returns to " + officer + "."
            ],
            // comic
            [
                $"Three days, detective. Even the file got bored. {What(what)} is back with {officer}.",
                $"The clock ran out, detective. {What(what)} is back with {officer}. The coffee's still warm, at least."
            ]);
        WarrantMail.Letter(sender, withdrawn, "ASSIGNMENT WITHDRAWN", MailLinks.CaptainSignature(chief, division),
            $"assignment withdrawn letter #{a.Id}");
    }

    /// <summary>The report came back: the wrong person was named, or the summons wasn't served.</summary>
    private static void WrongLetter(Assignment a, DivisionCases.Case c, Company division)
    {
        var chief = division.director;
        var voice = CaptainVoice.Of(chief);
        var sender = chief ?? WarrantMail.Sender();
        if (sender == null) return;
        var why = a.Type == Type.Summons && !a.Served
            ? "The summons was never served."
            : "That's not the right person.";
        var wrong = CaptainVoice.Pick(voice, // formal
            [$"I read your report. {why} Check again and file a new one."],
            // basic
            [why + " Again."],
            // progressive
            ["Thanks for the report, but " + why.ToLowerInvariant() + " Have another look; you're close."],
            // anxious
            [why + " Please check again, I can't send this upstairs."],
            // formal report
            ["Report returned. " + why + " Correct and refile."],
            // comic
            ["Lovely report. One problem: " + why.ToLowerInvariant() + " Try again."]);
        var lines = new List<string>();
        lines.Add($"Due by {Shifts.Day(a.DueAt)}, {Shifts.Clock(a.DueAt)}, same as before.");
        WarrantMail.Letter(sender, wrong, "ASSIGNMENT", MailLinks.CaptainSignature(chief, division),
            $"assignment returned letter #{a.Id}", lines);
    }

    /// <summary>The overdue letter, and the colleague coming to ask about it.</summary>
    private static void OverdueLetters(Assignment a, DivisionCases.Case c, Company division)
    {
        var chief = division.director;
        var voice = CaptainVoice.Of(chief);
        var sender = chief ?? WarrantMail.Sender();
        var what = SafeLinked(c);
        var officer = Colleague(a);
        // Computed after Overdue is set, so the date includes the grace shift.
        var due = MandatoryDue(a, SessionData.Instance.gameTime);
        var when = Shifts.Day(due) + ", " + Shifts.Clock(due);
        if (sender != null)
        {
            var body = CaptainVoice.Pick(voice, // formal
                    [
                        $"Your part of {what} is overdue. {officer} is waiting on you. " +
                        "Until it's done, you get nothing new from me."
                    ],
                    // basic
                    ["Overdue: your part of " + what + ". Finish it. Nothing else until you do."],
                    // progressive
                    [
                        $"I know things pile up, but your part of {what} is overdue, and {officer} is stuck " +
                        "without it. Let's get it done before anything else."
                    ],
                    // anxious
                    [
                        $"Your part of {what} is overdue. {officer} keeps asking me about it and I " +
                        "don't know what to say. Please, finish it first."
                    ],
                    // formal report
                    [
                        $"Your assignment on {what} has passed its deadline. No further assignments " +
                        "will be issued until it is completed."
                    ],
                    // comic
                    [
                        $"Your part of {what} is overdue. {officer} has started leaving notes on my " +
                        "desk. Nothing new for you until it's done."
                    ]
                );
            var notes = new List<string>();

            notes.Add("Last chance: by " + when + ". After that I take it back, and it goes on your record.");
            WarrantMail.Letter(sender, body, "ASSIGNMENT OVERDUE", MailLinks.CaptainSignature(chief, division),
                $"assignment overdue letter #{a.Id}", notes);
        }

        // The colleague will come and ask about it.
        ScheduleNudge(a, c, SessionData.Instance.gameTime);
    }

    private static string TakenAwayText(Assignment a, DivisionCases.Case c)
    {
        var what = SafeLinked(c);
        var officer = Colleague(a);
        return CaptainVoice.Pick(
            // formal
            [$"your part of {what} was overdue and stayed that way. I've given it back to {officer}."],
            // basic
            [$"your part of {what}: overdue, then ignored. {officer} has it back."],
            // progressive
            [$"I waited as long as I could on your part of {what}. It's back with {officer} now."],
            // anxious
            [
                $"I couldn't hold your part of {what} any longer. {officer} has it back, and upstairs noticed."
            ],
            // formal report
            [
                $"your assignment on {what} remained incomplete past the final deadline. It has been returned to {officer}."
            ],
            // comic
            [$"your part of {what} has been overdue so long it qualified for a pension. {officer} has it back."]
        );
    }

    /// <summary>The case's title, capitalised where it comes first.</summary>
    private static string What(string s)
    {
        return CaseMail.Cap(s);
    }

    private static string Colleague(Assignment a)
    {
        var h = Arrests.HumanById(a.ColleagueId);
        return h == null ? "the division" : MailLinks.Name(h);
    }

    // -------------------------------------------------------------- summons visits

    /// <summary>One expected visit to the division office, kept in the save; it lasts at most <see cref="FrameHours" />.</summary>
    public sealed class Visit
    {
        public int HumanId { get; set; } = -1;
        public int CaseId { get; set; } = -1;
        public int DivisionId { get; set; } = -1;
        public float From { get; set; }
        public float Until { get; set; }
        public int Tries { get; set; }
    }

    private static List<Visit> _visits = [];

    // The goal each expected visitor was given, to see whether it's still on their list.
    private static readonly Dictionary<int, NewAIGoal> _visitGoals = [];

    private const string VisitGoalName = "DetectiveRoutineSummonsVisit";

    /// <summary>Priority of the visit goal.</summary>
    private const int VisitPriority = 7;

    /// <summary>How often a lost goal is given again before the visit is given up.</summary>
    private const int MaxTries = 8;

    private static AIGoalPreset _visitPreset;
    private static bool _visitPresetFailed;

    private static void ScheduleVisit(Assignment a, float now)
    {
        // One visit per person; serving them again adds nothing.
        if (a.TargetId < 0 || _visits.Any(v => v.HumanId == a.TargetId)) return;
        // The visitor sets off an hour after being served and has until 24 hours after it to
        // arrive.
        _visits.Add(new Visit
        {
            HumanId = a.TargetId, CaseId = a.CaseId, DivisionId = a.DivisionId,
            From = now + 1f, Until = now + FrameHours
        });
        Log(
            $"[tasks] summons visit planned: {DivisionCases.NameOf(a.TargetId)} should go to the division office by {Shifts.Day(now + FrameHours)} {Shifts.Clock(now + FrameHours)}");
    }

    private static void TickVisits(float now)
    {
        if (_visits.Count == 0) return;
        // Turning visits off ends the pending ones and takes their goals off the people.
        if (!Plugin.Cfg.TasksSummonsVisit.Value)
        {
            foreach (var v in _visits.ToList()) EndVisit(v, "summons visits are off");
            return;
        }

        foreach (var v in _visits.ToList())
            try
            {
                TickVisit(v, now);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[tasks] summons visit of {DivisionCases.NameOf(v.HumanId)}: {e.Message}");
                // A visit that throws is ended, so it doesn't fail again on every tick.
                EndVisit(v, "error");
            }
    }

    private static void TickVisit(Visit v, float now)
    {
        var h = Arrests.HumanById(v.HumanId);
        var department = DivisionCases.DivisionById(v.DivisionId);
        var office = department?.address;
        if (h == null || h.isDead || h.removedFromWorld || h.ai == null || office == null)
        {
            EndVisit(v, "no longer possible");
            return;
        }

        if (now >= v.Until)
        {
            EndVisit(v, "never made it");
            return;
        }

        if (now < v.From) return;

        if (Arrived(h, office, out var where))
        {
            var c = DivisionCases.ById(v.CaseId);
            Log($"[tasks] summons visit: {h.GetCitizenName()} arrived at {where} ({Shifts.Clock(now)})");
            Fingerprints.Book(h);
            // The case is helped only while it is open; the booking happens either way.
            if (c is { Closed: false })
                DivisionCases.Help(c, 1, false, now, "summoned person came in");
            EndVisit(v, null);
            return;
        }

        // Still on their way with the goal we gave them.
        AIGoalPreset preset;
        // The goal we gave is still on their list, so they are on their way.
        if (_visitGoals.TryGetValue(v.HumanId, out var goal) && HasVisitGoal(h.ai, goal)) return;

        // A goal that lapsed on its own (cancelAfterTime) or was dropped is given again, up to 8
        // times, before the visit ends.
        if (v.Tries >= MaxTries)
        {
            EndVisit(v, $"goal lost {v.Tries} times");
            return;
        }

        preset = VisitPreset();
        if (preset == null)
        {
            EndVisit(v, "no goal preset");
            return;
        }

        // Counted before the game is asked, so a refused goal still uses a try.
        v.Tries++;
        goal = h.ai.CreateNewGoal(preset, 0f, 0f, null, null, office, null, null, -2);
        if (goal == null)
        {
            Log($"[tasks] summons visit: the game refused the goal for {h.GetCitizenName()}");
            // Refused: the visit stays, and the next tick tries again.
            return;
        }

        _visitGoals[v.HumanId] = goal;

        var current = h.ai.currentGoal;
        Log(
            $"[tasks] summons visit: {h.GetCitizenName()} sent to {office.name} (try {v.Tries}, goal priority {goal.priority:0.#}, " +
            $"current goal {current?.preset?.name ?? $"none"} {current?.priority ?? 0:0.#}, office public {department.publicFacing})");
    }

    /// <summary>Arrived: either at the department's address, or inside its building.</summary>
    private static bool Arrived(Human h, NewAddress office, out string where)
    {
        where = office.name;
        var here = h.currentGameLocation;
        // Standing anywhere inside the office's building also counts as arrived.
        if (here != null && here.Pointer == office.Pointer) return true;
        var building = office.building;
        if (building == null || h.currentBuilding == null || h.currentBuilding.Pointer != building.Pointer)
            return false;
        where = building.name + " (" + (here?.name ?? $"?") + ")";
        return true;
    }

    private static void EndVisit(Visit v, string why)
    {
        _visits.Remove(v);
        var h = Arrests.HumanById(v.HumanId);
        if (h?.ai != null) DropVisitGoal(h);
        _visitGoals.Remove(v.HumanId);
        if (why != null) Log($"[tasks] summons visit of {DivisionCases.NameOf(v.HumanId)} ended: {why}");
    }

    /// <summary>
    ///     The visit goal: a copy of the patrol goal preset, sent to a given location at a
    ///     fixed priority, never saved.
    /// </summary>
    private static AIGoalPreset VisitPreset()
    {
        if (_visitPreset != null) return _visitPreset;
        // One failure turns visits off for the rest of the process. Reset clears neither this flag
        // nor the copy.
        if (_visitPresetFailed) return null;
        try
        {
            var patrol = RoutineControls.Instance?.patrolGoal;
            if (patrol == null)
            {
                _visitPresetFailed = true;
                Plugin.Log.LogWarning("[tasks] no patrol goal in RoutineControls; no summons visits");
                return null;
            }

            // A copy, so the game's own patrol goal keeps its settings.
            var preset = UnityEngine.Object.Instantiate(patrol);
            preset.name = VisitGoalName;
            preset.presetName = VisitGoalName;
            preset.basePriority = VisitPriority;
            preset.randomVariance = 0;
            // Equal min and max with no variance: the priority is always 7.
            preset.minMaxPriority = new Vector2(VisitPriority, VisitPriority);
            preset.locationOption = AIGoalPreset.LocationOption.inById;
            preset.interuptable = true;
            preset.unteruptableByFollowingCategories = false;
            preset.useInteruptionThreshold = false;
            preset.interuptionThreshold = 0;
            preset.dontUpdateGoalPriorityWhileActive = false;
            preset.allowTrespass = true;
            preset.cancelAfterTime = true;
            preset.cancelAfter = 2f;
            // The goal stays out of the game's save; the Visit list in our save gives it again
            // after a load.
            preset.disableSave = true;

            // Keep the copy from being unloaded as an unused asset.
            preset.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _visitPreset = preset;
            Plugin.Log.LogInfo(
                $"[tasks] summons visit goal: copy of {patrol.name} (priority {patrol.basePriority}, category {patrol.category}, " +
                $"location {patrol.locationOption}) with priority {VisitPriority}, not saved");
        }
        catch (Exception e)
        {
            _visitPresetFailed = true;
            Plugin.Log.LogError($"[tasks] could not make the summons visit goal: {e}");
        }

        return _visitPreset;
    }

    private static bool IsVisitGoal(NewAIGoal goal)
    {
        var preset = goal?.preset;
        if (preset == null) return false;

        // The copy may no longer be this instance, so the name counts too.
        if (_visitPreset != null && preset.Pointer == _visitPreset.Pointer) return true;
        return preset.name == VisitGoalName;
    }

    /// <summary>Whether the goal is still on THIS person's list.</summary>
    private static bool HasVisitGoal(NewAIController ai, NewAIGoal goal)
    {
        var goals = ai.goals;
        if (goals == null) return false;
        // Compared by native pointer, because two Il2Cpp wrappers of the same goal can be
        // different managed objects.
        foreach (var g in goals)
            if (g != null && g.Pointer == goal.Pointer)
                return true;

        return false;
    }

    /// <summary>Take our visit goals off the person's list.</summary>
    private static void DropVisitGoal(Human h)
    {
        var goals = h.ai?.goals;
        if (goals == null) return;
        // Collected first, because Remove changes the list being walked.
        var mine = new List<NewAIGoal>();
        foreach (var g in goals)
            if (IsVisitGoal(g))
                mine.Add(g);

        foreach (var g in mine)
            g.Remove();
    }

    [HarmonyPatch(typeof(Interactable), nameof(Interactable.OnInteraction), typeof(InteractablePreset.InteractionAction), typeof(Actor),
        typeof(bool), typeof(float))]
    private static class FrameInteraction
    {
        private static void Postfix(Interactable __instance, Actor who)
        {
            try
            {
                // Both interaction and the inventory route lead here. FrameTouched acts only once,
                // because BoardTried is set on the first call.
                if (who != null && who.isPlayer && _active.Count > 0) FrameTouched(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[tasks] frame pick-up: {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(Interactable), nameof(Interactable.SetInInventory))]
    private static class FrameInventory
    {
        private static void Postfix(Interactable __instance, Human newActor)
        {
            try
            {
                if (newActor != null && newActor.isPlayer && _active.Count > 0) FrameTouched(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[tasks] frame pick-up: {e.Message}");
            }
        }
    }

    /// <summary>The game must not clean up a summons' CCTV printout while the assignment is open.</summary>
    [HarmonyPatch(typeof(Interactable), nameof(Interactable.IsSafeToDelete))]
    private static class KeepFramePrintout
    {
        private static void Postfix(Interactable __instance, ref bool __result)
        {
            // Only turns a yes into a no, and only for printouts of open summons.
            if (!__result || _active.Count == 0) return;
            var id = __instance.id;
            foreach (var a in _active)
                if (a.PrintoutId == id && a.Type == Type.Summons && !a.Done)
                {
                    __result = false;
                    return;
                }
        }
    }

    // -------------------------------------------------------------- the form

    [HarmonyPatch(typeof(Case.ResolveQuestion), nameof(Case.ResolveQuestion.UpdateValid))]
    public static class FieldValid
    {
        [HarmonyPostfix]
        public static void Postfix(Case.ResolveQuestion __instance, ref bool __result)
        {
            try
            {
                var own = OwnField(__instance?.name);
                if (own == null) return;
                // Only our toggles are overridden; the name field keeps the game's check.
                __instance.isValid = own.Value;
                __result = own.Value;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[tasks] field check: {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(Case.ResolveQuestion), nameof(Case.ResolveQuestion.UpdateCorrect))]
    public static class FieldCorrect
    {
        [HarmonyPostfix]
        public static void Postfix(Case.ResolveQuestion __instance, ref bool __result)
        {
            try
            {
                var own = OwnField(__instance?.name);
                if (own == null) return;
                __instance.isCorrect = own.Value;
                __result = own.Value;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[tasks] field check: {e.Message}");
            }
        }
    }

    /// <summary>
    ///     The widget is built with the question's values: set ours to their state at that
    ///     moment and redraw the checkbox.
    /// </summary>
    [HarmonyPatch(typeof(InputFieldController), nameof(InputFieldController.Setup))]
    public static class FieldDrawn
    {
        [HarmonyPostfix]
        public static void Postfix(InputFieldController __instance)
        {
            try
            {
                var q = __instance?.question;
                var own = OwnField(q?.name);
                if (own == null) return;
                q.isValid = own.Value;
                if (q.progress != (own.Value ? 1f : 0f)) q.SetProgress(own.Value ? 1f : 0f, true);
                __instance.UpdateCheckbox();
                Log($"[tasks] field drawn: {q.name} done={own.Value} valid={q.isValid} " +
                    $"progress={q.progress} sprite={__instance.checkbox?.sprite?.name ?? "?"}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[tasks] field draw: {e.Message}");
            }
        }
    }

    /// <summary>
    ///     On our board cases, the hand-in is valid when every required field is valid by
    ///     our rules.
    /// </summary>
    [HarmonyPatch(typeof(Case), nameof(Case.ValidationCheck))]
    public static class BoardValidation
    {
        [HarmonyPrefix]
        public static bool Prefix(Case __instance, ref bool __result)
        {
            try
            {
                // Not one of ours, or an error: the game's own check runs.
                if (ForBoardCase(__instance) == null) return true;
                var all = true;
                if (__instance.resolveQuestions != null)
                    foreach (var q in __instance.resolveQuestions)
                        if (q != null && !q.isOptional && !q.UpdateValid(__instance))
                            all = false;

                __instance.handInValid = all;
                __result = all;
                RedrawForm();
                // Returning false skips the game's check for our cases.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[tasks] board case check: {e.Message}");
                return true;
            }
        }
    }

    /// <summary>Our cases aren't submitted through the form: the answers are filed through the crunchers.</summary>
    [HarmonyPatch(typeof(ResolveController), nameof(ResolveController.SubmitButton))]
    public static class BoardSubmit
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            try
            {
                // The active case decides. For ours, the button only plots a route to the division
                // office and shows a notice.
                if (ForBoardCase(CasePanelController.Instance?.activeCase) == null) return true;
                var route = Employment.Division?.address;
                if (route != null) MapController.Instance?.PlotPlayerRoute(route);
                Notify(
                    "Assignments are handed in as a report: file it in Reports at a division cruncher." +
                    (route != null ? " Route plotted to your division's office." : ""),
                    InterfaceControls.Icon.document);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[tasks] board case submit: {e.Message}");
                return true;
            }
        }
    }

    /// <summary>Our questions show no reward or penalty.</summary>
    [HarmonyPatch(typeof(Case.ResolveQuestion), nameof(Case.ResolveQuestion.GetText))]
    public static class FieldText
    {
        [HarmonyPrefix]
        public static void Prefix(Case.ResolveQuestion __instance, ref bool includeReward, ref bool includePenalty)
        {
            try
            {
                var name = __instance?.name;
                if (name == null || !name.StartsWith(QPrefix, StringComparison.Ordinal)) return;
                includeReward = false;
                includePenalty = false;
            }
            catch
            {
                /* never break the panel */
            }
        }
    }

    /// <summary>
    ///     With one of our cases in the resolve form: validate every field by our rules, draw
    ///     our checkboxes and titles, say what's still missing, and hide the submit button.
    /// </summary>
    [HarmonyPatch]
    public static class FormTexts
    {
        private static string _lastDump = "";

        /// <summary>The resolve form's field refresh and its validation update.</summary>
        [HarmonyTargetMethods]
        public static IEnumerable<MethodBase> Targets()
        {
            yield return AccessTools.Method(typeof(ResolveController), nameof(ResolveController.UpdateResolveFields));
            yield return AccessTools.Method(typeof(ResolveController), nameof(ResolveController.ValidationUpdate));
        }

        [HarmonyPostfix]
        public static void Postfix(ResolveController __instance)
        {
            try
            {
                var widgets = __instance?.spawnedInputFields;
                if (widgets == null) return;
                var any = false;
                foreach (var f in widgets)
                    if (f?.question?.name != null && f.question.name.StartsWith(QPrefix, StringComparison.Ordinal))
                    {
                        any = true;
                        break;
                    }

                // Forms with none of our fields are left to the game.
                if (!any) return;

                // The case is valid when every required field is.
                var all = true;
                Case.ResolveQuestion first = null;
                Case formCase = null;
                var fieldStates = new List<string>();
                foreach (var f in widgets)
                {
                    var q = f?.question;
                    if (q == null) continue;
                    formCase ??= f.belongsToCase;

                    var valid = FieldValidNow(q);
                    q.isValid = valid;
                    if (OwnField(q.name) != null)
                    {
                        Paint(f, valid);
                        if (f.titleText != null) f.titleText.text = q.GetText(f.belongsToCase, false, false);
                    }
                    else
                        f.UpdateCheckbox();

                    if (!valid && !q.isOptional)
                    {
                        all = false;
                        first ??= q;
                    }

                    fieldStates.Add(q.name + "=\"" + q.input + "\" valid " + valid);
                }

                __instance.isValid = all;
                if (formCase != null) formCase.handInValid = all;

                var reply = __instance.invalidText;
                if (reply != null)
                {
                    if (all)
                        reply.gameObject.SetActive(false);
                    else
                    {
                        reply.gameObject.SetActive(true);
                        // first is set whenever all becomes false, so it isn't null here.
                        reply.text = "Please resolve: " + first.GetText(formCase, false, false);
                    }
                }

                if (__instance.descriptionText != null)
                    __instance.descriptionText.text =
                        "Fill in the answers, then file an assignment report at a division cruncher.";

                // The answers go in through the report, not through this button.
                var submit = __instance.submitButton;
                // Hidden on every pass.
                if (submit != null && submit.gameObject.activeSelf) submit.gameObject.SetActive(false);

                var dump = $"[tasks] form check: case {formCase?.id.ToString() ?? "?"} " +
                           $"(active {CasePanelController.Instance?.activeCase?.id.ToString() ?? "none"}, " +
                           $"ours by id {(ForBoardCase(formCase) != null ? "yes" : "no")}): {string.Join("; ", fieldStates)}, all valid {all}";

                // This runs on every field refresh and validation update, so the line is logged
                // only when it changes.
                if (dump != _lastDump)
                {
                    _lastDump = dump;
                    Log(dump);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[tasks] form check: {e.Message}");
            }
        }
    }

    /// <summary>
    ///     After the game draws a checkbox, draw ours by our own state.
    /// </summary>
    [HarmonyPatch(typeof(InputFieldController), nameof(InputFieldController.UpdateCheckbox))]
    public static class FieldCheckbox
    {
        [HarmonyPostfix]
        public static void Postfix(InputFieldController __instance)
        {
            try
            {
                var q = __instance?.question;
                var own = OwnField(q?.name);
                if (own == null) return;
                q.isValid = own.Value;
                Paint(__instance, own.Value);
            }
            catch
            {
                /* never break UI */
            }
        }
    }

    // ================================================================ model

    /// <summary>
    ///     One assignment, kept in the save.
    /// </summary>
    public sealed class Assignment
    {
        public int Id { get; set; }
        public Type Type { get; set; }
        public int CaseId { get; set; } = -1;
        public int DivisionId { get; set; } = -1;
        public int ColleagueId { get; set; } = -1;
        public int TargetId { get; set; } = -1;
        public int AddressId { get; set; } = -1;
        public int BuildingId { get; set; } = -1;

        /// <summary>"Longhill Avenue, 12" or "Apartment 204", as the letter and the chat name it.</summary>
        public string Place { get; set; } = "";

        public string Building { get; set; } = "";

        /// <summary>The floors asked: the location's floor, and the ones around it for a busy block.</summary>
        public List<int> Floors { get; set; } = [];

        public List<int> Eligible { get; set; } = [];
        public List<int> Asked { get; set; } = [];
        public int Needed { get; set; } = 1;

        public float IssuedAt { get; set; }
        public float DueAt { get; set; }
        public float DoneAt { get; set; } = -1;

        public bool Served { get; set; }
        public bool Announced { get; set; }
        public bool OnRequest { get; set; }

        /// <summary>Opening the board case has been tried.</summary>
        public bool BoardTried { get; set; }

        public bool Done => DoneAt >= 0;

        /// <summary>The assignment's case on the player's board; it is closed when the assignment is handed in or lost.</summary>
        public int BoardCaseId { get; set; } = -1;

        /// <summary>The shift the assignment was issued for.</summary>
        public float ShiftStart { get; set; } = -1;

        /// <summary>The assignment is the shift's work, not extra work on request.</summary>
        public bool Mandatory { get; set; }

        /// <summary>Mandatory assignments only: shifts ending by then have been counted against the deadline.</summary>
        public float LastCounted { get; set; } = -1;

        /// <summary>Mandatory assignments only: shifts since the issuing one that were worked and counted.</summary>
        public int ShiftsUsed { get; set; }

        /// <summary>The officer is out of shifts: no more work until this is resolved.</summary>
        public bool Overdue { get; set; }

        /// <summary>Shifts added to the deadline.</summary>
        public int Extended { get; set; }

        /// <summary>The CCTV capture the frame is from.</summary>
        public int CaptureId { get; set; } = -1;

        /// <summary>The printout of the frame on the player's desk.</summary>
        public int PrintoutId { get; set; } = -1;

        /// <summary>Where the camera is.</summary>
        public string FramePlace { get; set; } = "";

        /// <summary>When the frame was taken.</summary>
        public float FrameAt { get; set; } = -1;

        /// <summary>How many people are in the frame.</summary>
        public int FramePeople { get; set; } = 1;

        /// <summary>What tells the target apart in the frame.</summary>
        public string FrameHint { get; set; } = "";

        /// <summary>When the colleague comes to ask about the overdue assignment; -1 when not expected.</summary>
        public float NudgeBy { get; set; } = -1;

        /// <summary>The report's answer to the person question, as the player wrote it (null = the question wasn't on the form).</summary>
        public string FiledAnswer { get; set; }

        /// <summary>The assignment report expected from the officer.</summary>
        public string ReportId { get; set; }

        /// <summary>How many reports have been expected, so each one is new.</summary>
        public int Attempts { get; set; }
    }
}
