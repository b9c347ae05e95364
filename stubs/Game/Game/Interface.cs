// Stand-in for the game's dialogs, interface and input controllers (DialogController, DialogPreset, InteractionController, InterfaceController and its messages, InterfaceControls, the main menu, the map): plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Runs the dialog options the player picks.</summary>
public class DialogController : UnityEngine.MonoBehaviour
{
    public DialogController() { }
    public DialogController(IntPtr ptr) : base(ptr) { }

    public static DialogController Instance;

    /// <summary>Whether an option is forced to succeed or fail, or left to the game.</summary>
    public enum ForceSuccess { none, success, fail }

    /// <summary>What the dialog options said last: the option, who to, and whether it succeeded.</summary>
    public EvidenceWitness.DialogOption lastDialog;
    public Interactable lastSaysTo;
    public bool lastSuccess;
    /// <summary>The answer the last option got, or null.</summary>
    public DialogPreset.DialogResponse lastResponse;
    /// <summary>Every option executed, oldest first.</summary>
    public readonly List<EvidenceWitness.DialogOption> executed = new();
    /// <summary>How many times the medical fees were paid.</summary>
    public int medicalFeesPaid;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (Instance == null) Instance = this;
    }

    /// <summary>
    /// Runs the chosen option: it succeeds unless forced to fail; the answer given is the first
    /// of the preset's responses that matches the outcome, and a successful answer ties its keys
    /// on the evidence of whoever was asked. What was said is kept in lastDialog / executed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExecuteDialog(EvidenceWitness.DialogOption dialog, Interactable saysTo, NewNode where, Actor saidBy,
        ForceSuccess forceSuccess)
    {
        lastDialog = dialog;
        lastSaysTo = saysTo;
        lastSuccess = forceSuccess != ForceSuccess.fail;
        lastResponse = null;
        executed.Add(dialog);
        var responses = dialog?.preset?.responses;
        if (responses != null)
            foreach (var response in responses)
                if (response != null && response.isSuccessful == lastSuccess) { lastResponse = response; break; }
        if (lastSuccess && lastResponse?.tieKeys != null && lastResponse.tieKeys.Count > 0)
            saysTo?.isActor?.TryCast<Human>()?.evidenceEntry?.MergeDataKeys(lastResponse.tieKeys);
    }

    /// <summary>Whether a special-case dialog option is on offer; in the stand-in, it always is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestSpecialCaseAvailability(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        return preset != null;
    }

    /// <summary>The medical fees are paid at the hospital bed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PayMedicalFees(Citizen saysTo, Interactable saysToInteractable, NewNode where, Actor saidBy, bool success,
        NewRoom roomRef, SideJob jobRef)
    {
        medicalFeesPaid++;
    }
}

/// <summary>A dialog line: its name, the message it says, its answers and what it costs.</summary>
public class DialogPreset : UnityEngine.ScriptableObject
{
    public DialogPreset() { }
    public DialogPreset(IntPtr ptr) : base(ptr) { }

    public string presetName = "";
    /// <summary>The DDS message the line says (Toolbox.allDDSMessages).</summary>
    public string msgID = "";
    /// <summary>Place in the menu: higher is listed first.</summary>
    public int ranking;
    public int cost;
    /// <summary>The data key of the evidence the line is offered under.</summary>
    public Evidence.DataKey tiedToKey;
    /// <summary>A choice at the hospital bed.</summary>
    public bool hospitalDecisionOption;
    /// <summary>Whether saying it may fail.</summary>
    public bool useSuccessTest = true;
    public Il2CppSystem.Collections.Generic.List<DialogResponse> responses = new();

    /// <summary>One answer: whether it is the successful one, the message it says, and the evidence it ties.</summary>
    public class DialogResponse : Il2CppSystem.Object
    {
        public bool isSuccessful = true;
        public string ddsMessageID = "";
        public Il2CppSystem.Collections.Generic.List<Evidence.DataKey> tieKeys = new();
        public Il2CppSystem.Collections.Generic.List<Evidence.Discovery> applyDiscovery = new();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetCost(Actor talkingTo, Interactable saysTo)
    {
        return cost;
    }
}

/// <summary>What the player is looking at and talking to.</summary>
public class InteractionController : UnityEngine.MonoBehaviour
{
    public InteractionController() { }
    public InteractionController(IntPtr ptr) : base(ptr) { }

    public static InteractionController Instance;

