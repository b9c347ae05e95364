using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using DetectiveRoutine.Cruncher.Retro;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>
/// The captain of the squad the detective works in. He signs the orders the detective
/// carries and reads the reports they file, so his shifts are the detective's calendar.
///
/// The rule: the captain works office hours, Monday to Friday, and while he is off or out
/// another division's captain on shift takes his place. Between the two, no case waits
/// on the bench because its man has gone home.
///
/// <para>Workweek belongs to <see cref="Occupation"/>, not the employee, so this edits the
/// captain's calendar in place instead of assigning just him one - another captain in the
/// job later takes Monday to Friday too. The occupation is re-read rather than cached,
/// because the engine's load swaps the game's facts for the save's copies in place - a
/// cache holds a stale employee for the rest of the session.</para>
/// </summary>
public static class Captain
{
  /// <summary>Share of an hour a report moves while only a stand-in reviews it.</summary>
  public const float ActingSpeed = 0.5f;

  /// <summary>
  /// Native pointer of the occupation already given its workweek. Zero means none yet. A load that
  /// swaps in the save's occupation brings a new pointer, so that one is checked again.
  /// </summary>
  private static nint _adjusted;

  public static Occupation Job() => JobOf(Employment.Division);

  /// <summary>The captain <paramref name="division"/>'s roster holds.</summary>
  public static Occupation JobOf(Company division)
  {
    // A missing division or roster yields no captain rather than an error.
    var roster = division?.companyRoster;
    if (roster == null) return null;
    foreach (var occupation in roster)
      if (occupation != null && occupation.isOwner && occupation.employee != null)
        return occupation;
    return null;
  }

  /// <summary>On shift at <paramref name="time"/>, as the captain's own calendar has it.</summary>
  public static bool OnDuty(float time)
  {
    var job = Job();
    // No captain to answer to - the detective alone, or a roster that lost him - means
    // nothing in the morning is anybody's business; off-hours only.
    return job == null || OnDuty(job, time);
  }

  /// <summary>
  /// On shift for <paramref name="job"/> at <paramref name="time"/>, gated by
  /// <see cref="Occupation.startTimeDecimalHour"/> and <see cref="Occupation.endTimeDecialHour"/>.
  /// A shift that runs past midnight counts for the day it began.
  /// </summary>
  public static bool OnDuty(Occupation job, float time)
  {
    var session = SessionData.Instance;
    var from = job.startTimeDecimalHour;
    var to = job.endTimeDecialHour;
    float hour = 0;
    SessionData.WeekDay day = default;
    int year = 0;
    SessionData.Month month = default;
    int number = 0;
    session.ParseTimeData(time, ref hour, ref day, ref year, ref month, ref number);
    if (to > from)
      return hour >= from && hour < to && Works(job, day);
    // Overnight shift (end at or before start), e.g. 22 to 6: at 23:00 today's workday decides.
    if (hour >= from) return Works(job, day);

    // Before the end hour, e.g. 03:00 in a 22-to-6 shift, the shift began the day before.
    if (hour < to)
    {
      float earlier = 0;
      SessionData.WeekDay yesterday = default;
      // Parsing the time 24 hours earlier gives yesterday's weekday, so 03:00 Tuesday is on duty
      // only if Monday is worked.
      session.ParseTimeData(time - 24, ref earlier, ref yesterday, ref year, ref month, ref number);
      return Works(job, yesterday);
    }

    return false;
  }

  /// <summary>
  /// Hours in [from, to) the captain is on duty and in, probed once per hour at its
  /// middle. Nothing for an empty or overlong span.
  /// </summary>
  public static float DutyHours(float from, float to)
  {
    var span = to - from;
    // A span that is empty, backwards, or 48 hours or longer counts for nothing.
    if (span <= 0 || span >= 48) return 0;
    float hours = 0;
    for (var t = from; t < to; t++)
    {
      // The last step may be a fraction of an hour. For 9.0 to 11.5 the probes fall at 9.5, 10.5
      // and 11.25, and the last adds at most 0.5.
      var part = Math.Min(1, to - t);
      if (In(t + (part * 0.5f))) hours += part;
    }

    return hours;
  }

  /// <summary>Someone is where the captain's paper says at <paramref name="time"/>.</summary>
  public static bool In(float time) => OnDuty(time) && !Arrests.CaptainOut(time);

