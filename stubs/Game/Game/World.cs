// Stand-in for the game's city: locations, addresses, rooms, nodes, doors, furniture, interactables, phones, cameras, city construction: plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;
using System.Collections.Generic;
using UnityEngine;

public class NewGameLocation : UnityEngine.MonoBehaviour
{
    public NewGameLocation() { }
    public NewGameLocation(IntPtr ptr) : base(ptr) { }
}

public class NewAddress : NewGameLocation
{
    public NewAddress() { }
    public NewAddress(IntPtr ptr) : base(ptr) { }
}

public class StreetController : NewGameLocation
{
    public StreetController() { }
    public StreetController(IntPtr ptr) : base(ptr) { }
}

public class NewRoom : UnityEngine.MonoBehaviour
{
    public NewRoom() { }
    public NewRoom(IntPtr ptr) : base(ptr) { }
}

public class NewBuilding : UnityEngine.MonoBehaviour
{
    public NewBuilding() { }
    public NewBuilding(IntPtr ptr) : base(ptr) { }
}

public class NewNode : Il2CppSystem.Object
{
}

public class NewDoor : UnityEngine.MonoBehaviour
{
    public NewDoor() { }
    public NewDoor(IntPtr ptr) : base(ptr) { }
}

public class FurnitureLocation : Il2CppSystem.Object
{
}

public class FurniturePreset : UnityEngine.ScriptableObject
{
}

public class FurnitureClass : UnityEngine.ScriptableObject
{
}

public class Interactable : Il2CppSystem.Object
{
}

public class InteractablePreset : UnityEngine.ScriptableObject
{
}

public class InteractableActionsPreset : UnityEngine.ScriptableObject
{
}

public class Telephone : Il2CppSystem.Object
{
}

public class TelephoneController : UnityEngine.MonoBehaviour
{
    public TelephoneController() { }
    public TelephoneController(IntPtr ptr) : base(ptr) { }
}

public class SceneRecorder : Il2CppSystem.Object
{
}

public class InteriorCreator : UnityEngine.MonoBehaviour
{
    public InteriorCreator() { }
    public InteriorCreator(IntPtr ptr) : base(ptr) { }
}

public class AddressPreset : UnityEngine.ScriptableObject
{
}

public class AudioEvent : UnityEngine.ScriptableObject
{
}

public class ActionController : UnityEngine.MonoBehaviour
{
    public ActionController() { }
    public ActionController(IntPtr ptr) : base(ptr) { }
}
