using BepInEx.Logging;
using DetectiveRoutine.Dialog;
using HarmonyLib;
using SOD.Common;
using SOD.Common.Helpers.DialogObjects;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>Lines that put the captain on the other end of your phone.</summary>
public static partial class CaptainCalls
{
    /// <summary>What an acted line says when its act has nothing to say.</summary>
    private const string FallbackAnswer = "Sorry, detective, I didn't catch that.";

    /// <summary>The call that is ringing now.</summary>
    private static Ring _ring;

    /// <summary>The captain's opening line, the one your phone plays when you pick up.</summary>
    private static DialogObject _greeting;

    /// <summary>
    /// The switchboard's opening line. It has its own so a wrong number reads as the division's front
    /// door instead of the captain answering his own phone out loud.
    /// </summary>
    private static DialogObject _lineGreeting;

    /// <summary>A captain who is being fetched to the phone or put through.</summary>
    private static FetchPlan _fetch;

    /// <summary>
    /// Every line the mod acts, with what it does and who it is said to. Keyed by the preset's
    /// name, which is what DialogController.ExecuteDialog hands us (dialog.preset.name).
    /// </summary>
    private static readonly Dictionary<string, (DialogObject Line, Func<Citizen, string> Act, string Tag)> Acting = new Dictionary<string, (DialogObject Line, Func<Citizen, string> Act, string Tag)>();

    /// <summary>Element names of every game dialog this mod owns, tracked or not.</summary>
    private static readonly HashSet<string> Ours = new HashSet<string>();

    /// <summary>The passive lines registered here.</summary>
    public static readonly List<DialogObject> Lines = new List<DialogObject>();

    /// <summary>What you last dialled, kept so the call can be logged when it ends either way.</summary>
    private static Dialled _dialled;

    /// <summary>Throttle for the dial scan.</summary>
    private static float _nextDialScan;

    /// <summary>Who the division's captain is, or null when there is none.</summary>
    public static Human CaptainHuman() => Employment.Division?.director;

    /// <summary>Is this the division's captain.</summary>
    public static bool IsCaptain(Human who)
    {
        Human boss = CaptainHuman();
        // Humans are compared by native pointer, not by managed reference.
        return who != null && boss != null && who.Pointer == boss.Pointer;
    }

    /// <summary>Is this someone else on your division's staff - a colleague at the front desk.</summary>
    public static bool IsColleague(Human who)
    {
        Company division = Employment.Division;
        Company employer = who?.job?.employer;
        return who != null
            && !who.isPlayer
            && division != null
            && employer != null
            && employer.Pointer == division.Pointer
            && !IsCaptain(who);
    }

    /// <summary>The captain's surname, or a plain title when there is no captain to name.</summary>
    private static string CaptainTitle()
    {
        Human captain = CaptainHuman();
        return captain == null ? "The captain" : "Captain " + captain.GetSurName();
    }

    /// <summary>Registers a line the mod acts: when it is said, the act's answer is written to its reply.</summary>
    public static void Track(DialogObject line, Func<Citizen, string> act, string tag = "[phone]")
    {
        string name = line.Preset?.name;
        // A line with no preset name cannot be matched in Guard, so it is not registered at all.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // Registering the same name again replaces the earlier act.
        Acting[name] = (line, act, tag);
        Ours.Add(name);
    }

    /// <summary>Registers a line the mod owns but does not act.</summary>
    private static void TrackPassive(DialogObject line)
    {
        string name = line.Preset?.name;
        if (!string.IsNullOrEmpty(name))
        {
            Ours.Add(name);
        }

        if (line.Preset != null)
        {
            // Only passive lines are added to DeadPresetProbe.Ours.
            DeadPresetProbe.Ours.Add(line.Preset.Pointer);
        }

        Lines.Add(line);
    }

    /// <summary>Writes the text of a line's first reply.</summary>
    private static void SetAnswer(DialogObject line, string text)
    {
        // A line with no responses has no block to write to, so the text is dropped without a
        // word.
        if (line.Responses.Count == 0)
        {
            return;
        }

        Lib.DdsStrings.AddOrUpdate("dds.blocks", line.Responses[0].BlockId, text);
    }

    /// <summary>Registers the captain's dialog lines. Safe to call more than once.</summary>
    public static void Register()
    {
        // The builder always uses the same preset names, so calling this again rebuilds the lines
        // under those names. Lines still grows with each call.
        _greeting = Lib.Dialogs.Builder("dr_phone_captain_calls")
            .SetText("Hello?")
            .SetDialogLogic(new NeverShown())
            .AddResponse("...", true, true)
            .CreateAndRegister();
        TrackPassive(_greeting);

        // The switchboard answers as itself rather than with the captain's greeting.
        _lineGreeting = Lib.Dialogs.Builder("dr_phone_line_greeting")
            .SetText("Hello?")
            .SetDialogLogic(new NeverShown())
            .AddResponse("Hello?", true, false)
            .CreateAndRegister();
        TrackPassive(_lineGreeting);
    }

    /// <summary>
    /// Writes the switchboard's opening line and returns its preset, or null before the lines are registered.
    /// </summary>
    internal static DialogPreset LineGreeting(string text)
    {
        if (_lineGreeting?.Preset == null)
        {
            return null;
        }

        SetAnswer(_lineGreeting, text);
        return _lineGreeting.Preset;
    }

    /// <summary>Forgets any call in progress. Called when a new sentence begins.</summary>
    public static void Reset()
    {
        _ring = null;
        _fetch = null;
        _dialled = null;
    }

