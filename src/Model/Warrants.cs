/*
 * Keeps the search-warrant requests that the player and colleagues file with the captain, and also
 * resets, writes and reads back the mod's whole per-save state. File checks the daily limit and
 * the one-open-request rule, rolls the outcome at once and queues a Pending with a review time.
 * Tick then draws down each request's ReviewLeft by the captain's duty hours, and when that runs
 * out it updates the report, sends the letter and adds a timed guest pass. Granted addresses and
 * their expiry times sit in _granted, which Covers reads. Install hooks new game, save, load and
 * delete: saves write a JSON side file, loads rebuild every module from it, and deletes remove it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SOD.Common.Helpers;
using UnityEngine;
using SOD.Common.Lib;

namespace DetectiveRoutine.Model;

public static class Warrants
{
    /// <summary>
    /// Name of the side file; SaveGame.GetSaveGameDataPath places one per save slot, so each save
    /// has its own copy.
    /// </summary>
    private const string FileName = "detectiveroutine.json";
    /// <summary>
    /// Game time is counted in hours here (review and warrant hours are added to it directly), so
    /// this is one day for the filing limit.
    /// </summary>
    private const float Day = 24f;
    /// <summary>
    /// Filer id of the player's own requests; any other value is the id of the colleague whose
    /// account filed it.
    /// </summary>
    public const int PlayerFiler = -1;

    // Game time of the previous Tick, NaN before the first
    private static float _lastTick = float.NaN;

    /// <summary>
    /// Every open request, the player's and the colleagues' together; File allows at most one per
    /// filer because WhyNot refuses a second.
    /// </summary>
    private static List<Pending> _pending = new List<Pending>();
    /// <summary>
    /// An entry is never removed when it expires; Covers simply stops counting it once game time
    /// passes the stored value.
    /// </summary>
    private static Dictionary<int, float> _granted = new Dictionary<int, float>(); // address id -> permitted until (game time)

    /// <summary>
    /// Station used when File is given none, and saved and restored with the rest of the state.
    /// </summary>
    public static int LastStationId { get; set; } = -1;

    /// <summary>
    /// Filing times of all requests, whoever filed them; WhyNot trims it to the last day before
    /// counting.
    /// </summary>
    private static List<float> _filed = new List<float>(); // game times, for WarrantsPerDay

    /// <summary>
    /// One shared generator for every grant roll.
    /// </summary>
    private static readonly System.Random Dice = new System.Random();

    public sealed class Pending
    {
        public int AddressId { get; set; }
        public string AddressName { get; set; } = "";
        public float SubmittedAt { get; set; }
        /// <summary>
        /// Only a nominal date: the decision really comes when ReviewLeft, drawn down by the
        /// captain's duty hours, reaches zero.
        /// </summary>
        public float DecideAt { get; set; }
        public int StationId { get; set; } = -1;

        // Hours of review the request has left before the captain decides, carried across loads.
        // -1 means "derive it from the decision date", for requests saved before it existed.
        public float ReviewLeft { get; set; } = -1f;
        // -1 is the player (PlayerFiler), otherwise the colleague whose account filed it
        public int FilerId { get; set; } = -1;
        /// <summary>
        /// Rolled when the request is filed, so the outcome is fixed long before it is announced.
        /// </summary>
        public bool Granted { get; set; }
        // Grounds submitted, so the count can be stated without holding the application itself
        public int Grounds { get; set; }
        public string ReportId { get; set; }
        // The case the request belongs to, if any (WithdrawForCase)
        public int? CaseId { get; set; }
    }

    // One serialised file: the player's pending warrant, the colleagues' pending ones, and the rest of
    // the state that has to survive a load.
    private sealed class Saved
    {
        public Pending Warrant { get; set; }
        public List<Pending> OtherWarrants { get; set; }
        /// <summary>
        /// Initial values of -1 or zero stand whenever a field is missing from the JSON, so files
        /// written before a field existed still load.
        /// </summary>
        public float SickUntil { get; set; } = -1f;
        public List<CallOuts.CallOut> CallOuts { get; set; }
        // Impatience: the murderer it counts for, its discount, and how often the player has been told
        public int ImpatienceMurderer { get; set; } = -1;
        public int ImpatienceDiscount { get; set; }
        public int ImpatienceAnnounced { get; set; }
        public List<ColleagueArrests.Prank> ColleagueArrests { get; set; }
        public bool PhoneNumbersGiven { get; set; }
        public bool SwitchboardGiven { get; set; }
        public Arrests.SavedState Arrests { get; set; }
        public List<float> HospitalBills { get; set; }
        public int LastStation { get; set; } = -1;

        /// <summary>
        /// Saved as the live dictionary itself; its integer keys become JSON property names and are
        /// parsed back to ints on load.
        /// </summary>
        public Dictionary<int, float> Granted { get; set; }
        public List<float> Filed { get; set; }
        public List<WarrantMail.Record> Letters { get; set; }

        // Employment
        public int Division { get; set; } = -1;
        public float Application { get; set; } = -1f;
        public int Desk { get; set; } = -1;
        public int PlacardDesk { get; set; } = -1;
        public int PlacardId { get; set; } = -1;

        public List<Shifts.Shift> Shifts { get; set; }
        public Transfer.Request Transfer { get; set; }
        public DivisionCases.SavedState Cases { get; set; }
        public Tasks.SavedState Tasks { get; set; }
        public List<Reports.Report> Reports { get; set; }
        public Ratings.SavedState Ratings { get; set; }
        public List<Cruncher.Note.Saved> Notes { get; set; }
        public List<Colleagues.Rel> Colleagues { get; set; }

        public float PayWeekStart { get; set; } = -1f;

        public int Strikes { get; set; }
        public float LastStrike { get; set; } = -1f;
        public float Probation { get; set; } = -1f;
        public int Deduction { get; set; }

        public List<PrintSearch.Request> Prints { get; set; }

        // Rest
        public float RestStretch { get; set; } = -1f;
        public float RestFrom { get; set; } = -1f;
        public float RestUntil { get; set; } = -1f;
        public bool RestScolded { get; set; }
    }

    /// <summary>
    /// The player's open request, or null when there is none.
    /// </summary>
    public static Pending Current => CurrentFor(Warrants.PlayerFiler);

    /// <summary>
    /// Returns the first match; File keeps it to one per filer.
    /// </summary>
    public static Pending CurrentFor(int filer) => _pending.FirstOrDefault(p => p.FilerId == filer);
    /// <summary>
    /// The live list as a read-only view, so callers see requests appear and disappear as Tick and
    /// Withdraw run.
    /// </summary>
    public static IReadOnlyList<Pending> AllPending => _pending;
    // "" for the player's own request, else "Surname's " or "a colleague's "
    private static string Whose(Pending p)
    {
        // The player's own request needs no owner, so the empty string lets Subject fall back to
        // plain "Search warrant".
        if (p.FilerId == Warrants.PlayerFiler) return "";
        // A filer id that no longer resolves to a person, or one with an empty surname, gets the
        // generic "a colleague's " form.
        string surname = Arrests.HumanById(p.FilerId)?.GetSurName() ?? "";
        return surname.Length > 0 ? surname + "'s " : "a colleague's ";
    }

    public static bool Covers(NewAddress address)
    {
        // True only while game time is before the stored expiry; an address never granted, or one
        // whose pass ran out, is not covered.
        SessionData s = SessionData.Instance;
        return address != null && s != null
            && _granted.TryGetValue(address.id, out float until) && s.gameTime < until;
    }

    // ====================================================================== life cycle

    public static void Install()
    {
        // Each call adds another set of handlers, so this runs once at start-up.
        SaveGame.OnBeforeSave += OnBeforeSave;
        SaveGame.OnAfterLoad += OnAfterLoad;
        // A new game starts from the same blank state that a load starts from.
        SaveGame.OnBeforeNewGame += (_, _) => Reset();
        SaveGame.OnBeforeDelete += OnBeforeDelete;
    }

    // ====================================================================== filing

    /// <summary>Why a request cannot be put in right now (too many filed today, or one already in).</summary>
    public static string WhyNot(float now, int filer = Warrants.PlayerFiler)
    {
        // Employment is checked first, so someone off the force hears that rather than a limit
        // message.
        if (!Employment.Employed) return "You're not on the force.";
        // A filer with a request still under review cannot file another until it is decided or
        // withdrawn.
        Pending open = CurrentFor(filer);
        if (open != null)
            return (filer == Warrants.PlayerFiler ? "Your" : "This account's") + $" request for {open.AddressName} is still under review.";

        // Keeps only times within the last 24 hours and drops any later than now; e.g. at now =
        // 100 a filing at 70 goes, one at 80 stays.
        _filed.RemoveAll(t => t < now - Day || t > now);
        // The limit counts filings from every account together, not per filer.
        if (_filed.Count >= Plugin.Cfg.WarrantsPerDay.Value)
            return $"You've already filed {_filed.Count} requests today.";
        return null;
    }

    /// <summary>Hours the request waits: fewer with more grounds and with impatience, never below the
    /// minimum, doubled on probation.</summary>
    public static float ReviewHours(int grounds)
    {
        // Grounds divide the base wait, and impatience multiplies it by the clamped factor once
        // per level; e.g. base 12, 2 grounds, factor 0.5, level 1: 12 / 2 * 0.5 = 3 hours.
        float wait = Plugin.Cfg.ReviewHours.Value / (1f + 0.5f * grounds)
                   * Mathf.Pow(Mathf.Clamp(Plugin.Cfg.ImpatienceReviewFactor.Value, 0f, 1f), Impatience.Level());
        // The configured minimum, floored at zero, is applied before probation doubles the result:
        // with a minimum of 2 the 3 hours stay 3, and on probation become 6.
        return Mathf.Max(Mathf.Max(0F, Plugin.Cfg.MinReviewHours.Value), wait)
             * (Discipline.OnProbation ? 2f : 1f);
    }

    /// <summary>Chance of a grant. Grounds push it up steeply, probation pushes it down.</summary>
    public static float Chance(int grounds)
    {
        // No grounds uses the configured chance; otherwise each ground adds 0.1 to 0.6, capped at
        // 0.95, so 2 grounds give 0.8 and 4 or more give 0.95.
        float baseChance = grounds == 0
            ? Plugin.Cfg.NoGroundsChance.Value
            : Mathf.Min(0.95f, 0.6f + 0.1f * grounds);
        // The probation penalty can never drive the chance below 5 percent.
        float chance = Mathf.Max(0.05f, baseChance
                     - (Discipline.OnProbation ? Plugin.Cfg.ProbationChancePenalty.Value : 0f));

        // Impatience shrinks the chance of refusal rather than raising the chance directly: chance
        // 0.8, factor 0.5, level 2 gives refusal 0.2 * 0.25 = 0.05, so the result is 0.95 and can
        // pass the 0.95 cap.
        float refusal = (1f - chance) * Mathf.Pow(Mathf.Clamp(Plugin.Cfg.ImpatienceRefusalFactor.Value, 0f, 1f), Impatience.Level());
        return 1f - refusal;
    }

    // Returns what the board should tell the player.

    /// <param name="station">The station the request is filed from; it gives the division that gets
    /// the warrant. Null falls back to the last station used.</param>
    /// <param name="filer">Whose request this is: the player's (PlayerFiler) or a colleague's</param>
    public static string File(CaseBoard.Place place, List<CaseBoard.Ground> grounds,
                              NewAddress station = null, int filer = Warrants.PlayerFiler)
    {
        // A refusal reason is returned as the board's message and nothing is queued or counted.
        float now = SessionData.Instance.gameTime;
        string blocked = WhyNot(now, filer);
        if (blocked != null) return blocked;

        int n = grounds.Count;
        float wait = ReviewHours(n);
        float chance = Chance(n);
        // NextDouble is in [0, 1), so a chance of 0.8 grants on 80 percent of rolls.
        bool grant = Dice.NextDouble() < chance;

        _pending.Add(new Pending
        {
            AddressId = place.Address.id,
            AddressName = place.Address.name,
            SubmittedAt = now,
            DecideAt = now + wait,
            ReviewLeft = wait,
            Granted = grant,
            Grounds = n,
            StationId = station?.id ?? Warrants.LastStationId,
            FilerId = filer,
        });
        // Counted toward today's limit whatever the outcome will be.
        _filed.Add(now);

        if (Plugin.Cfg.DebugLogging.Value)
        {
            Plugin.Log.LogInfo($"[warrant] filed for {place.Address.name} (address {place.Address.id}) " +
                      $"with {n} grounds{(filer == Warrants.PlayerFiler ? "" : " from " + DivisionCases.NameOf(filer) + "'s account")}: " +
                      $"review {wait:F1}h, chance {chance:P0}, rolled {(grant ? "granted" : "refused")}. " +
                      string.Join("; ", grounds.Select(g => g.Custom ? $"{g.Name} [yours: {g.Label ?? "no label"}]" : g.Name)));
        }

        // The review time is rounded up for the player, so 2.3 hours reads as "about 3h".
        return $"Search warrant for {place.Address.name} filed: about {Mathf.CeilToInt(wait)}h of review. {Captain.WhoReviews()}"; 
    }

    // ====================================================================== tick

    public static void Tick()
    {
        // Without a running session there is no game time to measure, so nothing moves.
        SessionData session = SessionData.Instance;
        if (session == null) return;
        float now = session.gameTime;

        // The first tick after start or a load only sets the reference time and counts zero
        // elapsed hours, so a load never reviews a big jump at once.
        float elapsed = float.IsNaN(_lastTick) ? 0f : now - _lastTick;
        _lastTick = now;

        // The clock is still updated when nothing is pending, so a request filed later counts only
        // time after its own filing.
        if (_pending.Count == 0) return;

        // Hours of review the captain puts in over the window since the previous tick, as
        // Captain.ReviewHours reports them; every request gets the same amount.
        float duty = Captain.ReviewHours(now - elapsed, now);
        // Snapshot: ticking mutates the list
        foreach (var pending in _pending.ToList())
            TickOne(pending, duty, session);
    }

    /// <summary>
    /// Decides one request once its review hours are used up; the request leaves the list before
    /// any notice, so a later tick cannot decide it twice.
    /// </summary>
    private static void TickOne(Pending pending, float duty, SessionData session)
    {
        // Game time read here is the same value Tick used, so all requests in one tick agree on
        // it.
        float now = session.gameTime;

        // A request saved before the review clock existed has no wait left: derive one from the decision date
        if (pending.ReviewLeft < 0f) pending.ReviewLeft = Math.Max(0f, pending.DecideAt - now);

        // E.g. ReviewLeft 3 with 0.5 duty hours per tick is decided on the sixth tick; when the
        // captain reviews nothing, duty is 0 and the request simply waits.
        pending.ReviewLeft -= duty;
        if (pending.ReviewLeft > 0f) return; // Still being reviewed

        // Removed before the outcome is handled, so a granted request whose address is missing
        // still leaves the list.
        _pending.Remove(pending);
        // Whatever the captain does, the report stops saying "under review" (Reports.OnWarrantDecided)
        Reports.OnWarrantDecided(pending, pending.Granted ? Reports.WarrantState.Granted : Reports.WarrantState.Refused);

        // The captain, or whoever stands in, signs it.
        Human signer = Captain.Reviewer(now);
        Captain.ThankStandIn(signer, "warrant for " + pending.AddressName);

        if (!pending.Granted)
        {
            // A refusal sends no letter and leaves _granted untouched.
            Notify($"{Subject(pending)} for {pending.AddressName} denied.", InterfaceControls.Icon.EMAIL_DISAPPROVED);
            Plugin.Log.LogInfo($"[warrant] denied for {pending.AddressName}");
            return;
        }

        // The address is looked up again by id, because only the id and name are stored and saved.
        NewAddress address = CityData.Instance?.addressDictionary != null
            && CityData.Instance.addressDictionary.TryGetValue(pending.AddressId, out NewAddress found)
                ? found : null;
        // By now the report has been told "granted" and the request is gone, so nothing of it
        // remains.
        if (address == null)
        {
            Plugin.Log.LogWarning($"[warrant] address {pending.AddressId} ({pending.AddressName}) not found, warrant lost");
            return;
        }

        // The guest pass and the _granted entry use the same hours, so Covers expires with the
        // pass.
        float hours = Plugin.Cfg.WarrantHours.Value;
        GameplayController.Instance.AddGuestPass(address, hours);
        _granted[address.id] = session.gameTime + hours;

        // The delivery: the warrant letter from the division
        WarrantMail.Send(address, hours, Warrants.Division(pending.StationId), signer);

        // Subject names whose warrant it is, e.g. "Smith's search warrant for ... granted".
        Notify($"{Subject(pending)} for {pending.AddressName} granted. Valid for {hours:0} hours.",
               InterfaceControls.Icon.EMAIL);
        Plugin.Log.LogInfo($"[warrant] granted for {pending.AddressName} for {hours:0.#}h" +
                  (pending.FilerId == Warrants.PlayerFiler ? "" : $" (filed from {DivisionCases.NameOf(pending.FilerId)}'s account)"));
    }

    // ====================================================================== withdrawal

    /// <summary>Take a request back: the captain will never take it up.</summary>
    public static bool Withdraw(string reason = null, int filer = Warrants.PlayerFiler) => Withdraw(CurrentFor(filer), reason);

    /// <summary>
    /// Drops a queued request without a decision; returns false when there was none to withdraw.
    /// </summary>
    private static bool Withdraw(Pending pending, string reason)
    {
        // Happens when the filer has no open request.
        if (pending == null) return false;
        // Its rolled outcome is thrown away and never announced.
        _pending.Remove(pending);
        // The report learns the request was withdrawn (Reports.OnWarrantDecided)
        Reports.OnWarrantDecided(pending, Reports.WarrantState.Withdrawn);
        Notify(reason == null
                   ? $"Warrant request for {pending.AddressName} withdrawn."
                   : $"Warrant request for {pending.AddressName} withdrawn: {reason}.",
               InterfaceControls.Icon.EMAIL_DISAPPROVED);
        // ReviewLeft is clamped at zero for the log, since it can be -1 on requests saved before
        // it existed.
        Plugin.Log.LogInfo($"[warrant] withdrawn for {pending.AddressName}{(reason == null ? "" : " (" + reason + ")")}, {Math.Max(0, pending.ReviewLeft):0.#}h of review left");
        return true;
    }

    /// <summary>Close a case entirely: whatever warrant it still has with the captain goes with it,
    /// whether the player put it there or a colleague did.</summary>
    public static void WithdrawForCase(Case c)
    {
        // Copied to a list first because Withdraw removes from _pending while this loops; requests
        // without a case id never match.
        foreach (Pending p in _pending.Where(p => p.CaseId == c.id).ToList())
            Withdraw(p, "case closed");
        // Runs whether or not any request was pending, so applications still being drafted for the
        // case go too.
        Reports.DropWarrantApplications(c.id);
    }

    // The division of a station, or else the first enforcer office in the city.

    public static Company Division(int stationId)
    {
        // No city data means no division, and callers get null.
        var dict = CityData.Instance?.addressDictionary;
        if (dict == null) return null;

        // A station id that is negative, unknown or without a company falls through to the
        // city-wide search.
        if (stationId >= 0 && dict.TryGetValue(stationId, out NewAddress station)
            && station?.company != null) return station.company;

        // Walks the game's address dictionary and takes the first address whose preset is named
        // "EnforcerOffice" and has a company; which office that is depends on enumeration order.
        var it = dict.GetEnumerator();
        while (it.MoveNext())
        {
            var kv = it.Current;
            if (kv.Value?.addressPreset?.name == "EnforcerOffice" && kv.Value.company != null)
                return kv.Value.company;
        }
        // Null when the city has no such office.
        return null;
    }

    // ====================================================================== cheat

    public static void GrantNow(CaseBoard.Place place)
    {
        // With the player's request pending, the pinned place is ignored and that request is
        // granted instead.
        Pending p = Warrants.Current;
        if (p != null)
        {
            p.Granted = true;
            p.DecideAt = SessionData.Instance.gameTime;
            // Zero review left minus any duty is never above zero, so the Tick below decides it at
            // once.
            p.ReviewLeft = 0f;
            // Tick also advances every other pending request by the same duty hours.
            Tick();
            return;
        }
        // Nothing to grant when no request is open and nothing is pinned.
        if (place == null) { Plugin.Log.LogInfo("[warrant] nothing pinned to grant a warrant for"); return; }
        // FilerId is left at its default of -1, so this counts as the player's own request.
        _pending.Add(new Pending
        {
            AddressId = place.Address.id,
            AddressName = place.Address.name,
            SubmittedAt = SessionData.Instance.gameTime,
            DecideAt = SessionData.Instance.gameTime,
            ReviewLeft = 0f,
            Granted = true,
            // No station given here: the last station used
            StationId = Warrants.LastStationId,
        });
        // Decides the new request immediately through the normal path, letter and notice included.
        Tick();
    }

    // ====================================================================== arrests

    /// <summary>Grant a warrant for a home along with an arrest: the guest pass, the letter and the
    /// notice. False if there is no home or session, or the home is already covered.</summary>
    public static bool GrantForArrest(NewAddress home, Company division, string suspect, Human signedBy = null)
    {
        // Returns false before doing anything when the home is already covered, so a second arrest
        // does not stack passes or letters.
        SessionData session = SessionData.Instance;
        if (home == null || session == null || Covers(home)) return false;
        float hours = Plugin.Cfg.WarrantHours.Value;

        GameplayController.Instance.AddGuestPass(home, hours);
        // Recorded like a captain's grant, so Covers and the expiry work the same way.
        _granted[home.id] = session.gameTime + hours;

        // Unlike a reviewed request this goes through no review, no roll and no daily limit.
        WarrantMail.Send(home, hours, division, signedBy);
        Notify($"Search warrant for {home.name} granted with the arrest. Valid for {hours:0} hours.",
               InterfaceControls.Icon.EMAIL);
        Plugin.Log.LogInfo($"[warrant] granted for {home.name} for {hours:0.#}h with the arrest of {suspect}");
        return true;
    }

    // ====================================================================== helpers

    // "Search warrant" for the player's own, else "Surname's search warrant" or "A colleague's search warrant"

    private static string Subject(Pending p)
    {
        // E.g. "a colleague's " becomes "A colleague's search warrant"; "Smith's " needs no change
        // but passes through the same capitalising.
        string whose = Whose(p);
        if (whose.Length == 0) return "Search warrant";
        whose = char.ToUpperInvariant(whose[0]) + whose.Substring(1);
        return whose + "search warrant";
    }

    private static void Notify(string text, InterfaceControls.Icon icon)
    {
        // All warrant notices go out as game notifications with the given icon.
        GameMessage.Broadcast(text, InterfaceController.GameMessageType.notification, icon);
    }

    // ====================================================================== lifecycle + saves

    private static void Reset()
    {
        // Fresh collections rather than Clear, so lists handed out earlier (such as AllPending)
        // keep their old contents.
        _pending = new List<Pending>();
        // The next Tick then counts zero elapsed time instead of the gap since the previous
        // session.
        _lastTick = float.NaN;
        ColleagueArrests.Reset();
        _filed = new List<float>();
        _granted = new Dictionary<int, float>();
        LastStationId = -1;
        Employment.Reset();
        Shifts.Reset();
        Reports.Reset();
        Payroll.Reset();
        Discipline.Reset();
        // Sick time and placard desk are cleared here directly, next to their module resets.
        Shifts.SickUntil = -1f;
        Desks.PlacardDesk = -1; Desks.PlacardId = -1;
        WarrantMail.Reset();
        PrintSearch.Reset();
        CallOuts.Reset();
        Impatience.Reset();
        PhoneBook.Reset();
        CaptainCalls.Reset();
        Arrests.Reset();
        Effects.Hospital.Reset();
        Transfer.Reset();
        Ratings.Reset();
        DivisionCases.Reset();
        Tasks.Reset();
        Rest.Reset();
        Remarks.Reset();
        Cruncher.Coffee.Reset(); Cruncher.Note.Reset(); Cruncher.Doze.Reset();
        Colleagues.Reset();
        Dialog.BadgeLogic.Reset();
    }

    /// <summary>
    /// One JSON file per save slot, named by FileName.
    /// </summary>
    private static string PathFor(SaveGameArgs args) => SaveGame.GetSaveGameDataPath(args, FileName);

    private static void OnBeforeSave(object sender, SaveGameArgs e)
    {
        try
        {
            // The player's request and the colleagues' are written separately: Warrant takes the
            // player's, OtherWarrants everything else.
            var data = new Saved
            {
                Warrant = Warrants.Current, OtherWarrants = _pending.Where(p => p.FilerId != Warrants.PlayerFiler).ToList(),
                ColleagueArrests = ColleagueArrests.Save(),
                Filed = _filed,
                Granted = _granted,
                Letters = WarrantMail.Save(),
                LastStation = Warrants.LastStationId,
                Division = Employment.DivisionAddressId,
                Application = Employment.ApplicationAt,
                Desk = Employment.DeskId < 0 ? -1 : Employment.DeskId,
                PlacardDesk = Desks.PlacardDesk,
                PlacardId = Desks.PlacardId,
                Shifts = Shifts.Save(),
                Reports = Reports.Save(),
                PayWeekStart = Payroll.WeekStart,
                Strikes = Discipline.Strikes,
                LastStrike = Discipline.LastStrikeAt,
                Probation = Discipline.ProbationUntil,
                Deduction = Discipline.Deduction,
                Prints = PrintSearch.Save(),
                CallOuts = CallOuts.Save(),
                ImpatienceMurderer = Impatience.MurdererId,
                ImpatienceDiscount = Impatience.Discount,
                ImpatienceAnnounced = Impatience.Announced,
                PhoneNumbersGiven = PhoneBook.Given,
                SwitchboardGiven = PhoneBook.SwitchboardGiven,
                Arrests = Arrests.Save(),
                SickUntil = Shifts.SickUntil,
                HospitalBills = Effects.Hospital.SaveBills(),
                Transfer = Transfer.Current,
                Cases = DivisionCases.Save(),
                Tasks = Tasks.Save(),
                Ratings = Ratings.Save(),
                Notes = Cruncher.Note.Save(),
                Colleagues = Colleagues.Save(),
                RestStretch = Rest.HandledStretch,
                RestFrom = Rest.RestFrom,
                RestUntil = Rest.RestUntil,
                RestScolded = Rest.Scolded,
            };
            // Overwrites any earlier file for this slot.
            System.IO.File.WriteAllText(PathFor(e), JsonSerializer.Serialize(data));
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the game's save goes on without this
            // file being written.
            Plugin.Log.LogError($"[warrant] failed to save: {ex.Message}");
        }
    }

    private static void OnAfterLoad(object sender, SaveGameArgs e)
    {
        // Everything is cleared first, so a save without the side file loads as a fresh start and
        // nothing from the previous session lingers.
        Reset();
        string path = PathFor(e);
        if (!System.IO.File.Exists(path)) return;

        try
        {
            // A file that reads as JSON null leaves data null; every read below then falls back to
            // its default.
            Saved data = JsonSerializer.Deserialize<Saved>(System.IO.File.ReadAllText(path));
            _pending = new List<Pending>();
            if (data?.Warrant != null)
            {
                // Forced to the player, since this slot holds only the player's own request.
                data.Warrant.FilerId = Warrants.PlayerFiler;
                _pending.Add(data.Warrant);
            }

            ColleagueArrests.Load(data?.ColleagueArrests);

            // Colleagues' pending requests too, so they still come up for review after a load
            if (data?.OtherWarrants != null)
                _pending.AddRange(data.OtherWarrants.Where(p => p != null && p.FilerId != Warrants.PlayerFiler));
            // The stored lists are used as they come, so the daily limit and live warrants carry
            // across the load.
            _filed = data?.Filed ?? new List<float>();
            _granted = data?.Granted ?? new Dictionary<int, float>();
            WarrantMail.Load(data?.Letters);
            Warrants.LastStationId = data?.LastStation ?? -1;
            Desks.PlacardDesk = data?.PlacardDesk ?? -1; Desks.PlacardId = data?.PlacardId ?? -1;

            // Employment is restored from its three saved values, each -1 when absent.
            Employment.Load(data?.Division ?? -1, data?.Application ?? -1f, data?.Desk ?? -1);
            Shifts.Load(data?.Shifts);
            Reports.Load(data?.Reports);
            Payroll.WeekStart = data?.PayWeekStart ?? -1f;
            Discipline.Load(data?.Strikes ?? 0, data?.LastStrike ?? -1f, data?.Probation ?? -1f, data?.Deduction ?? 0);
            Shifts.SickUntil = data?.SickUntil ?? -1f;
            PrintSearch.Load(data?.Prints);
            CallOuts.Load(data?.CallOuts);
            Impatience.Load(data?.ImpatienceMurderer ?? -1, data?.ImpatienceDiscount ?? 0, data?.ImpatienceAnnounced ?? 0);
            PhoneBook.Given = data?.PhoneNumbersGiven ?? false;
            PhoneBook.SwitchboardGiven = data?.SwitchboardGiven ?? false;
            // Runs once CallOuts, Impatience and the phone book have all been restored.
            CallOuts.AfterLoad();
            Arrests.Load(data?.Arrests);
            Effects.Hospital.LoadBills(data?.HospitalBills);
            Transfer.Load(data?.Transfer);
            DivisionCases.Load(data?.Cases);
            Tasks.Load(data?.Tasks);
            Ratings.Load(data?.Ratings);
            Cruncher.Note.Load(data?.Notes);
            Colleagues.Load(data?.Colleagues);
            // Rest is reset again before its saved fields are set, so values not stored start from
            // Rest's defaults.
            Rest.Reset();
            Rest.HandledStretch = data?.RestStretch ?? -1f;
            Rest.RestFrom = data?.RestFrom ?? -1f;
            Rest.RestUntil = data?.RestUntil ?? -1f;
            Rest.Scolded = data?.RestScolded ?? false;

            // Logs the restored decision date for the player's request, if there is one.
            if (Warrants.Current != null)
                Plugin.Log.LogInfo($"[warrant] loaded pending request for {Warrants.Current.AddressName}, answer at {Warrants.Current.DecideAt:F2}");
        }
        catch (Exception ex)
        {
            // The exception is logged; fields set before it keep their loaded values and later
            // ones keep what Reset gave them.
            Plugin.Log.LogError($"[warrant] unreadable save data, starting clean: {ex.Message}");
        }
    }

    /// <summary>
    /// The side file goes with the deleted save, so a new save in the same slot cannot pick up old
    /// state.
    /// </summary>
    private static void OnBeforeDelete(object sender, SaveGameArgs e)
    {
        string path = PathFor(e);
        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
    }
}
