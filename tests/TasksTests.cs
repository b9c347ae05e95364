// The divisions' caseloads, the captain's assignments and the weekly ratings,
// from the plug-in's start: the heartbeat's frames, the registered lines said to the captain, the
// person summoned, the residents and the colleague, the game's resolve form and printout, to the
// vmails, notifications, money and board cases the player gets.
using System.Collections.Generic;
using System.Linq;
using CitizenContact;
using DetectiveRoutine.Model;
using Example;
using UnityEngine;
using Xunit;
using Kind = DetectiveRoutine.Model.DivisionCases.Kind;

namespace DetectiveRoutine.Tests
{
    /// <summary>
    /// Tests of the plug-in's assignments, built on HostTest. Each test sets up a city through
    /// JoinWith, which advances the game, picks an open case of the wanted kinds, joins that case's
    /// division and forces the case to stall. The test then moves the clock with Host.Run or RunTo
    /// and plays registered dialog lines through Say, which returns the spoken messages or null
    /// when the line is refused. Checks are made on Tasks, Reports, DivisionCases, the vmail inbox,
    /// the board cases, notes and money. Tests that change a config value put it back in a finally
    /// block.
    /// </summary>
    public class TasksTests : HostTest
    {
        /// <summary>
        /// Case kinds that JoinWith also filters by target: the case's summons target must be a
        /// citizen who is not an enforcer.
        /// </summary>
        private static readonly Kind[] Summonses = { Kind.MissingPerson, Kind.Fraud, Kind.Assault };
        /// <summary>
        /// Case kinds that need no target check; CanvassCountsEachResidentOnce expects them to
        /// produce a canvass.
        /// </summary>
        private static readonly Kind[] Canvasses = { Kind.Burglary, Kind.Noise };

        /// <summary>
        /// The caseload is seeded a few seconds into the game. The player joins the first division
        /// with an open case of one of these kinds, and that case stalls now (the caseload's own
        /// roll, covered by the first test), so it is the one the captain hands out first. A city
        /// without one is built again from the next seed.
        /// </summary>
        private static DivisionCases.Case JoinWith(params Kind[] kinds) => JoinWith(_ => true, kinds);

        /// <summary>
        /// Returns the first open case that matches a wanted kind, the target rule for summons
        /// kinds and the extra predicate. A fresh city is tried on each miss.
        /// </summary>
        private static DivisionCases.Case JoinWith(System.Func<DivisionCases.Case, bool> fits, params Kind[] kinds)
        {
            // There is no loop condition: the loop ends on a return or when the assert below
            // fails.
            for (int city = 1; ; city++)
            {
                // Runs the game a tenth of an hour before the search so the caseload exists in a
                // freshly started city.
                Host.Run(0.1f);
                // The property pattern fails on a null cast as well as on an enforcer, so a
                // summons case whose target is not a Citizen is skipped.
                var c = DivisionCases.All.FirstOrDefault(x => !x.Closed && kinds.Contains(x.Kind)
                    && (!Summonses.Contains(x.Kind) || Target(x) is { isEnforcer: false }) && fits(x));
                if (c != null)
                {
                    // Joining uses the address of the division that owns the case; the test fails
                    // if the join is refused.
                    Assert.True(Employment.Join(DivisionCases.DivisionById(c.DivisionId).address));
                    // Stalling at the current game time makes this case the one the captain hands
                    // out first.
                    DivisionCases.ForceStall(c, SessionData.Instance.gameTime);
                    return c;
                }
                // With city = 1 to 4 a miss loads the next seed. A miss on city 5 fails here, so
                // at most five cities are tried.
                Assert.True(city < 5, "no such case in five cities");
                // The next city uses the current seed plus one, so the run of seeds is repeatable.
                Host.NewGame(City.Seed + 1);
            }
        }

        /// <summary>Who a summons on the case is for: a fraud's company director, else the case's person.</summary>
        private static Citizen Target(DivisionCases.Case c) => (c.Kind == Kind.Fraud
            ? City.Companies.First(x => x.companyID == c.CompanyId).director : Arrests.HumanById(c.HumanId)).TryCast<Citizen>();

