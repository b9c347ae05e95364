// Stand-in for the game's murders (MurderController, its murders, murder weapon presets): plain data the plug-in's code reads; no game rules (nobody is killed by the stand-in).
using System;
using UnityEngine;

/// <summary>The city's murders and the killer behind them. Instance is set when it is made.</summary>
public class MurderController : UnityEngine.MonoBehaviour
{
    public static MurderController Instance { get; private set; }

    public MurderController() { Instance = this; }
    public MurderController(IntPtr ptr) : base(ptr) { Instance = this; }

    /// <summary>The killer the game has active now.</summary>
    public Human currentMurderer;
    /// <summary>The case opened for the current murders.</summary>
    public Case currentActiveCase;
    public Il2CppSystem.Collections.Generic.List<Murder> activeMurders = new();
    public Il2CppSystem.Collections.Generic.List<Murder> inactiveMurders = new();

    public enum MurderState { none, underway, done }

    /// <summary>One murder: who, by whom, where, with what.</summary>
    public class Murder : Il2CppSystem.Object
    {
        public int murderID;
        public Human victim;
        public Human murderer;
        public int victimID => victim != null ? victim.humanID : -1;
        public int murdererID => murderer != null ? murderer.humanID : -1;
        public NewGameLocation location;
        /// <summary>The weapon used; its weapon preset says what kind.</summary>
        public InteractablePreset weaponPreset;
        public MurderState state;
    }
}

/// <summary>What a murder weapon is.</summary>
public class MurderWeaponPreset : UnityEngine.ScriptableObject
{
    /// <summary>The first three are firearms.</summary>
    public enum WeaponType { handgun, rifle, shotgun, blade, blunt }

    public WeaponType type;
}
