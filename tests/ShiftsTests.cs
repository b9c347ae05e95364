// Shifts, pay and discipline. The game starts on Monday at 8:00 am (game time
// 8); the shifts are Monday to Friday, 9 to 5, and each division's captain works 11 to 7 or so
// once the heartbeat has set the rotas.
using System;
using System.Collections.Generic;
using System.Linq;
using DetectiveRoutine.Model;
using Example;
using Xunit;

namespace DetectiveRoutine.Tests
{
    public class ShiftsTests : HostTest
    {
        /// <summary>Everything that reached the player while the host ran: notifications, vmails, money.</summary>
        private readonly List<string> _got = new();

        /// <summary>The player picks their own account on the login screen of a cruncher in the office.</summary>
        private static void SignIn()
        {
            var computer = Cruncher(Office);
            computer.OpenApp(City.Assets.Login);
            computer.currentAppContent.GetComponentInChildren<ComputerLogin>().OnNewUserSelected();
        }

        /// <summary>What reached the player with this text in it.</summary>
        private List<string> Got(string text) => _got.Where(g => g.Contains(text)).ToList();

        // The reminder before the shift, signing in at a division cruncher, and an arrival
        // more than an hour late: a strike (the captain's warning) and an explanation report.
        [Fact]
        public void ShiftReminderSignInAndLateArrival()
        {
            Employment.Join(Office);
            RunTo(8.5f, _got.Add);
            Assert.Single(Got("notification: Your shift starts at 9:00 am. Sign in at a division cruncher."));

            RunTo(10.5f, _got.Add);
            SignIn();
            RunTo(10.6f, _got.Add);
            Assert.Single(Got("notification: Report due: Late arrival: Monday."));
            var memo = Assert.Single(Got("LATE FOR YOUR SHIFT"));
            Assert.Contains("you signed in at 10:30 am for the shift that started at 9:00 am", memo);
            Assert.Contains("warning", memo);
            Assert.Empty(Got("Signed in for your shift"));
            Assert.Empty(Host.Errors(true));
        }

        // A shift that ends with no sign-in is missed: a strike and an explanation report.
        [Fact]
        public void MissedShiftBringsStrikeAndExplanation()
        {
            Employment.Join(Office);
            RunTo(17.2f, _got.Add);
            Assert.Single(Got("notification: Report due: Missed shift: Monday."));
            var memo = Assert.Single(Got("MISSED SHIFT"));
            Assert.Contains("you never signed in for your shift on Monday (9:00 am to 5:00 pm)", memo);
            Assert.Empty(Host.Errors(true));
        }

        // "Any extra shifts going?" to the captain: the answer, the memo and the shift on
        // the calendar, right after the regular shift of the first work day at least a day ahead.
        [Fact]
        public void ExtraShiftFromTheCaptain()
        {
            Employment.Join(Office);
            var said = Say("dr_phone_extra_shift", (Citizen)Office.company.director);
            Assert.NotNull(said);
            Assert.Contains(said, s => s.EndsWith(": I can use you on Tuesday, 5:00 pm to 1:00 am. I'll vmail you the details."));
            RunTo(8.1f, _got.Add);
            var memo = Assert.Single(Got("EXTRA SHIFT"));
            Assert.Contains("Tuesday, 5:00 pm to 1:00 am", memo);
            var extra = Assert.Single(Shifts.Save(), s => s.Extra);
            Assert.Equal(24f + 17f, extra.Start, 3);
            Assert.Empty(Host.Errors(true));
        }

        // A harmless mistake: asking again and again. One extra shift a day, none more
        // than a week out; then the captain says the roster is full.
        [Fact]
        public void ExtraShiftRosterFull()
        {
            Employment.Join(Office);
            var captain = (Citizen)Office.company.director;
            for (int i = 0; i < 6; i++) Assert.Contains(Say("dr_phone_extra_shift", captain), s => s.Contains("I can use you on"));
            Assert.Contains(Say("dr_phone_extra_shift", captain), s => s.EndsWith(": Nothing this week, the roster's full. Ask me again in a few days."));
            var extras = Shifts.Save().Where(s => s.Extra).ToList();
            Assert.Equal(6, extras.Select(s => Math.Floor(s.Start / 24f)).Distinct().Count());
            Assert.All(extras, s => Assert.InRange(s.Start, 8f + 24f, 8f + 24f * 7));
            Assert.Empty(Host.Errors(true));
        }

