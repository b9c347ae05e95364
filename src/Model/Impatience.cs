/*
 * Counts the victims of the killer the murder controller is currently running that still count
 * against the player, and turns that count into an impatience level from 0 to 2 using two config
 * thresholds. Victims() first follows the current killer: a new killer id clears the discount and
 * the announced level. It then counts reported or crime-scene victims and subtracts the discount
 * written off by the last handed-in case. Tick, polled at most once every five seconds of unscaled
 * time, sends a memo whenever the level climbs above the one last announced. MoodLine phrases the
 * current level in a chosen voice. All state is static; Load restores it and Reset clears it.
 */
using System.Collections.Generic;
using System.Linq;

namespace DetectiveRoutine.Model;

/// <summary>
/// Static state here lasts until Load or Reset replaces it; Victims and OnCaseResolved both change
/// it through Follow.
/// </summary>
public static class Impatience
{
    // The killer the current count belongs to. Reset, with the rest of the investigation,
    // when the save goes.
    public static int MurdererId { get; private set; } = -1;

    /// <summary>
    /// Unscaled time before which Tick does nothing. It starts at zero, so the first employed Tick
    /// checks at once, and neither Load nor Reset touches it.
    /// </summary>
    private static float _nextCheck;

    // Victims of this killer already written off by a handed-in case.
    public static int Discount { get; private set; }

    // The impatience level last announced to the player.
    public static int Announced { get; private set; }

    // The case as last saved. Nothing is recomputed at load.
    public static void Load(int murderer, int discount, int announced)
    {
        MurdererId = murderer;
        Discount = discount;
        Announced = announced;
    }

    /// <summary>
    /// A killer id of -1 makes RawVictims return 0 until Victims or OnCaseResolved follows a
    /// running killer.
    /// </summary>
    public static void Reset() => Load(-1, 0, 0);

    // The killer the murder controller is currently running.
    private static Human Murderer() => MurderController.Instance?.currentMurderer;

    // Victims on file for this killer, over active and inactive murders alike: those whose death
    // has been reported, or whose murder location is a crime scene. An extra victim, when given,
    // is counted as well; each victim counts once.
    private static int RawVictims(int murdererId, int extraVictim = -1)
    {
        var mc = MurderController.Instance;
        // Without a controller, or for a negative id such as the -1 left by Reset, there is
        // nothing to count.
        if (mc == null || murdererId < 0) return 0;
        // Keyed by victim id, so a victim listed in several murders, in both lists, or passed as
        // extraVictim counts once. For example, extraVictim 7 plus qualifying murders of victims 7
        // and 9 gives 2.
        var victimIds = new HashSet<int>();
        if (extraVictim >= 0) victimIds.Add(extraVictim);
        foreach (var list in new[] { mc.activeMurders, mc.inactiveMurders })
        {
            // Either list may be null; the other is still counted.
            if (list == null) continue;
            foreach (var murder in list)
            {
                if (murder == null || murder.murdererID != murdererId) continue;
                // True only when the victim, its death and the reported flag are all present and
                // set; a null anywhere counts as not reported.
                bool reported = murder.victim?.death is { reported: true };
                // Comparing with true treats a missing location as no crime scene, so such a
                // murder counts only if reported.
                if (!reported && murder.location?.isCrimeScene != true) continue;
                victimIds.Add(murder.victimID);
            }
        }
        return victimIds.Count;
    }

    // Every victim on file for this killer, with nothing written off.
    public static int FoundVictims(int murdererId) => RawVictims(murdererId);

    // Victims of the current killer that still count against the player.
    public static int Victims()
    {
        var murderer = Murderer();
        if (murderer == null) return 0;
        // Following first means a new killer's count is taken with a zero discount rather than the
        // old killer's.
        Follow(murderer.humanID);
        // The raw count can fall below the discount. For example, 3 written off and 2 found now
        // gives 0 rather than -1.
        return System.Math.Max(0, RawVictims(MurdererId) - Discount);
    }

    // 0 = waiting, 1 = pressing for results, 2 = angry.
    public static int Level()
    {
        // While not employed the level is 0 and Victims is not called, so no new killer is
        // followed from here.
        if (!Employment.Employed) return 0;
        return LevelFor(Victims());
    }

    private static int LevelFor(int victims)
    {
        // The higher threshold is tested first. With thresholds 2 and 4: 1 victim gives 0, 3 give
        // 1, and 4 or more give 2. If the second threshold is set at or below the first, any count
        // reaching it gives 2.
        if (victims >= Plugin.Cfg.ImpatienceVictims2.Value) return 2;
        if (victims >= Plugin.Cfg.ImpatienceVictims1.Value) return 1;
        return 0;
    }

