/*
 * Handles the captain's side of phone conversations: dialogue lines whose replies are worked out
 * at the moment they are said, calls that ring the player about call-outs, and an operator who
 * picks up when the player dials the division or the captain's home. Owned preset names sit in
 * Ours and answer functions in Acting; the Guard prefix on DialogController.ExecuteDialog uses
 * both to force success and write the computed reply into DDS blocks before the game shows it.
 * Tick drives the player-dialled call stored in _dialled: it scans active calls, waits while the
 * division line rings, puts an operator on with a greeting built by LineGreeting, and hangs that
 * operator up when the call ends. Register must run before LineGreeting can return anything, and
 * Reset drops the pending fetch and dialled call.
 */
using BepInEx.Core.Logging.Interpolation;
using CitizenContact;
using DetectiveRoutine.Dialog;
using HarmonyLib;
using SOD.Common;
using SOD.Common.Helpers.DialogObjects;
using SOD.Common.Lib;
using UnityEngine;
using Dialogs = SOD.Common.Lib.Dialogs;

namespace DetectiveRoutine.Model;

/// <summary>
/// The captain on the phone: the captain's answers in the dialogue menu, the
/// calls he rings the player with, and the switchboard that picks up when the
/// player dials the division or the captain's home.
/// </summary>
public static partial class CaptainCalls
{
    /// <summary>Preset name to the line, the answer it gives and its log tag.</summary>
    private static readonly Dictionary<string, (DialogObject Line, Func<Citizen, string> Act, string Tag)> Acting = new();

    /// <summary>Preset names this module owns: the guard forces them to succeed.</summary>
    private static readonly HashSet<string> Ours = new();

    /// <summary>Lines registered without an answer; the dead-preset probe watches their presets.</summary>
    public static readonly List<DialogObject> Lines = new();

    /// <summary>
    /// Guard uses this reply when the answer function throws or returns null or whitespace, so the
    /// player never sees an empty reply.
    /// </summary>
    private const string FallbackAnswer = "Sorry, detective, I didn't catch that.";

    /// <summary>
    /// Built by Register; until then LineGreeting returns null and Answer greets with whatever the
    /// call already had.
    /// </summary>
    private static DialogObject _lineGreeting;
    /// <summary>
    /// Pending plan set by Fetch when the captain is fetched or put through; a later Fetch replaces
    /// it and Reset clears it.
    /// </summary>
    private static FetchPlan _fetch;
    /// <summary>
    /// The player's outgoing call being followed; null when none, and set back to null when the
    /// call ends, on an exception, or on Reset.
    /// </summary>
    private static Dialled _dialled;
    /// <summary>
    /// Unscaled time before which FindDialled is not run again, so active calls are scanned at most
    /// every 0.25 s while no call is being followed.
    /// </summary>
    private static float _nextDialScan;

    /// <summary>The block ids collected for one answer.</summary>
    private struct Base
    {
        /// <summary>
        /// Kept free of duplicates by AddId, so each block is written once.
        /// </summary>
        public List<string> blocks;
    }

    /// <summary>Adds a block id once, ignoring case and empty ids.</summary>
    private static void AddId(string id, ref Base a)
    {
        if (string.IsNullOrEmpty(id)) return;
        // Linear scan with a case-insensitive ordinal compare: "Reply1" and "reply1" count as one
        // id.
        foreach (string have in a.blocks) if (string.Equals(have, id, StringComparison.OrdinalIgnoreCase)) return;
        a.blocks.Add(id);
    }

    /// <summary>
    /// Null when there is no employing division or it has no director; all the callers below treat
    /// null as "no captain".
    /// </summary>
    public static Human CaptainHuman() => Employment.Division?.director;

    public static bool IsCaptain(Human who)
    {
        var captain = CaptainHuman();
        // Compares the Pointer properties, not the references, so two interop wrappers of the same
        // native person still match.
        return who != null && captain != null && who.Pointer == captain.Pointer;
    }

    public static bool IsColleague(Human who)
    {
        var division = Employment.Division;
        var employer = who?.job?.employer;
        // False for the player, for anyone outside the division, when there is no division, and
        // for the captain himself.
        return who != null && !who.isPlayer && division != null && employer != null
               && employer.Pointer == division.Pointer && !IsCaptain(who);
    }

    private static string CaptainTitle()
    {
        var captain = CaptainHuman();
        // Gives "Captain " plus the surname, or "The captain" when there is none, so sentences
        // read correctly either way.
        return captain != null ? "Captain " + captain.GetSurName() : "The captain";
    }

