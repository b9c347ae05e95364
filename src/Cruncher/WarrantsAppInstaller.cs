using System;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using DetectiveRoutine.Cruncher.Retro;
using DetectiveRoutine.Model;
using HarmonyLib;
using SOD.Common.Lib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DetectiveRoutine.Cruncher;

/// <summary>
/// Adds Warrants, Reports Due, Forensics and Duty Roster to the office computers for Detectives.
///
/// Each one is a preset cloned from the GovDatabase CruncherAppPreset whose content is a copy
/// of the VMail app's inbox, stripped of the mail logic and given this mod's logic. The presets
/// are inserted right after GovDatabase in the additionalApps list of every cruncher preset and
/// are limited to the EnforcerOffice address.
/// </summary>
[HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.Start))]
public static class WarrantsAppInstaller
{
    // Identifiers of the items in the computer menu and their labels
    public const string AppName = "Warrants";
    public const string ReportsName = "Reports";
    public const string PrintsName = "Prints";
    public const string RosterName = "Roster";

    public const string WarrantsLabel = "Warrant Requests";
    public const string ReportsLabel = "Reports Due";
    public const string PrintsLabel = "Forensics";
    public const string RosterLabel = "Duty Roster";

    private static bool _done;

    [HarmonyPrefix]
    public static void Prefix()
    {
        // MainMenuController.Start can run more than once, but the presets must be cloned and
        // inserted only once, or each computer would list the apps again.
        if (_done)
        {
            return;
        }

        // The flag is set before installing, so a failing install is not retried on the next menu
        // start.
        _done = true;

        try
        {
            Install();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[cruncher] could not install the warrants app: {e}");
        }
    }

    private static void Install()
    {
        // Both lists are read from already loaded assets, so this must run after the game has
        // loaded its presets.
        var presets = Resources.FindObjectsOfTypeAll<CruncherAppPreset>();

        // The stock database icons are restyled in place first.
        try
        {
            AppIcons.RestyleVanilla(presets);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[cruncher] could not restyle the database icons: {e.Message}");
        }

        CruncherAppPreset govDatabaseVanilla =
            presets.FirstOrDefault(a => ((Object)a).name == "GovDatabase");
        // GovDatabase is the preset that is cloned; the content that is reworked below is VMail's inbox.
        CruncherAppPreset vmailVanilla = presets.FirstOrDefault(a => ((Object)a).name == "VMail");
        // Only the first content object of VMail is copied. A VMail preset with no content counts
        // as not found.
        GameObject sourceContent = vmailVanilla?.appContent != null && vmailVanilla.appContent.Count > 0
            ? vmailVanilla.appContent[0]
            : null;
        // Without either source, nothing is built and no computer is changed.
        if (govDatabaseVanilla == null || sourceContent == null)
        {
            Plugin.Log.LogWarning("[cruncher] GovDatabase or VMail app not found, no division apps");
            return;
        }

        // Each app is gated by the office address that GovDatabase is limited to.
        var enforcerOffice = new Il2CppSystem.Collections.Generic.List<AddressPreset>();
        // Only the EnforcerOffice entry is kept from GovDatabase's address list, so the new apps
        // never show at other addresses GovDatabase may allow.
        if (govDatabaseVanilla.onlyInAddresses != null)
        {
            Il2CppSystem.Collections.Generic.List<AddressPreset>.Enumerator addresses =
                govDatabaseVanilla.onlyInAddresses.GetEnumerator();
            while (addresses.MoveNext())
            {
                AddressPreset address = addresses.Current;
                if (address != null && ((Object)address).name == "EnforcerOffice")
                {
                    enforcerOffice.Add(address);
                }
            }
        }

        if (enforcerOffice.Count == 0)
        {
            Plugin.Log.LogWarning("[cruncher] EnforcerOffice address preset not found, no division apps");
            return;
        }

        // The clones are parented under an inactive object, so they stay inactive and their
        // components do not start until the computer shows them. DontDestroyOnLoad keeps them
        // alive across scene loads.
        var holder = new GameObject("DetectiveRoutineTemplates");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        ((Object)holder).hideFlags = HideFlags.HideAndDontSave;

        CruncherAppPreset warrants = MakeApp(
            govDatabaseVanilla, sourceContent, holder, enforcerOffice, AppName,
            addLogic: content => content.AddComponent<WarrantsApp>());

        CruncherAppPreset reports = MakeApp(
            govDatabaseVanilla, sourceContent, holder, enforcerOffice, ReportsName,
            addLogic: content => content.AddComponent<ReportsApp>());

        // Only when a prints database (Loops & Whorls or PartialPrints) is loaded
        CruncherAppPreset prints = Fingerprints.Loaded
            ? MakeApp(
                govDatabaseVanilla, sourceContent, holder, enforcerOffice, PrintsName,
                addLogic: content => content.AddComponent<PrintsApp>())
            : null;

        CruncherAppPreset roster = MakeApp(
            govDatabaseVanilla, sourceContent, holder, enforcerOffice, RosterName,
            addLogic: content => content.AddComponent<RosterApp>());

        // Insert into the cruncher computers, right after GovDatabase
        int placed = 0;
        foreach (InteractablePreset controller in Resources.FindObjectsOfTypeAll<InteractablePreset>())
        {
            Il2CppSystem.Collections.Generic.List<CruncherAppPreset> apps = controller.additionalApps;
            // Only presets named like Cruncher that already carry extra apps are changed.
            if (apps == null || apps.Count == 0 || !((Object)controller).name.Contains("Cruncher"))
            {
                continue;
            }

            // If GovDatabase is not in the list, FirstOrDefault gives 0, so the apps go after the
            // first entry instead.
            int db = Enumerable.Range(0, apps.Count)
                .FirstOrDefault(i => apps[i]?.name == "GovDatabase");
            // Clamping keeps the index within the valid range for Insert.
            int position = Math.Min(db + 1, apps.Count);
            // Every insert uses the same index, so the last one inserted ends up first. Inserting
            // in reverse leaves the order warrants, reports, prints, roster. For example, with
            // GovDatabase at index 2, the new apps fill indexes 3 to 6.
            apps.Insert(position, roster);
            if (prints != null)
            {
                apps.Insert(position, prints);
            }

            apps.Insert(position, reports);
            apps.Insert(position, warrants);
            placed++;
        }

        // The labels are registered here and again before every desktop setup.
        Label();

        Plugin.Log.LogInfo(
            $"[cruncher] warrants, reports, {(prints != null ? "prints, " : "")}roster apps installed " +
            $"on {placed} computer presets (EnforcerOffice only)");
    }

