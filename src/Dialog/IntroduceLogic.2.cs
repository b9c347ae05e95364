using System;
using System.Collections.Generic;
using System.Linq;
using DetectiveRoutine.Model;
using SOD.Common.Helpers.DialogObjects;

namespace DetectiveRoutine.Dialog;

// The player introduces themselves to an enforcer, who answers with their own name. The option
// is offered only on an enforcer with an employer whose name the player has not yet tied to
// their photo.
public class IntroduceLogic : IDialogLogic
{
    public const string Fallback = "Sure, detective. Here's my name.";

    // The registered dialog line; its first response carries the name keys.
    public static DialogObject Line;

    // Set once the name keys have been written to the line's response.
    private static bool _keysReady;

    // The title last written for the option, so it is only rewritten when it changes.
    private string _shownText;

    /// <summary>
    /// Runs on every dialog pass for every citizen in range. Any exception is logged and reads as
    /// "not shown", so a failing gate hides the option instead of breaking the pass.
    /// </summary>
    public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
    {
        try
        {
            var shown = Offered(saysTo);
            if (shown)
            {
                Retitle(preset);
            }
            return shown;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[dialog] introduce: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// The option always succeeds. The answer text comes from Act, not from a success roll.
    /// </summary>
    public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance,
        EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        => DialogController.ForceSuccess.SUCCESS;

    public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
        NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    { }

    // Show the option only to an enforcer with an employer whose name the player does not know yet;
    // once the introduction has tied the name, the option goes away.
    public static bool Offered(Citizen c)
        => Employment.Employed && c != null && !c.isPlayer
           && c.isEnforcer && c.job?.employer != null && !KnowsName(c);

    // Whether the player has already tied the citizen's name to their photo.
    private static bool KnowsName(Citizen c)
    {
        // The name counts as known only when it is tied to the photo key. A name tied to some
        // other key does not hide the option.
        var tied = c.evidenceEntry?.GetTiedKeys(Evidence.DataKey.photo);
        return tied != null && tied.Contains(Evidence.DataKey.name);
    }

    private static string PlayerSurname()
    {
        try
        {
            var s = Player.Instance?.GetSurName();
            // A blank surname becomes null, so callers fall back to the wording without a name.
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }
        catch
        {
            return null;
        }
    }

    // Titles the option with the player's own introduction: surname and division.
    private void Retitle(DialogPreset preset)
    {
        var division = Employment.Division?.name ?? "Enforcer Division";
        var surname = PlayerSurname();
        var text = surname == null
            ? $"I'm a detective with {division}. And you are?"
            : $"Detective {surname}, {division}. And you are?";
        // Skip the rewrite when the text is unchanged. Without this check the shared string table
        // would be rewritten on every dialog pass.
        if (text == _shownText || string.IsNullOrEmpty(preset?.msgID)) return;
        var messages = Toolbox.Instance?.allDDSMessages;
        // A preset with no message or no blocks keeps its existing title. Nothing is written in
        // that case.
        if (messages == null || !messages.TryGetValue(preset.msgID, out var save)
            || save?.blocks == null || save.blocks.Count == 0) return;

        // The option's title is the text of its message's first block.
        SOD.Common.Lib.DdsStrings.AddOrUpdate("dds.blocks", save.blocks[0].blockID, text);
        // Record the text only after a successful write, so a failed lookup is tried again on the
        // next pass.
        _shownText = text;
    }

    // Copy the tie keys and discoveries of the game's own Introduce line onto this line's
    // response. When that line is missing or ties no name, the response ties photo and name.
    private static void EnsureNameKeys()
    {
        var ai = Line?.Responses.Count > 0 ? Line.Responses[0].ResponseInfo : null;
        if (ai == null) return;
        // Rebuild the keys when the tie list is empty even though _keysReady is set, so an emptied
        // response gets its keys back.
        if (_keysReady && ai.tieKeys != null && ai.tieKeys.Count > 0) return;

        var keys = new List<Evidence.DataKey>();
        var discoveries = new List<Evidence.Discovery>();

        // Find the game's own Introduce line.
        var all = Toolbox.Instance?.allDialog;
        DialogPreset introduce = null;
        if (all != null)
            for (int i = 0; i < all.Count; i++)
            {
                var p = all[i];
                if (p == null) continue;
                string name;
                // Reading a preset's name can throw. That preset is skipped rather than ending the
                // search.
                try { name = p.name; } catch { continue; }
                if (name == "Introduce") { introduce = p; break; }
            }
        if (introduce?.responses != null)
            for (int r = 0; r < introduce.responses.Count; r++)
            {
                var ar = introduce.responses[r];
                // Only successful responses are read, because those are the ones that tie the
                // name.
                if (ar == null || !ar.isSuccessful) continue;
                if (ar.tieKeys != null)
                    for (int k = 0; k < ar.tieKeys.Count; k++)
                        if (!keys.Contains(ar.tieKeys[k])) keys.Add(ar.tieKeys[k]);
                if (ar.applyDiscovery != null)
                    for (int d = 0; d < ar.applyDiscovery.Count; d++)
                        if (!discoveries.Contains(ar.applyDiscovery[d])) discoveries.Add(ar.applyDiscovery[d]);
            }

        // Copying the keys needs name plus at least one other key to tie it to. Name alone would
        // tie nothing, so the photo and name pair is used instead.
        var found = keys.Contains(Evidence.DataKey.name) && keys.Count >= 2;
        if (!found)
        {
            keys = new List<Evidence.DataKey> { Evidence.DataKey.photo, Evidence.DataKey.name };
            // The copied discoveries are dropped along with the keys, so the default pair never
            // pairs with unrelated discoveries.
            discoveries.Clear();
        }

        // The game's response fields take Il2Cpp lists, so the managed lists are copied into new
        // ones.
        var il2KeyList = new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>();
        foreach (var k in keys) il2KeyList.Add(k);
        ai.tieKeys = il2KeyList;
        var il2DiscoveryList = new Il2CppSystem.Collections.Generic.List<Evidence.Discovery>();
        foreach (var d in discoveries) il2DiscoveryList.Add(d);
        ai.applyDiscovery = il2DiscoveryList;
        _keysReady = true;
        Plugin.Log.LogInfo($"[dialog] introduce: name keys " +
            $"{(found ? "copied from the game's Introduce line" : "set to the default (Introduce line not found)")}: " +
            $"{string.Join(", ", keys)}; discoveries: {(discoveries.Count == 0 ? "none" : string.Join(", ", discoveries))}");
    }

    // Reply pools per tone: {0} the citizen's name, {1} their surname, {2} their employer,
    // {3} the player's surname.
    private static readonly System.Random Dice = new System.Random();

    private static readonly string[] Professional =
    {
        "{0}, {2}. Good to meet you, detective.",
        "Officer {1}. {0}, {2}. What can I do for you?",
        "{0}. I'm with {2}. Anything you need, just ask.",
        "Name's {0}, {2}. Pleasure, Detective {3}.",
    };

    private static readonly string[] Curt =
    {
        "{0}. {2}. That all?",
        "{0}. Write it down if you have to.",
        "Officer {1}, {2}. Now if you don't mind, I'm busy.",
    };

    private static readonly string[] Snarky =
    {
        "{0}. We've shared an office for months. Detectives, eh?",
        "It's {1}. Same as yesterday. Some detective you are.",
        "{0}, from three desks down. You'd think a detective would notice.",
        "Seriously? {0}. Maybe investigate your own floor sometime.",
    };

    private static readonly string[] Joking =
    {
        "Detective {3}, the great observer! {0}. Write it down this time.",
        "{0}. Don't worry, I won't tell the captain you had to ask.",
        "Ha! {1}. I'll get a name tag made, just for you.",
        "{0}. Top of the class at detective school, I bet.",
    };

    private static readonly string[] Neutral =
    {
        "{0}. Same division, detective.",
        "{0}. We've met, but sure.",
        "{1}. {0}. I work here too, you know.",
    };

    private static readonly string[] Friendly =
    {
        "{0}! Don't worry, it's a big division. Good to have you, detective.",
        "{0}. Easy to lose track of faces round here. Welcome aboard, Detective {3}.",
        "{0}. No harm in asking, detective. Coffee's on me sometime.",
        "{0}. Shout if you ever need a hand with anything.",
    };

    private static readonly string[] CaptainLines =
    {
        "You know my name, detective. It's at the bottom of every vmail I send you. Captain {0}.",
        "Captain {1}. Your captain. Try to remember it before your next report, {3}.",
        "{0}. The one who signs your paychecks. Anything else, detective?",
    };

    public static string Act(Citizen saysTo)
    {
        // A failure to set up the keys is logged but still lets the reply be spoken. The name then
        // just may not get tied.
        try { EnsureNameKeys(); }
        catch (Exception e) { Plugin.Log.LogError($"[dialog] introduce keys: {e.Message}"); }
        try
        {
            var first = saysTo.GetCitizenName();
            var last = saysTo.GetSurName();
            // Citizens without a surname use their full name in place of {1}.
            if (string.IsNullOrWhiteSpace(last)) last = first;
            var division = saysTo.job?.employer?.name ?? "Enforcer Division";
            // With no player surname, {3} reads "detective", e.g. "Pleasure, Detective detective."
            // in the Professional pool.
            var detective = PlayerSurname() ?? "detective";
            string tone;
            string[] pool;
            var tag = "";
            // The order of these checks matters: captain first, then colleague, then the prickly
            // test. The prickly test only applies to enforcers from other divisions.
            if (CaptainCalls.IsCaptain(saysTo))
            {
                tone = "captain";
                pool = CaptainLines;
            }
            else if (CaptainCalls.IsColleague(saysTo))
            {
                (tone, pool, tag) = ColleagueTone(saysTo);
            }
            else if (Prickly(saysTo))
            {
                tone = "curt";
                pool = Curt;
            }
            else
            {
                tone = "professional";
                pool = Professional;
            }
            // Every pool takes all four arguments, so each template may use any of {0} to {3}.
            var answer = string.Format(pool[Dice.Next(pool.Length)], first, last, division, detective);
            Plugin.Log.LogInfo($"[dialog] introduce: {first} ({division}) answers in a {tone} tone{tag}");
            return answer;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[dialog] introduce answer: {e.Message}");
            // The fallback keeps the conversation going when the answer cannot be built.
            return Fallback;
        }
    }

    // Low agreeableness (plus some humility) reads as the day not going well: a terse,
    // business-like answer instead of a sentence with a smile in it.
    private static bool Prickly(Human h) => h.agreeableness + 0.5f * h.humility < 0.45f;

    // The personality traits weight the tones: low agreeableness and humility drive the snark,
    // extraversion and creativity jokes, conscientiousness plain business, agreeableness and
    // emotionality friendliness. One conversation in five rolls a mood at random; otherwise the
    // roll is seeded per person, so a colleague usually answers the same way.
    private static (string tone, string[] pool, string tag) ColleagueTone(Human h)
    {
        // Traits are clamped to 0..1 so the (1 - trait) terms stay non-negative and every weight
        // stays positive.
        float a = Clamp(h.agreeableness), x = Clamp(h.extraversion), m = Clamp(h.humility),
              e = Clamp(h.emotionality), c = Clamp(h.conscientiousness), o = Clamp(h.creativity);
        var tones = new[]
        {
            (tone: "snarky", pool: Snarky, w: 0.15f + (1f - a) + 0.5f * (1f - m)),
            (tone: "joking", pool: Joking, w: 0.15f + x + 0.3f * o),
            (tone: "neutral", pool: Neutral, w: 0.3f + 0.8f * c),
            (tone: "friendly", pool: Friendly, w: 0.15f + a + 0.3f * e),
        };
        var mood = Dice.NextDouble() < 0.2;
        // The seed depends only on humanID, so between mood rolls the same colleague always lands
        // on the same tone.
        var rng = mood ? Dice : new System.Random(h.humanID * 7919 + 104729);
        float total = tones.Sum(t => t.w);
        var pick = rng.NextDouble() * total;
        // The last tone is the default in case floating-point rounding leaves the pick just past
        // the final weight.
        var chosen = tones[Math.Max(0, tones.Length - 1)];
        foreach (var t in tones)
        {
            // Weighted pick. Worked example: with all traits at 0.5, the weights are 0.9, 0.8, 0.7
            // and 0.8, for a total of 3.2. A pick of 1.0 skips snarky (0.9) and lands on joking.
            if (pick < t.w) { chosen = t; break; }
            pick -= t.w;
        }
        var tag = $" ({(mood ? "mood roll" : "usual")}; agreeableness {a:0.00}, extraversion {x:0.00}, " +
                  $"humility {m:0.00}, conscientiousness {c:0.00})";
        return (chosen.tone, chosen.pool, tag);
    }

    private static float Clamp(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
