using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DetectiveRoutine.Dialog;
using HarmonyLib;
using SOD.Common;
using SOD.Common.Helpers;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>
/// Call-outs: being called out to a murder scene when the enforcers are called to it.
///
/// The captain either rings the player or leaves a memo. Getting to the scene before the
/// deadline counts as signing in: during a running shift it is the sign-in for that shift,
/// before an early shift it starts that shift early with the early hours paid on top, and
/// otherwise it is an emergency shift, paid once the crime-scene report is filed. On sick
/// leave there is nothing to attend; the captain writes with the coroner's findings later.
/// </summary>
public static class CallOuts
{
    /// <summary>How a call-out was passed over: left as a memo, or a phone rang, or the
    /// phone was answered. Serialised as a plain int, so the order these sit in is
    /// save-file order. Do not reorder them.</summary>
    public enum Contact { Memo, Ringing, Answered }

    /// <summary>One outing. Serialised into the save, and kept for two weeks after the
    /// call so the pay can still be settled.</summary>
    public sealed class CallOut
    {
        public float CalledAt { get; set; }
        public float Deadline { get; set; }

        /// <summary>The call came while a shift was running with enough of it left, so going
        /// is the shift and there is nothing extra to sign.</summary>
        public bool OnShift { get; set; }

        /// <summary>True once it has run past its deadline without being attended. Kept as
        /// its own flag rather than inferred, because attended-but-late and never-attended
        /// are different stories.</summary>
        public bool Expired { get; set; }

        /// <summary>The crime-scene report for the scene has been filed.</summary>
        public bool Reported { get; set; }

        public bool Paid { get; set; }

        /// <summary>How the captain told them about it. See Contact.</summary>
        public Contact Told { get; set; }

        /// <summary>On sick leave, so he was written with the details rather than told to
        /// go, and there is nothing to attend and no deadline to miss.</summary>
        public bool SickLeave { get; set; }

        public int MurderId { get; set; } = -1;

        /// <summary>Storyline.Reports scene key: a positive AddressId, or -(StreetId + 2) for a street.</summary>
        public int Scene { get; set; } = -1;

        /// <summary>City name for the scene, kept for the memo and the journal.</summary>
        public string Place { get; set; } = "";

        /// <summary>Game time he showed up, or -1.</summary>
        public float AttendedAt { get; set; } = -1f;

        /// <summary>When to write him with the coroner's findings while on sick leave, or -1.</summary>
        public float BriefAt { get; set; } = -1f;

        /// <summary>The call starts a later shift early. -1 = not one of those calls;
        /// anything else is when that shift begins.
        ///
        /// Carried as a start time because Shifts.All is saved to disk and read back on load,
        /// so object identity is not a thing you can rely on. Matching on the shift's Start
        /// time is, and it survives a save.</summary>
        public float EarlyShift { get; set; } = -1f;
    }

    private static List<CallOut> _calls = new List<CallOut>();

    // Calls go after this long once paid, never attended or on shift; any call after twice that.
    private const float KeepHours = 336f; // 14 days
    private static float _nextCheck;

    private const InterfaceControls.Icon CallIcon = (InterfaceControls.Icon)27;
    private const InterfaceControls.Icon SceneIcon = (InterfaceControls.Icon)28;

    // ---------- persistence ----------

    public static List<CallOut> Save() => _calls.ToList();

    /// <summary>
    /// A null list from an old or empty save becomes an empty one.
    /// </summary>
    public static void Load(List<CallOut> calls) => _calls = calls ?? new List<CallOut>();

    public static void Reset() => _calls = new List<CallOut>();

    // ---------- matching ----------

    private static bool Attended(CallOut c) => c.AttendedAt >= 0f;

    public static bool IsEarly(CallOut c) => c.EarlyShift >= 0f;

    /// <summary>The shift a call refers to, matched by start time rather than by reference.
    /// Null for an ordinary call, or if the shift it was about has gone.</summary>
    public static Shifts.Shift EarlyShiftOf(CallOut c) =>
        IsEarly(c) ? Shifts.All.Where(s => Math.Abs(s.Start - c.EarlyShift) < 1f).OrderBy(s => Math.Abs(s.Start - c.EarlyShift)).FirstOrDefault() : null;

    private static bool Matches(CallOut c, Shifts.Shift s) => IsEarly(c) && EarlyShiftOf(c) == s;

