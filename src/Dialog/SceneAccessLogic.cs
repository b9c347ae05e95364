using System;
using DetectiveRoutine.Model;
using static DetectiveRoutine.Model.CrimeScenes;
using SOD.Common.Helpers.DialogObjects;

namespace DetectiveRoutine.Dialog;

// Talking to an enforcer who is guarding a crime scene, colleague to colleague, gets you past
// them: the option is offered only when you are employed and the enforcer guards a scene whose
// location is an interior address. "Go ahead, detective." grants a guest pass to that address
// for a few hours, which the game's own guest-pass handling then honours.
public class SceneAccessLogic : IDialogLogic
{
    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            // Only enforcers can grant access. Whether they guard a scene decides the rest.
            if (!Employment.Employed || saysTo == null || !saysTo.isEnforcer) return false;
            Scene scene = CrimeScenes.GuardedBy(saysTo);
            return scene != null && AddressOf(scene) != null;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[access] {e.Message}");
            return false;
        }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance,
        EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => DialogController.ForceSuccess.success;

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
        NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    {
        try
        {
            var scene = saysTo == null ? null : CrimeScenes.GuardedBy(saysTo);
            var address = scene == null ? null : AddressOf(scene);
            // The scene is looked up again at execution, since the guard may have left it or the
            // scene may have changed since the option was shown.
            if (address == null) return;

            // On probation the pass only lasts a quarter of the usual hours.
            var hours = Plugin.Cfg.SceneAccessHours.Value * (Discipline.OnProbation ? 0.25f : 1f);
            var gp = GameplayController.Instance;
            gp.AddGuestPass(address, hours);
            CallOuts.Attend(address.id, "asked the enforcer on the door");

            if (Plugin.Cfg.DebugLogging.Value)
            {
                // The stored pass is read back from the game for the debug log, to show what was
                // actually recorded.
                var rec = gp.guestPasses.TryGetValue(address, out var pass) ? pass.ToString() : "none";
                Plugin.Log.LogInfo($"[access] {saysTo.GetCitizenName()} let you into {address.name} " +
                    $"for {hours:0.#}h (now {SessionData.Instance.gameTime:F2}, pass {rec})");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[access] could not grant a pass: {e}");
        }
    }

    // What the guard says: the colleague welcoming you onto what is otherwise their scene.
    public static string Answer() => "Go ahead, detective. Don't touch anything you don't have to.";

    // The scene's location as the game's NewAddress, or null when it is outside or a lobby:
    // no pass then.
    internal static NewAddress AddressOf(Scene scene)
    {
        var loc = scene.Location;
        // Outdoor and lobby locations have no address that a guest pass could cover.
        if (loc == null || loc.isOutside || loc.isLobby) return null;
        return loc.thisAsAddress;
    }
}
