// Stand-in for the game's interactables (Interactable, its preset and action sets, the creator that places them, their controller, the interior presets, the actions run on them, sounds): plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Anything in the world the player or a citizen can interact with: an item, a piece of
/// furniture's part, a lock, a phone, a person (<see cref="isActor"/>). It has an id, a preset,
/// an owner, a place (furniture spot or world position) and the actions it offers now.
/// </summary>
public class Interactable : Il2CppSystem.Object
{
    private static int _nextId = 1;

    public Interactable() { id = _nextId++; }

    public int id;
    public string name = "";
    public InteractablePreset preset;
    /// <summary>Whose it is.</summary>
    public Human belongsTo;
    public Human writer;
    public Human receiver;
    /// <summary>The person this is, for a person's interactable.</summary>
    public Actor isActor;
    /// <summary>The object behind it (a door for a door's lock...).</summary>
    public Il2CppSystem.Object objectRef;
    public Evidence evidence;

    // Where it is.
    public NewNode node;
    public Vector3 wPos;
    public Vector3 wEuler;
    public Transform parentTransform;
    /// <summary>The furniture it sits on or is part of, and the spot it takes there.</summary>
    public FurnitureLocation furnitureParent;
    public FurniturePreset.SubObject subObject;
    /// <summary>Who carries it, or null.</summary>
    public Human inInventory;

    public bool locked;
    /// <summary>On or off (a computer, a lamp...).</summary>
    public bool switchState;
    public bool isTrash;
    /// <summary>Taken out of the world.</summary>
    public bool removedFromWorld;
    /// <summary>The document tree it shows, when not the preset's.</summary>
    public string dds = "";
    /// <summary>The values it was made with.</summary>
    public Il2CppSystem.Collections.Generic.List<Passed> pv = new();

    /// <summary>A camera's frames, and the frames kept (printed).</summary>
    public Il2CppSystem.Collections.Generic.List<SceneRecorder.SceneCapture> cap = new();
    public Il2CppSystem.Collections.Generic.List<SceneRecorder.SceneCapture> sCap = new();

    /// <summary>The actions it offers now, one per key (see <see cref="UpdateCurrentActions"/>).</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<InteractablePreset.InteractionKey, InteractableCurrentAction> currentActions = new();
    public UsagePoint usagePoint;
    public SpeechController speechController;
    /// <summary>Dialog options offered when talking to it, by data key.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<Evidence.DataKey,
        Il2CppSystem.Collections.Generic.List<EvidenceWitness.DialogOption>> dialogOptions = new();

    /// <summary>What a value it was made with stands for.</summary>
    public enum PassedVarType { savedCaptureID }

    /// <summary>A value it was made with.</summary>
    public class Passed : Il2CppSystem.Object
    {
        public PassedVarType varType;
        public float value;
        public string str;

        public Passed(PassedVarType newVarType, float newValue, string newStr = null)
        {
            varType = newVarType;
            value = newValue;
            str = newStr;
        }
    }

    /// <summary>An action on offer: shown and usable or not.</summary>
    public class InteractableCurrentAction : Il2CppSystem.Object
    {
        public InteractablePreset.InteractionAction currentAction;
        public bool display = true;
        public bool enabled = true;
    }

