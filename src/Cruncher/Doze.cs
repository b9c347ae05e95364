/*
 * Simulates the player dozing off at the computer while writing a report, using a sleep figure
 * read by reflection from another plugin's static hook. Tick is called with a time step: it builds
 * drowsiness from 0 to 1, starts a nap at 1, and while asleep checks the wake conditions and sends
 * the nearest colleague in the room over. When that colleague arrives, Arrived may cost rating,
 * records who woke you and schedules a later tell that TickTell resolves. All state is static:
 * Start and Stop bracket a spell at the computer, Reset clears it for a new game or load, and
 * WakeUp ends a nap and reports the time slept back to the hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DetectiveRoutine.Dialog;
using DetectiveRoutine.Model;
using SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Cruncher;

/// <summary>
/// Dozing off at the cruncher.
///
/// While you type up a report, Creature Discomforts is asked how many minutes it would take you to
/// fall asleep; drowsiness builds at that pace (slowed by Settings > DozeSlowdown). Past DrowsyAt a
/// caring colleague may offer coffee; at full drowsiness you nod off for a nap whose length depends on
/// your energy. You wake when the nap is over, when the phone rings, or when a colleague in the room
/// notices and walks over, either with coffee or to wake you and say so (Remarks). The captain catching
/// you costs rating; a colleague catching you on shift may tell the captain later (TickTell).
/// Without Creature Discomforts' sleep hook nothing happens. Off: Settings > Cruncher.
/// </summary>
public static class Doze {
    /// <summary>
    /// Tick's result: Awake also covers a disabled or missing hook, and JustWoke is returned on the
    /// tick a nap ends.
    /// </summary>
    public enum State { Awake, Asleep, JustWoke }

    /// <summary>
    /// Set after the first lookup, so the assembly search runs once per load.
    /// </summary>
    static bool _looked;
    /// <summary>
    /// MinutesToFallAsleep and Napped are required; Dozing and WokeFromDoze form an optional pair
    /// for crediting sleep in steps.
    /// </summary>
    static MethodInfo? _minutesTo, _napped, _dozing, _wokeFromDoze;
    /// <summary>
    /// The colleague approach under way; while it isn't over, no other waker is sought.
    /// </summary>
    static CitizenContact.Visit? _visit;
    static string? _wokenBy;

    /// <summary>
    /// _since holds the nap's start in game time, and -1 means no nap.
    /// </summary>
    public static bool Asleep => _since >= 0f;

    /// <summary>
    /// The forced doze only happens inside Tick, after the setting, time step and hook checks pass.
    /// </summary>
    public static void DebugNow() {
        _force = true;
        Plugin.Log.LogInfo("[doze] debug: you'll doze off as soon as you're writing a report");
    }

    static bool Hooked() {
        // Later calls return the cached outcome without searching again.
        if (_looked) return _minutesTo != null && _napped != null;
        _looked = true;
        try {
            // Every loaded assembly is asked for the type, and errors from assemblies that can't
            // answer are swallowed. The first match wins.
            var hook = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => { try { return a.GetType("CreatureDiscomforts.SleepHook"); } catch { return null; } })
                .FirstOrDefault(t => t != null);
            _minutesTo = hook?.GetMethod("MinutesToFallAsleep", BindingFlags.Static | BindingFlags.Public);
            _napped = hook?.GetMethod("Napped", BindingFlags.Static | BindingFlags.Public);
            _dozing = hook?.GetMethod("Dozing", BindingFlags.Static | BindingFlags.Public);
            _wokeFromDoze = hook?.GetMethod("WokeFromDoze", BindingFlags.Static | BindingFlags.Public);
            // The pair is only used together, so if either is missing both are cleared and WakeUp
            // falls back to Napped.
            if (_dozing == null || _wokeFromDoze == null) { _wokeFromDoze = null; _dozing = null; }
            Plugin.Log.LogInfo(hook == null
                ? "[doze] Creature Discomforts not found: no dozing at the cruncher"
                : "[doze] Creature Discomforts sleep hook found" + (_minutesTo == null || _napped == null ? ", but methods are missing" : ""));
        } catch (Exception e) {
            Plugin.Log.LogWarning($"[doze] looking for Creature Discomforts: {e.Message}");
        }
        // After an exception, whatever was found before it is used, and _looked being true
        // prevents a retry.
        return _minutesTo != null && _napped != null;
    }

    /// <summary>
    /// _nextAsk of 0 makes the next Tick fetch a fresh figure straight away.
    /// </summary>
    public static void Start() {
        _drowse = 0f;
        _nextAsk = 0f;
        _since = _wakeAt = -1f;
    }

    public static void Stop() {
        if (Asleep) WakeUp(false, "you got up");
        _drowse = 0f;
    }

    public static State Tick(float dt) {
        // These early returns leave drowsiness and nap state untouched.
        if (!Plugin.Cfg.DozeOff.Value || dt <= 0f || !Hooked()) return State.Awake;
        // Game time is in hours, matching the hour constants at the bottom.
        float now = SessionData.Instance!.gameTime;
        try {
            if (Asleep) {
                return Sleeping(now) ? State.Asleep : State.JustWoke;
            }
            if (Time.unscaledTime >= _nextAsk) {
                // Asks at most once per Ask seconds of real time, not every frame.
                _nextAsk = Time.unscaledTime + Ask;
                // Creature Discomforts' figure: minutes it would take to fall asleep right now.
                _minutes = Convert.ToSingle(_minutesTo!.Invoke(null, null));
            }
            // DebugNow: doze off straight away.
            if (_force) { _force = false; _drowse = 1f; }
            else {
                // No usable figure: never dozes off.
                if (float.IsNaN(_minutes) || float.IsInfinity(_minutes) || _minutes <= 0f)
                    return State.Awake;
                // A slowdown below 1 counts as 1, so the setting can only slow dozing. Example:
                // _minutes 20 and slowdown 3 give a divisor of 60, so drowse grows by exactly dt
                // and reaches 1 once dt sums to 1.
                _drowse += dt * 60f / (_minutes * Math.Max(1f, Plugin.Cfg.DozeSlowdown.Value));
            }
            // Between DrowsyAt and full drowsiness, a colleague may bring coffee, and may do so on
            // every tick.
            if (_drowse >= DrowsyAt && _drowse < 1f) Offer(false);
            if (_drowse < 1f) return State.Awake;
            var p = Player.Instance as Human;
            // With no Human player, energy counts as half.
            float energy = p?.energy ?? 0.5f, hours;
            // Low energy means a longer nap. Energy 0 gives 2.5 h, energy 0.3 gives Clamp01(0.5)
            // and 1.5 h, and energy at or above 0.6 gives 0.5 h, each then scaled by a random 0.8
            // to 1.2.
            hours = Mathf.Lerp(MaxNapHours, MinNapHours, Mathf.Clamp01(energy / DrowsyAt))
                * UnityEngine.Random.Range(0.8f, 1.2f);
            _since = now;
            // Crediting to the hook starts from the moment you nod off.
            _creditedUntil = now;
            _wakeAt = now + hours;
            // Nobody notices you before this.
            _noticeAt = now + UnityEngine.Random.Range(NoticeMin, NoticeMax);
            Plugin.Log.LogInfo($"[doze] dozed off over the report (would take {_minutes:0} min in bed), nap up to {hours:0.0}h");
            GameMessage.Broadcast("You dozed off over the report.");
            Fade(true);
            return State.Asleep;
        } catch (Exception e) {
            Plugin.Log.LogWarning($"[doze] {e.Message}");
            // Any error disables the hook for good: with _looked true and _minutesTo null, Hooked
            // returns false.
            _looked = true;
            _minutesTo = null;   // not until the next plugin load
            // The nap is cleared directly rather than through WakeUp, so the failing hook isn't
            // called again.
            if (Asleep) { _since = -1f; Fade(false); return State.JustWoke; }
            return State.Awake;
        }
    }

    static bool Offer(bool asleep) {
        if (!asleep && !Coffee.Ready) return false;
        // The director is tried before the officers. The first one picked must not have come over
        // this nap, must be caring and must be near.
        var division = Employment.Division;
        var colleague = DivisionCases.Officers(division).Prepend(division?.director)
            .FirstOrDefault(h => h != null && !_letSleep.Contains(h.humanID) && Coffee.Caring(h) && Remarks.Near(h));
        if (colleague == null) return false;
        if (asleep) _letSleep.Add(colleague.humanID);
        Coffee.Bring(colleague, asleep);
        return true;
    }

    /// <summary>
    /// Clears only who woke you; WokenLine and WokenAt keep their last values.
    /// </summary>
    public static void Forget() => WokenBy = -1;

    /// <summary>A new game or a load: no nap under way or asked for, nobody who woke you, nobody to tell.</summary>
    public static void Reset() { _since = -1f; _force = false; WokenBy = -1; AskedSecret = false; _tellBy = -1; }

    public static bool AskedSecret { get; set; }

    /// <summary>
    /// Makes a single roll once game time passes _tellAt; _tellBy is cleared before the roll, so a
    /// missing colleague or unemployment simply drops the tell.
    /// </summary>
    public static void TickTell() {
        if (_tellBy < 0 || SessionData.Instance == null || SessionData.Instance.gameTime < _tellAt) return;
        int id = _tellBy;
        _tellBy = -1;
        var who = Arrests.HumanById(id);
        if (who == null || !Employment.Employed) return;
        bool gruff = TaskTalk.Gruff(who);
        // Base chance by temperament, checked in order: gruff 0.6, nervous 0.15, chatty 0.35,
        // otherwise 0.3. Example: a caring chatty colleague with mood 2 gives 0.35 × 0.5 × 0.8 =
        // 0.14, and 0.035 if you asked them to keep it secret.
        float chance = gruff ? 0.6f : TaskTalk.Nervous(who) ? 0.15f : TaskTalk.Chatty(who) ? 0.35f : 0.3f;
        if (Coffee.Caring(who)) chance *= 0.5f;
        // Each point of mood lowers the chance by 10%, bounded to the range 0.4 to 1.6, so mood 6
        // or more gives 0.4.
        chance *= Mathf.Clamp(1f - Colleagues.MoodOf(id) * 0.1f, 0.4f, 1.6f);
        if (AskedSecret) chance *= gruff ? 0.5f : 0.25f;
        bool told = UnityEngine.Random.value < chance;
        Plugin.Log.LogInfo($"[doze] {who.GetCitizenName()} {(told ? "told" : "didn't tell")} the captain you slept on shift (chance {chance:P0}{(AskedSecret ? ", you asked them not to" : "")})");
        if (!told) return;
        Ratings.Me(-1f, "a colleague told the captain you slept on shift");
        Captain.Memo("Asleep at your desk", CaptainVoice.Pick(
            new[] { "I hear you were asleep at your desk during your shift. Get some sleep at home, not here." },
            new[] { "Word reached me that you slept through part of your shift. At your desk. Don't." },
            new[] { "Someone mentioned you nodded off at your desk. Are you getting enough sleep? Look after yourself." },
            new[] { "I heard you fell asleep on shift! What if upstairs had walked in? Please, sleep at home." },
            new[] { "It has been reported that you slept at your terminal while on duty. This is noted." },
            new[] { "A little bird tells me you've found a new use for your desk. It's for working. Mostly." }), true, null);
    }

    /// <summary>
    /// Returns true while the nap goes on. It checks, in order: a pending wake, a due credit, the
    /// end of the nap, the phone, a visit in progress, the notice timer, and lastly a search for a
    /// waker.
    /// </summary>
    static bool Sleeping(float now) {
        if (_wokenBy != null) {
            string why = _wokenBy;
            _wokenBy = null;
            WakeUp(true, why);
            return false;
        }
        // Sleep is credited in chunks of at least DozeStep game hours.
        if (_dozing != null && now - _creditedUntil >= DozeStep) Credit(now);
        if (now >= _wakeAt) { WakeUp(false, "slept it off"); return false; }
        if (CitizenContact.Phone.Busy) { WakeUp(true, "the phone"); return false; }
        if (_visit != null && !_visit.Over) return true;
        _visit = null;
        if (now < _noticeAt) return true;
        var waker = Waker();
        // With nobody to notice, the room is checked again after DozeStep.
        if (waker == null) { _noticeAt = now + DozeStep; return true; }
        // A caring colleague brings coffee only if it is ready; otherwise they come over to wake
        // you.
        bool caring = Coffee.Caring(waker) && Coffee.Ready;
        // Reaching you calls Arrived, and giving up calls GaveUp.
        _visit = CitizenContact.Approach.Start(waker, "", caring ? "coffee for the sleeping detective" : "waking the detective",
            _ => Arrived(waker, caring), v => GaveUp(v, waker, caring), 0.5f, 10, false, false, 2.5f, 0f);
        if (_visit == null) _noticeAt = now + DozeStep;
        else Plugin.Log.LogInfo($"[doze] {waker.GetCitizenName()} noticed you asleep and is coming over{(caring ? " (with coffee)" : "")}");
        return true;
    }

    /// <summary>
    /// Picks the closest director or officer who is alive, awake, not in conversation, in the
    /// player's room (compared by Pointer) and hasn't come over this nap.
    /// </summary>
    static Human? Waker() {
        var player = Player.Instance;
        var room = player?.currentRoom;
        if (room == null) return null;
        var division = Employment.Division;
        return DivisionCases.Officers(division).Prepend(division?.director)
            .Where(h => h != null && !h.isDead && !h.isAsleep && !h.inConversation && h.currentRoom != null
                && h.currentRoom.Pointer == room.Pointer && !_letSleep.Contains(h.humanID))
            .OrderBy(h => Vector3.Distance(h.transform.position, player!.transform.position))
            .FirstOrDefault();
    }

    static void GaveUp(CitizenContact.Visit v, Human who, bool caring) {
        _visit = null;
        var room = Player.Instance?.currentRoom;
        // This one give-up reason still counts as arriving if the colleague stands awake in your
        // room.
        if (v.GaveUp == "couldn't reach you in time" && room != null && who.currentRoom != null
            && who.currentRoom.Pointer == room.Pointer && !who.isAsleep && !who.isDead) {
            Plugin.Log.LogInfo($"[doze] {who.GetCitizenName()} is in the room but didn't walk up; counting it as coming over");
            Arrived(who, caring);
        }
    }

    static void Arrived(Human who, bool caring) {
        _visit = null;
        // The nap may already be over, for example after the phone rang.
        if (!Asleep) return;
        // Noting them first keeps Waker from picking them again during this nap.
        _letSleep.Add(who.humanID);
        if (caring) { Coffee.Bring(who, true); return; }
        // The captain is whoever's job has isOwner set.
        bool captain = who.job?.isOwner ?? false;
        float now = SessionData.Instance.gameTime;
        string line = captain
            ? CaptainVoice.Pick(
                new[] { "Detective. Wake up. You're drooling on the report.", "Rise and shine. The report won't write itself." },
                new[] { "Up. This isn't a hotel.", "Asleep at your desk. On my floor. Up." },
                new[] { "Hey. Hey. You fell asleep. Go home if you need to, alright?", "Wake up, sleepyhead. Maybe call it a day?" },
                new[] { "Detective? Detective! Oh, you're asleep. You scared me.", "Wake up! What if someone from upstairs saw you?" },
                new[] { "Sleeping on duty is not permitted. Wake up.", "Detective, you are asleep at your terminal. That is noted." },
                new[] { "Riveting report, I take it.", "Don't get up on my account. Oh wait, do." })
            : TaskTalk.Gruff(who) ? TaskTalk.One(new[] { "Oi. Wake up. Captain's around.", "You snore, you know that?" })
            : TaskTalk.Nervous(who) ? TaskTalk.One(new[] { "Sorry, sorry, you were asleep. The captain might come by...", "Are you alright? You were out cold." })
            : TaskTalk.Chatty(who) ? TaskTalk.One(new[] { "Long night? Rise and shine!", "Morning, sunshine! Sleep well?" })
            : TaskTalk.One(new[] { "Hey. You fell asleep.", "Wake up, you're on the keyboard." });
        // The captain only costs rating when you are on a current shift and not off sick.
        if (captain && !Shifts.Sick(now) && Shifts.Current(now) != null)
            Ratings.Me(-1f, "caught asleep at the cruncher");
        WakeUp(true, who.GetCitizenName());
        if (!captain) Colleagues.Event(who.humanID, Colleagues.Kind.WokeYou, 0f);
        // Only a colleague who catches you on shift may tell. AskedSecret is reset so that only a
        // request made after this wake lowers the chance.
        if (!captain && !Shifts.Sick(now) && Shifts.Current(now) != null) {
            _tellBy = who.humanID;
            _tellAt = now + TellAfter;
            AskedSecret = false;
        }
        try {
            Player.Instance?.OnReturnFromUseComputer();
        } catch (Exception e) { Plugin.Log.LogWarning($"[doze] couldn't get you up from the cruncher: {e.Message}"); }
        // Set after WakeUp so other code can see who woke you, what they said and when.
        WokenBy = who.humanID;
        WokenLine = line;
        WokenAt = SessionData.Instance.gameTime;
        // If the walk-up can't start, the line is said from where they stand.
        if (CitizenContact.Approach.Start(who, line, "woke you, says so", null, null, 0.25f, 10, false, true, 3f, 0f) == null)
            Remarks.Say(who, line, 0.25f, "woke you", 1.2f);
    }

    static void Fade(bool asleep) {
        try {
            // Fades to black over 2 s when dozing off and back over 0.75 s when waking.
            InterfaceController.Instance?.Fade(asleep ? 1f : 0f, asleep ? 2f : 0.75f, false);
        } catch (Exception e) { Plugin.Log.LogWarning($"[doze] fade: {e.Message}"); }
    }

    /// <summary>
    /// Reports the time since the last credit and moves _creditedUntil forward. If the call fails,
    /// both incremental methods are dropped, so WakeUp falls back to Napped.
    /// </summary>
    static void Credit(float now) {
        float slept = now - _creditedUntil;
        _creditedUntil = now;
        if (slept <= 0f || _dozing == null) return;
        try {
            _dozing.Invoke(null, new object[] { slept });
        } catch (Exception e) {
            Plugin.Log.LogWarning($"[doze] Dozing: {e.Message}");
            _wokeFromDoze = null;
            _dozing = null;
        }
    }

    /// <summary>
    /// woken tells the hook whether something woke you, as opposed to sleeping it off or getting
    /// up.
    /// </summary>
    static void WakeUp(bool woken, string why) {
        Fade(false);
        if (_visit != null && !_visit.Over) CitizenContact.Approach.Cancel(_visit, "you woke up");
        _visit = null;
        _wokenBy = null;
        float now = SessionData.Instance.gameTime;
        // Measured in game hours from the nap's start; the log multiplies by 60 to show minutes.
        float slept = Math.Max(0f, now - _since);
        string? said = null;
        // The incremental path credits the remaining time before WokeFromDoze. Otherwise Napped
        // gets the whole nap at once.
        if (_dozing != null && _wokeFromDoze != null) {
            Credit(now);
            try {
                said = _wokeFromDoze.Invoke(null, new object[] { slept, woken }) as string;
            } catch (Exception e) { Plugin.Log.LogWarning($"[doze] WokeFromDoze: {e.Message}"); }
        } else {
            try {
                said = _napped?.Invoke(null, new object[] { slept, woken }) as string;
            } catch (Exception e) { Plugin.Log.LogWarning($"[doze] Napped: {e.Message}"); }
        }
        _creditedUntil = _wakeAt = _since = -1f;
        _drowse = 0f;
        // Colleagues who came over may come again next nap.
        _letSleep.Clear();
        Plugin.Log.LogInfo($"[doze] woke up after {slept * 60f:0} min ({why}){(said != null ? ": \"" + said + "\"" : "")}");
        // A hook reply is shown as the player's speech; a null reply stays silent.
        if (said == null) return;
        try {
            GameMessage.ShowPlayerSpeech(said, 3.5f, true);
        } catch (Exception e) { Plugin.Log.LogWarning($"[doze] couldn't say it: {e.Message}"); }
    }

    const float NoticeMin = 1f / 3f, NoticeMax = 0.75f;   // game hours asleep before anyone may notice
    const float TellAfter = 0.5f;                         // game hours before a colleague may tell the captain
    const float DozeStep = 0.25f;                         // game hours between credits and between looks for a waker
    const float MinNapHours = 0.5f, MaxNapHours = 2.5f;
    const float Ask = 1f, DrowsyAt = 0.6f;
    /// <summary>
    /// Starts infinite, so nobody dozes until the hook has been asked.
    /// </summary>
    static float _minutes = float.PositiveInfinity;   // minutes it would take to fall asleep, from Creature Discomforts
    static float _drowse, _nextAsk;                   // drowsiness 0..1; next real time to ask for _minutes
    static bool _force;                                // DebugNow
    /// <summary>
    /// -1 marks each as unset, and Asleep reads _since.
    /// </summary>
    static float _since = -1f, _wakeAt = -1f, _noticeAt = -1f, _creditedUntil = -1f;
    public static float WokenAt { get; private set; } = -100f;
    public static string WokenLine { get; private set; } = "";
    public static int WokenBy { get; private set; } = -1;
    static readonly HashSet<int> _letSleep = new();   // already came over during this nap
    static int _tellBy = -1; static float _tellAt = -1f;   // colleague who may tell the captain you slept on shift
}