    public static void Register()
    {
        // NeverShown keeps this line out of the menu; it serves only as the phone greeting whose
        // text LineGreeting rewrites on each use.
        _lineGreeting = Dialogs.Builder("dr_phone_line_greeting")
            .SetText("Hello?")
            .SetDialogLogic(new NeverShown())
            .AddResponse("Hello?", true, false)
            .CreateAndRegister();
        // TrackPassive puts it in Ours so the guard forces it to succeed; with no Acting entry,
        // the guard never overwrites its text.
        TrackPassive(_lineGreeting);

        // A call the mod lost track of still gets the call-out greeting.
        Phone.AddLostCallAnswer(() =>
        {
            // Returns null when no call-out is open; otherwise marks that call-out answered before
            // giving its greeting, just as an answered call from Start would.
            var earlier = CallOuts.Open();
            if (earlier == null) return null;
            CallOuts.OnPhoneAnswered(earlier);
            Plugin.Log.LogInfo($"[phone] you picked up a call the mod had lost track of: told you about {earlier.Place}");
            return GreetingText(Kind.CallOut, earlier);
        });
    }

    /// <summary>The line greeting with its answer set to the text; null if the line was not built.</summary>
    internal static DialogPreset LineGreeting(string text)
    {
        if (_lineGreeting?.Preset == null) return null;
        // The greeting is shared, so every call rewrites its first reply block and the latest text
        // wins.
        SetAnswer(_lineGreeting, text);
        return _lineGreeting.Preset;
    }

    /// <summary>Registers a line whose answer is worked out when it is said.</summary>
    public static void Track(DialogObject line, Func<Citizen, string> act, string tag = "[phone]")
    {
        string preset = line.Preset?.name;
        // A line with no preset name is skipped silently; registering the same preset again
        // replaces the earlier entry.
        if (string.IsNullOrEmpty(preset)) return;
        Acting[preset] = (line, act, tag);
        Ours.Add(preset);
    }

    private static void TrackPassive(DialogObject line)
    {
        string preset = line.Preset?.name;
        if (!string.IsNullOrEmpty(preset)) Ours.Add(preset);
        // The dead-preset probe tracks native preset pointers, so it gets its own copy besides the
        // name in Ours.
        if (line.Preset != null) DeadPresetProbe.Ours.Add(line.Preset.Pointer);
        Lines.Add(line);
    }

    /// <summary>Write the text to the line's first reply block.</summary>
    private static void SetAnswer(DialogObject line, string text)
    {
        // A line with no responses gets no text written.
        if (line.Responses.Count == 0) return;
        DdsStrings.AddOrUpdate("dds.blocks", line.Responses[0].BlockId, text);
    }

    /// <summary>
    /// Write the text to every reply block a line can show, and list them: the
    /// line's own response blocks and the blocks of every successful reply's message.
    /// </summary>
    private static List<string> WriteAnswer(DialogObject line, string name, string tag, string text)
    {
        // Starts with the line's own response block ids; preset responses that are successful and
        // name a DDS message then add every block of that message.
        var a = new Base { blocks = new List<string>() };
        foreach (var r in line.Responses) AddId(r.BlockId, ref a);
        try
        {
            var responses = line.Preset?.responses;
            var dds = Toolbox.Instance?.allDDSMessages;
            if (responses != null && dds != null)
                for (int i = 0; i < responses.Count; i++)
                {
                    var r = responses[i];
                    // Failed replies and replies without a message id are skipped, so only text
                    // the player can see on success is overwritten.
                    if (r == null || !r.isSuccessful || string.IsNullOrEmpty(r.ddsMessageID)) continue;
                    if (!dds.TryGetValue(r.ddsMessageID, out var msg) || msg?.blocks == null) continue;
                    for (int b = 0; b < msg.blocks.Count; b++) AddId(msg.blocks[b]?.blockID, ref a);
                }
        }
        catch (Exception e)
        {
            // If listing fails partway, the ids gathered so far are still written below.
            Plugin.Log.LogWarning($"{tag} \"{name}\": could not list the reply blocks: {e.Message}");
        }
        // Every collected block gets the same text, whichever one the game ends up showing.
        foreach (string id in a.blocks) DdsStrings.AddOrUpdate("dds.blocks", id, text);
        return a.blocks;
    }

