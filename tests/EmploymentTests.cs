// Employment and career from the start: applying and being hired,
// joining at a cruncher, resigning, the desk, photo, roster and placard, restricted floors, the
// badge, the CCTV service key and the citizen database.
using System.Linq;
using DetectiveRoutine.Model;
using Example;
using SOD.Common.Lib;
using Xunit;

namespace DetectiveRoutine.Tests
{
    public class EmploymentTests : HostTest
    {
        private const int DetectiveJob = 990001;

        private static Citizen Receptionist() => City.Lobby.company.companyRoster.ToArray()
            .Select(j => j.employee).OfType<Citizen>().First(c => c.job.preset.receptionist);

        private static Citizen Diner(int i = 0) => City.Companies.First(c => c.address.addressPreset == City.Assets.Diner)
            .companyRoster.ToArray().Select(j => j.employee).OfType<Citizen>().ElementAt(i);

        private static bool Trespassing(NewRoom room) => Player.Instance.IsTrespassing(room, out _);

        // Apply at the City Hall desk; after ApplicationHours the player is hired into a
        // division, gets the welcome vmail and the numbers in the notebook.
        [Fact]
        public void ApplyAtCityHallAndGetHired()
        {
            var said = Say("dr_desk_apply", Receptionist());
            Assert.Contains("Application filed. You'll hear back in about 4 hours.", said);
            Assert.Contains(said, s => s.EndsWith("Detective, is it? Fill this in and sign at the bottom. The divisions will be in touch within a few hours."));

            Host.Run(3.8f);
            Assert.DoesNotContain(Notes(), n => n.StartsWith("You've been assigned"));
            Host.Run(0.4f);

            var division = Employment.Division;
            Assert.Contains(City.Divisions, d => d == division);
            Assert.Contains($"You've been assigned to {division.name}. Report to Captain {division.director.GetCitizenName()}.", Notes());
            var mail = CitizenContact.Vmail.Inbox.Last();
            string text = string.Join("\n", mail.Sections);
            Assert.Contains("WELCOME TO " + division.name.ToUpperInvariant(), text);
            Assert.Contains("your application has been approved", text);
            Assert.Contains("Your shifts are Monday to Friday", text);
            Assert.Contains("Your desk is waiting for you in the office room.", text);
            var office = division.address.telephones[0];
            var home = division.director.home.telephones[0];
            Assert.Contains("The division office number is <link=drt" + office.number + ">" + office.numberString, text);
            Assert.True(GameplayController.Instance.phoneNumberData.ContainsKey(office.number));
            Assert.True(GameplayController.Instance.phoneNumberData.ContainsKey(home.number));
            Assert.Empty(Host.Errors(true));
        }

        // With HireInGame off, picking your own account at a division cruncher joins that
        // division; the premises are no trespass for the newcomer before that.
        [Fact]
        public void JoinByLoggingInAtADivisionCruncher()
        {
            var office = City.Divisions[1].address;
            Assert.True(Trespassing(office.rooms[0]));
            Plugin.Cfg.HireInGame.Value = false;
            try
            {
                Assert.False(Trespassing(office.rooms[0]));

                var cruncher = Cruncher(office);
                cruncher.OpenApp(City.Assets.Login);
                var login = cruncher.currentAppContent.GetComponentInChildren<ComputerLogin>();
                var mine = login.loginSelection.options.ToArray().First();
                Assert.Same(Player, mine.option.human);
                login.loginSelection.selected = mine;
                login.OnNewUserSelected();

                Assert.Same(Player, cruncher.loggedInAs);
                Assert.True(Employment.IsOwn(office));
                Assert.Contains($"You've been assigned to {office.company.name}. Report to Captain {office.company.director.GetCitizenName()}.", Notes());
                Assert.Contains("WELCOME TO " + office.company.name.ToUpperInvariant(), string.Join("\n", CitizenContact.Vmail.Inbox.Last().Sections));
                Assert.False(Trespassing(office.rooms[0]));
                Assert.Empty(Host.Errors(true));
            }
            finally { Plugin.Cfg.HireInGame.Value = true; }
        }

