// Stand-in for SOD.Common's plug-in class: its start.
//
// The host loads SOD.Common as an installed BepInEx plug-in before the plug-in that depends on it:
//     BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.LoadPlugin(typeof(SOD.Common.Plugin));
// That lists it under "Venomaus.SOD.Common" and calls Load, which applies SOD.Common's own Harmony
// patches (id "Venomaus.SOD.Common") on the game's DialogController: Start puts the registered
// dialog lines into the game's lists, TestSpecialCaseAvailability asks each line's logic whether it
// is shown, and ExecuteDialog runs each line's logic and gives its reply (Helpers/DialogObjects).
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SOD.Common
{
    [BepInPlugin(GUID, "SOD.Common", "1.0.0")]
    public class Plugin : BasePlugin
    {
        public const string GUID = "Venomaus.SOD.Common";

        internal static ManualLogSource Logger { get; private set; }

        private static Harmony _harmony;

        public override void Load()
        {
            Logger = Log;
            // Loading twice in one process patches once.
            if (_harmony != null) return;
            _harmony = new Harmony(GUID);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("SOD.Common loaded.");
        }
    }
}
