using System;
using System.Linq;
using BepInEx.Logging;

namespace DetectiveRoutine.Model;

/// <summary>Wording and linking for the division's case email — the opening, the closed, stalled and open lines (in the captain's voice), and links to what each case is about.</summary>
internal static class CaseMail
{
    /// <summary>
    /// Each call passes six option sets in the same order, so one Voice selects the matching
    /// register everywhere.
    /// </summary>
    public static string Opening(Voice voice) => CaptainVoice.Pick(voice,
        new[] { "Where the division's cases stand since my last note.", "Division caseload, since my last note." },
        new[] { "Caseload.", "Where we stand." },
        new[] { "A quick note on how everyone's cases are going.", "Here's how the cases are going. Thanks for the hard work, all of you." },
        new[] { "Here's where we are with the cases. It's a lot.", "The caseload. I've been going over it twice a day." },
        new[] { "Caseload summary for the period since the last report.", "Periodic caseload summary, as required." },
        new[] { "Your regular dose of division gossip, official edition.", "The caseload. Try to contain your excitement." });

    /// <summary>The case was closed — by whom, and whether the player lent a hand.</summary>
    public static string ClosedLine(DivisionCases.Case c, Voice voice, bool first = true)
    {
        string who = Officer(c.ClosedBy), thing = Linked(c);
        string surname = PlayerSurname();
        // Empty when the player didn't help. Otherwise it names Detective plus the surname, or
        // falls back to "you" when no surname can be read.
        string others = !c.Helped ? "" : surname.Length > 0 ? ", with a hand from Detective " + surname : ", with a hand from you";
        // Later lines in a run omit the voice's closing remark.
        if (!first) return who + " closed " + thing + others + ".";
        string tail = CaptainVoice.Pick(voice, new[] { "", " Good work." }, new[] { " Good.", " Done right." }, new[] { " Nicely done.", " Well done, really." }, new[] { " One less thing, thank goodness.", " That's a relief." }, new[] { " Paperwork's in order.", " Filed and closed." }, new[] { " Miracles happen.", " Frame it." });
        return who + " closed " + thing + others + "." + tail;
    }

    /// <summary>The officer whose case has stalled, what it is, and who is on it now.</summary>
    public static string StalledLine(DivisionCases.Case c, Voice voice)
    {
        var owner = Arrests.HumanById(c.StalledBy);
        // Linked when the officer can be found, plain name otherwise.
        string who = owner == null ? DivisionCases.NameOf(c.StalledBy) : MailLinks.Citizen(owner, Surname(owner));
        string thing = DivisionCases.RefOf(c);
        string tail = CaptainVoice.Pick(voice,
            new[] { who + ", " + thing + " has stalled. Get it moving.", who + ", " + thing + " is going nowhere. Pick it back up." },
            new[] { who + ", finish " + thing + ".", who + ". " + Cap(thing) + ". Finish it." },
            new[] { who + ", " + thing + " is stuck. Come and see me if you need a hand.", who + ", " + thing + " has stalled. Talk to me, we'll sort it out." },
            new[] { who + ", " + thing + " has stalled and people upstairs are asking. Please get it moving.", who + ", " + thing + " is stuck. I really need it moving again." },
            new[] { who + ": " + thing + " has stalled. A progress note on my desk, please.", who + ": " + thing + " is overdue for progress. Review your notes and proceed." },
            new[] { who + ", " + thing + " won't solve itself. I've checked.", who + ", " + thing + " has been sitting so long it's paying rent." });
        // Whose move it is now — another officer who has taken it over, or whether you're the one helping on it.
        if (!c.IsStalled && c.OwnerId >= 0 && c.OwnerId != c.StalledBy) tail += " " + Officer(c.OwnerId) + " has it now.";
        else if (c.Claimed) { string sn = PlayerSurname(); tail += sn.Length > 0 ? " Detective " + sn + " is helping." : " You're helping on it."; }
        return tail;
    }

