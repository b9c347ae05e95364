using SOD.Common.Lib;

namespace DetectiveRoutine.Model;

/// <summary>
/// The detective's reports: expected shift, explanation, crime scene, case and other reports with
/// their due dates, requests (warrant and arrest applications, transfers, print searches) that are
/// filed once written, and the captain reading finished reports over time.
/// </summary>
public static class Reports
{
    // Done reports stay on the shift board this long (case reports longer), then they are dropped.
    private const float KeepDoneHours = 168f;
    private const float KeepCaseHours = 1440f;
    /// <summary>
    /// Kept for 168 h (7 days) and case reports for 1440 h (60 days), counted from the later of
    /// Created and DoneAt. Filed() uses the same 168 h window.
    /// </summary>
    private const float AtDeskSpeed = 4f; // he reads fastest at his own desk
    // StatusPreset "Focused": faster writing. Resolved once, through the Toolbox.
    private static StatusPreset? _focused;

    public sealed class Report
    {
        /// <summary>
        /// A report is linked to a pending warrant or arrest through its ReportId. The Id stays
        /// unique for the report's lifetime, including across Save/Load.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public Kind Kind { get; set; }
        public string Title { get; set; } = "";
        public float Created { get; set; }
        public float Due { get; set; }
        public float Hours { get; set; }
        public float Progress { get; set; }
        public bool Done { get; set; }
        /// <summary>
        /// Set when the report is written. Overdue(), Filed() ordering, the keep window and warrant
        /// matching all read it; -1 means not written yet.
        /// </summary>
        public float DoneAt { get; set; } = -1;
        /// <summary>Key data: for a warrant application, the address's game id.</summary>
        public float Ref { get; set; } = -1;
        public int Station { get; set; } = -1;
        public int Grounds { get; set; }
        public string? Pattern { get; set; }
        public bool Urgent { get; set; }
        public bool OverdueCounted { get; set; }
        public WarrantState State { get; set; }
        public int? CaseId { get; set; }
        /// <summary>The arrest application is for a suspect marked dangerous.</summary>
        public bool Armed { get; set; }
        /// <summary>
        /// The captain's read time still owed on a done report, spent down faster while he is at his
        /// own desk. -1 = not counting yet (it is set on the next tick then).
        /// </summary>
        public float ReadLeft { get; set; } = -1;
        /// <summary>Game time the captain finished reading the done report; -1 = not yet.</summary>
        public float ReadAt { get; set; } = -1;
        /// <summary>Who filed it (-1 = the player)</summary>
        public int Filer { get; set; } = -1;
    }

    public enum Kind { Shift, Late, Missed, CrimeScene, Warrant, Paperwork, Case, PrintSearch, Arrest, Transfer, Assignment }

    public enum WarrantState { None, UnderReview, Granted, Refused, Withdrawn, NotFiled }

    private static List<Report> _reports = new();
    private static float _lastTick = float.NaN;

    /// <summary>
    /// Only unwritten reports, soonest due first.
    /// </summary>
    public static IEnumerable<Report> Pending => _reports.Where(r => !r.Done).OrderBy(r => r.Due);

    /// <summary>Done, filed recently (default a week), newest first</summary>
    public static IEnumerable<Report> Filed(float now) => _reports
        .Where(r => r.Done && Math.Max(r.Created, r.DoneAt) >= now - KeepDoneHours).OrderByDescending(r => r.DoneAt);

    /// <summary>
    /// Returns a new list holding the same Report objects, so a later change to a report also
    /// changes the saved list.
    /// </summary>
    public static List<Report> Save() => _reports.ToList();
    /// <summary>
    /// A null save gives an empty list. Clearing _lastTick makes the first Tick after a load or
    /// reset count no reading time, so the gap across the load is not read away.
    /// </summary>
    public static void Load(List<Report>? reports) { _reports = reports ?? new(); _lastTick = float.NaN; }
    public static void Reset() { _reports = new(); _lastTick = float.NaN; }

    /// <summary>Does the captain read reports of this kind (unlike requests and print searches)?</summary>
    public static bool CaptainReads(Kind kind) => !IsRequest(kind) && kind != Kind.PrintSearch;

    /// <summary>Is this kind an application (a warrant, an arrest)?</summary>
    public static bool IsApplication(Kind kind) => kind is Kind.Warrant or Kind.Arrest;

