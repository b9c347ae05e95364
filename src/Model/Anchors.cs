using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime;

namespace DetectiveRoutine.Model;

/// <summary>Who/where a new case is about, and who the division filed it on — in one place, so the burglary, noise, missing-persons and paperwork cases all target unseen anchors and respect the same conventions.</summary>
internal static class Anchors
{
    /// <summary>
    /// Sets of ids that a new anchor must avoid, read by Fresh. The struct is passed by ref, so
    /// every check reads the same sets without copying it.
    /// </summary>
    private struct Taken
    {
        public HashSet<int> usedHumans;
        public HashSet<int> victims;
        public HashSet<int> banned;
        public HashSet<int> usedAddresses;
    }
    private static readonly Random Dice = new();

    /// <summary>Spin up a new case of the given kind on fresh anchors.</summary>
    public static DivisionCases.Case? Make(DivisionCases.Kind kind, List<DivisionCases.Case> existing)
    {
        var data = CityData.Instance;
        // Returns null before city data exists, and also below when no candidate is left. Callers
        // must handle a null case.
        if (data == null) return null;
        // Only open cases hold their anchors, so a closed case frees its person, address and
        // company for reuse.
        var open = existing.Where(c => !c.Closed).ToList();
        // Declared without new, so each field must be assigned before the first ref call. A field
        // added to Taken has to be set here too, or this won't compile.
        Taken taken;
        // Ids below zero mean a case has no anchor of that kind, so they reserve nothing.
        taken.usedAddresses = new HashSet<int>(open.Where(c => c.AddressId >= 0).Select(c => c.AddressId));
        taken.usedHumans = new HashSet<int>(open.Where(c => c.HumanId >= 0).Select(c => c.HumanId));
        // Kept outside Taken because only the company branch reads it.
        var usedCompanies = new HashSet<int>(open.Where(c => c.CompanyId >= 0).Select(c => c.CompanyId));
        taken.banned = BannedAddresses();
        taken.victims = MurderVictims();

        switch (kind)
        {
            case DivisionCases.Kind.Burglary:
            case DivisionCases.Kind.Noise:
            {
                var homes = new List<(NewAddress a, Human h)>();
                foreach (var a in data.addressDirectory)
                {
                    // Only fresh residences with inhabitants qualify. The home is picked by
                    // address, not by person.
                    if (a?.residence == null || !Fresh(a, ref taken) || a.inhabitants == null) continue;
                    var inhabitants = new List<Human>();
                    foreach (var h in a.inhabitants) if (Fresh(h, ref taken)) inhabitants.Add(h);
                    // One fresh inhabitant is drawn per home, so every home has equal odds. A home
                    // with four eligible residents is no likelier than one with a single resident.
                    if (inhabitants.Count > 0) homes.Add((a, inhabitants[Dice.Next(inhabitants.Count)]));
                }
                if (homes.Count == 0) return null;
                var (home, resident) = homes[Dice.Next(homes.Count)];
                string addr = MailLinks.AddressName(home);
                // Falls back from the street name to the building name, then to the full address
                // name.
                string street = StreetOf(home) ?? home.building?.name ?? addr;
                var c = new DivisionCases.Case { Kind = kind, AddressId = home.id, HumanId = resident.humanID };
                if (kind == DivisionCases.Kind.Burglary)
                {
                    c.Title = "Burglary at " + addr;
                    c.Short = "Burglary, " + street;
                    c.Ref = "the " + Surname(resident) + " burglary";
                }
                else
                {
                    c.Title = "Noise complaints at " + addr;
                    // Noise is reported by building, because complaints concern the block rather
                    // than one flat.
                    c.Short = "Noise, " + (home.building?.name ?? street);
                    c.Ref = "the noise complaints at " + (home.building?.name ?? addr);
                }
                return c;
            }
            case DivisionCases.Kind.MissingPerson:
            case DivisionCases.Kind.Assault:
            {
                // Someone still living at home: a missing person should be at theirs, the victim of a beating lives on the beat.
                var targets = new List<Human>();
                // The home must exist and not be banned. An assault also needs a street, since
                // that case is anchored to the street rather than the address.
                foreach (var c in data.citizenDirectory)
                    if (Fresh(c, ref taken) && c.home != null && !taken.banned.Contains(c.home.id)
                        && (kind == DivisionCases.Kind.MissingPerson || c.home.building?.street != null))
                        targets.Add(c);
                if (targets.Count == 0) return null;
                var h = targets[Dice.Next(targets.Count)];
                if (kind == DivisionCases.Kind.MissingPerson)
                    return new DivisionCases.Case { Kind = kind, HumanId = h.humanID, AddressId = h.home.id,
                        Title = "Missing person: " + h.GetCitizenName(), Short = "Missing, " + h.GetCitizenName(), Ref = "the " + Surname(h) + " disappearance" };
                // Only assault reaches here, and the filter above required building and street to
                // be non-null for it.
                var street = h.home!.building!.street!;
                string sname = string.IsNullOrEmpty(street.name) ? "the street" : street.name;
                // No AddressId is set, so an assault reserves the street's id and not the victim's
                // home.
                return new DivisionCases.Case { Kind = kind, HumanId = h.humanID, StreetId = street.streetID,
                    Title = "Assault on " + sname, Short = "Assault, " + sname, Ref = "the " + sname + " assault" };
            }
            default: // fraud or vandalism against a company
            {
                var cityHall = CityHallBuildings();
                var targets = new List<Company>();
                foreach (var c in data.companyDirectory)
                {
                    if (c == null || string.IsNullOrEmpty(c.name) || c.address == null) continue;
                    // Division companies, companies already in an open case, and companies whose
                    // address is banned or taken are skipped.
                    if (Divisions.IsDivision(c) || usedCompanies.Contains(c.companyID) || !Fresh(c.address, ref taken)) continue;
                    // Not at city hall itself — one of the division's own buildings, authorities included — and vandalism only against a business people use directly, not a back-office front.
                    if (c.address.building != null && cityHall.Contains(c.address.building.Pointer)) continue;
                    // Fraud accepts any remaining company. Vandalism accepts only public-facing
                    // ones.
                    if (kind != DivisionCases.Kind.Vandalism || c.publicFacing) targets.Add(c);
                }
                if (targets.Count == 0) return null;
                var co = targets[Dice.Next(targets.Count)];
                string offence = kind == DivisionCases.Kind.Fraud ? "Fraud" : "Vandalism";
                // Ref reads like "the X fraud", with the offence lower-cased to follow the name.
                return new DivisionCases.Case { Kind = kind, CompanyId = co.companyID, AddressId = co.address.id, Title = offence + " at " + co.name, Short = offence + ", " + co.name, Ref = "the " + co.name + " " + offence.ToLowerInvariant() };
            }
        }
    }

