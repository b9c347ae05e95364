using BepInEx.Logging;
using DetectiveRoutine.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using SOD.Common;
using SOD.Common.Helpers.DialogObjects;
using static EvidenceWitness;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// "Who are you?" - asked by the player of an enforcer whose name they do not know yet. The menu
/// line introduces the player by surname and division, and the answer gives the enforcer's name in
/// a tone that fits their role and personality. Answering ties the name evidence to the enforcer,
/// with the keys copied off the game's own Introduce line.
/// </summary>
public class IntroduceLogic : IDialogLogic
{
    public const string Fallback = "Sure, detective. Here's my name.";
    static readonly Random Dice = new();

    // The registered dialog line; its first response carries the name evidence keys.
    public static DialogObject Line;
    /// <summary>
    /// Set once the keys are written; it only skips the rebuild while the answer still holds tie
    /// keys, so an emptied list is rebuilt on the next answer.
    /// </summary>
    static bool _keysReady;

    /// <summary>
    /// The last menu text written for this instance, so the string table is only touched when the
    /// surname or division changes.
    /// </summary>
    string _shownText;

    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            var offered = Offered(saysTo);
            // The menu text is rewritten before it is shown, and only when the verb is on offer.
            if (offered) Retitle(preset);
            return offered;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[dialog] introduce: {e.Message}"); return false; }
    }

    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance,
        DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => DialogController.ForceSuccess.success;

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
        NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef) { }

    /// <summary>
    /// The verb is offered to an enforcer with an employer, whose name the player does not know yet
    /// and who can be recognised as an enforcer.
    /// </summary>
    public static bool Offered(Citizen c)
    {
        // Employment is checked before anything on the citizen, and the null check comes before
        // any member access.
        if (!Employment.Employed || c == null || c.isPlayer || !c.isEnforcer) return false;
        // Once the name is tied to the face, the verb disappears for that enforcer.
        if (c.job?.employer == null || KnowsName(c)) return false;
        return Recognise.AsEnforcer(c);
    }

    /// <summary>True once the name evidence is tied to this enforcer's face.</summary>
    internal static bool KnowsName(Citizen c)
        => c.evidenceEntry?.GetTiedKeys(Evidence.DataKey.photo)?.Contains(Evidence.DataKey.name) == true;

    /// <summary>The player's surname, or null when there is none.</summary>
    static string PlayerSurname()
    {
        try
        {
            var surname = Player.Instance?.GetSurName();
            // A blank or whitespace-only surname counts as none.
            return string.IsNullOrWhiteSpace(surname) ? null : surname.Trim();
        }
        catch { return null; }
    }

    /// <summary>
    /// Rewrites the first block of the DDS message named by the dialog preset's msgID so the player
    /// introduces themselves. Writes only when the text has changed.
    /// </summary>
    void Retitle(DialogPreset preset)
    {
        var division = Employment.Division?.name ?? "Enforcer Division";
        var surname = PlayerSurname();
        var shown = surname == null ? $"I'm a detective with {division}. And you are?"
            : $"Detective {surname}, {division}. And you are?";
        // The cache is set only after a successful write, so a failed lookup is retried the next
        // time the menu is shown.
        if (shown == _shownText || string.IsNullOrEmpty(preset?.msgID)) return;
        var dictionary = Toolbox.Instance?.allDDSMessages;
        if (dictionary == null || !dictionary.TryGetValue(preset.msgID, out var message)) return;
        if (message?.blocks == null || message.blocks.Count == 0) return;
        // Only the first block of the message is replaced; any later blocks keep the game's text.
        SOD.Common.Lib.DdsStrings.AddOrUpdate("dds.blocks", message.blocks[0].blockID, shown);
        _shownText = shown;
    }

    /// <summary>
    /// Gives the line's first answer the evidence keys and discoveries of the successful answers on
    /// the game's own Introduce dialog, so answering ties the enforcer's name. When that line is not
    /// found or has no name key, the face is tied to the name.
    /// </summary>
    static void EnsureNameKeys()
    {
        // Without a registered line or a first response there is nothing to give keys to.
        var firstAnswer = Line?.Responses.Count > 0 ? Line.Responses[0].ResponseInfo : null;
        if (firstAnswer == null) return;
        if (_keysReady && firstAnswer.tieKeys?.Count > 0) return;

        // Keys and discoveries are collected across every successful answer, without duplicates.
        var keys = new List<Evidence.DataKey>();
        var discoveries = new List<Evidence.Discovery>();
        DialogPreset preset = null;
        var allDialog = Toolbox.Instance?.allDialog;
        if (allDialog != null)
            for (var i = 0; i < allDialog.Count; i++)
            {
                var candidate = allDialog[i];
                if (candidate == null) continue;
                string name;
                // Reading the name of a candidate can throw; such entries are skipped rather than
                // ending the search.
                try { name = candidate.name; }
                catch { continue; }
                // The first preset named "Introduce" wins; later ones with the same name are
                // ignored.
                if (name == "Introduce") { preset = candidate; break; }
            }
        if (preset?.responses != null)
            foreach (var response in preset.responses)
            {
                if (response == null || !response.isSuccessful) continue;
                if (response.tieKeys != null)
                    foreach (var k in response.tieKeys)
                        if (!keys.Contains(k)) keys.Add(k);
                if (response.applyDiscovery != null)
                    foreach (var d in response.applyDiscovery)
                        if (!discoveries.Contains(d)) discoveries.Add(d);
            }

        // The game's keys are used only when they tie the name to at least one other key, such as
        // the face.
        var fromGame = keys.Contains(Evidence.DataKey.name) && keys.Count >= 2;
        if (!fromGame)
        {
            // Default: tie the face to the name, with no discoveries.
            keys = [Evidence.DataKey.photo, Evidence.DataKey.name];
            discoveries.Clear();
        }
        // The response fields hold game-side lists, so fresh ones are built and filled instead of
        // reusing the managed lists.
        var gameKeys = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>();
        foreach (var k in keys) gameKeys.Add(k);
        firstAnswer.tieKeys = gameKeys;
        var gameDiscoveries = new Il2CppSystem.Collections.Generic.List<Evidence.Discovery>();
        foreach (var d in discoveries) gameDiscoveries.Add(d);
        firstAnswer.applyDiscovery = gameDiscoveries;
        _keysReady = true;
        Plugin.Log.LogInfo($"[dialog] introduce: name keys {(fromGame ? "copied from the game's Introduce line" : "set to the default (Introduce line not found)")}: {string.Join(", ", keys)}; discoveries: {(discoveries.Count == 0 ? "none" : string.Join(", ", discoveries))}");
    }

    /// <summary>
    /// What they say: the captain, a colleague, a prickly or a professional enforcer each answer
    /// from their own pool of lines.
    /// </summary>
    public static string Act(Citizen saysTo)
    {
        // A failure here is logged, but the enforcer still answers.
        try { EnsureNameKeys(); }
        catch (Exception e) { Plugin.Log.LogError($"[dialog] introduce keys: {e.Message}"); }
        try
        {
            var first = saysTo.GetCitizenName();
            var last = saysTo.GetSurName();
            // With no surname, {1} repeats the first name.
            if (string.IsNullOrWhiteSpace(last)) last = first;
            var employer = saysTo.job?.employer?.name ?? "Enforcer Division";
            var surname = PlayerSurname() ?? "detective";

            string tone;
            string[] lines;
            var note = "";
            if (CaptainCalls.IsCaptain(saysTo))
            {
                tone = "captain";
                lines = CaptainLines;
            }
            else if (CaptainCalls.IsColleague(saysTo))
            {
                (tone, lines, note) = ColleagueTone(saysTo);
            }
            else if (Prickly(saysTo))
            {
                tone = "curt"; lines = Curt;
            }
            else
            {
                tone = "professional"; lines = Professional;
            }
            // Every pool uses only placeholders {0} to {3}, so the same four arguments fit any
            // pool.
            var answer = string.Format(lines[Dice.Next(lines.Length)], first, last, employer, surname);
            Plugin.Log.LogInfo($"[dialog] introduce: {first} ({employer}) answers in a {tone} tone{note}");
            return answer;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[dialog] introduce answer: {e.Message}");
            // The fallback has no placeholders, so it is returned without formatting.
            return Fallback;
        }
    }

    // Low agreeableness together with low humility makes for a curt answer.
    static bool Prickly(Human h) => h.agreeableness + 0.5f * h.humility < 0.45f;

    /// <summary>
    /// A colleague's answer follows their personality: each pool is weighted by the traits and one
    /// is picked by a roll seeded with the humanID, so the same enforcer usually answers in the same
    /// tone. One time in five the roll is a fresh one instead.
    /// </summary>
    static (string tone, string[] lines, string note) ColleagueTone(Human h)
    {
        // Traits are clamped to 0..1 so every weight stays positive. For example, snarky ranges
        // from 0.15 to 1.65.
        float agr = Clamp(h.agreeableness), ext = Clamp(h.extraversion), hum = Clamp(h.humility),
            emo = Clamp(h.emotionality), con = Clamp(h.conscientiousness), cre = Clamp(h.creativity);
        // With agreeableness 0.8, humility 0.6, extraversion 0.2, creativity 0.5,
        // conscientiousness 0.5 and emotionality 0.4, the weights are 0.55, 0.5, 0.7 and 1.07.
        // Friendly comes up about 38% of the time.
        var pools = new[]
        {
            (tone: "snarky", lines: Snarky, w: 0.15f + (1 - agr) + 0.5f * (1 - hum)),
            (tone: "joking", lines: Joking, w: 0.15f + ext + 0.3f * cre),
            (tone: "neutral", lines: Neutral, w: 0.3f + 0.8f * con),
            (tone: "friendly", lines: Friendly, w: 0.15f + agr + 0.3f * emo),
        };
        bool moody = Dice.NextDouble() < 0.2;
        // A fresh Random seeded from the humanID gives the same first draw for the same enforcer.
        // A large humanID wraps in the unchecked multiply, and a negative seed is still accepted.
        var rng = moody ? Dice : new Random(h.humanID * 7919 + 104729);
        float sum = pools.Sum(p => p.w);
        double x = rng.NextDouble() * sum;
        // Starts at the last pool in case rounding leaves x at or just above the total.
        var pick = pools[^1];
        foreach (var p in pools)
        {
            // Cumulative walk: x is compared to each weight in turn and reduced by it, so a pool's
            // chance is its weight over the sum.
            if (x < p.w) { pick = p; break; }
            x -= p.w;
        }
        var note = $" ({(moody ? "mood roll" : "usual")}; agreeableness {agr:0.00}, extraversion {ext:0.00}, "
            + $"humility {hum:0.00}, conscientiousness {con:0.00})";
        return (pick.tone, pick.lines, note);
    }

    static float Clamp(float v) => v < 0 ? 0 : v > 1 ? 1 : v;

    // Format arguments: {0} name, {1} surname, {2} employer, {3} the player's surname.
    static readonly string[] Professional =
    [
        "{0}, {2}. Good to meet you, detective.",
        "Officer {1}. {0}, {2}. What can I do for you?",
        "{0}. I'm with {2}. Anything you need, just ask.",
        "Name's {0}, {2}. Pleasure, Detective {3}.",
    ];

    static readonly string[] Curt =
    [
        "{0}. {2}. That all?",
        "{0}. Write it down if you have to.",
        "Officer {1}, {2}. Now if you don't mind, I'm busy.",
    ];

    static readonly string[] Snarky =
    [
        "{0}. We've shared an office for months. Detectives, eh?",
        "It's {1}. Same as yesterday. Some detective you are.",
        "{0}, from three desks down. You'd think a detective would notice.",
        "Seriously? {0}. Maybe investigate your own floor sometime.",
    ];

    static readonly string[] Joking =
    [
        "Detective {3}, the great observer! {0}. Write it down this time.",
        "{0}. Don't worry, I won't tell the captain you had to ask.",
        "Ha! {1}. I'll get a name tag made, just for you.",
        "{0}. Top of the class at detective school, I bet.",
    ];

    static readonly string[] Neutral =
    [
        "{0}. Same division, detective.",
        "{0}. We've met, but sure.",
        "{1}. {0}. I work here too, you know.",
    ];

    static readonly string[] Friendly =
    [
        "{0}! Don't worry, it's a big division. Good to have you, detective.",
        "{0}. Easy to lose track of faces round here. Welcome aboard, Detective {3}.",
        "{0}. No harm in asking, detective. Coffee's on me sometime.",
        "{0}. Shout if you ever need a hand with anything.",
    ];

    static readonly string[] CaptainLines =
    [
        "You know my name, detective. It's at the bottom of every vmail I send you. Captain {0}.",
        "Captain {1}. Your captain. Try to remember it before your next report, {3}.",
        "{0}. The one who signs your paychecks. Anything else, detective?",
    ];
}