    /// <summary>Requests: applications and transfer requests, filed once written.</summary>
    public static bool IsRequest(Kind kind) => IsApplication(kind) || kind == Kind.Transfer;

    /// <summary>The department's captain, if he's awake, in and at his own desk.</summary>
    private static bool CaptainAtDesk()
    {
        var captain = Employment.Division?.director;
        // If the captain is asleep, dead, missing or out, he is not at his desk. Tick then falls
        // back to his duty hours.
        if (captain == null || captain.isDead || captain.isAsleep || Arrests.CaptainOut(SessionData.Instance.gameTime)) return false;
        return Employment.IsOwn(captain.currentGameLocation?.thisAsAddress);
    }

    /// <summary>How long the captain needs to read a report — shorter the more impatient he is.</summary>
    public static float ReadHours() =>
        Math.Max(0f, Plugin.Cfg.CaptainReadHours.Value) *
        (float)Math.Pow(Math.Clamp(Plugin.Cfg.ImpatienceReviewFactor.Value, 0f, 1f), Impatience.Level());

    /// <summary>
    /// Ref is a float, so references are compared within 0.01. Any earlier report of a normal kind
    /// blocks a new expectation until cleanup drops it. For requests only an unwritten one blocks,
    /// so a new application can follow a filed one.
    /// </summary>
    public static bool Has(Kind kind, float reference) =>
        _reports.Any(r => r.Kind == kind && Math.Abs(r.Ref - reference) < 0.01f && (!IsRequest(kind) || !r.Done));

    /// <summary>A report of this kind already written (not a pending expectation) for this reference</summary>
    public static bool Written(Kind kind, float reference) =>
        _reports.Any(r => r.Kind == kind && r.Done && Math.Abs(r.Ref - reference) < 0.01f);

    /// <summary>
    /// Records an expected report, due in the urgent or the normal number of days. Returns the
    /// report, or null if none was created.
    /// </summary>
    public static Report? Expect(Kind kind, string title, float reference)
    {
        // Returns null when not employed or when a matching report exists. Callers treat null as
        // "not created".
        if (!Employment.Employed || Has(kind, reference)) return null;
        float now = SessionData.Instance.gameTime;
        bool urgent = IsUrgent(kind);
        float days = urgent ? UrgentDays() : NormalDays();
        // Game time is in hours. For example, 0.5 days makes the report due 12 game hours after
        // now. Hours starts from HoursFor and may be overwritten by the caller.
        var report = new Report { Kind = kind, Title = title, Created = now, Due = now + 24f * days, Urgent = urgent, Hours = HoursFor(kind), Ref = reference };
        _reports.Add(report);
        Plugin.Log.LogInfo($"[report] expected: {title} ({report.Hours:0.#}h, {(urgent ? "urgent, " : "")}due in {days:0.#} days)");
        GameMessage.Broadcast($"{(urgent ? "Urgent report" : "Report")} due: {title}.", InterfaceController.GameMessageType.notification, InterfaceControls.Icon.Report);
        return report;
    }

    /// <summary>
    /// Starts a warrant application for a case-board place: a report to write, filed once it's done.
    /// Returns a player-facing message.
    /// </summary>
    public static string ExpectWarrant(CaseBoard.Place place, int grounds, NewAddress? station, int filer = -1)
    {
        // One application in the air at a time per filer: your own, or a colleague's.
        if (_reports.Any(r => !r.Done && r.Kind == Kind.Warrant && r.Filer == filer))
            return "Finish the warrant application you started first (Reports).";
        // Writing time grows with grounds and is capped. For example, a 0.5 h base plus 3 grounds
        // at 10 min each gives 1.0 h, unless WarrantAppMaxHours is lower.
        float hours = Math.Min(Plugin.Cfg.WarrantAppMaxHours.Value, Plugin.Cfg.WarrantAppHours.Value + grounds * Plugin.Cfg.WarrantMinutesPerGround.Value / 60f);
        // Ref holds the address id. Later code casts it back with (int).
        var report = Expect(Kind.Warrant, "Warrant application: " + place.Address.name, place.Address.id);
        if (report == null) return "You can't file that application now.";
        report.Hours = hours;
        report.Grounds = grounds;
        report.Filer = filer;
        // With no station given, the last station used is taken.
        report.Station = station?.id ?? Warrants.LastStationId;
        report.CaseId = CasePanelController.Instance?.activeCase?.id;
        // Shown in whole minutes and never less than 1. For example, 0.75 h shows as 45 min.
        return $"Warrant application for {place.Address.name} started. Write it up in Reports (about {Math.Max(1, (int)Math.Round(hours * 60))} min).";
    }