    /// <summary>Where someone stands to use it, and who does, by slot.</summary>
    public class UsagePoint : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.Dictionary<int, Human> users = new();
    }

    /// <summary>Its own name, else its preset's.</summary>
    public string GetName()
    {
        if (!string.IsNullOrEmpty(name)) return name;
        return preset != null ? preset.presetName : "";
    }

    public Vector3 GetWorldPosition(bool useParent = true) => wPos;

    /// <summary>Rebuilds the actions on offer from the preset's action sets: the first action for each key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCurrentActions()
    {
        currentActions.Clear();
        var actions = preset?.GetActions(0);
        if (actions == null) return;
        foreach (var action in actions)
        {
            if (action == null || currentActions.ContainsKey(action.keyOverride)) continue;
            currentActions.Add(action.keyOverride,
                new InteractableCurrentAction { currentAction = action, display = true, enabled = true });
        }
    }

    public void MarkAsTrash(bool newVal, bool forceDespawn = false, float delay = 0f)
    {
        isTrash = newVal;
    }

    /// <summary>Offers the dialog option under the key.</summary>
    public EvidenceWitness.DialogOption AddDialogOption(Evidence.DataKey key, DialogPreset newPreset)
    {
        if (!dialogOptions.TryGetValue(key, out var list) || list == null)
        {
            list = new Il2CppSystem.Collections.Generic.List<EvidenceWitness.DialogOption>();
            dialogOptions[key] = list;
        }
        var option = new EvidenceWitness.DialogOption { preset = newPreset };
        list.Add(option);
        return option;
    }

    /// <summary>
    /// Someone uses one of its actions: the action of that name runs (a lockpick, talking, tape),
    /// and taking it puts it in their inventory.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInteraction(InteractablePreset.InteractionAction action, Actor who, bool allowDelays = true, float additionalDelay = 0f)
    {
        var actionName = action?.action != null ? action.action.name : action?.interactionName;
        if (actionName == null) return;
        var actions = ActionController.Instance ?? new ActionController();
        switch (actionName)
        {
            case "Lockpick": actions.Lockpick(this, node, who); break;
            case "TalkTo": actions.TalkTo(this, node, who); break;
            case "PutUpPoliceTape": actions.PutUpPoliceTape(this, node, who); break;
            case "PutUpStreetCrimeScene": actions.PutUpStreetCrimeScene(this, node, who); break;
            case "Take": SetInInventory(who?.TryCast<Human>()); break;
        }
    }

    /// <summary>Locks or unlocks it.</summary>
    public void SetLockedState(bool val, Actor interactor, bool playSound = true, bool forceUpdate = false)
    {
        locked = val;
    }

    /// <summary>Switches it on or off.</summary>
    public void SetSwitchState(bool val, Actor interactor, bool playSound = true, bool forceUpdate = false, bool instant = false)
    {
        switchState = val;
    }

    /// <summary>A lock is picked: it opens.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLockpick()
    {
        SetLockedState(false, null);
    }

    /// <summary>
    /// Puts it in the person's inventory (off the furniture it was on, out of anyone else's),
    /// or with null takes it out of whoever carries it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInInventory(Human newActor)
    {
        if (inInventory != null && (newActor == null || inInventory.Pointer != newActor.Pointer))
            inInventory.inventory.Remove(this);
        inInventory = newActor;
        if (newActor == null) return;
        if (furnitureParent != null)
        {
            furnitureParent.spawnedInteractables.Remove(this);
            furnitureParent = null;
            subObject = null;
        }
        if (!newActor.inventory.Contains(this)) newActor.inventory.Add(this);
    }

    /// <summary>Whether it may be deleted: not while someone carries it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSafeToDelete()
    {
        return inInventory == null;
    }

    /// <summary>Deletes it when it is safe to (or always, when forced): off its furniture, out of any inventory and out of the city's directory.</summary>
    public void SafeDelete(bool forceDelete = false)
    {
        if (!forceDelete && !IsSafeToDelete()) return;
        furnitureParent?.spawnedInteractables.Remove(this);
        furnitureParent?.integratedInteractables.Remove(this);
        inInventory?.inventory.Remove(this);
        inInventory = null;
        CityData.Instance?.savableInteractableDictionary.Remove(id);
        removedFromWorld = true;
    }
}

/// <summary>What an interactable is: its name, its action sets, where it can be put, what it spawns.</summary>
public class InteractablePreset : UnityEngine.ScriptableObject
{
    /// <summary>The key an action is on.</summary>
    public enum InteractionKey { none, primary, secondary, alternative }

    /// <summary>A special kind of object.</summary>
    public enum SpecialCase { none, hospitalBedTool }

    public string presetName = "";
    public SpecialCase specialCaseFlag;
    public Il2CppSystem.Collections.Generic.List<InteractableActionsPreset> actionsPreset = new();
    /// <summary>The classes of furniture spot it goes on, its second choices, and where it can be put down.</summary>
    public Il2CppSystem.Collections.Generic.List<SubObjectClassPreset> subObjectClasses = new();
    public Il2CppSystem.Collections.Generic.List<SubObjectClassPreset> backupClasses = new();
    public Il2CppSystem.Collections.Generic.List<SubObjectClassPreset> putDownPositions = new();
    /// <summary>For a murder weapon: what weapon it is.</summary>
    public MurderWeaponPreset weapon;
    /// <summary>The evidence an object of this preset comes with, or null.</summary>
    public EvidencePreset spawnEvidence;
    /// <summary>For a computer: apps it has besides the usual ones.</summary>
    public Il2CppSystem.Collections.Generic.List<CruncherAppPreset> additionalApps = new();

