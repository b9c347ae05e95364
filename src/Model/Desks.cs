using System.Collections.Generic;
using UnityEngine;

namespace DetectiveRoutine.Model
{
    // Finds the desks of an office and hands them to the player or takes them back,
    // together with the name placard and the photo on the employee board.
    public static class Desks
    {
        // Preset name of the name placard the game puts on desks.
        private const string PlacardPreset = "NamePlacard";

        /// <summary>
        /// Once set, placards are no longer attempted; nothing here sets it back, so it holds for
        /// the rest of the session.
        /// </summary>
        private static bool _placardFailed;

        // Preset names of an employee photo and of the board it is pinned to.
        private const string PhotoPreset = "EmployeePhoto";
        private const string PhotoBoard = "EmployeePhotoBoard";

        /// <summary>
        /// These latches keep failures and missing spots from being retried or logged again on
        /// every call; none of them is ever cleared here.
        /// </summary>
        private static bool _photoFailed;
        private static bool _noPhotoSpotReported;
        private static bool _noTemplateReported;

        // Every work desk in this office, regardless of who holds it. Scanned rather than
        // cached.
        public static List<FurnitureLocation> All(NewAddress office)
        {
            var result = new List<FurnitureLocation>();
            foreach (var f in Furniture(office))
            {
                if (f.furniture.isWorkPosition) result.Add(f);
            }
            return result;
        }

        // Only the desks nobody holds. A desk is taken when someone is listed as its owner,
        // or when a non-player on the company roster works at it.
        public static List<FurnitureLocation> Free(NewAddress office)
        {
            // Native pointers are compared rather than wrapper objects, since two managed wrappers
            // can stand for the same game object.
            var held = new HashSet<nint>();
            var belongs = ((NewGameLocation)office).furnitureBelongsTo;
            if (belongs != null)
            {
                foreach (var cat in belongs)
                {
                    foreach (var pair in cat.Value)
                    {
                        // A desk with an empty owner list does not count as held.
                        if (pair.Key != null && pair.Value != null && pair.Value.Count > 0)
                            held.Add(pair.Key.Pointer);
                    }
                }
            }

            // Each employee's workpost names its desk. Anyone working at one takes it, and
            // once anyone does, only desks of a model someone works at count as free.
            var heldByModel = new HashSet<string>();
            var roster = office.company?.companyRoster;
            if (roster != null)
            {
                foreach (var occ in roster)
                {
                    var who = occ?.employee;
                    var desk = who?.workPosition?.furnitureParent;
                    // The player's own workpost is skipped, so a desk you already sit at is never
                    // counted as taken by you.
                    if (who == null || desk == null || who.isPlayer) continue;
                    held.Add(desk.Pointer);
                    if (desk.furniture != null) heldByModel.Add(desk.furniture.name);
                }
            }

            var free = new List<FurnitureLocation>();
            foreach (var f in All(office))
            {
                if (held.Contains(f.Pointer)) continue;
                // Example: if roster members work at desks of the model "DeskA", an unheld desk of
                // model "DeskB" is left out; when nobody on the roster has a desk, every unheld
                // desk counts.
                if (heldByModel.Count > 0 && !heldByModel.Contains(f.furniture.name)) continue;
                free.Add(f);
            }
            return free;
        }

        // By id, since furniture locations have no stable index of their own.
        public static FurnitureLocation Find(NewAddress office, int id)
        {
            foreach (var f in Furniture(office))
            {
                if (f.id == id) return f;
            }
            return null;
        }

