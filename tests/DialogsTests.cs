// Dialogs with colleagues and citizens, and the DialogUIRework tabs. Each
// line is chosen as the player chooses it (Say), and the heartbeat runs through Host.Run.
using System;
using System.Collections.Generic;
using System.Linq;
using DetectiveRoutine.Model;
using Example;
using SOD.Common.Lib;
using Xunit;

namespace DetectiveRoutine.Tests
{
    /// <summary>
    /// Drives the mod's dialog lines against the hosted game, checking what the player hears, what
    /// gets logged and that no errors occur. Each test first sets the scene: joining the office,
    /// pinning a photo to a new case, walking the player up to someone, or moving a citizen to
    /// their door or away from home. It then picks a line through Say and reads the reply with
    /// Answer, which relies on Say returning every spoken line as "Name: text". Greetings and
    /// remarks are never chosen; they come out of Host.Run, so those tests collect the run's output
    /// and look for DialogMessage lines. Every test ends by asserting that Host.Errors(true) is
    /// empty.
    /// </summary>
    public class DialogsTests : HostTest
    {
        /// <summary>A division's rank and file (not its captain).</summary>
        private static List<Citizen> Officers(Company division)
            => division.companyRoster.ToArray().Where(j => !j.isOwner && j.employee != null)
                .Select(j => j.employee.TryCast<Citizen>()).ToList();

        /// <summary>Staff of the company that isn't a division or City Hall, at work now.</summary>
        private static List<Citizen> AtWork(Company company)
            => company.companyRoster.ToArray().Select(j => j.employee?.TryCast<Citizen>()).Where(c => c != null && c.isAtWork).ToList();

        /// <summary>
        /// First throws if no company uses the diner preset. The fetch tests also index staff[1],
        /// so they need at least two diner staff at work when they run.
        /// </summary>
        private static Company Diner => City.Companies.First(c => c.preset == City.Assets.DinerCompany);

        /// <summary>What the one asked answers: the text after "Name: ".</summary>
        private static string Answer(List<string> said, Human who)
        {
            // The tests use a null from Say to mean the line was not offered. Checking it here
            // gives a clear failure instead of a null reference inside Single.
            Assert.NotNull(said);
            // Single fails if the person said nothing or said more than one line. The prefix is
            // the full citizen name followed by ": ".
            var line = Assert.Single(said, s => s.StartsWith(who.GetCitizenName() + ": "));
            // The cut is the name's length plus 2, for the colon and the space. For "X: Sure, wait
            // here." the name "X" has length 1, so the text starts at index 3.
            return line.Substring(who.GetCitizenName().Length + 2);
        }

        /// <summary>The menu text of a line, as the player reads it.</summary>
        private static string MenuText(string line)
            => DdsStrings.Get("dds.blocks", Dialogs.KnownModDialogs.First(d => d.Name == line).BlockId);

        /// <summary>The player puts someone on the board of a new case, by their photo.</summary>
        private static void Pin(Human who)
        {
            // Every call makes a new case and makes it the active one. A test that pins twice is
            // therefore asking about the second person, whose case is now current.
            var board = CasePanelController.Instance;
            // The fetch lines ask about "the person in this photo". Each test that uses them pins
            // the wanted citizen here first.
            var made = new Case("Inquiry", Case.CaseType.custom, Case.CaseStatus.handInCollected);
            board.activeCases.Add(made);
            board.SetActiveCase(made);
            // Only the photo key is passed, so the citizen is pinned by their face and not by a
            // name.
            var keys = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>();
            keys.Add(Evidence.DataKey.photo);
            board.PinToCasePanel(made, who.evidenceEntry, keys, true, default, false);
        }

        /// <summary>The player walks up to someone: same place, same room, same spot.</summary>
        private static void WalkUpTo(Human who) => WalkTo(who.currentGameLocation, who.currentRoom, who.transform.position);

        /// <summary>
        /// Puts the player on a bare path node. The greeting test uses it to step away to the
        /// lobby, so that coming back counts as a new approach.
        /// </summary>
        private static void WalkUpTo(NewNode node) => WalkTo(node.gameLocation, node.room, node.position);

