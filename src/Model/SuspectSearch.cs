/*
 * Searches a person being arrested and turns what they carry into a bulleted list, which it also
 * logs. Lines collects distinct inventory items and recognised wallet evidence as item links,
 * names keys to known addresses, counts other keys and sums cash, with Name supplying a readable
 * name for each item. DebugPinned finds the most recently pinned non-player citizen in the active
 * case, runs Lines on them and broadcasts how many things were found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using SOD.Common.Lib;
using Il2CppInterop.Runtime;

namespace DetectiveRoutine.Model;

/// <summary>
/// Search of someone you're arresting: the items in their inventory and the keys, items and
/// cash in their wallet. The findings are logged (LogInfo).
/// </summary>
public static class SuspectSearch
{
    private const Human.WalletItemType CashItem = (Human.WalletItemType)1;
    private const Human.WalletItemType EvidenceItem = (Human.WalletItemType)2;
    private const Human.WalletItemType KeyItem = (Human.WalletItemType)3;
    private const InterfaceController.GameMessageType DebugMessageType = 0;
    private const InterfaceControls.Icon DebugIcon = (InterfaceControls.Icon)7;

    /// <summary>What to say, one entry per thing found; empty when nothing was found.</summary>
    public static List<string> Lines(Human target)
    {
        var found = new List<string>();
        int cash = 0, keys = 0, unknown = 0;

        try
        {
            // Inventory item ids and wallet evidence meta values share one set, so an item found
            // in both places is listed only once.
            var seen = new HashSet<int>();

            var inv = ((Actor)target).inventory;
            if (inv != null)
                foreach (Interactable item in inv)
                {
                    // Null entries and ids already seen are skipped.
                    if (item == null || !seen.Add(item.id)) continue;
                    found.Add(MailLinks.Item(item, Name(item)));
                }

            var wallet = target.walletItems;
            if (wallet != null)
                foreach (Human.WalletItem w in wallet)
                {
                    if (w == null) continue;
                    switch (w.itemType)
                    {
                        case CashItem:
                            // Negative amounts count as zero, so wallet cash of 20, -5 and 30
                            // gives 50.
                            cash += Math.Max(0, w.money);
                            break;
                        case KeyItem:
                            // A key whose meta is not found in the city's address dictionary is
                            // only counted, and shows up later as "a key" or "N keys".
                            if (CityData.Instance?.addressDictionary is { } addresses &&
                                addresses.TryGetValue(w.meta, out var na) && na != null)
                                found.Add("a key to " + MailLinks.AddressLink(na));
                            else
                                keys++;
                            break;
                        case EvidenceItem:
                            // Evidence is looked up by "I" plus the meta value; a failed lookup,
                            // or an id already seen in the inventory, only raises the unrecognised
                            // count.
                            if (Toolbox.Instance != null &&
                                Toolbox.Instance.TryGetEvidence("I" + w.meta, out Evidence ev) && ev != null
                                && seen.Add(w.meta))
                                found.Add(MailLinks.ItemId(w.meta, Name(ev.interactable, ev.GetNameForDataKey(Evidence.DataKey.name))));
                            else
                                unknown++;
                            break;
                    }
                }
        }
        catch (Exception e)
        {
            // Whatever was found before the failure is kept, and the key and cash totals gathered
            // so far are still added below.
            Plugin.Log.LogWarning($"[arrest] search of {target.GetCitizenName()} failed: {e.Message}");
        }

        if (keys > 0) found.Add(keys == 1 ? "a key" : $"{keys} keys");
        if (cash > 0) found.Add($"Cr {cash} in cash");

        Plugin.Log.LogInfo($"[arrest] searched {target.GetCitizenName()}: {found.Count} things" +
            (unknown > 0 ? $", {unknown} wallet items not recognised" : "") +
            (found.Count > 0 ? ": " + string.Join("; ", found) : ""));

        // With nothing found there is no header either, so callers can test for an empty list.
        if (found.Count == 0) return new List<string>();
        // The header is always the first line, which is why DebugPinned reports Count - 1 things.
        var lines = new List<string> { "Found on them:" };
        lines.AddRange(found.Select(f => "- " + f));
        return lines;
    }

    // The item's own name; else its object name, the fallback or its preset name, else "something".
    private static string Name(Interactable item, string? fallback = null)
    {
        if (item == null) return fallback ?? "something";
        // A failing GetName is ignored and the object name is tried next.
        try { string n = item.GetName(); if (!string.IsNullOrWhiteSpace(n)) return n; }
        catch { }
        return (!string.IsNullOrWhiteSpace(item.name) ? item.name : fallback ?? item.preset?.presetName) ?? "something";
    }

    /// <summary>Console/diagnostic: searches the person pinned last to the active case.</summary>
    public static void DebugPinned()
    {
        var ca = CasePanelController.Instance?.activeCase;
        Human? target = null;
        var elements = ca?.caseElements;
        if (elements != null)
            for (int i = elements.Count - 1; i >= 0 && target == null; i--)
            {
                var el = elements[i];
                if (el == null || string.IsNullOrEmpty(el.id)) continue;
                if (Toolbox.Instance.TryGetEvidence(el.id, out Evidence ev) && ev != null
                    && ev.TryCast<EvidenceCitizen>() is { witnessController: { } w } && !w.isPlayer)
                    target = w;
            }

        if (target == null) { Plugin.Log.LogInfo("[arrest] debug search: pin a person to your active case first"); return; }

        var lines = Lines(target);
        // The count leaves out the "Found on them:" header line.
        GameMessage.Broadcast(lines.Count == 0 ? $"{target.GetCitizenName()}: nothing on them."
            : $"{target.GetCitizenName()}: {lines.Count - 1} things found (see the log).", DebugMessageType, DebugIcon, null, 0f);
    }
}
