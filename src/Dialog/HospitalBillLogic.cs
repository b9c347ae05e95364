using HarmonyLib;
using DDSSaveClasses;
using SOD.Common.Helpers.DialogObjects;

namespace DetectiveRoutine.Dialog;

/// Dialog option at a hospital bed that bills the treatment to the player's division.
/// Only offered while the player is employed and the option is enabled in the config.
public class HospitalBillLogic : SOD.Common.Helpers.DialogObjects.IDialogLogic
{
    /// <summary>
    /// Must equal the registered preset's name, since Guard matches the option by this name.
    /// </summary>
    public const string Name = "dr_hospital_bill";

    public static DialogObject Line;
    /// <summary>
    /// Last text written into the dialog block, so the block is only rewritten when the text
    /// changes.
    /// </summary>
    private string _shownText;

    /// Whether the player is talking to a hospital bed.
    public static bool AtBedside()
    {
        var tool = InteractionController.Instance?.talkingTo?.preset;
        // Only the hospital bed special case counts. Any other interactable, or none, gives false.
        return tool != null && tool.specialCaseFlag == InteractablePreset.SpecialCase.hospitalBedTool;
    }

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            // The cheap employment and config checks come before the interaction lookup.
            var show = Model.Employment.Employed && Plugin.Cfg.HospitalDivisionPays.Value && AtBedside();
            if (show)
            {
                Retitle(preset);
            }

            return show;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[hospital] bill option: {e.Message}");
            return false;
        }
    }

    /// Puts the player's division into the option text, so the player sees who pays
    /// before choosing the option.
    private void Retitle(DialogPreset preset)
    {
        var division = Model.Employment.Division?.name;
        // Without a usable division name, the generic wording is used.
        var text = string.IsNullOrWhiteSpace(division) ? "Bill it to my division." : $"Bill it to {division}.";
        // _shownText is set only after a successful write, so a failed message lookup is tried
        // again on the next call.
        if (text == _shownText || string.IsNullOrEmpty(preset?.msgID))
        {
            return;
        }

        var messages = Toolbox.Instance?.allDDSMessages;
        if (messages == null || !messages.TryGetValue(preset.msgID, out var message) || message?.blocks == null || message.blocks.Count == 0)
        {
            return;
        }

        SOD.Common.Lib.DdsStrings.AddOrUpdate("dds.blocks", message.blocks[0].blockID, text);
        _shownText = text;
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode @where, Actor saidBy)
    {
        return DialogController.ForceSuccess.success;
    }

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode @where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    {
        // Billing receives the success flag and all context unchanged.
        Effects.Hospital.BillDivision(instance, saysTo, saysToInteractable, @where, saidBy, success, roomRef, jobRef);
    }

    [HarmonyPatch(typeof(DialogController), nameof(DialogController.ExecuteDialog))]
    public static class Guard
    {
        /// Forces this option to succeed, ahead of other prefixes.
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        public static void Prefix(EvidenceWitness.DialogOption dialog, ref DialogController.ForceSuccess forceSuccess)
        {
            try
            {
                // Matched by preset name, so no other option is touched. A null option or preset
                // leaves forceSuccess unchanged.
                if (dialog?.preset?.name == Name)
                {
                    // Set through ref before the original method runs. Priority.First means later
                    // prefixes already see success.
                    forceSuccess = DialogController.ForceSuccess.success;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[hospital] bill guard: {e.Message}");
            }
        }
    }
}