    /// <summary>
    /// Used in logs: a human actor's citizen name, else the interactable's name, else "nobody".
    /// </summary>
    private static string Who(Interactable i) => i?.isActor?.TryCast<Human>()?.GetCitizenName() ?? i?.name ?? "nobody";

    /// <summary>The citizen the player is talking to, if any.</summary>
    private static Citizen Remote() => InteractionController.Instance?.talkingTo?.isActor?.TryCast<Citizen>();

    // ------------------------------------------------------------------ tags ---

    public static bool OnDivisionLine()
    {
        // True only while the player's own call to a division line is connected; a ringing or
        // ended call, or a call someone else placed, gives false.
        var call = Player.Instance?.activeCall;
        return call != null && call.state == TelephoneController.CallState.started
               && call.callerNS != null && call.callerNS.isPlayer && PhoneBook.IsDivisionLine(call.toNS);
    }

    public static string PutThroughText()
    {
        var captain = CaptainHuman();
        return captain != null ? $"Can you put me through to Captain {captain.GetSurName()}?" : "Can you put me through to the captain?";
    }

    // ---------------------------------------------------------- put through ---

    /// <summary>
    /// The answer to asking for the captain: fetched or put through when he can
    /// be reached, otherwise why not, and his home number when there is one.
    /// </summary>
    public static string PutCaptainOn(Citizen answerer)
    {
        // Checked in order: no captain, captain out on an arrest, fetch or put-through, and only
        // then the out-of-office answers.
        var captain = CaptainHuman();
        if (captain == null)
        {
            Plugin.Log.LogInfo($"[phone] put-through failed: {answerer.GetCitizenName()} has no captain to put you through to");
            return "We don't have a captain right now. Try again tomorrow.";
        }
        var out_on = Arrests.CaptainOutOn();
        if (out_on != null)
        {
            Plugin.Log.LogInfo($"[phone] put-through failed: the captain is out on the arrest of {out_on.TargetName}");
            return $"{CaptainTitle()} is out on an arrest. Try again later.";
        }

        // Fetch also stores _fetch when it returns Fetch or PutThrough; None falls through to the
        // "out" answers.
        switch (Fetch(answerer, captain))
        {
            case FetchKind.Fetch: return $"Hold on, I'll get {CaptainTitle()}.";
            case FetchKind.PutThrough: return $"One moment, putting you through to {CaptainTitle()}.";
        }

        var home = PhoneBook.CaptainHomePhone();
        string where = captain.currentGameLocation?.name ?? "?";
        if (home == null)
        {
            Plugin.Log.LogInfo($"[phone] put-through failed: the captain is out (at {where}), no home phone to give");
            return $"{CaptainTitle()} is out. Try again tomorrow.";
        }
        // Adds the captain's home through PhoneBook before the reply reads out its number.
        PhoneBook.AddCaptainHome(true);
        Plugin.Log.LogInfo($"[phone] put-through failed: the captain is out (at {where}); {answerer.GetCitizenName()} gave you the home number");
        return $"{CaptainTitle()} is out. Try at home: {PhoneBook.NumberText(home)}.";
    }

    // ------------------------------------------------------------ assignment ---

