/*
 * Adds a hospital option that bills the player's division. IsDialogShown offers it only when the
 * player is employed, the HospitalDivisionPays setting is on and the player is talking to a
 * hospital bed. Each time the option is offered, Retitle rewrites its first text block to name the
 * division. Executing the line hands all its arguments to Hospital.BillDivision, and the nested
 * Guard patch makes the game's ExecuteDialog treat this line as a success, matching it by preset
 * name.
 */
using System;
using DetectiveRoutine.Model;
using DetectiveRoutine.Effects;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SOD.Common;
using SOD.Common.Helpers.DialogObjects;
using SOD.Common.Lib;

namespace DetectiveRoutine.Dialog
{
    public class HospitalBillLogic : IDialogLogic
    {
        /// <summary>
        /// Guard compares the executed preset's name with this value, so it must match the
        /// registered preset's name exactly.
        /// </summary>
        public const string Name = "dr_hospital_bill";

        public static DialogObject Line;

        /// The exact text currently written over the line's option, so it is not
        /// rewritten while the division's name stays the same (see Retitle).
        private string _shownText;

        /// <summary>
        /// A null at any step of the chain, such as there being no current conversation, gives
        /// false.
        /// </summary>
        public static bool AtBedside()
        {
            var preset = InteractionController.Instance?.talkingTo?.preset;
            return preset != null && preset.specialCaseFlag == InteractablePreset.SpecialCase.hospitalBed;
        }

        public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        {
            try
            {
                // The && chain short-circuits, so Retitle runs only when the option is actually
                // going to be shown.
                var show = Employment.Employed && Plugin.Cfg.HospitalDivisionPays.Value && AtBedside();
                if (show) Retitle(preset);
                return show;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[hospital] bill option: {e.Message}");
                return false;
            }
        }

        /// The first block of the line is rewritten to name the division the player
        /// works for.
        private void Retitle(DialogPreset preset)
        {
            var name = Employment.Division?.name;
            var title = string.IsNullOrWhiteSpace(name)
                ? "Bill it to my division."
                : "Bill it to " + name + ".";
            // Example: division "Vice" gives "Bill it to Vice."; later calls with the same name
            // return here without touching the strings again.
            if (title == _shownText || string.IsNullOrEmpty(preset?.msgID)) return;

            var dds = Toolbox.Instance?.allDDSMessages;
            // With no stored message or no blocks nothing is written and _shownText keeps its old
            // value, so the next check tries again.
            if (dds == null || !dds.TryGetValue(preset.msgID, out var save)
                || save?.blocks == null || save.blocks.Count == 0) return;

            SOD.Common.Lib.DdsStrings.AddOrUpdate("dds.blocks", save.blocks[0].blockID, title);
            _shownText = title;
        }

        public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy) => DialogController.ForceSuccess.success;

        public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
            => Hospital.BillDivision(instance, saysTo, saysToInteractable, where, saidBy, success, roomRef, jobRef);

        /// <summary>
        /// Forces the bill line to succeed whenever the game executes it.
        /// </summary>
        [HarmonyPatch(typeof(DialogController), nameof(DialogController.ExecuteDialog))]
        public static class Guard
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            public static void Prefix(EvidenceWitness.DialogOption dialog, ref DialogController.ForceSuccess forceSuccess)
            {
                try
                {
                    if (dialog?.preset?.name == HospitalBillLogic.Name)
                        forceSuccess = DialogController.ForceSuccess.success;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[hospital] bill guard: {e.Message}");
                }
            }
        }
    }
}
