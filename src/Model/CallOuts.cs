using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DetectiveRoutine.Dialog;
using SOD.Common;
using SOD.Common.Extensions;
using SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>Response call-outs: the captain tells the detective there's a body somewhere, with a
/// deadline to be on the scene. Arriving on the scene (recognised by its address or street) counts
/// as the response, so the detective can also have been there before the call.
/// Work done outside shift time is an emergency shift, paid on top with the scene report.</summary>
public static class CallOuts
{
    const float KeepHours = 336f;
    /// <summary>
    /// This is the notification icon for a new call. OnSceneIcon below is used on arrival.
    /// </summary>
    const InterfaceControls.Icon CallOutIcon = (InterfaceControls.Icon)27;
    const InterfaceControls.Icon OnSceneIcon = (InterfaceControls.Icon)28;
    static float _nextCheck;

    /// <remarks>
    /// Details: a call either arrives by phone, or is only written in the captain's memo —
    /// <see cref="Contact"/> says how, and drives what the phone and the email app show.
    /// </remarks>
    public sealed class CallOut
    {
        public int MurderId { get; set; } = -1;
        /// <summary>Address id for a house, or a street id (negative) for outdoor murders.</summary>
        public int Scene { get; set; } = -1;
        public string Place { get; set; } = "";
        public float CalledAt { get; set; }
        /// <summary>
        /// This is CalledAt plus the call-out window, at least 0.25 h. For sick-leave entries it
        /// equals CalledAt.
        /// </summary>
        public float Deadline { get; set; }
        /// <summary>When the detective actually took to the scene, or -1 if they haven't.</summary>
        public float AttendedAt { get; set; } = -1f;
        /// <summary>
        /// For a murder during sick leave: when the captain's letter is due, or -1. The
        /// investigation goes on without the detective, and the captain sends the time of
        /// death and the weapon once the coroner has had time to find them.
        /// </summary>
        public float BriefAt { get; set; } = -1f;
        /// <summary>
        /// Set when the captain called the detective out for the shift that starts later:
        /// that shift started early, so arriving on the scene signs the detective in and
        /// the scene report is that shift's report. -1 when it's a plain emergency shift.
        /// </summary>
        public float EarlyShift { get; set; } = -1f;
        /// <summary>
        /// True only when the call came during a shift with at least the full call-out window left.
        /// Such calls never expire and earn no rating.
        /// </summary>
        public bool OnShift { get; set; }
        /// <summary>
        /// Set once, by Tick, when an off-shift call passes its deadline unattended.
        /// </summary>
        public bool Expired { get; set; }
        /// <summary>
        /// How the call reached the detective: only in writing, a phone that's ringing,
        /// or a call they answered.
        /// </summary>
        public Contact Told { get; set; }
        /// <summary>
        /// The victim is a fellow officer (humanID), or -1.
        /// </summary>
        public int ColleagueId { get; set; } = -1;
        /// <summary>The murder came while the detective was on sick leave: no call-out, but the investigation goes on.</summary>
        public bool SickLeave { get; set; }
        public bool StaffMemoSent { get; set; }
        /// <summary>A police report has been filed at this scene.</summary>
        public bool Reported { get; set; }
        /// <summary>
        /// Excluded from Payable and EarlyPayable once set. Paid calls are also dropped by the
        /// cleanup in Tick after KeepHours.
        /// </summary>
        public bool Paid { get; set; }
    }

    /// <summary>
    /// Memo is the default. A call counts as written until the phone is known to be ringing.
    /// </summary>
    public enum Contact { Memo, Ringing, Answered }

    static List<CallOut> _calls = new();

    /// <summary>
    /// This returns a new list, but the CallOut objects in it are the same ones the live list
    /// holds.
    /// </summary>
    public static List<CallOut> Save() => _calls.ToList();
    /// <summary>
    /// A save without call-outs loads as an empty list, never null.
    /// </summary>
    public static void Load(List<CallOut>? calls) => _calls = calls ?? new List<CallOut>();
    public static void Reset() => _calls = new List<CallOut>();

    /// <summary>The detective has been on the scene.</summary>
    static bool Attended(CallOut c) => c.AttendedAt >= 0;

    public static bool IsEarly(CallOut c) => c.EarlyShift >= 0;

    /// <summary>The call came during the detective's own shift, but too close to its end for
    /// the scene to count as part of it: the time past the shift is paid as a call-out.</summary>
    public static bool EndOfShift(CallOut c) =>
        !c.OnShift && !IsEarly(c) && !c.SickLeave &&
        Shifts.All.Any(s => c.CalledAt >= s.Start && c.CalledAt < s.End && (s.State == Shifts.State.OnTime || s.State == Shifts.State.Late));

    /// <summary>The shift a call-out is standing in for: an emergency shift called in before it
    /// starts. When two are within an hour of each other, take the nearest.</summary>
    public static Shifts.Shift? EarlyShiftOf(CallOut c) => !IsEarly(c)
        ? null
        : Shifts.All.Where(s => Math.Abs(s.Start - c.EarlyShift) < 1f)
                    .OrderBy(s => Math.Abs(s.Start - c.EarlyShift))
                    .FirstOrDefault();

