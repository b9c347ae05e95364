// Stand-in for the game's cruncher (in-game computer) and its apps (ComputerController, CruncherAppPreset, CruncherAppContent and the login, desktop, database and vmail apps, the OS list widget and UI parts): plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A cruncher: the computer an interactable stands for, who is logged in, and the app open on
/// it. An app opens by copying the preset's content and calling Setup on its app content.
/// </summary>
public class ComputerController : UnityEngine.MonoBehaviour
{
    public ComputerController() { }
    public ComputerController(IntPtr ptr) : base(ptr) { }

    /// <summary>The computer's interactable.</summary>
    public InteractableController ic;
    /// <summary>True while the player sits at it.</summary>
    public bool playerControlled;
    public Human loggedInAs;
    public CruncherAppPreset currentApp;
    /// <summary>The content of the open app.</summary>
    public GameObject currentAppContent;
    /// <summary>The apps opened, oldest first.</summary>
    public readonly List<CruncherAppPreset> appsOpened = new();

    public void SetLoggedIn(Human human)
    {
        loggedInAs = human;
    }

    /// <summary>Opens an app: its first content is copied under the computer and its app content set up.</summary>
    public void OpenApp(CruncherAppPreset app)
    {
        if (currentAppContent != null) Destroy(currentAppContent);
        currentApp = app;
        currentAppContent = null;
        if (app == null) return;
        appsOpened.Add(app);
        if (app.appContent == null || app.appContent.Count == 0 || app.appContent[0] == null) return;
        currentAppContent = Instantiate(app.appContent[0], transform);
        currentAppContent.SetActive(true);
        foreach (var content in currentAppContent.GetComponentsInChildren<CruncherAppContent>(true))
            content?.Setup(this);
    }

    /// <summary>Leaves the open app.</summary>
    public void OnAppExit()
    {
        if (currentAppContent != null) Destroy(currentAppContent);
        currentAppContent = null;
        currentApp = null;
    }
}

/// <summary>An app a cruncher can run: its screens, and where it is installed.</summary>
public class CruncherAppPreset : UnityEngine.ScriptableObject
{
    public CruncherAppPreset() { }
    public CruncherAppPreset(IntPtr ptr) : base(ptr) { }

    /// <summary>The app's screens; the first is the one opened.</summary>
    public Il2CppSystem.Collections.Generic.List<GameObject> appContent = new();
    /// <summary>When not empty, the app is installed only at these kinds of address.</summary>
    public Il2CppSystem.Collections.Generic.List<AddressPreset> onlyInAddresses = new();
    public bool alwaysInstalled;
    public bool companyOnly;
    public bool onlyIfOwner;
    public bool onlyIfResidential;
    public Il2CppSystem.Collections.Generic.List<string> installationConditions = new();
    /// <summary>The icon the desktop shows for it.</summary>
    public Sprite desktopIcon;
}

/// <summary>The logic of an app's screen. Setup is given the computer, then OnSetup builds the screen.</summary>
public class CruncherAppContent : UnityEngine.MonoBehaviour
{
    public CruncherAppContent() { }
    public CruncherAppContent(IntPtr ptr) : base(ptr) { }

    public ComputerController controller;

    public virtual void Setup(ComputerController cc)
    {
        controller = cc;
        OnSetup();
    }

    public virtual void OnSetup() { }

    /// <summary>The app's print button was pressed.</summary>
    public virtual void PrintButton() { }
}

/// <summary>The login screen: pick a user, and their code is entered.</summary>
public class ComputerLogin : CruncherAppContent
{
    public ComputerLogin() { }
    public ComputerLogin(IntPtr ptr) : base(ptr) { }

    public ComputerOSMultiSelect loginSelection;
    /// <summary>True while a code is being entered.</summary>
    public bool inputCodeActive;
    public Il2CppSystem.Collections.Generic.List<int> enteredCode;
    /// <summary>Who can log in here; the host lists them.</summary>
    public Il2CppSystem.Collections.Generic.List<Human> users = new();

    /// <summary>Lists the users to pick from.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnSetup()
    {
        if (loginSelection == null) loginSelection = ComputerOSMultiSelect.Make(transform, "LoginSelection");
        loginSelection.Setup(controller);
        var options = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
        foreach (var user in users)
            if (user != null)
                options.Add(new ComputerOSMultiSelect.OSMultiOption { text = user.GetCitizenName(), human = user });
        loginSelection.UpdateElements(options);
    }

