using HarmonyLib;
using Il2CppInterop.Runtime;
using SOD.Common.Helpers.DialogObjects;
using System.Collections.Generic;
using SOD.Common.Lib;
using UnityEngine;
using DetectiveRoutine.Model;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// The badge is the other way an enforcer gets answers: show it and citizens
/// answer interview questions for free until it expires (BadgeHours). Pressed
/// questions always succeed. Asking to look around or for a password under the
/// badge also succeeds, but without a warrant for their home the citizen files
/// a complaint, and that is a strike.
/// </summary>
public class BadgeLogic : IDialogLogic
{
    /// <summary>
    /// Preset names that the Free patch makes cost nothing and that Press forces to succeed while
    /// the citizen is pressed.
    /// </summary>
    static readonly HashSet<string> Questions = new()
    {
        "Introduce", "DoYouKnowThisPerson", "SeenOrHeardUnusual", "LastCalled",
        "AskForPrints",
    };

    // Asks that go beyond questions: they get you into the citizen's home.
    static readonly HashSet<string> Overreach = new()
    {
        "TakeALookAround", "GivePassword",
    };

    /// <summary>
    /// Maps humanID to the game time the badge stops working on that citizen. An expired entry
    /// just fails IsPressed until a new press overwrites it; all are cleared with the rest of the
    /// per-game state (Warrants.Reset). Presses are not saved.
    /// </summary>
    static readonly Dictionary<int, float> Pressed = new();

    public static void Reset() => Pressed.Clear();

    /// <summary>
    /// The last title written, so the dialog string is only rewritten when the title changes.
    /// </summary>
    string _shownText;

    static bool IsPressed(Citizen c) =>
        Pressed.TryGetValue(c.humanID, out var until) && SessionData.Instance.gameTime < until;

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            // Hidden from an enforcer who recognises you as one, and from a citizen already
            // pressed, so a press cannot be renewed before it runs out.
            bool shown = Employment.Employed && saysTo != null
                && (!saysTo.isEnforcer || !Recognise.AsEnforcer(saysTo)) && !IsPressed(saysTo);
            if (shown) Retitle(preset);
            return shown;
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"[badge] {e.Message}"); return false; }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance,
        EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => DialogController.ForceSuccess.success;

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
        NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    {
        if (saysTo == null) return;
        // BadgeHours is added straight onto game time: pressed at 14.5 with BadgeHours 2, the
        // badge holds until 16.5.
        Pressed[saysTo.humanID] = SessionData.Instance.gameTime + Plugin.Cfg.BadgeHours.Value;
        Plugin.Log.LogInfo($"[badge] pressed {saysTo.GetCitizenName()}");
    }

    public static string Answer() => "...Fine. What do you need, detective?";

    void Retitle(DialogPreset preset)
    {
        var title = (Employment.Division?.name ?? "Enforcer Division") + ". I need your cooperation.";
        // Without a message ID there is no block to retitle.
        if (title == _shownText || string.IsNullOrEmpty(preset?.msgID)) return;
        var all = Toolbox.Instance?.allDDSMessages;
        if (all == null || !all.TryGetValue(preset.msgID, out var msg) || msg?.blocks == null || msg.blocks.Count == 0) return;
        // Overwrites the text of the message's first block, and every use of that block ID shows
        // the new title.
        DdsStrings.AddOrUpdate("dds.blocks", msg.blocks[0].blockID, title);
        _shownText = title;
    }

    /// <summary>Pressed questions cost nothing.</summary>
    [HarmonyPatch(typeof(DialogPreset), nameof(DialogPreset.GetCost))]
    public static class Free
    {
        [HarmonyPostfix]
        public static void Postfix(DialogPreset __instance, Actor talkingTo, ref int __result)
        {
            try
            {
                // Only a positive cost on one of the questions is cleared; overreach asks keep
                // their price.
                if (__result <= 0 || __instance?.name == null || !Questions.Contains(__instance.name)) return;
                var c = talkingTo?.TryCast<Citizen>();
                if (c != null && Employment.Employed && IsPressed(c)) __result = 0;
            }
            catch { }
        }
    }

    /// <summary>
    /// A pressed citizen answers the badge's questions and overreach asks without
    /// fail. An overreach ask into a home no warrant covers draws a complaint.
    /// </summary>
    [HarmonyPatch(typeof(DialogController), nameof(DialogController.ExecuteDialog))]
    public static class Press
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        public static void Prefix(EvidenceWitness.DialogOption dialog, Interactable saysTo, ref DialogController.ForceSuccess forceSuccess)
        {
            string name = null;
            try
            {
                name = dialog?.preset?.name;
                var citizen = saysTo?.isActor?.TryCast<Citizen>();
                if (Plugin.Cfg.DebugLogging.Value && citizen != null && IsPressed(citizen))
                    Plugin.Log.LogInfo($"[badge] asked {citizen.GetCitizenName()}: {name ?? "?"} (preset {dialog?.preset?.presetName ?? "?"}), forceSuccess {forceSuccess}");
                // An override that is already set, success or failure, is left as it is.
                if (forceSuccess != DialogController.ForceSuccess.none || name == null) return;
                bool question = Questions.Contains(name);
                bool overreach = Overreach.Contains(name);
                if (!question && !overreach) return;
                var said = saysTo?.isActor?.TryCast<Citizen>();
                if (said == null || !Employment.Employed || !IsPressed(said)) return;
                // Overreach asks are forced to succeed too; the complaint below comes on top of
                // the success, not instead of it.
                forceSuccess = DialogController.ForceSuccess.success;
                // the badge isn't a key, but a warrant for their home is
                if (!overreach || Warrants.Covers(said.home)) return;
                Plugin.Log.LogInfo($"[badge] overreach: {name} with {said.GetCitizenName()}");
                // Each uncovered overreach ask while pressed is a separate strike; repeats are not
                // merged.
                Discipline.Strike("Complaint", MailLinks.Name(said, "") +
                    " filed a complaint: you used your badge to get into their home without a warrant. " +
                    CaptainVoice.Pick(
                        new[] { "That's not what the badge is for." },
                        new[] { "The badge isn't a key.", "Get a warrant next time." },
                        new[] { "I know you're trying to get results, but that's not what the badge is for.", "Please don't put me in this position again." },
                        new[] { "Do you know what a complaint like that does upstairs?", "The phone's been ringing about it all morning." },
                        new[] { "Entry without a warrant is a breach of procedure.", "The badge doesn't replace a warrant. Ever." },
                        new[] { "Funny thing about the badge: it opens every door right up until someone files a complaint. Get a warrant.", "I admire the confidence. They didn't. Next time, bring a warrant along for company." }));
            }
            catch (System.Exception e) { Plugin.Log.LogError($"[badge] {e.Message}"); }
        }
    }
}