    public static string ExpectArrest(CaseBoard.Suspect suspect, int grounds, NewAddress? station, bool armed = false, int filer = -1)
    {
        if (_reports.Any(r => !r.Done && r.Kind == Kind.Arrest && r.Filer == filer))
            return "Finish the arrest warrant application you started first (Reports).";
        float hours = Math.Min(Plugin.Cfg.WarrantAppMaxHours.Value, Plugin.Cfg.WarrantAppHours.Value + grounds * Plugin.Cfg.WarrantMinutesPerGround.Value / 60f);
        string name = suspect.Human.GetCitizenName();
        // Ref holds the suspect's humanID. FileArrest compares the Resolution Form against it.
        var report = Expect(Kind.Arrest, "Arrest warrant application: " + name, suspect.Human.humanID);
        if (report == null) return "You can't file that application now.";
        report.Hours = hours;
        report.Grounds = grounds;
        report.Station = station?.id ?? Warrants.LastStationId;
        report.Armed = armed;
        report.Filer = filer;
        report.CaseId = CasePanelController.Instance?.activeCase?.id;
        return $"Arrest warrant application for {name} started{(armed ? " (suspect marked as armed)" : "")}. Write it up in Reports (about {Math.Max(1, (int)Math.Round(hours * 60))} min).";
    }

    public static string ExpectPrintSearch(string pattern, NewAddress? station)
    {
        // One follow-up per pattern at a time (pending reports and waiting requests count…)
        if (_reports.Any(r => !r.Done && r.Kind == Kind.PrintSearch && r.Pattern == pattern) ||
            PrintSearch.Pending.Any(p => p.Pattern == pattern))
            return "You've already asked the lab about " + pattern + ".";
        // … and each request gets its own reference, after the highest one so far.
        float after = 1f + (_reports.Where(r => r.Kind == Kind.PrintSearch).Select(r => r.Ref).DefaultIfEmpty(0f).Max());
        // The reference is one above the highest print-search Ref so far, starting at 1 when there
        // is none. For example, refs 1 and 2 give 3. This keeps Has from ever matching, so
        // duplicates are checked by pattern only.
        var report = Expect(Kind.PrintSearch, "Print search: " + Fingerprints.Format(pattern, true), after);
        if (report == null) return "You can't file that request now.";
        report.Pattern = pattern;
        report.Station = station?.id ?? Warrants.LastStationId;
        return $"Print search for {Fingerprints.Format(pattern, true)} started. Write it up in Reports " +
               $"(about {Math.Max(1, (int)Math.Round(report.Hours * 60))} min), then the lab needs about {PrintSearch.LabHours(pattern):0.#}h.";
    }

    /// <summary>Recomputes an unwritten crime scene report's length from the scene's current links</summary>
    public static void Refresh(Report r)
    {
        if (r.Kind != Kind.CrimeScene || r.Done) return;
        // Ref uses the key encoding of SceneOf.
        var scene = SceneOf((int)r.Ref);
        if (scene == null) return;
        int links = CaseBoard.SceneLinks(scene);
        r.Grounds = links;
        // Same shape as the warrant formula: base hours plus minutes per link, capped by
        // SceneReportMaxHours.
        r.Hours = Math.Min(Plugin.Cfg.SceneReportMaxHours.Value, Plugin.Cfg.SceneReportHours.Value + links * Plugin.Cfg.SceneMinutesPerLink.Value / 60f);
    }

    /// <summary>The scene a report refers to: an address id (>= 0), or -(streetId + 2) for a street body</summary>
    public static NewGameLocation? SceneOf(int key)
    {
        var city = CityData.Instance;
        if (city == null) return null;
        if (key >= 0) return city.addressDictionary != null && city.addressDictionary.TryGetValue(key, out var a) ? a : null;
        // Street keys start at -2 so -1 stays free as "no reference". For example, street 5 is key
        // -7, and -(-7) - 2 = 5.
        int streetId = -key - 2;
        if (city.streetDirectory != null)
            foreach (var s in city.streetDirectory)
                if (s != null && s.streetID == streetId) return s;
        return null;
    }