        // Makes sure your desk carries exactly one name placard, copying one off another
        // desk when it has none.
        private static void EnsurePlacard(NewAddress office, FurnitureLocation desk, Human player)
        {
            // Placards already on your desk: the first is kept, the rest are deleted.
            var inDesk = desk.spawnedInteractables;
            if (inDesk != null)
            {
                var deskPlacards = new List<Interactable>();
                foreach (var v in inDesk)
                {
                    if (v?.preset != null && v.preset.presetName == PlacardPreset) deskPlacards.Add(v);
                }
                // Index zero is skipped, so the first placard found stays.
                for (var i = 1; i < deskPlacards.Count; i++) deskPlacards[i].SafeDelete(false);
                if (deskPlacards.Count > 1)
                    Plugin.Log.LogInfo($"[job] removed {deskPlacards.Count - 1} extra name placards from your desk");

                if (deskPlacards.Count > 0)
                {
                    // An existing placard is recorded as yours, so later calls for this desk stop
                    // at the check below.
                    PlacardDesk = desk.id;
                    PlacardId = deskPlacards[0].id;
                    return;
                }
            }

            // A placard is copied off another desk, preferably one of the same model.
            if (PlacardDesk == desk.id) return;
            Interactable existing = null;
            foreach (var f in Furniture(office))
            {
                if (f.Pointer == desk.Pointer || f.spawnedInteractables == null) continue;
                foreach (var v in f.spawnedInteractables)
                {
                    if (v?.preset == null || v.preset.presetName != PlacardPreset) continue;
                    // The last placard found on a desk of the same model wins; a placard on
                    // another model is only taken while nothing has been found yet, so a
                    // same-model template always beats any other, and otherwise the first one
                    // scanned is used.
                    if (existing == null || f.furniture.name == desk.furniture.name) existing = v;
                }
            }
            if (existing == null)
            {
                if (!_noTemplateReported)
                {
                    Plugin.Log.LogInfo($"[job] no name placard in {office.company?.name} to copy, your desk stays without one");
                }
                _noTemplateReported = true;
                return;
            }
            // Checked only after the template search, so a missing template is still logged once
            // even when placing has already failed this session.
            if (_placardFailed) return;

            try
            {
                var created = InteractableCreator.Instance.CreateFurnitureSpawnedInteractable(
                    existing.preset, desk, existing.subObject, player, player, null,
                    new Il2CppSystem.Collections.Generic.List<Interactable.Passed>(),
                    null, null, "");
                Plugin.Log.LogInfo(created != null
                    ? $"[job] name placard placed on your desk (#{created.id})"
                    : "[job] the game refused to place your name placard");
                // A null result is treated like an exception and stops further attempts this
                // session.
                if (created == null) _placardFailed = true;
                else
                {
                    PlacardDesk = desk.id;
                    PlacardId = created.id;
                }
            }
            catch (System.Exception e)
            {
                _placardFailed = true;
                Plugin.Log.LogError($"[job] could not place your name placard, giving up for this session: {e.Message}");
            }
        }

        // Pins a copy of another employee's photo, as yours, on a free spot of the office's
        // employee photo board. Nothing happens if you already have one there or no other
        // photo exists to copy.
        public static void EnsurePhoto(NewAddress office, Human player)
        {
            if (_photoFailed) return;
            foreach (var furniture in Furniture(office))
            {
                if (furniture.furniture.name != PhotoBoard) continue;

                Interactable template = null;
                // Spots already holding something are remembered so they are skipped.
                var occupied = new HashSet<nint>();
                if (furniture.spawnedInteractables != null)
                {
                    foreach (var v in furniture.spawnedInteractables)
                    {
                        if (v?.preset == null) continue;
                        // Every spot holding any interactable is collected here, photo or not, so
                        // a spot with something else on it is never chosen.
                        if (v.subObject != null) occupied.Add(v.subObject.Pointer);
                        if (v.preset.presetName != PhotoPreset) continue;
                        // Returns from the whole method, not just this board, when a photo already
                        // belonging to you hangs on it, so you never get a second copy.
                        if (v.belongsTo != null && v.belongsTo.Pointer == player.Pointer) return;
                        if (template == null) template = v;
                    }
                }
                // A board with no photo to copy, or whose template sits on no spot, is skipped and
                // the next board is tried.
                if (template?.subObject != null)
                {
                    // An unused spot of the same kind as the one the template sits on.
                    FurniturePreset.SubObject vacant = null;
                    var spots = furniture.furniture.subObjects;
                    if (spots != null)
                    {
                        foreach (var s in spots)
                        {
                            if (s == null) continue;
                            if (occupied.Contains(s.Pointer)) continue;
                            // Only a spot whose preset is the same object as the template's spot
                            // preset qualifies, so the copy lands where a photo fits.
                            if (s.preset != null && template.subObject.preset != null
                                && s.preset.Pointer == template.subObject.preset.Pointer)
                            {
                                vacant = s;
                                break;
                            }
                        }
                    }
                    if (vacant == null)
                    {
                        if (!_noPhotoSpotReported)
                            Plugin.Log.LogInfo($"[job] no free spot on the employee photo board in {office.company?.name}");
                        // Set after the log so the missing spot is reported only once per session.
                        _noPhotoSpotReported = true;
                        return;
                    }

                    try
                    {
                        var created = InteractableCreator.Instance.CreateFurnitureSpawnedInteractable(
                            template.preset, furniture, vacant, player, player, null,
                            new Il2CppSystem.Collections.Generic.List<Interactable.Passed>(),
                            null, null, "");
                        Plugin.Log.LogInfo(created != null
                            ? $"[job] your photo pinned to the employee board (#{created.id})"
                            : "[job] the game refused to pin your photo");
                        if (created == null) _photoFailed = true;
                    }
                    catch (System.Exception e)
                    {
                        _photoFailed = true;
                        Plugin.Log.LogError($"[job] could not pin your photo, giving up for this session: {e.Message}");
                    }
                    return;
                }
            }
        }