    /// <summary>
    /// Books the next free extra shift, sends the captain's memo about it and
    /// answers with how the captain took it.
    /// </summary>
    public static string ExtraShift()
    {
        // AddExtra returns null when no slot is free; the impatience level only picks the tone (2,
        // 1, or anything else).
        var shift = Shifts.AddExtra(SessionData.Instance.gameTime);
        int lvl = Impatience.Level();
        if (shift == null)
        {
            Plugin.Log.LogInfo("[phone] extra shift: no slot in the next 7 days");
            return lvl switch
            {
                2 => "Believe me, I'd take every hour you've got, but the roster's full for the week. Spend the time on this killer.",
                1 => "Not this week. The roster's full. Put the hours into the case instead.",
                _ => "Nothing this week, the roster's full. Ask me again in a few days.",
            };
        }

        // Reads as "day, start to end", using the Shifts day and clock formats for the booked
        // slot.
        string when = $"{Shifts.Day(shift.Start)}, {Shifts.Clock(shift.Start)} to {Shifts.Clock(shift.End)}";
        // isRemote tells whether the shift was agreed over the phone or face to face, and the memo
        // wording follows.
        string situation = (InteractionController.Instance?.isRemote ?? false) ? "as agreed on the phone" : "as we agreed";
        // Six sets of wording go to CaptainVoice.Pick, which chooses the memo text;
        // |receiver.casualname| is left for the game's text system to fill in.
        Captain.Memo("Extra shift", CaptainVoice.Pick(new[]
        {
            $"|receiver.casualname|, {situation}: you have an extra shift on {when}. " +
            "Sign in at a division cruncher like any other shift, and file the shift report after.",
        }, new[] { $"|receiver.casualname|, {situation}: extra shift, {when}. Sign in at a division cruncher. Shift report after." },
        new[]
        {
            $"|receiver.casualname|, {situation}: you have an extra shift on {when}. Thanks for stepping up. " +
            "Sign in at a division cruncher like any other shift, and file the shift report after.",
        }, new[]
        {
            $"|receiver.casualname|, {situation}: extra shift on {when}. Thank you, I really need the hands. " +
            "Sign in at a division cruncher like any other shift, and don't forget the shift report after.",
        }, new[]
        {
            $"|receiver.casualname|, confirming, {situation}: an extra shift on {when}. " +
            "Sign in at a division cruncher as for any shift, and file the shift report afterwards.",
        }, new[]
        {
            $"|receiver.casualname|, {situation}: you have an extra shift on {when}. You volunteered, of your own free will; " +
            $"I've written that down in case you try to deny it later. Sign in at a division cruncher like any other shift, and file the shift report after.",
            $"|receiver.casualname|, {situation}: extra shift on {when}. Your evening plans have been informed; they're taking it well. " +
            "Sign in at a division cruncher like any other shift, and file the shift report after.",
        }));

        GameMessage.Broadcast("Extra shift: " + when + ".");
        return lvl switch
        {
            2 => "With a killer loose? I'll take every pair of hands I can get. " + when + ". Don't be late.",
            1 => "Good, we need the hands. " + when + ". I'll vmail you the details.",
            _ => "I can use you on " + when + ". I'll vmail you the details.",
        };
    }

    /// <summary>Asks the lab to hurry the print search and answers with when to expect it.</summary>
    public static string HurryLab()
    {
        // Hurry's result decides the reply: 0 means no print search is pending, negative means it
        // was already hurried, positive goes on to quote a time.
        int left = PrintSearch.Hurry(SessionData.Instance.gameTime);
        int lvl = Impatience.Level();
        if (left == 0) return "The lab has nothing of yours. Send them a print first.";
        if (left < 0)
            return lvl switch
            {
                2 => "I already lit a fire under them. Any more and they'll start making mistakes.",
                _ => "I already called them about it once. They're going as fast as they can.",
            };

        float when = PrintSearch.NextReady();
        // A negative NextReady means there is no time to quote, so the tail is left off.
        string tail = when < 0 ? "" : " Expect it around " + Shifts.Clock(when) + ".";
        return lvl switch
        {
            2 => "Done. I told them this killer comes before everything else." + tail,
            1 => "I'll lean on them. With these bodies piling up they'll understand." + tail,
            _ => "I'll ask them, but the lab has its own queue. Don't make a habit of it." + tail,
        };
    }

    // ------------------------------------------------------------ callers ---

    private enum Kind { CallOut, LineCheck }

    /// <summary>Ring the player about a call-out. Returns whether the call is ringing.</summary>
    public static bool RingCallOut(CallOuts.CallOut call) => Start(Kind.CallOut, call);

    public static void Reset()
    {
        // Only forgets state; no call is hung up and no receiver is cleared here.
        _fetch = null;
        _dialled = null;
    }

    private static bool Start(Kind kind, CallOuts.CallOut callOut)
    {
        var captain = CaptainHuman();
        // Without a captain nothing rings; the reason is logged only with debug logging on.
        if (captain == null) { if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo("[phone] no call: no captain"); return false; }

        var known = Phone.KnownPlaces();
        var office = PhoneBook.Office();
        // The office is added to the places the player may be reached at, alongside the ones Phone
        // already knows.
        if (office != null) known.Add(new PhonePlace(office, "the office", true));
        // The answered callback marks the call-out answered; the missed callback sends a memo with
        // the miss reason, or "nobody picked up". Both do nothing for a line check.
        var call = Phone.Ring(captain, known,
            _ => GreetingText(kind, callOut),
            kind == Kind.CallOut ? "call-out to " + callOut?.Place : "line check",
            _ => { if (callOut != null) CallOuts.OnPhoneAnswered(callOut); },
            c => { if (callOut != null) CallOuts.Memo(callOut, c.Missed ?? "nobody picked up"); },
            Mathf.Max(0.02f, Plugin.Cfg.RingHours.Value),
            CaptainPhone(captain));
        // Null from Ring means the call could not be placed.
        return call != null;
    }

