// Stand-in for CitizenContact's vmail: a vmail sent is registered with the game's DDS lists (its
// sections as blocks, one message, one vmail tree) and lands in the recipient's inbox, Vmail.Inbox,
// where the host and tests read the player's vmails. The inbox is kept with each save (Plugin).
using System;
using System.Collections.Generic;
using System.Linq;

namespace CitizenContact
{
    public static class Vmail
    {
        /// <summary>A vmail received: who from, who to, its sections in order, and when.</summary>
        public sealed class Mail
        {
            public string TreeId { get; set; } = "";
            public int FromId { get; set; }
            public string FromName { get; set; } = "";
            public int ToId { get; set; }
            public string Label { get; set; } = "";
            public List<string> Sections { get; set; } = new();
            public float Time { get; set; }
        }

        /// <summary>Every vmail sent, oldest first.</summary>
        public static List<Mail> Inbox { get; internal set; } = new();

        /// <summary>
        /// Sends the sections, in order, from the sender to the recipient (the player when none is
        /// given). False when there is nobody to send to or from, nothing to say, or no game.
        /// </summary>
        public static bool Send(Human sender, List<string> sections, string label, Human recipient = null)
        {
            recipient ??= Player.Instance;
            if (sender == null || recipient == null || sections == null || sections.Count == 0 || !Dds.Ready) return false;
            var mail = new Mail
            {
                TreeId = "CC_Vmail_" + Guid.NewGuid().ToString("N"),
                FromId = sender.humanID,
                FromName = sender.GetCitizenName(),
                ToId = recipient.humanID,
                Label = label ?? "",
                Sections = sections.Select(s => s ?? "").ToList(),
                Time = SessionData.Instance != null ? SessionData.Instance.gameTime : 0f,
            };
            Register(mail);
            Inbox.Add(mail);
            return true;
        }

        /// <summary>Registers the vmail's blocks, message and tree with the game.</summary>
        internal static void Register(Mail mail)
        {
            if (!Dds.Ready) return;
            var blocks = new List<(string, string)>();
            for (int i = 0; i < mail.Sections.Count; i++)
            {
                string block = mail.TreeId + "_b" + i;
                Dds.AddBlock(block, mail.Label, mail.Sections[i]);
                blocks.Add((block, block + "_i"));
            }
            Dds.AddMessage(mail.TreeId + "_m", mail.Label, blocks);
            Dds.AddVmailTree(mail.TreeId, mail.Label, mail.TreeId + "_m", mail.TreeId + "_mi");
        }
    }
}
