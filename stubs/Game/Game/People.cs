// Stand-in for the game's people, jobs, companies and session (Actor, Human, Citizen, Player, AI, occupations, companies, murders, session time): plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Actor : UnityEngine.MonoBehaviour
{
    public Actor() { }
    public Actor(IntPtr ptr) : base(ptr) { }
}

public class Human : Actor
{
    public Human() { }
    public Human(IntPtr ptr) : base(ptr) { }
}

public class Citizen : Human
{
    public Citizen() { }
    public Citizen(IntPtr ptr) : base(ptr) { }
}

public class Player : Human
{
    public Player() { }
    public Player(IntPtr ptr) : base(ptr) { }
}

public class NewAIController : UnityEngine.MonoBehaviour
{
    public NewAIController() { }
    public NewAIController(IntPtr ptr) : base(ptr) { }
}

public class NewAIGoal : Il2CppSystem.Object
{
}

public class AIGoalPreset : UnityEngine.ScriptableObject
{
}

public class Occupation : Il2CppSystem.Object
{
}

public class OccupationPreset : UnityEngine.ScriptableObject
{
}

public class Company : Il2CppSystem.Object
{
}

public class CompanyPreset : UnityEngine.ScriptableObject
{
}

public class CompanyStructurePreset : UnityEngine.ScriptableObject
{
}

public class CitizenCreator : UnityEngine.MonoBehaviour
{
    public CitizenCreator() { }
    public CitizenCreator(IntPtr ptr) : base(ptr) { }
}

public class MurderController : UnityEngine.MonoBehaviour
{
    public MurderController() { }
    public MurderController(IntPtr ptr) : base(ptr) { }
}

public class MurderWeaponPreset : UnityEngine.ScriptableObject
{
}

public class SessionData : UnityEngine.MonoBehaviour
{
    public SessionData() { }
    public SessionData(IntPtr ptr) : base(ptr) { }
}

public class Toolbox : UnityEngine.MonoBehaviour
{
    public Toolbox() { }
    public Toolbox(IntPtr ptr) : base(ptr) { }
}

public class GameplayController : UnityEngine.MonoBehaviour
{
    public GameplayController() { }
    public GameplayController(IntPtr ptr) : base(ptr) { }
}

public class StatusController : UnityEngine.MonoBehaviour
{
    public StatusController() { }
    public StatusController(IntPtr ptr) : base(ptr) { }
}

public class StatusPreset : UnityEngine.ScriptableObject
{
}

public class UpgradeEffectController : UnityEngine.MonoBehaviour
{
    public UpgradeEffectController() { }
    public UpgradeEffectController(IntPtr ptr) : base(ptr) { }
}

public class SyncDiskPreset : UnityEngine.ScriptableObject
{
}

public class Strings : UnityEngine.MonoBehaviour
{
    public Strings() { }
    public Strings(IntPtr ptr) : base(ptr) { }
}
