// Stand-in for DialogUIRework's plug-in class: its start, and the one tabbed dialog UI it holds.
//
// The host loads it as an installed BepInEx plug-in:
//     BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.LoadPlugin(typeof(DialogUIRework.DialogUIReworkPlugin));
// That lists it under "DialogUIRework" and calls Load, which makes the tabbed UI (kept in the
// static field TabbedDialogUI) and patches the game's InteractionController.RefreshDialogOptions
// so every rebuild of the dialog menu sorts the options into tabs again.
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace DialogUIRework
{
    [BepInPlugin(GUID, "DialogUIRework", "1.0.0")]
    public class DialogUIReworkPlugin : BasePlugin
    {
        public const string GUID = "DialogUIRework";

        /// <summary>The tabbed dialog UI; null until Load.</summary>
        public static TabbedDialogUI TabbedDialogUI;

        private static Harmony _harmony;

        public override void Load()
        {
            TabbedDialogUI ??= new TabbedDialogUI();
            // Loading twice in one process patches once.
            if (_harmony != null) return;
            _harmony = new Harmony(GUID);
            _harmony.Patch(AccessTools.Method(typeof(InteractionController), nameof(InteractionController.RefreshDialogOptions)),
                postfix: new HarmonyMethod(typeof(DialogUIReworkPlugin), nameof(AfterRefresh)));
            Log.LogInfo("DialogUIRework loaded.");
        }

        /// <summary>The game rebuilt the dialog menu: the tabs are sorted again.</summary>
        private static void AfterRefresh() => TabbedDialogUI?.Rebuild();
    }
}
