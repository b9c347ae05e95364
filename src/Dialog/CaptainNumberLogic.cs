/*
 * Lets a colleague give the player the captain's home number in person. The option shows only when
 * the player is employed, the conversation is face to face, the citizen is a colleague recognised
 * as an enforcer, and a captain's home phone can be found. It always succeeds and adds the number
 * to the phone book. Answer reads the number out.
 */
using SOD.Common.Helpers.DialogObjects;
using System;
using SOD.Common.Lib;
using UnityEngine;
using DetectiveRoutine.Model;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// A colleague's own answer to "Do you have the captain's number?": face to
/// face, a colleague recognised as an enforcer gives you the captain's home
/// number, and it goes into your phone book.
/// </summary>
public class CaptainNumberLogic : IDialogLogic
{
    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            // When the interaction is remote the option is hidden, so it works only face to face.
            if (!Employment.Employed || saysTo == null || (InteractionController.Instance?.isRemote ?? false)) return false;
            if (!CaptainCalls.IsColleague(saysTo) || !Recognise.AsEnforcer(saysTo)) return false;
            // The option is hidden when there is no home phone to hand over.
            return PhoneBook.CaptainHomePhone() != null;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[phone] captain's number option: {e.Message}"); return false; }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance,
        EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => DialogController.ForceSuccess.success;

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
        NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    {
        try
        {
            PhoneBook.AddCaptainHome(true);
            Plugin.Log.LogInfo($"[phone] {saysTo?.GetCitizenName() ?? "a colleague"} gave you the captain's home number");
        }
        catch (Exception e) { Plugin.Log.LogError($"[phone] captain's number: {e}"); }
    }

    public static string Answer()
    {
        try
        {
            Telephone home = PhoneBook.CaptainHomePhone();
            Human captain = PhoneBook.Captain();
            // Answer checks the phone and the captain again and falls back to the front desk line
            // if either is missing.
            if (home == null || captain == null) return "No idea. Ask at the front desk.";
            return PhoneBook.NumberText(home)
                + ". Only call the captain at home if it can't wait, and you didn't get it from me.";
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[phone] captain's number answer: {e.Message}"); return "No idea. Ask at the front desk."; }
    }
}