    /// <summary>Crime scene reports: the captain wants them same-day</summary>
    public static bool IsUrgent(Kind kind) => kind is Kind.CrimeScene;

    /// <summary>
    /// Never under 0.1 day (2.4 h). NormalDays is never shorter than this.
    /// </summary>
    public static float UrgentDays() => Math.Max(0.1f, Plugin.Cfg.UrgentReportDays.Value);

    /// <summary>Ordinary reports: the days given, fewer for every level of impatience, never less than the urgent grace</summary>
    public static float NormalDays() =>
        Math.Max(UrgentDays(), Plugin.Cfg.ReportDays.Value - Impatience.Level() * Plugin.Cfg.ImpatienceDaysPerLevel.Value);

    /// <summary>
    /// Late, Missed, Warrant and Arrest fall to ExplanationHours. The two applications have it
    /// replaced by their own formula right after Expect. Transfer is at least 0.05 h (3 min).
    /// </summary>
    private static float HoursFor(Kind kind) => kind switch
    {
        Kind.Shift => Plugin.Cfg.ShiftReportHours.Value,
        Kind.CrimeScene => Plugin.Cfg.SceneReportHours.Value,
        Kind.Paperwork => Plugin.Cfg.PaperworkHours.Value,
        Kind.Case => Plugin.Cfg.CaseReportHours.Value,
        Kind.PrintSearch => Plugin.Cfg.PrintSearchWriteHours.Value,
        Kind.Transfer => Math.Max(0.05f, Plugin.Cfg.TransferWriteHours.Value),
        Kind.Assignment => 0.5f, // an order filed back: short
        _ => Plugin.Cfg.ExplanationHours.Value,
    };

    /// <summary>Adds written hours to a report; true when it's now complete</summary>
    public static bool Write(Report report, float hours)
    {
        if (report.Done || hours <= 0) return false;
        // Progress is capped at Hours, so surplus writing time is lost. A report with Hours <= 0
        // completes on its first positive write.
        report.Progress = Math.Min(report.Hours, report.Progress + hours);
        if (report.Progress < report.Hours) return false;
        report.Done = true;
        report.DoneAt = SessionData.Instance.gameTime;
        // ReadHours is the configured hours times factor^impatience level. For example, 4 h with
        // factor 0.5 at level 2 gives 1 h. Counting starts on the next Tick.
        if (CaptainReads(report.Kind)) report.ReadLeft = ReadHours(); // he gets to it on his own rounds now
        // Done and DoneAt are already set when the filing hooks run.
        if (report.Kind == Kind.Warrant) FileWarrant(report);
        if (report.Kind == Kind.Arrest) FileArrest(report);
        if (report.Kind == Kind.Transfer) Transfer.File(report);
        if (report.Kind == Kind.PrintSearch && report.Pattern != null) PrintSearch.Send(report.Pattern, report.Station);
        if (report.Kind == Kind.Assignment) Tasks.OnReportFiled(report);
        if (report.Kind == Kind.CrimeScene) CallOuts.OnSceneReport(report.Ref);
        // A shift report's Ref is the shift's start time. Every shift starting there is marked
        // reported.
        if (report.Kind == Kind.Shift) foreach (var s in Shifts.All) if (Math.Abs(s.Start - report.Ref) < 0.01f) s.Reported = true;
        Plugin.Log.LogInfo($"[report] done: {report.Title}");
        GameMessage.Broadcast($"Report filed: {report.Title}.", InterfaceController.GameMessageType.notification, InterfaceControls.Icon.Paperwork);
        return true;
    }

