using BepInEx.Logging;
using DetectiveRoutine.Model;
using System;
using System.Linq;
using SOD.Common;
using SOD.Common.Helpers.DialogObjects;
using static EvidenceWitness;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Base for the lines asked of the division by phone or of the captain: they always succeed, do
/// nothing on execute, and the answer comes from Act.
/// </summary>
public abstract class PhoneLogic : IDialogLogic
{
    public abstract bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef);

    public abstract string Act(Citizen saysTo);

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance,
        DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => DialogController.ForceSuccess.success;

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
        NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef) { }

    /// <summary>
    /// The player is talking through a phone (the interaction is remote).
    /// </summary>
    protected static bool OnPhone() => InteractionController.Instance?.isRemote == true;

    /// <summary>
    /// Any exception in a test is logged and hides the option, rather than breaking the dialog
    /// menu.
    /// </summary>
    protected static bool Safe(Func<bool> test, string what)
    {
        try { return test(); }
        catch (Exception e) { Plugin.Log.LogWarning($"[phone] {what}: {e.Message}"); return false; }
    }
}

/// <summary>
/// Asks to be put through to the captain. Offered on the phone to anyone but the captain who is a
/// colleague or answers the division's line; the menu text is rewritten to the put-through request.
/// </summary>
public class PutCaptainOnLogic : PhoneLogic
{
    /// <summary>
    /// Per instance, like the introduce line: the put-through text is only written when it changes.
    /// </summary>
    string _shownText;

    public override bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        => Safe(() =>
        {
            // The captain is excluded so he is not asked to put himself through. Others qualify as
            // a colleague, or by answering on the division's line.
            var offered = Employment.Employed && OnPhone() && saysTo != null && !saysTo.isPlayer
                && (!CaptainCalls.IsCaptain(saysTo)
                    && (CaptainCalls.IsColleague(saysTo) || CaptainCalls.OnDivisionLine()));
            if (offered) Retitle(preset);
            return offered;
        }, "put the captain on");

    public override string Act(Citizen saysTo) => CaptainCalls.PutCaptainOn(saysTo);

    void Retitle(DialogPreset preset)
    {
        // The text is rebuilt on every check, but the cache comparison below keeps the string
        // table write to real changes.
        var shown = CaptainCalls.PutThroughText();
        if (shown == _shownText || string.IsNullOrEmpty(preset?.msgID)) return;
        var dictionary = Toolbox.Instance?.allDDSMessages;
        if (dictionary == null || !dictionary.TryGetValue(preset.msgID, out var message)) return;
        if (message?.blocks == null || message.blocks.Count == 0) return;
        SOD.Common.Lib.DdsStrings.AddOrUpdate("dds.blocks", message.blocks[0].blockID, shown);
        _shownText = shown;
    }
}

/// <summary>
/// Asks the captain for an extra shift. Offered only to the captain, when he is recognised as an
/// enforcer.
/// </summary>
public class ExtraShiftLogic : PhoneLogic
{
    public override bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        => Safe(() =>
        {
            // This does not require a phone; the captain can be asked in person or on a call.
            return Employment.Employed && saysTo != null
                && CaptainCalls.IsCaptain(saysTo) && Recognise.AsEnforcer(saysTo);
        }, "extra shift");

    public override string Act(Citizen saysTo) => CaptainCalls.ExtraShift();
}

/// <summary>
/// Asks the captain to hurry the lab. Offered only to the captain, when he is recognised as an
/// enforcer and a print search is pending.
/// </summary>
public class HurryLabLogic : PhoneLogic
{
    public override bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        => Safe(() =>
        {
            return Employment.Employed && saysTo != null
                && CaptainCalls.IsCaptain(saysTo) && Recognise.AsEnforcer(saysTo)
                && PrintSearch.Pending.Count > 0;
        }, "hurry the lab");

    public override string Act(Citizen saysTo) => CaptainCalls.HurryLab();
}

/// <summary>
/// Asks the captain for a transfer. Offered only when transfers are enabled, to the captain, when
/// he is recognised as an enforcer.
/// </summary>
public class TransferLogic : PhoneLogic
{
    public override bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        => Safe(() =>
        {
            return Employment.Employed && Transfer.Enabled && saysTo != null
                && CaptainCalls.IsCaptain(saysTo) && Recognise.AsEnforcer(saysTo);
        }, "transfer");

    public override string Act(Citizen saysTo) => Model.Transfer.Ask();
}