    /// <summary>
    /// The phone the captain calls from: home when he is there, else the office,
    /// else the switchboard, else home; never a phone where the player stands.
    /// </summary>
    private static Telephone CaptainPhone(Human captain)
    {
        var here = Player.Instance?.currentGameLocation;
        // The home phone is tried first only while the captain is home.
        var homePhone = captain.isHome ? TheirPhone(captain.home, here) : null;
        var exchange = PhoneBook.Switchboard();
        // The switchboard is dropped when the player stands at its location, so the captain never
        // rings a phone the player is next to.
        if (exchange != null && here != null && exchange.location != null && exchange.location.Pointer == here.Pointer) exchange = null;
        // Example: captain out and player at the office: office skipped, then the switchboard if
        // it is elsewhere, else the home phone.
        return homePhone ?? TheirPhone(PhoneBook.Office(), here) ?? exchange ?? TheirPhone(captain.home, here);
    }

    /// <summary>The first numbered phone at a location, unless the player is standing there.</summary>
    private static Telephone TheirPhone(NewGameLocation location, NewGameLocation here)
    {
        // Only phones with a number above zero count; the first one found is used.
        if (location?.telephones == null) return null;
        if (here != null && location.Pointer == here.Pointer) return null;
        foreach (var phone in location.telephones)
            if (phone != null && phone.number > 0) return phone;
        return null;
    }

    private static string GreetingText(Kind kind, CallOuts.CallOut c)
    {
        // A line check, or a call-out greeting with no call-out, gets the same fixed text.
        if (kind == Kind.LineCheck || c == null) return "Just checking this line works, detective. Carry on.";

        // Clamped at zero so a passed deadline reads as 0 hours; "0.#" prints 2 as "2" and 1.46 as
        // "1.5".
        float left = Mathf.Max(0f, c.Deadline - SessionData.Instance.gameTime);
        // Priority: on shift, then early in the day, then end of shift, then the plain deadline
        // with hours left.
        string instructions = c.OnShift
            ? "You're on shift, so drop what you're doing and get there by " + Shifts.Clock(c.Deadline) + "."
            : CallOuts.IsEarly(c)
                ? "Sorry for the lousy start to your day. Don't come to the station, go straight there by " + Shifts.Clock(c.Deadline) +
                  ": that counts as signing in, and the scene report is your shift report today."
            : CallOuts.EndOfShift(c)
                ? "I know you're nearly done for the day, but I need you on the scene by " + Shifts.Clock(c.Deadline) + ". It's paid as a call-out."
            : $"I need you on the scene by {Shifts.Clock(c.Deadline)}, that's {left:0.#} hours.";

        string me = Player.Instance?.GetSurName();
        // Falls back to "Detective" when the player has no surname.
        string dear = me is { Length: > 0 } ? me : "Detective";

        var fallen = FallenColleague.ById(c.ColleagueId);
        // A fallen colleague gets its own lead and ignores the impatience level.
        if (fallen != null)
            return $"{dear}, captain here. {FallenColleague.PhoneLead(fallen, c.Place)} {instructions} Check in with {CallOuts.Guard(c)}. " +
                   $"I want whoever did this found.";

        var other = FallenColleague.OtherOfficer(CallOuts.FindMurder(c.MurderId));
        // When another officer is involved, their name and employer come before the instructions.
        if (other != null) instructions = $"It's {other.Value.Item1.GetCitizenName()}, an officer with {other.Value.Item2.name}. " + instructions;

        return Impatience.Level() switch
        {
            2 => $"{dear}, it's the captain. Another one, at {c.Place}. {instructions} Get there and find me something, " +
                 $"before the papers find it first.",
            1 => $"{dear}, captain here. We have another body, at {c.Place}. {instructions} Check in with {CallOuts.Guard(c)}. " +
                 $"This killer isn't waiting for us.",
            _ => $"{dear}, captain here. We have a body at {c.Place}. {instructions} Check in with {CallOuts.Guard(c)}, " +
                 $"and get the scene report to me fast.",
        };
    }

    // ---------------------------------------------------------------- ringing ---

