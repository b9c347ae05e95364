using BepInEx.Logging;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace DetectiveRoutine.Cruncher
{
    /// <summary>
    /// Places NPC props in the open space beside the player's computer.
    ///
    /// There are two paths. World placement always works: it takes the computer and shifts the
    /// position a little left of the monitor.
    ///
    /// When the computer sits on a real furniture arrangement, the item goes on a free subObject
    /// instead. If no subObject is free, we fall back to the open spot.
    /// </summary>
    public static class DeskSpot
    {
        // How far beside the computer to put things, so they don't land under the monitor.
        private const float LeftOf = 0.4f;

        /// <summary>
        /// Creates the interactable for an NPC prop beside the player's computer. Returns null if there
        /// is no player or no computer.
        /// </summary>
        /// <param name="trash">Mark the created item as trash.</param>
        public static Interactable Put(InteractablePreset preset, Human belongsTo, Human writer,
            Human receiver, string dds = "", bool trash = false)
        {
            Interactable item = Place(preset, belongsTo, writer, receiver, dds);

            if (trash && item != null)
            {
                // A trash-marking failure is only logged; the placed item is still returned.
                try { item.MarkAsTrash(true, false, 0f); }
                catch (System.Exception e)
                { Plugin.Log.LogWarning($"[desk] couldn't mark {preset.presetName} as trash: {e.Message}"); }
            }

            return item;
        }

        private static Interactable Place(InteractablePreset preset, Human belongsTo, Human writer,
            Human receiver, string dds)
        {
            // An empty passed-variable list for the creator.
            static Il2CppSystem.Collections.Generic.List<Interactable.Passed> Passed() =>
                new Il2CppSystem.Collections.Generic.List<Interactable.Passed>();

            Player p = Player.Instance;
            var computer = p?.computerInteractable;
            if (p == null || computer == null) return null;

            // Subtracting the player's right vector puts the spot 0.4 units to the player's left,
            // whichever way the desk faces.
            Vector3 target = computer.wPos - p.transform.right * LeftOf;
            FurnitureLocation desk = computer.furnitureParent;

            // When the computer sits on a real furniture arrangement, the item can go on a free
            // subObject instead.
            FurniturePreset.SubObject spot = desk != null ? FreeSpot(preset, desk, target) : null;
            if (desk != null && spot != null)
            {
                Interactable item = InteractableCreator.Instance.CreateFurnitureSpawnedInteractable(
                    preset, desk, spot, belongsTo, writer, receiver, Passed(), null, null, dds);

                // A null result falls through to world placement rather than returning null.
                if (item != null)
                {
                    Plugin.Log.LogInfo($"[desk] {preset.presetName} placed on {desk.furniture?.name} ({spot.preset?.name})");
                    return item;
                }
            }

            // The fallback when there's no free subObject or the furniture spawn failed. The item
            // is turned half around from the player's facing.
            Plugin.Log.LogInfo($"[desk] no free spot for {preset.presetName} on {desk?.furniture?.name ?? "no furniture"}, putting it left of the cruncher");
            // Yaw is the player's plus 180 so the item faces back toward them; a player at 30
            // degrees gives 210.
            Vector3 rot = new Vector3(0f, p.transform.eulerAngles.y + 180f, 0f);
            return InteractableCreator.Instance.CreateWorldInteractable(
                preset, belongsTo, writer, receiver, target, rot, Passed(), null, dds);
        }

        /// <summary>
        /// The free subObject on this furniture arrangement closest to where we'd put the item,
        /// preferring those whose object class suits the item.
        ///
        /// SubObjects already used by the desk's spawned interactables are skipped.
        /// </summary>
        private static FurniturePreset.SubObject FreeSpot(InteractablePreset preset,
            FurnitureLocation desk, Vector3 target)
        {
            var subObjects = desk.furniture?.subObjects;
            if (subObjects == null) return null;

            // Keyed by native pointer because two Il2Cpp wrappers for the same object need not be
            // the same managed instance.
            var taken = new System.Collections.Generic.HashSet<nint>();
            if (desk.spawnedInteractables != null)
            {
                foreach (Interactable held in desk.spawnedInteractables)
                    if (held?.subObject != null) taken.Add(held.subObject.Pointer);
            }

            // Classes are a score rather than a filter: a subObject of an unsuitable class gets a
            // large penalty, so it is only chosen when nothing suitable is free.
            var classes = new System.Collections.Generic.HashSet<nint>();
            void AddClasses(Il2CppSystem.Collections.Generic.List<SubObjectClassPreset> list)
            {
                if (list == null) return;
                foreach (var c in list) if (c != null) classes.Add(c.Pointer);
            }
            AddClasses(preset.subObjectClasses);
            AddClasses(preset.backupClasses);
            AddClasses(preset.putDownPositions);

            Transform surface = desk.spawnedObject != null ? desk.spawnedObject.transform : null;

            FurniturePreset.SubObject best = null;
            float bestDist = float.MaxValue;
            foreach (var s in subObjects)
            {
                if (s?.preset == null || taken.Contains(s.Pointer)) continue;

                // Squared distance in world units: a subObject 0.4 from the target scores 0.16.
                // With no spawned surface every score starts at 0, so the first free subObject
                // wins, preferring a suitable class.
                float d = surface != null ? (surface.TransformPoint(s.localPos) - target).sqrMagnitude : 0f;
                // sqrt(1000) is about 31.6, so a suitable subObject up to roughly 31.6 units from
                // the target still beats an unsuitable one sitting on it.
                if (!classes.Contains(s.preset.Pointer)) d += 1000f;

                // Strict comparison, so on a tie the earlier subObject in the list is kept.
                if (d < bestDist)
                {
                    best = s;
                    bestDist = d;
                }
            }

            return best;
        }
    }
}
