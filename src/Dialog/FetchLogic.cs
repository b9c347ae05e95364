using System.Collections.Generic;
using DDSSaveClasses;
using UnityEngine;

namespace DetectiveRoutine.Dialog;

/// Lets a citizen who is at their workplace be asked to fetch a colleague whose evidence is
/// on the active case board: the colleague is sent to the office door. Not offered when the
/// citizen is dead, asleep, away from work or works for a division.
public class FetchLogic : SOD.Common.Helpers.DialogObjects.IDialogLogic
{
    /// <summary>
    /// Reply used when Act throws, so the player still gets an answer.
    /// </summary>
    public const string Fallback = "Let me see.";

    /// The text last written into the preset's dialog block, so it is only rewritten when it changes.
    private string _shownText;

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            // The config flag is checked first, so nothing else is read while the option is
            // switched off.
            if (!Plugin.Cfg.FetchFromWorkspace.Value || saysTo == null || saysTo.isPlayer || !AtWork(saysTo))
            {
                return false;
            }

            var target = Target(saysTo);
            if (target == null)
            {
                return false;
            }

            // Rewrite the text only when the option will be shown, because the text depends on the
            // current target.
            Retitle(preset, target);
            return true;
        }
        catch (System.Exception e)
        {
            // Any failure hides the option rather than breaking the whole option list.
            Plugin.Log.LogWarning($"[dialog] fetch: {e.Message}");
            return false;
        }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
    {
        // Always succeeds. A refusal comes through the reply text from Act, not through a failed
        // check.
        return DialogController.ForceSuccess.success;
    }

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    {
    }

    private static bool AtWork(Human h)
    {
        var employer = h.job?.employer;
        var address = employer?.address;
        // Division employers are excluded, so this option is never offered by a division's own
        // staff.
        if (employer == null || address == null || h.isDead || h.isAsleep || Model.Divisions.IsDivision(employer))
        {
            return false;
        }

        var location = h.currentGameLocation;
        // Il2Cpp wrappers are compared by native pointer, because two wrappers of one game object
        // need not be the same managed object.
        if (location != null && location.Pointer == address.Pointer)
        {
            return true;
        }

        // Being anywhere in the workplace's building also counts, not just at the address itself.
        return h.currentBuilding != null && address.building != null && h.currentBuilding.Pointer == address.building.Pointer;
    }

    /// The citizen they are asking about: the most recent element of the active case that is
    /// a citizen other than the player and the one asked, read back to front.
    internal static Human Target(Human saysTo)
    {
        var ties = CasePanelController.Instance?.activeCase?.caseElements;
        if (ties == null)
        {
            return null;
        }

        // Read from the end, so the most recently pinned citizen wins.
        for (var i = ties.Count - 1; i >= 0; i--)
        {
            var element = ties[i];
            if (element == null || string.IsNullOrEmpty(element.id))
            {
                continue;
            }

            // Elements whose id has no evidence are skipped.
            if (Toolbox.Instance.TryGetEvidence(element.id, out var evidence) && evidence != null)
            {
                var person = evidence.TryCast<EvidenceCitizen>()?.witnessController;
                // Never returns the player or the citizen being asked, who cannot fetch
                // themselves.
                if (person != null && !person.isPlayer && person.Pointer != saysTo.Pointer)
                {
                    return person;
                }
            }
        }

        return null;
    }

    /// Whether the person's name is tied to their photo in their evidence entry.
    private static bool KnowsName(Human h) => h.evidenceEntry?.GetTiedKeys(Evidence.DataKey.photo)?.Contains(Evidence.DataKey.name) == true;

    /// The person's name once it is known, otherwise a reference to their photo.
    internal static string Named(Human h) => KnowsName(h) ? h.GetCitizenName() : "the person in this photo";

    /// Writes the option's text into the first block of the preset's dialog message.
    private void Retitle(DialogPreset preset, Human target)
    {
        // The real name is used only once the player has tied it to the photo, so the option never
        // reveals an unlearned name.
        var targetName = Named(target);
        var text = Model.Employment.Employed
            ? $"Enforcers. I need a word with {targetName}. Could you fetch them?"
            : $"Could you get {targetName} out here for me?";
        // _shownText is set only after a successful write, so a failed lookup is retried on the
        // next call.
        if (text == _shownText || string.IsNullOrEmpty(preset?.msgID))
        {
            return;
        }

        var messages = Toolbox.Instance?.allDDSMessages;
        if (messages == null || !messages.TryGetValue(preset.msgID, out var message) || message?.blocks == null || message.blocks.Count == 0)
        {
            return;
        }

        // Only the first block is rewritten. Every conversation that uses this block shows the
        // latest text.
        SOD.Common.Lib.DdsStrings.AddOrUpdate("dds.blocks", message.blocks[0].blockID, text);
        _shownText = text;
    }

    // Equal likelihood, no weighting.
    private static readonly System.Random Dice = new();

    /// <summary>
    /// The list must not be empty, because Next(0) returns 0 and indexing then fails.
    /// </summary>
    private static string One(params string[] lines) => lines[Dice.Next(lines.Length)];

    /// Sends the asked-for colleague to the office door and returns what the citizen answers.
    public static string Act(Citizen saysTo)
    {
        try
        {
            var target = Target(saysTo);
            var office = saysTo.job?.employer;
            if (target == null || office?.address == null)
            {
                return "Who? Never mind.";
            }

            var name = target.GetCitizenName();
            // Same company means a matching companyID, not the same wrapper object.
            if (target.job?.employer == null || target.job.employer.companyID != office.companyID)
            {
                Plugin.Log.LogInfo($"[dialog] fetch: {saysTo.GetCitizenName()} asked for {name}, who doesn't work at {office.name}");
                return One("Never heard of them. They don't work here.", "Sorry, nobody like that works here.");
            }

            // A citizen removed from the world gets the same reply as a dead one.
            if (target.isDead || target.removedFromWorld)
            {
                Plugin.Log.LogInfo($"[dialog] fetch: {name} is gone");
                return One("They're not in today.", "Not today, sorry. Try another day.");
            }

            // && binds tighter than ||, so this reads as (same address) or (same building), the
            // same test as AtWork.
            var atDesk = target.currentGameLocation != null && target.currentGameLocation.Pointer == office.address.Pointer
                         || target.currentBuilding != null && office.address.building != null && target.currentBuilding.Pointer == office.address.building.Pointer;
            // Without an ai the colleague cannot be sent, so they are treated as absent.
            if (!atDesk || target.isAsleep || target.ai == null)
            {
                // An on-shift colleague who is away reads as a short absence, anyone else as off
                // for the day.
                var onShift = target.isAtWork || target.isOnDuty;
                Plugin.Log.LogInfo($"[dialog] fetch: {name} not inside {office.name} (at {target.currentGameLocation?.name ?? "?"}, atWork {target.isAtWork}, asleep {target.isAsleep})");
                return onShift ? One("They stepped out. Try again later.", "They're on a break. Should be back soon.") : One("They're not in today.", "Not today, sorry. Try another day.");
            }

            var player = Player.Instance;
            // The door nearest the player is chosen, so the colleague comes to the player's side
            // of the office.
            var door = DoorFor(office.address, player.transform.position);
            var room = office.address ?? player.currentGameLocation;
            if (door == null || room == null)
            {
                Plugin.Log.LogInfo($"[dialog] fetch: no door found at {office.address.name}");
                return "Just go on in, they're inside.";
            }

            // The citizen's own door-answering behaviour brings them to the door.
            target.ai.AnswerDoor(door, room, player);
            Plugin.Log.LogInfo($"[dialog] fetch: {saysTo.GetCitizenName()} sends {name} to the door at {office.address.name} " +
                $"(current goal {target.ai.currentGoal?.preset?.name ?? "none"})");
            return One("Wait here, I'll get them.", "One moment, I'll let them know.", "Sure. They'll be right out.");
        }
        catch (System.Exception e)
        {
            // Logs the full exception, unlike the warning in IsDialogShown.
            Plugin.Log.LogError($"[dialog] fetch: {e}");
            return Fallback;
        }
    }

    /// The way into the office, from the entrances of the address and of its rooms. A door
    /// between a forbidden and a free room is preferred; of several, the one nearest to the
    /// given point. Failing that, the nearest door of all.
    internal static NewDoor DoorFor(NewAddress office, Vector3 near)
    {
        NewDoor borderDoor = null, anywhere = null;
        var borderDistance = float.MaxValue;
        var nearestDistance = float.MaxValue;
        // A door can appear both among the address entrances and among a room's entrances. It is
        // counted once.
        var seen = new HashSet<nint>();

        var accesses = new List<NewNode.NodeAccess>();
        if (office.entrances != null)
        {
            foreach (var entrance in office.entrances)
            {
                if (entrance != null)
                {
                    accesses.Add(entrance);
                }
            }
        }

        if (office.rooms != null)
        {
            foreach (var room in office.rooms)
            {
                if (room?.entrances == null)
                {
                    continue;
                }

                foreach (var entrance in room.entrances)
                {
                    if (entrance != null)
                    {
                        accesses.Add(entrance);
                    }
                }
            }
        }

        foreach (var entrance in accesses)
        {
            var door = entrance.door;
            if (door == null || !seen.Add(door.Pointer))
            {
                continue;
            }

            var distance = Vector3.Distance(entrance.worldAccessPoint, near);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                anywhere = door;
            }

            // A door whose two sides differ in forbidden status lies on the border of a forbidden
            // area. For example, a border door 12 away beats an inner door 3 away.
            if (Forbidden(entrance.fromNode?.room) != Forbidden(entrance.toNode?.room) && distance < borderDistance)
            {
                borderDistance = distance;
                borderDoor = door;
            }
        }

        // Null only when no entrance has a door.
        return borderDoor ?? anywhere;
    }

    /// <summary>
    /// A missing room or preset counts as not forbidden, so a door to an unroomed side of a
    /// forbidden room is a border door.
    /// </summary>
    private static bool Forbidden(NewRoom room) => room?.preset != null && room.preset.forbidden != default;
}
