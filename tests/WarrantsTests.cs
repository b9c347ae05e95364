// Warrants and arrests. The player's side goes through the division apps
// opened on an office cruncher as the game opens them (Warrant Requests, Reports Due, Duty
// Roster), the heartbeat's frames and the game methods the plug-in patches; what comes back is
// read where the player gets it (notifications, vmails, guest passes, fines, the apps' screens).
using System;
using System.Collections.Generic;
using System.Linq;
using CitizenContact;
using DetectiveRoutine.Model;
using SOD.Common.Lib;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DetectiveRoutine.Tests
{
    /// <summary>
    /// Drives warrants and arrests through the office cruncher's apps the way a player would. Open
    /// sits at a cruncher, optionally logged in as someone else, and opens a division app. Click
    /// presses a visible button, and Apply and Write chain these into a request and its written
    /// report. Time moves through Host.Run and RunUntil. Results are read from Notes, Mails,
    /// Vmail.Inbox, guest passes, fine records and Screen. Most tests hand their body to With along
    /// with config entries and the values they want, such as a chance of 1 or 0, so the path the
    /// test asserts is the one those settings lead to.
    /// </summary>
    public class WarrantsTests : HostTest
    {
        // ------------------------------------------------------------------ the player's side

        /// <summary>The player sits at a cruncher of the office (logged in as whoever left it so) and opens a division app.</summary>
        private static GameObject Open(string app, Human loggedIn = null)
        {
            // loggedIn defaults to null. Tests pass a colleague or the captain to file under their
            // login.
            var cc = Cruncher(Office);
            cc.playerControlled = true;
            cc.SetLoggedIn(loggedIn);
            // The app is found by name among the cruncher preset's additional apps. First throws
            // if no app has that name.
            cc.OpenApp(cc.ic.interactable.preset.additionalApps.ToArray().First(a => a.name == app));
            // Two frames run before the content is taken, and again after every click, so the
            // screen is read only after it updates.
            Frames.Run(2, Host.FrameSeconds);
            return cc.currentAppContent;
        }

        /// <summary>Clicks what is on screen with this name, or whose label (or tile title) starts with the text.</summary>
        private static void Click(GameObject app, string label)
        {
            // Only active buttons count. A button matches on its object name or on any child text
            // that starts with the label, and the first match in hierarchy order is the one
            // pressed.
            var button = app.GetComponentsInChildren<Button>().FirstOrDefault(b => b.gameObject.activeInHierarchy &&
                (b.name == label || b.GetComponentsInChildren<TextMeshProUGUI>().Any(t => t.text.StartsWith(label))));
            // On a miss, the failure message lists everything the app currently shows.
            Assert.True(button != null, $"no \"{label}\" on screen: {Screen(app)}");
            button.onClick.Invoke();
            Frames.Run(2, Host.FrameSeconds);
        }

        /// <summary>Everything the app shows.</summary>
        private static string Screen(GameObject app) => string.Join(" | ",
            app.GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.gameObject.activeInHierarchy && t.text.Length > 0).Select(t => t.text));

        /// <summary>In Warrant Requests: the place or person, then Submit.</summary>
        private static void Apply(string tile, Human loggedIn = null)
        {
            var app = Open("Warrants", loggedIn);
            Click(app, tile);
            Click(app, "Submit");
        }

        /// <summary>In Reports Due: the report, then Write, until it is filed.</summary>
        private static void Write(string row)
        {
            var app = Open("Reports");
            Click(app, row);
            Click(app, "Write");
            // The filed note carries the row minus its first word. For "Warrant: Oak Flat",
            // IndexOf finds the space after "Warrant:", leaving "Oak Flat". Up to 2 hours are
            // allowed.
            RunUntil(() => Notes().Any(n => n.StartsWith("Report filed: ") && n.Contains(row.Substring(row.IndexOf(' ') + 1))), 2f);
        }

        /// <summary>
        /// Matches on the start of any notification.
        /// </summary>
        private static bool Noted(string start) => Notes().Any(n => n.StartsWith(start));

        /// <summary>Runs the frames until the condition holds, at most the hours given.</summary>
        private static void RunUntil(Func<bool> done, float hours)
        {
            // The condition is checked before each 0.25-hour step, so a condition already true
            // runs nothing, and the last step can overshoot by up to 0.25 hours. Nothing is
            // asserted here; callers check afterwards.
            float until = SessionData.Instance.gameTime + hours;
            while (!done() && SessionData.Instance.gameTime < until) Host.Run(0.25f);
        }

        /// <summary>Someone to arrest: not an enforcer, not the player, with a job and a home.</summary>
        private static Citizen Suspect() => CityData.Instance.citizenDirectory.ToArray()
            .First(c => !c.isEnforcer && c.job?.employer != null && c.home != null);

        /// <summary>The suspect is the city's killer, who shot the victim.</summary>
        private static void ArmedKiller(Human killer)
        {
            // A bare preset whose only set field is a handgun weapon type.
            var gun = new InteractablePreset();
            gun.weapon = new MurderWeaponPreset();
            gun.weapon.type = MurderWeaponPreset.WeaponType.handgun;
            MurderController.Instance.currentMurderer = killer;
            // The killer is the current murderer and also the murderer of a murder marked done
            // with that weapon.
            MurderController.Instance.inactiveMurders.Add(new MurderController.Murder { murderer = killer, weaponPreset = gun, state = MurderController.MurderState.done });
        }

        // ------------------------------------------------------------------ search warrants

        [Fact]
        public void SearchWarrantIsAskedForWrittenUpReviewedAndGranted() => With(() =>
        {
            // The target is another division's captain's home. Board puts it on a case, and its
            // name is the tile clicked in Warrant Requests.
            var home = City.Divisions[1].director.home;
            Board(home.evidenceEntry);

            Apply(home.name);
            Assert.True(Noted($"Warrant application for {home.name} started. Write it up in Reports"));
            Write("Warrant: " + home.name);
            // The default review time shows in the filed note as about 6 hours.
            Assert.True(Noted($"Search warrant for {home.name} filed: about 6h of review."));

            RunUntil(() => Noted($"Search warrant for {home.name} granted"), 24f);
            Assert.Contains($"Search warrant for {home.name} granted. Valid for 24 hours.", Notes());
            // The pass should run about 24 hours from the grant. RunUntil may step up to 0.25
            // hours past the grant, so the check allows it to end just over 23 hours from now.
            Assert.True(GameplayController.Instance.guestPasses[home] > SessionData.Instance.gameTime + 23f);
            // The letter's second section states the authority to search and names the own
            // captain.
            Assert.Contains(Mails(), m => m.Sections[0] == "SEARCH WARRANT" && m.Sections[1].Contains("is authorised to enter and search")
                && m.Sections[1].Contains(Captain.GetCitizenName()));
            Assert.Contains("Granted", Screen(Open("Reports")));
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.NoGroundsChance, 1f));

        [Fact]
        public void AStandInCaptainReviewsAtHalfSpeedAndSigns() => With(() =>
        {
            var home = City.Divisions[1].director.home;
            Board(home.evidenceEntry);
            // Monday 7 pm: the own captain has gone home, another division's captain is on.
            Host.Run(19f - SessionData.Instance.gameTime);
            Apply(home.name);
            Write("Warrant: " + home.name);
            var filed = Notes().Last(n => n.StartsWith("Search warrant for"));
            // The review settings make the review 1 hour, and the note names the own captain as
            // off and some other captain as standing in.
            Assert.Matches($"^Search warrant for {home.name} filed: about 1h of review. {Captain.GetCitizenName()} is off; .+ stands in.$", filed);

            // One hour of review at the stand-in's half speed takes two.
            Host.Run(1.5f);
            Assert.False(Noted($"Search warrant for {home.name} granted"));
            RunUntil(() => Noted($"Search warrant for {home.name} granted"), 1f);
            var letter = Mails().Last(m => m.Label == "warrant letter for " + home.name);
            var standIn = City.Divisions.Select(d => d.director).Single(c => c != Captain && filed.Contains(c.GetCitizenName()));
            // The signer link uses "drc" followed by the captain's humanID.
            Assert.Contains($"approved by Captain <link=drc{standIn.humanID}>{standIn.GetCitizenName()}</link>", letter.Sections[1]);
        }, (Plugin.Cfg.NoGroundsChance, 1f), (Plugin.Cfg.ReviewHours, 1f), (Plugin.Cfg.MinReviewHours, 1f));

        // Loading an earlier save and then a later one counts none of the hours between as review.
        [Fact]
        public void ALoadCountsNoReviewForTheHoursBeforeIt() => With(() =>
        {
            var home = City.Divisions[1].director.home;
            Board(home.evidenceEntry);
            // The start time is kept so the clock can be put back before loading the earlier save.
            float before = SessionData.Instance.gameTime;
            SaveGame.Save("before");
            Apply(home.name);
            Write("Warrant: " + home.name);
            RunTo(16f);
            SaveGame.Save("later");

            // gameTime is set to each save's time before its load, so the clock jumps back and
            // then forward over the review hours.
            SessionData.Instance.gameTime = before;
            SaveGame.Load("before");
            Frame();
            SessionData.Instance.gameTime = 16f;
            SaveGame.Load("later");
            Frame();
            // Right after loading the later save, the request has not been granted.
            Assert.False(Noted($"Search warrant for {home.name} granted"));
            RunUntil(() => Noted($"Search warrant for {home.name} granted"), 2f);
            Assert.True(Noted($"Search warrant for {home.name} granted"));
            // Deleted only if every assert above passed.
            foreach (var save in new[] { "before", "later" }) SaveGame.Delete(save);
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.NoGroundsChance, 1f));

        // ------------------------------------------------------------------ withdrawn and discarded

        [Fact]
        public void RequestsAreWithdrawnDiscardedAndDroppedWithTheCase()
        {
            var a = City.Divisions[1].director.home;
            var b = City.Divisions[2].director.home;
            // One case holds both homes. Handing it in later drops b's request.
            var c = Board(a.evidenceEntry, b.evidenceEntry);

            // Under review, withdrawn in Warrant Requests: Withdraw, then Confirm.
            Apply(a.name);
            Write("Warrant: " + a.name);
            var app = Open("Warrants");
            Click(app, a.name);
            Click(app, "Withdraw");
            // Withdraw alone only asks for confirmation; nothing is withdrawn until Confirm.
            Assert.False(Noted($"Warrant request for {a.name} withdrawn"));
            Click(app, "Confirm");
            Assert.Contains($"Warrant request for {a.name} withdrawn.", Notes());

            // Not written yet, discarded in Reports Due: Discard, then Confirm.
            Apply(b.name);
            var reports = Open("Reports");
            Click(reports, "Warrant: " + b.name);
            Click(reports, "Discard");
            Click(reports, "Confirm");
            Assert.Contains($"Warrant application for {b.name} discarded.", Notes());

            // Under review when the case is handed in.
            Apply(b.name);
            Write("Warrant: " + b.name);
            c.Resolve();
            Assert.Contains($"Warrant request for {b.name} withdrawn: case closed.", Notes());
            // Twelve hours on, no request has been granted or denied, and the Reports screen shows
            // it as withdrawn.
            Host.Run(12f);
            Assert.DoesNotContain(Notes(), n => n.Contains("granted") || n.Contains("denied"));
            Assert.Contains("Withdrawn", Screen(Open("Reports")));
        }

        // ------------------------------------------------------------------ entering under a warrant

        [Fact]
        public void EnteringUnderAWarrantDrawsNoFine() => With(() =>
        {
            var home = City.Divisions[1].director.home;
            var other = City.Divisions[2].director.home;
            Board(home.evidenceEntry);
            // The debug keys are on and F9 is the grant key. One frame after pressing it, the
            // warrant for the board's home is granted.
            Input.Press(KeyCode.F9);
            Frames.Run(1, Host.FrameSeconds);
            Assert.Contains($"Search warrant for {home.name} granted. Valid for 24 hours.", Notes());

            var fines = StatusController.Instance.fineRecords;
            foreach (var at in new[] { home, other })
                StatusController.Instance.AddFineRecord(at, new Interactable { objectRef = at.entrances[0].door }, StatusController.CrimeType.breakingAndEntering);
            // Only the home without a warrant keeps its fine. This assumes the fine list was empty
            // before.
            Assert.Equal(new[] { other }, fines.ToArray().Select(f => f.address));
        }, (Plugin.Cfg.DebugKeys, true), (Plugin.Cfg.GrantKey, KeyCode.F9));

        // ------------------------------------------------------------------ someone else's login

        [Fact]
        public void AnArrestFiledFromAColleaguesLoginIsQueriedAndCalledOut() => With(() =>
        {
            var suspect = Suspect();
            // The colleague is the first non-captain in the office roster who is on duty, and is
            // logged in for the request.
            var colleague = Office.company.companyRoster.ToArray().Select(j => j.employee).First(h => h != null && !h.job.isOwner && h.isOnDuty);
            // The arrest request names whoever is typed into the case's first resolve question.
            Board(suspect.evidenceEntry).resolveQuestions[0].input = suspect.GetCitizenName();

            Apply(suspect.GetCitizenName(), colleague);
            Write("Arrest: " + suspect.GetCitizenName());
            Assert.Contains($"Arrest warrant application for {suspect.GetCitizenName()} filed. The captain reviews it during working hours.", Notes());

            // Waits up to a day for the ACCOUNTS mail. By then the captain has queried the
            // colleague and the colleague has replied.
            RunUntil(() => Mails().Any(m => m.Sections[0] == "ACCOUNTS"), 24f);
            var asked = Vmail.Inbox.Single(m => m.ToId == colleague.humanID && m.Sections[0] == "ARREST WARRANT");
            Assert.Contains(Vmail.Inbox, m => m.FromId == colleague.humanID && m.ToId == Captain.humanID && m.Sections[0] == "RE: ARREST WARRANT");
            Assert.Contains(colleague.GetCitizenName(), Mails().Single(m => m.Sections[0] == "ACCOUNTS").Sections[1]);
            // The report shows as Refused, and no arrest warrant note ever appears.
            Assert.Contains("Refused", Screen(Open("Reports")));
            Assert.False(Noted("Arrest warrant for "));
        }, (Plugin.Cfg.NoGroundsChance, 1f));

        [Fact]
        public void TheCaptainsLoginFilesInHisNameAndHeDisownsTheArrest() => With(() =>
        {
            var suspect = Suspect();
            var home = City.Divisions[1].director.home;
            Board(suspect.evidenceEntry, home.evidenceEntry).resolveQuestions[0].input = suspect.GetCitizenName();

            Apply(home.name, Captain);
            Write("Warrant: " + home.name);
            Apply(suspect.GetCitizenName(), Captain);
            Write("Arrest: " + suspect.GetCitizenName());
            // Waits for both the captain's MY ACCOUNT mail and the grant of the search warrant
            // filed under his name.
            RunUntil(() => Mails().Any(m => m.Sections[0] == "MY ACCOUNT") && Noted($"{Captain.GetSurName()}'s search warrant"), 24f);
            Assert.Contains($"{Captain.GetSurName()}'s search warrant for {home.name} granted. Valid for 24 hours.", Notes());
            Assert.Contains(suspect.GetCitizenName(), Mails().Single(m => m.Sections[0] == "MY ACCOUNT").Sections[1]);
            // Unlike with a colleague's login, no one is sent a query about the arrest.
            Assert.DoesNotContain(Vmail.Inbox, m => m.Sections[0] == "ARREST WARRANT");
        }, (Plugin.Cfg.NoGroundsChance, 1f));

        // ------------------------------------------------------------------ the arrest team

        [Fact]
        public void AnArrestWarrantSendsATeamThatBringsTheSuspectIn() => With(() =>
        {
            var suspect = Suspect();
            // The wallet's 40 in cash shows up later in the custody notice's list.
            suspect.walletItems.Add(new Human.WalletItem { itemType = Human.WalletItemType.money, money = 40 });
            Board(suspect.evidenceEntry).resolveQuestions[0].input = suspect.GetCitizenName();

            var app = Open("Warrants");
            Click(app, suspect.GetCitizenName());
            // Hit marks the suspect as armed. The screen then shows the larger team: the captain
            // and 4 officers.
            Click(app, "Hit");
            Assert.Contains("captain + 4 officers, told the suspect is armed", Screen(app));
            Click(app, "Submit");
            Assert.True(Noted($"Arrest warrant application for {suspect.GetCitizenName()} started (suspect marked as armed)."));
            Write("Arrest: " + suspect.GetCitizenName());

            RunUntil(() => Noted($"Arrest warrant for {suspect.GetCitizenName()} granted"), 24f);
            Assert.Matches($"^Arrest warrant for {suspect.GetCitizenName()} granted. Team dispatched: Captain {Captain.GetCitizenName()} leading .+", Notes().Last(n => n.StartsWith("Arrest warrant for")));
            // The suspect goes home; the team follows.
            var home = suspect.home;
            // The suspect is moved home with location, building and room all set.
            suspect.currentGameLocation = home;
            suspect.currentBuilding = home.building;
            suspect.currentRoom = home.rooms[0];
            Host.Run(0.1f);
            // The team is every enforcer holding the DetectiveRoutineArrestResponse goal. 5 is the
            // captain plus 4 officers, and all of them head for the suspect's home.
            var team = GameplayController.Instance.enforcers.ToArray().Where(e => e.ai.goals.ToArray().Any(g => g.preset.name == "DetectiveRoutineArrestResponse")).ToList();
            Assert.Equal(5, team.Count);
            Assert.All(team, e => Assert.Equal(home, e.ai.currentGoal.passedGameLocation));

            RunUntil(() => Noted($"Suspect {suspect.GetCitizenName()} is in custody."), 3f);
            Assert.True(suspect.ai.restrained);
            // The arrest also grants a search warrant for the place the suspect was taken.
            Assert.Contains($"Search warrant for {home.name} granted with the arrest. Valid for 24 hours.", Notes());
            var custody = Mails().Single(m => m.Label == "custody notice for " + suspect.GetCitizenName()).Sections;
            Assert.Contains($"Taken at <link=dra{home.id}>{home.name}</link>.", custody[1]);
            // Sections 2 and 3 list what was found on the suspect.
            Assert.Equal(new[] { "Found on them:", "- Cr 40 in cash" }, custody.Skip(2).Take(2));

            // Within 25 hours the suspect is released, and a RELEASED mail explains it.
            RunUntil(() => Noted($"{suspect.GetCitizenName()} has been released."), 25f);
            Assert.False(suspect.ai.restrained);
            Assert.Contains(Mails(), m => m.Sections[0] == "RELEASED" && m.Sections[1].Contains("we couldn't hold them any longer"));
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.NoGroundsChance, 1f));

        [Fact]
        public void AnArmedKillerTheTeamWasNotWarnedAboutBeatsThemOffAndABiggerTeamGoesBack() => With(() =>
        {
            var suspect = Suspect();
            // No Hit this time, so the team is not told the suspect is armed.
            ArmedKiller(suspect);
            Board(suspect.evidenceEntry).resolveQuestions[0].input = suspect.GetCitizenName();
            Apply(suspect.GetCitizenName());
            Write("Arrest: " + suspect.GetCitizenName());

            // With the fail and injury chances at 1, the first team fails, and the FAILED ARREST
            // mail says an officer was shot.
            RunUntil(() => Noted($"The arrest of {suspect.GetCitizenName()} failed"), 30f);
            Assert.Contains($"The arrest of {suspect.GetCitizenName()} failed: the suspect was armed.", Notes());
            Assert.Contains("got shot and is on sick leave for a week", Mails().Single(m => m.Sections[0] == "FAILED ARREST").Sections[1]);
            Assert.False(suspect.ai.restrained);

            // A second team follows without a new request and brings the suspect in within 6
            // hours.
            RunUntil(() => Noted($"Suspect {suspect.GetCitizenName()} is in custody."), 6f);
            Assert.True(Noted($"Second arrest team sent for {suspect.GetCitizenName()}"));
            Assert.True(suspect.ai.restrained);
        }, (Plugin.Cfg.NoGroundsChance, 1f), (Plugin.Cfg.ArrestInjuryChance, 1f), (Plugin.Cfg.ArrestSecondInjuryChance, 0f), (Plugin.Cfg.ArrestFailChance, 1f));

        // ------------------------------------------------------------------ sick leave

        [Fact]
        public void OfficersHurtInAnArrestGoOnSickLeaveAndComeBack() => With(() =>
        {
            // Only log entries written after this count are checked for injury points.
            int logged = Host.Log.Count;
            var suspect = Suspect();
            ArmedKiller(suspect);
            Board(suspect.evidenceEntry).resolveQuestions[0].input = suspect.GetCitizenName();
            Apply(suspect.GetCitizenName());
            Write("Arrest: " + suspect.GetCitizenName());

            // ArrestFailChance is 0 here, so the arrest succeeds even though an officer is hurt.
            RunUntil(() => Noted($"Suspect {suspect.GetCitizenName()} is in custody."), 30f);
            var memo = Mails().Single(m => m.Sections[0] == "INJURED OFFICERS").Sections[1];
            // The hurt officer is the single enforcer whose linked name is followed by "got shot"
            // in the memo.
            var hurt = GameplayController.Instance.enforcers.ToArray().Single(e => memo.Contains(e.GetCitizenName() + "</link> got shot"));
            // While on leave the officer has no work days.
            Assert.Equal(0, hurt.job.workDaysList.Count);
            // DebugLogging is on, so points for being hurt would appear in the log; none do.
            Assert.DoesNotContain(Host.Log.Skip(logged), e => e.Data is string line && line.Contains(": hurt arresting"));   // no points for it
            Host.Run(0.1f);
            Assert.Matches($"{hurt.GetCitizenName()}.*Sick", Screen(Open("Roster")));

            // ArrestLeaveDays 0.1 is 2.4 hours, so the return falls within 3 hours. The officer's
            // work days come back with it.
            RunUntil(() => Noted($"{hurt.GetCitizenName()} is back from sick leave."), 3f);
            Assert.Contains($"{hurt.GetCitizenName()} is back from sick leave.", Notes());
            Assert.True(hurt.job.workDaysList.Count > 0);
        }, (Plugin.Cfg.NoGroundsChance, 1f), (Plugin.Cfg.ArrestInjuryChance, 1f), (Plugin.Cfg.ArrestSecondInjuryChance, 0f),
           (Plugin.Cfg.ArrestFailChance, 0f), (Plugin.Cfg.ArrestLeaveDays, 0.1f), (Plugin.Cfg.DebugLogging, true));

        // ------------------------------------------------------------------ a harmless mistake

        [Fact]
        public void NamingSomeoneWhoDoesNotLiveInTheCityIsExplained()
        {
            // A case with no evidence, and a name typed in that matches no one in the city.
            Board().resolveQuestions[0].input = "Nobody Atall";
            // The click matches the tile whose text starts with "Arrest warrant".
            Apply("Arrest warrant");
            Assert.Contains("No one called \"Nobody Atall\" lives in the city.", Notes());
            // No report is created for the failed request.
            Assert.Contains("No reports due", Screen(Open("Reports")));
        }
    }
}
