/*
 * Loads the plugin: it exposes the logger and settings as static properties, installs the dialog
 * and model subsystems, applies the assembly's Harmony patches and routes stalled division cases
 * to task handling. It then registers the injected component types and creates a persistent hidden
 * object that carries the heartbeat component.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace DetectiveRoutine
{
    /// <summary>
    /// The plugin entry point.
    /// </summary>
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, "1.6.0")]
    [BepInDependency("Venomaus.SOD.Common", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("melvaro.citizencontact", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("DialogUIRework", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("m75partialprints", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("melvaro.loopsandwhorls", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BasePlugin
    {
        public static ManualLogSource Log { get; private set; }
        public static Settings Cfg { get; private set; }

        private Harmony _harmony;

        public override void Load()
        {
            // Set first so that the static Log is usable by every install step below.
            Log = base.Log;
            Cfg = new Settings(Config);

            Dialog.DialogRegistry.Install();

            // The Harmony instance is keyed by the plugin Guid, and PatchAll applies the
            // Harmony-attributed classes in this assembly.
            _harmony = new Harmony(PluginInfo.Guid);
            _harmony.PatchAll();

            Model.Divisions.Install();
            Model.EnforcerShifts.Install();
            Model.Warrants.Install();

            // Stalled division cases are handed to task handling.
            Model.DivisionCases.Stalled += Model.Tasks.OnStalled;

            InstallHeartbeat();

            Log.LogInfo($"{PluginInfo.Name} 1.6.0 loaded.");
        }

        /// <summary>
        /// Registers the injected types and creates the hidden, persistent
        /// object that carries the heartbeat component.
        /// </summary>
        private static void InstallHeartbeat()
        {
            // Registration must come before the AddComponent call below, because an IL2CPP
            // component type cannot be added until it is injected.
            ClassInjector.RegisterTypeInIl2Cpp<Effects.Heartbeat>();
            ClassInjector.RegisterTypeInIl2Cpp<Cruncher.WarrantsApp>();
            ClassInjector.RegisterTypeInIl2Cpp<Cruncher.ReportsApp>();
            ClassInjector.RegisterTypeInIl2Cpp<Cruncher.PrintsApp>();
            ClassInjector.RegisterTypeInIl2Cpp<Cruncher.RosterApp>();

            var go = new UnityEngine.GameObject(PluginInfo.Name + "Heartbeat");
            // Keeps the object alive across scene loads, and the hide flags keep it out of the
            // hierarchy and out of scene saves.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            go.AddComponent<Effects.Heartbeat>();
        }
    }
}
