using DetectiveRoutine.Model;
using SOD.Common.Helpers.DialogObjects;

namespace DetectiveRoutine.Dialog;

// Dialog options around the captain: having a colleague on the phone put the captain on, and
// asking the captain for an extra shift, a rushed lab result or a transfer.

// The shared base: every option succeeds, and the answer comes from Act.
public abstract class PhoneLogic : IDialogLogic
{
    /// <summary>
    /// Each subclass gives its own gate. Wrap it in Safe so a failure cannot escape into the dialog
    /// pass.
    /// </summary>
    public abstract bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef);
    public abstract string Act(Citizen saysTo);

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance,
        EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => DialogController.ForceSuccess.success;

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
        NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    { }

    /// <summary>
    /// isRemote means the conversation is happening over the phone. No controller counts as not on
    /// the phone.
    /// </summary>
    protected static bool OnPhone() => InteractionController.Instance?.isRemote ?? false;

    // A gate that throws would take the game's dialog pass down with it, so any failure is
    // logged as a warning and reads as false.
    protected static bool Safe(System.Func<bool> test, string what)
    {
        try { return test(); }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[phone] {what}: {e.Message}");
            return false;
        }
    }
}

// On the phone with a colleague, or on the division line: ask for the captain.
public class PutCaptainOnLogic : PhoneLogic
{
    private string _shownText;

    public override bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        => Safe(() =>
        {
            // The captain is never offered the option to put the captain on. Anyone else qualifies
            // by being a colleague or by being reached on the division line.
            var shown = Employment.Employed && OnPhone() && saysTo != null && !saysTo.isPlayer
                        && !CaptainCalls.IsCaptain(saysTo) && (CaptainCalls.IsColleague(saysTo) || CaptainCalls.OnDivisionLine());
            if (shown)
                Retitle(preset);
            return shown;
        }, "put the captain on");

    public override string Act(Citizen saysTo) => CaptainCalls.PutCaptainOn(saysTo);

    // Titles the option with the current put-through text.
    private void Retitle(DialogPreset preset)
    {
        var text = CaptainCalls.PutThroughText();
        // The title is rewritten only when the put-through text changes. If the message or its
        // blocks are missing, the title stays as it is.
        if (text == _shownText || string.IsNullOrEmpty(preset?.msgID)) return;
        var messages = Toolbox.Instance?.allDDSMessages;
        if (messages == null || !messages.TryGetValue(preset.msgID, out var save)
            || save?.blocks == null || save.blocks.Count == 0) return;
        SOD.Common.Lib.DdsStrings.AddOrUpdate("dds.blocks", save.blocks[0].blockID, text);
        _shownText = text;
    }
}

// Ask the captain for an extra shift.
public class ExtraShiftLogic : PhoneLogic
{
    public override bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        => Safe(() => Employment.Employed && saysTo != null && CaptainCalls.IsCaptain(saysTo),
              "extra shift");

    public override string Act(Citizen saysTo) => CaptainCalls.ExtraShift();
}

// Ask the captain to hurry the lab while print searches are pending.
public class HurryLabLogic : PhoneLogic
{
    public override bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        => Safe(() => Employment.Employed && saysTo != null && CaptainCalls.IsCaptain(saysTo)
                      && PrintSearch.Pending.Count > 0, "hurry the lab");

    public override string Act(Citizen saysTo) => CaptainCalls.HurryLab();
}

// Ask the captain for a transfer, when transfers are enabled.
public class TransferLogic : PhoneLogic
{
    public override bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        => Safe(() => Employment.Employed && Transfer.Enabled && saysTo != null
                      && CaptainCalls.IsCaptain(saysTo), "transfer");

    public override string Act(Citizen saysTo) => Transfer.Ask();
}