    /// <summary>"N cases open in the division."</summary>
    public static string OpenLine(int open, Voice voice)
    {
        // Singular for one: "One case", but "3 cases". The formal wording uses the bare number
        // instead.
        string s = open == 1 ? "One case" : open + " cases";
        return CaptainVoice.Pick(voice,
            new[] { s + " open in the division." },
            new[] { s + " open. Keep at it." },
            new[] { s + " still open. Pace yourselves." },
            new[] { s + " still open. We're stretched thin." },
            new[] { "Open cases on the books: " + open + "." },
            new[] { s + " still open. Job security." });
    }

    /// <summary>What the case is about, linked wherever the recipient could get there — the address, or the street/company the anchor lives or works at.</summary>
    public static string Linked(DivisionCases.Case c)
    {
        // Any failure while resolving links is logged, and the unlinked Ref is used instead.
        try
        {
            var data = CityData.Instance;
            NewAddress? addr = null;
            // A negative id skips the lookup, and a miss leaves the address null. Both end in the
            // plain Ref.
            if (c.AddressId >= 0) data?.addressDictionary?.TryGetValue(c.AddressId, out addr);
            switch (c.Kind)
            {
                case DivisionCases.Kind.Burglary:
                    if (addr != null) return "the burglary at " + MailLinks.AddressLink(addr);
                    break;
                case DivisionCases.Kind.Noise:
                    if (addr != null) return "the noise complaints at " + MailLinks.AddressLink(addr);
                    break;
                case DivisionCases.Kind.MissingPerson:
                    // With the name hidden, the subject's home street is linked instead of the
                    // person.
                    if (DivisionCases.NameHidden(c))
                    {
                        var homeStreet = Arrests.HumanById(c.HumanId)?.home?.building?.street;
                        return homeStreet != null ? "the missing person case on " + MailLinks.Street(homeStreet, homeStreet.name) : DivisionCases.RefOf(c);
                    }
                    var wanted = Arrests.HumanById(c.HumanId);
                    if (wanted != null) return "the disappearance of " + MailLinks.Name(wanted, "");
                    break;
                case DivisionCases.Kind.Assault:
                    // Linear scan by StreetId over a managed copy of the directory.
                    var street = data?.streetDirectory?.ToArray().FirstOrDefault(s => s != null && s.streetID == c.StreetId);
                    if (street != null) return "the assault on " + MailLinks.Street(street, street.name);
                    break;
                case DivisionCases.Kind.Fraud:
                    // The link text is the business name recovered from the title, not the address
                    // name.
                    if (addr != null) return "the fraud at " + MailLinks.Address(addr, CompanyName(c));
                    break;
                case DivisionCases.Kind.Vandalism:
                    if (addr != null) return "the vandalism at " + MailLinks.Address(addr, CompanyName(c));
                    break;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[cases] link for #{c.Id}: {e.Message}"); }
        // Used when the anchor can no longer be found, such as a removed person or an unknown
        // street.
        return DivisionCases.RefOf(c);
    }

    /// <summary>The business name out of a community case's title ("Fraud at X" → "X") — for linking it to where it sits.</summary>
    private static string CompanyName(DivisionCases.Case c)
    {
        // Splits at the first " at ", so "Vandalism at Bar at Pier" gives "Bar at Pier". A title
        // without " at " is returned whole.
        int i = c.Title.IndexOf(" at ", StringComparison.Ordinal);
        return i < 0 ? c.Title : c.Title.Substring(i + 4);
    }

    /// <summary>An officer's name for mail — linked when the officer can be found, plain text otherwise.</summary>
    private static string Officer(int humanId)
    {
        var h = Arrests.HumanById(humanId);
        return h == null ? DivisionCases.NameOf(humanId) : MailLinks.Name(h, "");
    }

    /// <summary>The player's surname, as the captain knows it — empty if it can't be read.</summary>
    internal static string PlayerSurname()
    {
        // Any exception reading the player yields "", which callers treat as "no surname".
        try { string? s = Player.Instance?.GetSurName(); return string.IsNullOrWhiteSpace(s) ? "" : s.Trim(); }
        catch { return ""; }
    }

    internal static string Surname(Human h)
    {
        string s = h.GetSurName();
        return string.IsNullOrWhiteSpace(s) ? h.GetCitizenName() : s;
    }

    /// <summary>
    /// Upper-cases only the first character: "the noise complaints" → "The noise complaints". Empty
    /// stays empty.
    /// </summary>
    internal static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