        // A shift worked and its report filed; payday comes when the captain goes off duty:
        // the money and the captain's approval. (With assignments off, the shift asks for its own
        // report.)
        [Fact]
        public void PaydayWhenTheCaptainGoesOffDuty() => With(() =>
        {
            Employment.Join(Office);
            int money = GameplayController.Instance.money;
            RunTo(8.5f, _got.Add);
            SignIn();
            RunTo(16.2f, _got.Add);
            Assert.Single(Got("notification: Report due: Shift report: Monday."));
            // Writing it in Reports Due is tested with the reports; here it is simply written.
            Reports.Write(Reports.Pending.Single(r => r.Kind == Reports.Kind.Shift), 1f);
            RunTo(16f + 24f, _got.Add);
            var paid = Assert.Single(Got("approved 1 shift report: Cr "));
            int pay = (int)Payroll.PerShift();
            Assert.EndsWith($"{Office.company.director.GetCitizenName()} approved 1 shift report: Cr {pay}.", paid);
            Assert.Equal(money + pay, GameplayController.Instance.money);
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.TasksEnabled, false));

        // A clean week (every shift on time and reported) earns the weekly bonus at the
        // first payday a week after the pay week began.
        [Fact]
        public void CleanWeekEarnsTheBonus() => With(() =>
        {
            Employment.Join(Office);
            foreach (int day in new[] { 0, 1, 2, 3, 4, 7 })
            {
                RunTo(24f * day + 8.5f, _got.Add);
                SignIn();
                RunTo(24f * day + 16.2f, _got.Add);
                Reports.Write(Reports.Pending.Single(r => r.Kind == Reports.Kind.Shift), 1f);
            }
            Assert.Empty(Got("Clean week"));
            RunTo(24f * 7 + 22f, _got.Add);
            int pay = (int)Payroll.PerShift(), bonus = (int)(Payroll.PerShift() * Plugin.Cfg.BonusShifts.Value);
            Assert.Equal(6, Got("approved 1 shift report").Count);
            Assert.EndsWith($"approved 1 shift report: Cr {pay}. Clean week: a bonus of Cr {bonus}.", Assert.Single(Got("Clean week")));
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.TasksEnabled, false));

        // Strike 2: the docked pay comes off the next payday; here it takes it all.
        [Fact]
        public void DockedPayComesOffPayday() => With(() =>
        {
            Employment.Join(Office);
            int money = GameplayController.Instance.money;
            RunTo(10.5f, _got.Add);
            SignIn();
            RunTo(16.2f, _got.Add);
            Assert.Single(Got("OVERDUE REPORT"));
            Reports.Write(Reports.Pending.Single(r => r.Kind == Reports.Kind.Shift), 1f);
            RunTo(16f + 24f, _got.Add);
            Assert.Single(Got($"notification: Your pay went to the deduction (Cr {(int)Payroll.PerShift()})."));
            Assert.Empty(Got("shift report: Cr"));
            Assert.Equal(money, GameplayController.Instance.money);
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.TasksEnabled, false), (Plugin.Cfg.UrgentReportDays, 0.1f), (Plugin.Cfg.ReportDays, 0.1f));

        // After RestAfterHours straight on duty the captain sends the player home: said
        // to the player's face when she is near (she lives close by in this city), else by memo.
        [Fact]
        public void SentHomeAfterALongStretch() => With(() =>
        {
            Employment.Join(Office);
            var captain = Office.company.director.GetCitizenName();
            bool Order(string g) => g.Contains($"DialogMessage: {captain}: ") || g.Contains("\n    REST\n");
            RunTo(8.5f, _got.Add);
            SignIn();
            RunTo(14.3f, _got.Add);
            Assert.DoesNotContain(_got, Order);
            RunTo(16f, _got.Add);
            Assert.Contains("6 hours", Assert.Single(_got, Order));
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.RestAfterHours, 6f));

