/*
 * Keeps one relationship record per coworker, keyed by human id, and turns it into spoken lines.
 * Event adjusts a record's mood within -6..+6 and stores the latest fact with its game time.
 * Greeting and Passing each say that fact first if it is still pending, and Fresh marks it said so
 * it is delivered once. After that, Passing tries a remark about the present moment, and both fall
 * back to standing lines picked by mood tier and by the speaker's personality through By. Tick
 * throttles the work to once per half real second and calls Check, while Save and Load round-trip
 * the records with the rest of the save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DetectiveRoutine.Dialog;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>
///     How colleagues feel about you -- one mood per coworker, built entirely from things
///     you actually did or didn't do: finishing the shared cases, being late with them,
///     the case being handed back, arrests, the nap room.
///
///     Mood runs from -6 (hostile) to +6 (friend), 0 is nobody. EVERY change clears "said it",
///     and the event line is delivered the next time you meet while it's still fresh.
///
///     Nobody speaks to you from the far side of their desk: only coworkers standing in the
///     SAME room, awake, on their feet and not in a conversation are considered.
/// </summary>
public static partial class Colleagues
{
    /// <summary>
    /// The latest fact about a coworker; None means nothing is pending, and Fresh maps every other
    /// value to its own set of lines.
    /// </summary>
    public enum Kind
    {
        None,
        TaskDone,
        TaskLate,
        TaskReturned,
        TaskTaken,
        ArrestTogether,
        Injured,
        CoffeeGiven,
        WokeYou
    }

    /// <summary>
    /// Mood bands that choose the tone of greetings and passing remarks; TierOf sets the cut-offs.
    /// </summary>
    private enum Tier
    {
        Cool,
        Neutral,
        Warm
    }

    /// <summary>
    /// One coworker's record, stored in _rels under Id and saved as is; LastSaid turns true once
    /// Fresh has delivered the line for Last.
    /// </summary>
    public sealed class Rel
    {
        public int Id { get; set; }
        public float Mood { get; set; }
        public Kind Last { get; set; } = Kind.None;
        public bool LastSaid { get; set; }
        /// <summary>
        /// -1 until the first event reaches this coworker.
        /// </summary>
        public float LastAt { get; set; } = -1f;
        public float SpokeAt { get; set; } = -100f;  // game time -- when we last said anything to them
        public float GreetedAt { get; set; } = -100f; // game time -- when we last greeted them
    }

    private const float NearMeters = 2.5f;
    private const float PassChance = 0.35f;
    private const float PassHours = 3f;             // same chat at most this often with one person
    private const float GreetHours = 6f;            // and at most one greeting this often with one person
    private const float GreetGap = 0.5f;
    /// <summary>
    /// Fresh only speaks a fact whose age is between FreshAfter and FreshHours: an event at game
    /// time 10.0 can be said from 10.25 up to 34.0, and after that it is dropped unsaid.
    /// </summary>
    private const float FreshHours = 24f;
    /// <summary>
    /// Bounds for the clamp in Event.
    /// </summary>
    private const float MoodMin = -6f;
    private const float MoodMax = 6f;
    private const float FreshAfter = 0.25f;  // min game-time since the fact

    /// <summary>
    /// Not readonly because Load replaces the whole dictionary rather than filling it.
    /// </summary>
    private static Dictionary<int, Rel> _rels = new();
    private static readonly HashSet<int> _wasNear = new();  // coworkers standing near YOU last tick
    private static float _lastGreet = -100f;       // game time -- any greeting
    private static readonly System.Random Dice = new();
    /// <summary>
    /// Holds a native pointer value; Load resets it to zero.
    /// </summary>
    private static nint _room;
    private static float _nextCheck; // real seconds; greetings get a human pace

    /// <summary>
    /// The list is new, but its entries are the same Rel instances still held in _rels, so editing
    /// them after saving changes live state.
    /// </summary>
    public static List<Rel> Save()
    {
        return _rels.Values.ToList();
    }

    public static void Load(List<Rel>? rels)
    {
        // Duplicate ids collapse to the last one in list order, so two records with Id 7 keep the
        // later one; a null list gives an empty set.
        _rels = (rels ?? new List<Rel>()).GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.Last());
        // Per-tick proximity and room state is dropped, so nothing carries over from before the
        // load; nor does the last greeting's game time, which belongs to the other session.
        _wasNear.Clear();
        _room = IntPtr.Zero;
        _lastGreet = -100f;
    }

    public static void Reset()
    {
        // Clears every relationship by loading an empty set, which also resets the per-tick state.
        Load(null);
    }

    public static float MoodOf(int humanId)
    {
        // An unknown coworker reads as mood 0 without creating a record, unlike Of.
        return _rels.TryGetValue(humanId, out Rel? r) ? r.Mood : 0f;
    }

    private static Rel Of(int id)
    {
        // Creates a zero-mood record on first use, so an event about a new coworker needs no
        // setup.
        if (!_rels.TryGetValue(id, out Rel? r)) _rels[id] = r = new Rel { Id = id };
        return r;
    }

    public static void Event(int humanId, Kind kind, float mood)
    {
        // Ignores negative ids, calls made while no player exists, and events about the player
        // themself.
        if (humanId < 0 || Player.Instance == null || humanId == Player.Instance.humanID) return;

        Rel rel = Of(humanId);
        // Mood saturates rather than wrapping: 5 + 3 gives 6, and -5 - 2 gives -6.
        rel.Mood = Mathf.Clamp(rel.Mood + mood, MoodMin, MoodMax);
        rel.Last = kind;
        rel.LastAt = SessionData.Instance?.gameTime ?? 0f;
        // Only the latest fact is kept, so a new event replaces any older one that was never said
        // and makes it deliverable again.
        rel.LastSaid = false;
        // These two kinds also stamp SpokeAt with the event time, as if a line had been spoken
        // then.
        if (kind is Kind.CoffeeGiven or Kind.WokeYou) rel.SpokeAt = rel.LastAt;
        if (Plugin.Cfg.DebugLogging.Value)
        {
            // The name falls back to the id when the human can't be found; the delta is shown with
            // its sign, such as +1.5 or -2.
            Plugin.Log.LogInfo(
                $"[colleague] {Arrests.HumanById(humanId)?.GetCitizenName() ?? humanId.ToString()}: {kind} ({mood:+0.#;-0.#}), mood {rel.Mood:0.#}");
        }
    }

    /// <summary>Every half second: occasionally one colleague says hello in the office.</summary>
    public static void Tick()
    {
        // Uses unscaled real time, so the half-second pace doesn't change with the game's time
        // scale.
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 0.5f;

        try
        {
            Check();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[colleague] {ex.Message}");
            // After an exception nothing runs for 10 real seconds, because Tick returns early
            // until _nextCheck.
            _nextCheck = Time.unscaledTime + 10f; // something odd -- give the rest of the world a breather
        }
    }

    private static Tier TierOf(Rel r)
    {
        // Mood 2 is Warm, 1.9 is Neutral, and -2 is Cool; both cut-offs are inclusive.
        return r.Mood >= 2f ? Tier.Warm : r.Mood <= -2f ? Tier.Cool : Tier.Neutral;
    }

    private static string Name()
    {
        string? s = Player.Instance?.GetSurName();
        // Falls back to "Detective" when there is no player or the surname is blank.
        return string.IsNullOrWhiteSpace(s) ? "Detective" : s;
    }

    private static string By(Human h, string[] gruff, string[] nervous, string[] chatty, string[] plain)
    {
        // The personality checks run in a fixed order: gruff wins over nervous, nervous over
        // chatty, and plain is used only when none of them match.
        return TaskTalk.One(TaskTalk.Gruff(h) ? gruff :
            TaskTalk.Nervous(h) ? nervous :
            TaskTalk.Chatty(h) ? chatty : plain);
    }

    private static string Greeting(Human h, Rel r, float now)
    {
        // If a fact is waiting and unsaid, the greeting IS that fact.
        string? fresh = Fresh(r, now);
        // Fresh marks the fact as said, so the next greeting to this coworker falls through to the
        // time-of-day lines.
        if (fresh != null) return fresh;
        float hour = 0f;
        SessionData.WeekDay weekDay = default;
        int day = 0;
        SessionData.Month month = default;
        int year = 0;
        // Only hour is used here; the other ref arguments exist just to satisfy the call.
        SessionData.Instance.ParseTimeData(now, ref hour, ref weekDay, ref day, ref month, ref year);
        // Before 12 gives Morning, 12 up to 18 gives Afternoon, and 18 onward gives Evening, so
        // hour 17.9 reads Afternoon.
        string part = hour < 12f ? "Morning" : hour < 18f ? "Afternoon" : "Evening";
        string name = Name();
        switch (TierOf(r))
        {
            case Tier.Warm:
                return By(h,
                    new[] { $"{name}. Good, you're here.", $"{part}. Glad it's you and not someone useless." },
                    new[] { $"Oh, {part.ToLowerInvariant()}, {name}! Good to see you.", $"{name}! Oh, thank goodness, a friendly face." },
                    new[] { $"{part}, {name}! Good to have you in.", $"There they are! {part}, {name}!" },
                    new[] { $"{part}, {name}. Good to see you.", $"{part}. Glad you're in." });
            case Tier.Cool:
                return By(h,
                    new[] { $"{name}.", "Oh. You." },
                    new[] { $"Oh. {part}, {name}.", "...Hi." },
                    new[] { $"Oh, {part.ToLowerInvariant()}, {name}. Busy day, I'm sure.", $"{part}. Look who finally turned up." },
                    new[] { $"{name}.", $"{part}." });
            default:
                return By(h,
                    new[] { $"{name}.", $"{part}." },
                    new[] { $"Oh! {part}, {name}.", $"Hi, {name}." },
                    new[] { $"{part}, {name}! How's it going?", $"Hey, {name}! What's new?" },
                    new[] { $"{part}, {name}.", $"Hey, {name}." });
        }
    }

    // --- conversations with colleagues --------------------------------------------------

    /// <summary>
    ///     What we say when we walk past each other -- purely to kill the silence.
    /// </summary>
    private static string Passing(Human h, Rel r, float now)
    {
        // A fact that hasn't been said is always the best thing to talk about.
        string? fresh = Fresh(r, now);
        if (fresh != null) return fresh;
        // Something happening right now comes next; otherwise a standing remark.
        string? situation = Situation(h, r, now);
        // A null situation sends the remark on to the tier's standing lines.
        if (situation != null) return situation;
        switch (TierOf(r))
        {
            case Tier.Warm:
                return By(h,
                    new[] { "Need anything, just say.", "Not bad work lately. Don't let it go to your head." },
                    new[] { "If you need a hand with anything, I'm here.", "Thanks for everything lately, really." },
                    new[] { "Drinks after the shift? My treat.", "You'll never guess what came in this morning." },
                    new[] { "Good work lately.", "Let me know if you need anything." });
            case Tier.Cool:
                return By(h,
                    new[] { "Watch where you're going.", "Shouldn't you be working?" },
                    new[] { "Sorry, I'm... busy.", "Excuse me." },
                    new[] { "Oh, don't mind me. I'm only doing my job.", "Nice of you to stop by." },
                    new[] { "Excuse me.", "Detective." });
            default:
                return By(h,
                    new[] { "Mm.", "Busy." },
                    new[] { "Oh, sorry, didn't see you there.", "Long day, isn't it?" },
                    new[] { "Another one of those days, huh?", "Heard anything good?" },
                    new[] { "Detective.", "Busy day." });
        }
    }

    // --- what actually happened -- said the first chance, exactly once ------------------

    private static string? Fresh(Rel r, float now)
    {
        // Returns null when nothing is pending, the fact was already said, or it is outside the
        // freshness window; an event at 10.0 checked at 10.1 stays pending for later, while at
        // 40.0 it is too old.
        if (r.Last == Kind.None || r.LastSaid || now - r.LastAt > FreshHours || now - r.LastAt < FreshAfter) return null;
        Human? h = Arrests.HumanById(r.Id);
        // When the coworker can't be resolved no line is produced and LastSaid stays false, so a
        // later meeting can still deliver the fact.
        if (h == null) return null;
        string? line = r.Last switch
        {
            Kind.TaskDone => By(h,
                new[] { "Saw the case moved. Thanks.", "Your bit's done. Good." },
                new[] { "Thank you again for that, I mean it.", "You really saved me there. Thank you." },
                new[] { "My hero! That case finally moved.", "Thanks again! I owe you a coffee. Or three." },
                new[] { "Thanks again for the help with my case.", "Appreciate the help." }),
            Kind.TaskLate => By(h,
                new[] { "Still waiting on you, you know.", "My case isn't going to move itself." },
                new[] { "Um, about my case... any news?", "Sorry, I don't mean to nag, but..." },
                new[] { "So! Any progress on my thing? No pressure. Some pressure.", "Tick-tock, detective." },
                new[] { "Any news on my case?", "Still need that done, when you can." }),
            Kind.TaskReturned => By(h,
                new[] { "Got my case back, then. Great.", "Thanks for nothing." },
                new[] { "It's fine, really. I'll manage. Somehow.", "I'll... figure it out myself, I suppose." },
                new[] { "Ah well, the case is back on my desk. Like a boomerang.", "Too much on your plate? Happens." },
                new[] { "I've got my case back. Fine.", "I'll handle it myself, then." }),
            Kind.TaskTaken => By(h,
                new[] { "Captain gave my case back to me. Wonder why.", "Should've done it yourself, I suppose." },
                new[] { "The captain took it off you... I'm sure you were busy.", "It's back with me now. It's okay." },
                new[] { "Heard the captain pulled you off my case. Ouch.", "Don't worry, we've all had a week like that." },
                new[] { "My case is back with me now.", "The captain handed it back to me." }),
            Kind.ArrestTogether => By(h,
                new[] { "Good collar.", "Your warrant held up. Nice." },
                new[] { "That arrest... my hands are still shaking. But we got them.", "Glad that went alright." },
                new[] { "Did you hear how it went down? Textbook!", "Great arrest! Drinks are on someone." },
                new[] { "Good arrest.", "That one went well." }),
            Kind.Injured => By(h,
                new[] { "\"Unarmed,\" your warrant said.", "Next time, mark them armed. Some of us bleed." },
                new[] { "It still hurts... You said they weren't armed.", "I'm okay. Mostly. Please, next time..." },
                new[] { "Nice scar, right? Thanks to your little warrant.", "Doctor says I'll live. No thanks to the briefing." },
                new[] { "They were armed, you know.", "Check your warrants better next time." }),
            Kind.CoffeeGiven => By(h,
                new[] { "Drink the coffee next time. Before it goes cold.", "You snore, by the way." },
                new[] { "Did you get the coffee? I hope it was okay.", "Sorry if I woke you with the cup." },
                new[] { "How was the nap? The coffee was the good stuff.", "Our sleeping beauty, awake at last!" },
                new[] { "Feeling better after the nap?", "Did you find the coffee?" }),
            Kind.WokeYou => By(h,
                new[] { "Try sleeping at home.", "Awake now?" },
                new[] { "Sorry about waking you. The captain was around.", "Are you getting enough sleep?" },
                new[] { "You talk in your sleep, you know.", "Morning, sleepyhead!" },
                new[] { "Get some proper sleep.", "Awake now?" }),
            _ => null
        };
        // The fact is only marked said when a line was actually produced.
        if (line != null) r.LastSaid = true;
        return line;
    }

    // --- what's going on around you right now --------------------------------------------

    private static string? Situation(Human h, Rel r, float now)
    {
        // Nobody on the force wants to see you dropping.
        Player? p = Player.Instance;
        // At energy below 0.2 there is a one-in-two chance the tiredness remark wins over
        // everything below.
        if (p != null && p.energy < 0.2f && Dice.Next(2) == 0)
        {
            return By(h,
                new[] { "You look like hell.", "Go home before you fall over." },
                new[] { "Are you okay? You look exhausted.", "Maybe sit down for a minute?" },
                new[] { "Rough night? You look like one.", "Have you slept at all this week?" },
                new[] { "You look tired.", "Get some rest." });
        }

        float hour = 0f;
        SessionData.WeekDay weekDay = default;
        int day = 0;
        SessionData.Month month = default;
        int year = 0;
        SessionData.Instance.ParseTimeData(now, ref hour, ref weekDay, ref day, ref month, ref year);
        // Late night runs from 22:00 through 4:59, and even then a coin flip decides whether it is
        // mentioned.
        if (hour >= 22f || hour < 5f)
        {
            if (Dice.Next(2) == 0)
            {
                return By(h,
                    new[] { "Still here?", "Don't you have a home?" },
                    new[] { "It's so late... you're still working?", "This place is creepy at night." },
                    new[] { "Night owls club! Just the two of us.", "Burning the midnight oil?" },
                    new[] { "Late one.", "Working late too?" });
            }
        }

        // Only when ratings are enabled, and then only one time in three.
        if (Ratings.Enabled && Dice.Next(3) == 0)
        {
            float mine = Ratings.ScoreOf(Player.Instance?.humanID ?? -1);
            float theirs = Ratings.ScoreOf(h.humanID);
            // Needs a gap of at least 3 points: mine 4 and theirs 8 picks the behind lines, while
            // mine 8 and theirs 4 picks the ahead lines. A missing player is scored under id -1.
            if (MathF.Abs(mine - theirs) >= 3f)
            {
                return mine < theirs
                    ? By(h,
                        new[] { "Saw the standings. Pick it up.", "You're dragging the average down." },
                        new[] { "Don't worry about the standings, it's just numbers.", "Next week will be better, I'm sure." },
                        new[] { "Standings aren't everything! Well. They're something.", "Need tips? I'm right here." },
                        new[] { "Rough week on the standings.", "You'll catch up." })
                    : By(h,
                        new[] { "Top of the sheet. Don't get comfortable.", "Enjoy it while it lasts." },
                        new[] { "How do you do it? I can't keep up.", "You're doing so well on the standings..." },
                        new[] { "Teacher's pet! Kidding. Mostly.", "Saw the standings. Show-off!" },
                        new[] { "Saw the standings. Not bad.", "You're ahead of me this week." });
            }
        }

        // Null means nothing current is worth saying, so Passing uses a standing remark.
        return null;
    }
}
