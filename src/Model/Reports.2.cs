using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Model;

// Reports are the detective's desk work: each one becomes due, takes desk time to write, and is
// then filed. Most land on the captain's desk to be read; requests go to a court, another force
// or the lab instead. A report not written by its due time draws a discipline mark.
public static class Reports
{
    // What a report is about. `Ref` is the shift's start for shift, late and missed reports, the
    // address id for warrants and the person's id for arrest warrants.
    public enum Kind { Shift, Late, Missed, CrimeScene, Warrant, Paperwork, Case, PrintSearch, Arrest, Transfer }

    private static List<Report> _reports = new List<Report>();

    // Where a filed application stands with the court.
    public enum WarrantState { None, UnderReview, Granted, Refused, Withdrawn, NotFiled }
    private static float _lastTick = float.NaN;   // previous Tick(), for duty-time deltas
    public sealed class Report
    {
        /// <summary>
        /// A new Guid per report; decisions from the court find their write-up through this id.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString();
        public Kind Kind { get; set; }
        public string Title { get; set; } = "";

        public float Created { get; set; }   // in-game hour the report became due
        public float Due { get; set; }       // in-game hour it should have been on the captain's desk
        public float Hours { get; set; }     // desk time needed to write it
        public float Progress { get; set; }  // desk time already spent on it
        /// <summary>
        /// -1 until written; Filed() and retention use it alongside Created.
        /// </summary>
        public float DoneAt { get; set; } = -1f;
        public bool Done { get; set; }
        public float Ref { get; set; } = -1f;     // see Kind; -1 when not used
        public int Grounds { get; set; }          // warrants: evidence behind it, for the record
        public string Pattern { get; set; }       // print searches: what was submitted, which is
                                                  // also the key for dedup (one asking per key)
        public int Station { get; set; } = -1;    // which force the write-up goes through; -1
                                                  // means the default. Set for warrant, arrest
                                                  // and print-search requests.
        public bool Urgent { get; set; }          // crime scene: gets the shorter deadline
        public bool OverdueCounted { get; set; }  // already given the "overdue" discipline mark

        // ReadLeft counts the captain's own working hours left until she reads the report; ReadAt
        // is when she finally did. A filed report without ReadLeft gets it on the next tick.
        public float ReadLeft { get; set; } = -1f;   // -1 until the report is filed
        public float ReadAt { get; set; } = -1f;     // -1 until the captain has read it

        public WarrantState State { get; set; }
        public int? CaseId { get; set; }    // which case an application belongs to, if any
        public bool Armed { get; set; }     // arrest warrants: suspect reported armed
    }

    // Completed reports are kept for a week; case reports, the archived case file, much longer.
    private const float KeepDoneHours = 24f * 7f;
    private const float KeepCaseHours = 24f * 60f;

    // Reports still to write, soonest due first.
    public static IEnumerable<Report> Pending => _reports.Where(r => !r.Done).OrderBy(r => r.Due);

    // Reports already written, most recent first, for the report's record.
    public static IEnumerable<Report> Filed(float now) =>
        _reports.Where(r => r.Done && Math.Max(r.Created, r.DoneAt) >= now - KeepDoneHours)
                .OrderByDescending(r => r.DoneAt);

    public static List<Report> Save() => _reports.ToList();
    /// <summary>
    /// A null list from a save is replaced with an empty one; the tick clock restarts so the gap
    /// since the save is not counted as captain duty time.
    /// </summary>
    public static void Load(List<Report> reports) { _reports = reports ?? new List<Report>(); _lastTick = float.NaN; }
    public static void Reset() { _reports = new List<Report>(); _lastTick = float.NaN; }