        // With the officers gone home, the captain calls once at the cruncher and then
        // goes home too: the order still comes, by memo.
        [Fact]
        public void CaptainWhoCalledAndLeftStillSendsTheOrder() => With(() =>
        {
            Employment.Join(Office);
            RunTo(8.5f, _got.Add);
            SignIn();
            var cruncher = SitAtCruncher();
            foreach (var officer in DivisionCases.Officers(Division)) officer.Teleport(officer.home.nodes[0], null, true, true, true);
            Captain.Teleport(cruncher.ic.interactable.node, null, true, true, true);
            RunTo(17f, g =>
            {
                _got.Add(g);
                if (g.Contains($"notification: {Captain.GetCitizenName()}: ")) Captain.Teleport(Captain.home.nodes[0], null, true, true, true);
            });
            Assert.Single(Got($"notification: {Captain.GetCitizenName()}: "));
            Assert.Contains("6 hours", Assert.Single(Got("\n    REST\n")));
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.RestAfterHours, 6f));

        // A shift that rest moved stays moved while the planner runs, and signing in at its
        // new start is on time. Here a 9-to-7 Monday and an extra shift until 5 am move Tuesday's
        // 9:00 start to 1:00 pm.
        [Fact]
        public void RestMovedShiftStaysMovedAndSigningInThenIsOnTime() => With(() =>
        {
            Employment.Join(Office);
            Shifts.AddExtra(SessionData.Instance.gameTime);
            RunTo(8.5f, _got.Add);
            SignIn();
            RunTo(19.1f, _got.Add);
            SignIn();
            RunTo(21f, _got.Add);
            var moved = Assert.Single(Shifts.All, s => s.Moved);
            Assert.Equal(24f + 13f, moved.Start, 3);
            RunTo(24f + 12.95f, _got.Add);
            Assert.Equal(24f + 13f, moved.Start, 3);
            RunTo(24f + 13.05f, _got.Add);
            SignIn();
            RunTo(24f + 13.2f, _got.Add);
            Assert.Equal(Shifts.State.OnTime, moved.State);
            Assert.Empty(Got("Late arrival"));
            Assert.Equal(0, Discipline.Strikes);
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.ShiftEnd, 19f), (Plugin.Cfg.ExtraShiftMinLeadHours, 0f), (Plugin.Cfg.RestAfterHours, 12f));

        // Strikes one to four in a day: late (a warning), the late report overdue (docked
        // pay), the shift report overdue (probation and a paperwork report), the paperwork overdue
        // (dismissal). Reports are due in 2.4 hours and the shift has no assignment.
        [Fact]
        public void StrikesEscalateToDismissal() => With(() =>
        {
            Employment.Join(Office);
            RunTo(10.5f, _got.Add);
            SignIn();
            RunTo(13.1f, _got.Add);
            Assert.Contains("warning", Assert.Single(Got("LATE FOR YOUR SHIFT")));
            int docked = (int)(Payroll.PerShift() * Plugin.Cfg.DockShifts.Value);
            Assert.Contains($"Cr {docked}", Assert.Single(Got("OVERDUE REPORT")));
            RunTo(18.6f, _got.Add);
            Assert.Contains("probation", Got("OVERDUE REPORT").Last(), StringComparison.OrdinalIgnoreCase);
            Assert.Single(Got("notification: Report due: Disciplinary paperwork."));
            Assert.True(Employment.Employed);
            RunTo(21.1f, _got.Add);
            Assert.Contains("dismissed", Got("OVERDUE REPORT").Last());
            Assert.Single(Got("notification: You have been dismissed from " + Office.company.name + "."));
            Assert.False(Employment.Employed);
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.TasksEnabled, false), (Plugin.Cfg.UrgentReportDays, 0.1f), (Plugin.Cfg.ReportDays, 0.1f));