        /// <summary>
        /// The director of the division the player has joined, as a Citizen so it can be passed to
        /// Say.
        /// </summary>
        private static Citizen OwnCaptain => Employment.Division.director.TryCast<Citizen>();

        /// <summary>The player's vmails with this label, each as its sections joined.</summary>
        private static List<string> MailTexts(string label) => Vmail.Inbox.Where(m => m.Label.StartsWith(label))
            .Select(m => string.Join("\n", m.Sections)).ToList();

        /// <summary>Nobody else stands where they stand, so a camera frame shows them alone.</summary>
        private static bool Alone(Human who) => CityData.Instance.citizenDirectory.ToArray().Select(h => (Human)h).Concat(new Human[] { Player.Instance })
            .Count(h => h.transform.position == who.transform.position) == 1;

        /// <summary>A camera looking at the person where they stand takes a frame, as the game's cameras do.</summary>
        private static void Film(Human who)
        {
            // The frame is built around the person's current position and its path node.
            var at = who.transform.position;
            var node = PathFinder.Instance.nodeMap[CityData.Instance.RealPosToNode(at)];
            // The camera sits 1.2 units up and 3 units back along z from the person, on the
            // person's own node.
            var camera = new SceneRecorder { interactable = new Interactable { wPos = at + new Vector3(0f, 1.2f, -3f), node = node } };
            // Marks the person's node as covered by this camera, so the capture can include them.
            camera.coveredNodes[node] = 3f;
            // The camera is added to the surveillance directory before capturing, as the game's
            // own cameras are.
            CityData.Instance.surveillanceDirectory.Add(camera);
            camera.ExecuteCapture();
        }

        // ---------------------------------------------------------------- the caseload

        [Fact]
        public void CaseloadMemoTellsWhatClosedAndStalled()
        {
            // Saves the digest interval so the finally block can restore it for later tests.
            float days = Plugin.Cfg.CasesDigestDays.Value;
            try
            {
                // A quarter-day interval brings the digest out well inside the 40-hour wait below.
                Plugin.Cfg.CasesDigestDays.Value = 0.25f;
                var division = City.Divisions[0];
                Assert.True(Employment.Join(division.address));
                Host.Run(0.1f);
                // Right after joining, the division's open cases match the target count worked out
                // from its officer count.
                Assert.Equal(DivisionCases.Target(DivisionCases.Officers(division).Count), DivisionCases.Open(division.companyID).Count());

                // Steps one hour at a time and stops as soon as a digest arrives, or after 40
                // hours.
                for (int hour = 0; hour < 40 && MailTexts("caseload digest").Count == 0; hour++) Host.Run(1f);
                var mail = Vmail.Inbox.Single(m => m.Label == "caseload digest");
                var memo = string.Join("\n", mail.Sections);
                // Only cases opened by the time the mail was sent count, because later cases could
                // not appear in it.
                var ours = DivisionCases.All.Where(c => c.DivisionId == division.companyID && c.OpenedAt <= mail.Time).ToList();
                var closed = ours.Where(c => c.Closed && c.ClosedAt <= mail.Time).ToList();
                Assert.StartsWith("CASELOAD", memo);
                // The memo has one line containing " closed " for each case closed by send time.
                Assert.Equal(closed.Count, memo.Split('\n').Count(l => l.Contains(" closed ")));
                // A memo with nothing closed still needs a stalled case; StalledBy of zero or more
                // marks a stall.
                Assert.True(closed.Count > 0 || ours.Any(c => c.StalledBy >= 0 && c.StalledAt <= mail.Time));
                int open = ours.Count - closed.Count;
                // The open count may be phrased in three ways. The memo is passed as the failure
                // message.
                Assert.True(memo.Contains(open + " cases") || memo.Contains("One case") || memo.Contains("Open cases on the books: " + open), memo);
                Assert.Empty(Host.Errors(thisGame: true));
            }
            finally { Plugin.Cfg.CasesDigestDays.Value = days; }
        }