    /// <summary>A user was picked from the list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewUserSelected()
    {
        enteredCode = null;
    }

    /// <summary>The picked user's code is entered: they are logged in and the login screen left.</summary>
    public void OnInputCode(Il2CppSystem.Collections.Generic.List<int> code, float delay)
    {
        inputCodeActive = true;
        enteredCode = code;
        var human = loginSelection?.selected?.option?.human;
        inputCodeActive = false;
        if (human == null || controller == null) return;
        controller.SetLoggedIn(human);
        controller.OnAppExit();
    }
}

/// <summary>One icon on the desktop.</summary>
public class ComputerDesktopIcon : UnityEngine.MonoBehaviour
{
    public ComputerDesktopIcon() { }
    public ComputerDesktopIcon(IntPtr ptr) : base(ptr) { }

    public CruncherAppPreset app;
    public RectTransform rect;
    public TMPro.TextMeshProUGUI iconText;
}

/// <summary>The desktop: one icon for each app installed on the computer.</summary>
public class DesktopApp : CruncherAppContent
{
    public DesktopApp() { }
    public DesktopApp(IntPtr ptr) : base(ptr) { }

    public GameObject desktopIconPrefab;
    public Il2CppSystem.Collections.Generic.List<ComputerDesktopIcon> spawnedIcons = new();

    /// <summary>
    /// Lays out an icon for each app of the computer's preset that may be installed at its
    /// address (an app limited to some kinds of address shows only there), labelled from the
    /// game's texts.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnSetup()
    {
        foreach (var old in spawnedIcons)
            if (old != null) Destroy(old.gameObject);
        spawnedIcons.Clear();
        var interactable = controller?.ic?.interactable;
        var apps = interactable?.preset?.additionalApps;
        if (apps == null) return;
        var here = interactable.node?.gameLocation?.thisAsAddress?.addressPreset;
        foreach (var app in apps)
        {
            if (app == null) continue;
            if (app.onlyInAddresses != null && app.onlyInAddresses.Count > 0 && (here == null || !app.onlyInAddresses.Contains(here)))
                continue;
            var go = desktopIconPrefab != null ? Instantiate(desktopIconPrefab, transform) : new GameObject("DesktopIcon");
            if (desktopIconPrefab == null) go.transform.SetParent(transform);
            go.SetActive(true);
            var icon = go.GetComponent<ComputerDesktopIcon>() ?? go.AddComponent<ComputerDesktopIcon>();
            icon.app = app;
            if (icon.rect == null) icon.rect = go.GetComponent<RectTransform>() ?? go.AddComponent<RectTransform>();
            if (icon.iconText == null) icon.iconText = go.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            // Labelled with the app's text under "computer" (its name in lower case), else its name.
            var label = Strings.Get("computer", app.name?.ToLowerInvariant());
            if (icon.iconText != null) icon.iconText.text = label.Length > 0 ? label : app.name;
            spawnedIcons.Add(icon);
        }
    }
}

/// <summary>The citizen database: search by name, pick a card.</summary>
public class DatabaseApp : CruncherAppContent
{
    public DatabaseApp() { }
    public DatabaseApp(IntPtr ptr) : base(ptr) { }

    /// <summary>Whose cards the database holds: the whole city's or the business's own.</summary>
    public enum CitizenPool { poolAll, poolEnterprise }

    public CitizenPool citizenPool;
    public ComputerOSMultiSelect list;
    public string searchString = "";
    public Human selectedHuman;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnSetup()
    {
        if (list == null) list = ComputerOSMultiSelect.Make(transform, "List");
        list.Setup(controller);
        UpdateSearch();
    }

