// Stand-in for the game's assets that a city is made from (address, company, job, room,
// furniture, interactable, goal and status presets) and the cruncher's app presets with their
// screens; made once, when the game starts (City.Boot). Plain data, named as the game names them.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static partial class City
{
    /// <summary>The game's presets, by what they are.</summary>
    public static class Assets
    {
        // Addresses.
        public static AddressPreset CityHallLobby, EnforcerOffice, Apartment, BuildingLobby, Diner, Office, HospitalWard;
        // Companies and jobs.
        public static CompanyPreset CityHallCompany, EnforcerBranch, DinerCompany, OfficeCompany;
        public static OccupationPreset Clerk, Receptionist, Captain, Enforcer, Owner, Cook, Waiter, Manager, Secretary;
        // Rooms and homes.
        public static RoomTypePreset LobbyRoom, OfficeRoom, LivingRoom, Bedroom, DiningRoom, Kitchen, StreetRoom, WardRoom;
        public static RoomConfiguration PublicRoom, RestrictedRoom;
        public static ResidencePreset Flat;
        // Furniture and the spots on it.
        public static SubObjectClassPreset DeskTop, WallPin;
        public static FurniturePreset Desk, Drawers, PhotoBoard, ReceptionDesk;
        // Interactables.
        public static InteractablePreset DeskSpot, ReceptionSpot, OfficeCruncher, NamePlacard, EmployeePhoto,
            Screwdriver, PrintedVmail, SurveillancePrintout, Note, CitizenPreset, TakeawayCoffee, HospitalBed;
        public static readonly List<InteractablePreset> Interactables = new();
        // AI goals and statuses.
        public static AIGoalPreset WorkGoal, PatrolGoal, EnforcerResponse, AwakenGoal;
        public static StatusPreset Focused;
        // The game's own dialog lines the plug-in looks for.
        public static DialogPreset Goodbye, PayMedicalFees;
        // Cruncher apps.
        public static CruncherAppPreset Login, Desktop, VMail, GovDatabase, EmployeeDatabase;
    }

    private static T Asset<T>(string name) where T : ScriptableObject, new()
    {
        var asset = new T();
        asset.name = name;
        return asset;
    }

    private static void MakeAssets()
    {
        Assets.CityHallLobby = Address("CityHallLobby", AddressPreset.AccessType.Public);
        Assets.EnforcerOffice = Address("EnforcerOffice", AddressPreset.AccessType.Private);
        Assets.Apartment = Address("Apartment", AddressPreset.AccessType.Private);
        Assets.BuildingLobby = Address("BuildingLobby", AddressPreset.AccessType.Public);
        Assets.Diner = Address("Diner", AddressPreset.AccessType.Public);
        Assets.Office = Address("Office", AddressPreset.AccessType.Private);
        Assets.HospitalWard = Address("HospitalWard", AddressPreset.AccessType.Public);

        Assets.Clerk = Job("Clerk");
        Assets.Receptionist = Job("Receptionist");
        Assets.Receptionist.receptionist = true;
        Assets.Captain = Job("Captain");
        Assets.Enforcer = Job("Enforcer");
        Assets.Owner = Job("Owner");
        Assets.Cook = Job("Cook");
        Assets.Waiter = Job("Waiter");
        Assets.Manager = Job("Manager");
        Assets.Secretary = Job("Secretary");

        Assets.CityHallCompany = CompanyAsset("CityHall", true, Position(Assets.Clerk, 1, Position(Assets.Receptionist, 1)));
        Assets.EnforcerBranch = CompanyAsset("EnforcerBranch", false, Position(Assets.Captain, 1, Position(Assets.Enforcer, 2)));
        Assets.DinerCompany = CompanyAsset("Diner", true, Position(Assets.Owner, 1, Position(Assets.Cook, 1), Position(Assets.Waiter, 2)));
        Assets.OfficeCompany = CompanyAsset("Office", false, Position(Assets.Manager, 1, Position(Assets.Secretary, 3)));

        Assets.LobbyRoom = Asset<RoomTypePreset>("Lobby");
        Assets.OfficeRoom = Asset<RoomTypePreset>("Office");
        Assets.LivingRoom = Asset<RoomTypePreset>("LivingRoom");
        Assets.Bedroom = Asset<RoomTypePreset>("Bedroom");
        Assets.DiningRoom = Asset<RoomTypePreset>("DiningRoom");
        Assets.Kitchen = Asset<RoomTypePreset>("Kitchen");
        Assets.StreetRoom = Asset<RoomTypePreset>("Street");
        Assets.WardRoom = Asset<RoomTypePreset>("Ward");
        Assets.PublicRoom = Asset<RoomConfiguration>("Public");
        Assets.RestrictedRoom = Asset<RoomConfiguration>("Restricted");
        Assets.RestrictedRoom.forbidden = true;
        Assets.Flat = Asset<ResidencePreset>("Apartment");

        Assets.DeskTop = Asset<SubObjectClassPreset>("DeskTop");
        Assets.WallPin = Asset<SubObjectClassPreset>("WallPin");
        Assets.Desk = Furniture("DeskA", true, (Assets.DeskTop, new Vector3(0.3f, 0.8f, 0f)));
        Assets.Drawers = Furniture("DeskDrawers", false);
        var pins = new (SubObjectClassPreset, Vector3)[8];
        for (int i = 0; i < pins.Length; i++) pins[i] = (Assets.WallPin, new Vector3(-0.6f + 0.4f * (i % 4), 1.2f + 0.4f * (i / 4), 0f));
        Assets.PhotoBoard = Furniture("EmployeePhotoBoard", false, pins);
        Assets.ReceptionDesk = Furniture("ReceptionDesk", true, (Assets.DeskTop, new Vector3(0f, 0.9f, 0f)));

        var inspect = ActionAsset("Inspect", InteractablePreset.InteractionKey.primary);
        var take = ActionAsset("Take", InteractablePreset.InteractionKey.secondary);
        var talk = ActionAsset("TalkTo", InteractablePreset.InteractionKey.primary);
        var use = ActionAsset("Use", InteractablePreset.InteractionKey.primary);
        var inspectable = ActionsAsset("Inspectable", inspect);
        var carried = ActionsAsset("InspectableInventory", take, inspect);
        var talkable = ActionsAsset("Talkable", talk);
        var usable = ActionsAsset("Usable", use);

        Assets.DeskSpot = InteractableAsset("DeskA", usable);
        Assets.ReceptionSpot = InteractableAsset("ReceptionDesk", usable);
        Assets.OfficeCruncher = InteractableAsset("OfficeCruncher", usable);
        Assets.NamePlacard = InteractableAsset("NamePlacard", inspectable);
        Assets.NamePlacard.subObjectClasses.Add(Assets.DeskTop);
        Assets.NamePlacard.spawnEvidence = Asset<EvidencePreset>("NamePlacard");
        Assets.EmployeePhoto = InteractableAsset("EmployeePhoto", inspectable);
        Assets.EmployeePhoto.subObjectClasses.Add(Assets.WallPin);
        Assets.Screwdriver = InteractableAsset("Screwdriver", carried);
        Assets.PrintedVmail = InteractableAsset("PrintedVmail", inspectable);
        Assets.PrintedVmail.spawnEvidence = Asset<EvidencePreset>("PrintedVmail");
        Assets.SurveillancePrintout = InteractableAsset("PrintedSurveillance", inspectable);
        Assets.SurveillancePrintout.spawnEvidence = Asset<EvidencePreset>("PrintedSurveillance");
        Assets.Note = InteractableAsset("Note", carried);
        Assets.Note.spawnEvidence = Asset<EvidencePreset>("Note");
        Assets.CitizenPreset = InteractableAsset("Citizen", talkable);
        Assets.TakeawayCoffee = InteractableAsset("TakeawayCoffee", carried);
        Assets.HospitalBed = InteractableAsset("HospitalBed", usable);
        Assets.HospitalBed.specialCaseFlag = InteractablePreset.SpecialCase.hospitalBedTool;

        Assets.WorkGoal = Goal("WorkGoal", 5f);
        Assets.PatrolGoal = Goal("Patrol", 4f);
        Assets.EnforcerResponse = Goal("EnforcerResponse", 8f);
        Assets.AwakenGoal = Goal("Awaken", 10f);
        Assets.Focused = Asset<StatusPreset>("Focused");
        Assets.Goodbye = Asset<DialogPreset>("Goodbye");
        Assets.Goodbye.presetName = "Goodbye";
        Assets.Goodbye.useSuccessTest = false;
        Assets.PayMedicalFees = Asset<DialogPreset>("PayMedicalFees");
        Assets.PayMedicalFees.presetName = "PayMedicalFees";
        Assets.PayMedicalFees.hospitalDecisionOption = true;
        Assets.PayMedicalFees.useSuccessTest = false;
        Assets.PayMedicalFees.cost = 200;

        // The apps' screens: templates, kept inactive; a computer opens a copy.
        var screens = new GameObject("AppScreens");
        screens.transform.SetParent(_game.transform);
        screens.SetActive(false);
        Assets.Login = App("Login", ScreenAsset<ComputerLogin>(screens, "LoginApp").gameObject);
        Assets.Login.alwaysInstalled = true;
        var desktop = ScreenAsset<DesktopApp>(screens, "DesktopApp");
        desktop.desktopIconPrefab = UiPart(screens.transform, "DesktopIcon");
        desktop.desktopIconPrefab.AddComponent<ComputerDesktopIcon>();
        TextPart(desktop.desktopIconPrefab.transform, "Label");
        Assets.Desktop = App("Desktop", desktop.gameObject);
        Assets.Desktop.alwaysInstalled = true;
        Assets.VMail = App("VMail", VMailScreen(screens));
        Assets.VMail.alwaysInstalled = true;
        var database = ScreenAsset<DatabaseApp>(screens, "GovDatabaseApp");
        Assets.GovDatabase = App("GovDatabase", database.gameObject);
        Assets.GovDatabase.onlyInAddresses.Add(Assets.EnforcerOffice);
        Assets.GovDatabase.onlyInAddresses.Add(Assets.CityHallLobby);
        var employees = ScreenAsset<DatabaseApp>(screens, "EmployeeDatabaseApp");
        employees.citizenPool = DatabaseApp.CitizenPool.poolEnterprise;
        Assets.EmployeeDatabase = App("EmployeeDatabase", employees.gameObject);
        Assets.EmployeeDatabase.companyOnly = true;
        Assets.OfficeCruncher.additionalApps.Add(Assets.GovDatabase);
        Assets.OfficeCruncher.additionalApps.Add(Assets.EmployeeDatabase);
    }

    private static AddressPreset Address(string name, AddressPreset.AccessType access)
    {
        var preset = Asset<AddressPreset>(name);
        preset.access = access;
        return preset;
    }

    private static OccupationPreset Job(string name)
    {
        var preset = Asset<OccupationPreset>(name);
        preset.presetName = name;
        return preset;
    }

    private static CompanyStructurePreset.OccupationSettings Position(OccupationPreset job, int count,
        params CompanyStructurePreset.OccupationSettings[] under)
    {
        var settings = new CompanyStructurePreset.OccupationSettings { occupation = job, positionsMinimum = count, positionsMaximum = count };
        foreach (var s in under) settings.subordinates.Add(s);
        return settings;
    }

    private static CompanyPreset CompanyAsset(string name, bool publicFacing, CompanyStructurePreset.OccupationSettings top)
    {
        var structure = Asset<CompanyStructurePreset>(name + "Structure");
        structure.companyStructure = top;
        var preset = Asset<CompanyPreset>(name);
        preset.structure = structure;
        preset.publicFacing = publicFacing;
        return preset;
    }

    private static FurniturePreset Furniture(string name, bool workPosition, params (SubObjectClassPreset spot, Vector3 at)[] spots)
    {
        var preset = Asset<FurniturePreset>(name);
        preset.isWorkPosition = workPosition;
        foreach (var (spot, at) in spots) preset.subObjects.Add(new FurniturePreset.SubObject { preset = spot, localPos = at });
        return preset;
    }

    private static InteractablePreset.InteractionAction ActionAsset(string name, InteractablePreset.InteractionKey key)
    {
        var action = Asset<AIActionPreset>(name);
        action.presetName = name;
        return new InteractablePreset.InteractionAction { interactionName = name, action = action, keyOverride = key };
    }

    private static InteractableActionsPreset ActionsAsset(string name, params InteractablePreset.InteractionAction[] actions)
    {
        var set = Asset<InteractableActionsPreset>(name);
        foreach (var a in actions) set.actions.Add(a);
        return set;
    }

    private static InteractablePreset InteractableAsset(string name, InteractableActionsPreset actions)
    {
        var preset = Asset<InteractablePreset>(name);
        preset.presetName = name;
        preset.actionsPreset.Add(actions);
        Assets.Interactables.Add(preset);
        return preset;
    }

    private static AIGoalPreset Goal(string name, float priority)
    {
        var goal = Asset<AIGoalPreset>(name);
        goal.presetName = name;
        goal.basePriority = priority;
        return goal;
    }

    private static CruncherAppPreset App(string name, GameObject screen)
    {
        var app = Asset<CruncherAppPreset>(name);
        app.appContent.Add(screen);
        return app;
    }

    private static T ScreenAsset<T>(GameObject parent, string name) where T : Component
    {
        var go = UiPart(parent.transform, name);
        return go.AddComponent<T>();
    }

    /// <summary>A UI object: a game object with a rect, under the parent.</summary>
    private static GameObject UiPart(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        go.AddComponent<RectTransform>();
        return go;
    }

    private static TMPro.TextMeshProUGUI TextPart(Transform parent, string name)
    {
        var text = UiPart(parent, name).AddComponent<TMPro.TextMeshProUGUI>();
        return text;
    }

    private static Button ButtonPart(Transform parent, string name, string label)
    {
        var go = UiPart(parent, name);
        go.AddComponent<Image>();
        var button = go.AddComponent<Button>();
        TextPart(go.transform, "Text (TMP)").text = label;
        return button;
    }

    /// <summary>The inbox screen: its title and exit, the list of mails, the mail shown with its pages, and the print button.</summary>
    private static GameObject VMailScreen(GameObject parent)
    {
        var root = UiPart(parent.transform, "VMailApp");
        root.AddComponent<VMailApp>();
        TextPart(root.transform, "AppTitleText").text = "VMail";
        ButtonPart(root.transform, "Exit", "Exit");
        UiPart(root.transform, "VmaiList").AddComponent<ComputerOSMultiSelect>();
        ButtonPart(root.transform, "ScrollUp", "^");
        ButtonPart(root.transform, "ScrollDown", "v");
        var display = UiPart(root.transform, "VmailDisplay");
        TextPart(display.transform, "ToFromText");
        var page = UiPart(display.transform, "VmaiDisplay");
        var elements = UiPart(page.transform, "ElementParent");
        TextPart(elements.transform, "VmailText").gameObject.AddComponent<ComputerAutoTextController>();
        ButtonPart(page.transform, "PageBackButton", "<");
        ButtonPart(page.transform, "PageForwardButton", ">");
        ButtonPart(page.transform, "Print", "Print");
        return root;
    }
}