    /// <summary>Is an early call-in for this shift still waiting to be attended?</summary>
    public static bool CallingInEarly(Shifts.Shift s)
    {
        // With no session the time is 0, which still passes any deadline set later.
        var now = SessionData.Instance?.gameTime ?? 0f;
        return _calls.Any(c => Matches(c, s) && !Attended(c) && !c.Expired && now <= c.Deadline);
    }

    /// <summary>Extra pay for getting there early: the hours between the call and the
    /// start of the shift, at most the call-out window, at the shift's own rate, times the
    /// multiplier.</summary>
    public static int EarlyBonus(CallOut c, Shifts.Shift s, float perShift)
    {
        // The early hours are clamped to [0, call-out window]; e.g. called at 5.0 for a shift
        // starting at 7.0 with a 3-hour window pays 2 hours, called at 3.0 pays 3, and a start
        // already passed pays 0.
        var early = Math.Min(Math.Max(0f, s.Start - c.CalledAt), Math.Max(0.25f, Plugin.Cfg.CallOutHours.Value));
        // Hourly rate from the shift's pay; the 0.25 floor keeps a zero- or negative-length shift
        // from dividing by zero. E.g. 120 over an 8-hour shift is 15 an hour, so 2 early hours at
        // multiplier 1.5 round to 45.
        var rate = perShift / Math.Max(0.25f, s.End - s.Start);
        return (int)Math.Round(early * rate * Math.Max(1f, (float)Plugin.Cfg.CallOutPayMultiplier.Value));
    }

    /// <summary>Attended early calls for this shift that haven't been paid for yet.</summary>
    public static List<CallOut> EarlyPayable(Shifts.Shift s) =>
        _calls.Where(c => Matches(c, s) && Attended(c) && !c.Paid).ToList();

    /// <summary>The stable key for a scene, same as Storyline.Reports uses. Null if it is
    /// neither an address nor a street.</summary>
    public static int? SceneKey(NewGameLocation location)
    {
        if (location == null) return null;
        var address = location.thisAsAddress;
        if (address != null) return address.id;
        var street = location.thisAsStreet;
        // Streets map to -2, -3, ... so a street key is never 0 or the -1 that CallOut.Scene
        // starts with, and never clashes with a positive address id.
        if (street != null) return -(street.streetID + 2); // never 0, so never clashes with no-location
        return null;
    }

    // ---------- being called ----------

    /// <summary>The enforcers were called to a murder.</summary>
    public static void OnEnforcerCall(NewGameLocation location)
    {
        if (!Employment.Employed || location == null) return;
        var murder = CrimeScenes.MurderAt(location);
        var key = SceneKey(location);
        if (murder == null || key == null)
        {
            if (Plugin.Cfg.DebugLogging.Value)
                Plugin.Log.LogInfo($"[callout] enforcer call at {location.name}: {(murder == null ? "no murder there" : "not an address or a street")}");
            return;
        }

        var now = SessionData.Instance.gameTime;

        // One call per murder, and per place for a day: two murders stacked in one flat
        // should not buy two trips.
        if (_calls.Any(c => c.MurderId == murder.murderID || (c.Scene == key.Value && c.CalledAt > now - 24f)))
        {
            if (Plugin.Cfg.DebugLogging.Value)
                Plugin.Log.LogInfo($"[callout] {location.name}: already called out for this murder or place");
            return;
        }

        Call(murder, location, key.Value, false);
    }

    /// <summary>Debug. Calls you out to the most recent murder scene right away, regardless
    /// of sick leave or a running shift. Takes the existing call for that murder off first,
    /// so calling it out twice doesn't silently do nothing.</summary>
    /// <param name="viaPhone">Ring the player even when call-outs by phone are switched off.</param>
    public static bool Debug(bool viaPhone = false)
    {
        var mc = MurderController.Instance;
        MurderController.Murder latest = null;
        if (mc != null)
            foreach (var list in new[] { mc.activeMurders, mc.inactiveMurders })
            {
                if (list == null) continue;
                var enumerator = list.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var m = enumerator.Current;
                    if (m?.location == null || SceneKey(m.location) == null) continue;
                    if (latest == null || m.murderID > latest.murderID) latest = m;
                }
            }
        if (!Employment.Employed || latest == null)
        {
            Plugin.Log.LogInfo($"[callout] debug: {(Employment.Employed ? "no murder scene to call you out to" : "you're not on the force")}");
            return false;
        }
        _calls.RemoveAll(c => c.MurderId == latest.murderID);
        Call(latest, latest.location, SceneKey(latest.location).Value, true, viaPhone);
        return true;
    }