        // Takes your photo off every employee photo board in the office.
        public static void RemovePhoto(NewAddress office, Human player)
        {
            foreach (var furniture in Furniture(office))
            {
                if (furniture.furniture.name != PhotoBoard || furniture.spawnedInteractables == null) continue;
                // Walked backwards so that, if deleting takes an entry out of this list, the
                // entries still to visit keep their index.
                for (var i = furniture.spawnedInteractables.Count - 1; i >= 0; i--)
                {
                    var v = furniture.spawnedInteractables[i];
                    if (v?.preset == null || v.preset.presetName != PhotoPreset) continue;
                    if (v.belongsTo != null && v.belongsTo.Pointer == player.Pointer) v.SafeDelete(false);
                }
            }
        }

        // Hands a desk, its drawers and your name placard on it back.
        public static void Release(NewAddress office, FurnitureLocation desk)
        {
            var player = Player.Instance;
            if (player == null) return;

            Own(office, desk, FurnitureClass.OwnershipClass.IndividualDesk, player, own: false);

            // The placard is looked up by its saved id rather than through the desk, since it may
            // no longer sit in the desk's list.
            PlacardDesk = -1;
            if (PlacardId >= 0)
            {
                var interactables = CityData.Instance?.savableInteractableDictionary;
                if (interactables != null && interactables.TryGetValue(PlacardId, out var placard) && placard != null)
                    placard.SafeDelete(false);
            }
            // Reset even when the placard could not be found, so a stale id is never reused.
            PlacardId = -1;

            var drawersLoc = Drawers(office, desk);
            if (drawersLoc != null)
                Own(office, drawersLoc, FurnitureClass.OwnershipClass.IndividualStorage, player, own: false);

            // Your work furniture is cleared when it is this desk's post.
            var spot = WorkSpot(desk);
            // Only cleared when your work post is this desk's spot, so a post elsewhere stays.
            if (spot != null && player.workPosition != null && player.workPosition.Pointer == spot.Pointer)
                player.SetWorkFurniture(null);

            // Your name placards still on the desk itself.
            var inDesk = desk.spawnedInteractables;
            if (inDesk != null)
            {
                for (var i = inDesk.Count - 1; i >= 0; i--)
                {
                    var v = inDesk[i];
                    if (v?.preset != null && v.preset.presetName == PlacardPreset
                        && v.belongsTo != null && v.belongsTo.Pointer == player.Pointer)
                        v.SafeDelete(false);
                }
            }
        }

