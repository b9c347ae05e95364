// Stand-in for the game's citizen AI (NewAIController, its goals and actions, goal presets, RoutineControls): plain data and the plain obvious behaviour the plug-in's code calls; no game rules (nobody walks: a goal is data on the list).
using System;
using UnityEngine;

/// <summary>A person's AI: their goals, the one they pursue, and their state.</summary>
public class NewAIController : UnityEngine.MonoBehaviour
{
    public NewAIController() { }
    public NewAIController(IntPtr ptr) : base(ptr) { }

    public enum ReactionState { none, investigating }

    public Il2CppSystem.Collections.Generic.List<NewAIGoal> goals = new();
    public NewAIGoal currentGoal;
    public NewAIAction currentAction;
    public NewAIGoal patrolGoal;
    public NewGameLocation patrolLocation;

    public ReactionState reactionState;
    public bool persuit;
    public bool inCombat;
    public bool inFleeState;
    public bool restrained;
    /// <summary>Game hours the restraint has left.</summary>
    public float restrainTime;
    public bool ko;
    public bool isConvicted;

    public void SetRestrained(bool val, float time)
    {
        restrained = val;
        restrainTime = val ? time : 0f;
    }

    /// <summary>Adds a goal from the preset, at the preset's base priority; it becomes current when it outranks the current one.</summary>
    public NewAIGoal CreateNewGoal(AIGoalPreset newPreset, float newTrigerTime, float newDuration, NewNode newPassedNode,
        Interactable newPassedInteractable, NewGameLocation newPassedGameLocation, Human newPassedHuman, NewRoom newPassedRoom,
        int newPassedVar)
    {
        if (newPreset == null) return null;
        var goal = new NewAIGoal
        {
            aiController = this,
            preset = newPreset,
            priority = newPreset.basePriority,
            passedGameLocation = newPassedGameLocation,
        };
        goals.Add(goal);
        if (currentGoal == null || goal.priority > currentGoal.priority) currentGoal = goal;
        return goal;
    }

    /// <summary>A patrol goal to the location (from RoutineControls' patrol preset).</summary>
    public void Patrol(NewGameLocation location)
    {
        patrolLocation = location;
        var preset = RoutineControls.Instance != null ? RoutineControls.Instance.patrolGoal : null;
        if (preset != null) patrolGoal = CreateNewGoal(preset, 0f, 0f, null, null, location, null, null, 0);
    }

    /// <summary>Asked to come to the door; the stand-in's people do not walk, so nothing moves.</summary>
    public void AnswerDoor(NewDoor door, NewGameLocation behindDoor, Human answering) { }
}

/// <summary>One goal on a person's list.</summary>
public class NewAIGoal : Il2CppSystem.Object
{
    public NewAIController aiController;
    public AIGoalPreset preset;
    public float priority;
    public Il2CppSystem.Collections.Generic.List<NewAIAction> actions = new();
    /// <summary>Where the goal takes the person.</summary>
    public NewGameLocation passedGameLocation;

    /// <summary>The goal is done: it leaves the list.</summary>
    public void Complete() => Remove();

    /// <summary>Takes the goal off its person's list.</summary>
    public void Remove()
    {
        if (aiController == null) return;
        aiController.goals.Remove(this);
        if (aiController.currentGoal == this) aiController.currentGoal = null;
        if (aiController.patrolGoal == this) aiController.patrolGoal = null;
    }
}

/// <summary>One step of a goal.</summary>
public class NewAIAction : Il2CppSystem.Object
{
    public AIActionPreset preset;
    public bool forceRun;
}

/// <summary>What an action is (an interaction's action too: "TalkTo"...).</summary>
public class AIActionPreset : UnityEngine.ScriptableObject
{
    public string presetName = "";
}

/// <summary>What a goal is: its priority and how it behaves.</summary>
public class AIGoalPreset : UnityEngine.ScriptableObject
{
    public enum LocationOption { none, inById }

    public string presetName = "";
    public string category = "";
    public float basePriority;
    public Vector2 minMaxPriority;
    public float randomVariance;
    public LocationOption locationOption;
    public bool interuptable = true;
    public bool unteruptableByFollowingCategories;
    public bool useInteruptionThreshold;
    public float interuptionThreshold;
    public bool dontUpdateGoalPriorityWhileActive;
    public bool forcePriorityUpdateOnCreation;
    public bool allowTrespass;
    public bool cancelAfterTime;
    public float cancelAfter;
    public bool disableSave;
}

/// <summary>The game's routine goal presets. Instance is set when it is made.</summary>
public class RoutineControls : UnityEngine.MonoBehaviour
{
    public static RoutineControls Instance { get; private set; }

    public RoutineControls() { Instance = this; }
    public RoutineControls(IntPtr ptr) : base(ptr) { Instance = this; }

    public AIGoalPreset workGoal;
    public AIGoalPreset patrolGoal;
    public AIGoalPreset enforcerResponse;
    public AIGoalPreset awakenGoal;
}
