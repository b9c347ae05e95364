// Stand-in for SOD.Common's game-side work on the registered dialog lines, done by Harmony patches
// on the game's DialogController (applied by Plugin.Load):
//   Start (postfix): every registered line's preset goes into Toolbox.allDialog and its DDS messages
//     into Toolbox.allDDSMessages (a line registered while the Toolbox is up goes in at once).
//   TestSpecialCaseAvailability (postfix): a registered line is on offer when its logic's
//     IsDialogShown says so.
//   ExecuteDialog: before it runs, the logic's ShouldDialogSucceedOverride may force success or
//     failure; after it, the player's line is said unless the reply cancels it, a worked-out reply
//     text is written to its block, OnDialogExecute runs, and on success the citizen says the first
//     reply (the text in its block, as any earlier patch may have rewritten it); a reply that goes
//     once answered takes the line off the citizen's options.
using System;
using System.Linq;
using HarmonyLib;
using SOD.Common.Lib;

namespace SOD.Common.Helpers.DialogObjects
{
    public static class DialogObjects
    {
        /// <summary>The registered line of this preset, or null.</summary>
        public static DialogObject Find(DialogPreset preset)
        {
            if ((object)preset == null) return null;
            foreach (var line in Dialogs.Known)
                if (line != null && (object)line.Preset != null && line.Preset.Pointer == preset.Pointer) return line;
            return null;
        }

        /// <summary>Puts the line's preset and DDS messages into the game's lists, if the game is up.</summary>
        internal static void Install(DialogObject line)
        {
            var toolbox = Toolbox.Instance;
            if (toolbox == null || line?.Preset == null) return;
            if (!toolbox.allDialog.Contains(line.Preset)) toolbox.allDialog.Add(line.Preset);
            foreach (var message in line.Messages) toolbox.allDDSMessages[message.id] = message;
        }

        private static Citizen CitizenOf(Interactable saysTo)
            => saysTo?.isActor?.TryCast<Citizen>() ?? InteractionController.Instance?.talkingTo?.isActor?.TryCast<Citizen>();

        private static void Report(DialogObject line, string what, Exception e)
            => Plugin.Logger?.LogError($"[dialog] {line.Name}: {what} failed: {e}");

        [HarmonyPatch(typeof(DialogController), nameof(DialogController.Start))]
        internal static class OnStart
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                foreach (var line in Dialogs.Known.ToList()) Install(line);
            }
        }

        [HarmonyPatch(typeof(DialogController), nameof(DialogController.TestSpecialCaseAvailability))]
        internal static class OnTest
        {
            [HarmonyPostfix]
            private static void Postfix(DialogPreset preset, Citizen saysTo, SideJob jobRef, ref bool __result)
            {
                var line = Find(preset);
                if (line?.DialogLogic == null) return;
                try { __result = line.DialogLogic.IsDialogShown(preset, saysTo, jobRef); }
                catch (Exception e) { Report(line, "IsDialogShown", e); __result = false; }
            }
        }

        [HarmonyPatch(typeof(DialogController), nameof(DialogController.ExecuteDialog))]
        internal static class OnExecute
        {
            [HarmonyPrefix]
            private static void Prefix(DialogController __instance, EvidenceWitness.DialogOption dialog, Interactable saysTo,
                NewNode where, Actor saidBy, ref DialogController.ForceSuccess forceSuccess)
            {
                var line = Find(dialog?.preset);
                if (line?.DialogLogic == null) return;
                try
                {
                    var result = line.DialogLogic.ShouldDialogSucceedOverride(__instance, dialog, CitizenOf(saysTo), where, saidBy);
                    if (result != DialogController.ForceSuccess.none) forceSuccess = result;
                }
                catch (Exception e) { Report(line, "ShouldDialogSucceedOverride", e); }
            }

            [HarmonyPostfix]
            private static void Postfix(DialogController __instance, EvidenceWitness.DialogOption dialog, Interactable saysTo,
                NewNode where, Actor saidBy)
            {
                var line = Find(dialog?.preset);
                if (line == null) return;
                bool success = __instance.lastSuccess;
                var citizen = CitizenOf(saysTo);
                var reply = line.Responses.FirstOrDefault();

                if (reply != null && !reply.CancelText)
                    GameMessage.ShowPlayerSpeech(DdsStrings.Get("dds.blocks", line.BlockId), 0f, false);

                if (success && reply?.TextFunc != null)
                {
                    try { DdsStrings.AddOrUpdate("dds.blocks", reply.BlockId, reply.TextFunc()); }
                    catch (Exception e) { Report(line, "the reply", e); }
                }

                try
                {
                    line.DialogLogic?.OnDialogExecute(__instance, citizen, saysTo, where, saidBy, success,
                        dialog.roomRef, dialog.jobRef);
                }
                catch (Exception e) { Report(line, "OnDialogExecute", e); }

                if (!success || reply == null) return;
                string text = DdsStrings.Get("dds.blocks", reply.BlockId);
                if (!string.IsNullOrEmpty(text))
                    InterfaceController.Instance?.NewGameMessage(InterfaceController.GameMessageType.DialogMessage, 0,
                        Dialogs.Said(citizen ?? saysTo?.isActor?.TryCast<Human>(), text), InterfaceControls.Icon.citizen);
                if (reply.RemoveOnAnswer) RemoveOption(line.Preset, saysTo, citizen);
            }

            /// <summary>Takes the line off what the citizen (and the thing talked to) offers.</summary>
            private static void RemoveOption(DialogPreset preset, Interactable saysTo, Citizen citizen)
            {
                citizen?.evidenceEntry?.dialogOptions?.RemoveAll(o => o?.preset == preset);
                if (saysTo?.dialogOptions == null) return;
                foreach (var pair in saysTo.dialogOptions) pair.Value?.RemoveAll(o => o?.preset == preset);
            }
        }
    }
}
