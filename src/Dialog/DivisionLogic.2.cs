/*
 * Answers an enforcer's question about which division they work for. IsDialogShown offers the line
 * only to a non-null enforcer whose job has an employer. ShouldDialogSucceedOverride always
 * reports success and OnDialogExecute does nothing, so the reply text comes from Act. Act picks a
 * teasing or captain line when the enforcer's employer is the player's own division, and otherwise
 * names the employer and, when known, its City Hall floor.
 */
using System;
using DetectiveRoutine.Model;

namespace DetectiveRoutine.Dialog
{
    /// <summary>
    /// The line that asks an enforcer which division they work for. It is offered only
    /// to enforcers who have an employer to name.
    /// </summary>
    public class DivisionLogic : SOD.Common.Helpers.DialogObjects.IDialogLogic
    {
        /// What comes back with no employer to read.
        public const string Fallback = "Does it matter? We all work for the same city.";

        /// <summary>
        /// One shared generator picks among the teasing and captain lines, so asking again can give
        /// a different reply.
        /// </summary>
        private static readonly System.Random Dice = new();

        private static readonly string[] Teasing =
        {
            "Same as you, genius. We share a coffee machine.",
            "Seriously? I sit three desks from you.",
            "Yours. Some detective, can't even recognise your own colleagues.",
            "Ours, detective. Maybe look up from your case board once in a while.",
            "The one that signs your paycheck. Ring any bells?",
        };

        /// <summary>
        /// Only the second line has a {0} slot, which is filled with the division name;
        /// string.Format leaves the other lines unchanged.
        /// </summary>
        private static readonly string[] CaptainLines =
        {
            "I'm your captain, wise guy. Which one do you think?",
            "{0}, the one I run and you work for. I'm your captain, detective.",
            "Mine. Which makes it yours. Any more questions, or can I get back to work?",
        };

        public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        {
            try
            {
                if (saysTo == null || !saysTo.isEnforcer || saysTo.job?.employer == null)
                    return false;

                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[dialog] division: {e.Message}");
                return false;
            }
        }

        public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy) => DialogController.ForceSuccess.success;

        public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
        {
        }

        /// <summary>
        /// Every path, including a null citizen or any exception, returns a string, with Fallback
        /// used when there is no employer or something throws.
        /// </summary>
        public static string Act(Citizen saysTo)
        {
            try
            {
                var employer = saysTo?.job?.employer;
                if (employer == null) return Fallback;

                // A blank employer name is replaced by "Enforcer Division" before any reply uses
                // it.
                var name = string.IsNullOrWhiteSpace(employer.name) ? "Enforcer Division" : employer.name;
                var ours = Employment.Division;
                // Pointer equality: the same company can be reached through different
                // managed wrappers.
                if (Employment.Employed && ours != null && ours.Pointer == employer.Pointer)
                {
                    return CaptainCalls.IsCaptain(saysTo)
                        ? string.Format(CaptainLines[Dice.Next(CaptainLines.Length)], name)
                        : Teasing[Dice.Next(Teasing.Length)];
                }

                // Example: employer "Homicide" on floor 2 gives "Homicide, 2nd floor at City
                // Hall."; with no address or floor it gives just "Homicide.".
                var floor = employer.address?.floor?.floor;
                return floor == null ? $"{name}." : $"{name}, {Ordinal(floor.Value)} floor at City Hall.";
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[dialog] division answer: {e.Message}");
                return Fallback;
            }
        }

        /// <summary>
        /// Floors 0 to 3 get fixed words; any other value simply gets "th" appended, so 7 gives
        /// "7th".
        /// </summary>
        private static string Ordinal(int floor) => floor switch
        {
            0 => "ground",
            1 => "1st",
            2 => "2nd",
            3 => "3rd",
            _ => $"{floor}th",
        };
    }
}