        // ---------------------------------------------------------------- the shift's assignment

        [Fact]
        public void ShiftAssignmentComesAsLetterPrintoutBoardCaseAndReport()
        {
            // The target must stand alone so that the filmed frame shows only them.
            var c = JoinWith(x => Alone(Target(x)), Summonses);
            Film(Target(c));
            // By game time 9.1 the shift's assignment letter and report have been issued.
            RunTo(9.1f);

            var letter = MailTexts("assignment letter").Single();
            Assert.StartsWith("ASSIGNMENT", letter);
            Assert.Contains("The printout is on your desk.", letter);
            Assert.Contains("This is your work for the shift", letter);
            // Exactly one assignment report is pending; its title ties it to the board case below.
            var report = Reports.Pending.Single(r => r.Kind == Reports.Kind.Assignment);
            Assert.Contains("Report due: " + report.Title + ".", Notes());

            // The board case waits for the player to pick the printout up from the desk.
            var printouts = new List<Interactable>();
            // Collects every saved interactable that uses the printout preset; exactly one must
            // exist.
            foreach (var pair in CityData.Instance.savableInteractableDictionary)
                if (pair.Value.preset == InteriorControls.Instance.surveillancePrintout) printouts.Add(pair.Value);
            var printout = printouts.Single();
            // Before the pickup no active board case name ends the report title, so picking the
            // printout up is what creates it.
            Assert.DoesNotContain(CasePanelController.Instance.activeCases.ToArray(), b => report.Title.EndsWith(b.name));
            printout.SetInInventory(Player.Instance);
            // Picking up the printout makes the new board case the active one.
            var board = CasePanelController.Instance.activeCase;
            Assert.Equal("Assignment report: " + board.name, report.Title);
            // The board case carries two resolve questions, and the printout's evidence is one of
            // its elements.
            Assert.Equal(2, board.resolveQuestions.Count);
            Assert.Contains(board.caseElements.ToArray(), e => e.id == printout.evidence.evID);
        }

        // ---------------------------------------------------------------- the summons served

        [Fact]
        public void ServedSummonsBringsThePersonToTheOffice()
        {
            // Picks a case whose target is not at City Hall.
            var c = JoinWith(x => Target(x).currentBuilding != City.CityHall, Summonses);
            var target = Target(c);
            RunTo(9.1f);
            // The progress before serving, to compare with after the booking.
            int progress = c.Progress;

            var said = Say("dr_task_summons", target);
            Assert.Contains("Summons served. Fill in the case and file the assignment report at a division cruncher.", said);
            Assert.Contains(said, m => m.StartsWith(target.GetCitizenName() + ": "));
            // A second summons of the same person is refused, so it counts only once.
            Assert.Null(Say("dr_task_summons", target));

            // An hour later they set off for the division office (the stand-in's people don't walk,
            // so the test takes them there); once there, they are booked.
            var office = Employment.Division.address;
            // An hour on, the person has a goal to visit the division office.
            Host.Run(1.1f);
            Assert.Contains(target.ai.goals.ToArray(), g => g.preset.name == "DetectiveRoutineSummonsVisit" && g.passedGameLocation == office);
            // The person is moved to the first node of the office's first room to stand for the
            // walk.
            target.Teleport(office.rooms[0].nodes[0], null, true, false, true);
            Host.Run(0.1f);
            // Booking puts the person's prints on file, so a search on their full code finds them,
            // and progress goes up by exactly one.
            Assert.Contains(target.humanID, LoopsAndWhorls.PrintsApi.Search(LoopsAndWhorls.PrintsApi.FullCode(target.humanID)));
            Assert.Equal(progress + 1, c.Progress);
            // The visit goal is removed once they are booked.
            Assert.DoesNotContain(target.ai.goals.ToArray(), g => g.preset.name == "DetectiveRoutineSummonsVisit");
        }

        // ---------------------------------------------------------------- the canvass

