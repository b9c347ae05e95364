/*
 * Tracks the player's job with one of the city's enforcer offices: applying, being assigned,
 * transferring to another office, and leaving. All state is static: the division's address id, the
 * game hour at which a pending application is decided, and the held desk id, where -1 means none.
 * Tick polls every five real seconds: it decides a due application, then re-asserts
 * EnsureAuthority, EnsureRoster and EnsureDesk, so the rest of the game follows the current ids.
 * Join, TransferTo, Load and Leave each change the ids first and then run those same Ensure calls.
 * Load restores saved ids, and Reset clears them without touching the desk or the roster.
 */
using System.Collections.Generic;
using System.Linq;
using SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>
/// On-the-force: joining is applying to one of the city's own enforcer
/// divisions, which is decided some time later and which assigns a desk.
/// From then on the captain of that company is the player's boss.
/// </summary>
public static partial class Employment
{
    /// <summary>
    /// Matched against the address preset's name in IsOffice; an office also needs a company to
    /// count.
    /// </summary>
    const string OfficePreset = "EnforcerOffice";
    /// <summary>
    /// Name given to the copied occupation preset and its DDS job title; RankAndFile also skips
    /// roster entries with this name.
    /// </summary>
    const string JobName = "Detective";
    const int JobId = 990001;

    /// <summary>
    /// -1 means not assigned. Join, TransferTo and Load set it; Leave and Reset clear it.
    /// </summary>
    public static int DivisionAddressId { get; private set; } = -1;
    /// <summary>
    /// -1 means no desk is held, and -2 means EnsureDesk found the office full. Since -2 fails the
    /// &gt;= 0 checks, every later EnsureDesk looks for a free desk again.
    /// </summary>
    public static int DeskId { get; private set; } = -1;

    /// <summary>
    /// Needs the OnTheForce setting as well as an id, so switching the setting off hides the job
    /// without clearing the saved division.
    /// </summary>
    public static bool Employed => Plugin.Cfg.OnTheForce.Value && DivisionAddressId >= 0;
    public static bool AutoHire => Plugin.Cfg.OnTheForce.Value && !Plugin.Cfg.HireInGame.Value;

    /// <summary>Game-clock hours at which the application is decided; negative if there is none.</summary>
    public static float ApplicationAt { get; private set; } = -1f;
    /// <summary>
    /// Set by Apply; cleared by Decide, Join, TransferTo and Leave.
    /// </summary>
    public static bool Applied => ApplicationAt >= 0f;

    /// <summary>
    /// Null when nothing is assigned, no city is loaded, or the address id is unknown. Unlike
    /// Office(), it ignores the OnTheForce setting.
    /// </summary>
    public static Company Division
    {
        get
        {
            var addresses = CityData.Instance?.addressDictionary;
            return DivisionAddressId < 0 || addresses == null ||
                   !addresses.TryGetValue(DivisionAddressId, out var a) ? null : a?.company;
        }
    }

    public static bool IsOwn(NewAddress address) =>
        address != null && DivisionAddressId >= 0 && address.id == DivisionAddressId;

    /// <summary>An address built from the enforcer office preset that has a company.</summary>
    public static bool IsOffice(NewAddress address) =>
        address?.addressPreset != null && address.addressPreset.name == OfficePreset && address.company != null;

    /// <summary>File an application with the city's enforcers; the decision comes later.</summary>
    public static string Apply()
    {
        // Employment is checked first, so a serving detective never gets a pending application.
        if (Employed)
        {
            return $"You already serve with {Division?.name}.";
        }
        if (Applied)
        {
            return "Your application is already being reviewed.";
        }
        // Example: gameTime 100 and ApplicationHours 24 give ApplicationAt 124, and the first Tick
        // at or after hour 124 calls Decide.
        float hours = Plugin.Cfg.ApplicationHours.Value;
        ApplicationAt = SessionData.Instance.gameTime + hours;
        Plugin.Log.LogInfo($"[job] applied, answer in {hours:0.#}h");
        // CeilToInt rounds up for the message, so 1.5 hours reads as 2.
        return $"Application filed. You'll hear back in about {Mathf.CeilToInt(hours)} hours.";
    }