    /// <summary>Rings the captain about a fresh body. False when the call could not be made.</summary>
    public static bool RingCallOut(CallOuts.CallOut call)
    {
        return Start(Kind.CallOut, call);
    }

    /// <summary>Has the captain ring you on a phone of yours.</summary>
    private static bool Start(Kind kind, CallOuts.CallOut callOut)
    {
        try
        {
            Player player = Player.Instance;
            Human captain = CaptainHuman();
            TelephoneController controller = TelephoneController.Instance;
            if (player == null || captain == null || controller == null || _greeting?.Preset == null)
            {
                return Fail("no captain or no phone system");
            }

            // Only one captain's call is tracked at a time; a second request fails rather than
            // replacing the ring that is already going.
            if (_ring != null)
            {
                return Fail("already ringing");
            }

            if (player.activeCall != null && player.activeCall.state != TelephoneController.CallState.Ended)
            {
                return Fail("you're on the phone");
            }

            Telephone to = PlayerPhone(player, out string where);
            if (to == null)
            {
                return Fail("no phone near you");
            }

            Telephone from = CaptainPhone(captain, to);
            if (from == null)
            {
                return Fail("no phone to call from");
            }

            var source = new TelephoneController.CallSource(TelephoneController.CallType.start, _greeting.Preset, InteractionController.ConversationType.Phone);
            // The 0.02-hour floor, about 1.2 in-game minutes, keeps a zero or negative setting
            // from creating a call that ends as soon as it is made.
            float hours = Mathf.Max(0.02f, Plugin.Cfg.RingHours.Value);
            var call = controller.CreateNewCall(from, to, captain, player, source, hours, true);
            if (call == null)
            {
                return Fail("the game refused the call");
            }

            // Set only after CreateNewCall succeeds, so a refused call leaves no ring behind to
            // block the next one with "already ringing".
            _ring = new Ring
            {
                Call = call,
                Kind = kind,
                Out = callOut,
                Where = where,
                // RingHours is in in-game hours, plus 15 in-game minutes of grace before we hang up.
                GiveUpAt = SessionData.Instance.gameTime + hours + 0.25f,
            };
            Plugin.Log.LogInfo($"[phone] {captain.GetCitizenName()} is ringing you at {where} ({PhoneBook.NumberText(to)}, from {PhoneBook.NumberText(from)}, {hours:0.##}h)");
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[phone] could not ring you: {ex.Message}");
            // _ring is cleared in case the fault came after it was assigned.
            _ring = null;
            return false;
        }
    }

    /// <summary>Why a call did not happen, and whether to say so.</summary>
    private static bool Fail(string why)
    {
        if (Plugin.Cfg.DebugLogging.Value)
        {
            Plugin.Log.LogInfo($"[phone] no call: {why}");
        }

        return false;
    }

    /// <summary>A number you could dial and get through on: on, and not already on a call.</summary>
    private static bool Free(Telephone t)
    {
        // A number of 0 or below is treated as a phone that cannot be dialled.
        return t != null && t.number > 0 && (t.activeCall == null || t.activeCall.Count == 0);
    }

    /// <summary>
    /// The phone to ring on: a free one where you are standing, else one at home or in a hotel room.
    /// </summary>
    private static Telephone PlayerPhone(Player player, out string where)
    {
        where = "";
        // A phone where you are standing comes first; the office is only rung when you are in it.
        var candidates = new List<(NewAddress Where, string Name)>();
        if (player.home != null)
        {
            candidates.Add((player.home, "home"));
        }

        foreach (NewAddress room in RentedRooms(player))
        {
            candidates.Add((room, "hotel room"));
        }

        NewAddress office = PhoneBook.Office();
        if (office != null)
        {
            candidates.Add((office, "the office"));
        }

        // The value -1 is used when the player is at no address, and then the first pass matches
        // nothing.
        int here = player.currentGameLocation?.thisAsAddress?.id ?? -1;
        foreach ((NewAddress address, string name) in candidates)
        {
            if (address.id == here)
            {
                Telephone mine = FreeAt(address);
                if (mine != null)
                {
                    where = name;
                    return mine;
                }
            }
        }

        // Second pass: home first, then hotel rooms in the order they were found, but never the
        // office, so the office phone only rings when the player is in the office.
        foreach ((NewAddress address, string name) in candidates)
        {
            // Addresses are compared by native pointer, since the managed wrappers for one game
            // object need not be the same reference.
            if (office != null && address.Pointer == office.Pointer)
            {
                continue;
            }

            Telephone any = FreeAt(address);
            if (any != null)
            {
                where = name;
                return any;
            }
        }

        return null;
    }

    /// <summary>A phone on at an address, and free to take a call.</summary>
    private static Telephone FreeAt(NewAddress address)
    {
        if (address.telephones == null)
        {
            return null;
        }

        foreach (Telephone t in address.telephones)
        {
            if (Free(t))
            {
                return t;
            }
        }

        return null;
    }

    /// <summary>The hotel rooms booked to this detective.</summary>
    private static List<NewAddress> RentedRooms(Player player)
    {
        var result = new List<NewAddress>();
        Il2CppSystem.Collections.Generic.List<GameplayController.HotelGuest> guests = GameplayController.Instance?.hotelGuests;
        Il2CppSystem.Collections.Generic.Dictionary<int, NewAddress> addresses = CityData.Instance?.addressDictionary;
        if (guests == null || addresses == null)
        {
            return result;
        }

        foreach (GameplayController.HotelGuest guest in guests)
        {
            if (guest == null || guest.humanID != player.humanID)
            {
                continue;
            }

            if (addresses.TryGetValue(guest.addID, out NewAddress room) && room != null)
            {
                result.Add(room);
            }
        }

        return result;
    }