        [Fact]
        public void CanvassCountsEachResidentOnce()
        {
            JoinWith(Canvasses);
            RunTo(9.1f);
            // Canvass kinds alone give exactly one active assignment, and it is a canvass.
            var a = Tasks.Active.Single();
            Assert.Equal(Tasks.Type.Canvass, a.Type);

            // Asks exactly the number needed, taken from the front of the eligible list.
            var residents = a.Eligible.Take(a.Needed).Select(id => Arrests.HumanById(id).TryCast<Citizen>()).ToList();
            for (int n = 1; n <= residents.Count; n++)
            {
                var said = Say("dr_task_canvass", residents[n - 1]);
                Assert.Contains(said, m => m.StartsWith(residents[n - 1].GetCitizenName() + ": "));
                // With Needed = 3, answers 1 and 2 give "1 / 3" and "2 / 3", and answer 3 gives
                // the done line.
                Assert.Contains(n < a.Needed
                    ? $"Canvass at {a.Building}: {n} / {a.Needed} residents asked."
                    : $"Canvass done: {n} residents asked. File the assignment report at a division cruncher.", said);
            }
            // Asking a resident who has already been counted is refused.
            Assert.Null(Say("dr_task_canvass", residents[0]));
        }

        // ---------------------------------------------------------------- "Anything for me?"

        [Fact]
        public void AnythingForMeGivesOneExtraAssignment()
        {
            JoinWith(Summonses.Concat(Canvasses).ToArray());
            // Asked before any RunTo, so the captain's answer is an extra assignment.
            var said = Say("dr_task_ask", OwnCaptain);
            Assert.Contains(said, m => m.StartsWith(OwnCaptain.GetCitizenName() + ": ") && m.EndsWith("Details are on your cruncher, and the case is on your board."));
            Host.Run(0.1f);
            var letter = MailTexts("assignment letter").Single();
            Assert.Contains("Due by ", letter);
            // The extra letter gives a due time but lacks the shift-work line of the shift
            // assignment.
            Assert.DoesNotContain("This is your work for the shift", letter);

            var extra = Tasks.Extras.Single();
            // Asking again repeats the existing extra assignment in the captain's reply and adds
            // no second one.
            var again = Say("dr_task_ask", OwnCaptain);
            Assert.Contains(again, m => m.Contains(Tasks.Spoken(extra), System.StringComparison.OrdinalIgnoreCase));
            Assert.Single(Tasks.Extras);
        }

        // ---------------------------------------------------------------- more time, or give it back

        [Fact]
        public void MoreTimeOnceThenHandItBack()
        {
            JoinWith(Summonses.Concat(Canvasses).ToArray());
            RunTo(9.1f);
            var a = Tasks.Active.Single();
            var report = Reports.Pending.Single(r => r.Kind == Reports.Kind.Assignment);
            // The due time before the extension, to measure it against.
            float due = a.DueAt;

            var said = Say("dr_task_more_time", OwnCaptain);
            // The extension moves the due time by more than eight hours, and the pending report's
            // due time follows it.
            Assert.True(a.DueAt > due + 8f);
            Assert.Equal(a.DueAt, report.Due);
            Assert.Contains(said, m => m.Contains(Shifts.Day(a.DueAt) + ", " + Shifts.Clock(a.DueAt)));
            // A second request for more time is refused.
            Assert.Null(Say("dr_task_more_time", OwnCaptain));

            var colleague = Arrests.HumanById(a.ColleagueId);
            // Handing the assignment back passes it to the colleague named by ColleagueId. It
            // removes the assignment, its report and its board case, but the shift report is still
            // owed.
            var back = Say("dr_task_give_up", OwnCaptain);
            Assert.Contains(back, m => m.Contains(colleague.GetSurName()) && m.EndsWith("You still owe me a shift report."));
            Assert.Empty(Tasks.Active);
            Assert.DoesNotContain(report, Reports.Pending);
            Assert.DoesNotContain(CasePanelController.Instance.activeCases.ToArray(), b => report.Title.EndsWith(b.name));
            // Once the assignment is handed back there is nothing more to return.
            Assert.Null(Say("dr_task_give_up", OwnCaptain));
        }

