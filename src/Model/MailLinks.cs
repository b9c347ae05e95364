using System.Linq;
using DetectiveRoutine.Model;
using HarmonyLib;

namespace DetectiveRoutine.Model;

/// <summary>
/// Patches the game's text lookup so every shown letter passes through Postfix; tokens built by the
/// helpers below stay inert until then.
/// </summary>
[HarmonyPatch(typeof(Strings), nameof(Strings.GetTextForComponent))]
public static class MailLinks
{
    /// <summary>
    /// Every token starts with this, so Postfix can skip text without it by a plain Contains before
    /// running the regex.
    /// </summary>
    private const string Prefix = "<link=dr";

    /// <summary>
    /// Group 1 is the kind (c citizen, a address, t telephone, s street, i item), group 2 the numeric id,
    /// group 3 the label. Singleline lets a label span lines; the lazy match stops at the first
    /// closing tag, so a label must not itself hold a link.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Token =
        new(@"<link=dr([catsi])(\d+)>(.*?)</link>", System.Text.RegularExpressions.RegexOptions.Singleline);

    public static string Citizen(Human human, string text)
    {
        if (human == null) return text;
        // Example: a human with humanID 42 and text "Ann" gives "<link=drc42>Ann</link>".
        return $"{Prefix}c{human.humanID}>{text}</link>";
    }

    public static string Address(NewAddress address, string text)
    {
        if (address == null) return text;
        return $"{Prefix}a{address.id}>{text}</link>";
    }

    /// <summary>
    /// A null human yields the fallback unlinked, so callers never get a token with no id behind
    /// it.
    /// </summary>
    public static string Name(Human human, string fallback = "") =>
        human != null ? Citizen(human, human.GetCitizenName()) : fallback;

    /// <summary>
    /// The fallback stands in both for a missing division and for a division with no name.
    /// </summary>
    public static string Division(Company division, string fallback = "Enforcer Division") =>
        division != null ? Address(division.address, division.name ?? fallback) : fallback;

    public static string CaptainSignature(Human captain, Company division)
    {
        // With no captain the signature is the division alone, without the "Captain" title.
        if (captain == null) return Division(division);
        return "Captain " + Name(captain) + ", " + Division(division);
    }

    /// <summary>
    /// An item, by the id its interactable is saved under. A null item yields the text unlinked.
    /// </summary>
    public static string Item(Interactable item, string text)
    {
        if (item == null) return text;
        return ItemId(item.id, text);
    }

    // Example: id 3120 and text "a kitchen knife" give "<link=dri3120>a kitchen knife</link>".
    public static string ItemId(int id, string text) => $"{Prefix}i{id}>{text}</link>";

    public static string Street(StreetController street, string text)
    {
        if (street == null) return text;
        return $"{Prefix}s{street.streetID}>{text}</link>";
    }

    // A place as a newspaper would word it: the address name with its building.
    public static string AddressName(NewAddress address)
    {
        if (address == null) return "";
        string name = address.name ?? "";
        // The game names a flat after its floor, but it's still an apartment.
        if (address.residence != null && name.Length > 0 && char.IsDigit(name[0]))
            name = "Apartment " + name;
        string building = address.building?.name ?? "";
        // Skipping the building when the name already contains it avoids doubling, e.g. "Mulberry
        // Heights, Mulberry Heights".
        if (building.Length > 0 && !name.Contains(building))
            name = name.Length == 0 ? building : name + ", " + building;
        return name;
    }

    public static string AddressLink(NewAddress address) => Address(address, AddressName(address));

    // The same phrase, linked: the address name where there is an address, the street
    // where there isn't.
    public static string PlaceLink(NewGameLocation place, string fallback)
    {
        if (place == null) return fallback;
        var address = place.thisAsAddress;
        if (address != null) return AddressLink(address);
        var street = place.thisAsStreet;
        if (street != null) return Street(street, street.name);
        return fallback;
    }

    // A phone, as a link to its page.
    public static string Phone(Telephone phone, string text)
    {
        // A number of zero or below cannot be looked up again in the phone dictionary, so it stays
        // plain text.
        if (phone == null || phone.number <= 0) return text;
        return $"{Prefix}t{phone.number}>{text}</link>";
    }