    /// <summary>Every action of its action sets, in order (the number picks nothing here).</summary>
    public Il2CppSystem.Collections.Generic.List<InteractionAction> GetActions(int lockedState = 0)
    {
        var all = new Il2CppSystem.Collections.Generic.List<InteractionAction>();
        foreach (var set in actionsPreset)
        {
            if (set?.actions == null) continue;
            foreach (var action in set.actions)
                if (action != null) all.Add(action);
        }
        return all;
    }

    /// <summary>An action on offer: what it is called, the action it runs, its key, sound and who may use it when.</summary>
    public class InteractionAction : Il2CppSystem.Object
    {
        public string interactionName = "";
        public AIActionPreset action;
        public bool useDefaultKeySetting = true;
        public InteractionKey keyOverride;
        public SpecialCase specialCase;
        public bool usableByAI = true;
        public float aiUsageDelay;
        public Il2CppSystem.Collections.Generic.List<SwitchState> effectSwitchStates = new();
        public Il2CppSystem.Collections.Generic.List<IfSwitchState> onlyActiveIf = new();
        public bool actionIsIllegal;
        public bool availableWhileIllegal = true;
        public bool availableWhileWitnessesToIllegal = true;
        public bool onlyAvailableToRestrainedWhileIllegal;
        public bool availableWhileLockedIn;
        public bool availableWhileJumping;
        public int actionCost;
        public bool useStrikethrough;
        public bool isHidingPlace;
        public AudioEvent soundEvent;
        public bool playOnTrigger;
    }

    /// <summary>A switch an action sets.</summary>
    public class SwitchState : Il2CppSystem.Object
    {
    }

    /// <summary>A switch an action needs.</summary>
    public class IfSwitchState : Il2CppSystem.Object
    {
    }
}

/// <summary>The evidence an interactable preset spawns: its document tree (by id).</summary>
public class EvidencePreset : UnityEngine.ScriptableObject
{
    public string ddsDocumentID = "";
}

/// <summary>What an interactable (a person, a phone...) is saying: speechActive while it speaks.</summary>
public class SpeechController : UnityEngine.MonoBehaviour
{
    public SpeechController() { }
    public SpeechController(IntPtr ptr) : base(ptr) { }

    public bool speechActive;
}

/// <summary>A set of actions an interactable preset offers; its name says which ("Inspectable"...).</summary>
public class InteractableActionsPreset : UnityEngine.ScriptableObject
{
    public Il2CppSystem.Collections.Generic.List<InteractablePreset.InteractionAction> actions = new();
}

/// <summary>A sound.</summary>
public class AudioEvent : UnityEngine.ScriptableObject
{
}

/// <summary>An interactable's object in the world.</summary>
public class InteractableController : UnityEngine.MonoBehaviour
{
    public InteractableController() { }
    public InteractableController(IntPtr ptr) : base(ptr) { }

    public Interactable interactable;
}

/// <summary>
/// Makes interactables: on a spot of a piece of furniture or at a world position. Each gets an id,
/// is listed in <see cref="CityData.savableInteractableDictionary"/>, and comes with its evidence
/// when its preset spawns some. Instance is set when it is made.
/// </summary>
public class InteractableCreator : UnityEngine.MonoBehaviour
{
    public static InteractableCreator Instance { get; private set; }

    public InteractableCreator() { Instance = this; }
    public InteractableCreator(IntPtr ptr) : base(ptr) { Instance = this; }

    /// <summary>An interactable on the furniture's spot (the spot's place on the furniture, else the furniture's node).</summary>
    public Interactable CreateFurnitureSpawnedInteractable(InteractablePreset preset, FurnitureLocation furniture,
        FurniturePreset.SubObject subObject, Human belongsTo, Human writer, Human receiver,
        Il2CppSystem.Collections.Generic.List<Interactable.Passed> passedVars, Il2CppSystem.Object passedObject,
        Interactable parentInteractable, string ddsOverride)
    {
        if (preset == null || furniture == null) return null;
        var made = Make(preset, belongsTo, writer, receiver, passedVars, passedObject, ddsOverride);
        made.furnitureParent = furniture;
        made.subObject = subObject;
        made.node = furniture.anchorNode;
        var surface = furniture.spawnedObject != null ? furniture.spawnedObject.transform : null;
        if (surface != null)
        {
            made.wPos = subObject != null ? surface.TransformPoint(subObject.localPos) : surface.position;
            made.wEuler = surface.eulerAngles;
        }
        else if (furniture.anchorNode != null)
        {
            made.wPos = furniture.anchorNode.position;
        }
        furniture.spawnedInteractables.Add(made);
        return made;
    }

