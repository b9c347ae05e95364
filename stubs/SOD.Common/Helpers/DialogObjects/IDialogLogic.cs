// Stand-in for SOD.Common's dialog logic: what a registered line asks of its owner. IsDialogShown
// is asked when the game tests whether the line is on offer (DialogController.TestSpecialCaseAvailability);
// ShouldDialogSucceedOverride before the line runs, OnDialogExecute after (DialogController.ExecuteDialog).
namespace SOD.Common.Helpers.DialogObjects
{
    public interface IDialogLogic
    {
        bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef);

        DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance,
            EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy);

        void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
            NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef);
    }
}