    private static void FileWarrant(Report r)
    {
        // If the place has left the case board, the application is marked NotFiled and nothing is
        // sent.
        var place = CaseBoard.Places().FirstOrDefault(p => p.Address.id == (int)r.Ref);
        if (place == null) { r.State = WarrantState.NotFiled; GameMessage.Broadcast("The place is no longer on your case board; the application was not filed.", InterfaceController.GameMessageType.notification, InterfaceControls.Icon.BadReport); return; }
        var cityAddrs = CityData.Instance?.addressDictionary;
        var station = r.Station >= 0 && cityAddrs != null && cityAddrs.TryGetValue(r.Station, out var s) ? s : null;
        string result = Warrants.File(place, CaseBoard.GroundsFor(place.Evidence, CaseBoard.PinnedIds()), station, r.Filer);
        var pending = Warrants.CurrentFor(r.Filer);
        // The report claims the pending warrant only if this very filing created it: same address,
        // not yet claimed, and submitted at the current game time. Otherwise Warrants.File did not
        // take it, and the report is NotFiled.
        if (pending != null && pending.AddressId == (int)r.Ref && pending.ReportId == null && Math.Abs(pending.SubmittedAt - SessionData.Instance.gameTime) < 0.001f)
        { pending.ReportId = r.Id; pending.CaseId = r.CaseId; r.State = WarrantState.UnderReview; }
        else r.State = WarrantState.NotFiled;
        GameMessage.Broadcast(result, InterfaceController.GameMessageType.notification, InterfaceControls.Icon.Report);
    }

    private static void FileArrest(Report r)
    {
        // The Resolution Form is read from the case recorded when the application started, falling
        // back to the active case.
        var form = ResolveForm.Read(r.CaseId != null ? ResolveForm.ById(r.CaseId) : ResolveForm.ActiveCase());
        if (form.Human == null || form.Human.humanID != (int)r.Ref)
        {
            r.State = WarrantState.NotFiled;
            Plugin.Log.LogInfo($"[arrest] application not filed: the Resolution Form no longer names the person ({form.State}): {r.Title}");
            GameMessage.Broadcast("Your Resolution Form no longer names that person as the killer; the arrest warrant application was not filed.", InterfaceController.GameMessageType.notification, InterfaceControls.Icon.BadReport);
            return;
        }
        // A colleague's application skips the pending-arrest matching below and goes straight to
        // UnderReview.
        if (r.Filer != -1)
        {
            r.State = WarrantState.UnderReview; // a colleague's application is filed in his name
            GameMessage.Broadcast(ColleagueArrests.File(r, form.Human), InterfaceController.GameMessageType.notification, InterfaceControls.Icon.Report);
            return;
        }
        var suspect = CaseBoard.SuspectFor(form.Human);
        var cityAddrs = CityData.Instance?.addressDictionary;
        var station = r.Station >= 0 && cityAddrs != null && cityAddrs.TryGetValue(r.Station, out var s) ? s : null;
        string result = Arrests.File(suspect, CaseBoard.GroundsFor(suspect), station, r.Armed);
        var pending = Arrests.Current;
        // Same claim rule as for warrants, keyed by the target's humanID.
        if (pending != null && pending.TargetId == (int)r.Ref && pending.ReportId == null && Math.Abs(pending.SubmittedAt - SessionData.Instance.gameTime) < 0.001f)
        { pending.ReportId = r.Id; pending.CaseId = r.CaseId; r.State = WarrantState.UnderReview; }
        else r.State = WarrantState.NotFiled;
        GameMessage.Broadcast(result, InterfaceController.GameMessageType.notification, InterfaceControls.Icon.Report);
    }

    public static void OnArrestDecided(Arrests.Application pending, WarrantState state)
    {
        var report = pending.ReportId != null ? _reports.FirstOrDefault(r => r.Id == pending.ReportId) : null;
        if (report != null) report.State = state;
    }

    public static void OnWarrantDecided(Warrants.Pending pending, WarrantState state)
    {
        // A pending warrant with no ReportId falls back to the newest written warrant report for
        // that address that is not yet decided.
        var report = pending.ReportId != null ? _reports.FirstOrDefault(r => r.Id == pending.ReportId)
            : _reports.Where(r => r.Kind == Kind.Warrant && r.Done && (int)r.Ref == pending.AddressId && (r.State == WarrantState.None || r.State == WarrantState.UnderReview)).OrderByDescending(r => r.DoneAt).FirstOrDefault();
        if (report != null) report.State = state;
    }