    private static void Call(MurderController.Murder murder, NewGameLocation location, int key, bool force, bool viaPhone = false)
    {
        var now = SessionData.Instance.gameTime;
        // Sick leave is skipped on the debug path only.
        if (!force && Shifts.Sick(now))
        {
            // Not called out: the captain writes with the coroner's findings once
            // they can be known.
            var wait = Math.Max(0f, Math.Max(Plugin.Cfg.HoursToTimeOfDeath.Value, Plugin.Cfg.HoursToWeapon.Value));
            var address = location.thisAsAddress;
            _calls.Add(new CallOut {
                MurderId = murder.murderID, Scene = key,
                Place = address != null ? address.name : location.name,
                CalledAt = now, Deadline = now, SickLeave = true, BriefAt = now + wait
            });
            Plugin.Log.LogInfo($"[callout] body at {location.name}, but you're on sick leave until {Shifts.Clock(Shifts.SickUntil)}: " +
                               $"no call-out, the captain will write with the coroner's findings at {Shifts.Clock(now + wait)}");
            return;
        }

        var loc = location.thisAsAddress;
        var place = loc != null ? loc.name : location.name;
        var hours = Math.Max(0.25f, Plugin.Cfg.CallOutHours.Value);
        // The debug path never looks for a running or upcoming shift, so a forced call is always
        // an emergency shift.
        var shift = force ? null : Shifts.All.FirstOrDefault(s => now >= s.Start && now < s.End && s.State != Shifts.State.Cancelled);

        // It only counts as on shift if at least the whole call-out window of the
        // running shift is left.
        var onShift = shift != null && shift.End - now >= hours;

        // Otherwise, a shift starting within the call-out window is started early by it.
        var early = onShift ? null
            : Shifts.All.Where(s => s.Start > now && s.Start <= now + hours && s.State != Shifts.State.Cancelled && s.State != Shifts.State.Missed)
                        .OrderBy(s => s.Start).FirstOrDefault();

        var call = new CallOut
        {
            MurderId = murder.murderID,
            Scene = key,
            Place = place,
            CalledAt = now,
            Deadline = now + hours,
            OnShift = onShift,
            EarlyShift = early?.Start ?? -1f,
        };
        _calls.Add(call);
        Plugin.Log.LogInfo($"[callout] called out to {place} (murder {murder.murderID}), be there by {Shifts.Clock(call.Deadline)}{(force ? " [debug]" : "")}");
        if (early != null)
            Plugin.Log.LogInfo($"[callout] early call-in: your {Shifts.Describe(early)} shift starts {early.Start - now:0.##}h early; " +
                               $"the scene counts as signing in (state {early.State})");

        var player = Player.Instance?.currentGameLocation;
        // Compares the underlying native pointers, so two managed wrappers of the same game
        // location count as equal.
        var alreadyThere = player != null && player.Pointer == location.Pointer;

        // Ring if phoning is on (or asked for) and the phone can ring; otherwise, or when
        // already standing at the scene, leave a memo.
        var phoned = Plugin.Cfg.CallOutByPhone.Value || viaPhone;
        // Only a successful ring sets Ringing; if the ring cannot start, a memo goes instead. A
        // ring that goes unanswered is expected to come back through Memo.
        if (!alreadyThere && phoned && CaptainCalls.RingCallOut(call))
            call.Told = Contact.Ringing;
        else
            Memo(call, alreadyThere ? "already on the scene" : "no phone call");

        // Attending runs after the memo, so the memo still goes out while the call is unattended.
        if (alreadyThere) Attend(key, "already there");
    }

    // ---------- the captain's line ----------

    /// <summary>The address a call's scene is at, or null for a street or an unknown one.</summary>
    private static NewAddress AddressOf(CallOut call)
    {
        var addresses = CityData.Instance?.addressDictionary;
        return call.Scene >= 0 && addresses != null && addresses.TryGetValue(call.Scene, out var a) ? a : null;
    }

    /// <summary>Who's stood down there, said so they know who to check in with.</summary>
    public static string Guard(CallOut call) => call.Scene < 0
        ? "the officer at the cordon"
        : "the officer on the door";

