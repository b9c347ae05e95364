// Stand-in for the game's dialogs, cases, evidence, interface and cruncher (computer) apps: plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DialogController : UnityEngine.MonoBehaviour
{
    public DialogController() { }
    public DialogController(IntPtr ptr) : base(ptr) { }
}

public class DialogPreset : UnityEngine.ScriptableObject
{
}

public class InteractionController : UnityEngine.MonoBehaviour
{
    public InteractionController() { }
    public InteractionController(IntPtr ptr) : base(ptr) { }
}

public class Case : Il2CppSystem.Object
{
}

public class SideJob : Il2CppSystem.Object
{
}

public class Evidence : Il2CppSystem.Object
{
}

public class EvidenceWitness : Evidence
{
}

public class EvidenceCitizen : EvidenceWitness
{
}

public class EvidenceNamePlacard : Evidence
{
}

public class EvidenceLocation : Evidence
{
}

public class EvidenceFingerprint : Evidence
{
}

public class InterfaceController : UnityEngine.MonoBehaviour
{
    public InterfaceController() { }
    public InterfaceController(IntPtr ptr) : base(ptr) { }
}

public class InterfaceControls : UnityEngine.MonoBehaviour
{
    public InterfaceControls() { }
    public InterfaceControls(IntPtr ptr) : base(ptr) { }
}

public class CruncherAppContent : UnityEngine.MonoBehaviour
{
    public CruncherAppContent() { }
    public CruncherAppContent(IntPtr ptr) : base(ptr) { }
}

public class ComputerController : UnityEngine.MonoBehaviour
{
    public ComputerController() { }
    public ComputerController(IntPtr ptr) : base(ptr) { }
}

public class ComputerLogin : CruncherAppContent
{
    public ComputerLogin() { }
    public ComputerLogin(IntPtr ptr) : base(ptr) { }
}

public class DesktopApp : CruncherAppContent
{
    public DesktopApp() { }
    public DesktopApp(IntPtr ptr) : base(ptr) { }
}

public class DatabaseApp : CruncherAppContent
{
    public DatabaseApp() { }
    public DatabaseApp(IntPtr ptr) : base(ptr) { }
}

public class VMailApp : CruncherAppContent
{
    public VMailApp() { }
    public VMailApp(IntPtr ptr) : base(ptr) { }
}

public class ComputerOSMultiSelect : UnityEngine.MonoBehaviour
{
    public ComputerOSMultiSelect() { }
    public ComputerOSMultiSelect(IntPtr ptr) : base(ptr) { }
}

public class ComputerOSMultiSelectElement : UnityEngine.MonoBehaviour
{
    public ComputerOSMultiSelectElement() { }
    public ComputerOSMultiSelectElement(IntPtr ptr) : base(ptr) { }
}

public class ComputerOSUIComponent : UnityEngine.MonoBehaviour
{
    public ComputerOSUIComponent() { }
    public ComputerOSUIComponent(IntPtr ptr) : base(ptr) { }
}

public class ComputerAutoTextController : UnityEngine.MonoBehaviour
{
    public ComputerAutoTextController() { }
    public ComputerAutoTextController(IntPtr ptr) : base(ptr) { }
}

public class CruncherAppPreset : UnityEngine.ScriptableObject
{
}

public class MainMenuController : UnityEngine.MonoBehaviour
{
    public MainMenuController() { }
    public MainMenuController(IntPtr ptr) : base(ptr) { }
}

public class InputController : UnityEngine.MonoBehaviour
{
    public InputController() { }
    public InputController(IntPtr ptr) : base(ptr) { }
}

public class InputFieldController : UnityEngine.MonoBehaviour
{
    public InputFieldController() { }
    public InputFieldController(IntPtr ptr) : base(ptr) { }
}

public class ResolveController : UnityEngine.MonoBehaviour
{
    public ResolveController() { }
    public ResolveController(IntPtr ptr) : base(ptr) { }
}

public class CasePanelController : UnityEngine.MonoBehaviour
{
    public CasePanelController() { }
    public CasePanelController(IntPtr ptr) : base(ptr) { }
}
