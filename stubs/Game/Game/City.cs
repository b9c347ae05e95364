// Stand-in for the game's own start-up, city generation and session start (no one class of the
// game: what its loading does, in the order it does it), for the host to call:
//
//   City.Boot()           the game starts: its controllers and assets (presets, app screens).
//                         Once per process; later calls do nothing.
//   City.MainMenu()       the main menu comes up: a MainMenuController, whose Start runs with the
//                         next frame (UnityEngine.Frames.Run).
//   City.Build(int seed)  a new city, made from the seed (names, numbers, who lives where), the
//                         previous one taken down. The city's controllers are made afresh, then
//                         its streets, buildings and addresses; each company is set up
//                         (Company.Setup) and named (Company.UpdateName); the citizens start
//                         loading (CitizenCreator.StartLoading) and are made, one per position
//                         left in the companies plus some without work; then the interiors are
//                         generated through InteriorCreator's chunk iterator, one address a step
//                         (its MoveNext), furnishing each address as the step reaches it.
//   City.StartGame()      the session: the player is made (a home of their own, there), the
//                         citizens stand where their hours put them, the clock is set to the
//                         start hour and runs (SessionData.startedGame).
//
// The city: City Hall (its lobby, preset "CityHallLobby", with the City Hall company's clerk and
// receptionist, the switchboard phone and the reception desk; one floor above it for each
// Enforcer division, preset "EnforcerOffice", company preset "EnforcerBranch": a captain and
// enforcers, an office room of desks, each desk with its drawers, cruncher and work spot, name
// placards on the staffed desks, an employee photo board, a phone), two apartment buildings
// (homes with living room, bedrooms and a phone, a lobby each), a diner and an office firm, and a
// hospital ward with its bed (CityData.hospitalBed).
// Plain data: nobody walks, nothing happens by itself but the clock.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class City
{
    /// <summary>The game's own objects (controllers, assets), kept for the whole process.</summary>
    private static GameObject _game;
    /// <summary>The current city's objects; taken down when the next city is built.</summary>
    private static GameObject _city;
    private static System.Random _dice;

    /// <summary>The seed the current city was built from.</summary>
    public static int Seed { get; private set; }

    /// <summary>City Hall's building, its lobby and the switchboard phone there.</summary>
    public static NewBuilding CityHall { get; private set; }
    public static NewAddress Lobby { get; private set; }
    public static Telephone Switchboard { get; private set; }
    /// <summary>The Enforcer divisions, in the order they were set up.</summary>
    public static readonly List<Company> Divisions = new();
    /// <summary>Every company of the city.</summary>
    public static readonly List<Company> Companies = new();
    /// <summary>The hospital ward, where CityData.hospitalBed stands.</summary>
    public static NewAddress Ward { get; private set; }
    /// <summary>The home kept for the player.</summary>
    public static NewAddress PlayerHome { get; private set; }

    /// <summary>The hour of the first day the session starts at (day 0 is a Monday).</summary>
    public const float StartHour = 8f;

    /// <summary>The game starts: its controllers and assets. Once per process.</summary>
    public static void Boot()
    {
        if (_game != null) return;
        _game = new GameObject("Game");
        UnityEngine.Object.DontDestroyOnLoad(_game);
        MakeAssets();
        _game.AddComponent<Toolbox>();
        _game.AddComponent<DialogController>();
        _game.AddComponent<InterfaceController>();
        _game.AddComponent<InterfaceControls>();
        _game.AddComponent<InputController>();
        _game.AddComponent<MapController>();
        _game.AddComponent<ResolveController>();
        _game.AddComponent<GameplayControls>();
        _game.AddComponent<InteractableCreator>();
        _game.AddComponent<ActionController>();
        _game.AddComponent<Strings>();
        var routine = _game.AddComponent<RoutineControls>();
        routine.workGoal = Assets.WorkGoal;
        routine.patrolGoal = Assets.PatrolGoal;
        routine.enforcerResponse = Assets.EnforcerResponse;
        routine.awakenGoal = Assets.AwakenGoal;
        var interior = _game.AddComponent<InteriorControls>();
        interior.note = Assets.Note;
        interior.surveillancePrintout = Assets.SurveillancePrintout;
        var toolbox = Toolbox.Instance;
        foreach (var preset in Assets.Interactables) toolbox.allInteractables.Add(preset);
        toolbox.allStatuses.Add(Assets.Focused);
        toolbox.allDialog.Add(Assets.Goodbye);
        toolbox.allDialog.Add(Assets.PayMedicalFees);
        // A handwritten note's document: one handwritten message.
        var note = new DDSSaveClasses.DDSTreeSave { id = "Note", name = "Note", treeType = DDSSaveClasses.TreeType.Event };
        var said = new DDSSaveClasses.DDSMessageSettings { msgID = "NoteMessage", instanceID = "NoteMessage_i", isHandwriting = true };
        note.messages.Add(said);
        note.startingMessage = said.instanceID;
        note.messageRef[said.instanceID] = said;
        toolbox.allDDSTrees[note.id] = note;
        Assets.Note.spawnEvidence.ddsDocumentID = note.id;
    }

    /// <summary>The main menu comes up; its Start runs with the next frame.</summary>
    public static MainMenuController MainMenu()
    {
        Boot();
        var menu = new GameObject("MainMenu");
        menu.transform.SetParent(_game.transform);
        return menu.AddComponent<MainMenuController>();
    }

    /// <summary>
    /// The session starts in the city built last: the player is made at home, the citizens are
    /// at work or at home by their hours, the clock is set to the start hour and runs.
    /// </summary>
    public static Player StartGame()
    {
        if (_city == null) throw new InvalidOperationException("Build a city first.");
        var session = SessionData.Instance;
        session.gameTime = StartHour;

        var player = MakePerson<Player>(1, PlayerHome);
        player.outfitController.currentOutfit = ClothesPreset.OutfitCategory.DetectiveOutfit;
        PlayerHome.inhabitants.Add(player);
        Place(player, PlayerHome, false);

        foreach (var citizen in CityData.Instance.citizenDirectory)
        {
            var job = citizen.job;
            bool working = job?.employer?.address != null && OnDuty(job, session);
            Place(citizen, working ? job.employer.address : citizen.home, working);
        }

        InterfaceController.Instance.notifications.Clear();
        session.startedGame = true;
        return player;
    }

    /// <summary>Whether the job's hours and days cover the session's time now.</summary>
    private static bool OnDuty(Occupation job, SessionData session)
    {
        float hour = 0f;
        var day = SessionData.WeekDay.monday;
        int date = 0, year = 0;
        var month = SessionData.Month.january;
        session.ParseTimeData(session.gameTime, ref hour, ref day, ref date, ref month, ref year);
        if (!job.workDaysList.Contains(day)) return false;
        float start = job.startTimeDecimalHour, end = job.endTimeDecialHour;
        return start <= end ? hour >= start && hour < end : hour >= start || hour < end;
    }

    /// <summary>Puts the person at the address: its first room and node (their desk's node at work).</summary>
    private static void Place(Human who, NewAddress where, bool atWork)
    {
        if (where == null) return;
        var node = atWork && who.workPosition?.node != null ? who.workPosition.node : where.nodes.Count > 0 ? where.nodes[0] : null;
        who.currentGameLocation = where;
        who.currentRoom = node?.room ?? (where.rooms.Count > 0 ? where.rooms[0] : null);
        who.currentBuilding = where.building;
        if (node != null) who.transform.position = node.position;
        if (who.interactable != null)
        {
            who.interactable.node = node;
            if (node != null) who.interactable.wPos = node.position;
        }
        who.isAtWork = atWork;
        who.isOnDuty = atWork;
        who.isHome = where == who.home;
    }
}