    // Is this a report the captain actually reads?
    public static bool CaptainReads(Kind kind) => !IsRequest(kind) && kind != Kind.PrintSearch;
    // Is it a request to a court or another force, reviewed through Tasks rather than captain read time?
    public static bool IsRequest(Kind kind) => IsApplication(kind) || kind == Kind.Transfer;
    // A warrant/arrest application has a trackable review outcome; a transfer request is simpler.
    public static bool IsApplication(Kind kind) => kind is Kind.Warrant or Kind.Arrest;

    // Captain's own duty-time per report, scaled down by the review factor for every level of impatience.
    public static float ReadHours() =>
        Math.Max(0, Plugin.Cfg.CaptainReadHours.Value) *
        (float)Math.Pow(Math.Clamp(Plugin.Cfg.ImpatienceReviewFactor.Value, 0f, 1f), Impatience.Level());

    /// <summary>
    /// Ref is a float, so matches use a 0.01 tolerance rather than equality; ids beyond float
    /// precision could compare equal. Requests only block a new one while still unwritten, while
    /// any other report blocks it for as long as it stays on the list.
    /// </summary>
    public static bool Has(Kind kind, float reference) =>
        _reports.Any(r => r.Kind == kind && Math.Abs(r.Ref - reference) < 0.01f &&
                          (!IsRequest(kind) || !r.Done));

    // Was that exact thing reported and written, as long as the report is still on the list?
    public static bool Written(Kind kind, float reference) =>
        _reports.Any(r => r.Kind == kind && r.Done && Math.Abs(r.Ref - reference) < 0.01f);

    // A report became due. Null when not employed or when the same report is already owed.
    public static Report Expect(Kind kind, string title, float reference)
    {
        // Returns null also when the same kind and reference is already owed, so callers must
        // check before setting fields.
        if (!Employment.Employed || Has(kind, reference)) return null;
        float now = SessionData.Instance.gameTime;
        bool urgent = IsUrgent(kind);
        float days = urgent ? UrgentDays() : NormalDays();
        var report = new Report
        {
            Kind = kind, Title = title, Created = now, Due = now + 24f * days,
            Urgent = urgent,
            Hours = HoursFor(kind),
            Ref = reference
        };
        _reports.Add(report);
        Plugin.Log.LogInfo($"[report] expected: {title} ({report.Hours:0.#}h, {(urgent ? "urgent, " : "")}due in {days:0.#} days)");
        GameMessage.Broadcast((urgent ? "Urgent report" : "Report") + " due: " + title + ".",
                              InterfaceController.GameMessageType.standard,
                              InterfaceControls.Icon.folder, null);
        return report;
    }

    // A warrant is already a lot of paperwork, so it always costs something, and more when there
    // is more behind it.
    public static string ExpectWarrant(CaseBoard.Place place, int grounds, NewAddress station)
    {
        // Never two unwritten applications at once.
        if (_reports.Any(r => !r.Done && r.Kind == Kind.Warrant))
            return "Finish the warrant application you started first (Reports).";

        // Example: 1h base, 10 minutes per ground, 6 grounds gives 2h, then capped at
        // WarrantAppMaxHours.
        float hours = Math.Min(Plugin.Cfg.WarrantAppMaxHours.Value,
                               Plugin.Cfg.WarrantAppHours.Value + grounds * Plugin.Cfg.WarrantMinutesPerGround.Value / 60f);
        var report = Expect(Kind.Warrant, "Warrant application: " + place.Address.name, place.Address.id);
        if (report == null) return "You can't file that application now.";
        // Set after Expect(), which sized the report with the default hours; the warrant cost
        // replaces that. A negative grounds count or config could make this below the base cost.
        report.Hours = hours;
        report.Grounds = grounds;
        report.Station = station?.id ?? Warrants.LastStationId;
        report.CaseId = CasePanelController.Instance?.activeCase?.id;   // belongs to the open case
        return $"Warrant application for {place.Address.name} started. Write it up in Reports " +
               $"(about {Math.Max(1, (int)Math.Round(hours * 60))} min).";
    }

