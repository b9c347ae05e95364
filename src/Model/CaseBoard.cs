using System.Collections.Generic;
using System.Linq;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace DetectiveRoutine.Model;

/// <summary>
/// The case, read back for the board and the briefing.
/// </summary>
/// <remarks>
/// Nothing here reconstructs the board from facts. It asks what is actually
/// pinned, names what it finds, and writes a connection only between two pieces
/// it already holds.
/// </remarks>
public static class CaseBoard
{
    /// <summary>The evidence standing for a suspect, and the suspect.</summary>
    public sealed record Suspect(Evidence Evidence, Human Human);

    /// <summary>What is pinned against a piece of evidence; <see cref="Custom"/> is the Detective's own notes. <see cref="Id"/> is the pinned piece's id, so the caller can find the pin it means without guessing from the name.</summary>
    public sealed record Ground(string Name, bool Custom, string Label, string Id = "");

    /// <summary>Pinned <c>evidence</c>, and the address of the scene it is at.</summary>
    public sealed record Place(Evidence Evidence, NewAddress Address);

    /// <summary>
    /// A print entered in this case: the fingerprint that was recovered, whose
    /// print it is, and its partial code.
    /// </summary>
    public sealed record Print(Evidence Evidence, Human Writer, string Code);

    /// <summary>The ids of everything pinned on the active case.</summary>
    public static HashSet<string> PinnedIds()
    {
        // An empty set when no case is active, so callers need no null check.
        var ids = new HashSet<string>();
        var entries = CasePanelController.Instance?.activeCase?.caseElements;
        if (entries == null) return ids;
        foreach (var element in entries)
        {
            if (!string.IsNullOrEmpty(element?.id)) ids.Add(element.id);
        }
        return ids;
    }

    /// <summary>Pinned location evidence together with its address.</summary>
    public static List<Place> Places()
    {
        var places = new List<Place>();
        var entries = CasePanelController.Instance?.activeCase?.caseElements;
        if (entries == null) return places;
        // One variable is refilled by TryGetEvidence on every pass. It is read only after that
        // call succeeds, so a value from an earlier element is never used.
        Evidence evidence = null;
        foreach (var element in entries)
        {
            if (element == null || string.IsNullOrEmpty(element.id) ||
                !Toolbox.Instance.TryGetEvidence(element.id, out evidence) || evidence == null)
                continue;
            // Outdoor locations are left out.
            var location = (evidence.TryCast<EvidenceLocation>()?.locationController);
            // A location that is outside, or whose controller is missing, is never added.
            if (location == null || location.isOutside) continue;
            var address = location.thisAsAddress;
            if (address != null) places.Add(new Place(evidence, address));
        }
        return places;
    }

    /// <summary>
    /// Pinned citizen evidence identified with <paramref name="human"/>; when none is
    /// pinned, the human's own evidence entry.
    /// </summary>
    public static Suspect SuspectFor(Human human)
    {
        // With no active case this skips straight to the human's own entry.
        var entries = CasePanelController.Instance?.activeCase?.caseElements;
        Evidence itemEvidence = null;
        if (entries != null)
            foreach (var element in entries)
            {
                if (element != null && !string.IsNullOrEmpty(element.id) &&
                    Toolbox.Instance.TryGetEvidence(element.id, out itemEvidence) && itemEvidence != null)
                {
                    var witness = itemEvidence.TryCast<EvidenceCitizen>()?.witnessController;
                    // The first pinned citizen card matching by humanID wins; later duplicates are
                    // ignored.
                    if (witness != null && witness.humanID == human.humanID) return new Suspect(itemEvidence, human);
                }
            }
        // The entry here may be null. GroundsFor then returns an empty list.
        return new Suspect(human.evidenceEntry, human);
    }

    /// <summary>What is pinned against <paramref name="suspect"/> now, the confessed included.</summary>
    public static List<Ground> GroundsFor(Suspect suspect) =>
        suspect.Evidence == null ? new List<Ground>() : GroundsFor(suspect.Evidence, PinnedIds());