        // Resigning at the City Hall desk ends the job: the roster position, the desk and
        // the access to the premises go.
        [Fact]
        public void ResignAtCityHall()
        {
            var office = Office;
            Employment.Join(office);
            Host.Run(0.1f);

            var said = Say("dr_desk_resign", Receptionist());
            Assert.Contains(said, s => s.EndsWith("Leaving us already? Fine. Your badge stays here."));

            Assert.Contains($"You have resigned from {office.company.name}.", Notes());
            Assert.False(Employment.Employed);
            Assert.DoesNotContain(office.company.companyRoster.ToArray(), o => o.id == DetectiveJob);
            Assert.NotEqual(DetectiveJob, Player.job.id);
            Assert.Null(Player.workPosition);
            Host.Run(0.1f);
            Assert.True(Trespassing(office.rooms[0]));
            Assert.Empty(Host.Errors(true));
        }

        // The lowest free desk and its drawers are the player's, with the name placard on it
        // and the photo on the board; the player is on the division's roster; after a load, the
        // placards the game compiled while the player had no job yet are compiled once the job is back.
        [Fact]
        public void DeskPhotoRosterAndPlacard()
        {
            var office = Office;
            var owned = office.furnitureBelongsTo[FurnitureClass.OwnershipClass.IndividualDesk];
            var lowest = office.rooms[0].individualFurniture.ToArray()
                .Where(f => f.furniture.isWorkPosition && !owned.ContainsKey(f)).OrderBy(f => f.id).First();
            Employment.Join(office);
            Host.Run(0.1f);

            Assert.Contains(Player, owned[lowest].ToArray());
            var drawers = office.rooms[0].individualFurniture.ToArray().First(f => f.id == lowest.id + 1);
            Assert.Contains(Player, office.furnitureBelongsTo[FurnitureClass.OwnershipClass.IndividualStorage][drawers].ToArray());
            Assert.Same(lowest, Player.workPosition.furnitureParent);
            var placard = lowest.spawnedInteractables.ToArray().Single(i => i.preset == City.Assets.NamePlacard);
            Assert.Equal(Player.GetCitizenName(), placard.evidence.name);
            var board = office.rooms[0].individualFurniture.ToArray().First(f => f.furniture == City.Assets.PhotoBoard);
            Assert.Contains(board.spawnedInteractables.ToArray(), i => i.preset == City.Assets.EmployeePhoto && i.belongsTo == Player);
            var position = office.company.companyRoster.ToArray().Single(o => o.id == DetectiveJob);
            Assert.Same(Player, position.employee);
            Assert.Same(position, Player.job);
            Assert.Equal("Detective", position.preset.name);

            // The game loads the save: the player comes back jobless, and the game compiles the
            // name placards it restores (the one on the player's door too) before the plug-in
            // hears of the load.
            SaveGame.Save("desk");
            Player.SetJob(CitizenCreator.Instance.CreateUnemployed());
            var door = new EvidenceNamePlacard("Door", "") { belongsTo = Player };
            door.Compile();
            Assert.False(door.isCompiled);
            SaveGame.Load("desk");

            Assert.True(door.isCompiled);
            Assert.Equal(Player.GetCitizenName(), door.name);
            Assert.Equal(DetectiveJob, Player.job.id);

            // The heartbeat keeps the desk when the game moves the player off it.
            Player.SetWorkFurniture(null);
            Host.Run(0.1f);
            Assert.Same(lowest, Player.workPosition.furnitureParent);
            Assert.Empty(Host.Errors(true));
        }