    /// <summary>
    /// One app: the inbox content of VMail, plus the given logic, in a copy of the source preset
    /// limited to the given offices.
    /// </summary>
    private static CruncherAppPreset MakeApp(
        CruncherAppPreset source,
        GameObject sourceContent,
        GameObject holder,
        Il2CppSystem.Collections.Generic.List<AddressPreset> offices,
        string name,
        Action<GameObject> addLogic)
    {
        // The copy is made before its mail parts are removed, so the stock VMail content is left
        // untouched.
        GameObject app = Object.Instantiate(sourceContent, holder.transform);
        ((Object)app).name = name + "App";
        Rework(app);
        addLogic(app);

        var preset = Object.Instantiate(source);
        ((Object)preset).name = name;
        ((Object)preset).hideFlags = HideFlags.DontUnloadUnusedAsset;
        // A fresh list replaces the cloned GovDatabase content, so the app opens the reworked
        // inbox.
        preset.appContent = new Il2CppSystem.Collections.Generic.List<GameObject>();
        preset.appContent.Add(app);
        // All four presets share the one offices list object.
        preset.onlyInAddresses = offices;
        AppIcons.Apply(preset);
        return preset;
    }

    /// <summary>The computer menu items' labels.</summary>
    public static void Label()
    {
        // Menu keys are the lower-case app names, for example "warrants" maps to "Warrant
        // Requests".
        DdsStrings.AddOrUpdate("computer", AppName.ToLowerInvariant(), WarrantsLabel);
        DdsStrings.AddOrUpdate("computer", ReportsName.ToLowerInvariant(), ReportsLabel);
        DdsStrings.AddOrUpdate("computer", RosterName.ToLowerInvariant(), RosterLabel);
        // The Forensics label is only added when its app was built.
        if (Fingerprints.Loaded)
        {
            DdsStrings.AddOrUpdate("computer", PrintsName.ToLowerInvariant(), PrintsLabel);
        }
    }

    /// <summary>
    /// The VMail copy becomes this app's page: no auto-text sequences, no mail logic, and only
    /// its scroll buttons keep their stock click event.
    /// </summary>
    private static void Rework(GameObject content)
    {
        var mail = content.GetComponent<VMailApp>();
        if (mail != null)
        {
            // DestroyImmediate removes the mail behaviour at once, before addLogic attaches this
            // mod's component to the same object.
            Object.DestroyImmediate(mail);
        }

        // Passing true also finds the text sequences on inactive children.
        foreach (ComputerAutoTextController sequence in content.GetComponentsInChildren<ComputerAutoTextController>(true))
        {
            Object.DestroyImmediate(sequence);
        }

        foreach (Button button in content.GetComponentsInChildren<Button>(true))
        {
            // Buttons whose names start with "Scroll" keep their stock scrolling. Every other
            // button gets an empty click event, which the app's own logic can then fill.
            if (((Object)button).name.StartsWith("Scroll"))
            {
                continue;
            }

            button.onClick = new Button.ButtonClickedEvent();
        }
    }

    /// <summary>
    /// Before the desktop is set up: registers the menu labels again and makes sure the
    /// database icons are kept.
    /// </summary>
    [HarmonyPatch(typeof(DesktopApp), nameof(DesktopApp.OnSetup))]
    public static class DesktopLabel
    {
        [HarmonyPrefix]
        public static void Prefix()
        {
            // The two steps are wrapped separately, so a failing label does not stop the icons
            // being kept, and neither stops the desktop setup.
            try
            {
                WarrantsAppInstaller.Label();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[cruncher] could not label the warrants app: {e.Message}");
            }

            try
            {
                AppIcons.EnsureVanilla();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[cruncher] could not keep the database icons: {e.Message}");
            }
        }
    }
}