    /// <summary>The call-out as a memo, when there was no phone call or the ring went
    /// unanswered.</summary>
    public static void Memo(CallOut call, string why)
    {
        // Already told out loud: one record is enough.
        if (call.Told == Contact.Answered) return;
        // Set before the attended or expired check, so a ring that turns into nothing still leaves
        // the call marked as a memo and AfterLoad won't treat it as ringing.
        call.Told = Contact.Memo;
        if (Attended(call) || call.Expired) return; // a late ring isn't news of a dead deadline
        var now = SessionData.Instance.gameTime;
        var where = MailLinks.PlaceLink(Reports.SceneOf(call.Scene), call.Place);
        var guard = Guard(call);
        // Hours left until the deadline, never negative, used in the emergency-shift wording.
        var hours = Math.Max(0f, call.Deadline - now);
        if (Plugin.Cfg.DebugLogging.Value)
            Plugin.Log.LogInfo($"[callout] memo for {call.Place} ({why})");
        var time = Shifts.Clock(call.Deadline);
        var tail = $"|receiver.casualname|, we have a body at {where}.";
        Captain.Memo("Call-out",
            call.OnShift
                ? CaptainVoice.Pick(
                    new[] { $"{tail} You're on shift, so drop what you're doing and be on the scene " +
                            $"by {time}. Check in with {guard}: that counts as signing in for today." },
                    new[] { $"{tail} You're on shift. Drop everything, be on the scene by {time}. Check in with {guard}; that's your sign-in." },
                    new[] { $"{tail} I know you're in the middle of something, but I need you there by {time}. " +
                            $"Check in with {guard}: that counts as signing in for today." },
                    new[] { $"{tail} You're on shift, so please drop everything and get there by {time}. " +
                            $"Check in with {guard}, that counts as signing in for today. Hurry." },
                    new[] { $"{tail} As the detective on shift, you are to attend the scene by {time}. " +
                            $"Report to {guard} on arrival; that counts as signing in for today." },
                    new[] { $"{tail} Whatever you're doing, it's less interesting than this. Be on the scene by {time} " +
                            $"and check in with {guard}: that counts as signing in for today." })
                : IsEarly(call)
                    ? CaptainVoice.Pick(
                        new[] { $"{tail} Your shift starts early today: be on the scene by {time} and check in with {guard}. " +
                                "That counts as signing in, no need to come by the office. " +
                                "The early hours are paid on top, and the scene report will do for your shift report." },
                        new[] { $"{tail} Your shift starts early. Scene by {time}, check in with {guard}; that's your sign-in, skip the office. " +
                                "Early hours paid on top. The scene report is your shift report." },
                        new[] { $"{tail} Sorry to start your day early. Be on the scene by {time} and check in with {guard}; " +
                                "that counts as signing in, no need to come by the office. " +
                                "The early hours are paid on top, and the scene report will do for your shift report." },
                        new[] { $"{tail} I need you early, I'm sorry. Be on the scene by {time} and check in with {guard}. " +
                                "That counts as signing in, don't bother with the office. " +
                                "The early hours are paid on top, and the scene report will do for your shift report." },
                        new[] { $"{tail} Your shift is brought forward: attend the scene by {time} and report to {guard}. " +
                                "This counts as signing in; you need not come to the office. " +
                                "Early hours are paid on top, and the scene report stands in for your shift report." },
                        new[] { $"{tail} Rise and shine, your shift starts early today. Be on the scene by {time} and check in with {guard}; " +
                                "that counts as signing in, so you're spared the office coffee. " +
                                "The early hours are paid on top, and the scene report will do for your shift report." })
                    : CaptainVoice.Pick(
                        new[] { $"{tail} I need you on the scene by {time}, {hours:0.#} hours from now. " +
                                $"Check in with {guard}, and get the scene report to me fast." },
                        new[] { $"{tail} Scene by {time}, {hours:0.#} hours. Check in with {guard}. Scene report fast." },
                        new[] { $"{tail} I'm sorry to call you in. I need you on the scene by {time}, {hours:0.#} hours from now. " +
                                $"Check in with {guard}, and send me the scene report when you can." },
                        new[] { $"{tail} I need you on the scene by {time}, that's {hours:0.#} hours from now. " +
                                $"Check in with {guard}. And please, get the scene report to me fast." },
                        new[] { $"{tail} You are called out: be on the scene by {time}, {hours:0.#} hours from now. " +
                                $"Report to {guard} on arrival and file the scene report promptly." },
                        new[] { $"{tail} I know, I know, your night off. The killer didn't check your schedule. " +
                                $"I need you on the scene by {time}, {hours:0.#} hours from now. Check in with {guard}, and get the scene report to me fast." }),
            true);
        Notify(NoticeText(call), CallIcon);
    }