  /// <summary>
  /// The captain standing in at <paramref name="time"/> while the detective's own is away -
  /// the first, by division id, among the other divisions' captains who is alive, in the
  /// world, not on leave and on shift. Null while the detective's own captain is in, when
  /// there is no captain at all, or when nobody can stand in.
  /// </summary>
  public static Human Acting(float time)
  {
    if (In(time) || Job() == null) return null;
    var assigned = Employment.Division;

    // Ladder order, because it is all the world offers - there is no date a citizen was
    // appointed by.
    foreach (var division in Divisions.AllDivisions().OrderBy(d => d.companyID))
    {
      // The detective's own division never stands in for itself.
      if (assigned != null && division.companyID == assigned.companyID) continue;
      var job = JobOf(division);
      var captain = job?.employee;
      if (job == null || captain == null || captain.isDead || captain.removedFromWorld ||
          SickLeave.OnLeave(captain.humanID) || !OnDuty(job, time)) continue;
      return captain;
    }

    return null;
  }

  /// <summary>
  /// The captain who signs for reports at <paramref name="time"/> - the detective's own
  /// captain when he is at his desk, otherwise the one standing in.
  /// </summary>
  public static Human Reviewer(float time) =>
    In(time) ? Employment.Division?.director : Acting(time) ?? Employment.Division?.director;

  /// <summary>
  /// Hours in [from, to) a report waits at the captain's desk - a full hour when that
  /// captain is at it, half when only a stand-in is. Nothing waits with no captain at all.
  /// </summary>
  public static float ReviewHours(float from, float to)
  {
    var span = to - from;
    if (span <= 0 || span >= 48) return 0;
    float hours = 0;
    for (var t = from; t < to; t++)
    {
      var part = Math.Min(1, to - t);
      var at = t + (part * 0.5f);
      if (In(at)) hours += part;
      else if (Acting(at) != null) hours += part * ActingSpeed;
    }

    return hours;
  }

  /// <summary>
  /// Credits a stand-in who reviewed for the detective's own captain, and logs it.
  /// Nothing when the reviewer is the division's own captain.
  /// </summary>
  public static void ThankStandIn(Human reviewer, string what)
  {
    var boss = Employment.Division?.director;
    // Native pointers are compared, so two managed wrappers of the same captain count as one.
    if (reviewer == null || boss == null || reviewer.Pointer == boss.Pointer) return;
    Plugin.Log.LogInfo($"[warrant] {what}: {boss.GetCitizenName()} is off, " +
                       $"{reviewer.GetCitizenName()} ({reviewer.job?.employer?.name}) stood in");
    Ratings.Add(reviewer.humanID, 1,
      $"stood in for {boss.GetCitizenName()}: {what}");
  }

  /// <summary>
  /// Who reports go to given he is off - named, so the notes still dated out
  /// read true. Empty while the regular captain is in: the filings need no caveat
  /// then, since the line they were written against was true.
  /// </summary>
  public static string WhoReviews()
  {
    var now = SessionData.Instance.gameTime;
    // The empty string tells callers to add no caveat.
    if (In(now)) return "";
    var standIn = Acting(now);
    if (standIn == null) return $"{Name()} is off; it waits for a captain.";

    // retro's short form, so the sheet reads the way the lounge calls it.
    var division = standIn.job?.employer?.name;
    return $"{Name()} is off; {standIn.GetCitizenName()} ({RetroShort(division)}) stands in.";
  }

  /// <summary>Retro's short name for a division, or a generic one when it has none.</summary>
  private static string RetroShort(string name) =>
    name != null ? RetroUi.ShortDivision(name) : "another division";

  /// <summary>
  /// The sign-off of a report a stand-in is carrying - empty when the reviewer is the
  /// division's own captain.
  /// </summary>
  public static string StandIn(Human reviewer)
  {
    var boss = Employment.Division?.director;
    if (reviewer == null || boss == null || reviewer.Pointer == boss.Pointer) return "";
    return $" I'm standing in for Captain {MailLinks.Name(boss, "")}, who's off duty.";
  }

  /// <summary>
  /// Whether <paramref name="time"/> falls on the first day of the week the captain works,
  /// counted from Monday, while he is on duty and in.
  /// <para>With no captain to read, Monday is the first day.</para>
  /// </summary>
  public static bool FirstDayOfHisWeek(float time)
  {
    var job = Job();
    SessionData.WeekDay day = default;
    float hour = 0;
    int year = 0;
    SessionData.Month month = default;
    int number = 0;

    SessionData.Instance.ParseTimeData(time, ref hour, ref day, ref year, ref month, ref number);
    // With no captain, only Monday is the first day, whatever the hour.
    if (job == null) return day == SessionData.WeekDay.monday;
    // The first day counts only while he is on duty and not out.
    if (!OnDuty(time) || Arrests.CaptainOut(time)) return false;

    // The calendar's own first working day from Monday on, not always Monday.
    var first = MondayFirst.FirstOrDefault(d => Works(job, d));
    return day == first;
  }