    /// <summary>Drops a request that was never completed (reason goes to the log and a message)</summary>
    public static bool Discard(Report r, string? reason = null)
    {
        // Only unwritten requests can be discarded. If the report is not in the list, this returns
        // false with no log or message.
        if (!IsRequest(r.Kind) || r.Done || !_reports.Remove(r)) return false;
        if (r.Kind == Kind.Transfer)
        {
            Plugin.Log.LogInfo($"[transfer] request discarded before filing{(reason == null ? "" : " (" + reason + ")")}");
            GameMessage.Broadcast(reason == null ? "Transfer request discarded." : "Transfer request discarded: " + reason + ".", InterfaceController.GameMessageType.notification, InterfaceControls.Icon.BadReport);
            return true;
        }
        bool arrest = r.Kind == Kind.Arrest;
        Plugin.Log.LogInfo($"[{(arrest ? "arrest" : "warrant")}] application discarded before filing: {r.Title}{(reason == null ? "" : " (" + reason + ")")}");
        string prefix = arrest ? "Arrest warrant application: " : "Warrant application: ";
        // Strips the prefix Expect put on the title, so the message names only the place or
        // person.
        string target = r.Title.StartsWith(prefix) ? r.Title[prefix.Length..] : r.Title;
        string kind = arrest ? "Arrest warrant application" : "Warrant application";
        GameMessage.Broadcast(reason == null ? $"{kind} for {target} discarded." : $"{kind} for {target} discarded: {reason}.", InterfaceController.GameMessageType.notification, InterfaceControls.Icon.BadReport);
        return true;
    }

    public static void Withdraw(Report r)
    {
        // Only unwritten assignments are withdrawn. Anything else is ignored silently.
        if (r.Done || r.Kind != Kind.Assignment || !_reports.Remove(r)) return;
        Plugin.Log.LogInfo($"[report] withdrawn: {r.Title}");
    }

    /// <summary>The unfinished warrant application for this address</summary>
    public static Report? UnwrittenWarrant(int addressId) =>
        _reports.FirstOrDefault(r => r.Kind == Kind.Warrant && !r.Done && (int)r.Ref == addressId);

    /// <summary>The unfinished arrest application for this suspect (by person id)</summary>
    public static Report? UnwrittenArrest(int humanId) =>
        _reports.FirstOrDefault(r => r.Kind == Kind.Arrest && !r.Done && (int)r.Ref == humanId);

    /// <summary>As <see cref="UnwrittenArrest(int)"/>, whoever it's for</summary>
    public static Report? UnwrittenArrest() =>
        _reports.FirstOrDefault(r => r.Kind == Kind.Arrest && !r.Done);

    /// <summary>Your open transfer request</summary>
    public static Report? UnwrittenTransfer() =>
        _reports.FirstOrDefault(r => r.Kind == Kind.Transfer && !r.Done);

    public static Report? ById(string? id) => id == null ? null : _reports.FirstOrDefault(r => r.Id == id);

    /// <summary>Drops unwritten shift, late and missed reports for a cancelled shift, returns how many</summary>
    public static int DropForShift(float shiftStart)
    {
        // Shift, late and missed reports use the shift start as Ref.
        int removed = _reports.RemoveAll(r => !r.Done && (r.Kind == Kind.Shift || r.Kind == Kind.Late || r.Kind == Kind.Missed) && Math.Abs(r.Ref - shiftStart) < 0.01f);
        if (removed > 0) Plugin.Log.LogInfo($"[report] dropped {removed} report(s) for a cancelled shift");
        return removed;
    }

    /// <summary>The written crime scene study covers the shift report for the same shift</summary>
    public static void DropShiftReport(float shiftStart)
    {
        if (_reports.RemoveAll(r => !r.Done && r.Kind == Kind.Shift && Math.Abs(r.Ref - shiftStart) < 0.01f) > 0)
            Plugin.Log.LogInfo("[report] the crime scene write-up covers this shift: shift report dropped");
    }

    /// <summary>No point finishing an application when the case closes without the suspect: only the case report's still owed</summary>
    public static void DropWarrantApplications(int caseId)
    {
        // Works on a copy, because Discard removes from _reports.
        foreach (var r in _reports.Where(r => IsApplication(r.Kind) && !r.Done && r.CaseId == caseId).ToList())
            Discard(r, "case closed");
    }

    /// <summary>Is the player under the "Focused" status?</summary>
    public static bool Focused()
    {
        // The preset lookup is cached once found. Until then, every call scans the status list
        // again. If several presets are named "Focused", the last one wins.
        if (_focused == null)
            foreach (var status in Toolbox.Instance?.allStatuses ?? new Il2CppSystem.Collections.Generic.List<StatusPreset>())
                if (status != null && status.name == "Focused") _focused = status;
        var statuses = StatusController.Instance?.activeStatuses;
        return _focused != null && statuses != null && statuses.Contains(_focused);
    }