        // Makes the desk and its drawers yours, seats you at it and puts your name placard on it.
        // Called on every employment tick, so a claim the game or a load has dropped is renewed.
        public static void Claim(NewAddress office, FurnitureLocation desk)
        {
            var player = Player.Instance;
            if (player == null) return;

            Own(office, desk, FurnitureClass.OwnershipClass.IndividualDesk, player, own: true);

            var drawersLoc = Drawers(office, desk);
            if (drawersLoc != null)
                Own(office, drawersLoc, FurnitureClass.OwnershipClass.IndividualStorage, player, own: true);

            // Your work post becomes this desk's spot; it is only set when it points elsewhere, so
            // the claim renewed on every tick does not keep resetting it.
            var spot = WorkSpot(desk);
            if (spot != null && (player.workPosition == null || player.workPosition.Pointer != spot.Pointer))
            {
                player.SetWorkFurniture(spot);
                Plugin.Log.LogInfo($"[job] you work at {desk.furniture.name} #{desk.id} now");
            }

            EnsurePlacard(office, desk, player);
        }

        // Takes a person off every piece of furniture in the office, clears them as owner of the
        // furniture's built-in interactables and, when their work post is in this office, clears
        // that too. Returns how many pieces of furniture were freed.
        public static int Vacate(NewAddress office, Human h)
        {
            var freed = UnownFurniture(office, h);
            foreach (var f in freed) ClearIntegrated(f, h);

            // The work post is cleared wherever it stands in the office, owned or not, so the
            // person no longer takes the desk in Free.
            var post = h.workPosition?.furnitureParent;
            if (post != null)
            {
                foreach (var f in Furniture(office))
                {
                    if (f.Pointer != post.Pointer) continue;
                    h.SetWorkFurniture(null);
                    break;
                }
            }

            // The caller reports the count, so nothing is logged here.
            return freed.Count;
        }

        // Takes every furniture claim away from people who are not on the company roster,
        // leaving the player's alone. Returns how many claims were dropped.
        public static int DropStrangers(NewAddress office)
        {
            var onRoster = new HashSet<nint>();
            var roster = office.company?.companyRoster;
            if (roster != null)
            {
                foreach (var occ in roster)
                {
                    if (occ?.employee != null) onRoster.Add(occ.employee.Pointer);
                }
            }

            var belongs = ((NewGameLocation)office).furnitureBelongsTo;
            if (belongs == null) return 0;

            var dropped = new List<(FurnitureLocation desk, Human who)>();
            foreach (var cat in belongs)
            {
                if (cat.Value == null) continue;
                foreach (var pair in cat.Value)
                {
                    if (pair.Key == null || pair.Value == null) continue;
                    // Walked backwards so RemoveAt does not shift entries not yet visited.
                    for (var i = pair.Value.Count - 1; i >= 0; i--)
                    {
                        var who = pair.Value[i];
                        // Null entries, the player and anyone on the roster are left in place.
                        if (who == null || who.isPlayer || onRoster.Contains(who.Pointer)) continue;
                        pair.Value.RemoveAt(i);
                        dropped.Add((pair.Key, who));
                    }
                }
            }

            // The built-in interactables are cleared only after the ownership map has been walked,
            // once per dropped claim.
            foreach (var (desk, who) in dropped) ClearIntegrated(desk, who);

            return dropped.Count;
        }

        // Takes a person off every piece of furniture, returning the furniture it touched.
        private static List<FurnitureLocation> UnownFurniture(NewAddress office, Human who)
        {
            var changed = new List<FurnitureLocation>();
            var belongs = ((NewGameLocation)office).furnitureBelongsTo;
            if (belongs == null) return changed;
            foreach (var cat in belongs)
            {
                if (cat.Value == null) continue;
                foreach (var pair in cat.Value)
                {
                    if (pair.Key == null || pair.Value == null) continue;
                    var removed = false;
                    for (var i = pair.Value.Count - 1; i >= 0; i--)
                    {
                        if (pair.Value[i] != null && pair.Value[i].Pointer == who.Pointer)
                        {
                            pair.Value.RemoveAt(i);
                            removed = true;
                        }
                    }
                    // Each touched piece of furniture is returned once, however many entries were
                    // removed from it.
                    if (removed && !changed.Exists(t => t.Pointer == pair.Key.Pointer)) changed.Add(pair.Key);
                }
            }
            return changed;
        }

        // Clears the person as owner of the furniture's built-in interactables.
        private static void ClearIntegrated(FurnitureLocation f, Human who)
        {
            var integrated = f.integratedInteractables;
            if (integrated == null) return;
            foreach (var g in integrated)
            {
                if (g?.belongsTo != null && g.belongsTo.Pointer == who.Pointer) g.belongsTo = null;
            }
        }