    // A different killer is a different case: the Captain's patience starts over.
    private static void Follow(int murdererId)
    {
        // The same id leaves everything as is; this is what keeps a discount in force across
        // repeated calls.
        if (murdererId == MurdererId) return;
        if (Plugin.Cfg.DebugLogging.Value)
            Plugin.Log.LogInfo($"[captain] new killer (human {murdererId}, was {MurdererId}): impatience starts over");
        MurdererId = murdererId;
        // The old discount was measured against another killer's victims, so it would wrongly
        // lower the new count.
        Discount = 0;
        Announced = 0;
    }

    // A case was handed in. The current killer's victims so far are written off, and the
    // announcements start over.
    public static void OnCaseResolved(Case resolved)
    {
        // Only murder and suicide cases reset impatience; any other case type leaves it as it is.
        if (resolved.caseType != Case.CaseType.Murder && resolved.caseType != Case.CaseType.Suicide) return;
        var murderer = Murderer();
        if (murderer == null) return;
        Follow(murderer.humanID);
        // Taken before Discount changes, so the log shows the level being reset. It is 0 when not
        // employed, though the reset below still happens.
        int level = Level();
        // The whole current count is written off, so Victims() drops to 0 at once. For example,
        // with 5 found the discount becomes 5, and a sixth victim makes Victims() 1.
        Discount = RawVictims(MurdererId);
        // Cleared so the next rise, even back to level 1, gets a fresh memo.
        Announced = 0;
        Plugin.Log.LogInfo($"[captain] case \"{resolved.name}\" handed in: impatience reset (was level {level}, {Discount} victims written off)");
    }

    public static void Tick()
    {
        if (!Employment.Employed) return;
        if (UnityEngine.Time.unscaledTime < _nextCheck) return;
        // Victim lists are scanned at most once every five seconds of unscaled time.
        _nextCheck = UnityEngine.Time.unscaledTime + 5f;

        int victims = Victims();
        int level = LevelFor(victims);
        // A level at or below the announced one sends no memo but lowers Announced to it. For
        // example, with Announced 2, level 0 brings it to 0, and a later level 1 is announced
        // again.
        if (level <= Announced)
        {
            Announced = level;
            return;
        }

        // Recorded before the memo is built, so each rise is announced once even though Tick keeps
        // running.
        Announced = level;
        Plugin.Log.LogInfo($"[captain] impatience up to level {level} ({victims} victims of the current killer)");
        // This token opens every memo line below.
        string s = "|receiver.casualname|";
        // The level is above Announced, so it is at least 1 unless Announced was loaded negative;
        // any level other than 1 takes the second, angrier set. Both sets hand CaptainVoice.Pick
        // six arrays in the same order as MoodLine's, so each position carries the same tone.
        string body = level == 1
            ? CaptainVoice.Pick(
                new[]
                {
                    $"{s}, that's {victims}. Same hand, I'd put money on it. If you need a door opened, ask and I'll sign it tonight. " +
                    "And I want your paperwork the minute it's written, not the minute it's due.",
                    $"{s}, we have {victims} now, and it's the same one. Whatever you need, it comes first. " +
                    "Whatever I need from you, I need sooner.",
                },
                new[]
                {
                    $"{s}. {victims} now. Same killer. Ask for a warrant and you'll have it tonight. Reports the minute they're written.",
                    $"{s}, {victims} victims, one killer. Your warrants jump the queue. So do my deadlines.",
                },
                new[]
                {
                    $"{s}, that's {victims} now. I know you're doing everything you can. If you need a door opened, just ask, " +
                    "I'll sign it tonight. Send me your reports as soon as they're written, would you? I want to stay close on this.",
                    $"{s}, {victims} people, same hand. I'm behind you on whatever you need. I'll need your paperwork a little sooner, " +
                    "that's all. Look after yourself.",
                },
                new[]
                {
                    $"{s}, that's {victims}. {victims}! It's the same one, I know it is. Anything you need signed, I'll sign it tonight. " +
                    "Just get me your reports the second they're done. Please.",
                    $"{s}, I haven't slept. We have {victims} now and it's the same killer. Ask me for anything. " +
                    "And I need to see your paperwork sooner, I can't sit here not knowing.",
                },
                new[]
                {
                    $"{s}, {victims} victims attributed to one killer. As of today this case takes priority: warrant applications " +
                    "on it will be reviewed ahead of the queue, and report deadlines are shortened accordingly.",
                    $"{s}, with {victims} victims on the same killer, I'm putting the case at the top of the docket. " +
                    "Your applications go first. Reports are due sooner. Plan for it.",
                },
                new[]
                {
                    $"{s}, that's {victims}. Same hand, and I don't believe in coincidences; they never return my calls. " +
                    "If you need a door opened, ask and I'll sign it tonight. And I want your paperwork the minute it's written; I've cleared a whole corner of my desk for it.",
                    $"{s}, {victims} now, same killer. Your warrants just got promoted to the front of the queue. " +
                    "So did your deadlines, sorry. Nobody's laughing about this one, me included.",
                })
            : CaptainVoice.Pick(
                new[]
                {
                    $"{s}, {victims} dead. The commissioner called me at home tonight. Bring me anything that looks like a name " +
                    "and I'll sign it. Write fast, I'm reading everything as it comes in.",
                    $"{s}, {victims} bodies and the papers have started counting. I'm done asking questions about your warrants. " +
                    "I'm not done asking where your reports are.",
                },
                new[]
                {
                    $"{s}, {victims} dead. Bring me a name and I sign. Reports the hour they're written. No excuses.",
                    $"{s}, {victims} bodies. I've stopped questioning your warrants. I haven't stopped counting your reports.",
                },
                new[]
                {
                    $"{s}, {victims} now. I know what this is doing to you; it's doing it to all of us. Bring me anything that looks " +
                    "like a name and I'll sign it. Write fast, I'm reading as it comes in.",
                    $"{s}, {victims} people. The commissioner's on me, but that's my problem, not yours. Your warrants get signed, " +
                    "no questions. I just need your reports as quick as you can manage.",
                },
                new[]
                {
                    $"{s}, {victims} dead. The commissioner called me at home. At home! Bring me anything with a name in it " +
                    "and I'll sign it. I'm reading everything the minute it lands.",
                    $"{s}, {victims} bodies and the papers are counting every one. I can't keep doing this. " +
                    "Whatever you ask for, you'll get. Just write fast.",
                },
                new[]
                {
                    $"{s}, {victims} victims. The commissioner has asked for daily updates. I'm waiving the usual scrutiny on your " +
                    "warrant applications for this case. The reporting schedule is not waived; if anything, it's tighter.",
                    $"{s}, {victims} dead. Procedure says I review every application carefully. Procedure also says we stop " +
                    "this killer. Your warrants get signed. Your reports come in as soon as they're written.",
                },
                new[]
                {
                    $"{s}, {victims} dead. The commissioner called me at home tonight, which I'd hoped was a myth. Bring me anything " +
                    "that looks like a name and I'll sign it. Write fast; I'm reading everything as it comes in.",
                    $"{s}, {victims} bodies, and I've run out of jokes, which should tell you something. Bring me a name and I sign. " +
                    "Reports the minute they're written.",
                });
        // The memo goes out only on a rise, after Announced and the log line are already updated.
        Captain.Memo("This killer", body, false);
    }