    /// <summary>The writing rate: full speed, more while Focused</summary>
    public static float WriteRate() => Focused() ? Math.Max(1f, Plugin.Cfg.FocusedWriteBonus.Value) : 1f;

    /// <summary>
    /// Counts reports due in [from, to) that are unwritten or were written after Due. Writing
    /// exactly at Due is not late. Print searches, transfers and assignments are left out.
    /// </summary>
    public static int Overdue(float from, float to) =>
        _reports.Count(r => r.Kind != Kind.PrintSearch && r.Kind != Kind.Transfer && r.Kind != Kind.Assignment && r.Due >= from && r.Due < to && (!r.Done || r.DoneAt > r.Due));

    /// <summary>Per game tick: strikes for newly overdue reports, the captain's reading, and cleanup</summary>
    public static void Tick(float now)
    {
        // Loops over a copy, so the loop still runs if _reports changes while strikes are given.
        foreach (var r in _reports.ToList())
            if (!r.Done && !r.OverdueCounted && !IsRequest(r.Kind) && r.Kind != Kind.PrintSearch && r.Kind != Kind.Assignment && now > r.Due)
            {
                // Set before the strike, so each report brings at most one strike. Requests, print
                // searches and assignments never bring one.
                r.OverdueCounted = true;
                Discipline.Strike("Overdue report", $"your report \"{r.Title}\" was due {Shifts.Day(r.Due)} " + CaptainVoice.Pick(
                    new[] { "and I still don't have it." },
                    new[] { "and it isn't on my desk." },
                    new[] { "and I still don't have it. I know you're busy, but I need it." },
                    new[] { "and I still don't have it. Upstairs keeps asking me for it." },
                    new[] { "and has not been filed." },
                    new[] { "and it's still not on my desk. I checked under the coffee cups, too.",
                    "and my desk is starting to feel neglected." }));
            }

        // The captain reads faster at his own desk; elsewhere only in his duty hours
        float readThisTick = float.IsNaN(_lastTick) ? 0 : CaptainAtDesk() ? (now - _lastTick) * AtDeskSpeed : Captain.DutyHours(_lastTick, now);
        // Set before the reading loop, so the next Tick measures from now.
        _lastTick = now;
        var read = new List<(Report Report, bool? Accepted)>();
        // Over a copy: a returned assignment is expected again while the list is read.
        foreach (var r in _reports.ToList())
            if (r.Done && r.ReadAt < 0 && CaptainReads(r.Kind))
            {
                // A report with no read time yet gets the full ReadHours. This tick's reading is
                // subtracted at once.
                if (r.ReadLeft < 0) r.ReadLeft = ReadHours(); // a save from before the read tracking began
                r.ReadLeft -= readThisTick;
                if (r.ReadLeft > 0) continue;
                // Clamped so a finished report never shows negative time left. ReadAt >= 0 keeps
                // it out of this loop from then on.
                r.ReadLeft = 0;
                r.ReadAt = now;
                Plugin.Log.LogInfo($"[report] read by the captain: {r.Title}");
                bool? accepted = null;
                if (r.Kind == Kind.Assignment)
                    try { accepted = Tasks.OnReportRead(r); } catch (Exception e) { Plugin.Log.LogError($"[tasks] report read: {e}"); }
                read.Add((r, accepted));
                if (Plugin.Cfg.DebugLogging.Value) GameMessage.Broadcast($"{(Captain.Job() == null ? "The captain" : Captain.Name())} read your report: {r.Title}.", InterfaceController.GameMessageType.notification, InterfaceControls.Icon.Report);
            }
        // Reports read in this tick are passed together in one call. A failure there is logged and
        // does not stop the cleanup below.
        if (read.Count > 0) try { Remarks.ReportsRead(read); } catch (Exception e) { Plugin.Log.LogError($"[remark] reports read: {e}"); }

        // Clean up old done reports
        _reports.RemoveAll(r => r.Done && Math.Max(r.Created, r.DoneAt) < now - (r.Kind == Kind.Case ? KeepCaseHours : KeepDoneHours));
    }
}