  // Monday-first, in SessionData.WeekDay's own order.
  private static readonly SessionData.WeekDay[] MondayFirst =
  [
    SessionData.WeekDay.monday, SessionData.WeekDay.tuesday, SessionData.WeekDay.wednesday,
    SessionData.WeekDay.thursday, SessionData.WeekDay.friday, SessionData.WeekDay.saturday,
    SessionData.WeekDay.sunday
  ];

  /// <summary>Whether <paramref name="job"/> works <paramref name="day"/>, reading its <c>workDaysList</c>.</summary>
  private static bool Works(Occupation job, SessionData.WeekDay day)
  {
    var days = job.workDaysList;
    // A null or empty day list counts as working every day.
    if (days == null || days.Count == 0) return true;
    foreach (var worked in days)
      if (worked == day) return true;

    return false;
  }

  /// <summary>Put the captain on a Monday-to-Friday calendar, once per occupation.</summary>
  public static void EnsureWorkweek()
  {
    if (!Plugin.Cfg.CaptainWorkweek.Value) return;

    // While realistic shifts is on, the captain's calendar is not this one's to set.
    if (Plugin.Cfg.RealisticShifts.Value) return;
    // Occupation, not employee: a workweek is the job's calendar, and the owner changes -
    // reassigning an employee would leave the next captain without one.
    var job = Job();
    // Each occupation is edited at most once per pointer.
    if (job == null || job.Pointer == _adjusted) return;

    SessionData.WeekDay[] monToFri =
    [
      SessionData.WeekDay.monday, SessionData.WeekDay.tuesday, SessionData.WeekDay.wednesday,
      SessionData.WeekDay.thursday, SessionData.WeekDay.friday
    ];
    var current = job.workDaysList;
    // This is a set comparison: exactly five entries, each weekday present. Any other list,
    // duplicates included, is replaced.
    var already = current != null && current.Count == monToFri.Length;
    if (already)
    {
      foreach (var day in monToFri)
        if (!current.Contains(day))
          already = false;
    }

    if (!already)
    {
      // A fresh game-side list is assigned in place of the existing one, replacing the calendar on
      // the occupation itself.
      var days = new Il2CppSystem.Collections.Generic.List<SessionData.WeekDay>();
      foreach (var day in monToFri) days.Add(day);
      job.workDaysList = days;
      Plugin.Log.LogInfo($"[pay] {Name()} now works Monday to Friday");
    }

    // The occupation is marked even when it already matched, so it is not rescanned.
    _adjusted = job.Pointer;
  }

  /// <summary>
  /// A memo from the captain's own desk, sent by the captain or, if the job is empty, by
  /// the warrant mail's usual sender.
  /// </summary>
  /// <param name="mood">
  /// Whether to read the desk's weather into the memo (see <see cref="Impatience.MoodLine"/>).
  /// False when <paramref name="lines"/> already carries the matching beat - the clean
  /// bill variant, say - so the same message doesn't get printed twice.
  /// </param>
  public static void Memo(string subject, string text, bool mood = true,
    IEnumerable<string> lines = null)
  {
    var division = Employment.Division;
    var boss = division?.director;
    // With no captain in the job, the warrant mail's sender writes instead, and with neither no
    // memo is sent.
    var sender = boss ?? WarrantMail.Sender();
    if (sender == null) return;

    var moodLine = mood ? Impatience.MoodLine(CaptainVoice.Of(boss)) : null;

    // Null lines count as none, and the mood line, when present, always comes last.
    var all = (lines ?? Enumerable.Empty<string>())
      .Concat(moodLine != null ? new[] { moodLine } : Enumerable.Empty<string>()).ToList();
    WarrantMail.Letter(sender, text, subject.ToUpperInvariant(),
      MailLinks.CaptainSignature(boss, division), $"memo '{subject}'", all);
  }

  /// <summary>
  /// What a rank-and-file officer of the division is paid - the first roster entry that is
  /// neither owner nor team leader and has a salary. No roster entry to copy from means
  /// nothing to beat, not a made-up figure.
  /// </summary>
  public static float RankAndFileSalary()
  {
    var roster = Employment.Division?.companyRoster;
    // No division or roster means 0, never a guess.
    if (roster == null) return 0f;
    foreach (var occupation in roster)
      if (occupation is { isOwner: false, teamLeader: false } && occupation.salary > 0f)
        return occupation.salary;
    return 0f;
  }

  /// <summary>The captain by name, for screens that name him - the save's copy, not the game's.</summary>
  public static string Name() => Job()?.employee?.GetCitizenName() ?? "the captain";
}