    // Arrest warrants: one unwritten application at a time as well.
    public static string ExpectArrest(CaseBoard.Suspect suspect, int grounds, NewAddress station, bool armed = false)
    {
        if (_reports.Any(r => !r.Done && r.Kind == Kind.Arrest))
            return "Finish the arrest warrant application you started first (Reports).";

        float hours = Math.Min(Plugin.Cfg.WarrantAppMaxHours.Value,
                               Plugin.Cfg.WarrantAppHours.Value + grounds * Plugin.Cfg.WarrantMinutesPerGround.Value / 60f);
        string name = suspect.Human.GetCitizenName();
        var report = Expect(Kind.Arrest, "Arrest warrant application: " + name, suspect.Human.humanID);
        if (report == null) return "You can't file that application now.";
        report.Hours = hours;
        report.Grounds = grounds;
        report.Station = station?.id ?? Warrants.LastStationId;
        report.Armed = armed;
        report.CaseId = CasePanelController.Instance?.activeCase?.id;
        return $"Arrest warrant application for {name} started{(armed ? " (suspect marked as armed)" : "")}. " +
               $"Write it up in Reports (about {Math.Max(1, (int)Math.Round(hours * 60))} min).";
    }

    // Asking the forensics lab to look for something in their database of recorded fingerprints.
    // Returns a message: either that this asking is already in flight, or what is owed next
    // (the write-up, then a wait for the lab).
    public static string ExpectPrintSearch(string pattern, NewAddress station)
    {
        // Checks both the unwritten write-ups and the lab's own queue, so the same pattern cannot
        // be asked twice whether it is still being written or already sent.
        if (_reports.Any(r => !r.Done && r.Kind == Kind.PrintSearch && r.Pattern == pattern) ||
            PrintSearch.Pending.Any(p => p.Pattern == pattern))
            return "You've already asked the lab about " + pattern + ".";
        // Ref only has to tell print searches apart, so each gets one more than the highest so far.
        float justAfter = 1f +
            (_reports.Where(r => r.Kind == Kind.PrintSearch).Select(r => r.Ref).DefaultIfEmpty(0f).Max());
        var report = Expect(Kind.PrintSearch, "Print search: " + pattern, justAfter);
        if (report == null) return "You can't file that request now.";
        report.Pattern = pattern;
        report.Station = station?.id ?? Warrants.LastStationId;
        return $"Print search for {pattern} started. Write it up in Reports " +
               $"(about {Math.Max(1, (int)Math.Round(report.Hours * 60))} min), then the lab needs about {PrintSearch.LabHours(pattern):0.#}h.";
    }

    // A crime scene write-up costs more when the scene has more behind it: each distinct address
    // or street that evidence belongs to is one more place to document.
    public static void Refresh(Report r)
    {
        if (r.Kind != Kind.CrimeScene || r.Done) return;
        // Ref is stored as a float; the cast truncates, which is exact for ids within float
        // precision.
        var place = SceneOf((int)r.Ref);
        if (place == null) return;
        int links = CaseBoard.SceneLinks(place);
        r.Grounds = links;
        // A slightly harder case means a slightly longer write-up, up to a cap.
        r.Hours = Math.Min(Plugin.Cfg.SceneReportMaxHours.Value,
            Plugin.Cfg.SceneReportHours.Value + links * Plugin.Cfg.SceneMinutesPerLink.Value / 60f);
    }

    // Crime scene reports reference a location: a real address, or a street (negative, -(id+2)).
    public static NewGameLocation SceneOf(int key)
    {
        CityData city = CityData.Instance;
        if (city == null) return null;
        if (key >= 0)
            return city.addressDictionary != null && city.addressDictionary.TryGetValue(key, out NewAddress a) ? a : null;
        // Streets are stored as -(id+2) so that -1, the "not used" Ref, never maps to a street:
        // key -2 is street 0, key -5 is street 3.
        int streetId = -key - 2;
        if (city.streetDirectory != null)
            foreach (StreetController st in city.streetDirectory)
                if (st != null && st.streetID == streetId) return st;
        return null;
    }