    private static string NoticeText(CallOut call) =>
        $"Call-out: a body at {call.Place}. Be on the scene by {Shifts.Clock(call.Deadline)}." +
        (IsEarly(call) ? " Your shift starts early: that counts as signing in." : "");

    /// <summary>The player answered the phone: the call was told out loud, so no memo
    /// follows for it.</summary>
    public static void OnPhoneAnswered(CallOut call)
    {
        call.Told = Contact.Answered;
        Plugin.Log.LogInfo($"[callout] told about {call.Place} by phone");
        Notify(NoticeText(call), CallIcon);
    }

    /// <summary>A load can cut off a ringing call. One still open to attend becomes a
    /// memo; one past its window is just marked as a memo, with nothing sent.</summary>
    public static void AfterLoad()
    {
        var now = SessionData.Instance?.gameTime ?? 0f;
        foreach (var c in _calls)
            if (c.Told == Contact.Ringing && !c.Expired && !Attended(c) && now <= c.Deadline)
                Memo(c, "the call was cut off by loading");
            else if (c.Told == Contact.Ringing)
                c.Told = Contact.Memo; // past its window with nothing done: nothing's waiting, so no memo
    }

    // ---------- where you are ----------

    /// <summary>The most recent call still open to attend, or null.</summary>
    public static CallOut Open()
    {
        var now = SessionData.Instance?.gameTime ?? 0f;
        return _calls.Where(c => !c.SickLeave && !Attended(c) && !c.Expired && now <= c.Deadline)
                     .OrderByDescending(c => c.CalledAt).FirstOrDefault();
    }

    /// <summary>The most recent call that wasn't made during sick leave, whatever its state.</summary>
    public static CallOut Latest() =>
        _calls.Where(c => !c.SickLeave).OrderByDescending(c => c.CalledAt).FirstOrDefault();

    // ---------- arriving ----------

    /// <summary>He walked into this location.</summary>
    public static void OnEnter(NewGameLocation location)
    {
        var key = SceneKey(location);
        if (key != null) Attend(key.Value, "walked in");
    }

    /// <summary>He's at a scene, however he got there. Ignores anything that isn't still
    /// holding an open call for this exact scene, so calling it more often than needed is
    /// harmless.</summary>
    public static void Attend(int key, string how)
    {
        if (!Employment.Employed || _calls.Count == 0) return;
        var now = SessionData.Instance.gameTime;
        // Takes the first open call at this scene; the one-call-per-scene-per-day rule normally
        // leaves only one.
        var call = _calls.FirstOrDefault(c => c.Scene == key && !c.SickLeave && !Attended(c) && !c.Expired && now <= c.Deadline);
        if (call == null) return;

        call.AttendedAt = now;

        // The call was out for an early start, but that shift is gone, cancelled or missed,
        // so the scene is an ordinary emergency shift after all.
        var early = EarlyShiftOf(call);
        // Checked after AttendedAt is set, so even a fallen-through early call stays attended;
        // clearing EarlyShift moves it into Payable and WorkedBetween as an emergency shift.
        if (IsEarly(call) && (early == null || early.State == Shifts.State.Cancelled || early.State == Shifts.State.Missed))
        {
            Plugin.Log.LogInfo($"[callout] early call-in to {call.Place}: the shift is {(early == null ? "gone" : early.State.ToString())}, " +
                               "so it's an ordinary emergency shift");
            call.EarlyShift = -1f;
            early = null;
        }

        Plugin.Log.LogInfo($"[callout] on the scene at {call.Place} ({how}), {call.Deadline - now:0.#}h to spare" +
            (call.OnShift ? ", during your shift" : early != null ? ", early call-in for " + Shifts.Describe(early) : ""));

        // During the shift, or for a scheduled early shift, being here is the sign-in,
        // dated from the call. Otherwise it is an emergency shift.
        if (call.OnShift)
            Shifts.CheckIn(call.CalledAt);
        else if (early != null)
        {
            // An early shift that has already started isn't checked in again.
            if (early.State == Shifts.State.Scheduled)
                Shifts.CheckIn(call.CalledAt, early);
            else
                // Already running: nothing about sign-in has changed, only where he is.
                Notify("Call-out: you're on the scene. Your shift started early.", SceneIcon);
        }
        else
            Notify("Call-out: you're on the scene. This counts as an emergency shift.", SceneIcon);

        // Expect the crime-scene report; if it's already written, the call is reported.
        Reports.Expect(Reports.Kind.CrimeScene, "Crime scene: " + call.Place, key);
        // Covers a report written before he arrived, since OnSceneReport only marks calls that are
        // already attended.
        if (Reports.Written(Reports.Kind.CrimeScene, key)) call.Reported = true;
    }

