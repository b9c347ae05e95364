// Stand-in for SOD.Common's dialog line builder: text, logic, replies and preset changes, then
// CreateAndRegister makes the preset, its DDS messages and strings, and registers the line.
using System;
using System.Collections.Generic;
using DDSSaveClasses;
using SOD.Common.Lib;

namespace SOD.Common.Helpers.DialogObjects
{
    /// <summary>
    /// Builder settings collect until CreateAndRegister, which gives the line, each reply message
    /// and each DDS block a fresh GUID on every call, and runs the ModifyDialogOptions actions only
    /// after every reply is on the preset, so a modifier sees all of them.
    /// </summary>
    public sealed class DialogBuilder
    {
        private readonly string _name;
        private string _text = "";
        private IDialogLogic _logic;
        private readonly List<DialogObject.Response> _responses = new();
        private readonly List<Action<DialogPreset>> _modify = new();

        internal DialogBuilder(string name) { _name = name; }

        public DialogBuilder SetText(string text) { _text = text ?? ""; return this; }

        public DialogBuilder SetDialogLogic(IDialogLogic logic) { _logic = logic; return this; }

        public DialogBuilder AddResponse(string text, bool cancelText = false, bool removeOnAnswer = false)
        {
            _responses.Add(new DialogObject.Response(text ?? "", null, cancelText, removeOnAnswer));
            return this;
        }

        /// <summary>A reply whose text is worked out each time it is given.</summary>
        public DialogBuilder AddResponse(Func<string> text, bool cancelText = false, bool removeOnAnswer = false)
        {
            _responses.Add(new DialogObject.Response(null, text, cancelText, removeOnAnswer));
            return this;
        }

        public DialogBuilder ModifyDialogOptions(Action<DialogPreset> modify)
        {
            if (modify != null) _modify.Add(modify);
            return this;
        }

        public DialogObject CreateAndRegister()
        {
            var line = new DialogObject(_name, _logic);
            var preset = new DialogPreset { name = _name, presetName = _name, msgID = NewId() };
            line.BlockId = NewId();
            line.Messages.Add(Message(preset.msgID, _name, line.BlockId));
            DdsStrings.AddOrUpdate("dds.blocks", line.BlockId, _text);

            for (int i = 0; i < _responses.Count; i++)
            {
                var r = _responses[i];
                r.MessageId = NewId();
                r.BlockId = NewId();
                line.Messages.Add(Message(r.MessageId, _name + "_response" + i, r.BlockId));
                // A fixed text is written now; a worked-out one when the reply is given.
                DdsStrings.AddOrUpdate("dds.blocks", r.BlockId, r.Text ?? "");
                r.ResponseInfo = new DialogPreset.DialogResponse { isSuccessful = true, ddsMessageID = r.MessageId };
                preset.responses.Add(r.ResponseInfo);
                line.Responses.Add(r);
            }

            foreach (var modify in _modify) modify(preset);
            line.Preset = preset;

            Dialogs.Known.Add(line);
            DialogObjects.Install(line);
            return line;
        }

        private static string NewId() => Guid.NewGuid().ToString();

        private static DDSMessageSave Message(string id, string name, string blockId)
        {
            var message = new DDSMessageSave { id = id, name = name };
            message.blocks.Add(new DDSBlockCondition { blockID = blockId, instanceID = NewId() });
            return message;
        }
    }
}
