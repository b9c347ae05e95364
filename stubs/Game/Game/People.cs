// Stand-in for the game's people (Actor, Human, Citizen, Player, their looks and clothes): plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Anything that acts in the world: citizens and the player.</summary>
public class Actor : UnityEngine.MonoBehaviour
{
    public Actor() { }
    public Actor(IntPtr ptr) : base(ptr) { }

    public bool isPlayer;

    // Where the actor is; the host moves them.
    public NewGameLocation currentGameLocation;
    public NewRoom currentRoom;
    public NewBuilding currentBuilding;
    /// <summary>What the actor carries.</summary>
    public Il2CppSystem.Collections.Generic.List<Interactable> inventory = new();
}

/// <summary>A person: name, job, home, where they are, how they feel and what they carry.</summary>
public class Human : Actor
{
    public Human() { }
    public Human(IntPtr ptr) : base(ptr) { }

    public int humanID;
    public string firstName = "";
    public string surName = "";

    public Occupation job;
    public NewAddress home;
    public NewAIController ai;

    public bool isEnforcer;
    public bool isDead;
    public bool isAsleep;
    public bool isStunned;
    public bool isRunning;
    public bool isAtWork;
    public bool isOnDuty;
    public bool isHome;
    public bool canListen = true;
    public bool inConversation;
    public bool removedFromWorld;

    // Personality, each 0..1.
    public float agreeableness = 0.5f;
    public float conscientiousness = 0.5f;
    public float creativity = 0.5f;
    public float emotionality = 0.5f;
    public float extraversion = 0.5f;
    public float humility = 0.5f;

    /// <summary>0 (exhausted) to 1 (rested).</summary>
    public float energy = 1f;
    public int escalationLevel;

    public Descriptors descriptors;
    public CitizenOutfitController outfitController;
    public EvidenceCitizen evidenceEntry;
    /// <summary>The person as something the player can interact with.</summary>
    public Interactable interactable;
    /// <summary>What the person is busy with, or null.</summary>
    public Interactable interactingWith;
    /// <summary>The person's own desk or work spot, or null.</summary>
    public Interactable workPosition;
    public Il2CppSystem.Collections.Generic.List<WalletItem> walletItems = new();
    /// <summary>The code of the person's computer account; null or no digits for none.</summary>
    public GameplayController.Passcode passcode;
    /// <summary>Set when the person dies.</summary>
    public Death death;

    public string GetFirstName() => firstName;
    public string GetSurName() => surName;
    public string GetCitizenName() => (firstName + " " + surName).Trim();
    /// <summary>"J. Smith".</summary>
    public string GetInitialledName() => string.IsNullOrEmpty(firstName) ? surName : (firstName.Substring(0, 1) + ". " + surName).Trim();

    /// <summary>Takes the job: leaves the old position, fills the new one (the owner's position makes its holder the company's director).</summary>
    public void SetJob(Occupation newJob)
    {
        if (job != null && job.employee == this)
        {
            job.employee = null;
            if (job.isOwner && job.employer != null && job.employer.director == this) job.employer.director = null;
        }
        job = newJob;
        if (newJob == null) return;
        newJob.employee = this;
        if (newJob.isOwner && newJob.employer != null) newJob.employer.director = this;
    }

    public void SetWorkFurniture(Interactable newWorkPosition) { workPosition = newWorkPosition; }

    public void SetEscalation(int level) { escalationLevel = level; }

    public void SetInteracting(Interactable newInteractable) { interactingWith = newInteractable; }

    public void WakeUp(bool forceImmediate) { isAsleep = false; }

    /// <summary>A node of the location to stand on (the first node of its first room that has one), or null.</summary>
    public NewNode FindSafeTeleport(NewGameLocation location, bool allowStairs, bool allowPublic)
    {
        var rooms = location?.thisAsAddress?.rooms;
        if (rooms == null) return null;
        foreach (var room in rooms)
        {
            if (room?.nodes == null) continue;
            foreach (var node in room.nodes)
                if (node != null) return node;
        }
        return null;
    }

    /// <summary>Puts the person on the node, and in its room and location.</summary>
    public void Teleport(NewNode teleportLocation, Interactable usagePoint, bool cancelActions, bool cancelMovement, bool updateLocation)
    {
        if (teleportLocation == null) return;
        if (transform != null) transform.position = teleportLocation.position;
        if (!updateLocation) return;
        currentRoom = teleportLocation.room;
        currentGameLocation = teleportLocation.gameLocation;
        currentBuilding = teleportLocation.gameLocation?.building;
    }

