using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Lib = SOD.Common.Lib;
using SOD.Common.Helpers;
using UnityEngine;

namespace DetectiveRoutine.Model
{
    /// <summary>
    /// Sizes the staff of the division companies in a new city.
    ///
    /// When a division company is set up, its enforcer positions are raised to the
    /// roster cap. Once the citizens start loading on a new city, each division keeps
    /// one enforcer position per 25 estimated residents, at least two, and no more
    /// than its office's expected cubicles allow. After the interiors are generated,
    /// positions that got no employee are dropped. If a division has no free desk left
    /// for the player, its newest filler is released. After load or a new game, stale
    /// desk owners are cleared and, with debug logging, a survey of every division is
    /// written to the log.
    /// </summary>
    public static partial class Divisions
    {
        /// <summary>Name of the company preset the division companies use.</summary>
        public const string CompanyPresetName = "EnforcerBranch";

        private const string EnforcerJob = "Enforcer";
        private const int RosterCap = 12;
        private const int VanillaEnforcers = 2;

        /// <summary>Generated citizens the city ends up with per enforcer position.</summary>
        private const int CitizensPerEnforcer = 25;

        /// <summary>Residents counted per habitable home slot.</summary>
        private const double ResidentsPerSlot = 1.75;

        private static bool _capLogged;

        /// <summary>Trim the divisions once the city's residents exist.</summary>
        private static bool _pending;

        /// <summary>An office room with at least this many nodes is expected to hold 8 cubicles, not 4.</summary>
        private const int BigOfficeNodes = 30;

        public static void Install()
        {
            // Both load and new game lead to the same cleanup. The trims themselves run only
            // during new-city generation.
            Lib.SaveGame.OnAfterLoad += (_, _) => CityReady("load");
            Lib.SaveGame.OnAfterNewGame += (_, _) => CityReady("new game");
        }

        public static bool IsDivision(Company c) =>
            c?.preset != null && c.preset.name == CompanyPresetName;

        // ------------------------------------------------------------ enforcer roster

        private static void CityReady(string when)
        {
            // The cleanup and the survey are guarded separately, so a failure in one does not stop
            // the other or the load.
            try { DropStaleOwners(); } catch (Exception e) { Plugin.Log.LogError($"[staff] could not clear desk owners who left the force: {e.Message}"); }
            try { if (Plugin.Cfg.DebugLogging.Value) Survey(when); }
            catch (Exception e) { Plugin.Log.LogError($"[staff] division survey failed: {e}"); }
        }

        /// <summary>
        /// Desk ownership outlives the people: a citizen who was moved out but never
        /// vacated leaves a furnitureBelongsTo entry the survey reads as a rival,
        /// which keeps a free desk from the player. Drop entries whose owner is
        /// no longer on a division's staff, at load and once a new city is up.
        /// </summary>
        private static void DropStaleOwners()
        {
            int total = 0;
            foreach (var c in AllDivisions())
                if (c.address != null) total += Desks.DropStrangers(c.address);
            if (total > 0)
                Plugin.Log.LogInfo($"[staff] cleared {total} desk ownership(s) held by people no longer on a division's staff");
        }

        /// <summary>Sets every enforcer position of the division preset to the roster cap.</summary>
        private static void RaiseCap(CompanyPreset preset)
        {
            var enforcers = EnforcerSettings(preset);
            if (enforcers.Count == 0)
            {
                if (!_capLogged)
                    Plugin.Log.LogWarning($"[staff] no {EnforcerJob} position in {preset.structure?.name}, roster left as is");
            }
            else
            {
                foreach (var s in enforcers)
                {
                    s.positionsMinimum = RosterCap;
                    // Maximum is the cap plus one, so a roster drawn from this range can come out
                    // at one more than RosterCap.
                    s.positionsMaximum = RosterCap + 1;
                }
            }
            // This is set after the first call whatever happened, so the missing-position warning
            // appears at most once per session.
            _capLogged = true;
        }

