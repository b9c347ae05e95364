// Stand-in for the game's evidence (Evidence and its kinds: witnesses and citizens with their dialog options, name placards, locations, fingerprints; facts linking evidence): plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// A piece of evidence: its id, the names it goes by for each data key, which keys the player
/// has tied together, and the facts linking it to other evidence.
/// </summary>
public class Evidence : Il2CppSystem.Object
{
    /// <summary>What a piece of evidence can tell: a name, a photo, where someone lives...</summary>
    public enum DataKey
    {
        name, name_key, photo, age, badge, build, gender, hair, height, keycard, location, phone, residence, work,
    }

    /// <summary>What a dialog answer can reveal.</summary>
    public enum Discovery { }

    public string evID = "";
    /// <summary>The name the evidence shows, per data key; <see cref="name"/> when the key has none.</summary>
    public string name = "";
    public Il2CppSystem.Collections.Generic.Dictionary<DataKey, string> namesByKey = new();
    /// <summary>Whoever left it (a fingerprint's owner, a note's writer).</summary>
    public Human writer;
    /// <summary>The object it is, for evidence of an item.</summary>
    public Interactable interactable;
    /// <summary>What it was found on.</summary>
    public Evidence parent;
    /// <summary>The facts linking it to other evidence.</summary>
    public Il2CppSystem.Collections.Generic.List<FactLink> allFacts = new();
    /// <summary>Groups of data keys the player has tied together.</summary>
    public List<List<DataKey>> keyTies = new();

    public Evidence() { }

    public Evidence(string newID, string newName = "")
    {
        evID = newID ?? "";
        name = newName ?? "";
    }

    /// <summary>A link from this evidence through a fact to other evidence.</summary>
    public class FactLink : Il2CppSystem.Object
    {
        public Fact fact;
        public Il2CppSystem.Collections.Generic.List<Evidence> destinationEvidence = new();
    }

    public virtual string GetNameForDataKey(DataKey key)
    {
        return namesByKey.TryGetValue(key, out var named) && !string.IsNullOrEmpty(named) ? named : name;
    }

    /// <summary>The key and every key tied to it.</summary>
    public Il2CppSystem.Collections.Generic.List<DataKey> GetTiedKeys(DataKey key)
    {
        var tied = new Il2CppSystem.Collections.Generic.List<DataKey>();
        tied.Add(key);
        foreach (var group in keyTies)
            if (group.Contains(key))
                foreach (var k in group)
                    if (!tied.Contains(k)) tied.Add(k);
        return tied;
    }

    /// <summary>Ties the given keys together (and with whatever each is tied to already).</summary>
    public void MergeDataKeys(Il2CppSystem.Collections.Generic.List<DataKey> keys)
    {
        var merged = new List<DataKey>();
        foreach (var k in keys) if (!merged.Contains(k)) merged.Add(k);
        if (merged.Count < 2) return;
        foreach (var group in keyTies.ToArray())
            if (group.Exists(merged.Contains))
            {
                foreach (var k in group) if (!merged.Contains(k)) merged.Add(k);
                keyTies.Remove(group);
            }
        keyTies.Add(merged);
    }
}

/// <summary>A fact linking pieces of evidence; the player's own links are custom ones with a name.</summary>
public class Fact : Il2CppSystem.Object
{
    public bool isCustom;
    public string customName = "";
}

/// <summary>Evidence of someone who can be talked to, with the dialog options they offer.</summary>
public class EvidenceWitness : Evidence
{
    public EvidenceWitness() { }
    public EvidenceWitness(string newID, string newName = "") : base(newID, newName) { }

    /// <summary>The person this evidence is of.</summary>
    public Human witnessController;
    public Il2CppSystem.Collections.Generic.List<DialogOption> dialogOptions = new();

    /// <summary>One line the player can say to them.</summary>
    public class DialogOption : Il2CppSystem.Object
    {
        public DialogPreset preset;
        public SideJob jobRef;
        public NewRoom roomRef;
    }

    public override string GetNameForDataKey(DataKey key)
    {
        if (namesByKey.TryGetValue(key, out var named) && !string.IsNullOrEmpty(named)) return named;
        if (!string.IsNullOrEmpty(name)) return name;
        return witnessController != null ? witnessController.GetCitizenName() : name;
    }
}

/// <summary>A citizen's evidence card.</summary>
public class EvidenceCitizen : EvidenceWitness
{
    public EvidenceCitizen() { }
    public EvidenceCitizen(string newID, string newName = "") : base(newID, newName) { }
}

/// <summary>A name placard on someone's desk or door, compiled from whose it is.</summary>
public class EvidenceNamePlacard : Evidence
{
    public EvidenceNamePlacard() { }
    public EvidenceNamePlacard(string newID, string newName = "") : base(newID, newName) { }

    /// <summary>Whose name it shows.</summary>
    public Human belongsTo;
    public bool isCompiled;

    /// <summary>Writes the owner's name onto the placard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Compile()
    {
        if (belongsTo != null) name = belongsTo.GetCitizenName();
        isCompiled = true;
    }
}

/// <summary>A place's evidence card.</summary>
public class EvidenceLocation : Evidence
{
    public EvidenceLocation() { }
    public EvidenceLocation(string newID, string newName = "") : base(newID, newName) { }

    public NewGameLocation locationController;
}

/// <summary>A fingerprint found on something; its writer is whose print it is.</summary>
public class EvidenceFingerprint : Evidence
{
    public EvidenceFingerprint() { }
    public EvidenceFingerprint(string newID, string newName = "") : base(newID, newName) { }
}
