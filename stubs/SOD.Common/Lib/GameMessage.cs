// Stand-in for SOD.Common's game messages: a broadcast and the player's own speech both land in the
// game's message list (InterfaceController.Instance.notifications), where the host and tests read
// them.
using UnityEngine;

namespace SOD.Common.Lib
{
    public static class GameMessage
    {
        /// <summary>Shows a message to the player. The colour and delay are taken and not used.</summary>
        public static void Broadcast(string message,
            InterfaceController.GameMessageType messageType = InterfaceController.GameMessageType.notification,
            InterfaceControls.Icon icon = default, Color? colour = null, float delay = 0f)
        {
            InterfaceController.Instance?.NewGameMessage(messageType, 0, message, icon);
        }

        /// <summary>Something the player says aloud: shown as a dialog message under the player's name.</summary>
        public static void ShowPlayerSpeech(string message, float duration, bool interrupt)
        {
            InterfaceController.Instance?.NewGameMessage(InterfaceController.GameMessageType.DialogMessage, 0,
                Dialogs.Said(Player.Instance, message), InterfaceControls.Icon.citizen);
        }
    }
}