    /// <summary>An interactable at the world position, on the node there.</summary>
    public Interactable CreateWorldInteractable(InteractablePreset preset, Human belongsTo, Human writer, Human receiver,
        Vector3 worldPosition, Vector3 worldEuler, Il2CppSystem.Collections.Generic.List<Interactable.Passed> passedVars,
        Il2CppSystem.Object passedObject, string ddsOverride)
    {
        if (preset == null) return null;
        var made = Make(preset, belongsTo, writer, receiver, passedVars, passedObject, ddsOverride);
        made.wPos = worldPosition;
        made.wEuler = worldEuler;
        var map = PathFinder.Instance?.nodeMap;
        if (map != null && CityData.Instance != null && map.TryGetValue(CityData.Instance.RealPosToNode(worldPosition), out var node))
            made.node = node;
        return made;
    }

    private static Interactable Make(InteractablePreset preset, Human belongsTo, Human writer, Human receiver,
        Il2CppSystem.Collections.Generic.List<Interactable.Passed> passedVars, Il2CppSystem.Object passedObject, string ddsOverride)
    {
        var made = new Interactable
        {
            preset = preset,
            name = preset.presetName ?? "",
            belongsTo = belongsTo,
            writer = writer,
            receiver = receiver,
            objectRef = passedObject,
            dds = ddsOverride ?? "",
        };
        if (passedVars != null)
            foreach (var p in passedVars)
                if (p != null) made.pv.Add(p);
        if (preset.spawnEvidence != null)
        {
            // A name placard's evidence is a name placard of whose it is, compiled as it is made.
            made.evidence = preset.spawnEvidence.name == "NamePlacard"
                ? new EvidenceNamePlacard("I" + made.id, made.name) { interactable = made, writer = writer, belongsTo = belongsTo }
                : new Evidence("I" + made.id, made.name) { interactable = made, writer = writer };
            var evidence = Toolbox.Instance?.evidenceDictionary;
            if (evidence != null) evidence[made.evidence.evID] = made.evidence;
            (made.evidence as EvidenceNamePlacard)?.Compile();
        }
        made.UpdateCurrentActions();
        CityData.Instance?.savableInteractableDictionary.Add(made.id, made);
        return made;
    }
}

/// <summary>The interactable presets the interiors use (a note, a camera frame's printout...). Instance is set when it is made.</summary>
public class InteriorControls : UnityEngine.MonoBehaviour
{
    public static InteriorControls Instance { get; private set; }

    public InteriorControls() { Instance = this; }
    public InteriorControls(IntPtr ptr) : base(ptr) { Instance = this; }

    public InteractablePreset note;
    public InteractablePreset surveillancePrintout;
}

/// <summary>
/// The actions run on an interactable (what, at which node, by whom): picking a lock opens it,
/// talking opens the dialog for the player, tape marks the place a crime scene. Instance is set when it is made.
/// </summary>
public class ActionController : UnityEngine.MonoBehaviour
{
    public static ActionController Instance { get; private set; }

    public ActionController() { Instance = this; }
    public ActionController(IntPtr ptr) : base(ptr) { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Lockpick(Interactable what, NewNode where, Actor who)
    {
        what?.OnLockpick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TalkTo(Interactable what, NewNode where, Actor who)
    {
        var ic = InteractionController.Instance;
        if (what == null || who == null || !who.isPlayer || ic == null) return;
        ic.talkingTo = what;
        ic.dialogMode = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PutUpPoliceTape(Interactable what, NewNode where, Actor who)
    {
        MarkCrimeScene(where, who);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PutUpStreetCrimeScene(Interactable what, NewNode where, Actor who)
    {
        MarkCrimeScene(where, who);
    }

    // The node's location, else where the one putting it up stands.
    private static void MarkCrimeScene(NewNode where, Actor who)
    {
        var location = where?.gameLocation ?? who?.TryCast<Human>()?.currentGameLocation;
        if (location != null) location.isCrimeScene = true;
    }
}
