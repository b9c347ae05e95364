// Stand-in for the game's city: locations (addresses and streets), buildings, floors, rooms, nodes, walls and doors, residences, the city's directories (CityData), its construction, path map and interior generation: plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A place: an address (inside) or a street (outside), with its rooms, nodes, entrances, phones,
/// and who owns which piece of its furniture. The host fills it in as it builds the city.
/// </summary>
public class NewGameLocation : UnityEngine.MonoBehaviour
{
    public NewGameLocation() { }
    public NewGameLocation(IntPtr ptr) : base(ptr) { }

    /// <summary>This location as an address, or null (a street).</summary>
    public NewAddress thisAsAddress;
    /// <summary>This location as a street, or null (an address).</summary>
    public StreetController thisAsStreet;

    public NewBuilding building;
    public NewFloor floor;
    public Il2CppSystem.Collections.Generic.List<NewRoom> rooms = new();
    public Il2CppSystem.Collections.Generic.List<NewNode> nodes = new();
    /// <summary>The ways in: door accesses leading into the location.</summary>
    public Il2CppSystem.Collections.Generic.List<NewNode.NodeAccess> entrances = new();
    public Il2CppSystem.Collections.Generic.List<Telephone> telephones = new();
    /// <summary>For each kind of ownership, each piece of furniture and the people it belongs to.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<FurnitureClass.OwnershipClass,
        Il2CppSystem.Collections.Generic.Dictionary<FurnitureLocation, Il2CppSystem.Collections.Generic.List<Human>>>
        furnitureBelongsTo = new();
    /// <summary>The location's evidence card.</summary>
    public Evidence evidenceEntry;

    public bool isOutside;
    /// <summary>A building's lobby.</summary>
    public bool isLobby;
    /// <summary>Taped off as a crime scene.</summary>
    public bool isCrimeScene;
}

/// <summary>An address: a home, an office, a lobby... with its preset, company, residence and inhabitants.</summary>
public class NewAddress : NewGameLocation
{
    private static int _nextId = 1;

    public NewAddress() { id = _nextId++; thisAsAddress = this; }
    public NewAddress(IntPtr ptr) : base(ptr) { id = _nextId++; thisAsAddress = this; }

    public int id;
    public AddressPreset addressPreset;
    /// <summary>The same preset as <see cref="addressPreset"/>.</summary>
    public AddressPreset preset { get => addressPreset; set => addressPreset = value; }
    /// <summary>The company based here, or null.</summary>
    public Company company;
    /// <summary>The home here, or null when nobody lives here.</summary>
    public ResidenceController residence;
    /// <summary>Who lives here.</summary>
    public Il2CppSystem.Collections.Generic.List<Human> inhabitants = new();
    /// <summary>The lobby of its building.</summary>
    public bool isLobbyAddress;

    /// <summary>Renames the address (and its evidence card).</summary>
    public void SetName(string newName)
    {
        name = newName ?? "";
        if (evidenceEntry != null) evidenceEntry.name = name;
    }
}

/// <summary>A street: an outside location with an id.</summary>
public class StreetController : NewGameLocation
{
    private static int _nextId = 0;

    public StreetController() { streetID = _nextId++; thisAsStreet = this; isOutside = true; }
    public StreetController(IntPtr ptr) : base(ptr) { streetID = _nextId++; thisAsStreet = this; isOutside = true; }

    public int streetID;
}

/// <summary>A building, on a street.</summary>
public class NewBuilding : UnityEngine.MonoBehaviour
{
    private static int _nextId = 1;

    public NewBuilding() { buildingID = _nextId++; }
    public NewBuilding(IntPtr ptr) : base(ptr) { buildingID = _nextId++; }

    public int buildingID;
    public StreetController street;
}

/// <summary>A floor of a building; <see cref="floor"/> is its number (0 is the ground floor).</summary>
public class NewFloor : UnityEngine.MonoBehaviour
{
    public NewFloor() { }
    public NewFloor(IntPtr ptr) : base(ptr) { }

    public int floor;
    public NewBuilding building;
    /// <summary>A restricted floor (echelons): only for those with security clearance.</summary>
    public bool isEchelons;
}