    // Only crime-scene write-ups are time-critical (witnesses forget, scenes get cleared); every
    // other report gets the normal deadline.
    public static bool IsUrgent(Kind kind) => kind == Kind.CrimeScene;

    // How long an urgent report gets; kept separate from the normal deadline so scenes can be
    // time-critical without applications and write-ups becoming equally urgent.
    public static float UrgentDays() => Math.Max(0.1f, Plugin.Cfg.UrgentReportDays.Value);
    /// <summary>
    /// Example: 3 days normal, 0.5 per level, level 4 gives 1 day. It never drops below the urgent
    /// deadline, so a crime scene is never given longer than an ordinary report.
    /// </summary>
    public static float NormalDays() =>
        Math.Max(UrgentDays(), Plugin.Cfg.ReportDays.Value - Impatience.Level() * Plugin.Cfg.ImpatienceDaysPerLevel.Value);

    private static float HoursFor(Kind kind) => kind switch
    {
        Kind.Shift => Plugin.Cfg.ShiftReportHours.Value,
        Kind.CrimeScene => Plugin.Cfg.SceneReportHours.Value,
        Kind.Paperwork => Plugin.Cfg.PaperworkHours.Value,
        Kind.Case => Plugin.Cfg.CaseReportHours.Value,
        Kind.PrintSearch => Plugin.Cfg.PrintSearchWriteHours.Value,
        Kind.Transfer => Math.Max(0.05f, Plugin.Cfg.TransferWriteHours.Value),
        _ => Plugin.Cfg.ExplanationHours.Value,
    };

    // Puts desk time towards writing the report. Returns true when it is complete and sent.
    public static bool Write(Report report, float hours)
    {
        if (report.Done || hours <= 0) return false;
        // Progress is capped at Hours, so extra desk time is not carried over to another report.
        report.Progress = Math.Min(report.Hours, report.Progress + hours);
        if (report.Progress < report.Hours) return false;

        // Done is set before the filing calls below, so none of them can see this report as still
        // unwritten.
        report.Done = true;
        report.DoneAt = SessionData.Instance.gameTime;
        if (CaptainReads(report.Kind))
            report.ReadLeft = ReadHours();
        if (report.Kind == Kind.Warrant) FileWarrant(report);
        if (report.Kind == Kind.Arrest) FileArrest(report);
        if (report.Kind == Kind.Transfer) Transfer.File(report);
        if (report.Kind == Kind.PrintSearch && report.Pattern != null) PrintSearch.Send(report.Pattern, report.Station);
        if (report.Kind == Kind.CrimeScene) CallOuts.OnSceneReport(report.Ref);

        // Writing up the shift marks that shift as reported.
        if (report.Kind == Kind.Shift)
            foreach (Shifts.Shift shift in Shifts.All)
                if (Math.Abs(shift.Start - report.Ref) < 0.01f) shift.Reported = true;

        Plugin.Log.LogInfo($"[report] done: {report.Title}");
        GameMessage.Broadcast("Report filed: " + report.Title + ".",
                              InterfaceController.GameMessageType.standard,
                              InterfaceControls.Icon.arrow_right, null);
        return true;
    }