    /// <summary>What a wallet slot holds: cash, evidence or a key.</summary>
    public enum WalletItemType { nothing = 0, money = 1, evidence = 2, key = 3 }

    /// <summary>One wallet slot: money is cash, meta is an address id (key) or an interactable id (evidence).</summary>
    public class WalletItem : Il2CppSystem.Object
    {
        public WalletItemType itemType;
        public int money;
        public int meta;
    }

    /// <summary>The record of a death: when, and who found the body.</summary>
    public class Death : Il2CppSystem.Object
    {
        /// <summary>The coroner's window: x earliest, y latest game time (y 0 while unknown).</summary>
        public Vector2 timeOfDeathRange;
        public bool reported;
        /// <summary>The game time the body was found, 0 before.</summary>
        public float discoveredAt;
        public Human discoveredBy;

        public Human GetDiscoverer() => discoveredBy;
    }
}

/// <summary>A citizen of the city.</summary>
public class Citizen : Human
{
    public Citizen() { }
    public Citizen(IntPtr ptr) : base(ptr) { }
}

/// <summary>The player's detective. There is one: Instance is set when it is made.</summary>
public class Player : Human
{
    public static Player Instance { get; private set; }

    public Player() { isPlayer = true; Instance = this; }
    public Player(IntPtr ptr) : base(ptr) { isPlayer = true; Instance = this; }

    /// <summary>The computer the player is using, or null.</summary>
    public Interactable computerInteractable;
    /// <summary>The phone call the player is on, or null.</summary>
    public TelephoneController.PhoneCall activeCall;
    public bool playerKOInProgress;
    public bool dirtyDeath;
    public bool isTrespassing;
    public bool illegalActionActive;
    /// <summary>Whether the player is outside the law now (trespassing or acting illegally).</summary>
    public bool illegalStatus;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>
    /// Whether being in the room is trespassing: a forbidden room (its preset says so), or any room
    /// on a restricted floor without security clearance (the InterfaceSecurityLevel upgrade at 1),
    /// of an address that is not the player's home nor workplace, and for which the player holds
    /// no running guest pass. Trespassing gives escalation 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTrespassing(NewRoom room, out int trespassEscalation)
    {
        trespassEscalation = 0;
        var address = room?.gameLocation?.thisAsAddress;
        bool uncleared = address?.floor != null && address.floor.isEchelons
            && (UpgradeEffectController.Instance == null
                || UpgradeEffectController.Instance.GetUpgradeEffect(SyncDiskPreset.Effect.InterfaceSecurityLevel) < 1f);
        if (!uncleared && (room?.preset == null || !room.preset.forbidden)) return false;
        if (address != null)
        {
            if (home == address || job?.employer?.address == address) return false;
            var gameplay = GameplayController.Instance;
            float now = SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;
            if (gameplay != null && gameplay.guestPasses.TryGetValue(address, out var until) && until > now) return false;
        }
        trespassEscalation = 1;
        return true;
    }

    /// <summary>The host calls this after moving the player to another location.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGameLocationChange() { }

    /// <summary>The player is knocked out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerPlayerKO(bool dirty)
    {
        playerKOInProgress = true;
        dirtyDeath = dirty;
    }

    /// <summary>The player leaves the computer: it is no longer under the player's control.</summary>
    public void OnReturnFromUseComputer()
    {
        foreach (var computer in UnityEngine.Object.FindObjectsOfType<ComputerController>())
            if (computerInteractable != null && computer.ic?.interactable == computerInteractable) computer.playerControlled = false;
        computerInteractable = null;
    }
}

/// <summary>How a person looks, as a witness would put it.</summary>
public class Descriptors : Il2CppSystem.Object
{
    public enum Height { @short, average, tall }
    public enum Build { skinny, average, heavy }
    public enum HairColour { black, brown, blonde, red, grey }
    public enum HairStyle { bald, @short, @long }
    public enum EyeColour { brown, blue, green }

    public Height height = Height.average;
    public Build build = Build.average;
    public HairColour hairColourCategory;
    public HairStyle hairType;
    public EyeColour eyeColour;
}

/// <summary>A set of clothes; the outfit category says what they are worn for.</summary>
public class ClothesPreset : UnityEngine.ScriptableObject
{
    public enum OutfitCategory { casual, DetectiveOutfit, PatrolOutfit }
}

/// <summary>What a person is wearing.</summary>
public class CitizenOutfitController : UnityEngine.MonoBehaviour
{
    public CitizenOutfitController() { }
    public CitizenOutfitController(IntPtr ptr) : base(ptr) { }

    public ClothesPreset.OutfitCategory currentOutfit;
}