    // The number as the phone carries it, or as the phone book writes it when it carries none.
    public static string PhoneLink(Telephone phone)
    {
        if (phone == null) return "";
        string text = string.IsNullOrEmpty(phone.numberString)
            ? PhoneBook.NumberText(phone) : phone.numberString;
        return Phone(phone, text);
    }

    // Strings.GetTextForComponent turns a component into the text that gets shown. Postfix swaps
    // each token - "<link=dra12345>Apartment 3E, Mulberry Heights</link>" - for a working game link,
    // or for its plain label when links are off or nothing is found behind it.
    [HarmonyPostfix]
    public static void Postfix(ref string __result, Strings.LinkSetting linkSetting)
    {
        // Cheap early out: most texts carry no token, and a null result is left alone.
        if (__result == null || !__result.Contains(Prefix)) return;
        try
        {
            // In plain text mode every token still collapses to its label, so no raw "<link=dr"
            // markup ever reaches the screen.
            bool links = linkSetting != Strings.LinkSetting.plainText;
            __result = Token.Replace(__result, m =>
            {
                string label = m.Groups[3].Value;
                // An id too large for int fails TryParse and falls back to the label rather than
                // throwing.
                if (!links || !int.TryParse(m.Groups[2].Value, out int id)) return label;
                // Telephones are linked as the phone object itself, not through an evidence entry
                // like the other kinds.
                if (m.Groups[1].Value == "t")
                {
                    Telephone phone = PhoneByNumber(id);
                    var phoneLink = phone != null ? Strings.AddOrGetLink(phone) : null;
                    return phoneLink != null ? $"<link={phoneLink.id}>{label}</link>" : label;
                }
                // Any kind other than c, s, i or t ends up here as an address; the regex only
                // admits those five letters.
                Evidence evidence = m.Groups[1].Value switch
                {
                    "c" => CitizenEvidence(id),
                    "s" => StreetEvidence(id),
                    "i" => ItemEvidence(id),
                    _ => AddressEvidence(id),
                };
                if (evidence == null) return label;
                var link = Strings.AddOrGetLink(evidence);
                return link != null ? $"<link={link.id}>{label}</link>" : label;
            });
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[mail] could not resolve links in a letter: {e.Message}");
        }
    }

    // The evidence entry of a citizen: from the citizen dictionary, or failing that from the
    // citizen directory. When neither has them, the token stays plain text.
    private static Evidence CitizenEvidence(int humanID)
    {
        CityData city = CityData.Instance;
        if (city == null) return null;
        Human human = null;
        // The dictionary lookup is tried first as the cheap path; the directory scan below is
        // linear.
        if (city.citizenDictionary != null && city.citizenDictionary.TryGetValue(humanID, out Human found)) human = found;
        if (human == null && city.citizenDirectory != null)
            foreach (Citizen citizen in city.citizenDirectory)
                if (citizen != null && citizen.humanID == humanID) { human = citizen; break; }
        return human?.evidenceEntry;
    }

    // The telephone itself, by its number - the key the city's phone dictionary uses.
    private static Telephone PhoneByNumber(int number)
    {
        var phones = CityData.Instance?.phoneDictionary;
        return phones != null && phones.TryGetValue(number, out Telephone phone) ? phone : null;
    }

    // Same idea for a street page: the street's own evidence entry, found by its streetID.
    private static Evidence StreetEvidence(int streetID)
    {
        var streets = CityData.Instance?.streetDirectory;
        if (streets == null) return null;
        foreach (var street in streets)
            if (street != null && street.streetID == streetID)
                return street.evidenceEntry;
        return null;
    }

    // An item's evidence entry: the interactable saved under its id, or failing that the
    // evidence the game files as "I" and the id, as items carried in a wallet are.
    private static Evidence ItemEvidence(int id)
    {
        var items = CityData.Instance?.savableInteractableDictionary;
        if (items != null && items.TryGetValue(id, out Interactable item) && item?.evidence != null)
            return item.evidence;
        return Toolbox.Instance != null && Toolbox.Instance.TryGetEvidence("I" + id, out Evidence evidence)
            ? evidence
            : null;
    }

    private static Evidence AddressEvidence(int addressID)
    {
        var city = CityData.Instance;
        if (city?.addressDictionary == null) return null;
        // A dictionary entry that is itself null gives null, so the token stays plain.
        return city.addressDictionary.TryGetValue(addressID, out var address) ? address?.evidenceEntry : null;
    }
}