/// <summary>A room of a location: its nodes, entrances and furniture.</summary>
public class NewRoom : UnityEngine.MonoBehaviour
{
    public NewRoom() { }
    public NewRoom(IntPtr ptr) : base(ptr) { }

    public NewGameLocation gameLocation;
    public NewBuilding building;
    /// <summary>What kind of room it is (its name says: an office, a lobby...).</summary>
    public RoomTypePreset roomType;
    /// <summary>How the room is set up: who may be in it.</summary>
    public RoomConfiguration preset;
    public Il2CppSystem.Collections.Generic.List<NewNode> nodes = new();
    public Il2CppSystem.Collections.Generic.List<NewNode.NodeAccess> entrances = new();
    /// <summary>Every piece of furniture in the room.</summary>
    public Il2CppSystem.Collections.Generic.List<FurnitureLocation> individualFurniture = new();
}

/// <summary>A kind of room; its name says which.</summary>
public class RoomTypePreset : UnityEngine.ScriptableObject
{
}

/// <summary>A room's setup: forbidden rooms are off limits to the public.</summary>
public class RoomConfiguration : UnityEngine.ScriptableObject
{
    public bool forbidden;
}

/// <summary>One spot of the city's grid: where it is and which room, location and building it is in.</summary>
public class NewNode : Il2CppSystem.Object
{
    public Vector3 position;
    public NewRoom room;
    public NewGameLocation gameLocation;
    public NewBuilding building;

    /// <summary>A way from one node to the next, through a door or not.</summary>
    public class NodeAccess : Il2CppSystem.Object
    {
        public NewNode fromNode;
        public NewNode toNode;
        /// <summary>The door on the way, or null.</summary>
        public NewDoor door;
        /// <summary>Where one passes, in the world.</summary>
        public Vector3 worldAccessPoint;
    }
}

/// <summary>One side of a wall: the node it stands on and the other side.</summary>
public class NewWall : Il2CppSystem.Object
{
    public NewNode node;
    public NewWall otherWall;
}

/// <summary>A door, set in a wall (which joins the two sides).</summary>
public class NewDoor : UnityEngine.MonoBehaviour
{
    public NewDoor() { }
    public NewDoor(IntPtr ptr) : base(ptr) { }

    public NewWall wall;
}

/// <summary>What an address is (its name says which: "CityHallLobby", "EnforcerOffice"...) and who may enter.</summary>
public class AddressPreset : UnityEngine.ScriptableObject
{
    public enum AccessType { Public, Private }

    public AccessType access;
}

/// <summary>A home: its address, its preset and bedrooms.</summary>
public class ResidenceController : UnityEngine.MonoBehaviour
{
    public ResidenceController() { }
    public ResidenceController(IntPtr ptr) : base(ptr) { }

    public NewAddress address;
    public ResidencePreset preset;
    public Il2CppSystem.Collections.Generic.List<NewRoom> bedrooms = new();
}

/// <summary>What a home is; only habitable ones get residents.</summary>
public class ResidencePreset : UnityEngine.ScriptableObject
{
    public bool habitable = true;
}

/// <summary>
/// The city's directories: addresses, streets, residences, companies, jobs, citizens, phones,
/// cameras and interactables by id, as the host builds the city. Instance is set when it is made.
/// </summary>
public class CityData : UnityEngine.MonoBehaviour
{
    public static CityData Instance { get; private set; }

    public CityData() { Instance = this; }
    public CityData(IntPtr ptr) : base(ptr) { Instance = this; }

