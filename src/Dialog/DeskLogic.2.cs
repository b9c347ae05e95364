/*
 * Drives the city hall desk lines for applying to and resigning from the force. One class serves
 * both lines, and the constructor flag picks which one an instance is. AtDesk needs a citizen with
 * a receptionist job preset whose current address preset is named CityHallLobby. IsDialogShown
 * also needs both the OnTheForce and HireInGame settings. On execution the resign instance calls
 * Employment.Resign, and the apply instance calls Employment.Apply and posts its returned text as
 * a job notification.
 */
using BepInEx.Logging;
using SOD.Common.Helpers.DialogObjects;
using SOD.Common.Lib;
using DetectiveRoutine.Model;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Applying to and resigning from the force, spoken to the receptionist at the city hall lobby.
/// </summary>
public class DeskLogic : IDialogLogic
{
    private const string DeskPreset = "CityHallLobby";

    // True for the resignation line, false for the application line
    private readonly bool _resign;

    public DeskLogic(bool resign)
    {
        _resign = resign;
    }

    public static bool AtDesk(Citizen who)
    {
        // Any missing link in the job chain counts as not at the desk.
        if (who?.job?.preset == null || !who.job.preset.receptionist) return false;

        // A location that is not an address yields null here, so AtDesk returns false.
        var address = who.currentGameLocation?.thisAsAddress?.addressPreset;
        return address != null && address.name == DeskPreset;
    }

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            if (!Plugin.Cfg.OnTheForce.Value || !Plugin.Cfg.HireInGame.Value) return false;
            if (!AtDesk(saysTo)) return false;

            // For example, an employed player sees only resign, while one who has applied but is
            // not yet employed sees neither line.
            return _resign ? Employment.Employed : !Employment.Employed && !Employment.Applied;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[desk] {e.Message}");
            return false;
        }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(
        DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
    {
        return DialogController.ForceSuccess.success;
    }

    public void OnDialogExecute(
        DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode where,
        Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    {
        try
        {
            if (_resign) Employment.Resign();
            else
            {
                // Apply's returned text is the only feedback shown; the resign path posts nothing
                // here.
                string answer = Employment.Apply();
                GameMessage.Broadcast(answer, InterfaceController.GameMessageType.notification,
                    InterfaceControls.Icon.job);
            }
        }
        catch (System.Exception e)
        {
            // Errors are logged and swallowed, so a failed apply or resign leaves the dialog
            // running.
            Plugin.Log.LogError($"[desk] {e}");
        }
    }

    public static string ApplyAnswer() =>
        "Detective, is it? Fill this in and sign at the bottom. The divisions will be in touch within a few hours.";

    public static string ResignAnswer() =>
        "Leaving us already? Fine. Your badge stays here.";
}
