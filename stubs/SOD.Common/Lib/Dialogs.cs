// Stand-in for SOD.Common's dialog helpers: building and registering dialog lines, the list of
// lines registered, and a citizen saying something aloud (a dialog message under their name in
// InterfaceController.Instance.notifications).
using System.Collections.Generic;
using SOD.Common.Helpers.DialogObjects;

namespace SOD.Common.Lib
{
    public static class Dialogs
    {
        internal static readonly List<DialogObject> Known = new();

        /// <summary>Every line registered, in the order registered (a List underneath).</summary>
        public static IReadOnlyList<DialogObject> KnownModDialogs => Known;

        /// <summary>Starts a line; CreateAndRegister makes and registers it.</summary>
        public static DialogBuilder Builder(string name) => new DialogBuilder(name);

        /// <summary>The citizen says the text aloud. Interrupt is taken and not used.</summary>
        public static void Speak(Citizen citizen, string text, bool interrupt = true)
        {
            if (citizen == null || string.IsNullOrEmpty(text)) return;
            InterfaceController.Instance?.NewGameMessage(InterfaceController.GameMessageType.DialogMessage, 0,
                Said(citizen, text), InterfaceControls.Icon.citizen);
        }

        /// <summary>"Name: text", as speech is shown.</summary>
        internal static string Said(Human who, string text)
        {
            string name = who?.GetCitizenName();
            return (string.IsNullOrEmpty(name) ? "?" : name) + ": " + text;
        }
    }
}