        /// <summary>
        /// Roughly how many residents the generation will ask for: the habitable
        /// home slots (at least one per residence, else one per bedroom) times the
        /// city's population multiplier, less 6, times the residents per slot.
        /// </summary>
        private static int EstimatePopulation(out int slots)
        {
            slots = 0;
            var city = CityData.Instance;
            if (city?.residenceDirectory == null) return 0;

            var it = city.residenceDirectory.GetEnumerator();
            while (it.MoveNext())
            {
                var r = it.Current;
                if (r == null || r.preset == null || !r.preset.habitable) continue;
                slots += Math.Max(1, r.bedrooms?.Count ?? 0);
            }
            // For example 100 slots with a multiplier of 1.0 give (100 - 6) * 1.75 = 164.5, which
            // rounds to 164 residents. A small city can go below zero, so the estimate is floored
            // at 0.
            return Math.Max(0, (int)Math.Round((slots * city.populationMultiplier - 6) * ResidentsPerSlot));
        }

        /// <summary>
        /// Every division keeps no more enforcer positions than the city will have
        /// residents for, and no more than its office is expected to fit. Runs when
        /// a new city starts loading its citizens.
        /// </summary>
        private static void TrimToPopulation()
        {
            var divisions = AllCompanies().Where(IsDivision).OrderBy(c => c.companyID).ToList();
            if (divisions.Count == 0) return;

            int slots;
            int population = EstimatePopulation(out slots);
            // For example 164 residents over 3 divisions is 164 / 3 / 25 = 2.19, which rounds to
            // 2. The result always lies between VanillaEnforcers and RosterCap.
            int perDivision = Math.Clamp((int)Math.Round(population / (double)divisions.Count / CitizensPerEnforcer),
                                         VanillaEnforcers, RosterCap);
            Plugin.Log.LogInfo($"[staff] new city: about {population} residents ({slots} home slots x " +
                               $"{CityData.Instance.populationMultiplier:0.##}), {divisions.Count} divisions, {perDivision} enforcer positions each " +
                               $"(one per {CitizensPerEnforcer} residents, at least {VanillaEnforcers}); desks may cut that down later");

            foreach (var c in divisions)
            {
                var enforcers = EnforcerJobs(c);
                int before = enforcers.Count;
                // Where the generation will have to fit them: the office floor's nodes.
                var (room, nodes, expect) = PredictCubicles(c.address);
                // Leave two cubicles of the expected ones for the rest of the staff;
                // with nothing recognisable, go by the population alone.
                int atLevel = expect > 0 ? Math.Max(1, expect - 2) : perDivision;
                // The per-division figure can only be lowered by the office size, never raised.
                int cap = Math.Min(perDivision, atLevel);

                // Shrinking the roster drops whole vacant jobs, the newest first.
                foreach (var g in enforcers.Where(o => o.employee == null).OrderByDescending(o => o.id).ToList())
                {
                    // The cap is checked before each drop, so with fewer vacancies than the
                    // surplus the roster simply stays larger.
                    if (enforcers.Count <= cap) break;
                    DropOccupation(c, g);
                    // The local list is kept in step with the roster so the count check and the
                    // shift summary see the drops.
                    enforcers.Remove(g);
                }

                // Spell out the shifts next to the count, so each line shows who is on duty when.
                string shifts = string.Join(", ", enforcers.GroupBy(o => o.shift?.name ?? "?")
                                                           .Select(g => $"{g.Key} {g.Count()}"));
                string where = expect > 0 ? $"{room} {nodes} nodes, expecting {expect} cubicles" : $"office size unknown ({room}, {nodes} nodes)";
                Plugin.Log.LogInfo($"[staff]   {Label(c)}: {before} -> {enforcers.Count} enforcer positions ({where}; shifts: {shifts})");
            }
        }

        /// <summary>
        /// The office's main room and the cubicles expected in it: an office room
        /// type is preferred, then the room with the most nodes; a room of
        /// BigOfficeNodes or more is expected to hold 8 cubicles, a smaller one 4.
        /// </summary>
        private static (string room, int nodes, int expect) PredictCubicles(NewAddress office)
        {
            if (office?.rooms == null) return ("no rooms", 0, 0);

            NewRoom best = null;
            int bestNodes = 0;
            bool bestIsOffice = false;
            foreach (var room in office.rooms)
            {
                if (room == null) continue;
                int nodes = room.nodes?.Count ?? 0;
                bool isOffice = (room.roomType?.name ?? "").IndexOf("Office", StringComparison.OrdinalIgnoreCase) >= 0;
                // An office's own room first; within a room type, the bigger one.
                if (best == null || (isOffice && !bestIsOffice) || (isOffice == bestIsOffice && nodes > bestNodes))
                {
                    best = room;
                    bestNodes = nodes;
                    bestIsOffice = isOffice;
                }
            }

            string name = best?.roomType?.name ?? "no room";
            // With no nodes there is nothing to size from, so 0 cubicles tells the caller to go by
            // population alone.
            if (bestNodes == 0) return (name, 0, 0);
            return (name, bestNodes, bestNodes >= BigOfficeNodes ? 8 : 4);
        }