        // A restricted floor opens when the shift's window opens, and not before.
        [Fact]
        public void RestrictedFloorsOpenOnShift()
        {
            var diner = City.Companies.First(c => c.address.addressPreset == City.Assets.Diner).address;
            diner.floor.isEchelons = true;
            var room = diner.rooms[0];
            Host.Run(9.5f);
            Employment.Join(Office);
            Host.Run(0.1f);
            Assert.Null(Shifts.Current(SessionData.Instance.gameTime));
            Assert.True(Trespassing(room));

            Host.Run(14.6f);
            Assert.NotNull(Shifts.Current(SessionData.Instance.gameTime));
            Assert.False(Trespassing(room));
            Assert.Contains(Host.Log, e => (e.Data as string) == $"[access] echelons in {diner.building.name} open to you: you're on shift");
            Assert.Empty(Host.Errors(true));
        }

        // The badge makes questions free for BadgeHours; getting into a home without a
        // warrant under it is a complaint strike.
        [Fact]
        public void BadgeMakesQuestionsFreeAndOverreachDrawsAComplaint()
        {
            var cook = Diner(1);
            var question = new DialogPreset { name = "DoYouKnowThisPerson", presetName = "DoYouKnowThisPerson", cost = 50 };
            var lookAround = new DialogPreset { name = "TakeALookAround", presetName = "TakeALookAround" };
            Employment.Join(Office);
            Assert.Equal(50, question.GetCost(cook, cook.interactable));

            var said = Say("dr_badge", cook);
            Assert.Contains(said, s => s.EndsWith("...Fine. What do you need, detective?"));
            Assert.Equal(0, question.GetCost(cook, cook.interactable));
            Assert.Equal(50, question.GetCost(Diner(2), Diner(2).interactable));
            Assert.Null(Say("dr_badge", cook));

            DialogController.Instance.ExecuteDialog(new EvidenceWitness.DialogOption { preset = lookAround }, cook.interactable, null,
                Player, DialogController.ForceSuccess.none);
            Assert.True(DialogController.Instance.lastSuccess);
            Assert.Equal(1, Discipline.Strikes);
            var memo = CitizenContact.Vmail.Inbox.Last();
            Assert.Contains("filed a complaint: you used your badge to get into their home without a warrant.", string.Join("\n", memo.Sections));

            Host.Run(1.1f);
            Assert.Equal(50, question.GetCost(cook, cook.interactable));
            Assert.Empty(Host.Errors(true));
        }

        // Presses end with the game: in the next game the same citizen pays for questions
        // again and is offered the badge line.
        [Fact]
        public void BadgePressesEndWithTheGame()
        {
            var question = new DialogPreset { name = "DoYouKnowThisPerson", presetName = "DoYouKnowThisPerson", cost = 50 };
            Employment.Join(Office);
            Assert.NotNull(Say("dr_badge", Diner(1)));

            Host.NewGame();
            Employment.Join(Office);
            Assert.Equal(50, question.GetCost(Diner(1), Diner(1).interactable));
            Assert.NotNull(Say("dr_badge", Diner(1)));
            Assert.Empty(Host.Errors(true));
        }

        /// <summary>A padlock with the game's lockpick action on a CCTV box standing on a street.</summary>
        private static Interactable StreetCctvPadlock()
        {
            var street = City.CityHall.street;
            var node = street.nodes[0];
            var box = new FurnitureLocation { furniture = new FurniturePreset { name = "CCTVBox" }, anchorNode = node };
            box.integratedInteractables.Add(new Interactable
            {
                preset = new InteractablePreset { name = "CCTVMonitorDoor", presetName = "CCTVMonitorDoor" }, node = node, furnitureParent = box,
            });
            var actions = new InteractableActionsPreset { name = "Padlock" };
            actions.actions.Add(new InteractablePreset.InteractionAction
            {
                interactionName = "Lockpick", action = new AIActionPreset { name = "Lockpick", presetName = "Lockpick" },
                keyOverride = InteractablePreset.InteractionKey.primary, actionIsIllegal = true,
            });
            var preset = new InteractablePreset { name = "Padlock", presetName = "Padlock" };
            preset.actionsPreset.Add(actions);
            var padlock = new Interactable { preset = preset, node = node, wPos = node.position, furnitureParent = box, locked = true };
            box.integratedInteractables.Add(padlock);
            return padlock;
        }

