// Stand-in for Creature Discomforts' plug-in class: its start.
//
// The host loads it as an installed BepInEx plug-in:
//     BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.LoadPlugin(typeof(CreatureDiscomforts.CreatureDiscomfortsPlugin));
// That lists it under "CreatureDiscomforts" and calls Load. Its sleep hook (SleepHook) is static
// and works from the game's clock.
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace CreatureDiscomforts
{
    [BepInPlugin(GUID, "Creature Discomforts", "1.0.0")]
    public class CreatureDiscomfortsPlugin : BasePlugin
    {
        public const string GUID = "CreatureDiscomforts";

        public override void Load()
        {
            Log.LogInfo("Creature Discomforts loaded.");
        }
    }
}