    // A line for the captain's current mood, in the given voice; null while he is still waiting.
    public static string MoodLine(Voice voice)
    {
        // Calling Victims may follow a new killer and clear Announced as a side effect. Unlike
        // Level, nothing here checks employment.
        int victims = Victims();
        // Level 0 yields null, so callers must expect no line while the captain is still waiting.
        return LevelFor(victims) switch
        {
            1 => CaptainVoice.Pick(voice,
                new[]
                {
                    $"We have {victims} bodies now. I need results.",
                    $"That's {victims} dead on one killer's account. I want progress, not excuses.",
                    $"{victims} victims and counting. The whole division is waiting on you.",
                },
                new[]
                {
                    $"{victims} bodies. Results.",
                    $"{victims} dead. I want progress, not excuses.",
                },
                new[]
                {
                    $"We have {victims} bodies now. I know you're working on it. Keep at it.",
                    $"{victims} victims. We're all counting on you, and I think you can do it.",
                },
                new[]
                {
                    $"{victims} bodies now. I keep waiting for the phone to ring again.",
                    $"That's {victims} dead. I can't stop thinking about who's next.",
                },
                new[]
                {
                    $"For the record: {victims} victims on the open case. I need measurable progress.",
                    $"{victims} victims on one killer. Results are expected, and so is the paperwork.",
                },
                new[]
                {
                    $"{victims} bodies now. I'd make a joke, but I'm saving them for when you catch this one.",
                    $"That's {victims} dead. The commissioner has taken up pacing my office. I'd like the carpet to survive. Results, please.",
                }),
            2 => CaptainVoice.Pick(voice,
                new[]
                {
                    $"{victims} dead. The commissioner is breathing down my neck, and now so am I.",
                    $"{victims} bodies and no arrest. Every hour you lose, somebody else pays for it.",
                    $"{victims} dead. The papers are counting, and so am I.",
                },
                new[]
                {
                    $"{victims} dead. No arrest. Fix it.",
                    $"{victims} bodies. Every hour you lose costs a life.",
                },
                new[]
                {
                    $"{victims} dead. I'm sorry to lean on you like this, but I have to.",
                    $"{victims} bodies. I know you're giving it everything. We need an arrest.",
                },
                new[]
                {
                    $"{victims} dead. The commissioner calls every hour and I have nothing left to tell them.",
                    $"{victims} bodies. I can't take another one. Please.",
                },
                new[]
                {
                    $"{victims} dead. The commissioner wants a written explanation from me. I'll want one from you.",
                    $"{victims} victims and no arrest. This is now being reviewed above my head.",
                },
                new[]
                {
                    $"{victims} dead. My sense of humour has gone on leave. Bring me an arrest and it might come back.",
                    $"{victims} bodies and no arrest. Even I'm not smiling. Get me a name.",
                }),
            _ => null,
        };
    }
}
