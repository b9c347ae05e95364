using System.Collections.Generic;
using System.Linq;
using CitizenContact;
using SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>
/// Letters sent to the detective through the game's mail: warrant letters and other memos.
/// Each letter's blocks are registered with the dialogue system under the DR_Warrant
/// observables (/DR_WarrantHeader, /DR_WarrantFooter, /DR_LetterBody, /DR_LetterHeader,
/// /DR_LetterFooter and /DR_LetterLine), and saved letters are registered again on load.
/// </summary>
public static class WarrantMail
{
    /// <summary>
    /// Fixed IDs for the shared frame, so letters saved in one session still point at the same
    /// blocks in the next.
    /// </summary>
    const string HeaderBlock = "5e0c2d1a-7a51-4f0e-9d8b-3b1f6c2e9a01";
    const string FooterBlock = "5e0c2d1a-7a51-4f0e-9d8b-3b1f6c2e9a02";
    const string HeaderText = "SEARCH WARRANT";
    const string FooterText = "Present on request.";

    /// <summary>
    /// Every letter registered this game, in the order it was sent; Save copies this list.
    /// </summary>
    static List<Record> _records = new List<Record>();

    /// <summary>
    /// A letter registered with the dialogue system, kept so that it can be registered
    /// again after a load.
    /// </summary>
    public sealed class Record
    {
        public string Message { get; set; } = "";
        public string Instance { get; set; } = "";
        public string Body { get; set; } = "";
        /// <summary>The text of the <see cref="Body"/> block.</summary>
        public string Text { get; set; } = "";
        // The letter's own frame, when it differs from the shared one.
        public string? Header { get; set; }
        public string? HeaderText { get; set; }
        public string? Footer { get; set; }
        public string? FooterText { get; set; }
        // Extra blocks, after Body and before Footer.
        public List<Line>? Lines { get; set; }
        /// <summary>The letter's tree's own name.</summary>
        public string Tree { get; set; } = "";
    }

    /// <summary>One extra block in a letter.</summary>
    public sealed class Line
    {
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
    }

    /// <summary>The letters fired this game, in a form the savefile keeps.</summary>
    public static List<Record> Save() => _records.ToList();

    /// <summary>Registers letters saved by an earlier session, so replies to them still work.</summary>
    public static void Load(List<Record>? records)
    {
        // A save without letters gives an empty list.
        _records = records ?? new List<Record>();
        // The shared frame is registered first, because records without their own header or footer
        // use these blocks.
        RegisterShared();
        foreach (var record in _records) Register(record);
        if (_records.Count > 0) Plugin.Log.LogInfo($"[warrant] registered {_records.Count} warrant letters");
    }

    public static void Reset() => _records = new List<Record>();

    /// <summary>
    /// Sends the search warrant for the address, signed by the signer (the captain or whoever
    /// stands in), else by the division's captain, else by the usual sender.
    /// </summary>
    public static void Send(NewAddress address, float hours, Company division, Human? signer = null)
    {
        try
        {
            var captain = signer ?? division?.director;
            var sender = captain ?? Sender();
            if (Player.Instance == null || sender == null)
            {
                Plugin.Log.LogWarning("[warrant] no one to send the warrant letter from");
                return;
            }

            var from = SessionData.Instance.gameTime;
            var text =
                $"The bearer, |receiver.name|, is authorised to enter and search {MailLinks.AddressLink(address)}. " +
                $"Valid for {hours:0} hours from {SessionData.Instance.GameTimeToClock12String(from, false)}." +
                (division == null ? "" :
                 " Issued by " + MailLinks.Division(division, "Enforcer Division") +
                 (captain == null ? "." : ", approved by Captain " + MailLinks.Name(captain, "") + "."));
            // No header or footer: warrant letters use the shared SEARCH WARRANT frame.
            Letter(sender, text, null, null, "warrant letter for " + address.name);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"[warrant] could not send the warrant letter: {ex}");
        }
    }

    /// <summary>
    /// Sends a letter from a sender to the detective (or to the given recipient): the
    /// header, the text, any extra lines and the footer.
    /// </summary>
    public static void Letter(Human sender, string text, string? header, string? footer,
                              string label, IEnumerable<string>? lines = null, Human? to = null)
    {
        // Any failure is logged and swallowed, so a letter that can't be sent never breaks the
        // caller.
        try
        {
            // With no player or no sender, nothing is sent and nothing is logged.
            if (Player.Instance == null || sender == null) return;
            // Sections go in letter order: header, text, extra lines, footer. A null header or
            // footer falls back to the warrant frame.
            var sections = new List<string> { header ?? HeaderText, text };
            if (lines != null) sections.AddRange(lines);
            sections.Add(footer ?? FooterText);
            bool sent = Vmail.Send(sender, sections, label, to);
            Plugin.Log.LogInfo(sent ? "[mail] " + label + " sent by " + sender.GetCitizenName()
                                    : "[mail] the game refused to create the " + label);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"[mail] could not send the {label}: {ex}");
        }
    }

    /// <summary>The enforcer who signs warrant letters: the one with the lowest ID.</summary>
    public static Human? Sender()
    {
        var citizens = CityData.Instance?.citizenDirectory;
        if (citizens == null) return null;
        Human? best = null;
        foreach (var citizen in citizens)
        {
            if (citizen == null || !citizen.isEnforcer) continue;
            // Picking the lowest ID gives the same signer on every call. A city with no enforcers
            // gives null.
            if (best == null || citizen.humanID < best.humanID) best = citizen;
        }
        return best;
    }

    static void RegisterShared()
    {
        AddBlock(HeaderBlock, "DR_WarrantHeader", HeaderText);
        AddBlock(FooterBlock, "DR_WarrantFooter", FooterText);
    }

    static void Register(Record record)
    {
        // Before the dialogue system is ready, the letter is not registered.
        if (!Dds.Ready) return;
        AddBlock(record.Body, "DR_LetterBody", record.Text);
        if (record.Header != null)
            AddBlock(record.Header, "DR_LetterHeader", record.HeaderText ?? "");
        if (record.Footer != null)
            AddBlock(record.Footer, "DR_LetterFooter", record.FooterText ?? "");
        if (record.Lines != null)
            foreach (var line in record.Lines) AddBlock(line.Id, "DR_LetterLine", line.Text);

        // The observables a letter's replies may use: its own frame, then the group's.
        var observables = new[] { record.Header ?? HeaderBlock, record.Body }
            .Concat(record.Lines?.Select(l => l.Id) ?? Enumerable.Empty<string>())
            .Append(record.Footer ?? FooterBlock)
            .Select(id => (id, System.Guid.NewGuid().ToString()));
        Dds.AddMessage(record.Message, "DR_Warrant", observables);

        Dds.AddVmailTree(record.Tree, "DR_Warrant", record.Message, record.Instance);
    }

    static void AddBlock(string id, string name, string text)
        => Dds.AddBlock(id, name, text);
}
