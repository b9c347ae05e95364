using SOD.Common.Helpers.DialogObjects;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
namespace DetectiveRoutine.Dialog;

/// <summary>
/// The badge dialog option for an employed detective: a pressed citizen answers the
/// usual questions for a while, and using the badge to get into a home without a
/// warrant draws a complaint.
/// </summary>
public class BadgeLogic : IDialogLogic
{
    /// <summary>Citizen humanID -> gameplay time the badge pressure ends.</summary>
    private static readonly System.Collections.Generic.Dictionary<int, float> Pressed = new();

    /// <summary>The line last put in the box: applied only when it changes.</summary>
    private string _shownText;

    /// <summary>
    /// Pressure lasts until the stored game time; an entry past its time counts as not pressed but
    /// stays in the dictionary.
    /// </summary>
    private static bool IsPressed(Citizen c) => Pressed.TryGetValue(((Human)c).humanID, out float due) && SessionData.Instance.gameTime < due;

    /// <summary>
    /// Writes the opening line into the first block of the message the preset executes.
    /// </summary>
    private void Retitle(DialogPreset preset)
    {
        string want = (Model.Employment.Division?.name ?? "Enforcer Division") + ". I need your cooperation.";
        // Skips the string update when the line is unchanged, and leaves it untouched when the
        // preset has no message id.
        if (want == _shownText || string.IsNullOrEmpty(preset?.msgID)) return;
        var all = Toolbox.Instance?.allDDSMessages;
        if (all == null || !all.TryGetValue(preset.msgID, out var msg)) return;
        if (msg?.blocks == null || msg.blocks.Count == 0) return;
        // Only the first block is rewritten; later blocks keep their text.
        SOD.Common.Lib.DdsStrings.AddOrUpdate("dds.blocks", msg.blocks[0].blockID, want);
        _shownText = want;
    }

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            // Hidden while the citizen is still pressed, so the badge cannot be shown again until
            // the pressure lapses.
            bool shown = Model.Employment.Employed && saysTo != null && !saysTo.isEnforcer && !IsPressed(saysTo);
            if (shown) Retitle(preset);
            return shown;
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"[badge] {ex.Message}"); return false; }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance,
        EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => DialogController.ForceSuccess.forceSuccess;

    // Presets unknown to these lists keep their vanilla odds, and the Prefix passes them through untouched
    private static readonly System.Collections.Generic.HashSet<string> Questions = new()
    {
        "Introduce", "DoYouKnowThisPerson", "SeenOrHeardUnusual", "LastCalled", "AskForPrints"
    };

    /// <summary>Options that get into a citizen's home.</summary>
    private static readonly System.Collections.Generic.HashSet<string> Overreach = new()
    {
        "TakeALookAround", "GivePassword"
    };

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
        NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    {
        if (saysTo == null) return;
        // Re-using the badge overwrites the end time. With BadgeHours at 2 and game time 10,
        // pressure runs until 12.
        Pressed[saysTo.humanID] = SessionData.Instance.gameTime + Plugin.Cfg.BadgeHours.Value;
        Plugin.Log.LogInfo($"[badge] pressed {saysTo.GetCitizenName()}");
    }

    public static string Answer()
        => "...Fine. What do you need, detective?";

    [HarmonyPatch(typeof(DialogController), nameof(DialogController.ExecuteDialog))]
    public static class Press
    {
        /// <summary>
        /// Forces a question to a pressed citizen to succeed before ExecuteDialog runs the
        /// preset's actions; an overreach without a warrant for their home files a complaint.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(800)]
        public static void Prefix(EvidenceWitness.DialogOption dialog, Interactable saysTo,
            ref DialogController.ForceSuccess forceSuccess)
        {
            try
            {
                string name = dialog?.preset?.name;
                var c = saysTo?.isActor?.TryCast<Citizen>();
                if (Plugin.Cfg.DebugLogging.Value && c != null && IsPressed(c))
                    Plugin.Log.LogInfo($"[badge] asked {c.GetCitizenName()}: {name ?? "?"} (preset {dialog?.preset?.presetName ?? "?"}), forceSuccess {forceSuccess}");
                // An outcome already forced either way by something else is left alone.
                if (forceSuccess != DialogController.ForceSuccess.notForced) return;
                if (name == null) return;
                bool question = Questions.Contains(name);
                bool overreach = Overreach.Contains(name);
                if (!question && !overreach) return;
                var target = saysTo?.isActor?.TryCast<Citizen>();
                if (target == null || !Model.Employment.Employed) return;
                if (!IsPressed(target)) return;
                // Overreach options are forced too, so the citizen complies before any complaint
                // is filed.
                forceSuccess = DialogController.ForceSuccess.forceSuccess;
                if (!overreach) return;
                // their own warranted home is fair game
                if (Model.Warrants.Covers(target.home)) return;
                Plugin.Log.LogInfo($"[badge] overreach: {name} with {target.GetCitizenName()}");
                // Filed on every successful overreach, so repeated use draws repeated strikes.
                Model.Discipline.Strike("Complaint",
                    Model.MailLinks.Name(target, "") + " filed a complaint: you used your badge to get into their home without a warrant. " + Model.CaptainVoice.Pick(
                        new[] {
                            "That's not what the badge is for.",
                        },
                        new[] {
                            "The badge isn't a key.",
                            "Get a warrant next time.",
                        },
                        new[] {
                            "I know you're trying to get results, but that's not what the badge is for.",
                            "Please don't put me in this position again.",
                        },
                        new[] {
                            "Do you know what a complaint like that does upstairs?",
                            "The phone's been ringing about it all morning.",
                        },
                        new[] {
                            "Entry without a warrant is a breach of procedure.",
                            "The badge doesn't replace a warrant. Ever.",
                        },
                        new[] {
                            "Funny thing about the badge: it opens every door right up until someone files a complaint. Get a warrant.",
                            "I admire the confidence. They didn't. Next time, bring a warrant along for company.",
                        }));
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"[badge] {ex.Message}"); }
        }
    }
}
