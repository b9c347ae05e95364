using System;
using HarmonyLib;
using UnityEngine;

namespace DetectiveRoutine.Effects
{
    // The CCTV side of the service key: which locks are CCTV padlocks, the box each belongs to,
    // turning the key, and the prompt that offers the key instead of the pick.
    public static partial class ServiceKey
    {
        /// <summary>
        /// Frames after a turn of the key on which the lock and its box are rebuilt: the next
        /// one, and a later one for a game that settles the lock over a few frames.
        /// </summary>
        static readonly int[] RefreshAfter = { 1, 5 };

        // The box is recognised by its preset, remembered by pointer once seen.
        static bool IsBox(Interactable i)
        {
            if (i?.preset == null)
                return false;
            if (_boxPreset != IntPtr.Zero && i.preset.Pointer == _boxPreset)
                return true;
            if (!IsBoxPreset(i))
                return false;
            _boxPreset = i.preset.Pointer;
            return true;
        }

        static Interactable FirstBox(Il2CppSystem.Collections.Generic.List<Interactable> list)
        {
            if (list == null)
                return null;
            foreach (var i in list)
                if (IsBox(i))
                    return i;
            return null;
        }

        // The CCTV box a lock belongs to: the lock itself when it is the box, otherwise the box
        // on the same piece of furniture. A lock on no known box still counts when its own names
        // say CCTV; it then stands for its own box. Null for anything else.
        static Interactable CctvBox(Interactable what)
        {
            if (what == null)
                return null;
            if (IsBox(what))
                return what;
            var furniture = what.furnitureParent;
            if (furniture != null)
            {
                // Built-in parts are looked at before the ones spawned on the furniture.
                var box = FirstBox(furniture.integratedInteractables) ?? FirstBox(furniture.spawnedInteractables);
                if (box != null)
                    return box;
            }
            return IsCctv(what) ? what : null;
        }

        // A lock that can be picked, on a CCTV box. Whether it stands on a street is left to
        // StreetBox. The first preset found is remembered by pointer, so later looks at the same
        // kind of padlock skip the search.
        static bool IsCctvPadlock(Interactable i)
        {
            if (i?.preset == null || IsBox(i))
                return false;
            if (_padlockPreset != IntPtr.Zero && i.preset.Pointer == _padlockPreset)
                return CctvBox(i) != null;
            if (CctvBox(i) == null || LockpickAction(i.preset) == null)
                return false;
            _padlockPreset = i.preset.Pointer;
            return true;
        }

        // The key answers a pick of a street CCTV padlock: a locked one is opened, an open one
        // locked again. True when the key was used, so the caller skips the game's pick.
        static bool TryUse(Interactable what, string where)
        {
            if (what == null || !Detective() || !IsCctvPadlock(what))
                return false;
            var box = StreetBox(what, out var place);
            if (box == null)
                return false;
            var player = Player.Instance;
            if (player == null)
                return false;
            LogOnce(what, box, place);

            // Read before the turn, so the log says what the key did.
            var opening = what.locked;
            what.SetLockedState(!opening, player, true, false);
            Plugin.Log.LogInfo($"[access] service key ({where}): {(opening ? "unlocked" : "locked")} {Describe(what)} at {place?.name ?? "?"}");

            // The prompt still shows the state before the turn; the lock and its box are
            // rebuilt on the coming frames, which Tick runs.
            _refreshLock = what;
            _refreshBox = box.Pointer == what.Pointer ? null : box;
            var frame = Time.frameCount;
            _refreshFrames = Array.ConvertAll(RefreshAfter, n => frame + n);
            return true;
        }

        // The lock's action list, as the game builds it: for a detective at a street CCTV
        // padlock the pick is offered as the key's own Unlock (or Lock), legal and free. The
        // copies keep the pick's action, so using them still reaches the Lockpick prefix, which
        // turns the key.
        [HarmonyPatch(typeof(Interactable), nameof(Interactable.UpdateCurrentActions))]
        public static class Prompt
        {
            [HarmonyPostfix]
            public static void Postfix(Interactable __instance)
            {
                try
                {
                    var actions = __instance?.currentActions;
                    if (actions == null || actions.Count == 0 || !Detective() || !IsCctvPadlock(__instance))
                        return;
                    if (StreetBox(__instance, out _) == null)
                        return;
                    var pick = LockpickAction(__instance.preset);
                    if (pick == null)
                        return;
                    EnsureStrings();
                    var key = __instance.locked ? UnlockAction(pick) : LockAction(pick);
                    foreach (var pair in actions)
                    {
                        var current = pair.Value;
                        var action = current?.currentAction;
                        // Only the pick itself is swapped; every other entry is the game's own.
                        if (action == null || action.action == null || action.action.name != "Lockpick")
                            continue;
                        current.currentAction = key;
                        // The key needs no lockpicks and breaks no law, so whatever held the pick
                        // back does not hold it back.
                        current.display = true;
                        current.enabled = true;
                    }
                }
                catch (Exception e) { Warn("(prompt)", e); }
            }
        }
    }
}