        /// <summary>
        /// Building is taken from place.building, so place must not be null.
        /// </summary>
        private static void WalkTo(NewGameLocation place, NewRoom room, UnityEngine.Vector3 spot)
        {
            var player = global::Player.Instance;
            player.currentGameLocation = place;
            player.currentBuilding = place.building;
            player.currentRoom = room;
            player.transform.position = spot;
            // Called after every field is set, so the game reacts to the new location, room and
            // position together, the same as after a real walk.
            player.OnGameLocationChange();
        }

        // ------------------------------------------------------------------ the jobs

        [Fact]
        public void IntroducingYourselfTiesTheNameToTheFace()
        {
            // Joining puts the player on the force. Introduce is not offered before this (see
            // Introduce_OnlyOnTheForce...).
            Assert.True(Employment.Join(Office));
            var officer = Officers(Division)[0];
            // Until the officer's name is tied to their face, the division question is not
            // offered.
            Assert.Null(Say("dr_division", officer));   // the name comes first

            var answer = Answer(Say("dr_introduce", officer), officer);

            // The player's own menu line is built from the player's surname and the division's
            // name.
            Assert.Equal($"Detective {Player.GetSurName()}, {Division.name}. And you are?", MenuText("dr_introduce"));
            Assert.True(answer.Contains(officer.GetFirstName()) || answer.Contains(officer.GetSurName()), answer);
            // Introducing ties the name key to the photo key on the officer's evidence entry. This
            // is what later unlocks dr_division.
            Assert.Contains(Evidence.DataKey.name, officer.evidenceEntry.GetTiedKeys(Evidence.DataKey.photo).ToArray());
            // Once the name is known, Introduce is no longer offered and the division question
            // takes its place.
            Assert.Null(Say("dr_introduce", officer));
            Assert.NotNull(Say("dr_division", officer));
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void WhichDivisionNamesTheDivisionAndItsFloor()
        {
            // No Join happens here, so the plain answer comes back and not the teasing one for the
            // player's own division.
            var other = Officers(City.Divisions[1])[0];

            var answer = Answer(Say("dr_division", other), other);

            Assert.Equal($"{City.Divisions[1].name}, 2nd floor at City Hall.", answer);
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void HowsWorkAnswersFromTheDivisionsCases()
        {
            Assert.True(Employment.Join(Office));
            // Run advances game time. The caseload must exist before CurrentOf can return a case
            // for the officer.
            Host.Run(0.25f);   // the division's caseload is seeded
            var officer = Officers(Division)[0];
            var mine = DivisionCases.CurrentOf(officer.humanID);
            Assert.NotNull(mine);
            // The captain's answer is checked against this count, so it is taken before anyone is
            // asked.
            int open = DivisionCases.Open(Division.companyID).Count();

            var said = Answer(Say("dr_hows_work", officer), officer);
            var captain = Answer(Say("dr_hows_work", Captain.TryCast<Citizen>()), Captain);

            // Either form passes: the officer names their case by its reference, or opens with its
            // kind followed by " case".
            Assert.True(said.Contains(DivisionCases.RefOf(mine), StringComparison.OrdinalIgnoreCase)
                || said.StartsWith(DivisionCases.KindName(mine.Kind) + " case"), said);
            // The captain speaks for the whole division. With 1 open case the answer must say "one
            // case"; with 3 it must say "3 cases".
            Assert.Contains(open == 1 ? "one case" : $"{open} cases", captain, StringComparison.OrdinalIgnoreCase);
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void FetchSendsForSomeoneAtTheirWork()
        {
            var staff = AtWork(Diner);
            // The one asked and the one wanted must be different staff, both at work at the diner.
            var (asked, wanted) = (staff[0], staff[1]);
            Pin(wanted);

            var answer = Answer(Say("dr_fetch", asked), asked);

            Assert.Equal("Could you get the person in this photo out here for me?", MenuText("dr_fetch"));
            Assert.Contains(answer, new[] { "Wait here, I'll get them.", "One moment, I'll let them know.", "Sure. They'll be right out." });
            // The log line ends in a space after the address name, so more text follows it. Only
            // the start is matched.
            Assert.Contains(Host.Log, e => (e.Data as string)?.StartsWith($"[dialog] fetch: {asked.GetCitizenName()} sends {wanted.GetCitizenName()} to the door at {Diner.address.name} ") == true);
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void AnyoneElseHomeFetchesAHousemateToTheDoor()
        {
            var (asked, wanted) = Housemates();
            // The housemate line is only offered at the door (see Housemate_SaysWhy...), so the
            // asked citizen is moved there before Say.
            AnswerTheDoor(asked);
            Pin(wanted);

            var answer = Answer(Say("dr_fetch_housemate", asked), asked);

            Assert.Equal("Is the person in this photo home? I need a word with them.", MenuText("dr_fetch_housemate"));
            Assert.Contains(answer, new[] { "Hold on, I'll get them.", "One sec. They'll be right out.", "Sure, wait here." });
            Assert.Contains(Host.Log, e => (e.Data as string)?.StartsWith($"[dialog] housemate: {asked.GetCitizenName()} sends {wanted.GetCitizenName()} to the door at {asked.home.name}") == true);
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void AColleagueGreetsYouWithWhatYouDidForThem()
        {
            Assert.True(Employment.Join(Office));
            var officer = Officers(Division)[0];
            // You finished the case they shared with you (the assignment job): they're glad of it.
            Colleagues.Event(officer.humanID, Colleagues.Kind.TaskDone, 2f);
            // Run while the player is still at home and away from the officer, so no greeting can
            // fire yet.
            Host.Run(0.3f);

            WalkUpTo(officer);
            var heard = new List<string>();
            // The callback receives every line the run prints, so heard ends up holding all of the
            // host's output for 0.05 hours.
            Host.Run(0.05f, heard.Add);

            // Exactly one DialogMessage in that span. One approach gives one greeting.
            var line = Assert.Single(heard, h => h.Contains("DialogMessage"));
            Assert.Contains($"DialogMessage: {officer.GetCitizenName()}: ", line);
            // Any of TaskDoneLines passes, so which one the game picks may vary.
            Assert.Contains(TaskDoneLines, l => line.EndsWith(": " + l));
            Assert.Equal(2f, Colleagues.MoodOf(officer.humanID));
            Assert.Empty(Host.Errors(true));
        }

        /// <summary>
        /// These are the lines a colleague may open with after a TaskDone event. The test accepts
        /// any of them.
        /// </summary>
        private static readonly string[] TaskDoneLines =
        {
            "Saw the case moved. Thanks.", "Your bit's done. Good.", "Thank you again for that, I mean it.",
            "You really saved me there. Thank you.", "My hero! That case finally moved.", "Thanks again! I owe you a coffee. Or three.",
            "Thanks again for the help with my case.", "Appreciate the help.",
        };

        [Fact]
        public void DialogUiRework_LinesSitUnderTheirTabsAndTheTabComesBackAfterTalking()
        {
            Assert.True(Employment.Join(Office));
            // The waiter is not an enforcer, yet the badge line is still offered to them once the
            // player is on the force.
            var waiter = AtWork(Diner)[0];
            // The game offers every line to whoever the player talks to; each line's logic decides
            // whether it shows.
            foreach (var line in Dialogs.KnownModDialogs.Where(d => d.Name.StartsWith("dr_")))
                waiter.interactable.AddDialogOption(line.Preset.tiedToKey, line.Preset);
            // Goodbye is added as well, so the menu holds a stock line beside the mod's own.
            waiter.interactable.AddDialogOption(Evidence.DataKey.name, City.Assets.Goodbye);
            ActionController.Instance.TalkTo(waiter.interactable, waiter.interactable.node, Player);
            var talk = InteractionController.Instance;
            // Building the menu is what sorts the lines into the tabbed UI's categories.
            talk.RefreshDialogOptions();
            var ui = DialogUIRework.DialogUIReworkPlugin.TabbedDialogUI;
            var badge = Dialogs.KnownModDialogs.First(d => d.Name == "dr_badge").Preset;
            // Before anything is said, the badge line sits under the Badge tab.
            Assert.Contains(ui.OptionsIn("Badge"), o => o.preset == badge);
            ui.SwitchToTab("Badge");

            Assert.Equal("...Fine. What do you need, detective?", Answer(Say("dr_badge", waiter), waiter));
            // While they answer, the game rebuilds the menu: the badge is shown, so its tab is gone.
            waiter.interactable.speechController.speechActive = true;
            talk.RefreshDialogOptions();
            // The badge has been shown, so its line and its tab are gone from the rebuilt menu.
            Assert.DoesNotContain("Badge", ui.Tabs);
            Host.Run(0.02f);
            // While they speak the current category is left alone, even though its tab no longer
            // exists.
            Assert.Equal("Badge", ui.CurrentCategory);   // not while they speak
            waiter.interactable.speechController.speechActive = false;
            Host.Run(0.02f);

            // Once speech ends the view moves to a tab that exists, and not to "All". The log
            // records which tab was shown again.
            Assert.Contains(ui.CurrentCategory, ui.Tabs);
            Assert.NotEqual("All", ui.CurrentCategory);
            Assert.Contains(Host.Log, e => (e.Data as string) == $"[dialog] DialogUIRework: menu rebuilt mid-speech, showing the '{ui.CurrentCategory}' tab again");
            Assert.Empty(Host.Errors(true));
        }

        // ------------------------------------------------------------------ the rules they rest on

        [Fact]
        public void Introduce_OnlyOnTheForceAndToAnEnforcerYouCanTellApart()
        {
            var officer = Officers(Division)[0];
            // Before Join, no enforcer is offered the introduction.
            Assert.Null(Say("dr_introduce", officer));   // not on the force yet
            Assert.True(Employment.Join(Office));
            // Off duty, in their own clothes, with nothing tied to the face: just a citizen.
            officer.isOnDuty = false;
            // Off duty and in casual clothes, with nothing tied to the face, the officer is
            // treated as an ordinary citizen.
            officer.outfitController.currentOutfit = ClothesPreset.OutfitCategory.casual;
            Assert.Null(Say("dr_introduce", officer));

            // Captain is held as a Human; Say is given the Citizen cast. All three accepted
            // answers are the captain's own lines.
            var captain = Captain.TryCast<Citizen>();
            var answer = Answer(Say("dr_introduce", captain), captain);
            Assert.Contains(answer, new[]
            {
                $"You know my name, detective. It's at the bottom of every vmail I send you. Captain {captain.GetCitizenName()}.",
                $"Captain {captain.GetSurName()}. Your captain. Try to remember it before your next report, {Player.GetSurName()}.",
                $"{captain.GetCitizenName()}. The one who signs your paychecks. Anything else, detective?",
            });
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void OwnDivisionTeasesAndOtherDivisionsKeepTheirCasesToThemselves()
        {
            Assert.True(Employment.Join(Office));
            var colleague = Officers(Division)[0];
            // Introduce first, because dr_division is only offered once the name is tied.
            Say("dr_introduce", colleague);
            Assert.Contains(Answer(Say("dr_division", colleague), colleague), new[]
            {
                "Same as you, genius. We share a coffee machine.", "Seriously? I sit three desks from you.",
                "Yours. Some detective, can't even recognise your own colleagues.",
                "Ours, detective. Maybe look up from your case board once in a while.", "The one that signs your paycheck. Ring any bells?",
            });

            // Asking another division about work is refused with one of the confidential lines.
            var other = Officers(City.Divisions[1])[0];
            Assert.Contains(Answer(Say("dr_hows_work", other), other), new[]
            {
                "Confidential. Mind your own division.", "None of your business, detective.", "Not your division, not your business.",
                "That's confidential.", "Sorry, detective, that's confidential.", "Can't talk about it. Different division, different cases.",
            });
            // A diner worker is not an enforcer, so the line is not offered at all.
            Assert.Null(Say("dr_hows_work", AtWork(Diner)[0]));   // not an enforcer
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void Fetch_TurnsYouAwayWhenTheyCannotBeFetched()
        {
            var staff = AtWork(Diner);
            var asked = staff[0];
            // A harmless mistake: asking for someone who works elsewhere.
            var stranger = AtWork(City.Divisions[1])[0];
            Pin(stranger);
            Assert.Contains(Answer(Say("dr_fetch", asked), asked), new[] { "Never heard of them. They don't work here.", "Sorry, nobody like that works here." });

            // A coworker who has gone home for the day.
            var gone = staff[1];
            // Location, building and both work flags are all changed, so the citizen reads as gone
            // home on every count.
            gone.currentGameLocation = gone.home;
            gone.currentBuilding = gone.home.building;
            gone.isAtWork = gone.isOnDuty = false;
            // This pin makes a new active case, so the question is now about this coworker and not
            // the stranger.
            Pin(gone);
            Assert.Contains(Answer(Say("dr_fetch", asked), asked), new[] { "They're not in today.", "Not today, sorry. Try another day." });

            // With the setting off, the fetch line is not offered. The finally block turns it back
            // on even if the assert fails.
            Plugin.Cfg.FetchFromWorkspace.Value = false;
            try
            {
                Assert.Null(Say("dr_fetch", asked));
            }
            finally { Plugin.Cfg.FetchFromWorkspace.Value = true; }
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void Housemate_SaysWhyTheyCannotComeAndIsOnlyAskedAtTheDoor()
        {
            var (asked, wanted) = Housemates();
            Pin(wanted);
            // The last room of the home and its last node serve as a place away from the entrance.
            var bedroom = asked.home.rooms[asked.home.rooms.Count - 1];
            asked.transform.position = bedroom.nodes[bedroom.nodes.Count - 1].position;
            Assert.Null(Say("dr_fetch_housemate", asked));   // in the bedroom, not at the door
            AnswerTheDoor(asked);

            // Asleep gives one of the asleep answers. Waking them and sending them to the lobby
            // then gives the out answers.
            wanted.isAsleep = true;
            Assert.Contains(Answer(Say("dr_fetch_housemate", asked), asked), new[] { "They're asleep. I'm not waking them, come back later.", "They're in bed. Try tomorrow." });
            wanted.isAsleep = false;
            wanted.currentGameLocation = City.Lobby;
            Assert.Contains(Answer(Say("dr_fetch_housemate", asked), asked), new[] { "They're out. Try again later.", "Not home right now, sorry." });
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void Colleagues_GreetOnlyThoseNearAndOnlyOnceInAWhile()
        {
            Assert.True(Employment.Join(Office));
            var officer = Officers(Division)[0];
            var heard = new List<string>();
            // The player starts at home, away from every colleague, so nothing is said.
            Host.Run(0.05f, heard.Add);   // at home: nobody near
            Assert.DoesNotContain(heard, h => h.Contains("DialogMessage"));

            WalkUpTo(officer);
            Host.Run(0.05f, heard.Add);
            var greeting = Assert.Single(heard, h => h.Contains("DialogMessage"));
            Assert.Contains($"DialogMessage: {officer.GetCitizenName()}: ", greeting);

            var lobby = City.Lobby.rooms[0].nodes[0];
            // Steps away and comes back within the hour. heard is not cleared, so Single still
            // counting one shows there was no second greeting.
            WalkUpTo(lobby);
            Host.Run(0.05f, heard.Add);
            WalkUpTo(officer);
            Host.Run(0.05f, heard.Add);
            Assert.Single(heard, h => h.Contains("DialogMessage"));

            // Some hours on, passing by now and then brings a remark (not another greeting).
            Host.Run(3f);
            heard.Clear();
            for (int i = 0; i < 40 && heard.Count == 0; i++)
            {
                WalkUpTo(lobby);
                Host.Run(0.01f);
                WalkUpTo(officer);
                // Only this officer's lines count, and the loop stops at the first pass that heard
                // one. Single then checks that pass heard exactly one.
                Host.Run(0.01f, h => { if (h.Contains($"DialogMessage: {officer.GetCitizenName()}: ")) heard.Add(h); });
            }
            Assert.Single(heard);

            // A new game, earlier in the day than that greeting: nothing of it is held over.
            Host.NewGame();
            Assert.True(Employment.Join(Office));
            WalkUpTo(Officers(Division)[0]);
            heard.Clear();
            Host.Run(0.1f, heard.Add);
            Assert.Single(heard, h => h.Contains("DialogMessage"));
            Assert.Empty(Host.Errors(true));
        }

        /// <summary>Two people of one home, both in and awake.</summary>
        private static (Citizen asked, Citizen wanted) Housemates()
        {
            // Citizens at home and awake are grouped by home, and the first home with two of them
            // is taken. First throws if no such home exists.
            var home = CityData.Instance.citizenDirectory.ToArray()
                .Where(c => c.home != null && c.currentGameLocation == c.home && !c.isAsleep)
                .GroupBy(c => c.home).First(g => g.Count() >= 2).ToList();
            return (home[0], home[1]);
        }

        /// <summary>The player knocks: the one who answers comes to their door.</summary>
        private static void AnswerTheDoor(Human who)
            => who.transform.position = who.home.entrances[0].worldAccessPoint;
    }
}
