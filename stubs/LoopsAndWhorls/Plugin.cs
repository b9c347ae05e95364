// Stand-in for Loops & Whorls' plug-in class: its start.
//
// The host loads it as an installed BepInEx plug-in:
//     BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.LoadPlugin(typeof(LoopsAndWhorls.LoopsAndWhorlsPlugin));
// That lists it under "melvaro.loopsandwhorls" and calls Load, after which PrintsApi is Ready.
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace LoopsAndWhorls
{
    [BepInPlugin(GUID, "Loops & Whorls", "1.0.0")]
    public class LoopsAndWhorlsPlugin : BasePlugin
    {
        public const string GUID = "melvaro.loopsandwhorls";

        public override void Load()
        {
            PrintsApi.Loaded = true;
            Log.LogInfo("Loops & Whorls loaded.");
        }
    }
}
