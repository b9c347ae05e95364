/*
 * Offers a dialog line to enforcers that records the division's phone number and answers with it.
 * IsDialogShown decides whether the line appears, ShouldDialogSucceedOverride forces success,
 * OnDialogExecute records the number through PhoneBook.AddDivision, and the static Answer builds
 * the reply from the same PhoneBook data.
 */
using System;
using DetectiveRoutine.Model;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SOD.Common.Helpers.DialogObjects;

namespace DetectiveRoutine.Dialog
{
    public class CityHallNumberLogic : IDialogLogic
    {
        public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        {
            try
            {
                // Cheap checks run first, so a null target, the player or a non-enforcer never
                // reaches Recognise or PhoneBook.
                if (!Employment.Employed || saysTo == null || saysTo.isPlayer || !saysTo.isEnforcer) return false;
                // A null InteractionController gives null here, which is not == true, so only a
                // remote interaction hides the line.
                if (InteractionController.Instance?.isRemote == true) return false;
                // Hiding the line when DivisionPhone is null keeps it from offering a number that
                // Answer could not give.
                return Recognise.AsEnforcer(saysTo) && PhoneBook.DivisionPhone() != null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[phone] city hall number option: {e.Message}");
                return false;
            }
        }

        public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
            => DialogController.ForceSuccess.success;

        public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
            NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
        {
            try
            {
                // This runs whatever the success argument says, since success is always forced.
                PhoneBook.AddDivision(true);
                Plugin.Log.LogInfo($"[phone] {saysTo?.GetCitizenName() ?? "an enforcer"} gave you the division's number");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[phone] city hall number: {e}");
            }
        }

        public static string Answer()
        {
            try
            {
                var division = PhoneBook.DivisionPhone();
                if (division == null) return "No idea. Ask at the front desk.";
                var number = PhoneBook.NumberText(division);
                // If the switchboard applies, the reply is the number followed by a request for
                // the office label; otherwise it says the number reaches the office directly.
                return PhoneBook.ViaSwitchboard()
                    ? $"{number}. That's the switchboard; ask them for {PhoneBook.OfficeLabel()}."
                    : $"{number}. That goes straight to {PhoneBook.OfficeLabel()}.";
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[phone] city hall number answer: {e.Message}");
                return "No idea. Ask at the front desk.";
            }
        }
    }
}