    /// <summary>Lists the pool's citizens whose name holds the search text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSearch()
    {
        if (list == null) return;
        var options = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
        var search = (searchString ?? "").Trim();
        var directory = CityData.Instance?.citizenDirectory;
        if (directory != null && search.Length > 0)
        {
            var here = controller?.ic?.interactable?.node?.gameLocation?.thisAsAddress;
            foreach (var citizen in directory)
            {
                if (citizen == null) continue;
                if (citizenPool == CitizenPool.poolEnterprise && (here == null || citizen.job?.employer?.address != here)) continue;
                var name = citizen.GetCitizenName() ?? "";
                if (name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                options.Add(new ComputerOSMultiSelect.OSMultiOption { text = name, human = citizen });
            }
        }
        list.UpdateElements(options);
    }

    /// <summary>Shows the card of the citizen picked in the list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSelected()
    {
        selectedHuman = list?.selected?.option?.human;
    }
}

/// <summary>The vmail inbox app.</summary>
public class VMailApp : CruncherAppContent
{
    public VMailApp() { }
    public VMailApp(IntPtr ptr) : base(ptr) { }
}

/// <summary>The OS list widget: options shown as elements, one of them selected.</summary>
public class ComputerOSMultiSelect : UnityEngine.MonoBehaviour
{
    public ComputerOSMultiSelect() { }
    public ComputerOSMultiSelect(IntPtr ptr) : base(ptr) { }

    /// <summary>One entry of the list: its text and, for a list of people, the person.</summary>
    public class OSMultiOption : Il2CppSystem.Object
    {
        public string text = "";
        public Human human;
    }

    public ComputerController controller;
    /// <summary>What each element is made from.</summary>
    public GameObject elementPrefab;
    public Il2CppSystem.Collections.Generic.List<OSMultiOption> allOptions = new();
    /// <summary>The elements on screen, one per option.</summary>
    public Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelectElement> options = new();
    public ComputerOSMultiSelectElement selected;

    /// <summary>A list widget on a new child object.</summary>
    internal static ComputerOSMultiSelect Make(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        return go.AddComponent<ComputerOSMultiSelect>();
    }

    public void Setup(ComputerController cc)
    {
        controller = cc;
    }

    /// <summary>Shows the given options, one element each; the selection stays on the same option if it is still listed, else the first.</summary>
    public void UpdateElements(Il2CppSystem.Collections.Generic.List<OSMultiOption> newOptions)
    {
        var was = selected?.option;
        foreach (var old in options)
            if (old != null) Destroy(old.gameObject);
        options.Clear();
        allOptions = new Il2CppSystem.Collections.Generic.List<OSMultiOption>();
        selected = null;
        if (newOptions == null) return;
        foreach (var option in newOptions)
        {
            if (option == null) continue;
            allOptions.Add(option);
            var element = ComputerOSMultiSelectElement.Make(this, option);
            options.Add(element);
            if (option == was) selected = element;
        }
        if (selected == null && options.Count > 0) selected = options[0];
    }
}

/// <summary>One element of the OS list widget: the option and its two lines of text.</summary>
public class ComputerOSMultiSelectElement : UnityEngine.MonoBehaviour
{
    public ComputerOSMultiSelectElement() { }
    public ComputerOSMultiSelectElement(IntPtr ptr) : base(ptr) { }

    public ComputerOSMultiSelect.OSMultiOption option;
    public TMPro.TextMeshProUGUI elementText;
    public TMPro.TextMeshProUGUI elementText2;

    internal static ComputerOSMultiSelectElement Make(ComputerOSMultiSelect list, ComputerOSMultiSelect.OSMultiOption option)
    {
        GameObject go;
        if (list.elementPrefab != null)
        {
            go = Instantiate(list.elementPrefab, list.transform);
            go.SetActive(true);
        }
        else
        {
            go = new GameObject("Element");
            go.transform.SetParent(list.transform);
        }
        var element = go.GetComponent<ComputerOSMultiSelectElement>() ?? go.AddComponent<ComputerOSMultiSelectElement>();
        element.option = option;
        if (element.elementText == null) element.elementText = Text(go, "Text");
        if (element.elementText2 == null) element.elementText2 = Text(go, "Text2");
        element.elementText.text = option.text;
        return element;
    }

    private static TMPro.TextMeshProUGUI Text(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go.AddComponent<TMPro.TextMeshProUGUI>();
    }
}

/// <summary>A part of the OS screen that plays the click sound of its button.</summary>
public class ComputerOSUIComponent : UnityEngine.MonoBehaviour
{
    public ComputerOSUIComponent() { }
    public ComputerOSUIComponent(IntPtr ptr) : base(ptr) { }

    public UnityEngine.UI.Button button;
    public AudioEvent sfx;
}

/// <summary>A text on the OS screen that types itself out.</summary>
public class ComputerAutoTextController : UnityEngine.MonoBehaviour
{
    public ComputerAutoTextController() { }
    public ComputerAutoTextController(IntPtr ptr) : base(ptr) { }
}
