/*
 * Tracks search warrants. Only one request is pending at a time; it is filed against a place with
 * a count of grounds, and its outcome is rolled at once but revealed only after Tick has counted
 * down enough of the captain's duty hours. Each granted warrant gives the game a guest pass for
 * the address, and its expiry is kept in a dictionary keyed by address id, which Covers consults.
 * Filing is capped by a rolling 24-hour count. The class also owns the mod's single save file: it
 * gathers many modules' state into one JSON object on save and resets or restores it on load and
 * new game.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx.Logging;
using DetectiveRoutine.Effects;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using SOD.Common;
using SOD.Common.Helpers;
using TMPro;
using static DetectiveRoutine.Model.Employment;
using static InterfaceControls;
using static CityConstructor;
using static DetectiveRoutine.Effects.IdCard;
using static DetectiveRoutine.Effects.Notifications;

namespace DetectiveRoutine.Model
{
    /// <summary>
    /// A search warrant: put the grounds behind it and it comes back granted or denied after a while.
    /// The review clock only runs during the captain's working hours, so a request filed after hours waits
    /// for the captain's next shift.
    /// A grant is the in-game warrant: probable cause, for that one address, for a number of hours.
    /// </summary>
    public static class Warrants
    {
        /// <summary>
        /// One JSON file per save slot, resolved through the save-game helper, holds the state of
        /// every module listed in Saved.
        /// </summary>
        private const string FileName = "detectiveroutine.json";
        /// <summary>
        /// Game time is counted in hours, since review and warrant hours are added straight to
        /// gameTime, so this is the length of the rolling daily filing window.
        /// </summary>
        private const float Day = 24f;

        /// <summary>The warrant under review, if any.</summary>
        public static Pending Current { get; private set; }

        /// <summary>The station whose phone the last warrant was filed from: where its answer is delivered.</summary>
        public static int LastStationId { get; set; } = -1;

        /// <summary>
        /// Game time of the previous Tick. NaN means there has been none since the last reset, so
        /// the first Tick counts zero elapsed time instead of everything since time zero.
        /// </summary>
        private static float _lastTick = float.NaN;
        /// <summary>
        /// Maps an address id to the game time its warrant expires. A new grant overwrites the
        /// entry, and an expired entry stays but fails the clock check in Covers.
        /// </summary>
        private static Dictionary<int, float> _granted = new Dictionary<int, float>();
        /// <summary>
        /// Game times of past filings; WhyNot prunes it to the last Day before comparing it with
        /// the daily limit.
        /// </summary>
        private static List<float> _filed = new List<float>();
        /// <summary>
        /// Shared random source for the grant roll made at filing time.
        /// </summary>
        private static readonly System.Random Dice = new System.Random();

        /// <summary>
        /// A request under review. Its outcome is already fixed in Granted when it is filed, and
        /// Tick only reveals it once ReviewLeft reaches zero.
        /// </summary>
        public sealed class Pending
        {
            public string AddressName { get; set; } = "";
            public int AddressId { get; set; }

            /// <summary>The station whose captain it went to, so its answer is delivered to that station.</summary>
            public int StationId { get; set; } = -1;
            public float SubmittedAt { get; set; }

            /// <summary>Work-hours the captain still has to spend on it.</summary>
            public float ReviewLeft { get; set; } = -1f;

            /// <summary>Game time the review would be up if the clock never stopped.</summary>
            public float DecideAt { get; set; }
            /// <summary>
            /// Result of the roll in File, or forced true by GrantNow; the player doesn't see it
            /// until the review ends.
            /// </summary>
            public bool Granted { get; set; }

            /// <summary>Grounds it was filed with.</summary>
            public int Grounds { get; set; }

            /// <summary>The casefile report it files, if any.</summary>
            public string ReportId { get; set; }

            /// <summary>The case it is filed under, when filed from a board: converted into the case warrant, or withdrawn,
            /// when that case closes.</summary>
            public int? CaseId { get; set; }
        }

        /// <summary>Whether a granted warrant still covers the address.</summary>
        public static bool Covers(NewAddress address)
        {
            // The comparison is strict, so a warrant stops counting at the exact moment of its
            // expiry; an address that was never granted is absent and fails the lookup.
            var time = SessionData.Instance;
            return address != null && time != null && _granted.TryGetValue(address.id, out var until) && time.gameTime < until;
        }

        /// <summary>
        /// Subscribes the save lifecycle handlers. A new game clears every module through Reset
        /// without touching any file.
        /// </summary>
        public static void Install()
        {
            Lib.SaveGame.OnBeforeSave += OnBeforeSave;
            Lib.SaveGame.OnAfterLoad += OnAfterLoad;
            Lib.SaveGame.OnBeforeNewGame += (_, _) => Reset();
            Lib.SaveGame.OnBeforeDelete += OnBeforeDelete;
        }

        /// <summary>
        /// Shape of the JSON file. The -1 and 0 defaults mean that a file lacking a property loads
        /// as the "nothing recorded" state for that module.
        /// </summary>
        private sealed class Saved
        {
            public Pending Warrant { get; set; }

            /// <summary>When filed, for the daily limit.</summary>
            public List<float> Filed { get; set; }
            public Dictionary<int, float> Granted { get; set; }
            public List<WarrantMail.Record> Letters { get; set; }
            public int LastStation { get; set; } = -1;
            public int Division { get; set; } = -1;
            public float Application { get; set; } = -1f;
            public int Desk { get; set; } = -1;
            public List<Shifts.Shift> Shifts { get; set; }
            public List<Reports.Report> Reports { get; set; }
            public int PlacardDesk { get; set; } = -1;
            public int PlacardId { get; set; } = -1;
            public float PayWeekStart { get; set; } = -1f;
            public int Strikes { get; set; }
            public float LastStrike { get; set; } = -1f;
            public float Probation { get; set; } = -1f;
            public int Deduction { get; set; }
            public List<PrintSearch.Request> Prints { get; set; }
            public List<CallOuts.CallOut> CallOuts { get; set; }
            public float SickUntil { get; set; } = -1f;
            public int ImpatienceMurderer { get; set; } = -1;
            public int ImpatienceDiscount { get; set; }
            public int ImpatienceAnnounced { get; set; }
            public bool PhoneNumbersGiven { get; set; }
            public bool SwitchboardGiven { get; set; }
            public Arrests.SavedState Arrests { get; set; }
            public List<float> HospitalBills { get; set; }
            public Transfer.Request Transfer { get; set; }
        }

        /// <summary>
        /// Returns the refusal message, or null when filing is allowed, checking employment, then a
        /// pending request, then the daily count. Pruning drops times older than a day and any
        /// later than now. For example, with a limit of 2 and filings at hours 10 and 30, a request
        /// at hour 36 counts only the one at 30 and is allowed.
        /// </summary>
        public static string WhyNot(float now)
        {
            if (!Employment.Employed) return "You're not on the force.";
            if (Current != null) return $"Your request for {Current.AddressName} is still under review.";
            _filed.RemoveAll(t => t < now - Day || t > now);
            if (_filed.Count >= Plugin.Cfg.WarrantsPerDay.Value)
                return $"You've already filed {_filed.Count} requests today.";
            return null;
        }

        /// <summary>How many of the captain's work hours the review takes: shorter with more grounds and more
        /// impatience, doubled on probation.</summary>
        public static float ReviewHours(int grounds)
        {
            // The base time is divided by 1 + 0.5 per ground, then multiplied by the clamped
            // impatience factor once per impatience level.
            var scaled = Plugin.Cfg.ReviewHours.Value / (1f + 0.5f * grounds)
                         * Mathf.Pow(Mathf.Clamp(Plugin.Cfg.ImpatienceReviewFactor.Value, 0f, 1f), Impatience.Level());
            // Example: a base of 12 hours with 2 grounds gives 12 / 2 = 6; a factor of 0.5 at
            // level 1 gives 3. A minimum of 2 leaves 3, and probation doubles that to 6. A
            // negative configured minimum is treated as 0.
            return Mathf.Max(Mathf.Max(0f, Plugin.Cfg.MinReviewHours.Value), scaled) * (Discipline.OnProbation ? 2f : 1f);
        }

        /// <summary>Chance the judge signs, grounds-based.</summary>
        public static float Chance(int grounds)
        {
            // Without grounds the configured chance applies. Otherwise each ground adds 10 points
            // to a 60% base, capped at 95%, so 3 grounds give 0.9 and 4 or more give 0.95.
            var odds = grounds == 0 ? Plugin.Cfg.NoGroundsChance.Value : Mathf.Min(0.95f, 0.6f + 0.1f * grounds);
            // The probation penalty can't push the odds below 5%.
            odds = Mathf.Max(0.05f, odds - (Discipline.OnProbation ? Plugin.Cfg.ProbationChancePenalty.Value : 0f));

            // Each level of impatience shrinks the odds of a refusal.
            var refusal = (1f - odds) * Mathf.Pow(Mathf.Clamp(Plugin.Cfg.ImpatienceRefusalFactor.Value, 0f, 1f), Impatience.Level());
            // Example: with odds of 0.7, a factor of 0.5 and impatience level 2, refusal is 0.3 ×
            // 0.25 = 0.075, so the chance is 0.925. At level 0 the power is 1 and the odds are
            // unchanged.
            return 1f - refusal;
        }

        /// <summary>Files the request. Returns the message to show.</summary>
        public static string File(CaseBoard.Place place, List<CaseBoard.Ground> grounds, NewAddress station = null)
        {
            var now = SessionData.Instance.gameTime;
            var why = WhyNot(now);
            if (why != null) return why;

            var n = grounds.Count;
            var hours = ReviewHours(n);
            var chance = Chance(n);
            // The outcome is rolled now rather than when the review ends, so later changes in
            // probation or impatience don't alter a filed request.
            var granted = Dice.NextDouble() < chance;

            // A station passed in wins; otherwise the answer goes to the last recorded station.
            // CaseId and ReportId are left unset here.
            Current = new Pending { AddressId = place.Address.id, AddressName = place.Address.name,
                SubmittedAt = now, DecideAt = now + hours, ReviewLeft = hours, Granted = granted, Grounds = n,
                StationId = station?.id ?? LastStationId };
            // The filing counts toward the daily limit even if the request is later withdrawn.
            _filed.Add(now);

            if (Plugin.Cfg.DebugLogging.Value)
                Plugin.Log.LogInfo($"[warrant] filed for {place.Address.name} (address {place.Address.id}) with {n} grounds: " +
                                     $"review {hours:F1}h, chance {chance:P0}, rolled {(granted ? "granted" : "refused")}. " +
                                     string.Join("; ", grounds.Select(g => g.Custom ? $"{g.Name} [yours: {(g.Label ?? "no label")}]" : g.Name)));
            // Hours are rounded up for display, so 2.1 hours reads as 3.
            return $"Search warrant request for {place.Address.name} filed. It needs about {Mathf.CeilToInt(hours)} hours " +
                   $"of {Captain.Name()}'s time; the captain only reviews during working hours.";
        }

        /// <summary>Advances the review by the captain's duty hours since the last tick and decides it once none
        /// are left.</summary>
        public static void Tick()
        {
            var w = Current;
            var time = SessionData.Instance;
            if (time == null) return;
            var now = time.gameTime;
            // The tick time is recorded before the pending check, so periods with no request are
            // never charged to a later one.
            var dt = float.IsNaN(_lastTick) ? 0f : now - _lastTick;
            _lastTick = now;

            if (w == null) return;

            // A warrant filed before this build started its own clock.
            if (w.ReviewLeft < 0f)
                w.ReviewLeft = Math.Max(0f, w.DecideAt - now);
            // Captain.DutyHours supplies the part of the span from the previous tick to now that
            // counts as review time.
            w.ReviewLeft -= Captain.DutyHours(now - dt, now);
            if (w.ReviewLeft > 0f) return;

            // Current is cleared before the report update and the notifications, so the slot is
            // free for a new request in every branch that follows, including the lost-address
            // exit.
            Current = null;
            Reports.OnWarrantDecided(w, w.Granted ? Reports.WarrantState.Granted : Reports.WarrantState.Denied);
            if (!w.Granted)
            {
                Notify($"Search warrant for {w.AddressName} denied.", InterfaceControls.Icon.FILE);
                Plugin.Log.LogInfo($"[warrant] denied for {w.AddressName}");
                return;
            }

            // The address is looked up by id because the pending request and the save keep only
            // its id and name.
            var address = CityData.Instance?.addressDictionary != null
                && CityData.Instance.addressDictionary.TryGetValue(w.AddressId, out var a) ? (NewAddress)a : null;
            if (address == null)
            {
                Plugin.Log.LogWarning($"[warrant] address {w.AddressId} ({w.AddressName}) not found, warrant lost");
                return;
            }

            var hours = Plugin.Cfg.WarrantHours.Value;
            // The game gets the guest pass for the configured hours, and _granted records the same
            // expiry for Covers.
            GameplayController.Instance.AddGuestPass(address, hours);
            _granted[address.id] = time.gameTime + hours;
            // The letter's sender is the company of the filing station, or the fallback that
            // Division finds.
            WarrantMail.Send(address, hours, Division(w.StationId));
            Notify($"Search warrant for {w.AddressName} granted. Valid for {hours:0} hours.", InterfaceControls.Icon.COMPLETE);
            Plugin.Log.LogInfo($"[warrant] granted for {w.AddressName} for {hours:0.#}h");
        }

        /// <summary>Withdraws the request under review, if any (the case it was filed from is closing).</summary>
        public static bool Withdraw(string reason = null)
        {
            // Returns false when nothing is pending. The withdrawn request still counts toward the
            // daily limit, and its rolled outcome is discarded.
            var w = Current;
            if (w == null) return false;
            Current = null;
            Reports.OnWarrantDecided(w, Reports.WarrantState.Withdrawn);
            Notify(reason == null ? $"Warrant request for {w.AddressName} withdrawn."
                                  : $"Warrant request for {w.AddressName} withdrawn: {reason}.",
                InterfaceControls.Icon.FILE);
            Plugin.Log.LogInfo($"[warrant] withdrawn for {w.AddressName}{(reason == null ? "" : " (" + reason + ")")}, " + $"{Math.Max(0f, w.ReviewLeft):0.#}h of review left");
            return true;
        }

        /// <summary>A case is closing: withdraws the warrant request filed under it and stops the report applications.</summary>
        public static void WithdrawForCase(Case c)
        {
            // Only a request filed under this case is withdrawn. One filed without a board has a
            // null CaseId and never matches.
            if (Current != null && Current.CaseId == c.id) Withdraw("case closed");
            // Report applications for the case are dropped whether or not a request was pending.
            Reports.DropWarrantApplications(c.id);
        }

        /// <summary>The company of the station a warrant was filed from, or else of any enforcer office.</summary>
        public static Company Division(int stationId)
        {
            // Returns null while the city's address dictionary isn't available.
            if (!(CityData.Instance?.addressDictionary is { } addresses)) return null;
            // A negative id means no station was recorded, so the search goes straight to the
            // fallback.
            if (stationId >= 0 && addresses.TryGetValue(stationId, out var station) && station?.company != null)
                return station.company;

            // The remembered station is gone, or none was recorded: any enforcer office will do.
            foreach (var entry in addresses)
                if (entry.Value?.addressPreset?.name == "EnforcerOffice" && entry.Value.company != null)
                    return entry.Value.company;
            return null;
        }

        /// <summary>Developer: grants the pending warrant at once, or issues one for the pinned place when none
        /// is pending.</summary>
        public static void GrantNow(CaseBoard.Place place)
        {
            if (Current != null)
            {
                // With zero review left, the Tick below decides the request on this call. The
                // daily limit and the original roll are bypassed.
                Current.Granted = true;
                Current.DecideAt = SessionData.Instance.gameTime;
                Current.ReviewLeft = 0f;
                Tick();
                return;
            }
            if (place == null)
            {
                Plugin.Log.LogInfo("[warrant] nothing pinned to grant a warrant for");
                return;
            }
            // ReviewLeft keeps its -1 default, so Tick takes its first-clock branch and sets it to
            // DecideAt - now, which is 0, and decides at once. Nothing is added to the filing
            // count.
            Current = new Pending { AddressId = place.Address.id, AddressName = place.Address.name,
                SubmittedAt = SessionData.Instance.gameTime, DecideAt = SessionData.Instance.gameTime, Granted = true,
                StationId = LastStationId };
            Tick();
        }

        /// <summary>Grants a warrant for the suspect's home along with the arrest. Returns false if one
        /// already covers the address.</summary>
        public static bool GrantForArrest(NewAddress home, Company division, string suspect)
        {
            var time = SessionData.Instance;
            // Unlike Tick, this neither touches the pending request nor counts toward the daily
            // limit. An active warrant for the home makes it return false without doing anything.
            if (home == null || time == null || Covers(home)) return false;
            var hours = Plugin.Cfg.WarrantHours.Value;
            GameplayController.Instance.AddGuestPass(home, hours);
            _granted[home.id] = time.gameTime + hours;
            WarrantMail.Send(home, hours, division);
            Notify($"Search warrant for {home.name} granted with the arrest. Valid for {hours:0} hours.", InterfaceControls.Icon.COMPLETE);
            Plugin.Log.LogInfo($"[warrant] granted for {home.name} for {hours:0.#}h with the arrest of {suspect}");
            return true;
        }

        private static void Notify(string text, InterfaceControls.Icon icon)
        {
            Lib.GameMessage.Broadcast(text, InterfaceController.GameMessageType.notification, icon);
        }

        /// <summary>
        /// Clears this class and every module whose state goes into the save file, so a new game or
        /// a load starts from nothing. SickUntil and the placard ids are plain fields set directly
        /// here.
        /// </summary>
        private static void Reset()
        {
            Current = null;
            // Set back to NaN so the first Tick after a load or a new game counts no elapsed time.
            _lastTick = float.NaN;
            _filed = new List<float>();
            _granted = new Dictionary<int, float>();
            LastStationId = -1;
            Employment.Reset();
            Shifts.Reset();
            Reports.Reset();
            Payroll.Reset();
            Discipline.Reset();
            Shifts.SickUntil = -1f;
            Desks.PlacardDesk = -1;
            Desks.PlacardId = -1;
            WarrantMail.Reset();
            PrintSearch.Reset();
            CallOuts.Reset();
            Impatience.Reset();
            PhoneBook.Reset();
            CaptainCalls.Reset();
            Arrests.Reset();
            Hospital.Reset();
            Transfer.Reset();
        }

        private static string PathFor(SaveGameArgs args) => Lib.SaveGame.GetSaveGameDataPath(args, FileName);

        private static void OnBeforeSave(object sender, SaveGameArgs e)
        {
            try
            {
                // The live collections are handed to the serializer as they are. Desk stores every
                // negative id as -1.
                var saved = new Saved
                {
                    Warrant = Current, Filed = _filed, Granted = _granted, Letters = WarrantMail.Save(),
                    LastStation = LastStationId, Division = Employment.DivisionAddressId, Application = Employment.ApplicationAt,
                    Desk = Employment.DeskId < 0 ? -1 : Employment.DeskId,
                    PlacardDesk = Desks.PlacardDesk, PlacardId = Desks.PlacardId,
                    Shifts = Shifts.Save(), Reports = Reports.Save(), PayWeekStart = Payroll.WeekStart,
                    Strikes = Discipline.Strikes, LastStrike = Discipline.LastStrikeAt, Probation = Discipline.ProbationUntil,
                    Deduction = Discipline.Deduction, Prints = PrintSearch.Save(), CallOuts = CallOuts.Save(),
                    ImpatienceMurderer = Impatience.MurdererId, ImpatienceDiscount = Impatience.Discount,
                    ImpatienceAnnounced = Impatience.Announced, PhoneNumbersGiven = PhoneBook.Given,
                    SwitchboardGiven = PhoneBook.SwitchboardGiven, Arrests = Arrests.Save(), SickUntil = Shifts.SickUntil,
                    HospitalBills = Hospital.SaveBills(), Transfer = Transfer.Current
                };
                // Each save overwrites the whole file. A failure is only logged and doesn't
                // propagate out of the save handler.
                System.IO.File.WriteAllText(PathFor(e), JsonSerializer.Serialize(saved));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[warrant] failed to save: {ex.Message}");
            }
        }

        private static void OnAfterLoad(object sender, SaveGameArgs e)
        {
            // Reset runs first, so a save without this file loads with every module at its
            // defaults.
            Reset();
            var path = PathFor(e);
            if (!System.IO.File.Exists(path)) return;
            try
            {
                var saved = JsonSerializer.Deserialize<Saved>(System.IO.File.ReadAllText(path));
                // Each value falls back to its reset default when the property is missing or the
                // file deserializes to null.
                Current = saved?.Warrant;
                _filed = saved?.Filed ?? new List<float>();
                _granted = saved?.Granted ?? new Dictionary<int, float>();
                WarrantMail.Load(saved?.Letters);
                LastStationId = saved?.LastStation ?? -1;
                Desks.PlacardDesk = saved?.PlacardDesk ?? -1;
                Desks.PlacardId = saved?.PlacardId ?? -1;
                Employment.Load(saved?.Division ?? -1, saved?.Application ?? -1f, saved?.Desk ?? -1);
                Shifts.Load(saved?.Shifts);
                Reports.Load(saved?.Reports);
                Payroll.WeekStart = saved?.PayWeekStart ?? -1f;
                Discipline.Load(saved?.Strikes ?? 0, saved?.LastStrike ?? -1f, saved?.Probation ?? -1f, saved?.Deduction ?? 0);
                Shifts.SickUntil = saved?.SickUntil ?? -1f;
                PrintSearch.Load(saved?.Prints);
                CallOuts.Load(saved?.CallOuts);
                Impatience.Load(saved?.ImpatienceMurderer ?? -1, saved?.ImpatienceDiscount ?? 0, saved?.ImpatienceAnnounced ?? 0);
                PhoneBook.Given = saved?.PhoneNumbersGiven ?? false;
                PhoneBook.SwitchboardGiven = saved?.SwitchboardGiven ?? false;
                // CallOuts.AfterLoad is called only after the call-outs and all the state loaded
                // before it have been restored.
                CallOuts.AfterLoad();
                Arrests.Load(saved?.Arrests);
                Hospital.LoadBills(saved?.HospitalBills);
                Transfer.Load(saved?.Transfer);
                if (Current != null)
                    Plugin.Log.LogInfo($"[warrant] loaded pending request for {Current.AddressName}, answer at {Current.DecideAt:F2}");
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the game's load carries on.
                Plugin.Log.LogError($"[warrant] unreadable save data, starting clean: {ex.Message}");
            }
        }

        private static void OnBeforeDelete(object sender, SaveGameArgs e)
        {
            var path = PathFor(e);
            // Removes this mod's file together with the save slot; nothing happens when no file
            // was ever written.
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }
    }
}