    /// <summary>Is this shift covered by an attended call: its own early call-in, or an
    /// on-shift call attended during it?</summary>
    public static bool CoversShift(Shifts.Shift s) =>
        _calls.Any(c => Attended(c) && (Matches(c, s) || (c.OnShift && c.AttendedAt >= s.Start - 1f && c.AttendedAt < s.End)));

    // ---------- the report, and getting paid ----------

    /// <summary>A crime-scene report was filed for a scene. Marks attended calls there
    /// reported, and the shift they were attended in, or started early, reported too.</summary>
    public static void OnSceneReport(float reference)
    {
        // The report reference arrives as a float scene key; rounding recovers the int key.
        var scene = (int)Math.Round(reference);
        foreach (var c in _calls)
        {
            if (c.Scene != scene || !Attended(c) || c.Reported) continue;
            c.Reported = true;
            if (c.OnShift)
                foreach (var s in Shifts.All)
                    if (c.AttendedAt >= s.Start - 1f && c.AttendedAt < s.End)
                    {
                        s.Reported = true;
                        // The shift report is done, so it is no longer expected.
                        Reports.DropShiftReport(s.Start);
                    }
            var early = EarlyShiftOf(c);
            if (early != null)
            {
                early.Reported = true;
                Reports.DropShiftReport(early.Start);
            }
            if (Plugin.Cfg.DebugLogging.Value)
                Plugin.Log.LogInfo($"[callout] scene report for {c.Place} filed: the emergency shift will be paid at the end of the captain's day");
        }
    }

    /// <summary>Attended, reported emergency call-outs not yet paid. On-shift and early
    /// calls are paid with their shift instead.</summary>
    public static List<CallOut> Payable() =>
        _calls.Where(c => Attended(c) && !c.OnShift && !IsEarly(c) && !c.Paid && (c.Reported || Reports.Written(Reports.Kind.CrimeScene, c.Scene))).ToList();

    /// <summary>Emergency call-outs attended in [from, to). On-shift and early calls are
    /// left out, since their shift already counts.</summary>
    public static int WorkedBetween(float from, float to) =>
        _calls.Count(c => Attended(c) && !c.OnShift && !IsEarly(c) && c.AttendedAt >= from && c.AttendedAt < to);

    // ---------- the clock ----------

    /// <summary>Sends due sick-leave memos, expires missed calls and drops old ones.
    /// Throttled to once every five seconds.</summary>
    public static void Tick(float now)
    {
        if (!Employment.Employed || _calls.Count == 0) return;
        // Real time, not game time, so the throttle holds at any game speed or while paused.
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 5f;

        foreach (var c in _calls)
        {
            if (!c.SickLeave || c.BriefAt < 0f || now < c.BriefAt) continue;
            // Cleared before sending, so a memo that throws is logged once rather than retried
            // every five seconds.
            c.BriefAt = -1f;
            try { SickBrief(c); }
            catch (Exception e) { Plugin.Log.LogError($"[callout] sick-leave memo for {c.Place}: {e}"); }
        }

        foreach (var c in _calls)
        {
            // On-shift calls never expire; an on-shift call that is missed simply counts for
            // nothing extra.
            if (c.SickLeave || c.OnShift || Attended(c) || c.Expired || now <= c.Deadline) continue;
            c.Expired = true;
            Plugin.Log.LogInfo($"[callout] call-out to {c.Place} expired: you never showed up, no emergency shift");
            // No deduction for this: the lost emergency shift is the cost.
        }

        // Nothing goes before two weeks. After that a call goes if it was paid, never attended or
        // on shift; an attended, unpaid emergency or early call waits until four weeks, so its pay
        // can still be settled.
        _calls.RemoveAll(c => c.CalledAt < now - KeepHours && (c.Paid || !Attended(c) || c.OnShift || c.CalledAt < now - KeepHours * 2));
    }

