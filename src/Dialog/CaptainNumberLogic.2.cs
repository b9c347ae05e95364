/*
 * Offers a colleague the question of the captain's home number and hands that number over.
 * IsDialogShown shows the option only to an employed player speaking in person to someone
 * CaptainCalls counts as a colleague, and only while PhoneBook has a home number for the captain.
 * Success is always forced. OnDialogExecute then files the number through
 * PhoneBook.AddCaptainHome. The static Answer builds the spoken reply from the same PhoneBook
 * lookups.
 */
using BepInEx.Logging;
using SOD.Common.Helpers.DialogObjects;
using UnityEngine;
using DetectiveRoutine.Model;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// "What's the captain's home number?" Asked of a colleague; hands over the captain's home
/// number when one is on file.
/// </summary>
public class CaptainNumberLogic : IDialogLogic
{
    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            // Comparing isRemote with true treats a missing InteractionController as an in-person
            // talk rather than failing.
            if (!Employment.Employed || saysTo == null || InteractionController.Instance?.isRemote == true)
                return false;

            if (!CaptainCalls.IsColleague(saysTo)) return false;

            // No point offering a number that is not on file
            return PhoneBook.CaptainHomePhone() != null;
        }
        catch (System.Exception e)
        {
            // Any exception hides the option instead of reaching the game's dialog check.
            Plugin.Log.LogWarning($"[phone] captain's number option: {e.Message}");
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
            // Success is not checked here, since ShouldDialogSucceedOverride always reports
            // success.
            PhoneBook.AddCaptainHome(true);
            Plugin.Log.LogInfo($"[phone] {saysTo?.GetCitizenName() ?? "a colleague"} gave you the captain's home number");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[phone] captain's number: {e}");
        }
    }

    /// <summary>The colleague's reply: the number, or a shrug when there is none.</summary>
    public static string Answer()
    {
        try
        {
            var phone = PhoneBook.CaptainHomePhone();
            var captain = PhoneBook.Captain();
            // The phone alone is not enough: a missing captain also falls back to the same line
            // used when the lookup throws.
            if (phone == null || captain == null) return "No idea. Ask at the front desk.";

            var number = PhoneBook.NumberText(phone);
            return number + ". Only call the captain at home if it can't wait, and you didn't get it from me.";
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[phone] captain's number answer: {e.Message}");
            return "No idea. Ask at the front desk.";
        }
    }
}
