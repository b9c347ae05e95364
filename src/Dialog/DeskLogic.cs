/*
 * Decides when the city hall desk offers its apply and resign lines, and what each one does. One
 * class serves both lines, chosen by the flag passed to the constructor. Both lines need the
 * OnTheForce and HireInGame settings on, and a target who is a receptionist standing at an address
 * whose preset is named CityHallLobby. Apply shows only while the player is neither employed nor
 * has applied; choosing it calls Employment.Apply and broadcasts the returned text as a
 * notification. Resign shows only while the player is employed and calls Employment.Resign.
 */
using System;
using DetectiveRoutine.Model;
using Lib = SOD.Common.Lib;
using SOD.Common.Helpers.DialogObjects;
using UnityEngine;

namespace DetectiveRoutine.Dialog
{
    /// <summary>
    /// What you say at the city hall desk. The apply line only when you are not already
    /// ours or waiting; the resign line only once you are.
    /// </summary>
    public class DeskLogic : IDialogLogic
    {
        private const string DeskPreset = "CityHallLobby";

        private readonly bool _resign;

        public DeskLogic(bool resign) { _resign = resign; }

        /// <summary>Is this citizen standing at the reception desk?</summary>
        public static bool AtDesk(Citizen who)
        {
            // A missing job or preset, or a job that is not a receptionist's, rules the citizen
            // out before the location is read.
            if (who?.job?.preset == null || !who.job.preset.receptionist) return false;
            var at = who.currentGameLocation?.thisAsAddress?.addressPreset;
            return at != null && at.name == DeskPreset;
        }

        public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        {
            try
            {
                if (!Plugin.Cfg.OnTheForce.Value || !Plugin.Cfg.HireInGame.Value) return false;
                if (!AtDesk(saysTo)) return false;
                // Employed rules out apply and not employed rules out resign, so at most one of
                // the two lines shows to a given receptionist.
                return _resign
                    ? Employment.Employed
                    : !Employment.Employed && !Employment.Applied;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[desk] {e.Message}");
                return false;
            }
        }

        public DialogController.ForceSuccess ShouldDialogSucceedOverride(
            DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
            => DialogController.ForceSuccess.success;

        public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
            NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
        {
            try
            {
                if (_resign)
                {
                    Employment.Resign();
                    return;
                }
                var note = Employment.Apply();
                Lib.GameMessage.Broadcast(note, InterfaceController.GameMessageType.notification,
                    InterfaceControls.Icon.newspaperNotification);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[desk] {e}");
            }
        }

        public static string ApplyAnswer()
            => "Detective, is it? Fill this in and sign at the bottom. The divisions will be in touch within a few hours.";

        public static string ResignAnswer()
            => "Leaving us already? Fine. Your badge stays here.";
    }
}
