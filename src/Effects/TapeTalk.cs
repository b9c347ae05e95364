using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace DetectiveRoutine.Effects
{
    // Talking to an enforcer. When the player talks to one who is still
    // marked as busy with something, the mark is cleared so the talk goes
    // through. With DebugLogging on, the log also says why one may ignore
    // the player, and who put up a police tape or street cordon and in what
    // state.
    public static class TapeTalk
    {
        private static float _lookedSince;
        private static bool _lookedLogged;

        private static nint _looked = IntPtr.Zero;

        private static float _nextCheck;
        private static readonly Dictionary<int, float> _lastLog = new Dictionary<int, float>();

        // Real seconds: how often the look is checked, how long the player must keep looking at
        // one enforcer before anything happens, and how long before the same enforcer is
        // described in the log again.
        private const float CheckEvery = 0.25f;
        private const float LookSeconds = 1f;
        private const float LogAgain = 30f;

        // The enforcer the player looks at. Once looked at for LookSeconds, a stale alert is
        // cleared (FixTapeTalk), and with DebugLogging on he is described once per look, with
        // whether he offers the talk.
        public static void Tick()
        {
            var fix = Plugin.Cfg.FixTapeTalk.Value;
            var debug = Plugin.Cfg.DebugLogging.Value;
            if (!fix && !debug)
                return;
            // Unscaled real time, so the pace holds whatever the game speed.
            var now = Time.unscaledTime;
            if (now < _nextCheck)
                return;
            _nextCheck = now + CheckEvery;

            var ic = InteractionController.Instance;
            var target = ic?.currentLookingAtInteractable?.interactable;
            var human = target?.isActor?.TryCast<Human>();
            // Only enforcers other than the player; looking away ends the look.
            if (human == null || human.isPlayer || !human.isEnforcer)
            {
                _looked = IntPtr.Zero;
                return;
            }
            // A new face starts a new look. Compared by native pointer, as two wrappers of one
            // enforcer need not be the same managed object.
            if (human.Pointer != _looked)
            {
                _looked = human.Pointer;
                _lookedSince = now;
                _lookedLogged = false;
                return;
            }
            if (now - _lookedSince < LookSeconds)
                return;
            // Left alone while the player is in dialog or locked into an interaction, as in
            // Unstick.
            if (ic.dialogMode || ic.lockedInInteraction != null)
                return;

            if (fix)
                ClearStaleAlert(human, target);

            if (!debug || _lookedLogged)
                return;
            _lookedLogged = true;
            // The same enforcer looked at again and again is described at most every LogAgain
            // seconds.
            if (_lastLog.TryGetValue(human.humanID, out var last) && now - last < LogAgain)
                return;
            _lastLog[human.humanID] = now;
            Plugin.Log.LogInfo($"[tape] looking at {human.GetCitizenName()}: {Describe(human)}; talk {TalkOffer(target)}");
        }

        // With DebugLogging on: who put something up, and in what state.
        static void LogPlacement(Actor who, string what)
        {
            if (!Plugin.Cfg.DebugLogging.Value)
                return;
            try
            {
                var human = who?.TryCast<Human>();
                if (human == null)
                    return;
                Plugin.Log.LogInfo($"[tape] {human.GetCitizenName()} {what}: {Describe(human)}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[tape] probe: {e.Message}"); }
        }

        // An enforcer left on alert with nothing to react to (no reaction,
        // pursuit or combat) has the escalation cleared, and the target's
        // actions are rebuilt.
        static void ClearStaleAlert(Human human, Interactable target)
        {
            var ai = human.ai;
            // Nothing to clear when escalation is zero or below.
            if (ai == null || human.escalationLevel <= 0)
                return;
            // An enforcer who is reacting, pursuing or fighting keeps the alert.
            if (ai.reactionState != NewAIController.ReactionState.none || ai.persuit || ai.inCombat)
                return;
            var escalation = human.escalationLevel;
            human.SetEscalation(0);
            // Rebuilt so that actions depending on the alert, such as TalkTo, are offered again.
            target.UpdateCurrentActions();
            Plugin.Log.LogInfo($"[tape] {human.GetCitizenName()} was still on alert (escalation {escalation}) with nothing to react to; " +
                               "cleared so you can talk");
        }

        // Whether the target currently offers the TalkTo action.
        static string TalkOffer(Interactable target)
        {
            var actions = target.currentActions;
            if (actions == null)
                return "no action list";
            foreach (var pair in actions)
            {
                var current = pair.Value;
                var action = current?.currentAction?.action;
                // Reports only the first TalkTo entry found.
                if (current != null && action != null && action.presetName == "TalkTo")
                    return $"offered (shown {current.display}, enabled {current.enabled})";
            }
            return $"NOT offered ({actions.Count} actions)";
        }

        // What the enforcer is busy with, the state of the AI, who holds the
        // usage point, the crime scene guarded, and what holds the player back.
        static string Describe(Human human)
        {
            var sb = new StringBuilder();
            var ai = human.ai;
            sb.Append($"busy with {human.interactingWith?.name ?? "nothing"}");
            sb.Append($", goal {ai?.currentGoal?.preset?.name ?? "none"}, action {ai?.currentAction?.preset?.name ?? "none"}");
            if (ai != null)
                sb.Append($", reaction {ai.reactionState}, escalation {human.escalationLevel}, fleeing {ai.inFleeState}, " +
                          $"pursuing {ai.persuit}, combat {ai.inCombat}, restrained {ai.restrained}, ko {ai.ko}");
            if (human.isAsleep || human.isStunned)
                sb.Append($", asleep {human.isAsleep}, stunned {human.isStunned}");

            // Each entry lists a usage point slot and the citizen holding it.
            var users = human.interactable?.usagePoint?.users;
            if (users != null && users.Count > 0)
            {
                sb.Append(", usage point used by");
                foreach (var pair in users)
                    sb.Append($" {pair.Key}:{pair.Value?.GetCitizenName() ?? "?"}");
            }

            var scene = Model.CrimeScenes.GuardedBy(human);
            sb.Append(scene == null
                ? ", no crime scene"
                : $", crime scene {scene.Location.name} (guard {scene.Call.guard == human.humanID})");

            var player = Player.Instance;
            if (player != null && player.illegalStatus)
                sb.Append($"; YOU are outside the law (trespassing {player.isTrespassing}, illegal action {player.illegalActionActive})");

            var ic = InteractionController.Instance;
            if (ic != null && (ic.dialogMode || ic.lockedInInteraction != null))
                sb.Append($"; you are in dialog {ic.dialogMode}, locked in {ic.lockedInInteraction?.name ?? "nothing"}");

            return sb.ToString();
        }

        [HarmonyPatch(typeof(ActionController), nameof(ActionController.TalkTo))]
        public static class Unstick
        {
            [HarmonyPrefix]
            public static void Prefix(Interactable what, Actor who)
            {
                try
                {
                    // Only the player's talk attempts are examined.
                    if (who == null || !who.isPlayer)
                        return;
                    var human = what?.isActor?.TryCast<Human>();
                    // Only enforcers other than the player.
                    if (human == null || human.isPlayer || !human.isEnforcer)
                        return;

                    var busyWith = human.interactingWith;
                    if (busyWith != null && Plugin.Cfg.FixTapeTalk.Value)
                    {
                        var ic = InteractionController.Instance;
                        // Skipped while the player is already in dialog or locked into an
                        // interaction, so an ongoing one is not cut short.
                        if (ic != null && !ic.dialogMode && ic.lockedInInteraction == null)
                        {
                            // Cleared in the prefix, so the game's TalkTo sees the enforcer as
                            // free. The original always runs afterwards.
                            human.SetInteracting(null);
                            Plugin.Log.LogInfo($"[tape] {human.GetCitizenName()} was still marked as busy with {busyWith.name ?? "something"}; cleared so you can talk");
                        }
                    }

                    if (Plugin.Cfg.DebugLogging.Value)
                    {
                        var ai = human.ai;
                        // A restrained enforcer is not reported, even when fleeing or reacting.
                        if (ai != null && !ai.restrained &&
                            (ai.inFleeState || ai.reactionState != NewAIController.ReactionState.none))
                            Plugin.Log.LogInfo($"[tape] {human.GetCitizenName()} may ignore you: reaction state {ai.reactionState}, fleeing {ai.inFleeState}");
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[tape] talk check: {e.Message}"); }
            }
        }

        [HarmonyPatch(typeof(ActionController), nameof(ActionController.PutUpPoliceTape))]
        public static class Probe
        {
            [HarmonyPostfix]
            public static void Postfix(Actor who) => LogPlacement(who, "put up police tape");
        }

        [HarmonyPatch(typeof(ActionController), nameof(ActionController.PutUpStreetCrimeScene))]
        public static class StreetProbe
        {
            [HarmonyPostfix]
            public static void Postfix(Actor who) => LogPlacement(who, "put up a street cordon");
        }
    }
}