    /// <summary>
    /// The captain's phone to call from: at home if he is there, otherwise the office, otherwise any
    /// open line, otherwise his home.
    /// </summary>
    private static Telephone CaptainPhone(Human captain, Telephone to)
    {
        Telephone FreeAt(NewAddress address)
        {
            if (address?.telephones == null)
            {
                return null;
            }

            foreach (Telephone t in address.telephones)
            {
                // The caller's phone must not have the receiver's number, so the captain never
                // rings the very phone he is ringing from.
                if (t != null && t.number > 0 && (t.activeCall == null || t.activeCall.Count == 0) && t.number != to.number)
                {
                    return t;
                }
            }

            return null;
        }

        // His home phone comes first only when he is at home; otherwise it is tried last, after
        // the office and AnyOpen.
        if (captain.isHome && FreeAt(captain.home) is Telephone atHome)
        {
            return atHome;
        }

        return FreeAt(PhoneBook.Office()) ?? AnyOpen() ?? FreeAt(captain.home);
    }

    /// <summary>Reacts when you pick up the captain's call. Called by Guard for our lines that have no act.</summary>
    private static void OnPassive(string name)
    {
        if (_greeting?.Preset == null || name != _greeting.Preset.name)
        {
            return;
        }

        // You picked up the call-out line with no ring being tracked: tell the open call-out anyway.
        if (_ring == null)
        {
            CallOuts.CallOut lost = CallOuts.Open();
            if (lost != null)
            {
                // The Ring here is built only to produce the greeting text; it is never stored in
                // _ring.
                SetAnswer(_greeting, GreetingText(new Ring { Kind = Kind.CallOut, Out = lost }));
                CallOuts.OnPhoneAnswered(lost);
                Plugin.Log.LogInfo($"[phone] you picked up a call the mod had lost track of: told you about {lost.Place}");
                return;
            }

            // Nothing open: a polite goodbye, in character.
            SetAnswer(_greeting, "Never mind, it's sorted. Carry on, detective.");
            return;
        }

        // Answered is set here as well as in Tick, so the timeout can never hang up a call the
        // player has already picked up.
        _ring.Answered = true;
        // The greeting's reply is rewritten on each pick-up, because the one registered line
        // serves every call-out and every line check.
        SetAnswer(_greeting, GreetingText(_ring));
        if (_ring.Out != null)
        {
            CallOuts.OnPhoneAnswered(_ring.Out);
        }

        Plugin.Log.LogInfo($"[phone] you picked up at {_ring.Where}");
    }

    /// <summary>What the captain says when you pick up, written to the call-out line's own DDS message.</summary>
    private static string GreetingText(Ring ring)
    {
        // A line check, or a ring with no call-out attached, gets a fixed text and never reads
        // Deadline.
        if (ring.Kind == Kind.LineCheck || ring.Out == null)
        {
            return "Just checking this line works, detective. Carry on.";
        }

        CallOuts.CallOut call = ring.Out;
        // This is clamped at 0 so a deadline already past reads "0 hours" and never a negative
        // figure.
        float left = Mathf.Max(0f, call.Deadline - SessionData.Instance.gameTime);
        // On shift, an early start, or off duty: each gets its own order.
        string tail;
        if (call.OnShift)
        {
            tail = $"You're on shift, so drop what you're doing and get there by {Shifts.Clock(call.Deadline)}.";
        }
        else if (CallOuts.IsEarly(call))
        {
            tail = $"Your shift starts early today: be there by {Shifts.Clock(call.Deadline)}, and that counts as signing in.";
        }
        else
        {
            tail = $"I need you on the scene by {Shifts.Clock(call.Deadline)}, that's {left:0.#} hours.";
        }

        string id = Player.Instance?.GetSurName();
        string surname = string.IsNullOrEmpty(id) ? "Detective" : id;
        // Only levels 1 and 2 have their own wording; any other level falls through to the plain
        // text at the end.
        int level = Impatience.Level();
        if (level == 1)
        {
            return $"{surname}, captain here. We have another body, at {call.Place}. {tail} Check in with " +
                $"{CallOuts.Guard(call)}. This killer isn't waiting for us.";
        }

        if (level == 2)
        {
            return $"{surname}, it's the captain. Another one, at {call.Place}. {tail} Get there and find me something, " +
                $"before the papers find it first.";
        }

        return $"{surname}, captain here. We have a body at {call.Place}. {tail} Check in with {CallOuts.Guard(call)}, " +
            $"and get the scene report to me fast.";
    }