        /// <summary>
        /// Runs once the interiors are generated: every enforcer position left without
        /// an employee is dropped, and a division with no free desk for the player
        /// releases its newest filler first.
        /// </summary>
        private static void TrimToDesks()
        {
            var divisions = AllCompanies().Where(IsDivision).OrderBy(c => c.companyID).ToList();

            Plugin.Log.LogInfo($"[staff] new city furnished: {CityData.Instance?.citizenDirectory?.Count ?? 0} residents actually generated");
            int stranded = 0;
            foreach (var c in divisions)
            {
                var office = c.address;
                var enforcers = EnforcerJobs(c);
                int before = enforcers.Count;
                int vacantBefore = enforcers.Count(o => o.employee == null);
                string released = null;
                // This free-desk count is taken before the vacant positions are dropped, since
                // only furniture decides it.
                if (office != null && Desks.Free(office).Count == 0)
                {
                    // No desk is free for the player: release the newest filler
                    // who has a work position, so his desk is freed.
                    var workers = enforcers.Where(o => o.employee != null && !o.employee.isPlayer && o.employee.workPosition != null)
                                           .OrderByDescending(o => o.id).ToList();
                    // Only when at least one filler keeps his desk, otherwise the
                    // division would come out with neither a staff nor a player desk.
                    if (workers.Count > 1) released = Release(office, workers[0]);
                }
                // Vacant positions are dropped only after any release, so a position emptied by
                // Release is dropped in this same pass.
                foreach (var g in enforcers.Where(o => o.employee == null).ToList()) DropOccupation(c, g);
                // The roster is read again because the local list was not updated by the drops.
                int after = EnforcerJobs(c).Count;
                int free = office != null ? Desks.Free(office).Count : 0;
                // A division with no office also counts as stranded here.
                if (free == 0) stranded++;
                Plugin.Log.LogInfo($"[staff]   {Label(c)}: {before} -> {after} enforcer positions " +
                                   $"({vacantBefore} left without a desk by the game" + (released != null ? $", released {released} to free a desk" : "") + $"); " +
                                   $"work positions: {Cubicles(office)}; {free} free for you");
            }
            if (stranded > 0)
                Plugin.Log.LogWarning($"[staff] {stranded} divisions still have no free desk for you");
        }

        /// <summary>
        /// Vacates the filler's desks in the office and gives him an unemployed job,
        /// clearing the position if it still points at him.
        /// </summary>
        private static string Release(NewAddress office, Occupation job)
        {
            Human h = job.employee;
            string who = h.GetCitizenName();
            // The desks are vacated before the job changes, while the citizen is still tied to
            // this office.
            int claimed = Desks.Vacate(office, h);
            h.SetJob(CitizenCreator.Instance.CreateUnemployed());
            // SetJob may already have cleared or reassigned the position, so it is only emptied
            // while it still points at this citizen.
            if (job.employee != null && job.employee.Pointer == h.Pointer) job.employee = null;
            if (claimed == 0)
                Plugin.Log.LogWarning($"[staff] {who} owned no furniture in {office.name}, the desk may stay taken");
            return who;
        }

        /// <summary>Drops one position from the roster and every list that still points at it.</summary>
        private static void DropOccupation(Company c, Occupation job)
        {
            RemoveFrom(c.companyRoster, job);
            RemoveFrom(CityData.Instance?.jobsDirectory, job);
            RemoveFrom(CityData.Instance?.assignedJobsDirectory, job);
            // The shift's assigned list would otherwise keep referring to a job that no longer
            // exists.
            RemoveFrom(job.shift?.assigned, job);
            // The count never goes below zero.
            if (c.numberOfJobPositions > 0) c.numberOfJobPositions--;
            // A subordinate reporting to the dropped position reports to whoever was above it.
            if (c.companyRoster != null)
            {
                var it = c.companyRoster.GetEnumerator();
                while (it.MoveNext())
                {
                    var other = it.Current;
                    // Comparing native pointers avoids relying on wrapper identity. This relinking
                    // is one level only, to the dropped position's own boss.
                    if (other?.boss != null && other.boss.Pointer == job.Pointer) other.boss = job.boss;
                }
            }
        }