        // A clean stretch of CoolDays takes a strike back, so the next one is a warning
        // again instead of docked pay.
        [Fact]
        public void StrikeForgivenAfterCoolDays() => With(() =>
        {
            Employment.Join(Office);
            RunTo(10.5f, _got.Add);
            SignIn();
            RunTo(13.1f, _got.Add);
            Assert.Contains("warning", Assert.Single(Got("LATE FOR YOUR SHIFT")));
            var overdue = Assert.Single(Got("OVERDUE REPORT"));
            Assert.Contains("warning", overdue);
            Assert.DoesNotContain("Cr ", overdue);
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.CoolDays, 0.05f), (Plugin.Cfg.UrgentReportDays, 0.1f), (Plugin.Cfg.ReportDays, 0.1f));

        // A killer's second victim found: the captain's "This killer" memo and shorter
        // report deadlines; handing in the murder case resets it.
        [Fact]
        public void CaptainImpatienceAndResetOnCaseClosed()
        {
            Employment.Join(Office);
            var people = CityData.Instance.citizenDirectory.ToArray()
                .Where(c => !c.isPlayer && !City.Divisions.Contains(c.job?.employer)).ToList();
            var murders = MurderController.Instance;
            murders.currentMurderer = people[0];
            foreach (var victim in people.Skip(1).Take(2))
            {
                victim.isDead = true;
                victim.death = new Human.Death { reported = true, discoveredAt = 8f };
                murders.activeMurders.Add(new MurderController.Murder { victim = victim, murderer = people[0] });
            }
            RunTo(10.5f, _got.Add);
            Assert.Matches(@"\b2\b", Assert.Single(Got("THIS KILLER")).Split("\n")[2]);
            SignIn();
            var late = Reports.Pending.Single(r => r.Kind == Reports.Kind.Late);
            Assert.Equal(24f * (Plugin.Cfg.ReportDays.Value - Plugin.Cfg.ImpatienceDaysPerLevel.Value), late.Due - late.Created, 2);

            var handedIn = new Case("The first killings", Case.CaseType.Murder, Case.CaseStatus.handInCollected);
            handedIn.Resolve();
            var report = Reports.Pending.Single(r => r.Kind == Reports.Kind.Case);
            Assert.Equal(24f * Plugin.Cfg.ReportDays.Value, report.Due - report.Created, 2);
            RunTo(11f, _got.Add);
            Assert.Single(Got("THIS KILLER"));
            Assert.Empty(Host.Errors(true));
        }

        // Shifts.cs: a shift whose assignment stands in for its report asks for no shift report in
        // its last hour (Tasks.CoversShift).
        [Fact]
        public void AssignmentShiftNeedsNoShiftReport()
        {
            Employment.Join(Office);
            RunTo(8.5f, _got.Add);
            SignIn();
            RunTo(9.5f, _got.Add);
            Assert.Single(Got("the assignment report stands in for your shift report"));
            RunTo(17.2f, _got.Add);
            Assert.Empty(Got("Report due: Shift report"));
            Assert.Empty(Host.Errors(true));
        }

        // With an assignment, the accepted assignment report stands in for the shift report, so
        // payday pays the shift.
        [Fact]
        public void AcceptedAssignmentPaysItsShift()
        {
            Employment.Join(Office);
            int money = GameplayController.Instance.money;
            RunTo(8.5f, _got.Add);
            SignIn();
            RunTo(12f, _got.Add);
            // The legwork, the report and the captain's reading of it are the assignment's own
            // jobs; here the captain has simply accepted it.
            Tasks.Active.Single().DoneAt = SessionData.Instance.gameTime;
            RunTo(16f + 24f, _got.Add);
            int pay = (int)Payroll.PerShift();
            Assert.Single(Got($"approved 1 shift report: Cr {pay}."));
            Assert.Equal(money + pay, GameplayController.Instance.money);
            Assert.Empty(Got("Report due: Shift report"));
            Assert.Empty(Host.Errors(true));
        }
    }
}
