// Stand-in for SOD.Common's registered dialog line: its preset, the DDS message of its text and
// its replies.
using System;
using System.Collections.Generic;
using DDSSaveClasses;

namespace SOD.Common.Helpers.DialogObjects
{
    public sealed class DialogObject
    {
        internal DialogObject(string name, IDialogLogic logic) { Name = name; DialogLogic = logic; }

        public string Name { get; }
        public IDialogLogic DialogLogic { get; }
        /// <summary>The game's preset of the line; its msgID is the DDS message of the line's text.</summary>
        public DialogPreset Preset { get; internal set; }
        /// <summary>The block holding the line's text.</summary>
        public string BlockId { get; internal set; }
        public List<Response> Responses { get; } = new();

        /// <summary>The DDS messages of the line and its replies, put into Toolbox.allDDSMessages.</summary>
        internal readonly List<DDSMessageSave> Messages = new();

        /// <summary>One reply: its block (the text under "dds.blocks") and the preset's response it stands for.</summary>
        public sealed class Response
        {
            internal Response(string text, Func<string> textFunc, bool cancelText, bool removeOnAnswer)
            {
                Text = text;
                TextFunc = textFunc;
                CancelText = cancelText;
                RemoveOnAnswer = removeOnAnswer;
            }

            /// <summary>The fixed text, or null when the text is worked out when the reply is given.</summary>
            public string Text { get; }
            public Func<string> TextFunc { get; }
            /// <summary>When false, the player's line is said aloud before the reply.</summary>
            public bool CancelText { get; }
            /// <summary>When true, the line is taken off the citizen's options once answered.</summary>
            public bool RemoveOnAnswer { get; }
            public string BlockId { get; internal set; }
            public string MessageId { get; internal set; }
            public DialogPreset.DialogResponse ResponseInfo { get; internal set; }
        }
    }
}