    /// <summary>Who or what the player is in dialog with.</summary>
    public Interactable talkingTo;
    /// <summary>True while the dialog is over the phone.</summary>
    public bool isRemote;
    public bool dialogMode;
    public Interactable lockedInInteraction;
    public InteractableController currentLookingAtInteractable;
    /// <summary>How many times the cursor and the dialog menu were redrawn.</summary>
    public int cursorRedraws, dialogRefreshes;

    private void Awake() => Instance = this;

    /// <summary>The player looked at something else: the cursor is redrawn.</summary>
    public void OnPlayerLookAtInteractableChange()
    {
        DisplayInteractionCursor(currentLookingAtInteractable != null, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayInteractionCursor(bool display, bool forceUpdate = false)
    {
        cursorRedraws++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshDialogOptions()
    {
        dialogRefreshes++;
    }
}

/// <summary>The interface: game messages shown to the player, and the screen fade.</summary>
public class InterfaceController : UnityEngine.MonoBehaviour
{
    public InterfaceController() { }
    public InterfaceController(IntPtr ptr) : base(ptr) { }

    public static InterfaceController Instance;

    public enum GameMessageType { notification, DialogMessage }

    /// <summary>A message shown to the player.</summary>
    public class GameMessage : Il2CppSystem.Object
    {
        public GameMessageType messageType;
        public int numerical;
        public string message = "";
        public InterfaceControls.Icon icon;
        public float gameTime;
    }

    /// <summary>Every message shown to the player, oldest first.</summary>
    public readonly List<GameMessage> notifications = new();
    /// <summary>The screen fade: 0 clear, 1 black.</summary>
    public float fade;

    private void Awake() => Instance = this;

    public void NewGameMessage(GameMessageType newType, int newNumerical, string newMessage,
        InterfaceControls.Icon newIcon = InterfaceControls.Icon.info)
    {
        notifications.Add(new GameMessage
        {
            messageType = newType,
            numerical = newNumerical,
            message = newMessage ?? "",
            icon = newIcon,
            gameTime = SessionData.Instance != null ? SessionData.Instance.gameTime : 0f,
        });
    }

    /// <summary>Fades the screen to the given amount (the stand-in sets it at once).</summary>
    public void Fade(float amount, float time, bool unscaled)
    {
        fade = amount;
    }
}

/// <summary>The interface's settings and widgets.</summary>
public class InterfaceControls : UnityEngine.MonoBehaviour
{
    public InterfaceControls() { }
    public InterfaceControls(IntPtr ptr) : base(ptr) { }

    public static InterfaceControls Instance;

    /// <summary>The icons a game message can show.</summary>
    public enum Icon
    {
        info, answerPhone, arrow_right, BadReport, briefcase, caution, citizen, COMPLETE, cross, CYC, document,
        EMAIL, EMAIL_DISAPPROVED, ENFORCER, FILE, folder, HANDCUFFS, job, money, newspaperNotification, Paperwork,
        POLICE, Report, report, Search, sent, text, time, user_backgroundcheck, WANTED, WARRANT, X,
    }

    /// <summary>The text by the interaction cursor.</summary>
    public TMPro.TextMeshProUGUI interactionText;

    private void Awake() => Instance = this;
}

/// <summary>The main menu.</summary>
public class MainMenuController : UnityEngine.MonoBehaviour
{
    public MainMenuController() { }
    public MainMenuController(IntPtr ptr) : base(ptr) { }

    public static MainMenuController Instance;

    private void Awake() => Instance = this;

    /// <summary>The menu comes up once the game's assets are loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (Instance == null) Instance = this;
    }
}

/// <summary>The player's controls; they are read each frame while enableInput is on.</summary>
public class InputController : UnityEngine.MonoBehaviour
{
    public InputController() { }
    public InputController(IntPtr ptr) : base(ptr) { }

    public static InputController Instance;

    public bool enableInput = true;
    /// <summary>Frames in which the controls were read.</summary>
    public int framesRead;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (enableInput) framesRead++;
    }
}

/// <summary>The city map, with the player's plotted route.</summary>
public class MapController : UnityEngine.MonoBehaviour
{
    public MapController() { }
    public MapController(IntPtr ptr) : base(ptr) { }

    public static MapController Instance;

    /// <summary>Where the player's route leads, if one is plotted.</summary>
    public NewGameLocation playerRoute;

    private void Awake() => Instance = this;

    public void PlotPlayerRoute(NewGameLocation destination)
    {
        playerRoute = destination;
    }
}
