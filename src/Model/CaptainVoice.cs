using System.Collections.Generic;

namespace DetectiveRoutine.Model;

/// <summary>
/// This Division's Captain as the writers hear him. A Captain writes the way he
/// thinks, so where a letter differs per <see cref="Voice"/>, this is the voice
/// that picks it, read from the Captain's personality.
///
/// The Captain is the Division's <see cref="Division.director"/>. When there is
/// none, the voice is <see cref="Voice.Neutral"/> and the lines play as the game
/// wrote them.
/// </summary>
public static class CaptainVoice
{
    /// <summary>
    /// One shared generator for all picks; successive picks of the same list can repeat a line.
    /// </summary>
    private static readonly System.Random Dice = new();
    /// <summary>
    /// Holds the humanIDs already logged, so each Captain's voice reaches the debug log at most
    /// once per session.
    /// </summary>
    private static readonly HashSet<int> Logged = new();

    /// <summary>The Division's current Captain; <see cref="Voice.Neutral"/> when there is none.</summary>
    public static Voice Current() => Of(Employment.Division?.director);

    /// <summary>Who a given Human is worth as the writer of the Division's lines.</summary>
    public static Voice Of(Human captain)
    {
        // No Captain means no voice; the letter's own wording stands.
        if (captain == null) return Voice.Neutral;

        // Traits are clamped to 0..1 so each weighted blend below also stays within 0..1.
        var agree = Clamp(captain.agreeableness);
        var humility = Clamp(captain.humility);
        var emotion = Clamp(captain.emotionality);
        var conscientiousness = Clamp(captain.conscientiousness);
        var extraversion = Clamp(captain.extraversion);
        var creativity = Clamp(captain.creativity);

        // Low agreeableness and low humility together is the blunt, domineering
        // writer. Neither alone is quite it.
        var stern = (1f - agree) * .7f + (1f - humility) * .3f;

        // The wryest writer: outgoing, inventive and not too strict with himself.
        var wry = .5f * extraversion + .3f * creativity + .2f * (1f - conscientiousness);

        // Neutral stays the answer unless some axis reaches its threshold.
        var voice = Voice.Neutral;
        var best = 0f;
        void Try(Voice v, float excess)
        {
            // The first axis to reach its threshold takes the voice even at an excess of zero.
            // After that, a later axis wins only with a strictly larger excess, so ties go to the
            // axis tried first.
            if (excess >= 0f && (voice == Voice.Neutral || excess > best)) { voice = v; best = excess; }
        }
        // Each axis keeps the voice only by the amount it really clears its
        // threshold; the largest excess wins.
        Try(Voice.Stern, stern - 0.65f);
        // For example, agreeableness 0.2 and humility 0.1 give harshness 0.8*0.7 + 0.9*0.3 = 0.83,
        // an excess of 0.18 for Stern. Warm then needs agreeableness of at least 0.65, which such
        // a Captain cannot have.
        Try(Voice.Warm, agree - 0.65f);

        // Raw emotionality alone.
        Try(Voice.Anxious, emotion - 0.7f);
        // Anxious and ByTheBook need 0.7, a higher bar than the 0.65 of Stern and Warm.
        Try(Voice.ByTheBook, conscientiousness - 0.7f);

        // Wit needs at least some agreeableness behind it.
        if (agree >= 0.35f) Try(Voice.Wry, wry - .55f);

        // Logged.Add runs only when debug logging is on, so turning it on later still logs each
        // Captain once.
        if (Plugin.Cfg.DebugLogging.Value && Logged.Add(captain.humanID))
            Plugin.Log.LogInfo($"[captain] {captain.GetCitizenName()} writes in a {voice} voice " +
                $"(agreeableness {agree:0.00}, humility {humility:0.00}, harshness {stern:0.00}, emotionality {emotion:0.00}, " +
                $"conscientiousness {conscientiousness:0.00}, extraversion {extraversion:0.00}, creativity {creativity:0.00}, wit {wry:0.00})");
        return voice;
    }

    /// <summary>
    /// Picks a letter line given this Captain's voice. Lists left out (and empty ones)
    /// fall back to <paramref name="neutral"/>, so writing a new voice costs nothing
    /// anywhere it does not sound different.
    /// </summary>
    public static string Pick(Voice voice, string[] neutral,
        string[]? stern = null, string[]? warm = null, string[]? anxious = null,
        string[]? byTheBook = null, string[]? wry = null)
    {
        // A null or empty list for the chosen voice falls back to the neutral list.
        string[]? chosen = voice switch
        {
            Voice.Stern => stern,
            Voice.Warm => warm,
            Voice.Anxious => anxious,
            Voice.ByTheBook => byTheBook,
            Voice.Wry => wry,
            _ => null
        } is { Length: > 0 } hit ? hit : neutral;
        // An empty neutral list yields an empty string rather than throwing.
        return chosen.Length > 0 ? chosen[Dice.Next(chosen.Length)] : "";
    }

    /// <summary>
    /// Same as above, with the voice read from the current Captain at the time of the call.
    /// </summary>
    public static string Pick(string[] neutral,
        string[]? stern = null, string[]? warm = null, string[]? anxious = null,
        string[]? byTheBook = null, string[]? wry = null)
        => Pick(Current(), neutral, stern, warm, anxious, byTheBook, wry);

    private static float Clamp(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