    public Il2CppSystem.Collections.Generic.List<NewAddress> addressDirectory = new();
    /// <summary>The same addresses, by id.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<int, NewAddress> addressDictionary = new();
    public Il2CppSystem.Collections.Generic.List<StreetController> streetDirectory = new();
    public Il2CppSystem.Collections.Generic.List<ResidenceController> residenceDirectory = new();
    public Il2CppSystem.Collections.Generic.List<Company> companyDirectory = new();
    /// <summary>Every job position.</summary>
    public Il2CppSystem.Collections.Generic.List<Occupation> jobsDirectory = new();
    /// <summary>The positions someone holds.</summary>
    public Il2CppSystem.Collections.Generic.List<Occupation> assignedJobsDirectory = new();
    public Il2CppSystem.Collections.Generic.List<Citizen> citizenDirectory = new();
    /// <summary>Everyone, the player too, by humanID.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<int, Human> citizenDictionary = new();
    /// <summary>Telephones by number.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<int, Telephone> phoneDictionary = new();
    /// <summary>Every camera's recorder.</summary>
    public Il2CppSystem.Collections.Generic.List<SceneRecorder> surveillanceDirectory = new();
    /// <summary>Interactables that are kept with the save, by id.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<int, Interactable> savableInteractableDictionary = new();
    /// <summary>The hospital bed the player wakes up in after a knock-out.</summary>
    public Interactable hospitalBed;
    /// <summary>How many residents per home slot the city was made with.</summary>
    public float populationMultiplier = 1f;
    /// <summary>The size of a node of the grid, in world units (x and z across, y a floor's height).</summary>
    public Vector3 nodeSize = new Vector3(2f, 3f, 2f);

    /// <summary>The grid coordinate of the node a world position lies in (the key of <see cref="PathFinder.nodeMap"/>).</summary>
    public Vector3 RealPosToNode(Vector3 realPos)
    {
        // Adding 0 turns a rounded -0 into 0, so equal coordinates are equal keys.
        return new Vector3(Mathf.Round(realPos.x / nodeSize.x) + 0f, Mathf.Round(realPos.y / nodeSize.y) + 0f,
            Mathf.Round(realPos.z / nodeSize.z) + 0f);
    }
}

/// <summary>Builds the city or loads it: <see cref="generateNew"/> is true for a freshly made city. Instance is set when it is made.</summary>
public class CityConstructor : UnityEngine.MonoBehaviour
{
    public static CityConstructor Instance { get; private set; }

    public CityConstructor() { Instance = this; }
    public CityConstructor(IntPtr ptr) : base(ptr) { Instance = this; }

    public bool generateNew;
}

/// <summary>The city's nodes by grid coordinate (see <see cref="CityData.RealPosToNode"/>). Instance is set when it is made.</summary>
public class PathFinder : UnityEngine.MonoBehaviour
{
    public static PathFinder Instance { get; private set; }

    public PathFinder() { Instance = this; }
    public PathFinder(IntPtr ptr) : base(ptr) { Instance = this; }

    public Il2CppSystem.Collections.Generic.Dictionary<Vector3, NewNode> nodeMap = new();
}

/// <summary>
/// Generates the interiors of a new city, chunk by chunk, through the iterator <see cref="GenChunk"/>
/// returns. The host furnishes the addresses itself, so a step here only walks on to the next
/// address. Instance is set when it is made.
/// </summary>
public class InteriorCreator : UnityEngine.MonoBehaviour
{
    public static InteriorCreator Instance { get; private set; }

    public InteriorCreator() { Instance = this; }
    public InteriorCreator(IntPtr ptr) : base(ptr) { Instance = this; }

    /// <summary>The generation, run by calling MoveNext until it gives false.</summary>
    public _GenChunk_d__10 GenChunk() => new _GenChunk_d__10(this);

    /// <summary>
    /// The generation's iterator, named as the compiler names it: one step per address of the
    /// city; MoveNext gives false once every address is done.
    /// </summary>
    public class _GenChunk_d__10 : Il2CppSystem.Object
    {
        public InteriorCreator creator;
        private int _done;

        public _GenChunk_d__10(InteriorCreator creator) { this.creator = creator; }

        /// <summary>The address the last step was on.</summary>
        public NewAddress Current { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveNext()
        {
            var addresses = CityData.Instance?.addressDictionary;
            int count = addresses?.Count ?? 0;
            if (_done >= count)
            {
                Current = null;
                return false;
            }
            int i = 0;
            foreach (var pair in addresses)
                if (i++ == _done) { Current = pair.Value; break; }
            _done++;
            return true;
        }
    }
}
