using System.Linq;
using DetectiveRoutine.Dialog;
using DetectiveRoutine.Model;
using SOD.Common.Lib;

namespace DetectiveRoutine.Cruncher;

/// <summary>
/// Coffee from a colleague who cares.
///
/// When you grow drowsy over a report, a caring colleague nearby goes to fetch you a coffee and
/// puts it beside your cruncher a few minutes later, with a word. When you doze off and one walks
/// over, they let you sleep: the cup goes on the desk with a note. Either way the colleague
/// remembers it (Colleagues, CoffeeGiven). At most one coffee every GapHours.
/// </summary>
public static class Coffee
{
    /// <summary>Game hours between two coffees, whoever brings them.</summary>
    const float GapHours = 6f;
    /// <summary>Game hours a colleague takes to fetch the cup for a drowsy detective.</summary>
    const float FetchHours = 0.1f;
    /// <summary>Bringing it warms the colleague to you a little.</summary>
    const float Mood = 0.5f;
    /// <summary>
    /// The game's coffee to go, by preset name, first found wins. Without one, the note or the
    /// word comes alone.
    /// </summary>
    static readonly string[] CupNames = { "TakeawayCoffee", "Coffee" };

    static float _lastAt = -100f;                 // game time of the last coffee
    static int _bringer = -1; static float _bringAt = -1f;   // a colleague on the way with one

    /// <summary>A coffee may be offered: none on the way, and none in the last GapHours.</summary>
    public static bool Ready =>
        SessionData.Instance != null && _bringer < 0 && SessionData.Instance.gameTime - _lastAt >= GapHours;

    /// <summary>
    /// Kind by nature (agreeableness 0.6 or more) or a friend (mood 2 or more), never gruff, and
    /// not on bad terms with you.
    /// </summary>
    public static bool Caring(Human h)
    {
        if (h == null || h.isPlayer || TaskTalk.Gruff(h)) return false;
        float mood = Colleagues.MoodOf(h.humanID);
        return mood > -2f && (h.agreeableness >= 0.6f || mood >= 2f);
    }

    /// <summary>
    /// A dozing detective: the colleague is already at the desk and leaves the cup with a note.
    /// A drowsy one: the colleague goes to fetch it, and Tick brings it.
    /// </summary>
    public static void Bring(Human colleague, bool asleep)
    {
        if (colleague == null || SessionData.Instance == null) return;
        float now = SessionData.Instance.gameTime;
        _lastAt = now;
        if (asleep) { Give(colleague, true); return; }
        _bringer = colleague.humanID;
        _bringAt = now + FetchHours;
        Plugin.Log.LogInfo($"[coffee] {colleague.GetCitizenName()} saw you nodding off and went to get you a coffee");
    }

    public static void Tick()
    {
        if (_bringer < 0 || SessionData.Instance == null || SessionData.Instance.gameTime < _bringAt) return;
        int id = _bringer;
        // Cleared first, so each fetch is tried once, whatever happens below.
        _bringer = -1;
        var who = Arrests.HumanById(id);
        // Gone, asleep or out of the room by now, or you've left the cruncher: the cup never comes.
        if (who == null || !Remarks.Near(who) || Player.Instance?.computerInteractable == null)
        {
            Plugin.Log.LogInfo($"[coffee] {who?.GetCitizenName() ?? id.ToString()} came back with the coffee, but you weren't there");
            return;
        }
        // You may have dozed off while they were gone; then the cup comes with a note.
        Give(who, Doze.Asleep);
    }

    public static void Reset()
    {
        _lastAt = -100f;
        _bringer = -1;
        _bringAt = -1f;
    }

    /// <summary>Debug: the nearest thing to a caring colleague leaves a coffee and a note now.</summary>
    public static void DebugNow()
    {
        var division = Employment.Division;
        var who = DivisionCases.Officers(division).Prepend(division?.director)
            .Where(h => h != null && !h.isPlayer && !h.isDead)
            .OrderByDescending(Caring).FirstOrDefault();
        string message;
        if (who == null) message = "No colleague to bring you a coffee.";
        else if (Player.Instance?.computerInteractable == null) message = "Sit at your cruncher first.";
        else
        {
            _lastAt = SessionData.Instance?.gameTime ?? _lastAt;
            Give(who, true);
            message = $"{who.GetCitizenName()} left you a coffee and a note.";
        }
        Plugin.Log.LogInfo($"[coffee] debug: {message}");
        GameMessage.Broadcast(message);
    }

    /// <summary>The cup beside the cruncher, and a note when you're asleep or a word when you're not.</summary>
    static void Give(Human who, bool asleep)
    {
        var player = Player.Instance;
        var cup = Cup();
        // Marked as trash like the note, so the game clears the cup away in time.
        var placed = cup != null && player != null ? DeskSpot.Put(cup, who, who, player, "", true) : null;
        if (asleep) Note.Leave(who, NoteText(who));
        else Remarks.Say(who, Line(who), 0.25f, "coffee");
        Colleagues.Event(who.humanID, Colleagues.Kind.CoffeeGiven, Mood);
        Plugin.Log.LogInfo($"[coffee] {who.GetCitizenName()} brought you a coffee{(asleep ? " while you slept" : "")}" +
                           (placed != null ? $" (#{placed.id})" : ", no cup to put down"));
    }

    static InteractablePreset Cup()
    {
        var toolbox = Toolbox.Instance;
        if (toolbox == null) return null;
        // A name the game doesn't know gives null, and the next one is tried.
        return CupNames.Select(name => toolbox.GetInteractablePreset(name)).FirstOrDefault(p => p != null);
    }

    // Caring colleagues are never gruff, so three voices are enough.
    static string NoteText(Human who)
        => TaskTalk.Nervous(who) ? TaskTalk.One(
                "You looked so tired, I didn't want to wake you. There's a coffee by your keyboard.",
                "Sorry, I didn't want to wake you. Coffee's on the desk. I hope that's okay.")
            : TaskTalk.Chatty(who) ? TaskTalk.One(
                "Sleeping beauty! Coffee's by the keyboard. Drink it before the captain sees you.",
                "You snore, did you know? Coffee's on your desk. You're welcome.")
            : TaskTalk.One(
                "You were out cold, so I let you sleep. Coffee's on your desk.",
                "Didn't want to wake you. There's a coffee for when you're up.");

    static string Line(Human who)
        => TaskTalk.Nervous(who) ? TaskTalk.One("You looked like you were fading. I brought you a coffee. Is that okay?",
                "Here, coffee. You look exhausted.")
            : TaskTalk.Chatty(who) ? TaskTalk.One("Fuel for the report! You looked like you needed it.",
                "Coffee delivery! Don't fall asleep on me now.")
            : TaskTalk.One("Here. You look like you could use a coffee.", "Brought you a coffee. Stay awake.");
}