    /// <summary>Whether the call-out called the detective in for this shift.</summary>
    static bool Matches(CallOut c, Shifts.Shift s) => IsEarly(c) && EarlyShiftOf(c) == s;

    /// <summary>Someone has been called in for a shift that hasn't started, and their scene
    /// work signs them in.</summary>
    public static bool CallingInEarly(Shifts.Shift s)
    {
        // With no session loaded, the time reads as 0.
        var now = SessionData.Instance?.gameTime ?? 0f;
        // Calling in early lasts only while the call is live: not attended, not expired, and
        // within its deadline.
        return _calls.Any(c => Matches(c, s) && !Attended(c) && !c.Expired && now <= c.Deadline);
    }

    /// <summary>Pay for having been called in early: the time before the shift, up to the
    /// call-out window, at the shift's hourly rate times the call-out multiplier.</summary>
    public static int EarlyBonus(CallOut c, Shifts.Shift s, float perShift) =>
        (int)Math.Round(Math.Min(Math.Max(0f, s.Start - c.CalledAt), Math.Max(0.25f, Plugin.Cfg.CallOutHours.Value)) *
                        (perShift / Math.Max(0.25f, s.End - s.Start)) *
                        Math.Max(1f, Plugin.Cfg.CallOutPayMultiplier.Value));

    /// <summary>Calls taken in for this shift, attended and waiting to be paid.</summary>
    public static List<CallOut> EarlyPayable(Shifts.Shift s) =>
        _calls.Where(c => Matches(c, s) && Attended(c) && !c.Paid).ToList();

    /// <summary>The scene-cache key for a location: address id, or a street as -(streetID+2).</summary>
    public static int? SceneKey(NewGameLocation location)
    {
        // Street keys are -(streetID + 2). For a streetID of 0 or more, street 0 gives -2 and
        // street 5 gives -7. They never clash with non-negative address ids, and -1 stays free as
        // CallOut.Scene's "no scene" default.
        if (location == null) return null;
        if (location.thisAsAddress != null) return location.thisAsAddress.id;
        if (location.thisAsStreet != null) return -(location.thisAsStreet.streetID + 2);
        return null;
    }

