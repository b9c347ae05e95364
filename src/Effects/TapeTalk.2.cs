/*
 * When the player starts talking to an enforcer, a Harmony prefix on ActionController.TalkTo drops
 * that enforcer's leftover interactingWith mark. It does this only if FixTapeTalk is on and the
 * player is neither in dialog nor locked into an interaction. With debug logging on, it then
 * reports a reaction or flee state that may still make the enforcer ignore the player. Two
 * postfixes on the police-tape and street-cordon actions log who placed them, together with a
 * one-line snapshot of that human's state built by Describe. The snapshots and the ignore warning
 * depend on DebugLogging, but the line reporting a cleared mark is always written.
 */
using System.Text;
using DetectiveRoutine.Model;
using HarmonyLib;

namespace DetectiveRoutine.Effects;

/// <summary>
/// Enforcers working a scene or a cordon can be left marked as busy and refuse to talk.
/// When the player speaks to one, a stale busy mark is cleared, and the reasons they may
/// still ignore the player are logged.
/// </summary>
public static class TapeTalk
{
    private static float _lookedSince;
    private static bool _lookedLogged;
    private static float _nextCheck;
    private static nint _looked = System.IntPtr.Zero;

    /// <summary>Last log time by human id.</summary>
    private static readonly System.Collections.Generic.Dictionary<int, float> _lastLog = new();