    // A written warrant application becomes real: it goes in as a request with the court, and
    // only then is there grounds-on-paper that can be refused, withdrawn or granted.
    private static void FileWarrant(Report r)
    {
        var place = CaseBoard.Places().FirstOrDefault(p => p.Address.id == (int)r.Ref);
        if (place == null)
        {
            r.State = WarrantState.NotFiled;
            GameMessage.Broadcast("The place is no longer on your case board; the application was not filed.",
                                  InterfaceController.GameMessageType.standard,
                                  InterfaceControls.Icon.X, null);
            return;
        }
        var city = CityData.Instance?.addressDictionary;
        var station = r.Station >= 0 && city != null && city.TryGetValue(r.Station, out NewAddress a) ? a : null;
        string msg = Warrants.File(place, CaseBoard.GroundsFor(place.Evidence, CaseBoard.PinnedIds()), station);

        // File() may refuse (already have one for this place, or no station): then nothing was
        // actually submitted, and the report should not claim it was.
        var pending = Warrants.Current;
        // The match on address, an empty ReportId and a SubmittedAt equal to this moment is how a
        // refused File() is told apart from an older application that already stands for the
        // place. Without the time check, a report could attach itself to a warrant it did not
        // submit.
        if (pending != null && pending.AddressId == (int)r.Ref && pending.ReportId == null &&
            Math.Abs(pending.SubmittedAt - SessionData.Instance.gameTime) < 0.001f)
        {
            pending.ReportId = r.Id;
            pending.CaseId = r.CaseId;
            r.State = WarrantState.UnderReview;
        }
        else r.State = WarrantState.NotFiled;
        GameMessage.Broadcast(msg, InterfaceController.GameMessageType.standard,
                              InterfaceControls.Icon.folder, null);
    }

    // The arrest-warrant equivalent: only filed once the report is written, and re-reads the
    // Resolution Form at the moment of filing rather than trusting whoever wrote the report
    // (they may have changed their mind since).
    private static void FileArrest(Report r)
    {
        // With no CaseId, the form of the currently active case is read instead, which may differ
        // from the case open when the application was started.
        ResolveForm.Answer answer = ResolveForm.Read(r.CaseId.HasValue ? ResolveForm.ById(r.CaseId) : ResolveForm.ActiveCase());
        if (answer.Human == null || answer.Human.humanID != (int)r.Ref)
        {
            r.State = WarrantState.NotFiled;
            Plugin.Log.LogInfo($"[arrest] application not filed: the Resolution Form no longer names the person " +
                               $"({answer.State}): {r.Title}");
            GameMessage.Broadcast("Your Resolution Form no longer names that person as the killer; the arrest warrant application was not filed.",
                                  InterfaceController.GameMessageType.standard, InterfaceControls.Icon.X, null);
            return;
        }
        var suspect = CaseBoard.SuspectFor(answer.Human);
        var city = CityData.Instance?.addressDictionary;
        var station = r.Station >= 0 && city != null && city.TryGetValue(r.Station, out NewAddress a) ? a : null;
        string msg = Arrests.File(suspect, CaseBoard.GroundsFor(suspect), station, r.Armed);

        var pending = Arrests.Current;
        // Same test as for warrants: only an application submitted at this exact game time for
        // this person, and not yet linked, counts as the one this report filed.
        if (pending != null && pending.TargetId == (int)r.Ref && pending.ReportId == null &&
            Math.Abs(pending.SubmittedAt - SessionData.Instance.gameTime) < 0.001f)
        {
            pending.ReportId = r.Id;
            pending.CaseId = r.CaseId;
            r.State = WarrantState.UnderReview;
        }
        else r.State = WarrantState.NotFiled;
        GameMessage.Broadcast(msg, InterfaceController.GameMessageType.standard, InterfaceControls.Icon.folder, null);
    }

    // The court decided: keep the write-up in the record, annotated with the outcome.
    public static void OnArrestDecided(Arrests.Application pending, WarrantState state)
    {
        var report = pending.ReportId == null ? null : _reports.FirstOrDefault(r => r.Id == pending.ReportId);
        if (report != null) report.State = state;
    }

    public static void OnWarrantDecided(Warrants.Pending pending, WarrantState state)
    {
        var report = pending.ReportId != null
            ? _reports.FirstOrDefault(r => r.Id == pending.ReportId)
            : _reports.Where(r => r.Kind == Kind.Warrant && r.Done && (int)r.Ref == pending.AddressId &&
                                  r.State is WarrantState.None or WarrantState.UnderReview)
                      .OrderByDescending(r => r.DoneAt).FirstOrDefault();
        if (report != null) report.State = state;
    }

