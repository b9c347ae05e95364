// Stand-in for the game's dialogue/document save classes (DDSSaveClasses: trees of messages, messages made of blocks, blocks of text): plain data, as the game keeps them in Toolbox.allDDSTrees / allDDSMessages; no game rules.
using System;

namespace DDSSaveClasses
{
    /// <summary>What a tree of messages is for.</summary>
    public enum TreeType { Event, vmail }

    /// <summary>A tree of messages: a document, a vmail thread, a conversation.</summary>
    [Serializable]
    public class DDSTreeSave : Il2CppSystem.Object
    {
        public string id = "";
        public string name = "";
        public TreeType treeType;
        public float treeChance = 1f;
        /// <summary>The tree's messages, in order.</summary>
        public Il2CppSystem.Collections.Generic.List<DDSMessageSettings> messages = new();
        /// <summary>The instanceID of the message the tree starts with.</summary>
        public string startingMessage = "";
        /// <summary>The tree's messages by instanceID.</summary>
        public Il2CppSystem.Collections.Generic.Dictionary<string, DDSMessageSettings> messageRef = new();
    }

    /// <summary>A message as it stands in a tree: which message, and how it is shown.</summary>
    [Serializable]
    public class DDSMessageSettings : Il2CppSystem.Object
    {
        /// <summary>The message (Toolbox.allDDSMessages).</summary>
        public string msgID = "";
        /// <summary>This use of the message in its tree.</summary>
        public string instanceID = "";
        public bool isHandwriting;
    }

    /// <summary>A message: its blocks of text, in order.</summary>
    [Serializable]
    public class DDSMessageSave : Il2CppSystem.Object
    {
        public string id = "";
        public string name = "";
        public Il2CppSystem.Collections.Generic.List<DDSBlockCondition> blocks = new();
    }

    /// <summary>A block as it stands in a message.</summary>
    [Serializable]
    public class DDSBlockCondition : Il2CppSystem.Object
    {
        /// <summary>The block (its text is the "dds.blocks" string of this id).</summary>
        public string blockID = "";
        /// <summary>This use of the block in its message.</summary>
        public string instanceID = "";
    }

    /// <summary>A block of text; its words are the "dds.blocks" string of its id.</summary>
    [Serializable]
    public class DDSBlockSave : Il2CppSystem.Object
    {
        public string id = "";
        public string name = "";
    }
}