    /// <summary>
    /// The debug check comes first, so the snapshot is only built when it will be logged. Actors
    /// that are not Humans are skipped. Exceptions are caught and logged as warnings, so a failing
    /// probe does not propagate into the patched tape action.
    /// </summary>
    private static void LogPlacement(Actor who, string what)
    {
        if (!Plugin.Cfg.DebugLogging.Value) return;
        try
        {
            Human human = who?.TryCast<Human>();
            if (human == null) return;
            Plugin.Log.LogInfo($"[tape] {human.GetCitizenName()} {what}: {Describe(human)}");
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"[tape] probe: {ex.Message}"); }
    }

    private static void ClearStaleAlert(Human human, Interactable target)
    {
        NewAIController ai = human.ai;
        if (ai == null || human.escalationLevel <= 0) return;
        if (ai.reactionState != NewAIController.ReactionState.none || ai.persuit || ai.inCombat) return;
        int was = human.escalationLevel;
        human.SetEscalation(0);
        target.UpdateCurrentActions();
        Plugin.Log.LogInfo(
            $"[tape] {human.GetCitizenName()} was still on alert (escalation {was}) with nothing to react to; " +
            "cleared so you can talk");
    }

    private static string TalkOffer(Interactable target)
    {
        var actions = target.currentActions;
        if (actions == null) return "no action list";
        foreach (var entry in actions)
        {
            Interactable.InteractableCurrentAction current = entry.Value;
            AIActionPreset action = current?.currentAction?.action;
            if (current != null && action != null && action.presetName == "TalkTo")
                return $"offered (shown {current.display}, enabled {current.enabled})";
        }
        return $"NOT offered ({actions.Count} actions)";
    }

    /// <summary>
    /// The snapshot joins the human's own state with commas, then adds the player's state after
    /// semicolons. With nothing set, it reads "busy with nothing, goal none, action none, no crime
    /// scene".
    /// </summary>
    private static string Describe(Human human)
    {
        var sb = new StringBuilder();
        NewAIController ai = human.ai;
        sb.Append($"busy with {human.interactingWith?.name ?? "nothing"}");
        sb.Append($", goal {ai?.currentGoal?.preset?.name ?? "none"}, action {ai?.currentAction?.preset?.name ?? "none"}");
        // AI flags, along with the escalation level, are only written when the human has an AI
        // controller.
        if (ai != null)
            sb.Append($", reaction {ai.reactionState}, escalation {human.escalationLevel}, fleeing {ai.inFleeState}, " +
                      $"pursuing {ai.persuit}, combat {ai.inCombat}, restrained {ai.restrained}, ko {ai.ko}");
        // Sleep and stun appear only when at least one of them is true.
        if (human.isAsleep || human.isStunned)
            sb.Append($", asleep {human.isAsleep}, stunned {human.isStunned}");
        // Each user of the human's usage point is written as key:name, with "?" for a null user.
        var users = human.interactable?.usagePoint?.users;
        if (users != null && users.Count > 0)
        {
            sb.Append(", usage point used by");
            foreach (var user in users)
                sb.Append($" {user.Key}:{user.Value?.GetCitizenName() ?? "?"}");
        }
        CrimeScenes.Scene scene = CrimeScenes.GuardedBy(human);
        // The guard flag is true when the crime scene's call names this human as its guard.
        sb.Append(scene == null ? ", no crime scene" : $", crime scene {scene.Location.name} (guard {scene.Call.guard == human.humanID})");
        Player player = Player.Instance;
        // The player's trespass and illegal-action flags are added only while illegalStatus is
        // set.
        if (player != null && player.illegalStatus)
            sb.Append($"; YOU are outside the law (trespassing {player.isTrespassing}, illegal action {player.illegalActionActive})");
        InteractionController interaction = InteractionController.Instance;
        if (interaction != null)
        {
            // The dialog part is added only while a dialog or locked interaction is open.
            if (interaction.dialogMode || interaction.lockedInInteraction != null)
                sb.Append($"; you are in dialog {interaction.dialogMode}, locked in {interaction.lockedInInteraction?.name ?? "nothing"}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Clears a stale busy mark when the player talks to an enforcer, as long as the
    /// player is not already in a dialog or locked into an interaction.
    /// </summary>
    [HarmonyPatch(typeof(ActionController), nameof(ActionController.TalkTo))]
    public static class Unstick
    {
        [HarmonyPrefix]
        public static void Prefix(Interactable what, Actor who)
        {
            try
            {
                // Only talks started by the player are handled.
                if (who == null || !who.isPlayer) return;
                Human human = what?.isActor?.TryCast<Human>();
                // The target must be a non-player Human flagged as an enforcer; all other targets
                // pass through untouched.
                if (human == null || human.isPlayer || !human.isEnforcer) return;
                Interactable busyWith = human.interactingWith;
                // The mark is only cleared when one is set and FixTapeTalk is enabled.
                if (busyWith != null && Plugin.Cfg.FixTapeTalk.Value)
                {
                    InteractionController interaction = InteractionController.Instance;
                    // While a dialog or locked interaction is open, the enforcer's mark is left
                    // alone.
                    if (interaction != null && !interaction.dialogMode && interaction.lockedInInteraction == null)
                    {
                        // SetInteracting(null) drops the busy mark before TalkTo runs, so the talk
                        // proceeds against an enforcer with no interaction partner.
                        human.SetInteracting(null);
                        Plugin.Log.LogInfo($"[tape] {human.GetCitizenName()} was still marked as busy with {busyWith.name ?? "something"}; cleared so you can talk");
                    }
                }
                if (Plugin.Cfg.DebugLogging.Value)
                {
                    NewAIController ai = human.ai;
                    // Restrained enforcers are not reported.
                    if (ai != null && !ai.restrained)
                    {
                        // A warning is logged only if the enforcer is fleeing or has any reaction
                        // state other than none.
                        if (ai.inFleeState || ai.reactionState != NewAIController.ReactionState.none)
                            Plugin.Log.LogInfo($"[tape] {human.GetCitizenName()} may ignore you: reaction state {ai.reactionState}, " +
                                               $"fleeing {ai.inFleeState}");
                    }
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[tape] talk check: {ex.Message}"); }
        }
    }

    [HarmonyPatch(typeof(ActionController), nameof(ActionController.PutUpPoliceTape))]
    public static class Probe
    {
        /// <summary>
        /// This runs after the tape has been put up and logs the placer's state at that moment.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Actor who)
        {
            LogPlacement(who, "put up police tape");
        }
    }

    [HarmonyPatch(typeof(ActionController), nameof(ActionController.PutUpStreetCrimeScene))]
    public static class StreetProbe
    {
        /// <summary>
        /// This is the same snapshot as for tape, taken after a street cordon is placed.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Actor who)
        {
            LogPlacement(who, "put up a street cordon");
        }
    }
}