        // ---------------------------------------------------------------- the colleague's nudge

        [Fact]
        public void ColleagueComesToAskAboutTheOverdueAssignment()
        {
            JoinWith(Summonses.Concat(Canvasses).ToArray());
            RunTo(9.1f);
            var a = Tasks.Active.Single();
            var colleague = Arrests.HumanById(a.ColleagueId).TryCast<Citizen>();

            // Two shifts later it is overdue; an hour on, the colleague walks over when the player
            // is in the same building.
            RunTo(24f + 17.1f);
            Assert.Contains("Overdue: ", MailTexts("assignment overdue letter").Single());
            // Puts the player in the colleague's building, the condition for the colleague to come
            // over.
            Player.Instance.Teleport(colleague.currentGameLocation.thisAsAddress.rooms[0].nodes[0], null, true, false, true);
            Host.Run(1.5f);
            // After an hour and a half the colleague has come to talk.
            Assert.True(Approach.CameToTalk(colleague));

            var onIt = Say("dr_task_nudge_on_it", colleague);
            var sorry = Say("dr_task_nudge_sorry", colleague);
            Assert.Contains(onIt, m => m.StartsWith(colleague.GetCitizenName() + ": "));
            Assert.Contains(sorry, m => m.StartsWith(colleague.GetCitizenName() + ": "));
            // Having come, they write no letter; a shift later the assignment is taken away.
            RunTo(48f + 17.1f);
            // Having come in person, the colleague sends no nudge letter.
            Assert.Empty(MailTexts("colleague nudge"));
            Assert.Contains("ASSIGNMENT TAKEN AWAY", MailTexts("memo 'Assignment taken away'").Single());
            Assert.DoesNotContain(a, Tasks.Active);
            Assert.Empty(Host.Errors(thisGame: true));
        }

        // ---------------------------------------------------------------- handing it in