        private static FurnitureLocation Drawers(NewAddress office, FurnitureLocation desk)
        {
            // The desk's drawers are taken to be the furniture whose id is one above the desk, and
            // only when its model name contains "Drawers".
            var other = Find(office, desk.id + 1);
            if (other?.furniture == null) return null;
            return other.furniture.name.Contains("Drawers") ? other : null;
        }

        // The desk's built-in interactable named like the desk, else its first one.
        private static Interactable WorkSpot(FurnitureLocation desk)
        {
            var pile = desk.integratedInteractables;
            if (pile == null) return null;
            foreach (var i in pile)
            {
                if (i?.preset != null && i.preset.presetName == desk.furniture.name) return i;
            }
            // Falls back to the first built-in interactable when none is named like the desk; an
            // empty list gives null.
            return pile.Count > 0 ? pile[0] : null;
        }

        // Sets or clears the person as owner, both in the office's ownership map and on the
        // furniture's built-in interactables.
        private static void Own(NewAddress office, FurnitureLocation f, FurnitureClass.OwnershipClass cls, Human who, bool own)
        {
            var belongs = ((NewGameLocation)office).furnitureBelongsTo;
            if (belongs != null) OwnInMap(belongs, f, cls, who, own);

            var pile = f.integratedInteractables;
            if (pile == null) return;
            foreach (var i in pile)
            {
                if (i?.preset == null) continue;
                // Crunchers keep their owner.
                if (i.preset.presetName.Contains("Cruncher")) continue;
                // Claiming only fills an empty owner and never takes an interactable from someone
                // else; releasing only clears it when it is you.
                if (own && i.belongsTo == null) i.belongsTo = who;
                else if (!own && i.belongsTo != null && i.belongsTo.Pointer == who.Pointer) i.belongsTo = null;
            }
        }

        private static void OwnInMap(Il2CppSystem.Collections.Generic.Dictionary<FurnitureClass.OwnershipClass, Il2CppSystem.Collections.Generic.Dictionary<FurnitureLocation, Il2CppSystem.Collections.Generic.List<Human>>> belongs,
            FurnitureLocation f, FurnitureClass.OwnershipClass cls, Human who, bool own)
        {
            // Releasing never creates a category or list; only claiming builds the missing
            // containers.
            if (!belongs.TryGetValue(cls, out var cat) || cat == null)
            {
                if (!own) return;
                cat = new Il2CppSystem.Collections.Generic.Dictionary<FurnitureLocation, Il2CppSystem.Collections.Generic.List<Human>>();
                belongs[cls] = cat;
            }

            if (!cat.TryGetValue(f, out var list) || list == null)
            {
                if (!own) return;
                list = new Il2CppSystem.Collections.Generic.List<Human>();
                cat[f] = list;
            }

            // The person is added once, or removed wherever listed.
            var held = false;
            // The whole list is scanned so a person listed twice is detected as held once and then
            // removed from every slot.
            foreach (var h in list) if (h != null && h.Pointer == who.Pointer) held = true;

            if (own && !held) list.Add(who);
            if (!own && held)
                for (var i = list.Count - 1; i >= 0; i--)
                    if (list[i] != null && list[i].Pointer == who.Pointer) list.RemoveAt(i);
        }

        /// <summary>
        /// Rooms and entries with no furniture preset are left out, so callers may read
        /// furniture.name without a null check.
        /// </summary>
        public static IEnumerable<FurnitureLocation> Furniture(NewAddress office)
        {
            if (office.rooms == null) yield break;
            foreach (var room in office.rooms)
            {
                if (room?.individualFurniture == null) continue;
                foreach (var furniture in room.individualFurniture)
                {
                    if (furniture?.furniture != null) yield return furniture;
                }
            }
        }

        // The desk holding your name placard and the placard's id, -1 when there is none.
        public static int PlacardDesk { get; set; } = -1;
        /// <summary>
        /// Both stay -1 until a placard is found or placed, and Release sets them back to -1.
        /// </summary>
        public static int PlacardId { get; set; } = -1;
    }
}