    /// <summary>
    /// Every fingerprint pinned on the case whose owner is known, once per print code.
    /// </summary>
    public static List<Print> Prints()
    {
        var prints = new List<Print>();
        var entries = CasePanelController.Instance?.activeCase?.caseElements;
        // Without a print database no codes can be read, so nothing is returned.
        if (entries == null || !Fingerprints.Ready) return prints;

        var shown = new HashSet<string>();
        Evidence evidence = null;
        foreach (var element in entries)
        {
            if (element == null || string.IsNullOrEmpty(element.id) ||
                !Toolbox.Instance.TryGetEvidence(element.id, out evidence) || evidence == null)
                continue;
            if (evidence.TryCast<EvidenceFingerprint>() == null) continue;

            // Prints with no known owner are skipped.
            var writer = evidence.writer;
            if (writer == null) continue;

            var code = Fingerprints.PrintCode(evidence);
            // Deduplication is by print code, so the first pinned print of each code is kept in
            // board order.
            if (string.IsNullOrEmpty(code) || !shown.Add(code)) continue;

            prints.Add(new Print(evidence, writer, code));
        }
        return prints;
    }

    /// <summary>What is pinned against <paramref name="place"/>, once each.</summary>
    /// <remarks>
    /// Only links whose other end is pinned count. Where one piece is reached by
    /// several links, a custom link wins over a plain one.
    /// </remarks>
    public static List<Ground> GroundsFor(Evidence place, HashSet<string> pinned)
    {
        // Keyed by the other piece's id, so one piece reached through several facts yields a
        // single Ground.
        var found = new Dictionary<string, Ground>();
        var linked = place.allFacts;
        if (linked == null) return new List<Ground>();

        foreach (var link in linked)
        {
            var fact = link?.fact;
            var destinations = link?.destinationEvidence;
            if (fact == null || destinations == null) continue;
            foreach (var other in destinations)
            {
                // A fact whose destination is the evidence being read names nothing.
                if (other != null && other.evID != place.evID && pinned.Contains(other.evID))
                {
                    bool custom = fact.isCustom;
                    // A custom link still carrying the game's default title counts as untitled and
                    // gets a null label, though it stays custom.
                    string? customName = custom && !string.IsNullOrWhiteSpace(fact.customName) && fact.customName != DefaultLinkName
                        ? fact.customName : null;
                    // An entry already held is replaced only when a plain one meets a custom one.
                    // Between two custom links the first one seen is kept.
                    if (!found.TryGetValue(other.evID, out var held) || (!held.Custom && custom))
                        found[other.evID] = new Ground(NameOf(other), custom, customName, other.evID);
                }
            }
        }
        // The order follows the dictionary, not the order of the board.
        return new List<Ground>(found.Values);
    }

    /// <summary>How many other pinned pieces link to <paramref name="scene"/> or to the victim murdered there.</summary>
    public static int SceneLinks(NewGameLocation scene)
    {
        // Ids are gathered into one set, so a piece linked to both the scene and the victim counts
        // once.
        var pinned = PinnedIds();
        var ids = new HashSet<string>();
        if (scene.evidenceEntry != null)
            foreach (var ground in GroundsFor(scene.evidenceEntry, pinned)) ids.Add(ground.Id);
        // When no murder is found at the scene, only the scene's own links count.
        var murder = CrimeScenes.MurderAt(scene);
        var victimEvidence = murder?.victim?.evidenceEntry;
        if (victimEvidence != null)
            foreach (var ground in GroundsFor(victimEvidence, pinned)) ids.Add(ground.Id);

        // The scene and the victim are not links to themselves.
        if (scene.evidenceEntry != null) ids.Remove(scene.evidenceEntry.evID);
        // These removals cover a pinned scene or victim that appears as the other end of a link.
        if (victimEvidence != null) ids.Remove(victimEvidence.evID);
        return ids.Count;
    }

    // The name the game gives a link that was never titled.
    private const string DefaultLinkName = "Created Link";

    /// <summary>
    /// What the game calls <paramref name="evidence"/>: GetNameForDataKey(name_key).
    /// </summary>
    public static string NameOf(Evidence evidence)
    {
        // A failure or a blank result while reading the game's name falls through to the evidence
        // id.
        try
        {
            var name = evidence.GetNameForDataKey(Evidence.DataKey.name_key);
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        catch
        {
        }
        // The id is the last resort, so the result always names the piece somehow.
        return evidence.evID;
    }
}