    // "I don't need this one" for a request the player has decided against filing at all.
    // Unwritten requests only: once a request is filed, it stands.
    public static bool Discard(Report r, string reason = null)
    {
        // Remove() failing means the report was not on the list; the messages below then never go
        // out.
        if (!IsRequest(r.Kind) || r.Done || !_reports.Remove(r)) return false;

        if (r.Kind == Kind.Transfer)
        {
            Plugin.Log.LogInfo($"[transfer] request discarded before filing{(reason == null ? "" : " (" + reason + ")")}");
            GameMessage.Broadcast(reason == null ? "Transfer request discarded." : "Transfer request discarded: " + reason + ".",
                                  InterfaceController.GameMessageType.standard,
                                  InterfaceControls.Icon.X, null);
            return true;
        }

        bool arrest = r.Kind == Kind.Arrest;
        string application = arrest ? "Arrest warrant application: " : "Warrant application: ";
        Plugin.Log.LogInfo($"[{(arrest ? "arrest" : "warrant")}] application discarded before filing: " +
                           r.Title + (reason == null ? "" : " (" + reason + ")"));
        // Strips the title prefix to recover the place or person name for the message.
        string target = r.Title.StartsWith(application) ? r.Title.Substring(application.Length) : r.Title;
        string what = arrest ? "Arrest warrant application" : "Warrant application";
        GameMessage.Broadcast(reason == null
            ? $"{what} for {target} discarded."
            : $"{what} for {target} discarded: {reason}.",
            InterfaceController.GameMessageType.standard,
            InterfaceControls.Icon.X, null);
        return true;
    }

    public static Report UnwrittenWarrant(int addressId) =>
        _reports.FirstOrDefault(r => r.Kind == Kind.Warrant && !r.Done && (int)r.Ref == addressId);

    public static Report UnwrittenArrest(int humanId) =>
        _reports.FirstOrDefault(r => r.Kind == Kind.Arrest && !r.Done && (int)r.Ref == humanId);
    public static Report UnwrittenArrest() => _reports.FirstOrDefault(r => r.Kind == Kind.Arrest && !r.Done);
    public static Report UnwrittenTransfer() => _reports.FirstOrDefault(r => r.Kind == Kind.Transfer && !r.Done);

    public static Report ById(string id) => id == null ? null : _reports.FirstOrDefault(r => r.Id == id);

    // The shift did not go ahead, so the report for it is not owed any more.
    public static int DropForShift(float shiftStart)
    {
        int removed = _reports.RemoveAll(r => !r.Done && (r.Kind == Kind.Shift || r.Kind == Kind.Late || r.Kind == Kind.Missed) &&
                                              Math.Abs(r.Ref - shiftStart) < 0.01f);
        if (removed > 0)
            Plugin.Log.LogInfo($"[report] dropped {removed} report(s) for a cancelled shift");
        return removed;
    }

    // Writing a crime scene report covers for not filing the shift report: same explanation.
    public static void DropShiftReport(float shiftStart)
    {
        if (_reports.RemoveAll(r => !r.Done && r.Kind == Kind.Shift && Math.Abs(r.Ref - shiftStart) < 0.01f) > 0)
            Plugin.Log.LogInfo("[report] the crime scene write-up covers this shift: shift report dropped");
    }

    // Closing the case settles any unwritten application that belongs to it: it goes the same
    // way as one you chose to discard.
    public static void DropWarrantApplications(int caseId)
    {
        foreach (Report r in _reports.Where(r => IsApplication(r.Kind) && !r.Done &&
                                                 r.CaseId == caseId).ToList())
            Discard(r, "case closed");
    }