    /// <summary>Watches the call, and hangs up the ones that should not stay open.</summary>
    public static void Tick()
    {
        try
        {
            TickFetch();
            TickDialled();
            Ring ring = _ring;
            if (ring == null)
            {
                return;
            }

            // Ring.Call is set whenever a Ring is created in Start; the Ring built in OnPassive is
            // only used for its text and is never stored in _ring.
            TelephoneController.CallState state = ring.Call.state;
            // The call counts as answered once it is in progress AND you are the receiver: someone
            // else may have picked up.
            if (!ring.Answered
                && state == TelephoneController.CallState.InProgress
                && ring.Call.recevierNS != null && ring.Call.recevierNS.isPlayer)
            {
                ring.Answered = true;
                if (ring.Out != null)
                {
                    CallOuts.OnPhoneAnswered(ring.Out);
                }

                Plugin.Log.LogInfo("[phone] you picked up (seen from the call state)");
            }

            // A call already in progress is never timed out, even past GiveUpAt, so a conversation
            // someone else picked up is not cut short.
            bool timedOut = !ring.Answered && state != TelephoneController.CallState.InProgress
                && SessionData.Instance.gameTime > ring.GiveUpAt;
            if (state != TelephoneController.CallState.Ended && !timedOut)
            {
                return;
            }

            // _ring is cleared before the hang-up, so a fault in EndCall cannot leave the same
            // ring to be handled again on the next tick.
            _ring = null;
            // An Ended call is not hung up a second time; only a timed-out call that is still open
            // is ended here.
            if (timedOut && state != TelephoneController.CallState.Ended)
            {
                try
                {
                    ring.Call.EndCall();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[phone] could not hang up: {ex.Message}");
                }
            }

            if (ring.Answered)
            {
                if (Plugin.Cfg.DebugLogging.Value)
                {
                    Plugin.Log.LogInfo("[phone] call over");
                }
            }
            else
            {
                // When someone other than the player took the call, their name goes into the memo,
                // so the call-out is logged as missed rather than lost.
                string because = ring.Call.recevierNS != null && !ring.Call.recevierNS.isPlayer
                    ? $"{ring.Call.recevierNS.GetCitizenName()} picked up instead"
                    : "nobody picked up";
                Plugin.Log.LogInfo($"[phone] the captain's call to {ring.Where} ended: {because}");
                if (ring.Out != null)
                {
                    CallOuts.Memo(ring.Out, because);
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[phone] tick: {ex.Message}");
            // The catch repeats the clean-up in its own right, because the fault may have happened
            // before _ring was cleared above.
            Ring ring = _ring;
            _ring = null;
            // Only an unanswered call is hung up; one the player is already talking on is left
            // open.
            try { if (ring != null && !ring.Answered) ring.Call.EndCall(); } catch { }
            // Note the unanswered call-out so it is not silently dropped.
            if (ring?.Out != null && !ring.Answered)
            {
                CallOuts.Memo(ring.Out, "lost track of the call");
            }
        }
    }

    /// <summary>Debug hook: a call-out if one can be made, otherwise a line check.</summary>
    public static void Debug()
    {
        if (!Employment.Employed)
        {
            Plugin.Log.LogInfo("[phone] debug: you're not on the force");
            return;
        }

        if (CallOuts.Debug(true))
        {
            return;
        }

        Plugin.Log.LogInfo(Start(Kind.LineCheck, null) ? "[phone] debug: line check ringing" : "[phone] debug: could not ring you");
    }

    /// <summary>
    /// Brings the captain to your call: fetched when he is where the phone is, put through when he is
    /// in City Hall, otherwise not at all.
    /// </summary>
    private static FetchKind Fetch(Citizen answerer, Human captain)
    {
        TelephoneController.PhoneCall call = Player.Instance?.activeCall;
        Telephone phone = call?.toNS;
        // Fetching or putting through only applies to a call that is still in progress and whose
        // receiving phone has a location.
        if (call == null || phone?.location == null || call.state != TelephoneController.CallState.InProgress)
        {
            return FetchKind.None;
        }

        if (captain.isDead)
        {
            return FetchKind.None;
        }

        NewGameLocation at = captain.currentGameLocation;
        FetchKind kind;
        // Fetching needs the captain at the very location of the phone that was dialled, compared
        // by native pointer.
        if (at != null && at.Pointer == phone.location.Pointer)
        {
            kind = FetchKind.Fetch;
        }
        else if (InCityHall(captain, phone))
        {
            kind = FetchKind.PutThrough;
        }
        else
        {
            return FetchKind.None;
        }

        // The plan is acted on 3 seconds later, counted in unscaled real time so a paused or
        // sped-up game clock does not change the delay. It replaces any plan already pending.
        _fetch = new FetchPlan { Call = call, Captain = captain, At = Time.unscaledTime + 3f };
        Plugin.Log.LogInfo($"[phone] {answerer.GetCitizenName()} is {(kind == FetchKind.Fetch ? "getting" : "putting you through to")} {captain.GetCitizenName()}");
        return kind;
    }

    /// <summary>What you last dialled: who it was for and which phone it went to.</summary>
    private sealed class Dialled
    {
        public TelephoneController.PhoneCall Call;
        public Telephone Phone;
        public DialledKind Kind;
        public string Label = "";
        public bool Tried;

        /// <summary>Who answered on the division's line: one of the division's people, once switchboarded.</summary>
        public Human Ours;

        /// <summary>Whether the start of the call was logged, so the end can be told against it.</summary>
        public bool StartLogged;

        /// <summary>When the opening ring began, so the switchboard waits before answering.</summary>
        public float RingingSince = -1f;
    }

    /// <summary>Which of the captain's two lines you were calling.</summary>
    private enum DialledKind
    {
        Division,
        CaptainHome,
    }

    /// <summary>
    /// Finds a call you placed, answers the switchboard, and logs how an earlier one went.
    /// </summary>
    private static void TickDialled()
    {
        try
        {
            TickDialledUnsafe();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[phone] dialled call: {ex.Message}");
            _dialled = null;
        }
    }

    /// <summary>The dial watcher's body.</summary>
    private static void TickDialledUnsafe()
    {
        Dialled d = _dialled;
        if (d == null)
        {
            // While nothing is tracked, the calls are scanned only every 0.25 seconds of real
            // time, not every frame.
            if (Time.unscaledTime < _nextDialScan)
            {
                return;
            }

            _nextDialScan = Time.unscaledTime + 0.25f;
            d = _dialled = FindDialled();
            if (d == null)
            {
                return;
            }
        }

        TelephoneController.PhoneCall call = d.Call;
        TelephoneController.CallState state = call.state;
        // An ended call is dropped before Finish runs, so a fault in Finish cannot make the same
        // call finish twice.
        if (state == TelephoneController.CallState.Ended)
        {
            _dialled = null;
            Finish(d);
            return;
        }

        if (state == TelephoneController.CallState.InProgress)
        {
            // StartLogged makes the pick-up log run only once for each call.
            if (d.StartLogged)
            {
                return;
            }

            d.StartLogged = true;
            Human picked = call.recevierNS;
            bool ours = d.Ours != null && picked != null && picked.Pointer == d.Ours.Pointer;
            Plugin.Log.LogInfo($"[phone] {d.Label} answered by {picked?.GetCitizenName() ?? "nobody"}" + (ours ? " (switchboard)" : " (the game's own pick-up)"));
            return;
        }

        // The switchboard only answers the division line while it is ringing, and at most once per
        // call, because of Tried.
        if (state != TelephoneController.CallState.Ringing || d.Kind != DialledKind.Division || d.Tried)
        {
            return;
        }

        // The wait is counted from the first tick that sees the call ringing, not from when the
        // call was placed.
        if (d.RingingSince < 0f)
        {
            d.RingingSince = Time.unscaledTime;
        }

        // Example: with SwitchboardAnswerSeconds set to 4, the desk answers on the first tick at
        // least 4 real seconds after the ringing was seen. A negative setting acts as 0.
        if (Time.unscaledTime - d.RingingSince < Mathf.Max(0f, Plugin.Cfg.SwitchboardAnswerSeconds.Value))
        {
            return;
        }

        // Tried is set before answering, so a failed or declined answer lets the phone ring on and
        // is never retried.
        d.Tried = true;
        Answer(d);
    }

    /// <summary>The first live call you placed to the division's line or to the captain's home.</summary>
    private static Dialled FindDialled()
    {
        Il2CppSystem.Collections.Generic.List<TelephoneController.PhoneCall> live = TelephoneController.Instance?.activeCalls;
        if (live == null || live.Count == 0 || !Employment.Employed)
        {
            return null;
        }

        Telephone captainHome = PhoneBook.CaptainHomePhone();
        // Only calls the player placed are tracked, and only the first live one to the division
        // line or to the captain's home phone.
        for (int i = 0; i < live.Count; i++)
        {
            TelephoneController.PhoneCall call = live[i];
            if (call == null
                || call.state == TelephoneController.CallState.Ended
                || call.callerNS == null
                || !call.callerNS.isPlayer
                || call.toNS == null)
            {
                continue;
            }

            Telephone to = call.toNS;
            Dialled found = null;
            if (PhoneBook.IsDivisionLine(to))
            {
                found = new Dialled
                {
                    Call = call,
                    Phone = to,
                    Kind = DialledKind.Division,
                    Label = PhoneBook.ViaSwitchboard() ? PhoneBook.SwitchboardLabel() : PhoneBook.OfficeLabel(),
                };
            }
            else if (captainHome != null && to.Pointer == captainHome.Pointer)
            {
                found = new Dialled
                {
                    Call = call,
                    Phone = to,
                    Kind = DialledKind.CaptainHome,
                    Label = PhoneBook.CaptainLabel(),
                };
            }

            if (found != null)
            {
                Plugin.Log.LogInfo($"[phone] you dialled {found.Label}: {PhoneBook.NumberText(to)}");
                if (found.Kind == DialledKind.CaptainHome)
                {
                    LogCaptainAtHome();
                }

                return found;
            }
        }

        return null;
    }

    /// <summary>Logs where the captain is when you ring his home.</summary>
    private static void LogCaptainAtHome()
    {
        Human captain = CaptainHuman();
        if (captain == null)
        {
            return;
        }

        Plugin.Log.LogInfo($"[phone] captain at home: {captain.isHome}, at {captain.currentGameLocation?.name ?? "?"}, " +
            $"can listen {captain.canListen}, dead {captain.isDead}");
    }

    /// <summary>
    /// Picks up the division's line with whoever staffs the switchboard.
    /// </summary>
    private static void Answer(Dialled d)
    {
        try
        {
            TelephoneController.PhoneCall call = d.Call;
            Telephone phone = d.Phone;
            // Nothing is done if the call has left the ringing state or has already been picked
            // up, by the game or anyone else.
            if (call.state != TelephoneController.CallState.Ringing
                || phone.activeReceiver != null
                || call.recevierNS != null)
            {
                return;
            }

            Human picker = SwitchboardOperator(phone, out string role);
            if (picker == null)
            {
                Plugin.Log.LogInfo($"[phone] {d.Label}: nobody at the front desk and the captain isn't in City Hall, letting it ring");
                return;
            }

            // Remember who answered, so the hang-up can release them.
            d.Ours = picker;
            // The captain answering in person gives his own name; anyone else gives the
            // switchboard greeting.
            bool isCaptain = CaptainHuman() != null && picker.Pointer == CaptainHuman().Pointer;
            string greeting;
            if (isCaptain)
            {
                string surname = picker.GetSurName();
                greeting = (!string.IsNullOrEmpty(surname) ? surname : picker.GetCitizenName()) + " speaking.";
            }
            else
            {
                greeting = "City Hall switchboard. How can I direct your call?";
            }

            DialogPreset linePreset = LineGreeting(greeting);
            // The call's source is redirected to the mod's greeting, so the conversation opens
            // with it instead of the preset the call was created with.
            if (linePreset != null && call.source != null)
            {
                // Point the call's source at the switchboard's greeting.
                call.source.dialogGreeting = linePreset;
                call.source.dialog = linePreset.name;
            }

            phone.SetTelephoneAnswered(picker);
            Plugin.Log.LogInfo($"[phone] the switchboard picks up: {picker.GetCitizenName()} ({role})");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[phone] switchboard could not answer: {ex.Message}");
        }
    }

    /// <summary>Hangs up the switchboard end once the outer call is over.</summary>
    private static void Finish(Dialled d)
    {
        try
        {
            if (!d.StartLogged)
            {
                Plugin.Log.LogInfo($"[phone] your call to {d.Label} ended unanswered");
            }
            else if (Plugin.Cfg.DebugLogging.Value)
            {
                Plugin.Log.LogInfo($"[phone] your call to {d.Label} is over");
            }

            // Release the receiver only if it is the one the switchboard put there, or the captain.
            Human operatorNs = d.Ours;
            if (operatorNs == null)
            {
                return;
            }

            Telephone phone = d.Phone;
            Human receiver = phone.activeReceiver;
            if (receiver == null)
            {
                return;
            }

            Human captain = CaptainHuman();
            // The captain counts as one of ours too, which covers a receiver that changed to him
            // after the switchboard answer.
            bool ours = receiver.Pointer == operatorNs.Pointer
                || (captain != null && receiver.Pointer == captain.Pointer);
            if (!ours)
            {
                return;
            }

            phone.SetTelephoneAnswered(null);
            if (Plugin.Cfg.DebugLogging.Value)
            {
                Plugin.Log.LogInfo($"[phone] switchboard hung up for {receiver.GetCitizenName()}");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[phone] switchboard hang-up: {ex.Message}");
        }
    }

    /// <summary>
    /// Who, if anyone, staffs the switchboard right now: a colleague at the front desk, else any
    /// colleague on the staff, else the captain if he is in City Hall, else null (the phone rings out).
    /// </summary>
    private static Human SwitchboardOperator(Telephone phone, out string role)
    {
        role = "";
        NewAddress office = PhoneBook.Office();
        // A division line that rings in the office is staffed from the office's company. Anywhere
        // else it is staffed from the front desk, and in that case someone at a desk comes first.
        bool asCaptain = office != null && phone.location != null && phone.location.Pointer == office.Pointer;
        Il2CppSystem.Collections.Generic.List<Occupation> staff = asCaptain
            ? office.company?.currentStaff
            : FrontDesk()?.currentStaff;
        Human colleague = null;
        if (staff != null)
        {
            foreach (Occupation occ in staff)
            {
                Human h = occ?.employee;
                // The player, the dead and the captain are never picked as the operator. The
                // captain is only a last resort, further down.
                if (h == null || h.isPlayer || h.isDead || IsCaptain(h))
                {
                    continue;
                }

                // When the line rings in the office, being at a desk is never checked, so the
                // first living colleague on the staff is picked.
                if (!asCaptain && DetectiveRoutine.Dialog.DeskLogic.AtDesk(h.TryCast<Citizen>()))
                {
                    role = "at the front desk";
                    return h;
                }

                // The first person who qualifies is kept as the fallback in case nobody is found
                // at a desk.
                colleague ??= h;
            }
        }

        if (colleague != null)
        {
            role = asCaptain ? "colleague on shift" : "front desk staff on shift";
            return colleague;
        }

        Human captainHuman = CaptainHuman();
        if (captainHuman != null && !captainHuman.isDead && InCityHall(captainHuman, phone))
        {
            role = "the captain, nobody at the desk";
            return captainHuman;
        }

        return null;
    }

    /// <summary>
    /// Writes the answer to every reply block the line can show: its own responses, and the blocks of
    /// the DDS messages its preset answers with. Returns the block ids written.
    /// </summary>
    /// <param name="line">The line being answered.</param>
    /// <param name="name">The dialog preset name being answered, for the log.</param>
    /// <param name="tag">The category being logged, for the log.</param>
    /// <param name="text">The answer to record.</param>
    private static List<string> WriteAnswer(DialogObject line, string name, string tag, string text)
    {
        var ids = new List<string>();

        // Block ids are compared without regard to case, so the same block is written only once.
        void AddId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            foreach (string existing in ids)
            {
                if (string.Equals(existing, id, System.StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            ids.Add(id);
        }

        foreach (DialogResponse r in line.Responses)
        {
            AddId(r.BlockId);
        }

        // Listing the preset's reply blocks reads game data that may be missing. A fault there
        // still leaves the line's own responses written.
        try
        {
            var greetings = line.Preset?.responses;
            var messages = Toolbox.Instance?.allDDSMessages;
            if (greetings != null && messages != null)
            {
                for (int i = 0; i < greetings.Count; i++)
                {
                    AIActionPreset.AISpeechPreset greeting = greetings[i];
                    // Only successful replies are gathered, since these lines always succeed.
                    if (greeting == null || !greeting.isSuccessful
                        || string.IsNullOrEmpty(greeting.ddsMessageID)
                        || !messages.TryGetValue(greeting.ddsMessageID, out DDSSaveClasses.DDSMessageSave message))
                    {
                        continue;
                    }

                    if (message?.blocks != null)
                    {
                        for (int j = 0; j < message.blocks.Count; j++)
                        {
                            AddId(message.blocks[j]?.blockID);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{tag} \"{name}\": could not list the reply blocks: {ex.Message}");
        }

        foreach (string id in ids)
        {
            Lib.DdsStrings.AddOrUpdate("dds.blocks", id, text);
        }

        return ids;
    }

    /// <summary>Who an interactable is, for the log: the actor's name, else its object name, else nobody.</summary>
    private static string Who(Interactable i)
    {
        Human who = i?.isActor?.TryCast<Human>();
        return who != null ? who.GetCitizenName() : i?.name ?? "nobody";
    }

    /// <summary>The citizen at the other end of the conversation.</summary>
    private static Citizen Remote()
    {
        return InteractionController.Instance?.talkingTo?.isActor?.TryCast<Citizen>();
    }

    /// <summary>Are you on a call you placed to your division's line.</summary>
    public static bool OnDivisionLine()
    {
        TelephoneController.PhoneCall call = Player.Instance?.activeCall;
        return call != null
            && call.state == TelephoneController.CallState.InProgress
            && call.callerNS != null
            && call.callerNS.isPlayer
            && PhoneBook.IsDivisionLine(call.toNS);
    }

    /// <summary>What to ask for, by the captain's name where there is one.</summary>
    public static string PutThroughText()
    {
        Human captain = CaptainHuman();
        return captain != null ? $"Can you put me through to Captain {captain.GetSurName()}?" : "Can you put me through to the captain?";
    }

    /// <summary>
    /// Asked to put the captain on: fetches him, puts you through, or gives you his home number when
    /// he is out.
    /// </summary>
    public static string PutCaptainOn(Citizen answerer)
    {
        Human captain = CaptainHuman();
        if (captain == null)
        {
            Plugin.Log.LogInfo($"[phone] put-through failed: {answerer.GetCitizenName()} has no captain to put you through to");
            return "We don't have a captain right now. Try again tomorrow.";
        }

        // A captain who is out on an arrest is reported busy before any attempt to fetch him or
        // put the call through.
        Arrests.Operation busy = Arrests.CaptainOutOn();
        if (busy != null)
        {
            Plugin.Log.LogInfo($"[phone] put-through failed: the captain is out on the arrest of {busy.TargetName}");
            return CaptainTitle() + " is out on an arrest. Try again later.";
        }

        FetchKind fetched = Fetch(answerer, captain);
        if (fetched == FetchKind.Fetch)
        {
            return "Hold on, I'll get " + CaptainTitle() + ".";
        }

        if (fetched == FetchKind.PutThrough)
        {
            return "One moment, putting you through to " + CaptainTitle() + ".";
        }

        Telephone home = PhoneBook.CaptainHomePhone();
        string where = captain.currentGameLocation?.name ?? "?";
        if (home == null)
        {
            Plugin.Log.LogInfo($"[phone] put-through failed: the captain is out (at {where}), no home phone to give");
            return CaptainTitle() + " is out. Try again tomorrow.";
        }

        // The home number is given only when it exists. It is added to the player's phone book
        // before it is said aloud.
        PhoneBook.AddCaptainHome(true);

        Plugin.Log.LogInfo($"[phone] put-through failed: the captain is out (at {where}); {answerer.GetCitizenName()} gave you the home number");
        return CaptainTitle() + " is out. Try at home: " + PhoneBook.NumberText(home) + ".";
    }

    /// <summary>
    /// Adds an extra shift in the next seven days and sends you the details.
    /// </summary>
    public static string ExtraShift()
    {
        Shifts.Shift shift = Shifts.AddExtra(SessionData.Instance.gameTime);
        int level = Impatience.Level();
        // Each of the three wordings belongs to an impatience level: 1, 2, or any other level.
        if (shift == null)
        {
            Plugin.Log.LogInfo("[phone] extra shift: no slot in the next 7 days");
            return level == 1
                ? "Not this week. The roster's full. Put the hours into the case instead."
                : level == 2
                    ? "Believe me, I'd take every hour you've got, but the roster's full for the week. " +
                        "Spend the time on this killer."
                    : "Nothing this week, the roster's full. Ask me again in a few days.";
        }

        string when = $"{Shifts.Day(shift.Start)}, {Shifts.Clock(shift.Start)} to {Shifts.Clock(shift.End)}";
        string timing = InteractionController.Instance?.isRemote ?? false ? "as agreed on the phone" : "as we agreed";
        Captain.Memo("Extra shift", CaptainVoice.Pick(
            new[]
            {
                $"|receiver.casualname|, {timing}: you have an extra shift on {when}. " +
                    "Sign in at a division cruncher like any other shift, and file the shift report after.",
            },
            new[]
            {
                $"|receiver.casualname|, {timing}: extra shift, {when}. Sign in at a division cruncher. Shift report after.",
            },
            new[]
            {
                $"|receiver.casualname|, {timing}: you have an extra shift on {when}. Thanks for stepping up. " +
                    "Sign in at a division cruncher like any other shift, and file the shift report after.",
            },
            new[]
            {
                $"|receiver.casualname|, {timing}: extra shift on {when}. Thank you, I really need the hands. " +
                    "Sign in at a division cruncher like any other shift, and don't forget the shift report after.",
            },
            new[]
            {
                $"|receiver.casualname|, confirming, {timing}: an extra shift on {when}. " +
                    "Sign in at a division cruncher as for any shift, and file the shift report afterwards.",
            },
            new[]
            {
                $"|receiver.casualname|, {timing}: you have an extra shift on {when}. " +
                    "You volunteered, of your own free will; I've written that down in case you try to " +
                    "deny it later. Sign in at a division cruncher like any other shift, and file the " +
                    "shift report after.",
                $"|receiver.casualname|, {timing}: extra shift on {when}. Your evening plans have been informed; " +
                    "they're taking it well. Sign in at a division cruncher like any other shift, and file the " +
                    "shift report after.",
            }
        ), false);
        Lib.GameMessage.Broadcast("Extra shift: " + when + ".");
        return level == 1
            ? $"Good, we need the hands. {when}. I'll vmail you the details."
            : level == 2
                ? $"With a killer loose? I'll take every pair of hands I can get. {when}. Don't be late."
                : $"I can use you on {when}. I'll vmail you the details.";
    }

    /// <summary>
    /// Asks the lab to hurry your outstanding prints.
    /// </summary>
    public static string HurryLab()
    {
        int nudge = PrintSearch.Hurry(SessionData.Instance.gameTime);
        int level = Impatience.Level();
        // Hurry returns 0 when the lab has nothing of the player's, a negative number when it has
        // already been hurried, and a positive one when it has just been nudged.
        if (nudge == 0)
        {
            return "The lab has nothing of yours. Send them a print first.";
        }

        if (nudge < 0)
        {
            return level == 1
                ? "I already called them about it once. They're going as fast as they can."
                : level == 2
                    ? "I already lit a fire under them. Any more and they'll start making mistakes."
                    : "I already called them about it once. They're going as fast as they can.";
        }

        float ready = PrintSearch.NextReady();
        // A negative NextReady means no estimate is available, so the time sentence is left out.
        string when = ready < 0 ? "" : " Expect it around " + Shifts.Clock(ready) + ".";
        return level == 1
            ? $"I'll lean on them. With these bodies piling up they'll understand.{when}"
            : level == 2
                ? $"Done. I told them this killer comes before everything else.{when}"
                : $"I'll ask them, but the lab has its own queue. Don't make a habit of it.{when}";
    }

    /// <summary>
    /// Runs before every dialog the game executes: our lines always succeed, acted lines get their
    /// answer written, and passive ones go to OnPassive.
    /// </summary>
    [HarmonyPatch(typeof(DialogController), "ExecuteDialog")]
    public static class Guard
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        public static void Prefix(EvidenceWitness.DialogOption dialog, Interactable saysTo, ref DialogController.ForceSuccess forceSuccess)
        {
            try
            {
                string name = dialog?.preset?.name;
                if (name == null || !Ours.Contains(name))
                {
                    return;
                }

                // Forcing success here runs before any other prefix, so the game's own success
                // roll never decides an outcome for a line this mod owns; lines not in Ours are
                // left entirely to the game.
                forceSuccess = DialogController.ForceSuccess.success;
                if (Plugin.Cfg.DebugLogging.Value)
                {
                    Plugin.Log.LogInfo($"[dialog] said \"{name}\" to {Who(saysTo)} (remote {InteractionController.Instance?.isRemote})");
                }

                if (Acting.TryGetValue(name, out var entry))
                {
                    // The actor on the interactable is tried first; on a phone call the listener
                    // may not be reachable that way, so the citizen the conversation is with
                    // stands in.
                    Citizen to = saysTo?.isActor?.TryCast<Citizen>() ?? Remote();
                    string text = null;
                    try
                    {
                        text = to == null ? "Sorry, the line's bad. Call again." : entry.Act(to);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError($"{entry.Tag} \"{name}\": {ex}");
                    }

                    // An act that throws, returns null or returns only whitespace still leaves the
                    // reply written, so the player never sees an empty reply block.
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        text = FallbackAnswer;
                    }

                    // The answer must be written before the game goes on to show the reply, which
                    // is why this runs as a prefix and not a postfix.
                    List<string> blocks = WriteAnswer(entry.Line, name, entry.Tag, text);
                    if (Plugin.Cfg.DebugLogging.Value)
                    {
                        Plugin.Log.LogInfo($"{entry.Tag} {Who(saysTo)} answers \"{name}\": {text} (written to block {string.Join(", ", blocks)})");
                    }
                }
                else
                {
                    // Lines in Ours but not in Acting are the passive ones; OnPassive ignores
                    // every one of them except the captain's greeting.
                    OnPassive(name);
                }
            }
            catch (Exception ex)
            {
                // A prefix that throws would break every dialog in the game, so faults are logged
                // and the dialog goes ahead unchanged.
                Plugin.Log.LogWarning($"[phone] dialog guard: {ex.Message}");
            }
        }
    }

    /// <summary>A call the captain is making to you.</summary>
    private sealed class Ring
    {
        public TelephoneController.PhoneCall Call;
        public Kind Kind;
        public CallOuts.CallOut Out;
        public bool Answered;
        public float GiveUpAt;
        public string Where = "";
    }

    /// <summary>Dialog logic for lines that never show in a menu and always succeed.</summary>
    private sealed class NeverShown : IDialogLogic
    {
        public bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef)
        {
            return false;
        }

        public DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance, EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy)
        {
            return DialogController.ForceSuccess.success;
        }

        public void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable, NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
        {
        }
    }

    /// <summary>A captain being brought to a call: which call, who, and when to act on it.</summary>
    private sealed class FetchPlan
    {
        public TelephoneController.PhoneCall Call;
        public Human Captain;
        public float At;
    }

    /// <summary>How the captain is brought to your call.</summary>
    private enum FetchKind
    {
        None,
        Fetch,
        PutThrough,
    }

    /// <summary>Why the captain is ringing.</summary>
    private enum Kind
    {
        CallOut,
        LineCheck,
    }
}
