// Stand-in for CitizenContact's plug-in class: its start.
//
// The host loads CitizenContact as an installed BepInEx plug-in, after SOD.Common and before the
// plug-in that depends on it:
//     BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.LoadPlugin(typeof(CitizenContact.Plugin));
// That lists it under "melvaro.citizencontact" and calls Load, which attaches a hidden component
// whose Update (run by the host's frames) rings the phones and walks the visits, and keeps the
// player's vmails (Vmail.Inbox) with each save through SOD.Common's save-game events.
using System;
using System.IO;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using SOD.Common.Helpers;
using SOD.Common.Lib;

namespace CitizenContact
{
    [BepInPlugin(GUID, "CitizenContact", "1.0.0")]
    [BepInDependency("Venomaus.SOD.Common")]
    public class Plugin : BasePlugin
    {
        public const string GUID = "melvaro.citizencontact";
        private const string VmailFile = "CitizenContact.vmail.json";

        internal static ManualLogSource Logger { get; private set; }

        private static bool _loaded;

        public override void Load()
        {
            Logger = Log;
            // Loading twice in one process attaches once.
            if (_loaded) return;
            _loaded = true;

            ClassInjector.RegisterTypeInIl2Cpp<Ticker>();
            var go = new UnityEngine.GameObject("CitizenContact");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            go.AddComponent<Ticker>();

            SaveGame.OnBeforeSave += (_, args) =>
                File.WriteAllText(SaveGame.GetSaveGameDataPath(args, VmailFile), JsonSerializer.Serialize(Vmail.Inbox));
            SaveGame.OnAfterLoad += (_, args) =>
            {
                Reset();
                string path = SaveGame.GetSaveGameDataPath(args, VmailFile);
                if (File.Exists(path)) Vmail.Inbox = JsonSerializer.Deserialize<System.Collections.Generic.List<Vmail.Mail>>(File.ReadAllText(path)) ?? new();
                foreach (var mail in Vmail.Inbox) Vmail.Register(mail);
            };
            SaveGame.OnBeforeNewGame += (_, _) => Reset();

            Log.LogInfo("CitizenContact loaded.");
        }

        /// <summary>Calls and visits stop, and the inbox empties.</summary>
        private static void Reset()
        {
            Phone.Reset();
            Approach.Reset();
            Vmail.Inbox = new();
        }
    }

    /// <summary>The hidden component that moves the phones and visits on each frame.</summary>
    public class Ticker : UnityEngine.MonoBehaviour
    {
        public Ticker(IntPtr ptr) : base(ptr) { }

        private void Update()
        {
            Phone.Tick();
            Approach.Tick();
        }
    }
}
