// Stand-in for the game's city generation (see City.cs): streets, buildings, floors, addresses,
// rooms and nodes; companies set up and named; citizens made for their positions and homes; the
// interiors furnished address by address through InteriorCreator's chunk iterator. Plain data,
// made from the seed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class City
{
    /// <summary>Desks in each division's office room; the staff take the first ones.</summary>
    public const int DesksPerOffice = 5;
    /// <summary>How many Enforcer divisions City Hall houses, one a floor above the lobby.</summary>
    public const int DivisionCount = 3;
    /// <summary>Citizens with no work, besides those made for the companies' positions.</summary>
    public const int Unemployed = 3;

    private static CityData _data;
    private static GameObject _people;
    private static int _nextHuman, _nextCompany;
    private static readonly HashSet<int> _numbers = new();
    private static readonly HashSet<string> _names = new();
    private static readonly List<NewAddress> _homes = new();
    private static int _nextHome;

    private static readonly string[] FirstNames =
    {
        "Ada", "Boris", "Clara", "Dmitri", "Edith", "Felix", "Greta", "Hugo", "Ines", "Jonas", "Karla", "Leon",
        "Mira", "Nils", "Olga", "Pavel", "Rosa", "Stefan", "Tilda", "Udo", "Vera", "Walter", "Yara", "Zoltan",
    };
    private static readonly string[] Surnames =
    {
        "Abbot", "Brandt", "Castell", "Dorn", "Ebert", "Falk", "Grau", "Hale", "Ivers", "Jansen", "Kemp", "Lorenz",
        "Marsh", "Novak", "Ortega", "Pike", "Quist", "Reyes", "Sommer", "Thorne", "Ulrich", "Voss", "Webb", "Young",
    };
    private static readonly string[] StreetNames = { "Main Street", "Harbour Road", "Market Row", "Canal Way", "Foundry Lane" };
    private static readonly string[] Letters = { "Alpha", "Beta", "Gamma", "Delta", "Epsilon", "Zeta" };
    private static readonly string[] DinerNames = { "Blue Moon Diner", "Corner Diner", "Night Owl Diner", "Starlight Diner" };
    private static readonly string[] FirmNames = { "Harmon & Pike", "Voss Insurance", "Kemp Bookkeeping", "Lorenz Imports" };

    /// <summary>
    /// A new city from the seed: the previous city is taken down and the city's controllers are
    /// made afresh, then the city is generated as the game generates one (see City.cs).
    /// </summary>
    public static void Build(int seed)
    {
        Boot();
        if (_city != null) UnityEngine.Object.Destroy(_city);
        Seed = seed;
        _dice = new System.Random(seed);
        Divisions.Clear();
        Companies.Clear();
        _numbers.Clear();
        _names.Clear();
        _homes.Clear();
        _streetRows.Clear();
        _plots.Clear();
        _floors.Clear();
        _slots.Clear();
        _nextHome = 0;
        _nextHuman = 2;
        _nextCompany = 1;
        Toolbox.Instance.evidenceDictionary.Clear();

        _city = new GameObject("City");
        _data = _city.AddComponent<CityData>();
        _city.AddComponent<PathFinder>();
        _city.AddComponent<CityConstructor>().generateNew = true;
        _city.AddComponent<CitizenCreator>();
        _city.AddComponent<InteriorCreator>();
        _city.AddComponent<MurderController>();
        _city.AddComponent<TelephoneController>();
        _city.AddComponent<GameplayController>();
        _city.AddComponent<SessionData>();
        _city.AddComponent<StatusController>();
        _city.AddComponent<UpgradeEffectController>();
        _city.AddComponent<CasePanelController>();
        _city.AddComponent<InteractionController>();
        _people = new GameObject("People");
        _people.transform.SetParent(_city.transform);

        var names = StreetNames.OrderBy(_ => _dice.Next()).ToArray();
        var streets = new[] { MakeStreet(names[0], 0), MakeStreet(names[1], 1), MakeStreet(names[2], 2) };

        // City Hall: the lobby on the ground floor, a division on each floor above.
        CityHall = MakeBuilding("City Hall", streets[0], DivisionCount + 1, 8);
        Lobby = MakeAddress(CityHall, 0, 0, "City Hall Lobby", Assets.CityHallLobby);
        Lobby.isLobby = Lobby.isLobbyAddress = true;
        MakeRoom(Lobby, "City Hall lobby", Assets.LobbyRoom, Assets.PublicRoom, 6, 4);
        Switchboard = MakePhone(Lobby);
        var cityHall = SetUpCompany(Assets.CityHallCompany, Lobby, "City Hall", 8f, 18f, 5, 26000f, 21000f);

        var offices = new List<(NewAddress office, string name)>();
        for (int i = 0; i < DivisionCount; i++)
        {
            string name = Letters[_dice.Next(Letters.Length)] + " Enforcer Division";
            var office = MakeAddress(CityHall, i + 1, 0, name, Assets.EnforcerOffice);
            MakeRoom(office, name + " office", Assets.OfficeRoom, Assets.RestrictedRoom, 5, 4);
            MakePhone(office);
            offices.Add((office, name));
        }
        foreach (var (office, name) in offices)
        {
            var division = SetUpCompany(Assets.EnforcerBranch, office, name, 7f, 15f, 5, 42000f, 30000f);
            foreach (var job in division.companyRoster)
                if (job.isOwner) SetHours(job, 9f, 17f);
            Divisions.Add(division);
        }

        // Homes: two apartment buildings, a lobby on the ground floor, two flats a floor above it.
        for (int b = 0; b < 2; b++)
        {
            var building = MakeBuilding((b == 0 ? "Arden" : "Belmont") + " Apartments", streets[1 + b], 4, 8);
            var lobby = MakeAddress(building, 0, 0, building.name + " lobby", Assets.BuildingLobby);
            lobby.isLobby = lobby.isLobbyAddress = true;
            MakeRoom(lobby, building.name + " lobby", Assets.LobbyRoom, Assets.PublicRoom, 4, 3);
            for (int floor = 1; floor < 4; floor++)
                for (int slot = 0; slot < 2; slot++)
                    _homes.Add(MakeHome(building, floor, slot));
        }
        PlayerHome = _homes[0];
        _homes.RemoveAt(0);

        // Workplaces: a diner and an office firm above it.
        var commerce = MakeBuilding("Commerce Building", streets[2], 2, 8);
        var diner = MakeAddress(commerce, 0, 0, DinerNames[_dice.Next(DinerNames.Length)], Assets.Diner);
        MakeRoom(diner, diner.name + " dining room", Assets.DiningRoom, Assets.PublicRoom, 5, 3);
        MakeRoom(diner, diner.name + " kitchen", Assets.Kitchen, Assets.RestrictedRoom, 3, 2);
        MakePhone(diner);
        SetUpCompany(Assets.DinerCompany, diner, diner.name, 7f, 15f, 6, 35000f, 19000f);
        var firm = MakeAddress(commerce, 1, 0, FirmNames[_dice.Next(FirmNames.Length)], Assets.Office);
        MakeRoom(firm, firm.name + " office", Assets.OfficeRoom, Assets.RestrictedRoom, 4, 4);
        MakePhone(firm);
        SetUpCompany(Assets.OfficeCompany, firm, firm.name, 9f, 17f, 5, 38000f, 22000f);

        // The citizens: one for each position the companies kept, and some without work.
        CitizenCreator.Instance.StartLoading();
        foreach (var company in Companies)
            foreach (var job in company.companyRoster.ToArray().ToList())
                if (job.employee == null) Employ(MakeCitizen(), job);
        for (int i = 0; i < Unemployed; i++) MakeCitizen().SetJob(CitizenCreator.Instance.CreateUnemployed());

        // The interiors, one address a step.
        var chunks = InteriorCreator.Instance.GenChunk();
        while (chunks.MoveNext()) Furnish(chunks.Current);

        // The hospital: a ward with the bed a knocked-out player wakes up in.
        var hospital = MakeBuilding("City Hospital", streets[2], 1, 6);
        Ward = MakeAddress(hospital, 0, 0, "City Hospital ward", Assets.HospitalWard);
        var ward = MakeRoom(Ward, "City Hospital ward", Assets.WardRoom, Assets.PublicRoom, 4, 3);
        var bed = new Interactable { name = "Hospital bed", preset = Assets.HospitalBed, node = ward.nodes[0], wPos = ward.nodes[0].position };
        bed.UpdateCurrentActions();
        _data.savableInteractableDictionary[bed.id] = bed;
        _data.hospitalBed = bed;
    }

    // ------------------------------------------------------------------ places

    private static StreetController MakeStreet(string name, int row)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_city.transform);
        var street = go.AddComponent<StreetController>();
        street.name = name;
        street.evidenceEntry = LocationEvidence(street);
        var room = Child<NewRoom>(go, name);
        room.gameLocation = street;
        room.roomType = Assets.StreetRoom;
        room.preset = Assets.PublicRoom;
        street.rooms.Add(room);
        _streetRows[street] = (row * 40, 0);
        _data.streetDirectory.Add(street);
        return street;
    }

    /// <summary>Where each street runs (its grid row) and how far along it is built.</summary>
    private static readonly Dictionary<StreetController, (int z, int x)> _streetRows = new();
    private static readonly Dictionary<NewBuilding, (int x, int z, int width)> _plots = new();
    private static readonly Dictionary<NewBuilding, NewFloor[]> _floors = new();

    private static NewBuilding MakeBuilding(string name, StreetController street, int floors, int width)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_city.transform);
        var building = go.AddComponent<NewBuilding>();
        building.name = name;
        building.street = street;
        var (z, x) = _streetRows[street];
        _streetRows[street] = (z, x + width + 2);
        _plots[building] = (x, z + 1, width);
        // The pavement in front of it.
        var pavement = street.rooms[0];
        for (int i = 0; i < width; i++) MakeNode(pavement, street, null, x + i, 0, z);
        var levels = new NewFloor[floors];
        for (int f = 0; f < floors; f++)
        {
            levels[f] = Child<NewFloor>(go, name + " floor " + f);
            levels[f].floor = f;
            levels[f].building = building;
        }
        _floors[building] = levels;
        return building;
    }

    private static NewAddress MakeAddress(NewBuilding building, int floor, int slot, string name, AddressPreset preset)
    {
        var go = new GameObject(name);
        go.transform.SetParent(building.transform);
        var address = go.AddComponent<NewAddress>();
        address.name = name;
        address.addressPreset = preset;
        address.building = building;
        address.floor = _floors[building][floor];
        address.evidenceEntry = LocationEvidence(address);
        _slots[address] = (floor, slot, 0);
        _data.addressDirectory.Add(address);
        _data.addressDictionary[address.id] = address;
        return address;
    }

    /// <summary>Each address's floor, its place along the floor, and how deep its rooms reach so far.</summary>
    private static readonly Dictionary<NewAddress, (int floor, int slot, int depth)> _slots = new();

    /// <summary>A room of w by d nodes, behind the address's rooms so far; the first one gets the entrance.</summary>
    private static NewRoom MakeRoom(NewAddress address, string name, RoomTypePreset type, RoomConfiguration config, int w, int d)
    {
        var room = Child<NewRoom>(address.gameObject, name);
        room.name = name;
        room.gameLocation = address;
        room.building = address.building;
        room.roomType = type;
        room.preset = config;
        address.rooms.Add(room);
        var (x0, z0, _) = _plots[address.building];
        var (floor, slot, depth) = _slots[address];
        int x = x0 + slot * 4;
        for (int i = 0; i < w; i++)
            for (int j = 0; j < d; j++)
                MakeNode(room, address, address.building, x + i, floor, z0 + depth + j);
        _slots[address] = (floor, slot, depth + d);
        if (address.entrances.Count == 0) MakeEntrance(address, room.nodes[0]);
        return room;
    }

    private static NewNode MakeNode(NewRoom room, NewGameLocation location, NewBuilding building, int x, int floor, int z)
    {
        var size = _data.nodeSize;
        var node = new NewNode
        {
            position = new Vector3(x * size.x, floor * size.y, z * size.z),
            room = room,
            gameLocation = location,
            building = building,
        };
        room.nodes.Add(node);
        location.nodes.Add(node);
        PathFinder.Instance.nodeMap[_data.RealPosToNode(node.position)] = node;
        return node;
    }

    /// <summary>The way in: a door from the pavement (ground floor) or the stairs (above) to the first node.</summary>
    private static void MakeEntrance(NewAddress address, NewNode inside)
    {
        var street = address.building.street;
        var outside = street.nodes.Find(n => n.position.x == inside.position.x) ?? street.nodes[0];
        var door = Child<NewDoor>(address.gameObject, address.name + " door");
        door.wall = new NewWall { node = inside, otherWall = new NewWall { node = outside } };
        door.wall.otherWall.otherWall = door.wall;
        var access = new NewNode.NodeAccess
        {
            fromNode = outside, toNode = inside, door = door, worldAccessPoint = (outside.position + inside.position) * 0.5f,
        };
        address.entrances.Add(access);
        inside.room.entrances.Add(access);
    }

    private static NewAddress MakeHome(NewBuilding building, int floor, int slot)
    {
        var address = MakeAddress(building, floor, slot, $"{building.name} {floor}0{slot + 1}", Assets.Apartment);
        MakeRoom(address, address.name + " living room", Assets.LivingRoom, Assets.RestrictedRoom, 3, 3);
        var residence = address.gameObject.AddComponent<ResidenceController>();
        residence.address = address;
        residence.preset = Assets.Flat;
        int bedrooms = 1 + _dice.Next(2);
        for (int i = 0; i < bedrooms; i++)
            residence.bedrooms.Add(MakeRoom(address, address.name + " bedroom" + (bedrooms > 1 ? " " + (i + 1) : ""),
                Assets.Bedroom, Assets.RestrictedRoom, 2, 2));
        address.residence = residence;
        _data.residenceDirectory.Add(residence);
        MakePhone(address);
        return address;
    }

    private static Telephone MakePhone(NewAddress at)
    {
        int number;
        do number = 5550000 + _dice.Next(10000); while (!_numbers.Add(number));
        var phone = new Telephone { number = number, location = at };
        phone.numberString = Toolbox.Instance.GetTelephoneNumberString(number);
        at.telephones.Add(phone);
        _data.phoneDictionary[number] = phone;
        return phone;
    }

    private static EvidenceLocation LocationEvidence(NewGameLocation location)
    {
        var evidence = new EvidenceLocation("Location" + location.Pointer.ToInt64(), location.name) { locationController = location };
        Toolbox.Instance.evidenceDictionary[evidence.evID] = evidence;
        return evidence;
    }

    private static T Child<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go.AddComponent<T>();
    }

    // ------------------------------------------------------------------ companies

    /// <summary>
    /// The company at the address: set up from its preset, its positions given their hours, days
    /// and pay, then named (the address and its rooms carry the name already).
    /// </summary>
    private static Company SetUpCompany(CompanyPreset preset, NewAddress address, string name, float start, float end,
        int days, float bossPay, float staffPay)
    {
        var company = new Company { companyID = _nextCompany++ };
        company.Setup(preset, address);
        address.company = company;
        _data.companyDirectory.Add(company);
        Companies.Add(company);
        var shift = new Occupation.Shift { name = "day" };
        foreach (var job in company.companyRoster)
        {
            job.name = job.preset != null ? job.preset.name : "";
            job.shift = shift;
            shift.assigned.Add(job);
            SetHours(job, start, end);
            for (int d = 0; d < days; d++) job.workDaysList.Add((SessionData.WeekDay)((d + 1) % 7));
            job.salary = job.isOwner ? bossPay : staffPay;
            job.salaryString = "Cr " + job.salary.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            _data.jobsDirectory.Add(job);
        }
        company.UpdateName(name);
        return company;
    }

    private static void SetHours(Occupation job, float start, float end)
    {
        job.startTimeDecimalHour = start;
        job.endTimeDecialHour = end;
        job.workHours = end > start ? end - start : end + 24f - start;
        job.lunchBreakHoursAfterStart = job.workHours / 2f;
    }

    // ------------------------------------------------------------------ people

    private static Citizen MakeCitizen()
    {
        var home = _homes[_nextHome++ % _homes.Count];
        var citizen = MakePerson<Citizen>(_nextHuman++, home);
        home.inhabitants.Add(citizen);
        _data.citizenDirectory.Add(citizen);
        return citizen;
    }

    private static void Employ(Citizen citizen, Occupation job)
    {
        citizen.SetJob(job);
        _data.assignedJobsDirectory.Add(job);
        if (job.employer == null || !Divisions.Contains(job.employer)) return;
        citizen.isEnforcer = true;
        citizen.outfitController.currentOutfit = ClothesPreset.OutfitCategory.PatrolOutfit;
        GameplayController.Instance.enforcers.Add(citizen);
    }

    /// <summary>A person with a name, looks, a character, an evidence card, a voice (speech controller), a passcode and a home.</summary>
    private static T MakePerson<T>(int id, NewAddress home) where T : Human
    {
        string first, sur;
        do
        {
            first = FirstNames[_dice.Next(FirstNames.Length)];
            sur = Surnames[_dice.Next(Surnames.Length)];
        } while (!_names.Add(first + " " + sur));
        var go = new GameObject(first + " " + sur);
        go.transform.SetParent(_people.transform);
        var person = go.AddComponent<T>();
        person.humanID = id;
        person.firstName = first;
        person.surName = sur;
        person.home = home;
        if (!person.isPlayer) person.ai = go.AddComponent<NewAIController>();
        person.outfitController = go.AddComponent<CitizenOutfitController>();
        person.descriptors = new Descriptors
        {
            height = (Descriptors.Height)_dice.Next(3),
            build = (Descriptors.Build)_dice.Next(3),
            hairColourCategory = (Descriptors.HairColour)_dice.Next(5),
            hairType = (Descriptors.HairStyle)_dice.Next(3),
            eyeColour = (Descriptors.EyeColour)_dice.Next(3),
        };
        person.agreeableness = (float)_dice.NextDouble();
        person.conscientiousness = (float)_dice.NextDouble();
        person.creativity = (float)_dice.NextDouble();
        person.emotionality = (float)_dice.NextDouble();
        person.extraversion = (float)_dice.NextDouble();
        person.humility = (float)_dice.NextDouble();
        person.evidenceEntry = new EvidenceCitizen("Citizen" + id, first + " " + sur) { witnessController = person };
        Toolbox.Instance.evidenceDictionary[person.evidenceEntry.evID] = person.evidenceEntry;
        person.interactable = new Interactable
        {
            name = first + " " + sur, preset = Assets.CitizenPreset, isActor = person, evidence = person.evidenceEntry,
            speechController = go.AddComponent<SpeechController>(),
        };
        person.interactable.UpdateCurrentActions();
        person.passcode = new GameplayController.Passcode();
        for (int i = 0; i < 4; i++) person.passcode.digits.Add(_dice.Next(10));
        _data.citizenDictionary[id] = person;
        return person;
    }

    // ------------------------------------------------------------------ interiors

    /// <summary>One step of the interior generation: the address's furniture, and who owns which.</summary>
    private static void Furnish(NewAddress address)
    {
        if (address == null) return;
        if (address.company != null && Divisions.Contains(address.company)) FurnishOffice(address);
        else if (address == Lobby) FurnishLobby(address);
    }

    /// <summary>
    /// A division's office: desks, each with its drawers (the next furniture), its work spot and
    /// cruncher; the staff, captain first, take the first desks, their placards on them and their
    /// photos on the employee board.
    /// </summary>
    private static void FurnishOffice(NewAddress office)
    {
        var room = office.rooms[0];
        var staff = office.company.companyRoster.ToArray().Select(j => j.employee).Where(h => h != null).ToList();
        for (int i = 0; i < DesksPerOffice; i++)
        {
            var node = room.nodes[(i * 3) % room.nodes.Count];
            var desk = new FurnitureLocation { furniture = Assets.Desk, anchorNode = node };
            var drawers = new FurnitureLocation { furniture = Assets.Drawers, anchorNode = node };
            room.individualFurniture.Add(desk);
            room.individualFurniture.Add(drawers);
            var who = i < staff.Count ? staff[i] : null;
            var spot = Integrated(Assets.DeskSpot, desk, who);
            var cruncher = Integrated(Assets.OfficeCruncher, desk, who);
            MakeComputer(office, cruncher);
            if (who == null) continue;
            Own(office, desk, FurnitureClass.OwnershipClass.IndividualDesk, who);
            Own(office, drawers, FurnitureClass.OwnershipClass.IndividualStorage, who);
            who.SetWorkFurniture(spot);
            InteractableCreator.Instance.CreateFurnitureSpawnedInteractable(Assets.NamePlacard, desk,
                desk.furniture.subObjects[0], who, who, null, null, null, null, "");
        }
        var board = new FurnitureLocation { furniture = Assets.PhotoBoard, anchorNode = room.nodes[room.nodes.Count - 1] };
        room.individualFurniture.Add(board);
        for (int i = 0; i < staff.Count && i < board.furniture.subObjects.Count; i++)
            InteractableCreator.Instance.CreateFurnitureSpawnedInteractable(Assets.EmployeePhoto, board,
                board.furniture.subObjects[i], staff[i], staff[i], null, null, null, null, "");
    }

    /// <summary>The City Hall lobby: a reception desk for each of the City Hall company's staff.</summary>
    private static void FurnishLobby(NewAddress lobby)
    {
        var room = lobby.rooms[0];
        int i = 0;
        foreach (var job in lobby.company.companyRoster)
        {
            var who = job.employee;
            if (who == null) continue;
            var desk = new FurnitureLocation { furniture = Assets.ReceptionDesk, anchorNode = room.nodes[i++ * 2] };
            room.individualFurniture.Add(desk);
            Own(lobby, desk, FurnitureClass.OwnershipClass.IndividualDesk, who);
            who.SetWorkFurniture(Integrated(Assets.ReceptionSpot, desk, who));
        }
    }

    /// <summary>An interactable built into the furniture.</summary>
    private static Interactable Integrated(InteractablePreset preset, FurnitureLocation furniture, Human owner)
    {
        var made = new Interactable
        {
            name = preset.presetName, preset = preset, belongsTo = owner, node = furniture.anchorNode,
            wPos = furniture.anchorNode.position, furnitureParent = furniture,
        };
        made.UpdateCurrentActions();
        furniture.integratedInteractables.Add(made);
        _data.savableInteractableDictionary[made.id] = made;
        return made;
    }

    /// <summary>The computer a cruncher interactable stands for.</summary>
    private static void MakeComputer(NewAddress at, Interactable cruncher)
    {
        var go = new GameObject("Cruncher " + cruncher.id);
        go.transform.SetParent(at.transform);
        go.transform.position = cruncher.wPos;
        var ic = go.AddComponent<InteractableController>();
        ic.interactable = cruncher;
        go.AddComponent<ComputerController>().ic = ic;
    }

    private static void Own(NewAddress at, FurnitureLocation furniture, FurnitureClass.OwnershipClass kind, Human who)
    {
        if (!at.furnitureBelongsTo.TryGetValue(kind, out var byFurniture))
        {
            byFurniture = new Il2CppSystem.Collections.Generic.Dictionary<FurnitureLocation, Il2CppSystem.Collections.Generic.List<Human>>();
            at.furnitureBelongsTo[kind] = byFurniture;
        }
        if (!byFurniture.TryGetValue(furniture, out var owners))
        {
            owners = new Il2CppSystem.Collections.Generic.List<Human>();
            byFurniture[furniture] = owners;
        }
        owners.Add(who);
    }
}