        private static InteractablePreset.InteractionAction Offered(Interactable what)
        {
            what.UpdateCurrentActions();
            return what.currentActions[InteractablePreset.InteractionKey.primary].currentAction;
        }

        // At a street CCTV padlock a detective is offered the service key: a legal, free
        // Unlock that opens it, then Lock that closes it again.
        [Fact]
        public void ServiceKeyOpensAStreetCctvPadlock()
        {
            var padlock = StreetCctvPadlock();
            Employment.Join(Office);

            var unlock = Offered(padlock);
            Assert.Equal("DRServiceUnlock", unlock.interactionName);
            Assert.False(unlock.actionIsIllegal);
            Assert.Equal(0, unlock.actionCost);
            padlock.OnInteraction(unlock, Player);
            Assert.False(padlock.locked);

            Host.Run(0.1f);
            var lockAgain = padlock.currentActions[InteractablePreset.InteractionKey.primary].currentAction;
            Assert.Equal("DRServiceLock", lockAgain.interactionName);
            padlock.OnInteraction(lockAgain, Player);
            Assert.True(padlock.locked);
            Assert.Empty(Host.Errors(true));
        }

        // The rule: no key on probation; the game's own lockpick is offered and runs.
        [Fact]
        public void NoServiceKeyOnProbation()
        {
            var padlock = StreetCctvPadlock();
            Employment.Join(Office);
            for (int i = 0; i < 3; i++) Discipline.Strike("Test", "strike.");
            Assert.True(Discipline.OnProbation);

            var offered = Offered(padlock);
            Assert.Equal("Lockpick", offered.interactionName);
            // An open padlock stays open under the game's pick; the key would lock it.
            padlock.locked = false;
            padlock.OnInteraction(offered, Player);
            Assert.False(padlock.locked);
        }

        // The citizen database lists the player when the search matches their name.
        [Fact]
        public void PlayerListedInTheCitizenDatabase()
        {
            var cruncher = Cruncher(Office);
            cruncher.OpenApp(City.Assets.GovDatabase);
            var app = cruncher.currentAppContent.GetComponentInChildren<DatabaseApp>();
            app.searchString = Player.surName;
            app.UpdateSearch();

            Assert.Same(Player, app.list.allOptions[0].human);
            Assert.Equal(Player.GetCitizenName(), app.list.options[0].elementText.text);
        }

        // The rule: the employee database lists the player only at their own division.
        [Fact]
        public void EmployeeDatabaseListsThePlayerOnlyAtTheirOwnDivision()
        {
            Employment.Join(Office);
            foreach (var (office, listed) in new[] { (Office, true), (City.Divisions[1].address, false) })
            {
                var cruncher = Cruncher(office);
                cruncher.OpenApp(City.Assets.EmployeeDatabase);
                var app = cruncher.currentAppContent.GetComponentInChildren<DatabaseApp>();
                app.searchString = Player.surName;
                app.UpdateSearch();
                Assert.Equal(listed, app.list.allOptions.ToArray().Any(o => o.human == Player));
            }
        }

        // The desk lines are on offer only when they apply. Asking to apply a second time is a
        // harmless mistake the desk doesn't offer; with HireInGame off there is no way to resign.
        [Fact]
        public void DeskLinesOnlyWhenTheyApply()
        {
            var desk = Receptionist();
            Assert.Null(Say("dr_desk_resign", desk));
            Assert.NotNull(Say("dr_desk_apply", desk));
            Assert.Null(Say("dr_desk_apply", desk));
            Assert.Null(Say("dr_desk_apply", Diner()));

            Employment.Join(Office);
            Plugin.Cfg.HireInGame.Value = false;
            try { Assert.Null(Say("dr_desk_resign", desk)); }
            finally { Plugin.Cfg.HireInGame.Value = true; }
            Assert.NotNull(Say("dr_desk_resign", desk));
        }
    }
}
