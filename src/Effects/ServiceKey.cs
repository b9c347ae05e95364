using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace DetectiveRoutine.Effects
{
    // Detectives hold a CCTV service key for the padlocks on the street.
    //
    // Picking such a lock is answered by the key instead. This covers the
    // lockpick action itself and the padlock's own start of a pick, when the
    // player stands within four metres of it. While a locked CCTV padlock on
    // the street is in view, the lock line of the cursor (the percentage
    // followed by a bracket) reads "Service key" instead.
    public static partial class ServiceKey
    {
        /// <summary>
        /// Localisation codes for the two labels. EnsureStrings registers each under this form and
        /// under its lowercased form.
        /// </summary>
        private const string UnlockKey = "DRServiceUnlock";
        private const string LockKey = "DRServiceLock";

        /// <summary>
        /// Shared copies built from the first source passed in. A later call with another source
        /// still returns these.
        /// </summary>
        static InteractablePreset.InteractionAction _unlockAction;
        static InteractablePreset.InteractionAction _lockAction;

        static bool _stringsReady;
        static bool _actionsLogged;
        static nint _padlockPreset;
        static nint _boxPreset;
        static int _warnings;
        static float _lastWarning = -1000f;

        static Interactable _refreshLock;
        static int[] _refreshFrames = Array.Empty<int>();
        static Interactable _refreshBox;

        static readonly HashSet<string> Seen = new HashSet<string>();
        /// <summary>
        /// Matches from the start of a line through the first bracketed group that follows "digits
        /// %". For example "Pick 40% (2 left) x" becomes "Service key x".
        /// </summary>
        static readonly Regex LockLine = new Regex(@"[^\n]*\d+\s*%\s*\(\d+[^)\n]*\)", RegexOptions.Compiled);

        static void Warn(string where, Exception e)
        {
            _warnings++;
            var now = Time.unscaledTime;
            // The first warning carries the full exception. Later ones are logged at most once a
            // minute, as the message plus the running count.
            if (_warnings == 1)
                Plugin.Log.LogWarning($"[access] service key {where}: {e}");
            else if (now - _lastWarning >= 60f)
                Plugin.Log.LogWarning($"[access] service key {where}: {e.Message} ({_warnings} so far)");
            else
                return;
            // Only updated when something was logged, so suppressed warnings do not push the
            // one-minute window forward.
            _lastWarning = now;
        }

        /// <summary>
        /// Needs the config switch on, current employment, and no probation. Losing any one of
        /// these turns the key off at once.
        /// </summary>
        static bool Detective() =>
            Plugin.Cfg.ServiceKeyCCTV.Value &&
            Model.Employment.Employed && !Model.Discipline.OnProbation;

        // The CCTV box a lock belongs to, but only where the lock (or failing
        // that, the box) stands on a street rather than inside an address.
        static Interactable StreetBox(Interactable what, out NewGameLocation place)
        {
            place = null;
            var box = CctvBox(what);
            if (box == null)
                return null;
            // The lock's own node decides. The box's location is used only when the lock has no
            // node.
            place = what.node?.gameLocation ?? box.node?.gameLocation;
            // A location that counts as both a street and an address is excluded.
            return place?.thisAsStreet != null && place.thisAsAddress == null ? box : null;
        }

        // Apply a pending refresh: on each scheduled frame the lock's actions
        // (and the box's, if any) are rebuilt and the cursor is redrawn. Once
        // no scheduled frame is left, the refresh is dropped.
        public static void Tick()
        {
            if (_refreshFrames.Length == 0 || _refreshLock == null)
                return;
            var frame = Time.frameCount;
            var now = false;
            var more = false;
            // Frames may be listed in any order. The refresh runs once on each listed frame and
            // stays pending while any listed frame is still ahead.
            foreach (var f in _refreshFrames)
            {
                if (f == frame) now = true;
                if (f > frame) more = true;
            }
            // Every listed frame has passed, so the pending refresh is cleared.
            if (!more && !now)
            {
                _refreshLock = null;
                _refreshFrames = Array.Empty<int>();
                return;
            }
            if (!now)
                return;
            try
            {
                _refreshLock.UpdateCurrentActions();
                _refreshBox?.UpdateCurrentActions();
                var ic = InteractionController.Instance;
                if (ic != null)
                {
                    // Redrawing the cursor runs the Cursor postfix again, which reapplies the
                    // "Service key" text to the rebuilt prompt.
                    ic.OnPlayerLookAtInteractableChange();
                    ic.DisplayInteractionCursor(true, true);
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug($"[access] prompt refresh: {e.Message}"); }
        }

        // The new strings are added once, under both the code and its
        // lowercased form.
        static void EnsureStrings()
        {
            if (_stringsReady)
                return;
            // The flag is set before adding, so a throw below is not retried on later calls.
            _stringsReady = true;

            foreach (var (code, text) in new[]
            {
                (UnlockKey, "Unlock"),
                (LockKey, "Lock"),
            })
            {
                SOD.Common.Lib.DdsStrings.AddOrUpdate("ui.interaction", code, text);
                SOD.Common.Lib.DdsStrings.AddOrUpdate("ui.interaction", code.ToLowerInvariant(), text);
            }
        }

        // The padlock's lock-picking action. The actions found are logged
        // once.
        static InteractablePreset.InteractionAction LockpickAction(InteractablePreset preset)
        {
            var list = preset.GetActions(0);
            if (list == null)
                return null;

            InteractablePreset.InteractionAction lockpick = null;
            var names = new List<string>();
            foreach (var iter in list)
            {
                var a = iter;
                if (a == null)
                    continue;
                names.Add($"{a.interactionName}/{a.action?.name ?? "-"}{(a.actionIsIllegal ? " (illegal)" : "")}");
                // The first action whose underlying action is named "Lockpick" wins.
                if (lockpick == null && a.action != null && a.action.name == "Lockpick")
                    lockpick = a;
            }

            // Only the list of the first preset passed here is ever logged.
            if (!_actionsLogged)
            {
                _actionsLogged = true;
                Plugin.Log.LogInfo($"[access] padlock actions ({preset.name}): {string.Join(", ", names)}");
            }

            return lockpick;
        }

        // Copies of the lockpicking action under the key's own labels. They
        // are built once and shared. The copies are legal, carry no cost and
        // no strikethrough, and are not usable by AI.
        static InteractablePreset.InteractionAction UnlockAction(InteractablePreset.InteractionAction source) =>
            _unlockAction ?? (_unlockAction = Copy(source, UnlockKey));

        static InteractablePreset.InteractionAction LockAction(InteractablePreset.InteractionAction source) =>
            _lockAction ?? (_lockAction = Copy(source, LockKey));

        /// <summary>
        /// Keeps the source's action, key and sound. Everything that makes a pick illegal, costly
        /// or usable by AI is reset.
        /// </summary>
        static InteractablePreset.InteractionAction Copy(InteractablePreset.InteractionAction s, string name) =>
            new InteractablePreset.InteractionAction
            {
                interactionName = name,
                action = s.action,
                useDefaultKeySetting = s.useDefaultKeySetting,
                keyOverride = s.keyOverride,
                specialCase = s.specialCase,
                usableByAI = false,
                aiUsageDelay = s.aiUsageDelay,
                // Empty lists rather than null
                effectSwitchStates = new Il2CppSystem.Collections.Generic.List<InteractablePreset.SwitchState>(),
                onlyActiveIf = new Il2CppSystem.Collections.Generic.List<InteractablePreset.IfSwitchState>(),
                actionIsIllegal = false,
                availableWhileIllegal = true,
                availableWhileWitnessesToIllegal = true,
                onlyAvailableToRestrainedWhileIllegal = false,
                availableWhileLockedIn = s.availableWhileLockedIn,
                availableWhileJumping = s.availableWhileJumping,
                actionCost = 0,
                useStrikethrough = false,
                isHidingPlace = false,
                soundEvent = s.soundEvent,
                playOnTrigger = s.playOnTrigger,
            };

        /// <summary>
        /// Exact, case-sensitive preset name.
        /// </summary>
        static bool IsBoxPreset(Interactable i) =>
            i.preset != null && i.preset.name == "CCTVMonitorDoor";

        static bool Has(string s) => s != null && s.IndexOf("cctv", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// A case-insensitive "cctv" in any of these names is enough.
        /// </summary>
        static bool IsCctv(Interactable i) =>
            Has(i.preset?.name) || Has(i.preset?.presetName) || Has(i.name) || Has(SafeName(i)) || Has(ParentName(i));

        static string ParentName(Interactable i)
        {
            // A name that throws counts as no name.
            try { return i.parentTransform?.name; } catch { return null; }
        }

        static string SafeName(Interactable i)
        {
            if (i == null) return null;
            try { return i.GetName(); } catch { return null; }
        }

        static string Describe(Interactable i)
        {
            if (i == null)
                return "none";
            return $"\"{i.name}\" / \"{SafeName(i)}\" (preset {i.preset?.name ?? "?"}, " +
                   $"parent {i.parentTransform?.name ?? "?"}, locked {i.locked})";
        }

        // Each pairing of target preset and box preset is logged once.
        static void LogOnce(Interactable what, Interactable box, NewGameLocation place)
        {
            var key = $"{what.preset?.name}|{box.preset?.name}";
            if (!Seen.Add(key))
                return;
            Plugin.Log.LogInfo($"[access] CCTV lock seen: target {Describe(what)}, box {Describe(box)}, at {place?.name ?? "?"}");
        }

        [HarmonyPatch(typeof(ActionController), nameof(ActionController.Lockpick))]
        public static class Start
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            public static bool Prefix(Interactable what, Actor who)
            {
                try
                {
                    // Lockpicks by anyone other than the player run unchanged.
                    if (what == null || who == null || !who.isPlayer)
                        return true;
                    // False skips the game's lockpick, and only when the key was used.
                    return !TryUse(what, "Lockpick");
                }
                catch (Exception e)
                {
                    Warn("(lockpick)", e);
                    // On any failure the game's own lockpick runs.
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(Interactable), nameof(Interactable.OnLockpick))]
        public static class Begin
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            public static bool Prefix(Interactable __instance)
            {
                try
                {
                    if (!IsCctvPadlock(__instance))
                        return true;
                    var player = Player.Instance;
                    if (player == null)
                        return true;
                    // Beyond 4 m the pick starts as normal.
                    if (Vector3.Distance(player.transform.position, __instance.GetWorldPosition(true)) > 4f)
                        return true;
                    return !TryUse(__instance, "OnLockpick");
                }
                catch (Exception e)
                {
                    Warn("(begin)", e);
                    return true;
                }
            }
        }

        // The lock line of the cursor reads "Service key" for a locked CCTV
        // padlock on the street. Purely cosmetic, so failures are ignored.
        [HarmonyPatch(typeof(InteractionController), nameof(InteractionController.DisplayInteractionCursor))]
        public static class Cursor
        {
            [HarmonyPostfix]
            public static void Postfix(InteractionController __instance)
            {
                try
                {
                    var what = __instance?.currentLookingAtInteractable?.interactable;
                    // Needs a CCTV padlock that is still locked and a player who is a detective.
                    // Unlocked padlocks keep their normal line.
                    if (!IsCctvPadlock(what) || !what.locked || !Detective())
                        return;
                    if (StreetBox(what, out _) == null)
                        return;
                    var label = InterfaceControls.Instance?.interactionText;
                    if (label == null || string.IsNullOrEmpty(label.text))
                        return;
                    // Only the first matching line is replaced.
                    var text = LockLine.Replace(label.text, "Service key", 1);
                    // The label is written only when a line actually matched.
                    if (text != label.text)
                        label.text = text;
                }
                catch { }
            }
        }
    }
}