    public static void Tick()
    {
        try
        {
            // A throw here is only logged, so it never propagates out of Tick.
            TickFetch();
            TickDialled();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[phone] tick: {e.Message}");
        }
    }

    public static void Debug()
    {
        if (!Employment.Employed)
        {
            Plugin.Log.LogInfo("[phone] debug: you're not on the force");
            return;
        }
        // CallOuts.Debug(true) returning true means it handled the request; otherwise a line check
        // rings instead.
        if (CallOuts.Debug(true)) return;
        Plugin.Log.LogInfo(Start(Kind.LineCheck, null) ? "[phone] debug: line check ringing" : "[phone] debug: could not ring you");
    }

    // ------------------------------------------------------------- the fetch ---

    private enum FetchKind { None, Fetch, PutThrough }

    private sealed class FetchPlan { public TelephoneController.PhoneCall Call; public Human Captain; public float At; }

    /// <summary>
    /// Plans fetching the captain when he is where the called phone is, or putting
    /// the call through when he is in City Hall.
    /// </summary>
    private static FetchKind Fetch(Citizen answerer, Human captain)
    {
        var call = Player.Instance?.activeCall;
        var phone = call?.toNS;
        // Needs a connected call to a phone with a known location; anything else gives None and no
        // plan.
        if (call == null || phone?.location == null || call.state != TelephoneController.CallState.started) return FetchKind.None;
        if (captain.isDead) return FetchKind.None;                       // nobody to get

        var captainAt = captain.currentGameLocation;
        FetchKind kind;
        // Same location as the phone means someone walks over to get him; City Hall elsewhere
        // means the call is put through.
        if (captainAt != null && captainAt.Pointer == phone.location.Pointer) kind = FetchKind.Fetch;
        else if (InCityHall(captain, phone)) kind = FetchKind.PutThrough;
        else return FetchKind.None;

        // The plan is due 3 unscaled seconds from now, so game speed does not change the wait.
        _fetch = new FetchPlan { Call = call, Captain = captain, At = Time.unscaledTime + 3f };
        Plugin.Log.LogInfo($"[phone] {answerer.GetCitizenName()} is {(kind == FetchKind.Fetch ? "getting" : "putting you through to")} {captain.GetCitizenName()}");
        return kind;
    }

    // ------------------------------------------------------- the player dials ---

    private enum DialledKind { Division, CaptainHome }

    /// <summary>
    /// State for one dialled call: Tried makes the operator answer at most once, Ours is who was
    /// put on the line, and RingingSince stays -1 until ringing is first seen.
    /// </summary>
    private sealed class Dialled
    {
        public TelephoneController.PhoneCall Call;
        public Telephone Phone;
        public DialledKind Kind;
        public bool Tried;
        public Human Ours;
        public bool StartLogged;
        public string Label = "";
        public float RingingSince = -1f;
    }

    private static void TickDialled()
    {
        try
        {
            TickDialledUnsafe();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[phone] dialled call: {e.Message}");
            // Any exception drops the followed call, so the next tick starts afresh with a scan.
            _dialled = null;
        }
    }

    private static void TickDialledUnsafe()
    {
        var d = _dialled;
        if (d == null)
        {
            if (Time.unscaledTime < _nextDialScan) return;
            _nextDialScan = Time.unscaledTime + 0.25f;
            d = _dialled = FindDialled();
            if (d == null) return;
        }

        var call = d.Call;
        var state = call.state;
        // Cleared before Finish so the next tick scans for a new call even if Finish fails.
        if (state == TelephoneController.CallState.ended)
        {
            _dialled = null;
            Finish(d);
            return;
        }
        if (state == TelephoneController.CallState.started)
        {
            // Logs the pick-up once and says whether the receiver is the operator put on by Answer
            // or someone else.
            if (d.StartLogged) return;
            d.StartLogged = true;
            Human receiver = call.recevierNS;
            bool ours = d.Ours != null && receiver != null && receiver.Pointer == d.Ours.Pointer;
            Plugin.Log.LogInfo("[phone] " + d.Label + " answered by " + (receiver?.GetCitizenName() ?? "nobody") + (ours ? " (switchboard)" : " (the game's own pick-up)"));
            return;
        }
        // Only an unanswered division call rings until the operator answers; the captain's home
        // line is left to the game.
        if (state != TelephoneController.CallState.ringing || d.Kind != DialledKind.Division || d.Tried) return;

        if (d.RingingSince < 0f) d.RingingSince = Time.unscaledTime;
        // Example: setting 4, ringing first seen at 10.0: the operator answers on the first tick
        // at or after 14.0. A negative setting counts as 0.
        if (Time.unscaledTime - d.RingingSince < Mathf.Max(0f, Plugin.Cfg.SwitchboardAnswerSeconds.Value)) return;
        d.Tried = true;
        Answer(d);
    }

