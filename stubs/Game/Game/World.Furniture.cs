// Stand-in for the game's furniture (a placed piece of furniture, its preset with the spots things go on, ownership classes, spot classes): plain data; no game rules.
using System;
using UnityEngine;

/// <summary>
/// A piece of furniture placed in a room: its model, the node it stands on, the objects built
/// into it and the objects spawned on its spots.
/// </summary>
public class FurnitureLocation : Il2CppSystem.Object
{
    private static int _nextId = 1;

    public FurnitureLocation() { id = _nextId++; }

    public int id;
    /// <summary>The model; its name says which ("DeskA", "EmployeePhotoBoard"...).</summary>
    public FurniturePreset furniture;
    public NewNode anchorNode;
    /// <summary>The furniture's object in the world, or null.</summary>
    public GameObject spawnedObject;
    /// <summary>The interactables that are part of it (a desk's work spot, a computer...).</summary>
    public Il2CppSystem.Collections.Generic.List<Interactable> integratedInteractables = new();
    /// <summary>The interactables put on its spots (a placard, a photo...).</summary>
    public Il2CppSystem.Collections.Generic.List<Interactable> spawnedInteractables = new();
}

/// <summary>A furniture model: whether it is somewhere to work, and the spots things can be put on.</summary>
public class FurniturePreset : UnityEngine.ScriptableObject
{
    public bool isWorkPosition;
    public Il2CppSystem.Collections.Generic.List<SubObject> subObjects = new();

    /// <summary>A spot on the furniture, of a class of things, at a position relative to it.</summary>
    public class SubObject : Il2CppSystem.Object
    {
        public SubObjectClassPreset preset;
        public Vector3 localPos;
    }
}

/// <summary>A kind of furniture, and the kinds of ownership a piece can have.</summary>
public class FurnitureClass : UnityEngine.ScriptableObject
{
    public enum OwnershipClass { none, IndividualDesk, IndividualStorage }
}

/// <summary>A class of spot on furniture (what fits there); its name says which.</summary>
public class SubObjectClassPreset : UnityEngine.ScriptableObject
{
}