    /// <summary>The division's captain let us go; the badge is handed in.</summary>
    public static void Dismiss()
    {
        // Read before Leave, because Leave clears the id and Division would then be null, leaving
        // only the "the force" fallback.
        var division = Division;
        Leave();
        Plugin.Log.LogInfo($"[job] dismissed from {division?.name ?? "the force"}");
        Notify($"You have been dismissed from {division?.name ?? "the force"}.", InterfaceControls.Icon.WANTED);
    }

    /// <summary>The player walked out.</summary>
    public static void Resign()
    {
        var division = Division;
        Leave();
        Plugin.Log.LogInfo($"[job] resigned from {division?.name ?? "the force"}");
        Notify($"You have resigned from {division?.name ?? "the force"}.", InterfaceControls.Icon.WANTED);
    }

    /// <summary>
    /// ReleaseDesk runs first, while the id is still set, because it finds the office through
    /// Office(). The ids are cleared before the Ensure calls, so those run against the unemployed
    /// state.
    /// </summary>
    static void Leave()
    {
        ReleaseDesk();
        Shifts.Reset();
        Reports.Reset();
        Payroll.Reset();
        Discipline.Reset();
        PhoneBook.Reset();
        Transfer.Reset();
        DivisionAddressId = -1;
        ApplicationAt = -1f;
        EnsureAuthority();
        EnsureRoster();
    }

    /// <summary>Put the player on the division's roster as an ordinary rank-and-file enforcer.</summary>
    public static bool Join(NewAddress office)
    {
        // Refuses when already assigned, because moving offices goes through TransferTo, and
        // refuses non-office addresses.
        if (DivisionAddressId >= 0 || !IsOffice(office))
        {
            return false;
        }
        DivisionAddressId = office.id;
        ApplicationAt = -1f;
        EnsureAuthority();
        EnsureRoster();
        // EnsureDesk comes after the id is set because it reaches the office through Office(). It
        // also runs before WelcomeLetter, so DeskRoom can name the new desk.
        EnsureDesk();
        var captain = office.company.director;
        Plugin.Log.LogInfo($"[job] you now serve in {office.company.name} (office {office.name}, floor {office.floor?.floor})");
        Notify(
            $"You've been assigned to {office.company.name}" +
            (captain == null ? "." : $". Report to Captain {captain.GetCitizenName()}."),
            InterfaceControls.Icon.CYC);
        WelcomeLetter(office, null);
        PhoneBook.GiveAll(true);
        return true;
    }

    /// <summary>The letter that marks the moment someone becomes a detective.</summary>
    /// <remarks>
    /// New hires get a letter from the personnel office; transfer letters name where
    /// the player came from and are spoken in the new captain's voice. Both kinds
    /// close with the same numbers footer.
    /// </remarks>
    static void WelcomeLetter(NewAddress office, string from)
    {
        // If there is no captain, the letter comes from WarrantMail.Sender(). If that is also
        // null, no letter is sent.
        var captain = office.company.director;
        var sender = captain ?? WarrantMail.Sender();
        if (sender == null)
        {
            return;
        }
        var divisionName = office.company.name;
        string division = MailLinks.Division(office.company, "Enforcer Division");
        // A null from marks a new hire and gets the personnel text. Otherwise one of the transfer
        // openings is picked by CaptainVoice for the captain.
        string said = from == null
            ? "|receiver.name|, your application has been approved. You are assigned to " + division + " as a detective. "
            : CaptainVoice.Pick(CaptainVoice.Of(captain),
                new[] { $"|receiver.name|, welcome aboard. Your transfer from {from} came through: you are now a detective with {division}. " },
                new[] { $"|receiver.name|. Your transfer from {from} came through: you're a detective with {division} now. " },
                new[] { $"|receiver.name|, welcome! Your transfer from {from} came through: you are now a detective with {division}. Glad to have you. " },
                new[] { $"|receiver.name|, welcome aboard, and not a moment too soon. Your transfer from {from} came through: you are now a detective with {division}. " },
                new[] { $"|receiver.name|, your transfer from {from} has been processed: you are now a detective with {division}. " },
                new[] { $"|receiver.name|, welcome aboard. Your transfer from {from} came through: you are now a detective with {division}. " +
                    "Whatever they told you about us, it's mostly true. " });
        // The shift line names the real schedule and its pay. A transferred player
        // carries both over, so the letter says so instead.
        string duties = from == null
            ? $"Your shifts are {Shifts.ScheduleText()}. Sign in at a division cruncher when each one starts. " +
              $"When a body turns up outside your hours, your captain may call you out: be on the scene within {Plugin.Cfg.CallOutHours.Value:0.#} hours " +
              $"and file the scene report, and the shift pays {System.Math.Max(1f, Plugin.Cfg.CallOutPayMultiplier.Value):0.##} times the usual. "
            : "Your shifts, pay and reports carry over as they were; sign in at one of our crunchers from now on. ";
        // With a captain, a new hire is told to report to the captain by name and a transfer reads
        // "Report to me"; without one, the report phrase is dropped. The captain signs, and
        // NumbersLine speaks in the first person, only for a transfer with a captain.
        WarrantMail.Letter(sender,
            said +
            (captain != null
                ? (from == null ? "Report to Captain " + MailLinks.Name(captain, "") + " " : "Report to me ")
                : "") +
            $"at the {divisionName} office, City Hall, floor {office.floor?.floor}. " +
            (DeskRoom() is { } desk ? "Your desk is waiting for you in the " + desk + ". " : "") + duties +
            "You have an account on the division's crunchers, and our premises are open to you at any hour. " +
            NumbersLine(from != null && captain != null),
            "WELCOME TO " + divisionName.ToUpperInvariant(),
            from == null || captain == null ? "City Hall personnel office." : MailLinks.CaptainSignature(captain, office.company),
            from == null ? "welcome letter from " + divisionName : "transfer welcome letter from " + divisionName,
            null);
    }