    /// <summary>
    /// Falls back to the full citizen name when the surname is blank.
    /// </summary>
    private static string Surname(Human h)
    {
        string s = h.GetSurName();
        return string.IsNullOrWhiteSpace(s) ? h.GetCitizenName() : s;
    }

    /// <summary>Who may have anchors about them: someone real, alive, in this world, not an officer, and not already somebody else's anchor.</summary>
    private static bool Fresh(Human? h, ref Taken r) => h != null && !h.isPlayer && !h.isDead && !h.removedFromWorld && !h.isEnforcer && !r.usedHumans.Contains(h.humanID) && !r.victims.Contains(h.humanID);

    /// <summary>A real place, not banned and not already somebody else's anchor.</summary>
    private static bool Fresh(NewAddress? a, ref Taken r) => a != null && !r.banned.Contains(a.id) && !r.usedAddresses.Contains(a.id);

    /// <summary>The street an address is on.</summary>
    internal static string? StreetOf(NewAddress? a) => a?.building?.street?.name is { Length: > 0 } n ? n : null;

    /// <summary>Addresses a new case's subject must not be at — the player's own home, the addresses work is filed to, and any address with a murder at it.</summary>
    private static HashSet<int> BannedAddresses()
    {
        var set = new HashSet<int>();
        // The player's home is never a case subject.
        if (Player.Instance?.home != null) set.Add(Player.Instance.home.id);
        foreach (var c in Divisions.AllDivisions())
            if (c.address != null) set.Add(c.address.id);
        var murders = MurderController.Instance?.activeMurders;
        if (murders != null)
            foreach (var m in murders)
            {
                // Both the murder scene and the victim's home are excluded.
                if (m?.location?.thisAsAddress != null) set.Add(m.location.thisAsAddress.id);
                if (m?.victim?.home != null) set.Add(m.victim.home.id);
            }
        return set;
    }

    /// <summary>Anyone a murder victimised, fired or not — they are dead, and nobody else should be the anchor of a missing-person or assault case.</summary>
    private static HashSet<int> MurderVictims()
    {
        var set = new HashSet<int>();
        var mc = MurderController.Instance;
        if (mc == null) return set;
        // Victims from inactive murders are included too, so no murdered person becomes a live
        // anchor.
        foreach (var list in new[] { mc.activeMurders, mc.inactiveMurders })
            if (list != null)
                foreach (var m in list)
                    if (m?.victim != null) set.Add(m.victim.humanID);
        return set;
    }

    /// <summary>Building pointers of the division offices, so cases are never filed at city hall.</summary>
    private static HashSet<nint> CityHallBuildings()
    {
        var set = new HashSet<nint>();
        foreach (var c in Divisions.AllDivisions())
            if (c.address?.building != null) set.Add(c.address.building.Pointer);
        return set;
    }
}
