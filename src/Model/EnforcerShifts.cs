/*
 * Plans and applies weekly shifts for police officers and captains whenever the setting is on,
 * shortly after a save is loaded or a new game starts and then every 30 seconds. Tick gates the
 * timing, and Apply collects each division's staff, staggers the captains and gives larger
 * divisions their own three-slot rotas. Apply then draws a shared night watch from small divisions
 * until all seven nights are covered or nobody is left, and gives their remaining officers day and
 * evening rotas. Each plan is written to its job, or to the sick-leave record, only when its hours
 * or days differ, and changes are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Lib = SOD.Common.Lib;
using SOD.Common.Helpers;
using UnityEngine;
using DetectiveRoutine.Cruncher;

namespace DetectiveRoutine.Model
{
    /// <summary>On save load/new game, spread staggered 5-on/2-off rotas across every police
    /// division's officers, so the city covers day, evening and night: 7, 15 and 23 o'clock starts.</summary>
    public static class EnforcerShifts
    {
        /// <summary>Preset name of the officer job (SOD's Enforcer).</summary>
        private const string EnforcerJob = "Enforcer";

        /// <summary>
        /// Shift start hours, index-aligned with SlotNames: index 0 is day, 1 evening, 2 night.
        /// </summary>
        private static readonly float[] Starts = { 7f, 15f, 23f };
        private static readonly string[] SlotNames = { "day", "evening", "night" };

        /// <summary>Captain hours, handed out in turn.</summary>
        private static readonly (float start, float end)[] CaptainHours =
        {
            (9f, 17f), (14f, 22f), (12f, 20f),
        };

        /// <summary>
        /// Extra half hour added to every officer shift, so an 8-hour slot ends at 15.5, 23.5 or
        /// 7.5 and overlaps the next slot's start.
        /// </summary>
        private const float Handover = 0.5f;

        /// <summary>Unscaled time of the next one-off application after a save event; -1 when none is pending.</summary>
        private static float _firstAt = -1f;
        /// <summary>
        /// Label of the pending save event ("load" or "new game"), shown in the first log lines
        /// after it.
        /// </summary>
        private static string _when = "";
        /// <summary>
        /// Unscaled time before which the periodic recheck does nothing; pushed 30 seconds ahead
        /// after each run.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Last city night-watch log line, so an unchanged line is not logged again.
        /// </summary>
        private static string _lastWatch = "";

        /// <summary>One officer's (or a captain's) planned shift.</summary>
        private sealed class Plan
        {
            /// <summary>
            /// The occupation whose hours and work days are overwritten.
            /// </summary>
            public Occupation Job;
            public Human Who;
            public float Start;
            public float End;
            /// <summary>
            /// Work days; empty for a new plan until a rota or captain step fills it.
            /// </summary>
            public List<SessionData.WeekDay> Days = new List<SessionData.WeekDay>();
            /// <summary>
            /// Rota label for logs; Apply selects night officers for night coverage by the exact
            /// value "night".
            /// </summary>
            public string Slot = "";
        }

        /// <summary>One division's officers, their captain and their rotas.</summary>
        private sealed class Staff
        {
            public Company Company;
            public Plan Captain;
            /// <summary>
            /// Hashed company ID; seeds the rota's first day off and breaks ties when picking
            /// night-watch divisions.
            /// </summary>
            public uint Key;
            public List<Occupation> Officers = new List<Occupation>();
            /// <summary>Officers on the city night watch.</summary>
            public List<Occupation> Watch = new List<Occupation>();
            public List<Plan> Plans = new List<Plan>();
        }

        public static void Install()
        {
            // Both events only arm the delayed first run; the work happens later in Tick.
            Lib.SaveGame.OnAfterLoad += delegate { Schedule("load"); return; };
            Lib.SaveGame.OnAfterNewGame += delegate { Schedule("new game"); return; };
        }

        private static void Schedule(string when)
        {
            _when = when;
            // Arms the one-off run two unscaled seconds ahead; a second event before then just
            // moves it and replaces the label.
            _firstAt = Time.unscaledTime + 2f; // let the save finish loading
        }

        /// <summary>Applies the shifts shortly after a save event, then rechecks them every 30 seconds.</summary>
        public static void Tick()
        {
            // With the setting off nothing runs, and any pending first run stays armed until it is
            // turned on.
            if (!Plugin.Cfg.RealisticShifts.Value)
            {
                return;
            }

            float now = Time.unscaledTime;
            bool first = false;
            // A pending first run waits for its own time and ignores the 30-second timer; once due
            // it is cleared and runs with first set, which forces full logging.
            if (_firstAt >= 0f)
            {
                if (now < _firstAt)
                {
                    return;
                }
                first = true;
                _firstAt = -1f;
            }
            else if (now < _nextCheck)
            {
                return;
            }
            _nextCheck = now + 30f;

            // Any exception is logged and swallowed, so one failing pass does not stop later
            // rechecks.
            try { Apply(first); }
            catch (Exception ex) { Plugin.Log.LogError($"[shifts] could not set enforcer shifts: {ex}"); }
        }

        private static void Apply(bool first)
        {
            // Ordering by company ID keeps captain staggering and night-watch choices the same
            // from pass to pass.
            List<Staff> staffs = Divisions.AllDivisions().OrderBy(c => c.companyID).Select(Collect).ToList();
            StaggerCaptains(staffs);

            HashSet<int> covered = new HashSet<int>(); // days with a 'night' officer
            // Divisions with three or more officers run all three slots themselves; the days their
            // night officers work are recorded as covered nights.
            foreach (Staff st in staffs.Where(st => st.Officers.Count >= 3))
            {
                PlanRota(st, st.Officers, 3);
                foreach (Plan p in st.Plans.Where(p => p.Slot == "night"))
                {
                    foreach (SessionData.WeekDay d in p.Days)
                    {
                        covered.Add((int)d);
                    }
                }
            }

            // Small divisions share the city's night watch: one officer at a time, divisions with two
            // free officers first, then fewest watches, choosing the days off that leave most nights uncovered.
            List<Plan> nightWatch = new List<Plan>();
            // Divisions with one or two officers; divisions with none are never asked.
            List<Staff> sharers = staffs.Where(st => st.Officers.Count > 0 && st.Officers.Count < 3).ToList();
            // Each pass adds one watch officer working five nights, so the loop ends when all
            // seven days are covered or no sharing division has a free officer.
            while (covered.Count < 7)
            {
                Staff from = sharers.Where(st => st.Officers.Count - st.Watch.Count > 0)
                    .OrderByDescending(st => st.Officers.Count - st.Watch.Count >= 2)
                    .ThenBy(st => st.Watch.Count)
                    .ThenByDescending(st => st.Officers.Count - st.Watch.Count)
                    .ThenBy(st => st.Key)
                    .FirstOrDefault();
                if (from == null)
                {
                    break; // nobody can take a night, the city stays uncovered
                }
                // Takes the last not-yet-used officer in the hashed order from Collect.
                Occupation o = from.Officers.Where(o => !from.Watch.Contains(o)).Last();
                from.Watch.Add(o);
                // The officer's hashed ID seeds the search, so different officers start from
                // different days.
                int off = BestNightOff(covered, Mix(o.employee.humanID));
                Plan watch = NightPlan(o, off, "night watch");
                foreach (SessionData.WeekDay d in watch.Days)
                {
                    covered.Add((int)d);
                }
                from.Plans.Add(watch);
                nightWatch.Add(watch);
            }

            foreach (Staff st in sharers) // the rest keep day and evening rotas
            {
                List<Occupation> day = st.Officers.Where(o => !st.Watch.Contains(o)).ToList();
                // One remaining officer gets the day slot only; two get day and evening. With none
                // left the rota loop does not run.
                PlanRota(st, day, Math.Min(2, Math.Max(1, day.Count)));
            }

            // The captain's plan is written before the officers' plans of the same division.
            foreach (Staff st in staffs)
            {
                List<Plan> all = new List<Plan>();
                if (st.Captain != null)
                {
                    all.Add(st.Captain);
                }
                all.AddRange(st.Plans);
                int changed = 0;
                foreach (Plan p in all)
                {
                    if (Write(p))
                    {
                        changed++;
                    }
                }
                // A division is logged only when something changed, or on the first run after a
                // save event.
                if (changed != 0 || first)
                {
                    Write($"[shifts] {st.Company.name}" + (first ? $" (after {_when})" : "") +
                          $": {changed} changed; " +
                          (all.Count == 0 ? "nobody on staff" : string.Join("; ", all.Select(Describe))));
                }
            }

            // Lists the watch officers, otherwise says whether the divisions already cover all
            // nights or nobody was available, and appends how many nights stay uncovered.
            string watchLine = "[shifts] city night watch: " +
                               (nightWatch.Count != 0 ? string.Join("; ", nightWatch.Select(p => $"{p.Who.GetCitizenName()} ({p.Job.employer?.name}) {DayText(p.Days)}"))
                                : covered.Count == 7 ? "not needed, divisions cover their own nights" : "nobody available") +
                               (covered.Count >= 7 ? "" : $"; {7 - covered.Count} night(s) uncovered");
            // _lastWatch is updated even when nothing is logged, so the next pass compares against
            // the latest line.
            if (first || watchLine != _lastWatch)
            {
                Write(watchLine);
            }
            _lastWatch = watchLine;
        }

        private static void Write(string text)
        {
            // With debug logging on, shift lines go out at info level; otherwise they stay at
            // debug level.
            if (Plugin.Cfg.DebugLogging.Value)
            {
                Plugin.Log.LogInfo(text);
            }
            else
            {
                Plugin.Log.LogDebug(text);
            }
        }

        /// <summary>The day off (with the next one) that leaves the most still-uncovered nights worked,
        /// searching from the seed: rotates the shared watches across the week instead of stacking
        /// every division on the same day.</summary>
        private static int BestNightOff(HashSet<int> covered, uint seed)
        {
            // Tries all seven start days from seed mod 7; only a strictly larger gap count
            // replaces the choice, so ties keep the earliest day in search order. Example: covered
            // {0,1,2}, seed mod 7 = 3: day 3 gives 2 gaps, 6 gives 3, 0 gives 4 and wins over the
            // tie at 1, so days 0 and 1 are off.
            int off = 0;
            int mostGaps = -1;
            for (int i = 0; i < 7; i++)
            {
                int day = (int)((seed + (uint)i) % 7u);
                int gaps = 0;
                for (int j = 0; j < 7; j++)
                {
                    if (j != day && j != (day + 1) % 7 && !covered.Contains(j))
                    {
                        gaps++;
                    }
                }
                if (gaps > mostGaps)
                {
                    off = day;
                    mostGaps = gaps;
                }
            }
            return off;
        }

        /// <summary>Night officer from 23: 5 days on, with half an hour of handover at the end.</summary>
        private static Plan NightPlan(Occupation job, int off, string slot)
        {
            // End wraps past midnight: 23 + 8 + 0.5 = 31.5, repeated into 0-24, is 7.5.
            return new Plan
            {
                Job = job,
                Who = job.employee,
                Slot = slot,
                Start = Starts[2],
                End = Mathf.Repeat(Starts[2] + 8f + Handover, 24f),
                Days = WorkDaysOff(off),
            };
        }

        /// <summary>The week's work days, with the given day and the next one off.</summary>
        private static List<SessionData.WeekDay> WorkDaysOff(int off)
        {
            List<SessionData.WeekDay> days = new List<SessionData.WeekDay>();
            for (int k = 0; k < 7; k++)
            {
                // The day after off wraps, so off = 6 gives days 6 and 0 off and days 1 to 5
                // worked.
                if (k != off && k != (off + 1) % 7)
                {
                    days.Add((SessionData.WeekDay)k);
                }
            }
            return days;
        }

        /// <summary>Gives the captains staggered hours and days off, so they are not all on and off
        /// together. The player's own command is left alone.</summary>
        private static void StaggerCaptains(List<Staff> staffs)
        {
            // -1 when the player has no division, so then no captain is excluded.
            int own = Employment.Employed ? Employment.Division?.companyID ?? -1 : -1;
            List<Staff> captained = staffs.Where(st => st.Captain != null && st.Company.companyID != own).ToList();
            for (int i = 0; i < captained.Count; i++)
            {
                (float start, float end) hrs = CaptainHours[i % CaptainHours.Length];
                float start = hrs.start, end = hrs.end;
                Plan p = captained[i].Captain;
                p.Start = start;
                p.End = end;
                // Days off spread evenly over the week: with three captains they start on days 0,
                // 2 and 4 (7/3 = 2, 14/3 = 4).
                p.Days = WorkDaysOff(i * 7 / Math.Max(1, captained.Count));
                p.Slot = "captain (staggered)";
            }
        }

        private static Staff Collect(Company c)
        {
            Staff st = new Staff { Company = c, Key = Mix(c.companyID) };
            // A division without a roster yields an empty staff with no captain, which Apply skips
            // except for logging.
            Il2CppSystem.Collections.Generic.List<Occupation> roster = c.companyRoster;
            if (roster == null)
            {
                return st;
            }
            Il2CppSystem.Collections.Generic.List<Occupation>.Enumerator e = roster.GetEnumerator();
            while (e.MoveNext())
            {
                Occupation o = e.Current;
                Human h = o?.employee;
                // The player and dead or removed people get no plan.
                if (h == null || h.isPlayer || h.isDead || h.removedFromWorld)
                {
                    continue;
                }
                // An owner becomes the captain, starting from the configured shift hours moved two
                // hours later and the shared work-day list; a later owner on the roster replaces
                // an earlier one.
                if (o.isOwner)
                {
                    List<SessionData.WeekDay> days = new List<SessionData.WeekDay>();
                    Il2CppSystem.Collections.Generic.List<SessionData.WeekDay>.Enumerator d = Shifts.WorkDayList().GetEnumerator();
                    while (d.MoveNext())
                    {
                        days.Add(d.Current);
                    }
                    st.Captain = new Plan
                    {
                        Job = o,
                        Who = h,
                        Slot = "captain",
                        Start = Mathf.Repeat(Plugin.Cfg.ShiftStart.Value + 2f, 24f),
                        End = Mathf.Repeat(Plugin.Cfg.ShiftEnd.Value + 2f, 24f),
                        Days = days,
                    };
                }
                else if (o.preset != null && o.preset.name == EnforcerJob)
                {
                    st.Officers.Add(o);
                }
            }
            // Sorting by hashed ID, with the raw ID breaking ties, gives a stable mixed order that
            // decides slots and night-watch picks.
            st.Officers = st.Officers.OrderBy(o => Mix(o.employee.humanID)).ThenBy(o => o.employee.humanID).ToList();
            return st;
        }

        /// <summary>Officers take the slots in turn (day, evening, night); their days off spread
        /// across the week, starting from the division's key.</summary>
        private static void PlanRota(Staff st, List<Occupation> officers, int slots)
        {
            int n = officers.Count;
            // Example: 4 officers, 3 slots, rot 2: officers get day, evening, night, day with
            // first days off 2, 3, 5 and 0 (i*7/4 = 0, 1, 3, 5).
            int rot = (int)(st.Key % 7u);
            for (int i = 0; i < n; i++)
            {
                int s = i % slots;
                int off = (rot + i * 7 / n) % 7;
                st.Plans.Add(new Plan
                {
                    Job = officers[i],
                    Who = officers[i].employee,
                    Slot = SlotNames[s],
                    Start = Starts[s],
                    End = Mathf.Repeat(Starts[s] + 8f + Handover, 24f),
                    Days = WorkDaysOff(off),
                });
            }
        }

        private static bool Write(Plan p)
        {
            Occupation j = p.Job;
            // Repeat handles overnight shifts: 23 to 7.5 gives -15.5, which wraps to 8.5 hours.
            float workHours = Mathf.Repeat(p.End - p.Start, 24f);
            bool hoursChanged = Math.Abs(j.startTimeDecimalHour - p.Start) > 0.01f ||
                                Math.Abs(j.endTimeDecialHour - p.End) > 0.01f ||
                                Math.Abs(j.workHours - workHours) > 0.01f;
            // An officer on sick leave keeps the job's days; the planned days go to the leave
            // record, while hours are still written to the job below.
            SickLeave.Leave leave = SickLeave.Of(p.Who.humanID);
            bool daysChanged;
            if (leave != null)
            {
                // On sick leave the planned days go to the leave record instead of the job.
                List<int> current = p.Days.Select(d => (int)d).ToList();
                // Compared in order; a null leave list always counts as changed.
                daysChanged = leave.Days == null || !leave.Days.SequenceEqual(current);
                if (daysChanged)
                {
                    leave.Days = current;
                }
                // Leave start and length are set on every pass whether or not the days changed.
                leave.StartHour = p.Start;
                leave.WorkHours = workHours;
            }
            else
            {
                daysChanged = !SameDays(j.workDaysList, p.Days);
                if (daysChanged)
                {
                    // The job needs an Il2Cpp list, so the managed day list is copied into a new
                    // one.
                    Il2CppSystem.Collections.Generic.List<SessionData.WeekDay> days = new Il2CppSystem.Collections.Generic.List<SessionData.WeekDay>();
                    foreach (SessionData.WeekDay d in p.Days)
                    {
                        days.Add(d);
                    }
                    j.workDaysList = days;
                }
            }
            if (!hoursChanged && !daysChanged)
            {
                return false;
            }
            if (hoursChanged)
            {
                j.startTimeDecimalHour = p.Start;
                j.endTimeDecialHour = p.End;
                j.workHours = workHours;
                // Lunch break as half the rounded 90% of the shift: 8.5 hours gives round(7.65) =
                // 8, so 4 hours after start; 8 hours gives 3.5.
                j.lunchBreakHoursAfterStart = Mathf.Round(workHours * 0.9f) * 0.5f;
            }
            // Runs after any change, so the person's work goal picks up the new hours or days.
            SickLeave.RefreshWorkGoal(p.Who);

            // The captain of the player's own division changed: let the payroll know.
            if (p.Job.isOwner && Employment.Division != null && p.Job.employer != null &&
                p.Job.employer.companyID == Employment.Division.companyID)
            {
                Payroll.OnTransfer();
            }
            return true;
        }

        private static bool SameDays(Il2CppSystem.Collections.Generic.List<SessionData.WeekDay> have, List<SessionData.WeekDay> want)
        {
            // Order is ignored: same count and every wanted day present counts as equal.
            if (have == null || have.Count != want.Count)
            {
                return false;
            }
            foreach (SessionData.WeekDay d in want)
            {
                if (!have.Contains(d))
                {
                    return false;
                }
            }
            return true;
        }

        private static string Describe(Plan p)
        {
            string days = DayText(p.Days);
            // Sick status is read from SickLeave at log time and appended to the slot label.
            string sick = SickLeave.OnLeave(p.Who.humanID) ? ", on sick leave" : "";
            return $"{p.Who.GetCitizenName()} ({p.Slot}{sick}) {RosterApp.Hour(p.Start)}-{RosterApp.Hour(p.End)} {days}";
        }

        private static string DayText(List<SessionData.WeekDay> days)
        {
            // Each day shows as the first three letters of its enum name with the first
            // upper-cased, so names must have at least three letters.
            return string.Join(" ", days.Select(d => { string n = d.ToString(); return char.ToUpperInvariant(n[0]) + n.Substring(1, 2); }));
        }

        private static uint Mix(int value)
        {
            // Multiply-and-xorshift integer mix; unchecked wrapping is intended, and the same
            // input always gives the same output, which keeps rotas stable between passes.
            int h = (value * unchecked((int)2654435761) ^ (int)((uint)(value * unchecked((int)2654435761)) >> 16)) * 73244475;
            return (uint)(h ^ (int)((uint)h >> 16));
        }
    }
}