        [Fact]
        public void HandedInAssignmentIsReadAndTheBonusPaid()
        {
            // Summons kinds only, so the extra assignment is served by speaking to the target.
            var c = JoinWith(Summonses);
            var target = Target(c);
            // The extra is requested before any shift assignment, and the run lets its board case
            // be set up.
            Say("dr_task_ask", OwnCaptain);
            Host.Run(0.1f);
            Say("dr_task_summons", target);

            // The resolve form: the name typed in, the served box ticked by itself, the game's own
            // submit hidden. The first report names the wrong person and comes back.
            var form = ResolveController.Instance;
            var board = CasePanelController.Instance.activeCase;
            // Two passes over the same board: a wrong name the captain sends back, then the
            // target's own name, which he accepts.
            foreach (var (name, accepted) in new[] { ("Ann Nobody", false), (target.GetCitizenName(), true) })
            {
                // Reselects the board and rebuilds the fields on each pass so the typed name
                // replaces the earlier one.
                CasePanelController.Instance.SetActiveCase(board);
                form.UpdateResolveFields();
                // Only the question whose name ends in "_who" takes the typed name.
                form.spawnedInputFields.ToArray().Select(f => f.question).Single(q => q.name.EndsWith("_who")).input = name;
                form.ValidationUpdate();
                // Both names pass the form's validation; only the captain's reading tells them
                // apart.
                Assert.True(form.isValid);
                Assert.True(board.handInValid);

                // Written in Reports Due (its own job), then read by the captain on his rounds.
                var report = Reports.Pending.Single(r => r.Title == "Assignment report: " + board.name);
                // Money before filing, to check the bonus.
                int money = GameplayController.Instance.money;
                // Writes the report for its full hours, as the Reports Due job would.
                Assert.True(Reports.Write(report, report.Hours));
                Assert.Contains("Report filed: " + report.Title + ".", Notes());
                // Waits hour by hour, up to 30 hours, until the captain has read the report.
                for (int hour = 0; hour < 30 && report.ReadAt < 0; hour++) Host.Run(1f);
                if (!accepted)
                {
                    Assert.Contains("that's not the right person.", MailTexts("assignment returned letter").Single(), System.StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                // The bonus is TasksReward times one shift's pay, rounded; for example 0.5 × 120
                // gives Cr 60.
                int bonus = Mathf.RoundToInt(Plugin.Cfg.TasksReward.Value * Payroll.PerShift());
                Assert.True(bonus > 0);
                Assert.Equal(money + bonus, GameplayController.Instance.money);
                Assert.Contains($"A bonus of Cr {bonus} has been paid to you for it.", MailTexts("assignment done letter").Single());
                // Once the accepted report is read, no extra assignment is left.
                Assert.Empty(Tasks.Extras);
            }
            Assert.Empty(Host.Errors(thisGame: true));
        }

        /// <summary>
        /// Pressing the game's own submit on an assignment's board case does not hand it in.
        /// </summary>
        [Fact]
        public void SubmittingTheBoardCaseSendsThePlayerToFileAReport()
        {
            JoinWith(Summonses.Concat(Canvasses).ToArray());
            RunTo(9.1f);
            var board = CasePanelController.Instance.activeCase;
            ResolveController.Instance.UpdateResolveFields();
            // Calls the game's submit handler directly on the active board.
            ResolveController.Instance.SubmitButton();
            Assert.Contains("Assignments are handed in as a report: file it in Reports at a division cruncher. Route plotted to your division's office.", Notes());
            // Besides the note, the player's route is set to the division office and the board
            // case stays active.
            Assert.Equal(Employment.Division.address, MapController.Instance.playerRoute);
            Assert.Contains(board, CasePanelController.Instance.activeCases.ToArray());
        }

        /// <summary>
        /// An assault case yields a summons on its victim, the case's own person.
        /// </summary>
        [Fact]
        public void StalledAssaultCallsForASummonsOnTheVictim()
        {
            var c = JoinWith(Kind.Assault);
            RunTo(9.1f);
            var a = Tasks.Active.Single();
            Assert.Equal(Tasks.Type.Summons, a.Type);
            // The summons target is the case's HumanId.
            Assert.Equal(c.HumanId, a.TargetId);
            Assert.Contains("We still have no statement from the victim of the assault.", MailTexts("assignment letter").Single());
        }

        // ---------------------------------------------------------------- the weekly standings

        [Fact]
        public void WeeklyStandingsMemoRanksTheDivisions()
        {
            // Saves the shift days so the finally block can restore them.
            string days = Plugin.Cfg.ShiftDays.Value;
            try
            {
                // No shifts, so no missed ones: the player stays on the force all week.
                Plugin.Cfg.ShiftDays.Value = "";
                // JoinWith runs with the shift days cleared.
                JoinWith(Summonses.Concat(Canvasses).ToArray());
                // An extra assignment is asked for and at once handed back; the memo later lists
                // the player at -0.5.
                Say("dr_task_ask", OwnCaptain);
                Say("dr_task_give_up", OwnCaptain);

                // Waits hour by hour, up to ten days and two hours, for the standings memo.
                for (int hour = 0; hour < 10 * 24 + 2 && MailTexts("memo 'Division standings'").Count == 0; hour++) Host.Run(1f);
                var memo = MailTexts("memo 'Division standings'").Single();
                Assert.Contains("The standings, as City Hall has them:", memo);
                var table = Ratings.Table();
                // Every row of Ratings.Table appears ranked from 1, with the score at one decimal,
                // for example "1. name: 3.5".
                for (int i = 0; i < table.Count; i++) Assert.Contains($"{i + 1}. {table[i].Division.name}: {table[i].Score:0.0}", memo);
                Assert.Contains($"{Player.Instance.GetCitizenName()}: -0.5", memo);
                // At least one person in the table has a positive score.
                Assert.Contains(table.SelectMany(s => s.People), p => p.Score > 0f);
                Assert.Empty(Host.Errors(thisGame: true));
            }
            finally { Plugin.Cfg.ShiftDays.Value = days; }
        }
    }
}