    private static void SickBrief(CallOut call)
    {
        if (!Employment.Employed) return;
        var murder = FindMurder(call.MurderId);
        var victim = murder?.victim;
        var where = MailLinks.PlaceLink(Reports.SceneOf(call.Scene), call.Place);
        var who = victim == null ? "" : MailLinks.Citizen(victim, victim.GetCitizenName());

        // The coroner's findings: only the parts that are known.
        var death = victim?.death;
        string tod = null, weapon = null;
        // A zero or negative upper bound is taken to mean no time of death is known yet.
        if (death != null && death.timeOfDeathRange.y > 0f)
        {
            tod = BriefingLogic.Clock(death.timeOfDeathRange.x);
            weapon = BriefingLogic.Clock(death.timeOfDeathRange.y);
        }
        var instrument = murder == null ? null : BriefingLogic.WeaponName(murder);
        var label = tod == null
            ? instrument == null ? "The coroner hasn't given us much yet: no time of death, no weapon."
                                 : $"The coroner can't pin down the time of death yet. Looks like it was done with {instrument}."
            : instrument == null ? $"The coroner puts the time of death between {tod} and {weapon}. Nobody can say yet what did it."
                                 : $"The coroner puts the time of death between {tod} and {weapon}. Looks like it was done with {instrument}.";

        var account = victim == null
            ? $"we have a body at {where}."
            : $"we have a body at {where}: {who}.";
        var message = CaptainVoice.Pick(
            new[]
            {
                string.Concat($"|receiver.casualname|, while you're laid up: {account} {label} Nothing for you to do. ",
                              "I just want you up to speed when you're back."),
                string.Concat($"|receiver.casualname|, so you don't read it in the papers first: {account} {label} ",
                              "Rest. It'll still be there when you're on your feet."),
                string.Concat($"|receiver.casualname|, for your information only, you're still on sick leave: {account} {label} ",
                              "Don't go anywhere near the scene. That's an order."),
            },
            new[]
            {
                $"|receiver.casualname|, for your information: {account} {label} You're on sick leave. Stay away from the scene.",
                $"|receiver.casualname|, {account} {label} Not your problem till you're back. Rest. That's an order.",
            },
            new[]
            {
                string.Concat($"|receiver.casualname|, I hope you're feeling better. So you don't hear it from the papers: {account} {label} ",
                              "Nothing for you to do. Just rest and get well."),
                $"|receiver.casualname|, just keeping you in the loop: {account} {label} We've got it covered. Look after yourself.",
            },
            new[]
            {
                string.Concat($"|receiver.casualname|, I know you're on leave, but I had to tell someone: {account} {label} ",
                              "Don't come in. I mean it. Rest."),
                $"|receiver.casualname|, another one while you're out: {account} {label} I wish you were here. Don't come in, though.",
            },
            new[]
            {
                string.Concat($"|receiver.casualname|, for your information while on sick leave: {account} {label} ",
                              "No action is required of you. Do not attend the scene."),
                string.Concat($"|receiver.casualname|, a note for your file so you're current on your return: {account} {label} ",
                              "Sick leave means no casework."),
            },
            new[]
            {
                string.Concat($"|receiver.casualname|, the city didn't take a day off just because you did: {account} {label} ",
                              "Nothing for you to do. Your only assignment is the couch. I'll know if you skip it."),
                string.Concat($"|receiver.casualname|, news from the front while you're out: {account} {label} ",
                              "We'll muddle along without you, somehow. Stay away from the scene and get well."),
            });
        Captain.Memo("While you're out", message, true);
        Plugin.Log.LogInfo($"[callout] sick-leave memo about {call.Place} (murder {call.MurderId}): " +
                           $"time of death {(tod == null ? "unknown" : $"{tod}-{weapon}")}, weapon {instrument ?? "unknown"}");
    }

    /// <summary>The murder with this id among MurderController's active and inactive
    /// murders, or null.</summary>
    private static MurderController.Murder FindMurder(int murderId)
    {
        var mc = MurderController.Instance;
        if (mc == null) return null;
        foreach (var list in new[] { mc.activeMurders, mc.inactiveMurders })
        {
            if (list == null) continue;
            var enumerator = list.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var m = enumerator.Current;
                if (m != null && m.murderID == murderId) return m;
            }
        }
        return null;
    }

    private static void Notify(string text, InterfaceControls.Icon icon) =>
        Lib.GameMessage.Broadcast(text, InterfaceController.GameMessageType.notification, icon);
}