    /// <summary>
    /// Move a serving detective to another of the city's enforcer offices. The old
    /// captain says goodbye, the old office stays open for a couple of hours, and
    /// the player gets a welcome letter from the new division.
    /// </summary>
    public static bool TransferTo(NewAddress office)
    {
        // Only a serving detective can transfer, only to an enforcer office, and never to the
        // office already held.
        if (!Employed || !IsOffice(office) || IsOwn(office))
        {
            return false;
        }
        // Captured while the id still points at the old division, for the log line and the
        // transfer letter's origin.
        var old = Division;
        string oldName = old?.name ?? "your old division";
        string newName = office.company.name;

        // Goodbye from the captain you are leaving.
        try
        {
            // The memo is sent before the id changes, and a failure is only logged, so the
            // transfer goes ahead regardless.
            string newLabel = MailLinks.Division(office.company, "Enforcer Division");
            Captain.Memo("Transfer", CaptainVoice.Pick(
                new[] { "|receiver.casualname|, your transfer to " + newLabel +
                    " has been approved. Clear your desk; your name comes off our board today. " +
                    "You can still get in here for a couple of hours to finish up. Good luck over there." },
                new[] { "|receiver.casualname|, transfer to " + newLabel +
                    " approved. Clear your desk today. You have a couple of hours in here to finish up. Good work here." },
                new[] { "|receiver.casualname|, your transfer to " + newLabel +
                    " has been approved. I'll miss having you around. Clear your desk; your name comes off our board today. " +
                    "You can still get in here for a couple of hours to finish up. Look after yourself over there." },
                new[] { "|receiver.casualname|, your transfer to " + newLabel +
                    " went through. I don't know how we'll manage. Clear your desk; your name comes off our board today. " +
                    "You can still get in here for a couple of hours to finish up. Good luck." },
                new[] { "|receiver.casualname|, your transfer to " + newLabel +
                    " is approved, effective today. Please clear your desk; your name comes off our board. " +
                    "Your access here lasts a couple of hours so you can finish up." },
                new[]
                {
                    "|receiver.casualname|, your transfer to " + newLabel +
                        " has been approved. Clear your desk; your name comes off our board today. You can still get " +
                        "in here for a couple of hours to finish up. Leave the good stapler. Good luck over there; " +
                        "they don't know what's coming.",
                    "|receiver.casualname|, your transfer to " + newLabel +
                        " has been approved, so somebody over there finally read their mail. Clear your desk; your name " +
                        "comes off our board today. You can still get in here for a couple of hours to finish up. " +
                        "Don't be a stranger."
                }), false);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[transfer] goodbye memo failed: {e.Message}");
        }

        // Switch the job over.
        var oldOffice = Office();
        // The old desk is released before the id changes, because ReleaseDesk finds it through
        // Office(). The old address has already been saved for the guest pass.
        ReleaseDesk();
        // From here it follows the same sequence as Join, except that it does not refuse when an
        // id is already set.
        DivisionAddressId = office.id;
        ApplicationAt = -1f;
        EnsureAuthority();
        EnsureRoster();
        EnsureDesk();
        PhoneBook.OnTransfer();
        Payroll.OnTransfer();

        // The old office stays open to the player for two hours to finish up.
        if (oldOffice != null)
        {
            // The two hours of OldOfficeGuestHours match the goodbye memo's wording.
            try { GameplayController.Instance.AddGuestPass(oldOffice, OldOfficeGuestHours); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[transfer] guest pass for the old office failed: {e.Message}"); }
        }

        // The captain of the new office, named in the notification.
        var captain = office.company.director;
        Plugin.Log.LogInfo($"[job] transferred from {oldName} to {newName} (office {office.name}, floor {office.floor?.floor})");
        Notify(
            $"Transfer approved: you now serve with {newName}" +
            (captain == null ? "." : $". Report to Captain {captain.GetCitizenName()}."),
            InterfaceControls.Icon.CYC);
        // Letter from the captain that signed the transfer.
        try { WelcomeLetter(office, old != null ? MailLinks.Division(old, "Enforcer Division") : oldName); }
        catch (System.Exception e) { Plugin.Log.LogError($"[transfer] welcome letter failed: {e.Message}"); }
        PhoneBook.GiveAll(true);
        return true;
    }

    /// <summary>Phone and switchboard numbers for the welcome letter, as linked phrases.</summary>
    static string NumbersLine(bool firstPerson)
    {
        // The switchboard is only looked up when the division has no phone of its own.
        var office = PhoneBook.OfficePhone();
        var switchboard = office == null ? PhoneBook.Switchboard() : null;
        var home = PhoneBook.CaptainHomePhone();
        var captain = PhoneBook.Captain();
        string line = office != null
            ? "The division office number is " + MailLinks.PhoneLink(office)
            : switchboard != null
                ? "The division has no telephone of its own: call the City Hall switchboard on " + MailLinks.PhoneLink(switchboard) + " and ask to be put through"
                : "";
        // Tracks whether a first clause exists, so ", and " is only added when joining two
        // clauses. Example: office phone plus captain's home gives "The division office number is
        // X, and Captain Y can be reached at home on Z."
        bool any = line.Length > 0;
        if (home != null && captain != null)
        {
            line += (any ? ", and " : "") + (firstPerson ? "I can" : "Captain " + MailLinks.Name(captain, "") + " can") + " be reached at home on " + MailLinks.PhoneLink(home);
        }
        // Returns an empty string when no number is known; otherwise it adds the closing full
        // stop.
        return line.Length == 0 ? "" : line + ".";
    }

    /// <summary>
    /// "east workshops room" from "COMPANYNAME east workshops": the desk's room
    /// name without the company prefix.
    /// </summary>
    static string DeskRoom()
    {
        // Returns null when not employed, when no desk is held (including -2), when the desk can't
        // be found, or when its room has no name.
        var office = Office();
        var node = office != null && DeskId >= 0 ? Desks.Find(office, DeskId)?.anchorNode : null;
        if (node?.room is not { name: { } room })
        {
            return null;
        }
        var name = office.company?.name ?? "";
        // If the company name is empty or isn't a prefix, the room name is returned unchanged,
        // without " room" appended.
        return name.Length > 0 && room.StartsWith(name)
            ? room.Substring(name.Length).Trim() + " room"
            : room;
    }

    /// <summary>
    /// ApplicationAt is cleared first, so a failed decision is not retried on every tick and the
    /// player has to apply again.
    /// </summary>
    static void Decide()
    {
        ApplicationAt = -1f;
        var offices = new List<NewAddress>();
        // Offices with free desks are paired with their count. The pool is the offices with the
        // fewest free desks: counts 3, 1 and 1 give a pool of the two offices with one desk each,
        // and Dice picks between them.
        var withFreeDesk = new List<(NewAddress address, int free)>();
        var addresses = CityData.Instance?.addressDictionary;
        if (addresses != null)
        {
            // Walks every city address, collecting offices and counting each one's free desks.
            foreach (var pair in addresses)
            {
                if (!IsOffice(pair.Value))
                {
                    continue;
                }
                offices.Add(pair.Value);
                int free = Desks.Free(pair.Value).Count;
                if (free > 0)
                {
                    withFreeDesk.Add((pair.Value, free));
                }
                if (Plugin.Cfg.DebugLogging.Value)
                {
                    Plugin.Log.LogInfo($"[job] {pair.Value.company.name} ({pair.Value.name}): {Desks.All(pair.Value).Count} work positions, {free} free");
                }
            }
        }
        // With no enforcer office in the city, the player is told the application was lost and
        // nothing else changes.
        if (offices.Count == 0)
        {
            Plugin.Log.LogWarning("[job] no enforcer divisions in this city");
            Notify("Your application was lost. Try again.", InterfaceControls.Icon.WANTED);
            return;
        }
        // Prefer offices with a free work position; fall back to any office.
        var pool = withFreeDesk.Count > 0
            ? withFreeDesk.FindAll((d) => d.free == withFreeDesk.Min((e) => e.free)).ConvertAll((d) => d.address)
            : offices;
        // The pool is never empty here: offices is not empty, and withFreeDesk holds at least one
        // entry whenever it is used.
        Join(pool[Dice.Next(pool.Count)]);
    }

    static void Notify(string text, InterfaceControls.Icon icon) =>
        GameMessage.Broadcast(text, InterfaceController.GameMessageType.notification, icon, null, 0f);

    /// <summary>
    /// One shared generator, used only for picking the office in Decide.
    /// </summary>
    static readonly System.Random Dice = new System.Random();

    // ---- save ----

    public static void Load(int addressId, float applicationAt, int deskId)
    {
        // Saved values are applied without checks. An applicationAt already in the past is decided
        // on the next Tick.
        DivisionAddressId = addressId;
        ApplicationAt = applicationAt;
        DeskId = deskId;
        EnsureAuthority();
        EnsureRoster();
        EnsureDesk();
    }

    /// <summary>
    /// Only clears fields, including the _granted address; no desk is released and no Ensure call
    /// runs. The cached detective preset is kept.
    /// </summary>
    public static void Reset()
    {
        DivisionAddressId = -1;
        ApplicationAt = -1f;
        DeskId = -1;
        _granted = null;
    }

    // ---- for the player ----

    static float _nextCheck;

    /// <summary>
    /// Uses unscaled real time, so the check runs every five real seconds whatever the game's time
    /// scale. Decide comes before the Ensure calls, so an assignment is set up on the same tick.
    /// </summary>
    public static void Tick()
    {
        if (Time.unscaledTime < _nextCheck)
        {
            return;
        }
        _nextCheck = Time.unscaledTime + 5f;
        var sess = SessionData.Instance;
        if (Applied && sess != null && sess.gameTime >= ApplicationAt)
        {
            Decide();
        }
        Transfer.Tick();
        EnsureAuthority();
        EnsureRoster();
        EnsureDesk();
    }

    /// <summary>
    /// Unlike Division, this returns null when the OnTheForce setting is off, so the desk methods
    /// do nothing then.
    /// </summary>
    static NewAddress Office()
    {
        var addresses = CityData.Instance?.addressDictionary;
        return Employed && addresses != null && addresses.TryGetValue(DivisionAddressId, out var a) ? a : null;
    }

    /// <summary>
    /// Length of the guest pass on the old office; the goodbye memo promises "a couple of hours".
    /// </summary>
    const float OldOfficeGuestHours = 2f;

    static NewAddress _granted;

    // ---- desk ----

    /// <summary>
    /// Keep the player at a free desk in the office. Called from the tick, so it
    /// notices a spare desk by itself and settles the player after loading. When
    /// no desk is held, the free desk with the lowest id is taken.
    /// </summary>
    public static void EnsureDesk()
    {
        // Exceptions are logged and never thrown, since this runs on every tick. The photo is
        // refreshed first, and Claim is then called on every pass, even for a desk already held.
        try
        {
            var office = Office();
            if (office == null)
            {
                return;
            }
            var player = Player.Instance;
            if (player != null)
            {
                Desks.EnsurePhoto(office, player);
            }

            // A saved id whose desk can no longer be found, or the -2 marker, falls through to
            // choosing a new free desk.
            var held = DeskId >= 0 ? Desks.Find(office, DeskId) : null;
            if (held == null)
            {
                var free = Desks.Free(office);
                if (free.Count == 0)
                {
                    // Logs only when first entering the no-desk state, so repeated ticks don't
                    // flood the log.
                    if (DeskId != -2)
                    {
                        Plugin.Log.LogInfo($"[job] no free desk in {office.company?.name}");
                    }
                    DeskId = -2;
                    return;
                }
                free.Sort((a, b) => a.id.CompareTo(b.id));
                held = free[0];
                DeskId = held.id;
                Plugin.Log.LogInfo($"[job] your desk: {held.furniture.name} #{held.id} in {held.anchorNode?.room?.name}");
            }
            Desks.Claim(office, held);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[job] could not set up your desk: {e.Message}");
        }
    }

    /// <summary>
    /// DeskId is reset after the try, so a failed release still leaves no desk recorded.
    /// </summary>
    static void ReleaseDesk()
    {
        try
        {
            var office = Office();
            var desk = office != null && DeskId >= 0 ? Desks.Find(office, DeskId) : null;
            if (office != null && desk != null)
            {
                Desks.Release(office, desk);
            }
            if (office != null && Player.Instance != null)
            {
                Desks.RemovePhoto(office, Player.Instance);
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[job] could not clear your desk: {e.Message}");
        }
        DeskId = -1;
    }

    // ---- job title preset ----

    static OccupationPreset DetectivePreset(OccupationPreset model)
    {
        // The first copy made is cached and returned for every later model, so the first model
        // wins. A model already named JobName is used as it is. After a failure, every later call
        // returns its model unchanged.
        try
        {
            if (_detectivePreset != null)
            {
                return _detectivePreset;
            }
            if (model == null || _presetFailed)
            {
                return model;
            }
            if (model.name == JobName)
            {
                return _detectivePreset = model;
            }
            // Instantiate makes a new asset, so the model itself keeps its name.
            var preset = UnityEngine.Object.Instantiate(model);
            preset.name = JobName;
            preset.presetName = JobName;
            // DontUnloadUnusedAsset stops Unity's unused-asset cleanup from freeing the copy while
            // only code refers to it.
            preset.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The job title is the keyed "jobs" DDS string; register it under the preset name.
            DdsStrings.AddOrUpdate("jobs", JobName, JobName);
            // The title is registered under both "Detective" and "detective", so a lookup with
            // either key finds it.
            DdsStrings.AddOrUpdate("jobs", JobName.ToLowerInvariant(), JobName);
            _detectivePreset = preset;
            if (Plugin.Cfg.DebugLogging.Value)
            {
                Plugin.Log.LogInfo($"[job] job title preset: {JobName}, copied from {model.name}");
            }
            return preset;
        }
        catch (System.Exception e)
        {
            _presetFailed = true;
            Plugin.Log.LogError($"[job] could not make the {JobName} job title, keeping {model?.name}: {e.Message}");
            return model;
        }
    }

    /// <summary>
    /// Does nothing when no placard id is set or no interactable has that id. Otherwise it
    /// recompiles the placard's evidence as a name placard, and errors are only logged.
    /// </summary>
    static void RecompilePlacard()
    {
        try
        {
            var interactables = CityData.Instance?.savableInteractableDictionary;
            if (Desks.PlacardId < 0 || interactables == null || !interactables.TryGetValue(Desks.PlacardId, out var placard))
            {
                return;
            }
            placard?.evidence?.TryCast<EvidenceNamePlacard>()?.Compile();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[job] could not update your name placard: {e.Message}");
        }
    }

    /// <summary>The division's rank-and-file occupation, used as the AddOccupation model.</summary>
    static Occupation RankAndFile(Company division)
    {
        // Skips null entries, JobName entries and entries with no preset. It returns the first one
        // that is neither owner nor team leader, otherwise the first eligible one, which may be
        // the captain, or null when none qualify.
        Occupation any = null;
        foreach (var o in division.companyRoster)
        {
            if (o == null || o.name == JobName || o.preset == null)
            {
                continue;
            }
            any ??= o;
            if (!o.isOwner && !o.teamLeader)
            {
                return o;
            }
        }
        return any;
    }

    /// <summary>
    /// Returns the first roster entry marked as owner, or null if there is none.
    /// </summary>
    static Occupation CaptainOf(Company division)
    {
        foreach (var o in division.companyRoster)
        {
            if (o != null && o.isOwner)
            {
                return o;
            }
        }
        return null;
    }

    static OccupationPreset _detectivePreset;
    /// <summary>
    /// Once set, it is never cleared in this class, so later calls always return their model
    /// unchanged.
    /// </summary>
    static bool _presetFailed;
}