    /// <summary>The player's own call to the division line or the captain's home, if one is active.</summary>
    private static Dialled FindDialled()
    {
        var calls = TelephoneController.Instance?.activeCalls;
        // Nothing is followed while the player is not employed.
        if (calls == null || calls.Count == 0 || !Employment.Employed) return null;

        var home = PhoneBook.CaptainHomePhone();
        for (int i = 0; i < calls.Count; i++)
        {
            var call = calls[i];
            // Only the player's own live calls to a known phone are considered.
            if (call == null || call.state == TelephoneController.CallState.ended || call.callerNS == null
                || !call.callerNS.isPlayer || call.toNS == null) continue;

            var phone = call.toNS;
            Dialled found = null;
            // The division label depends on whether the line goes through the switchboard; only
            // the first matching call is followed.
            if (PhoneBook.IsDivisionLine(phone))
                found = new Dialled { Call = call, Phone = phone, Kind = DialledKind.Division, Label = PhoneBook.ViaSwitchboard() ? PhoneBook.SwitchboardLabel() : PhoneBook.OfficeLabel() };
            else if (home != null && phone.Pointer == home.Pointer)
                found = new Dialled { Call = call, Phone = phone, Kind = DialledKind.CaptainHome, Label = PhoneBook.CaptainLabel() };
            if (found == null) continue;

            Plugin.Log.LogInfo($"[phone] you dialled {found.Label}: {PhoneBook.NumberText(phone)}");
            // For a home call the captain's whereabouts are logged.
            if (found.Kind == DialledKind.CaptainHome) LogCaptainAtHome();
            return found;
        }
        return null;
    }

    private static void LogCaptainAtHome()
    {
        var captain = CaptainHuman();
        if (captain == null) return;
        Plugin.Log.LogInfo($"[phone] captain at home: {captain.isHome}, at {captain.currentGameLocation?.name ?? "?"}, can listen {captain.canListen}, dead {captain.isDead}");
    }

    /// <summary>The switchboard picks up a division call that has rung long enough.</summary>
    private static void Answer(Dialled d)
    {
        try
        {
            var call = d.Call;
            var phone = d.Phone;
            // Gives up if the call stopped ringing or someone has already answered.
            if (call.state != TelephoneController.CallState.ringing || phone.activeReceiver != null || call.recevierNS != null) return;

            var op = SwitchboardOperator(phone, out string role);
            if (op == null)
            {
                Plugin.Log.LogInfo("[phone] " + d.Label + ": nobody at the front desk and the captain isn't in City Hall, letting it ring");
                return;
            }
            // Stored so Finish can tell this operator from whoever else might be on the line.
            d.Ours = op;

            var captain = CaptainHuman();
            string text;
            // Anyone but the captain greets as the switchboard; with no captain the compare is
            // against IntPtr.Zero and so always takes this branch.
            if (op.Pointer != (captain?.Pointer ?? IntPtr.Zero))
                text = "City Hall switchboard. How can I direct your call?";
            else
            {
                string surname = op.GetSurName();
                // The captain answers with his surname, or his full name when the surname is
                // empty.
                text = (surname is { Length: > 0 } ? surname : op.GetCitizenName()) + " speaking.";
            }

            // The greeting goes on the call source so that the player's pick-up opens with it.
            var greeting = LineGreeting(text);
            if (greeting != null && call.source != null)
            {
                call.source.dialogGreeting = greeting;
                call.source.dialog = greeting.name;
            }
            phone.SetTelephoneAnswered(op);
            Plugin.Log.LogInfo($"[phone] the switchboard picks up: {op.GetCitizenName()} ({role})");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[phone] switchboard could not answer: {e.Message}");
        }
    }