    /// <summary>Enforcer heard a call for a murder site: if the detective is employed and
    /// nobody has been called out yet, tell them about it.</summary>
    public static void OnEnforcerCall(NewGameLocation location)
    {
        if (!Employment.Employed || location == null) return;
        var murder = CrimeScenes.MurderAt(location);
        var key = SceneKey(location);
        if (murder == null || key == null) { if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[callout] enforcer call at {location.name}: {(murder == null ? "no murder there" : "not an address or a street")}"); return; }

        var now = SessionData.Instance!.gameTime;
        // Once per murder is enough; once a day per place for scenes that can be
        // called in more than once.
        if (_calls.Any(c => c.MurderId == murder.murderID || (c.Scene == key && c.CalledAt > now - 24f)))
        { if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[callout] {location.name}: already called out for this murder or place"); return; }
        Call(murder, location, key.Value);
    }

    /// <summary>
    /// Debug function: call the detective out to the latest murder that has a scene, through the
    /// normal path (captain's memo, attendance detection), but skipping the sick-leave and shift checks.
    /// </summary>
    public static bool Debug(bool viaPhone = false)
    {
        // Only murders whose location has a scene key are candidates. The highest murderID wins,
        // whether active or inactive.
        var controller = MurderController.Instance;
        MurderController.Murder? latest = null;
        if (controller != null)
            foreach (var list in new[] { controller.activeMurders, controller.inactiveMurders })
            {
                if (list == null) continue;
                foreach (var m in list)
                    if (m?.location != null && SceneKey(m.location) != null && (latest == null || m.murderID > latest.murderID))
                        latest = m;
            }
        if (!Employment.Employed || latest == null)
        { Plugin.Log.LogInfo($"[callout] debug: {(Employment.Employed ? "no murder scene to call you out to" : "you're not on the force")}"); return false; }

        _calls.RemoveAll(c => c.MurderId == latest.murderID); // so the debug call is attendable
        // The search above only keeps murders whose scene has a key, so the key is never null
        // here.
        Call(latest, latest.location, SceneKey(latest.location)!.Value, force: true, viaPhone: viaPhone);
        return true;
    }

    static void Call(MurderController.Murder murder, NewGameLocation location, int key, bool force = false, bool viaPhone = false)
    {
        var now = SessionData.Instance!.gameTime;

        // Forced calls ignore sick leave and go out as normal call-outs.
        if (!force && Shifts.Sick(now))
        {
            // No call-out during sick leave. The investigation goes on, and once the
            // coroner has had time the captain sends the detective the time of death and the weapon.
            var wait = Math.Max(
                0f,
                Math.Max(Plugin.Cfg.HoursToTimeOfDeath.Value, Plugin.Cfg.HoursToWeapon.Value));
            var sceneAddress = location.thisAsAddress;
            // A sick-leave entry has Deadline equal to CalledAt and SickLeave set, so Attend and
            // Open never pick it up. Example: HoursToTimeOfDeath 3 and HoursToWeapon 6 put BriefAt
            // 6 h from now. Negative settings clamp to 0, and the letter goes on the next Tick.
            _calls.Add(new CallOut
            {
                MurderId = murder.murderID, Scene = key,
                Place = sceneAddress != null ? sceneAddress.name : location.name,
                CalledAt = now, Deadline = now, SickLeave = true, BriefAt = now + wait,
                ColleagueId = FallenColleague.Victim(murder)?.humanID ?? -1,
            });
            Plugin.Log.LogInfo($"[callout] body at {location.name}, but you're on sick leave until {Shifts.Clock(Shifts.SickUntil)}: " +
                               $"no call-out, the captain will write with the coroner's findings at {Shifts.Clock(now + wait)}");
            return;
        }

        var address = location.thisAsAddress;
        var place = address != null ? address.name : location.name;
        // The call-out window is never shorter than 0.25 h (15 minutes), however it is configured.
        var hours = Math.Max(0.25f, Plugin.Cfg.CallOutHours.Value);

        // On shift, with enough of it left to make the scene by the deadline
        var onShift = !force && Shifts.All.FirstOrDefault(s => now >= s.Start && now < s.End && s.State != Shifts.State.Cancelled) is { } current
                      && current.End - now >= hours;

        // No shift they could make it to the scene for: the captain calls them in before
        // their next one (the scene work signs them in on the way), unless that one's
        // been cancelled or missed.
        var early = onShift ? null
            : Shifts.All
                .Where(s => s.Start > now && s.Start <= now + hours && s.State != Shifts.State.Cancelled &&
                            s.State != Shifts.State.Missed)
                .OrderBy(s => s.Start)
                .FirstOrDefault();

        // OnShift needs a running, non-cancelled shift with at least the whole window left. With a
        // 2 h window, a shift ending in 1.5 h does not count, and EndOfShift picks that case up
        // for the wording. OnShift and EarlyShift are never both set, because an early shift is
        // only looked for when not on shift. Forced calls are never on shift, but they can still
        // be early.
        var call = new CallOut
        {
            MurderId = murder.murderID, Scene = key, Place = place,
            CalledAt = now, Deadline = now + hours, OnShift = onShift,
            EarlyShift = early?.Start ?? -1, ColleagueId = FallenColleague.Victim(murder)?.humanID ?? -1,
        };
        // The call must be in the list before the phone rings or Attend runs, because both find it
        // through _calls.
        _calls.Add(call);
        Plugin.Log.LogInfo($"[callout] called out to {place} (murder {murder.murderID}), be there by {Shifts.Clock(call.Deadline)}{(force ? " [debug]" : "")}");
        if (early != null)
            Plugin.Log.LogInfo($"[callout] early call-in: your {Shifts.Describe(early)} shift starts {early.Start - now:0.##}h early; " +
                               $"the scene counts as signing in (state {early.State})");

        // If the detective's already at the scene, nobody has to call them.
        var hereNow = Player.Instance?.currentGameLocation;
        // The native pointers are compared. The same game object can come back as different
        // Il2CppInterop wrapper objects, so comparing the wrappers could miss a match.
        var already = hereNow != null && hereNow.Pointer == location.Pointer;
        // Memo runs before Attend when the detective is already on the scene, so they still get
        // the written call. Attend first would set AttendedAt, and Memo would return without
        // writing. Told becomes Ringing only if RingCallOut reports the ring went through.
        // Otherwise the call falls back to the memo.
        if (!already && (Plugin.Cfg.CallOutByPhone.Value || viaPhone) && CaptainCalls.RingCallOut(call))
            call.Told = Contact.Ringing;
        else
            Memo(call, already ? "already on the scene" : "no phone call");

        // Already at the scene: attend straight away.
        if (already) Attend(key, "already there");
    }

    /// <summary>
    /// Street scenes have negative keys, so they never look up an address and always give null.
    /// </summary>
    static NewAddress? AddressOf(CallOut call) =>
        CityData.Instance?.addressDictionary is { } dict && call.Scene >= 0 && dict.TryGetValue(call.Scene, out var a) ? a : null;

    /// <summary>
    /// Who the detective checks in with: the officer at the cordon for an outdoor scene,
    /// the officer on the door for an address.
    /// </summary>
    public static string Guard(CallOut call) => call.Scene < 0 ? "the officer at the cordon" : "the officer on the door";

    /// <summary>Put the call in the captain's memo, once. Nothing to do but go.</summary>
    public static void Memo(CallOut call, string why)
    {
        // An answered call keeps its state and gets no memo here; PhoneReminder writes that one.
        // Any other call is marked Memo before the checks below, so even a finished call stops
        // counting as ringing.
        if (call.Told == Contact.Answered) return;
        call.Told = Contact.Memo;
        if (Attended(call) || call.Expired) return;

        var now = SessionData.Instance!.gameTime;
        if (Plugin.Cfg.DebugLogging.Value)
            Plugin.Log.LogInfo($"[callout] memo for {call.Place} ({why})");
        var place = MailLinks.PlaceLink(Reports.SceneOf(call.Scene), call.Place);
        var guard = Guard(call);
        var deadLabel = Shifts.Clock(call.Deadline);
        // This is clamped at 0, so a call whose deadline has passed never shows negative hours.
        var hoursLeft = Math.Max(0f, call.Deadline - now);

        var memo = "|receiver.casualname|, we have a body at " + place + ".";
        {
            // The other officer involved, when the notes say so: work-safe details only.
            var other = FallenColleague.OtherOfficer(FindMurder(call.MurderId));
            if (other is { } o) memo += " " + FallenColleague.OtherLine(o.Item1, o.Item2);
        }

        // The victim is one of ours: the captain writes about them.
        if (FallenColleague.ById(call.ColleagueId) is { } colleague)
        {
            var line = call.OnShift
                ? $"Drop what you're doing and be on the scene by {deadLabel}. Check in with {guard}: that counts as signing in for today."
                : IsEarly(call)
                    ? $"Don't come to the station, go straight to the scene and be there by {deadLabel}. " +
                      $"Check in with {guard}: that counts as signing in, and the scene report is your shift report today. " +
                      "The call before your shift is paid on top."
                    : $"I need you on the scene by {deadLabel}, {hoursLeft:0.#} hours from now. Check in with {guard}.";
            Captain.Memo("Call-out", $"{FallenColleague.Lead(colleague, place)} {line} {FallenColleague.Charge()}", false);
            Notify(NoticeText(call), CallOutIcon);
            return;
        }

        // EndOfShift is false for on-shift and early calls. These tests are therefore exclusive,
        // and their order only picks the wording.
        var text = call.OnShift
            ? CaptainVoice.Pick(
                new[] { $"{memo} You're on shift, so drop what you're doing and be on the scene by {deadLabel}. Check in with {guard}: that counts as signing in for today." },
                new[] { $"{memo} You're on shift. Drop everything, be on the scene by {deadLabel}. Check in with {guard}; that's your sign-in." },
                new[] { $"{memo} I know you're in the middle of something, but I need you there by {deadLabel}. Check in with {guard}: that counts as signing in for today." },
                new[] { $"{memo} You're on shift, so please drop everything and get there by {deadLabel}. Check in with {guard}, that counts as signing in for today. Hurry." },
                new[] { $"{memo} As the detective on shift, you are to attend the scene by {deadLabel}. Report to {guard} on arrival; that counts as signing in for today." },
                new[] { $"{memo} Whatever you're doing, it's less interesting than this. Be on the scene by {deadLabel} and check in with {guard}: that counts as signing in for today." })
            : IsEarly(call)
                ? CaptainVoice.Pick(
                    new[] { $"{memo} Not the start to the day you wanted, I know. Today you start on the scene, not at the station: be there by {deadLabel} and check in with {guard}, that counts as signing in. " +
                            "And today I want a scene report from you instead of a shift report. The call before your shift is paid on top." },
                    new[] { $"{memo} Skip the station today. Scene by {deadLabel}, check in with {guard}; that's your sign-in. " +
                            "Scene report instead of a shift report. The early call is paid on top." },
                    new[] { $"{memo} Sorry for the lousy start to your day. Don't come to the station, go straight to the scene and be there by {deadLabel}. " +
                            $"Check in with {guard}, that counts as signing in. Today I want a scene report from you, not a shift report. " +
                            "The call before your shift is paid on top." },
                    new[] { $"{memo} I'm sorry, I know it's early. Go straight to the scene, not the station, and be there by {deadLabel}. " +
                            $"Check in with {guard}, that counts as signing in. Skip the shift report today; I need the scene report instead. " +
                            "The early call is paid on top." },
                    new[] { $"{memo} Today you report to the scene rather than the station: attend by {deadLabel} and report to {guard}. " +
                            "This counts as signing in. A scene report replaces your shift report for today. The call before your shift is paid on top." },
                    new[] { $"{memo} Good morning to you too. Change of plans: the office today is a crime scene. Be there by {deadLabel} " +
                            $"and check in with {guard}, that counts as signing in. Instead of a shift report I'd like a scene report, " +
                            "it's more fun to read anyway. The early call is paid on top." })
                : EndOfShift(call)
                    ? CaptainVoice.Pick(
                        new[] { $"{memo} I know you're almost done for the day, but I need you on the scene by {deadLabel}. Check in with {guard}. Whatever runs past your shift is paid as a call-out." },
                        new[] { $"{memo} Your shift's nearly over. This one isn't. Scene by {deadLabel}, check in with {guard}. Paid as a call-out." },
                        new[] { $"{memo} I'm sorry, I know you were about to head home. I need you on the scene by {deadLabel}. Check in with {guard}. It's paid as a call-out, of course." },
                        new[] { $"{memo} I know your shift's nearly over, I'm sorry. Please be on the scene by {deadLabel} and check in with {guard}. It counts as a call-out." },
                        new[] { $"{memo} Your shift ends before the response deadline, so this is a call-out: attend by {deadLabel} and report to {guard}. Call-out pay applies." },
                        new[] { $"{memo} So close to going home. Be on the scene by {deadLabel} and check in with {guard}. Paid as a call-out, which is almost as good as sleep." })
                    : CaptainVoice.Pick(
                        new[] { $"{memo} I need you on the scene by {deadLabel}, {hoursLeft:0.#} hours from now. Check in with {guard}, and get the scene report to me fast." },
                        new[] { $"{memo} Scene by {deadLabel}, {hoursLeft:0.#} hours. Check in with {guard}. Scene report fast." },
                        new[] { $"{memo} I'm sorry to call you in. I need you on the scene by {deadLabel}, {hoursLeft:0.#} hours from now. Check in with {guard}, and send me the scene report when you can." },
                        new[] { $"{memo} I need you on the scene by {deadLabel}, that's {hoursLeft:0.#} hours from now. Check in with {guard}. And please, get the scene report to me fast." },
                        new[] { $"{memo} You are called out: be on the scene by {deadLabel}, {hoursLeft:0.#} hours from now. Report to {guard} on arrival and file the scene report promptly." },
                        new[] { $"{memo} I know, I know, your night off. The killer didn't check your schedule. I need you on the scene by {deadLabel}, {hoursLeft:0.#} hours from now. Check in with {guard}, and get the scene report to me fast." });

        Captain.Memo("Call-out", text, true);
        Notify(NoticeText(call), CallOutIcon);
    }

    static string NoticeText(CallOut call)
    {
        var who = FallenColleague.ById(call.ColleagueId);
        var victim = who != null
            ? $"Call-out: {who.GetCitizenName()}, one of ours, found dead at {call.Place}."
            : "Call-out: a body at " + call.Place + ".";
        return victim + " Be on the scene by " + Shifts.Clock(call.Deadline) + "." +
               (IsEarly(call) ? " Go there instead of the station: that counts as signing in." : "");
    }

    /// <summary>Someone answered the phone: walk through the call.</summary>
    public static void OnPhoneAnswered(CallOut call)
    {
        // The state is read before it is overwritten. The follow-up memo is sent only if the phone
        // was actually ringing.
        var ringing = call.Told == Contact.Ringing;
        call.Told = Contact.Answered;
        Plugin.Log.LogInfo($"[callout] told about {call.Place} by phone");
        Notify(NoticeText(call), CallOutIcon);
        if (ringing) PhoneReminder(call);
    }

    /// <summary>
    /// The call was answered while it was ringing: the captain follows it up with a memo
    /// in the mailbox, in the captain's voice, so the detective can refer back to it later.
    /// </summary>
    static void PhoneReminder(CallOut call)
    {
        try
        {
            if (Attended(call) || call.Expired) return; // moved on before the conversation finished

            var place = MailLinks.PlaceLink(Reports.SceneOf(call.Scene), call.Place);
            var guard = Guard(call);
            var deadLabel = Shifts.Clock(call.Deadline);
            var why = call.OnShift ? " That counts as signing in."
                      : IsEarly(call) ? " That counts as signing in." : "";
            Captain.Memo("Call-out", CaptainVoice.Pick(
                new[] { $"As discussed on the phone: {place}, by {deadLabel}. Check in with {guard}.{why}" },
                new[] { $"As discussed. {place}, by {deadLabel}. {Cap(guard)}.{why}" },
                new[] { $"As we said on the phone: {place}, by {deadLabel}. Check in with {guard}.{why} Take care out there." },
                new[] { $"Just so it's written down, as we said on the phone: {place}, by {deadLabel}. Check in with {guard}.{why}" },
                new[] { $"Confirming our telephone conversation: attend {place} by {deadLabel} and report to {guard}.{why}" },
                new[] { $"In case the line was bad: {place}, by {deadLabel}. Check in with {guard}.{why} Bring coffee." }), false);
            if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[callout] phone reminder for {call.Place}");
        }
        catch (Exception e)
        {
            // The call is already marked Answered. A failed reminder is only logged, never resent.
            Plugin.Log.LogWarning($"[callout] phone reminder: {e.Message}");
        }
    }

    /// <summary>
    /// An empty string is returned as it is, so s[0] is never read on it.
    /// </summary>
    static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// After a load, no call is ringing any more.
    /// Whatever was on the line when the save was made has been cut off, so the memo catches up
    /// if the detective hasn't been there since.
    /// </summary>
    public static void AfterLoad()
    {
        var now = SessionData.Instance?.gameTime ?? 0f;
        foreach (var call in _calls)
        {
            // After loading, no call stays Ringing. A live call is written into the memo, and Memo
            // itself sets Told. A call that is over is just marked Memo, without sending mail.
            if (call.Told == Contact.Ringing && !call.Expired && !Attended(call) && now <= call.Deadline)
                Memo(call, "the call was cut off by loading");
            else if (call.Told == Contact.Ringing)
                call.Told = Contact.Memo;
        }
    }

    /// <summary>The most recent call-out the detective hasn't been to yet, if that deadline is still alive.</summary>
    public static CallOut? Open()
    {
        var now = SessionData.Instance?.gameTime ?? 0f;
        // Nothing to respond to for murders during sick leave.
        return _calls.Where(c => !c.SickLeave && !Attended(c) && !c.Expired && now <= c.Deadline)
                     .OrderByDescending(c => c.CalledAt).FirstOrDefault();
    }

    /// <summary>The buildings the detective was called out to since the given time
    /// (for the day sheet footer). Outdoor scenes have no building.</summary>
    public static List<int> SceneBuildings(float since) =>
        _calls.Where(c => !c.SickLeave && c.CalledAt >= since)
              .Select(c => AddressOf(c)?.building?.buildingID ?? -1)
              .Where(id => id >= 0).ToList();

    /// <summary>The most recent response call, paid or not, for the daily-report dialogue
    /// ("you're asking after your last call-out").</summary>
    public static CallOut? Latest() =>
        _calls.Where(c => !c.SickLeave).OrderByDescending(c => c.CalledAt).FirstOrDefault();

    /// <summary>Called when the player walks into any address: counts if it's the one called out to.</summary>
    public static void OnEnter(NewGameLocation location)
    {
        if (SceneKey(location) is { } key) Attend(key, "walked in");
    }

    public static void Attend(int key, string how)
    {
        // The empty-list check avoids reading the game time when there is nothing to attend.
        if (!Employment.Employed || _calls.Count == 0) return;
        var now = SessionData.Instance!.gameTime;
        // Only a live call matches: not sick leave, not yet attended, not expired, and within its
        // deadline. When several are live for the same scene, the first in the list is taken.
        var call = _calls.FirstOrDefault(c => c.Scene == key && !c.SickLeave && !Attended(c) && !c.Expired && now <= c.Deadline);
        if (call == null) return;

        call.AttendedAt = now;
        // Rating is only gained for calls outside shift time. Answering on shift is part of the
        // job.
        if (!call.OnShift) Ratings.Me(1, "made it to " + call.Place + " in time");
        var early = EarlyShiftOf(call);
        // The shift this call stood in for is gone, cancelled or missed. Clearing EarlyShift makes
        // IsEarly false from here on, so Payable and WorkedBetween treat it as an ordinary
        // emergency shift. Matches and EarlyPayable no longer tie it to that shift.
        if (IsEarly(call) && (early == null || early.State == Shifts.State.Cancelled || early.State == Shifts.State.Missed))
        {
            // Nobody there to sign in to any more: credit it, but there's no shift
            // for the scene to stand in for.
            Plugin.Log.LogInfo($"[callout] early call-in to {call.Place}: the shift is {early?.State.ToString() ?? "gone"}, " +
                               "so it's an ordinary emergency shift");
            call.EarlyShift = -1;
            early = null;
        }
        Plugin.Log.LogInfo($"[callout] on the scene at {call.Place} ({how}), {call.Deadline - now:0.#}h to spare" +
                           (call.OnShift ? ", during your shift" : early != null ? ", early call-in for " + Shifts.Describe(early) : ""));
        if (call.OnShift)
        {
            // Arriving at the scene is the response whatever the detective was doing
            // when they were called out, so this signs them in.
            Shifts.CheckIn(call.CalledAt, null);
        }
        else if (early != null)
        {
            // The check-in goes through only while the early shift is still Scheduled. In any other
            // state the detective just gets the notice.
            if (early.State == Shifts.State.Scheduled)
                Shifts.CheckIn(call.CalledAt, early);
            else
                Notify("Call-out: you're on the scene. That counts as signing in for today.", OnSceneIcon);
        }
        else
        {
            Notify("Call-out: you're on the scene. This counts as an emergency shift.", OnSceneIcon);
        }
        // A report already written at this scene counts
        Reports.Expect(Reports.Kind.CrimeScene, "Crime scene: " + call.Place, key);
        // The report is registered first. It is then checked against reports already written, so
        // one filed before arrival still counts.
        if (Reports.Written(Reports.Kind.CrimeScene, key))
            call.Reported = true;
    }

    /// <summary>Whether a murder call-out belongs to this shift: called in early for it,
    /// or called during it.</summary>
    public static bool MurderDuring(Shifts.Shift s) =>
        _calls.Any(c => !c.SickLeave && (Matches(c, s) || (c.OnShift && c.CalledAt >= s.Start - 0.01f && c.CalledAt < s.End)));

    /// <summary>Scene visits that count as work time (everything except calls during a shift).</summary>
    public static IEnumerable<(float From, float To)> WorkSpans(float now) =>
        _calls.Where(c => Attended(c) && !c.OnShift && !c.SickLeave)
              .Select(c => (c.CalledAt, Math.Min(now, Math.Max(c.Deadline, c.AttendedAt + 2f))));

    /// <summary>A call-out the detective attended that covers this shift.</summary>
    public static bool CoversShift(Shifts.Shift s) =>
        _calls.Any(c => Attended(c) && (Matches(c, s) || (c.OnShift && c.AttendedAt >= s.Start - 1f && c.AttendedAt < s.End)));

    public static void OnSceneReport(float reference)
    {
        // References arrive as floats, and rounding brings a value like -4.9999 back to the scene
        // key -5.
        var key = (int)Math.Round(reference);
        foreach (var call in _calls)
        {
            // Unattended calls and calls already reported are skipped. A second report at the same
            // scene therefore never drops shift reports again. Each attended call at this scene is
            // handled on its own.
            if (call.Scene != key || !Attended(call) || call.Reported) continue;
            call.Reported = true;
            // The 1 h grace before the shift start matches CoversShift. A call attended shortly
            // before the shift began still supplies that shift's report.
            if (call.OnShift)
            {
                // The scene report is the shift's report.
                foreach (var s in Shifts.All)
                    if (call.AttendedAt >= s.Start - 1f && call.AttendedAt < s.End)
                    {
                        s.Reported = true;
                        Reports.DropShiftReport(s.Start);
                    }
            }
            // An early call-in's scene report is that shift's report too.
            if (EarlyShiftOf(call) is { } early)
            {
                early.Reported = true;
                Reports.DropShiftReport(early.Start);
            }
            if (Plugin.Cfg.DebugLogging.Value)
                Plugin.Log.LogInfo($"[callout] scene report for {call.Place} filed: the emergency shift will be paid at the end of the captain's day");
        }
    }

    /// <summary>Call-outs waiting for their emergency shift to be calculated: attended, and
    /// either reported or with a police report already filed at the scene.</summary>
    public static List<CallOut> Payable() =>
        _calls.Where(c => Attended(c) && !c.OnShift && !IsEarly(c) && !c.Paid &&
                          (c.Reported || Reports.Written(Reports.Kind.CrimeScene, c.Scene))).ToList();

    /// <summary>Emergency shifts worked in the given time, paid or not (yesterday's summary).</summary>
    public static int WorkedBetween(float from, float to) =>
        _calls.Count(c => Attended(c) && !c.OnShift && !IsEarly(c) && c.AttendedAt >= from && c.AttendedAt < to);

    public static void Tick(float now)
    {
        // While the detective is not employed, nothing expires, no letter goes out and nothing is
        // cleaned up. It all waits until they are employed again.
        if (!Employment.Employed || _calls.Count == 0) return;
        // This uses real time rather than game time. The checks run at most once every five
        // seconds, whatever the game speed. Expiry and letters can therefore land up to five
        // seconds late.
        if (Time.unscaledTime < _nextCheck) return; // no need to run it every frame
        _nextCheck = Time.unscaledTime + 5f;

        // Sick leave: due letters about the coroner's findings.
        foreach (var c in _calls)
            if (c.SickLeave && c.BriefAt >= 0 && now >= c.BriefAt)
            {
                // BriefAt is cleared before the letter is written, so a letter that throws is not
                // retried every five seconds. Each sick-leave letter is attempted at most once.
                c.BriefAt = -1;
                try { SickBrief(c); }
                catch (Exception e) { Plugin.Log.LogError($"[callout] sick-leave memo for {c.Place}: {e}"); }
            }

        foreach (var c in _calls)
        {
            if (c.SickLeave) continue;
            // Calls made on shift never expire and never cost rating. Only off-shift calls, early
            // ones included, are marked expired once the deadline passes unattended.
            if (!c.OnShift && !Attended(c) && !c.Expired && now > c.Deadline)
            {
                c.Expired = true;
                Ratings.Me(-2, "never showed up at " + c.Place);
                Plugin.Log.LogInfo($"[callout] call-out to {c.Place} expired: you never showed up, no emergency shift");
            }
        }
        // FallenColleague.Tick runs after expiry, so it sees calls already marked expired this
        // round.
        FallenColleague.Tick(_calls, now);

        // Calls older than KeepHours (336 h, 14 days) are dropped if paid, never attended, or on
        // shift. That includes sick-leave entries, which are never attended. An attended off-shift
        // call that is still unpaid stays until it is older than 24 * 28 = 672 h (28 days), so its
        // pay can still be worked out.
        _calls.RemoveAll(c => c.CalledAt < now - KeepHours && (c.Paid || !Attended(c) || c.OnShift || c.CalledAt < now - 24 * 28f));
    }

    /// <summary>
    /// A sick leave's due letter: what the coroner has found so far about the murder,
    /// so the detective is up to speed when they're back. Sent once.
    /// </summary>
    static void SickBrief(CallOuts.CallOut call)
    {
        // BriefAt is already -1 here, so returning counts as sent and the letter is never tried
        // again.
        if (!Employment.Employed) return;
        var murder = FindMurder(call.MurderId);
        var victim = murder?.victim;
        var place = MailLinks.PlaceLink(Reports.SceneOf(call.Scene), call.Place);
        var who = victim == null ? "" : MailLinks.Citizen(victim, victim.GetCitizenName());
        var death = victim?.death;
        string? from = null, to = null;
        // Zero for the upper bound of the range is taken as "no time of death yet", and the letter
        // says so.
        if (death != null && death.timeOfDeathRange.y > 0f)
        {
            from = BriefingLogic.Clock(death.timeOfDeathRange.x);
            to = BriefingLogic.Clock(death.timeOfDeathRange.y);
        }
        var weapon = murder == null ? null : BriefingLogic.WeaponName(murder);

        var coroner = from != null
            ? $"The coroner puts the time of death between {from} and {to}." +
              (weapon != null ? $" Looks like it was done with {weapon}." : " Nobody can say yet what did it.")
            : weapon != null
                ? $"The coroner can't pin down the time of death yet. Looks like it was done with {weapon}."
                : "The coroner hasn't given us much yet: no time of death, no weapon.";
        // There are three cases: no victim found, an ordinary victim (with the other officer when
        // known), or a fellow officer.
        var subject = victim == null
            ? $"we have a body at {place}."
            : call.ColleagueId < 0
                ? (FallenColleague.OtherOfficer(murder) is { } o ? $"we have a body at {place}: {who}, an officer with {o.Item2.name}." : $"we have a body at {place}: {who}.")
                : $"we lost one of ours: {who}, found dead at {place}.";
        var memo = CaptainVoice.Pick(
            new[]
            {
                $"|receiver.casualname|, while you're laid up: {subject} {coroner} Nothing for you to do. I just want you up to speed when you're back.",
                $"|receiver.casualname|, so you don't read it in the papers first: {subject} {coroner} Rest. It'll still be there when you're on your feet.",
                $"|receiver.casualname|, for your information only, you're still on sick leave: {subject} {coroner} Don't go anywhere near the scene. That's an order.",
            },
            new[]
            {
                $"|receiver.casualname|, for your information: {subject} {coroner} You're on sick leave. Stay away from the scene.",
                $"|receiver.casualname|, {subject} {coroner} Not your problem till you're back. Rest. That's an order.",
            },
            new[]
            {
                $"|receiver.casualname|, I hope you're feeling better. So you don't hear it from the papers: {subject} {coroner} Nothing for you to do. Just rest and get well.",
                $"|receiver.casualname|, just keeping you in the loop: {subject} {coroner} We've got it covered. Look after yourself.",
            },
            new[]
            {
                $"|receiver.casualname|, I know you're on leave, but I had to tell someone: {subject} {coroner} Don't come in. I mean it. Rest.",
                $"|receiver.casualname|, another one while you're out: {subject} {coroner} I wish you were here. Don't come in, though.",
            },
            new[]
            {
                $"|receiver.casualname|, for your information while on sick leave: {subject} {coroner} No action is required of you. Do not attend the scene.",
                $"|receiver.casualname|, a note for your file so you're current on your return: {subject} {coroner} Sick leave means no casework.",
            },
            new[]
            {
                $"|receiver.casualname|, the city didn't take a day off just because you did: {subject} {coroner} Nothing for you to do. Your only assignment is the couch. I'll know if you skip it.",
                $"|receiver.casualname|, news from the front while you're out: {subject} {coroner} We'll muddle along without you, somehow. Stay away from the scene and get well.",
            });
        Captain.Memo("While you're out", memo, true);
        Plugin.Log.LogInfo($"[callout] sick-leave memo about {call.Place} (murder {call.MurderId}): " +
                           $"time of death {(from == null ? "unknown" : from + "-" + to)}, weapon {weapon ?? "unknown"}");
    }

    /// <summary>
    /// Active murders are searched before inactive ones, and the first with the id is returned.
    /// With no controller, or no match, the result is null.
    /// </summary>
    internal static MurderController.Murder? FindMurder(int murderId)
    {
        var controller = MurderController.Instance;
        if (controller == null) return null;
        foreach (var list in new[] { controller.activeMurders, controller.inactiveMurders })
        {
            if (list == null) continue;
            foreach (var m in list) if (m != null && m.murderID == murderId) return m;
        }
        return null;
    }

    static void Notify(string text, InterfaceControls.Icon icon) =>
        GameMessage.Broadcast(text, InterfaceController.GameMessageType.notification, icon);
}
