// The hospital, a transfer, the divisions and the printouts. The game's
// input: a knock-out (Player.TriggerPlayerKO) and waking in the hospital ward (Teleport, then
// Player.OnGameLocationChange); the choice at the hospital bed (InteractionController.talkingTo,
// then DialogController.ExecuteDialog of the bed's option); the captain asked (Say); Reports Due
// opened on a cruncher and worked by its buttons; a new city built (Host.NewGame); saves and loads.
using System.Collections.Generic;
using System.Linq;
using DetectiveRoutine.Model;
using Example;
using SOD.Common.Lib;
using UnityEngine;
using Xunit;

namespace DetectiveRoutine.Tests
{
    public class CityTests : HostTest
    {
        // ---------------------------------------------------------------- doctor's orders

        // Knocked out on Monday morning, the player comes to in the hospital ward: the day's shift
        // is called off, and the captain writes.
        [Fact]
        public void WakingInTheWardAfterAKnockOutCancelsADayOfShifts()
        {
            Employment.Join(Office);
            Host.Run(0.1f);
            Player.TriggerPlayerKO(false);
            var got = WakeInTheWard();
            Assert.Contains(got, m => m.EndsWith("notification: Shift cancelled: Monday 9:00 am-5:00 pm (doctor's orders)."));
            var memo = Mail("memo 'Doctor's orders'").Single();
            Assert.Contains("I've taken you off your shift on Monday at 9:00 am.", string.Join(" ", memo.Sections));
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- the division pays

        // At the bed the player bills the division, named on the line: the game's recovery runs
        // as if paid, at no cost, with a notification; the second bill in a fortnight brings the
        // captain's memo instead.
        [Fact]
        public void BillingTheDivisionAtTheBedRecoversFreeAndTheSecondTimeTheCaptainGrumbles()
        {
            Employment.Join(Office);
            Player.TriggerPlayerKO(false);
            WakeInTheWard();
            int money = GameplayController.Instance.money, paid = DialogController.Instance.medicalFeesPaid;
            Assert.Equal("Bill it to " + Division.name + ".", BedOption());
            var said = AtTheBed(BillLine);
            Assert.Equal(new[] { Division.name + " covered your hospital bill (Cr 200)." }, said);
            Assert.Equal(paid + 1, DialogController.Instance.medicalFeesPaid);

            Player.TriggerPlayerKO(false);
            WakeInTheWard();
            Assert.Empty(AtTheBed(BillLine));
            var memo = string.Join(" ", Mail("memo 'Hospital bill'").Single().Sections);
            Assert.Contains("twice", memo.ToLowerInvariant());
            Assert.Equal(paid + 2, DialogController.Instance.medicalFeesPaid);
            Assert.Equal(money, GameplayController.Instance.money);
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- transfer

        // Asked of the captain, written up in Reports Due for the second division on offer (Eta),
        // then decided two days after filing: the old captain's goodbye, the new captain's welcome,
        // a desk in the new office, and a couple of hours more in the old one.
        [Fact]
        public void ATransferIsAskedWrittenUpAndTwoDaysLaterYouMoveToANewDesk()
        {
            var eta = City.Divisions[2];
            Employment.Join(Office);
            var oldDesk = Player.workPosition.furnitureParent;
            Assert.Contains(Say("dr_phone_transfer", (Citizen)Captain), m => m.StartsWith(Captain.GetCitizenName() + ": ") && m.Contains("Put it in writing"));
            var cruncher = SitAtCruncher();
            Open(cruncher, "Reports");
            Click(cruncher, "Transfer request");
            Click(cruncher, "Change division");
            Assert.Contains("To\nEta Enforcer Division", Screen(cruncher));
            Click(cruncher, "Write");
            Assert.Contains(Run(2f), m => m.EndsWith("notification: Transfer request to Eta Enforcer Division filed. Expect an answer in about 2 days."));

            Host.Run(8f + 48f + 0.9f - SessionData.Instance.gameTime);      // Wednesday 8:54 am
            Assert.Same(Division, Employment.Division);
            var got = Run(0.3f);
            Assert.Contains(got, m => m.EndsWith($"notification: Transfer approved: you now serve with Eta Enforcer Division. Report to Captain {eta.director.GetCitizenName()}."));
            Assert.Equal(Captain.GetCitizenName(), Mail("memo 'Transfer'").Single().FromName);
            var welcome = Mail("transfer welcome letter from Eta Enforcer Division").Single();
            Assert.Equal(eta.director.GetCitizenName(), welcome.FromName);
            Assert.Contains("transfer from " + MailLinks.Division(Division), welcome.Sections[1]);
            Assert.Same(eta.address, Player.workPosition.furnitureParent.anchorNode.gameLocation);
            Assert.Contains(oldDesk, Desks.Free(Office));
            Assert.InRange(GameplayController.Instance.guestPasses[Office] - SessionData.Instance.gameTime, 1.5f, 2f);
            Assert.Empty(Host.Errors(true));
        }

        // A harmless mistake: asking again for a transfer already asked for. The captain points to
        // the form, then to the request on his desk; no second form is made.
        [Fact]
        public void AskingAgainForATransferGetsAReminderAndNoSecondForm()
        {
            Employment.Join(Office);
            Say("dr_phone_transfer", (Citizen)Captain);
            Assert.Equal(new[] { Captain.GetCitizenName() + ": You already have the form. Write it up and I'll look at it." },
                Say("dr_phone_transfer", (Citizen)Captain));
            var cruncher = SitAtCruncher();
            Open(cruncher, "Reports");
            Assert.Single(Screen(cruncher).Split('\n'), l => l == "Transfer request");
            Click(cruncher, "Transfer request");
            Click(cruncher, "Write");
            Run(2f);
            Assert.Equal(new[] { Captain.GetCitizenName() + ": Your request for Alpha Enforcer Division is already on my desk. You'll hear when it's decided." },
                Say("dr_phone_transfer", (Citizen)Captain));
            Assert.Empty(Host.Errors(true));
        }

        // The chosen division's free desks are taken while the request waits: it is refused, and
        // the player stays where they are.
        [Fact]
        public void ATransferToADivisionWhoseDesksFilledUpIsRefused()
        {
            var alpha = City.Divisions[1].address;
            Employment.Join(Office);
            Say("dr_phone_transfer", (Citizen)Captain);
            var cruncher = SitAtCruncher();
            Open(cruncher, "Reports");
            Click(cruncher, "Transfer request");
            Click(cruncher, "Write");
            Run(2f);
            var newcomers = CityData.Instance.citizenDirectory.ToArray().Where(c => c.job?.employer == null).ToList();
            var desks = alpha.furnitureBelongsTo[FurnitureClass.OwnershipClass.IndividualDesk];
            foreach (var desk in Desks.Free(alpha))
            {
                var owners = new Il2CppSystem.Collections.Generic.List<Human>();
                owners.Add(newcomers[0]);
                newcomers.RemoveAt(0);
                desks[desk] = owners;
            }
            var got = Run(50f);
            Assert.Contains(got, m => m.EndsWith("notification: Transfer to Alpha Enforcer Division refused."));
            Assert.Contains("they have no free desk any more", string.Join(" ", Mail("memo 'Transfer request'").Single().Sections));
            Assert.Same(Division, Employment.Division);
            Assert.Empty(Mail("memo 'Transfer'"));
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- staffing a new city

        // Each division's roster is raised to twelve enforcer positions as it is set up, then cut
        // to two for the small city's residents; every division leaves the player free desks.
        [Fact]
        public void TheNewCitysDivisionsAreStaffedForItsSizeWithDesksLeftForYou()
        {
            var log = Host.Log.Select(e => e.Data as string ?? "").ToList();
            log = log.Skip(log.FindLastIndex(l => l.StartsWith("[staff] new city: "))).ToList();
            foreach (var d in City.Divisions)
            {
                string said = $"[staff]   {d.name} #{d.companyID}: ";
                Assert.Contains(log, l => l.StartsWith(said + "12 -> 2 enforcer positions"));
                Assert.Contains(log, l => l.StartsWith(said + "2 -> 2 enforcer positions (0 left without a desk by the game)") && l.EndsWith("; 2 free for you"));
                Assert.Equal(new[] { "Captain", "Enforcer", "Enforcer" }, d.companyRoster.ToArray().Select(o => o.preset.name));
                Assert.All(d.companyRoster.ToArray(), o => Assert.NotNull(o.employee));
                Assert.Equal(2, Desks.Free(d.address).Count);
            }
            Employment.Join(Office);
            Assert.Contains("Your desk is waiting for you in the office room.", Mail("welcome letter from " + Division.name).Single().Sections[1]);
            Assert.Empty(Host.Errors(true));
        }

        // An officer the game moved off the force still owns his desk; on the next load the claim
        // is dropped, and the player who joins then gets that desk, the lowest free one.
        [Fact]
        public void ADeskStillOwnedBySomeoneWhoLeftTheForceIsFreedOnLoad()
        {
            var officer = Division.companyRoster.ToArray().First(o => !o.isOwner).employee;
            var desk = officer.workPosition.furnitureParent;
            officer.SetJob(CitizenCreator.Instance.CreateUnemployed());
            Assert.DoesNotContain(desk, Desks.Free(Office));
            SaveGame.Save("left");
            SaveGame.Load("left");
            Assert.Contains(desk, Desks.Free(Office));
            Employment.Join(Office);
            Assert.Same(desk, Player.workPosition.furnitureParent);
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- unique names

        // The city drew "Alpha" twice; the second division came out as Eta, its office and office
        // room named after it, and that is the name the player is told on joining.
        [Fact]
        public void ADivisionDrawingATakenLetterIsRenamedWithItsOffice()
        {
            var eta = City.Divisions[2];
            Assert.Equal(new[] { "Gamma Enforcer Division", "Alpha Enforcer Division", "Eta Enforcer Division" }, City.Divisions.Select(d => d.name));
            Assert.Equal("Eta Enforcer Division", eta.address.name);
            Assert.Equal("Eta Enforcer Division office", eta.address.rooms[0].name);
            Assert.Equal("Eta Enforcer Division", eta.address.evidenceEntry.name);
            Employment.Join(eta.address);
            Assert.Contains(InterfaceController.Instance.notifications.ToArray(), m => m.message.StartsWith("You've been assigned to Eta Enforcer Division."));
            Assert.Empty(Host.Errors(true));
        }

        // The game names a division again through a wrapper of its own (another managed object
        // for the same game object): it is not a second division of its letter, so nothing is
        // renamed. Divisions.cs compared the wrappers, not their Pointer.
        [Fact]
        public void ADivisionNamedAgainThroughAnotherWrapperKeepsItsName()
        {
            var again = (Company)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(Division, null);
            Assert.Equal(Division.Pointer, again.Pointer);
            again.UpdateName(Division.name);
            Assert.Equal("Gamma Enforcer Division", again.name);
            Assert.Equal("Gamma Enforcer Division", Office.name);
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- realistic shifts

        // Shortly after the new game every officer has a rota of five days on, in the day, evening
        // or night slot, every night of the week is covered, and each officer's routine is rebuilt
        // to go to work for the new hours.
        [Fact]
        public void EveryEnforcerGetsARotaAndARoutineForIt()
        {
            Host.Run(0.1f);
            var nights = new HashSet<SessionData.WeekDay>();
            foreach (var d in City.Divisions)
                foreach (var o in d.companyRoster.ToArray().Where(o => !o.isOwner))
                {
                    Assert.Contains(o.startTimeDecimalHour, new[] { 7f, 15f, 23f });
                    Assert.Equal(8.5f, o.workHours);
                    Assert.Equal(5, o.workDaysList.Count);
                    if (o.startTimeDecimalHour == 23f) foreach (var day in o.workDaysList) nights.Add(day);
                    var work = o.employee.ai.goals.ToArray().Where(g => g.preset == RoutineControls.Instance.workGoal).ToList();
                    Assert.Equal(d.address, work.Single().passedGameLocation);
                }
            Assert.Equal(7, nights.Count);

            // The game puts an officer back on office hours; the next check restores the rota.
            var officer = Division.companyRoster.ToArray().First(o => !o.isOwner);
            float start = officer.startTimeDecimalHour;
            officer.startTimeDecimalHour = 9f;
            Host.Run(0.6f);
            Assert.Equal(start, officer.startTimeDecimalHour);
            Assert.Single(officer.employee.ai.goals.ToArray(), g => g.preset == RoutineControls.Instance.workGoal);
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- the captain's week

        // Without realistic shifts, a captain the city gave three days a week is put on Monday to
        // Friday by the payroll's first check.
        [Fact]
        public void WithoutRealisticShiftsYourCaptainWorksMondayToFriday()
        {
            Plugin.Cfg.RealisticShifts.Value = false;
            try
            {
                var job = Captain.job;
                job.workDaysList.Clear();
                foreach (var day in new[] { SessionData.WeekDay.monday, SessionData.WeekDay.wednesday, SessionData.WeekDay.friday }) job.workDaysList.Add(day);
                Employment.Join(Office);
                Host.Run(0.1f);
                Assert.Equal(new[] { SessionData.WeekDay.monday, SessionData.WeekDay.tuesday, SessionData.WeekDay.wednesday, SessionData.WeekDay.thursday, SessionData.WeekDay.friday },
                    job.workDaysList.ToArray());
                Assert.Empty(Host.Errors(true));
            }
            finally { Plugin.Cfg.RealisticShifts.Value = true; }
        }

        // Your captain is off at 7:30 pm; the Eta captain, on his evening hours, stands in: he is
        // named when a search warrant is filed (the filing is tested with the warrants), signs the
        // warrant and is credited for it.
        [Fact]
        public void AnotherDivisionsCaptainStandsInWhileYoursIsOff()
        {
            var cfg = Plugin.Cfg;
            float hours = cfg.ReviewHours.Value, min = cfg.MinReviewHours.Value, chance = cfg.NoGroundsChance.Value;
            cfg.ReviewHours.Value = cfg.MinReviewHours.Value = 0.5f;
            cfg.NoGroundsChance.Value = 1f;
            try
            {
                Employment.Join(Office);
                Host.Run(19.5f - SessionData.Instance.gameTime);
                var eta = City.Divisions[2].director;
                var home = CityData.Instance.citizenDirectory.ToArray().First(c => !c.isEnforcer && c.home != City.PlayerHome).home;
                string filed = Warrants.File(new CaseBoard.Place(home.evidenceEntry, home), new List<CaseBoard.Ground>());
                Assert.EndsWith($"{Captain.GetCitizenName()} is off; {eta.GetCitizenName()} (Eta) stands in.", filed);
                Run(1.5f);
                var letter = Mail("warrant letter for " + home.name).Single();
                Assert.Equal(eta.GetCitizenName(), letter.FromName);
                Assert.Contains("approved by Captain " + MailLinks.Name(eta), string.Join(" ", letter.Sections));
                var saved = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(
                    SaveGame.GetSaveGameDataPath(SaveGame.Save("standin"), "detectiveroutine.json"))).RootElement;
                var credit = saved.GetProperty("Ratings").GetProperty("People").EnumerateArray().Single(p => p.GetProperty("Id").GetInt32() == eta.humanID);
                Assert.Equal(1f, credit.GetProperty("Week").GetSingle());
                Assert.Empty(Host.Errors(true));
            }
            finally { cfg.ReviewHours.Value = hours; cfg.MinReviewHours.Value = min; cfg.NoGroundsChance.Value = chance; }
        }

        // ---------------------------------------------------------------- printouts

        // Once the player is in the game, a printout offers "Put away" and goes into the pocket;
        // the screwdriver it borrowed the action from still says "Take".
        [Fact]
        public void APrintoutCanBePutAway()
        {
            Host.Run(0.01f);
            var preset = Toolbox.Instance.GetInteractablePreset("PrintedVmail");
            var printout = InteractableCreator.Instance.CreateWorldInteractable(preset, Player, Player, Player, Player.transform.position, Vector3.zero,
                new Il2CppSystem.Collections.Generic.List<Interactable.Passed>(), null, "");
            var action = printout.currentActions[InteractablePreset.InteractionKey.secondary].currentAction;
            Assert.Equal("Put away", action.interactionName);
            Assert.Equal("Put away", DdsStrings.Get("ui.interaction", "put away"));
            printout.OnInteraction(action, Player);
            Assert.Contains(printout, Player.inventory.ToArray());
            var screwdriver = Toolbox.Instance.GetInteractablePreset("Screwdriver");
            Assert.Contains(screwdriver.GetActions(0).ToArray(), a => a.interactionName == "Take");
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- the name placard

        // The game rebuilds the player's door placard while it has taken the player's job away;
        // the placard waits, and the heartbeat compiles it once the Detective job is back.
        // Everyone else's placard compiles at once.
        [Fact]
        public void YourPlacardWaitsForYourJobAndIsThenCompiled()
        {
            Employment.Join(Office);
            Player.SetJob(CitizenCreator.Instance.CreateUnemployed());
            var door = new EvidenceNamePlacard("Door", "") { belongsTo = Player };
            var theirs = new EvidenceNamePlacard("TheirDoor", "") { belongsTo = Captain };
            door.Compile();
            theirs.Compile();
            Assert.False(door.isCompiled);
            Assert.Equal(Captain.GetCitizenName(), theirs.name);
            Host.Run(0.1f);
            Assert.True(door.isCompiled);
            Assert.Equal(Player.GetCitizenName(), door.name);
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- letters with links

        // The welcome letter names the division and the captain; shown by the game, each name is
        // a link to their evidence, or plain text where links are off.
        [Fact]
        public void NamesInALetterBecomeLinks()
        {
            Employment.Join(Office);
            string text = Mail("welcome letter from " + Division.name).Single().Sections[1];
            string shown = Strings.GetTextForComponent(text, Strings.LinkSetting.automatic);
            var office = Strings.AddOrGetLink(Office.evidenceEntry);
            var captain = Strings.AddOrGetLink(Captain.evidenceEntry);
            Assert.Contains($"<link={office.id}>{Division.name}</link>", shown);
            Assert.Contains($"<link={captain.id}>{Captain.GetCitizenName()}</link>", shown);
            Assert.DoesNotContain("<link=dr", shown);
            string plain = Strings.GetTextForComponent(text, Strings.LinkSetting.plainText);
            Assert.Contains("assigned to " + Division.name + " as a detective", plain);
            Assert.DoesNotContain("<link", plain);
            Assert.Empty(Host.Errors(true));
        }

        // A save from a run whose letters were kept: loading it registers them with the game again.
        [Fact]
        public void LettersKeptInASaveAreRegisteredAgainOnLoad()
        {
            Employment.Join(Office);
            var args = SaveGame.Save("letters");
            string path = SaveGame.GetSaveGameDataPath(args, "detectiveroutine.json");
            var saved = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(path));
            saved["Letters"] = System.Text.Json.Nodes.JsonNode.Parse(
                "[{\"Message\":\"DR_Letter_m\",\"Instance\":\"DR_Letter_i\",\"Body\":\"DR_Letter_b\",\"Text\":\"The bearer may search.\",\"Tree\":\"DR_Letter\"}]");
            System.IO.File.WriteAllText(path, saved.ToJsonString());
            SaveGame.Load("letters");
            var tree = Toolbox.Instance.allDDSTrees["DR_Letter"];
            var message = Toolbox.Instance.allDDSMessages[tree.messages[0].msgID];
            Assert.Equal(new[] { "SEARCH WARRANT", "The bearer may search.", "Present on request." },
                message.blocks.ToArray().Select(b => DdsStrings.Get("dds.blocks", b.blockID)));
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- coffee and a note

        // Asleep over a report at the cruncher: a kind colleague who comes in lets you sleep, puts
        // a coffee on your desk and leaves a note signed with their name.
        [Fact]
        public void AKindColleagueLeavesACoffeeAndANoteWhileYouSleep()
        {
            Employment.Join(Office);
            // The officers have gone home; one of them, a kind soul, comes back later.
            var colleagues = Division.companyRoster.ToArray().Where(o => !o.isOwner && o.employee != null && !o.employee.isPlayer).Select(o => o.employee).ToList();
            foreach (var c in colleagues) c.Teleport(c.home.rooms[0].nodes[0], null, true, true, true);
            var kind = colleagues[0];
            kind.agreeableness = 0.8f;
            try
            {
                WriteTired();
                var got = new List<string>();
                while (!got.Any(m => m.EndsWith("You dozed off over the report."))) { Assert.True(got.Count < 1000); Host.Run(0.02f, got.Add); }
                kind.Teleport(Player.currentRoom.nodes[1], null, true, true, true);
                kind.transform.position = Player.transform.position;
                Host.Run(1f, got.Add);
                var left = new List<Interactable>();
                foreach (var pair in CityData.Instance.savableInteractableDictionary)
                    if (pair.Value.belongsTo == kind && !pair.Value.removedFromWorld) left.Add(pair.Value);
                Assert.Contains(left, i => i.preset.name == "TakeawayCoffee");
                var note = left.Single(i => i.preset == InteriorControls.Instance.note);
                var tree = Toolbox.Instance.allDDSTrees[note.dds];
                var words = Toolbox.Instance.allDDSMessages[tree.messages[0].msgID].blocks.ToArray().Select(b => DdsStrings.Get("dds.blocks", b.blockID)).ToList();
                Assert.Equal("- " + kind.GetFirstName(), words.Last());
                Assert.Empty(Host.Errors(true));
            }
            finally { Rested(); }
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>The knocked-out player comes to in the hospital ward, as the game brings them there.</summary>
        private List<string> WakeInTheWard()
        {
            Player.Teleport(City.Ward.rooms[0].nodes[0], null, true, true, true);
            Player.OnGameLocationChange();
            Player.playerKOInProgress = false;
            return Run(0.05f);
        }

        /// <summary>The registered line "Bill it to the Enforcer Division."</summary>
        private const string BillLine = "dr_hospital_bill";

        /// <summary>What the bill line at the hospital bed reads.</summary>
        private static string BedOption()
        {
            var preset = Dialogs.KnownModDialogs.First(d => d.Name == BillLine).Preset;
            InteractionController.Instance.talkingTo = CityData.Instance.hospitalBed;
            Assert.True(DialogController.Instance.TestSpecialCaseAvailability(preset, null, null));
            var message = Toolbox.Instance.allDDSMessages[preset.msgID];
            return DdsStrings.Get("dds.blocks", message.blocks[0].blockID);
        }

        /// <summary>
        /// Chooses a line among the hospital bed's options, as the player does there: only when
        /// it is offered. Returns what was shown meanwhile, or null when it is not on offer.
        /// </summary>
        private List<string> AtTheBed(string line)
        {
            var bed = CityData.Instance.hospitalBed;
            InteractionController.Instance.talkingTo = bed;
            EvidenceWitness.DialogOption option = null;
            foreach (var pair in bed.dialogOptions)
                foreach (var o in pair.Value)
                    if (o.preset.name == line) option = o;
            if (option == null || !DialogController.Instance.TestSpecialCaseAvailability(option.preset, null, null)) return null;
            var shown = InterfaceController.Instance.notifications;
            int before = shown.Count;
            DialogController.Instance.ExecuteDialog(option, bed, null, Player, DialogController.ForceSuccess.none);
            InteractionController.Instance.talkingTo = null;
            return shown.Skip(before).Select(m => m.message).ToList();
        }
    }
}