    /// <summary>Who picks up a division phone: staff at the desk, other staff on shift, else the captain in City Hall.</summary>
    private static Human SwitchboardOperator(Telephone phone, out string role)
    {
        role = "";
        var office = PhoneBook.Office();
        // desk is true when the dialled phone is in the office itself.
        bool desk = office != null && phone.location != null && phone.location.Pointer == office.Pointer;

        // At the office its own current staff are checked; elsewhere the front desk's staff.
        var on = desk ? office.company?.currentStaff : FrontDesk()?.currentStaff;
        Human other = null;
        if (on != null) foreach (var o in on)
            {
                var h = o?.employee;
                // Skips the player, the dead and the captain.
                if (h == null || h.isPlayer || h.isDead || IsCaptain(h)) continue;
                // Away from the office, staff seen at their desk win at once; otherwise the first
                // eligible person is kept.
                if (!desk && DeskLogic.AtDesk(h.TryCast<Citizen>())) { role = "at the front desk"; return h; }
                other ??= h;
            }
        if (other != null) { role = desk ? "colleague on shift" : "front desk staff on shift"; return other; }

        var captain = CaptainHuman();
        // As a last resort the captain answers when he is alive and in City Hall.
        if (captain != null && !captain.isDead && InCityHall(captain, phone)) { role = "the captain, nobody at the desk"; return captain; }
        return null;
    }

    /// <summary>The player's call is over: hang up whoever the switchboard put on the line.</summary>
    private static void Finish(Dialled d)
    {
        try
        {
            // StartLogged false means the call never reached the connected state.
            if (!d.StartLogged) Plugin.Log.LogInfo($"[phone] your call to {d.Label} ended unanswered");
            else if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[phone] your call to {d.Label} is over");

            if (d.Ours == null) return;

            var phone = d.Phone;
            var receiver = phone.activeReceiver;
            if (receiver == null) return;
            var captain = CaptainHuman();
            // A receiver who is neither the operator nor the captain is left on the line.
            if (receiver.Pointer != d.Ours.Pointer && !(captain != null && receiver.Pointer == captain.Pointer)) return;

            // Clears the phone's receiver so the operator or captain is released.
            phone.SetTelephoneAnswered(null);
            if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[phone] switchboard hung up for {receiver.GetCitizenName()}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[phone] switchboard hang-up: {e.Message}");
        }
    }

    // -------------------------------------------------------------- the guard ---

    /// <summary>
    /// Forces the lines this module owns to succeed and, for lines with an
    /// answer, writes that answer into their reply blocks before they are shown.
    /// </summary>
    [HarmonyPatch(typeof(DialogController), nameof(DialogController.ExecuteDialog))]
    public static class Guard
    {
        /// <summary>
        /// 800 is Harmony's Priority.First, so this prefix runs ahead of lower-priority prefixes.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(800)]
        public static void Prefix(EvidenceWitness.DialogOption dialog, Interactable saysTo, ref DialogController.ForceSuccess forceSuccess)
        {
            try
            {
                string preset = dialog?.preset?.name;
                // Presets this module does not own pass through untouched.
                if (preset == null || !Ours.Contains(preset)) return;
                forceSuccess = DialogController.ForceSuccess.success;
                if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[dialog] said \"{preset}\" to {Who(saysTo)} (remote {InteractionController.Instance?.isRemote})");

                if (Acting.TryGetValue(preset, out var t))
                {
                    // Falls back to whoever the player is talking to when the target is not a
                    // citizen actor.
                    var remote = saysTo?.isActor?.TryCast<Citizen>() ?? Remote();
                    string answer = null;
                    // Answer functions that throw are logged in full, and the fallback reply is
                    // used instead.
                    try { answer = remote == null ? "Sorry, the line's bad. Call again." : t.Act(remote); }
                    catch (Exception e) { Plugin.Log.LogError($"{t.Tag} \"{preset}\": {e}"); }
                    if (string.IsNullOrWhiteSpace(answer)) answer = FallbackAnswer;

                    // Written before ExecuteDialog goes on, so the game shows this reply instead
                    // of the stored text.
                    var blocks = WriteAnswer(t.Line, preset, t.Tag, answer);
                    if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"{t.Tag} {Who(saysTo)} answers \"{preset}\": {answer} (written to block {string.Join(", ", blocks)})");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[phone] dialog guard: {e.Message}"); }
        }
    }

    /// <summary>Keeps the line greeting out of the menu; it is only used as a greeting.</summary>
    private sealed class NeverShown : IDialogLogic
    {
        /// <summary>
        /// Never listed in the menu; when it is run it always succeeds and does nothing more.
        /// </summary>
        public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef) => false;

        public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
            => DialogController.ForceSuccess.success;

        public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
        {
        }
    }
}