        private static void RemoveFrom(Il2CppSystem.Collections.Generic.List<Occupation> list, Occupation job)
        {
            if (list == null) return;
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i] != null && list[i].Pointer == job.Pointer) list.RemoveAt(i);
        }

        private static List<Occupation> EnforcerJobs(Company c)
        {
            var found = new List<Occupation>();
            if (c.companyRoster == null) return found;
            var it = c.companyRoster.GetEnumerator();
            while (it.MoveNext())
            {
                var o = it.Current;
                if (o?.preset != null && o.preset.name == EnforcerJob) found.Add(o);
            }
            return found;
        }

        /// <summary>The work positions in the office, per room, for the log.</summary>
        private static string Cubicles(NewAddress office)
        {
            if (office == null) return "no office";
            var byRoom = Desks.All(office).GroupBy(f => f.anchorNode?.room);
            var parts = byRoom.Select(g => $"{g.Count()} {g.First().furniture?.name} in {g.Key?.name ?? "?"} " +
                                           $"({g.Key?.roomType?.name}, {g.Key?.nodes?.Count ?? 0} nodes)");
            var s = string.Join(", ", parts);
            return s.Length > 0 ? s : "none";
        }

        private static string Label(Company c)
        {
            return string.IsNullOrEmpty(c.name) ? $"division #{c.companyID} ({c.address?.name})" : $"{c.name} #{c.companyID}";
        }

        private static List<CompanyStructurePreset.OccupationSettings> EnforcerSettings(CompanyPreset preset)
        {
            var found = new List<CompanyStructurePreset.OccupationSettings>();
            var boss = preset.structure?.companyStructure;
            if (boss == null) return found;
            Take(boss, found);
            if (boss.subordinates == null) return found;
            var it1 = boss.subordinates.GetEnumerator();
            while (it1.MoveNext())
            {
                var s1 = it1.Current;
                Take(s1, found);
                if (s1?.subordinates == null) continue;
                var it2 = s1.subordinates.GetEnumerator();
                while (it2.MoveNext())
                {
                    var s2 = it2.Current;
                    Take(s2, found);
                    if (s2?.subordinates == null) continue;
                    var it3 = s2.subordinates.GetEnumerator();
                    while (it3.MoveNext())
                    {
                        var s3 = it3.Current;
                        Take(s3, found);
                        if (s3?.subordinates == null) continue;
                        var it4 = s3.subordinates.GetEnumerator();
                        while (it4.MoveNext()) Take(it4.Current, found);
                    }
                }
            }
            return found;

            static void Take(CompanyStructurePreset.OccupationSettings s, List<CompanyStructurePreset.OccupationSettings> into)
            {
                if (s?.occupation != null && s.occupation.name == EnforcerJob) into.Add(s);
            }
        }

        private static List<Company> AllCompanies()
        {
            var list = new List<Company>();
            var dir = CityData.Instance?.companyDirectory;
            if (dir == null) return list;
            var it = dir.GetEnumerator();
            while (it.MoveNext()) { var c = it.Current; if (c != null) list.Add(c); }
            return list;
        }

        internal static List<Company> AllDivisions()
        {
            var list = new List<Company>();
            var dir = CityData.Instance?.companyDirectory;
            if (dir == null) return list;
            var it = dir.GetEnumerator();
            while (it.MoveNext())
            {
                var c = it.Current;
                // Unnamed divisions are left out, so the survey, stale-owner cleanup and name
                // checks ignore them, while the roster trims use AllCompanies and include them.
                if (c != null && IsDivision(c) && !string.IsNullOrEmpty(c.name)) list.Add(c);
            }
            return list;
        }

        private static readonly string[] Letters =
        {
            "Alpha", "Beta", "Gamma", "Delta", "Epsilon", "Zeta", "Eta", "Theta", "Iota",
            "Kappa", "Lambda", "Mu", "Nu", "Xi", "Omicron", "Pi", "Rho", "Sigma", "Tau",
            "Upsilon", "Phi", "Chi", "Psi", "Omega"
        };

        private static string LetterOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Only the first space-separated word counts, and the match ignores case. A name with
            // no Greek letter at its start gives null.
            string first = name.Split(' ')[0];
            return Letters.FirstOrDefault(l => string.Equals(l, first, StringComparison.OrdinalIgnoreCase));
        }

        private static string PickLetter(Company c, HashSet<string> used)
        {
            var free = Letters.Where(l => !used.Contains(l)).ToList();
            // The company ID picks the replacement letter, so the same company gets the same
            // letter for the same set of used letters. Abs keeps the index from going negative.
            return free.Count == 0 ? null : free[Math.Abs(c.companyID) % free.Count];
        }

        /// <summary>
        /// Swaps the old name for the new one in the address name, its rooms' names
        /// and their GameObject names.
        /// </summary>
        private static void RenameLocation(NewAddress address, string old, string fresh)
        {
            if (address == null) return;
            string name = address.name;
            string renamed = Swap(name, old, fresh);
            // SetName is only called when the name actually changed.
            if (renamed != name) address.SetName(renamed);
            if (address.rooms == null) return;
            var it = address.rooms.GetEnumerator();
            while (it.MoveNext())
            {
                var room = it.Current;
                if (room == null) continue;
                // Room names are assigned directly, while the address itself goes through SetName.
                if (room.name != null) room.name = Swap(room.name, old, fresh);
                var go = room.gameObject;
                if (go != null && go.name != null) go.name = Swap(go.name, old, fresh);
            }
        }

        /// <summary>Replaces the company's name as a whole word, leaving names that only contain it alone.</summary>
        private static string Swap(string text, string old, string fresh)
        {
            // The old name is regex-escaped, so any characters in it match literally. The \b word
            // boundaries stop partial-word matches.
            return System.Text.RegularExpressions.Regex.Replace(text, @"\b" + System.Text.RegularExpressions.Regex.Escape(old) + @"\b", fresh);
        }

        private static void Survey(string when)
        {
            var divisions = AllDivisions().OrderBy(c => c.companyID).ToList();
            int totalStaff = 0, totalVacant = 0, totalNoDesk = 0, noFree = 0;
            Plugin.Log.LogInfo($"[staff] after {when}: {divisions.Count} divisions " +
                               $"(rosters of new cities follow population and desks)");
            foreach (var c in divisions)
            {
                var office = c.address;
                var workPositions = office != null ? Desks.All(office) : new List<FurnitureLocation>();
                var free = office != null ? Desks.Free(office) : new List<FurnitureLocation>();
                var owners = DeskOwners(office);

                var roster = c.companyRoster;
                int filled = 0;
                int count = roster != null ? roster.Count : 0;
                if (roster != null)
                {
                    var it = roster.GetEnumerator();
                    while (it.MoveNext()) if (it.Current?.employee != null) filled++;
                }

                if (free.Count == 0) noFree++;
                Plugin.Log.LogInfo($"[staff] {c.name} #{c.companyID} ({office?.name}, floor {office?.floor?.floor}): " +
                                   $"{count} positions, {filled} filled, {count - filled} vacant; {workPositions.Count} work positions, {free.Count} free for you");

                if (roster != null)
                {
                    var it = roster.GetEnumerator();
                    while (it.MoveNext())
                    {
                        var job = it.Current;
                        if (job == null) continue;
                        string occ = job.preset?.name ?? job.name ?? "?";
                        bool enforcer = occ == EnforcerJob;
                        if (enforcer) totalStaff++;
                        var emp = job.employee;
                        if (emp == null)
                        {
                            if (enforcer) totalVacant++;
                            Plugin.Log.LogInfo($"[staff]   {occ} #{job.id}: VACANT");
                            continue;
                        }
                        var desk = emp.workPosition?.furnitureParent;
                        if (desk == null && enforcer) totalNoDesk++;
                        var place = desk != null
                            ? $"desk {desk.furniture?.name} #{desk.id} in {desk.anchorNode?.room?.name}" +
                              (owners.TryGetValue(desk.Pointer, out var who) && who.Contains(emp.Pointer) ? "" : " (not owned)")
                            : "NO DESK";
                        string employeeName = emp.isPlayer ? "you" : emp.GetCitizenName();
                        Plugin.Log.LogInfo($"[staff]   {occ} #{job.id}: {employeeName} - {place}");
                    }
                }

                var freeIds = new HashSet<nint>(free.Select(f => f.Pointer));
                foreach (var fn in workPositions)
                {
                    string status = owners.TryGetValue(fn.Pointer, out var who) && who.Count > 0 ? $"owned by {who.Count}" : "no owner";
                    Plugin.Log.LogInfo($"[staff]   work position {fn.furniture?.name} #{fn.id} in {fn.anchorNode?.room?.name}: {status}" +
                                       (freeIds.Contains(fn.Pointer) ? ", FREE for you" : ""));
                }
            }
            Plugin.Log.LogInfo($"[staff] total: {totalStaff} enforcer positions, {totalVacant} vacant, {totalNoDesk} enforcers without a desk, " +
                               $"{noFree} divisions with no free desk for you");
        }

        /// <summary>The owners of each piece of furniture in the office, as a set per furniture, by pointer.</summary>
        private static Dictionary<nint, HashSet<nint>> DeskOwners(NewAddress office)
        {
            var owners = new Dictionary<nint, HashSet<nint>>();
            // A null office passes through the cast and yields an empty map.
            var belongs = ((NewGameLocation)office)?.furnitureBelongsTo;
            if (belongs == null) return owners;
            var by = belongs.GetEnumerator();
            while (by.MoveNext())
            {
                var group = by.Current;
                var per = group.Value;
                if (per == null) continue;
                var it = per.GetEnumerator();
                while (it.MoveNext())
                {
                    var pair = it.Current;
                    if (pair.Key == null || pair.Value == null) continue;
                    if (!owners.TryGetValue(pair.Key.Pointer, out var set))
                        owners[pair.Key.Pointer] = set = new HashSet<nint>();
                    var humans = pair.Value.GetEnumerator();
                    while (humans.MoveNext())
                    {
                        var h = humans.Current;
                        if (h != null) set.Add(h.Pointer);
                    }
                }
            }
            return owners;
        }

        [HarmonyPatch(typeof(Company), "Setup")]
        private static class RosterSize
        {
            [HarmonyPrefix]
            private static void Prefix(CompanyPreset newPreset)
            {
                try
                {
                    if (newPreset != null && newPreset.name == CompanyPresetName) RaiseCap(newPreset);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[staff] could not set the division roster size: {e.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(CitizenCreator), "StartLoading")]
        private static class PopulationTrim
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                // Cleared before anything else so a loaded save, or a trim that throws, leaves no
                // pending desk trim behind.
                _pending = false;
                try
                {
                    // Loaded cities keep their saved rosters, and only a freshly generated city is
                    // trimmed.
                    if (CityConstructor.Instance == null || !CityConstructor.Instance.generateNew) return;
                    TrimToPopulation();
                    _pending = true;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[staff] could not size the divisions by population: {e}");
                }
            }
        }

        [HarmonyPatch(typeof(InteriorCreator._GenChunk_d__10), "MoveNext")]
        private static class DeskTrim
        {
            [HarmonyPostfix]
            private static void Postfix(bool __result)
            {
                // The enumerator returns false only on its last step, so this runs once the
                // interior generation has finished, and only when the population trim ran for this
                // city. The flag is cleared first so a later generation cannot trim again.
                if (__result || !_pending) return;
                _pending = false;
                try
                {
                    // This is checked again, so a pending flag left over from an earlier
                    // generation does nothing on a load.
                    if (CityConstructor.Instance == null || !CityConstructor.Instance.generateNew) return;
                    TrimToDesks();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[staff] could not fit the divisions to their desks: {e}");
                }
            }
        }

        /// <summary>
        /// When a division's name starts with a Greek letter another division already
        /// uses, it is renamed to a letter no other division has.
        /// </summary>
        [HarmonyPatch(typeof(Company), "UpdateName")]
        private static class UniqueName
        {
            [HarmonyPostfix]
            private static void Postfix(Company __instance)
            {
                try
                {
                    if (!Plugin.Cfg.UniqueDivisionNames.Value || !IsDivision(__instance)) return;
                    string letter = LetterOf(__instance.name);
                    if (letter == null) return;

                    // Native pointers are compared, so the division being named is kept out of
                    // its own check even through another wrapper.
                    var others = AllDivisions().Where(c => c.Pointer != __instance.Pointer).ToList();
                    // Nothing is renamed unless another division already uses the same letter.
                    if (!others.Any(c => LetterOf(c.name) == letter)) return;

                    var used = new HashSet<string>(others.Select(c => LetterOf(c.name)).OfType<string>());
                    string fresh = PickLetter(__instance, used);
                    // When all 24 letters are taken, the duplicate name is kept.
                    if (fresh == null) return;

                    string formerName = __instance.name;
                    Rename(__instance, letter, fresh);
                    Plugin.Log.LogInfo($"[staff] new division named {__instance.name} (#{__instance.companyID}) instead of a second {formerName}");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[staff] could not keep the division name unique: {e.Message}");
                }
            }
        }
    }
}