    private static StatusPreset _focused;    // cached lookup of the game's "Focused" status

    public static bool Focused()
    {
        // The custom comparison casts use Unity's object equality, so a destroyed preset reads as
        // null and the lookup is done again.
        if ((SoCustomComparison)_focused == (SoCustomComparison)null)
        {
            var list = Toolbox.Instance?.allStatuses;
            if (list != null)
                foreach (var preset in list)
                    if ((SoCustomComparison)preset != (SoCustomComparison)null && preset.name == "Focused")
                        _focused = preset;
        }
        var active = StatusController.Instance?.activeStatuses;
        return (SoCustomComparison)_focused != (SoCustomComparison)null && active != null && active.Contains(_focused);
    }

    // Desk work goes faster when focused. Never below 1x.
    public static float WriteRate() => Focused() ? Math.Max(1f, Plugin.Cfg.FocusedWriteBonus.Value) : 1f;

    // How many reports due in [from, to) were not written by their due time, whether still
    // unwritten or written late. Print searches and transfer requests don't count.
    public static int Overdue(float from, float to) =>
        _reports.Count(r => r.Kind != Kind.PrintSearch && r.Kind != Kind.Transfer && r.Due >= from && r.Due < to &&
            (!r.Done || r.DoneAt > r.Due));

    public static void Tick(float now)
    {
        // Each report that went past its due time unwritten earns one discipline mark; requests
        // and print searches never do.
        foreach (var r in _reports.ToList())
        {
            if (r.Done || r.OverdueCounted || IsRequest(r.Kind) || r.Kind == Kind.PrintSearch) continue;
            // A report exactly at its due time is not yet overdue.
            if (now <= r.Due) continue;

            // Marked before the strike so each report draws one mark at most, however many ticks
            // it stays late.
            r.OverdueCounted = true;
            Discipline.Strike("Overdue report", $"your report \"{r.Title}\" was due {Shifts.Day(r.Due)} " +
                CaptainVoice.Pick(
                    new[] { "and I still don't have it." },
                    new[] { "and it isn't on my desk." },
                    new[] { "and I still don't have it. I know you're busy, but I need it." },
                    new[] { "and I still don't have it. Upstairs keeps asking me for it." },
                    new[] { "and has not been filed." },
                    new[] { "and it's still not on my desk. I checked under the coffee cups, too.",
                            "and my desk is starting to feel neglected." }));
        }

        // The captain reads each report once she is back on duty with the time to do it.
        float dutyPassed = float.IsNaN(_lastTick) ? 0f : Captain.DutyHours(_lastTick, now);
        _lastTick = now;
        foreach (Report r in _reports)
        {
            if (!r.Done || r.ReadAt >= 0 || !CaptainReads(r.Kind)) continue;   // requests are not read by her
            // Covers reports loaded or filed without a read time; they get the read time in force
            // now, not the one at filing.
            if (r.ReadLeft < 0) r.ReadLeft = ReadHours();   // filed without a read time yet
            r.ReadLeft -= dutyPassed;
            if (r.ReadLeft > 0) continue;

            // Clamped to 0 so a read report never shows negative time left.
            r.ReadLeft = 0;
            r.ReadAt = now;
            Plugin.Log.LogInfo($"[report] read by the captain: {r.Title}");
            if (Plugin.Cfg.DebugLogging.Value)
                GameMessage.Broadcast((Captain.Job() == null ? "The captain" : Captain.Name()) + " read your report: " + r.Title + ".",
                                      InterfaceController.GameMessageType.standard,
                                      InterfaceControls.Icon.folder, null);
        }

        // Completed reports leave the list after a retention window; closed-case completed
        // reports are kept much longer because they are the department's case file.
        _reports.RemoveAll(r => r.Done && Math.Max(r.Created, r.DoneAt) < now - (r.Kind == Kind.Case ? KeepCaseHours : KeepDoneHours));
    }
}
