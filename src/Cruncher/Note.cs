using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace DetectiveRoutine.Cruncher;

/// <summary>Leaves a handwritten note from a citizen for the player.</summary>
/// <remarks>
/// A note is an interactable built from the game's "note" preset. Each note gets its own document tree:
/// a copy of a handwritten template tree under a new id, whose only message is the letter and its signature.
/// </remarks>
public static class Note
{
    /// <summary>One left note: its document id, what it says, who signed it.</summary>
    public sealed class Saved
    {
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    private const int Keep = 30;
    private static string _templateId;
    private static List<Saved> _notes = new();

    /// <summary>A copy of the notes still on file, oldest first.</summary>
    public static List<Saved> Save() => _notes.ToList();

    /// <summary>Puts a saved run's notes back: each one's document tree is re-registered.</summary>
    public static void Load(List<Saved> notes)
    {
        // A null list loads as empty; a note that fails to restore stays on file.
        _notes = notes ?? new();
        foreach (var n in _notes)
        {
            try { Register(n); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[note] couldn't restore {n.Id}: {e.Message}");
            }
        }
    }

    /// <summary>Forgets all notes.</summary>
    public static void Reset()
    {
        _notes = new();
    }

    /// <summary>
    /// Places a note from <paramref name="who"/> for the player and registers the document behind it.
    /// Null when the game isn't ready or the note could not be placed.
    /// </summary>
    public static Interactable Leave(Human who, string text)
    {
        var preset = InteriorControls.Instance?.note;
        Player player = Player.Instance;
        if (preset == null || player == null || !CitizenContact.Dds.Ready) return null;
        try
        {
            var saved = new Saved
            {
                Id = "DR_Note_" + Guid.NewGuid().ToString("N")[..12],
                Text = text.Replace("|", ""),
                Signature = "- " + (who.GetFirstName() is { Length: > 0 } n ? n : who.GetCitizenName()).Replace("|", "")
            };
            // The document is registered before the note is placed, so the tree exists when the
            // note is created.
            if (!Register(saved)) return null;
            Interactable note = DeskSpot.Put(preset, who, who, player, saved.Id, true);
            if (note == null) { Plugin.Log.LogInfo("[note] the game refused to place the note"); return null; }
            _notes.Add(saved);
            // With 31 records the oldest one is dropped, leaving 30.
            if (_notes.Count > Keep) _notes.RemoveRange(0, _notes.Count - Keep);
            Plugin.Log.LogInfo($"[note] {who.GetCitizenName()} left you a note (#{note.id}, {saved.Id}): {saved.Text}");
            return note;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[note] couldn't leave a note: {e.Message}"); return null; }
    }

    /// <summary>Picks the game's document tree to copy a note's look from; the choice is cached by id.</summary>
    private static DDSSaveClasses.DDSTreeSave Template(Toolbox toolbox)
    {
        string cached = _templateId;
        // The cached id is reused only while that tree is still in the toolbox.
        if (cached != null && toolbox.allDDSTrees.TryGetValue(cached, out var hit) && hit != null) return hit;
        DDSSaveClasses.DDSTreeSave best = null;
        int bestScore = -1;
        string noteTreeId = InteriorControls.Instance?.note?.spawnEvidence?.ddsDocumentID;
        foreach (var pair in toolbox.allDDSTrees)
        {
            DDSSaveClasses.DDSTreeSave tree = pair.Value;
            // Trees made for notes are skipped so a note never becomes the template.
            if (tree?.messages == null || tree.messages.Count == 0 || pair.Key.StartsWith("DR_Note_")) continue;
            if (tree.treeType != DDSSaveClasses.TreeType.Event) continue;
            int score = 0;
            if (pair.Key == noteTreeId) score += 100;                                      // the note preset's own document tree
            if (tree.messages[0].isHandwriting) score += 10;
            if ((tree.name ?? pair.Key).ToLowerInvariant().Contains("note")) score += 5;
            if (tree.messages.Count == 1) score += 2;                                     // a note is one message
            // Strictly greater keeps the first tree among equal scores; the id is remembered here
            // and cleared below if the best is too weak.
            if (score > bestScore) { best = tree; bestScore = score; _templateId = pair.Key; }
        }
        // Only the note preset's own tree (100) or a handwritten first message (10) reaches 10;
        // the name match and single message add at most 7.
        if (best == null || bestScore < 10)
        {
            Plugin.Log.LogWarning($"[note] no handwritten document tree to copy the look from (best score {bestScore})");
            _templateId = null;
            return null;
        }
        Plugin.Log.LogInfo($"[note] copying the look of '{best.name}' ({_templateId}, score {bestScore})");
        return best;
    }

    /// <summary>Writes the note's message into the toolbox and gives a copy of the template tree the letter as its only content; true when the tree is there to open.</summary>
    private static bool Register(Saved n)
    {
        Toolbox toolbox = Toolbox.Instance;
        if (toolbox?.allDDSTrees == null) return false;
        // A tree already under this id counts as registered, so repeated registration adds no
        // second set of blocks or messages.
        if (toolbox.allDDSTrees.ContainsKey(n.Id)) return true;
        DDSSaveClasses.DDSTreeSave template = Template(toolbox);
        if (template == null) return false;

        string msgID = n.Id + "_m";
        CitizenContact.Dds.AddBlock(n.Id + "_t", n.Id + "_t", n.Text);
        CitizenContact.Dds.AddBlock(n.Id + "_s", n.Id + "_s", n.Signature);
        CitizenContact.Dds.AddMessage(msgID, msgID, new[] { (n.Id + "_t", n.Id + "_ti"), (n.Id + "_s", n.Id + "_si") });
        // The JSON round trip yields a separate tree object, so clearing and adding messages below
        // leaves the game's template untouched.
        var note = JsonUtility.FromJson<DDSSaveClasses.DDSTreeSave>(JsonUtility.ToJson(template));
        note.id = n.Id; note.name = n.Id; note.treeChance = 0f;
        var message = note.messages[0];
        note.messages.Clear();
        message.msgID = msgID;
        note.messages.Add(message);
        // Only the first template message is kept, so the start and the lookup point at it alone.
        note.startingMessage = message.instanceID;
        note.messageRef = new();
        note.messageRef[message.instanceID] = message;
        toolbox.allDDSTrees[n.Id] = note;
        return true;
    }
}
