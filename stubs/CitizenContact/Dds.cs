// Stand-in for CitizenContact's DDS helpers: blocks (their text in the game's strings table under
// "dds.blocks"), messages (Toolbox.allDDSMessages) and vmail trees (Toolbox.allDDSTrees).
using System.Collections.Generic;
using DDSSaveClasses;
using SOD.Common.Lib;

namespace CitizenContact
{
    public static class Dds
    {
        /// <summary>True once the game's DDS lists are there to add to.</summary>
        public static bool Ready => Toolbox.Instance != null;

        /// <summary>A block of text. Name is taken and not used: the block is its text.</summary>
        public static void AddBlock(string id, string name, string text) => DdsStrings.AddOrUpdate("dds.blocks", id, text ?? "");

        /// <summary>A message made of the blocks given, each with its instance id, in order.</summary>
        public static DDSMessageSave AddMessage(string id, string name, IEnumerable<(string blockId, string instanceId)> blocks)
        {
            var message = new DDSMessageSave { id = id, name = name ?? "" };
            foreach (var (blockId, instanceId) in blocks)
                message.blocks.Add(new DDSBlockCondition { blockID = blockId, instanceID = instanceId });
            Toolbox.Instance.allDDSMessages[id] = message;
            return message;
        }

        /// <summary>A vmail tree of one message, which it starts with.</summary>
        public static DDSTreeSave AddVmailTree(string id, string name, string messageId, string instanceId)
        {
            var settings = new DDSMessageSettings { msgID = messageId, instanceID = instanceId };
            var tree = new DDSTreeSave { id = id, name = name ?? "", treeType = TreeType.vmail, startingMessage = instanceId };
            tree.messages.Add(settings);
            tree.messageRef[instanceId] = settings;
            Toolbox.Instance.allDDSTrees[id] = tree;
            return tree;
        }
    }
}
