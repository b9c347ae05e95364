using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Lib = SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>
/// "No sleeping at your desk": after the configured hours of straight work the
/// captain moves your next shift to start once your rest is over, cancels it
/// (paid) if it would end too soon after, and, if you sit at the cruncher, calls
/// you there a few times and finally switches the terminal off so that you
/// actually leave.
/// </summary>
public static class Rest
{
    /// <summary>A shift ending less than this many hours after the rest is cancelled.</summary>
    private const float GapHours = 2f;

    /// <summary>The rest: 8 hours of sleep.</summary>
    private const float RestHours = 8f;

    /// <summary>Game hours she waits to tell you in person before sending a memo instead.</summary>
    private const float SpeakWindow = 1f;

    /// <summary>
    /// Distance within which someone counts as near even in another room.
    /// </summary>
    private const float NearMeters = 10f;

    /// <summary>Calls at the cruncher before she switches it off.</summary>
    private const int Calls = 3;

    /// <summary>Game hours between those calls.</summary>
    private const float CallEvery = 0.16666667f;

    /// <summary>What the captain says, if anyone is close enough to hear her.</summary>
    private static string _speech;

    /// <summary>
    /// Real time (unscaled) of the next check.
    /// </summary>
    private static float _nextCheck;

    /// <summary>The schedule change (shift moved or cancelled), for the memo.</summary>
    private static string _schedule;
    /// <summary>
    /// Whole hours of the stretch, for the colleague's memo.
    /// </summary>
    private static int _hours;
    /// <summary>
    /// Start of the stretch, shown as "on since" in the duty-log memo.
    /// </summary>
    private static float _since;

    /// <summary>How many times the captain has called you at the cruncher so far.</summary>
    private static int _calls;
    /// <summary>
    /// Game time of the next call at the cruncher.
    /// </summary>
    private static float _nextCall;

    /// <summary>The work stretch already handled, by its start time.</summary>
    public static float HandledStretch { get; set; } = -1f;

    /// <summary>The current rest window.</summary>
    public static float RestFrom { get; set; } = -1f;
    /// <summary>
    /// Rounded up to a whole hour; -1 when no rest is set.
    /// </summary>
    public static float RestUntil { get; set; } = -1f;

    /// <summary>Until when she waits to tell you in person: after that a memo is sent.</summary>
    private static float _speakUntil = -1f;

    /// <summary>The scolding for coming in during your rest has already been delivered.</summary>
    public static bool Scolded { get; set; }

    /// <summary>Clears the rest state.</summary>
    public static void Reset()
    {
        HandledStretch = -1f;
        // -1 means no rest window; ShouldRest and CheckDefiance test RestUntil < 0.
        RestFrom = RestUntil = -1f;
        Scolded = false;
        _speakUntil = -1f;
        _speech = null;
    }

    /// <summary>A rest window is in force, or the current stretch has reached the limit.</summary>
    public static bool ShouldRest(float now)
    {
        // RestFrom can lie ahead, at the end of the current shift; the window applies only once
        // that time is reached.
        if (RestUntil >= 0 && now >= RestFrom && now < RestUntil)
        {
            return true;
        }
        float limit = Plugin.Cfg.RestAfterHours.Value;
        // A limit of zero or less turns off the stretch test but not a rest window already set.
        return limit > 0 && Stretch(now).Hours >= limit;
    }

    /// <summary>
    /// Acts as if you'd been at it for the configured hours (at least one) now,
    /// shifts or not. Uses the setting as it is right now.
    /// </summary>
    public static void DebugNow()
    {
        float now = SessionData.Instance.gameTime;
        var (start, real) = Stretch(now);
        // At least one hour, even when the setting is zero.
        float limit = Math.Max(1f, Plugin.Cfg.RestAfterHours.Value);
        if (start < 0)
        {
            // No stretch on: treat the last few hours as the stretch.
            start = now - limit;
        }
        // The reported hours are never below the limit.
        float hours = Math.Max(real, limit);
        // Marked as handled, so the regular check doesn't order it again.
        HandledStretch = start;
        Plugin.Log.LogInfo($"[rest] debug: sending you home as if after {hours:0.#}h");
        Order(now, start, hours);
    }

    /// <summary>Checks every 5 seconds of real time.</summary>
    public static void Tick()
    {
        if (!Employment.Employed)
        {
            return;
        }
        if (Time.unscaledTime < _nextCheck)
        {
            return;
        }
        // Unscaled real time keeps the 5 s throttle steady whatever the game speed.
        _nextCheck = Time.unscaledTime + 5f;
        float now = SessionData.Instance.gameTime;
        float limit = Plugin.Cfg.RestAfterHours.Value;
        try
        {
            // Pending speech and the defiance check run even when the limit is turned off, so an
            // order already made is still delivered.
            if (_speech != null)
            {
                TrySpeak(now);
            }
            CheckDefiance(now);
            if (limit <= 0)
            {
                return;
            }
            var (start, realHours) = Stretch(now);
            // A start within 0.01 h of the handled one is the same stretch, so one stretch is only
            // ordered once. The start stays put as the run grows, because merging only extends its
            // end.
            if (realHours < limit || Math.Abs(start - HandledStretch) < 0.01f)
            {
                return;
            }
            HandledStretch = start;
            Order(now, start, realHours);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[rest] {e}");
            // After a failure it waits 30 s rather than 5 s before trying again.
            _nextCheck = Time.unscaledTime + 30f;
        }
    }

    /// <summary>
    /// The continuous stretch you're on: your shifts plus any call-outs back to
    /// back with them, merged, and the current run: from when it started until
    /// now (or until the stretch's real end, if you've already stopped).
    /// </summary>
    public static (float Start, float Hours) Stretch(float now)
    {
        var spans = new List<(float Start, float End)>();
        foreach (var sh in Shifts.All)
        {
            if (sh.State == Shifts.State.OnTime || sh.State == Shifts.State.Late)
            {
                // A late shift begins once you've checked in, not at its start.
                if (sh.Start <= now)
                {
                    // Only the part already begun counts, clipped at now; check-in time, when set,
                    // replaces the shift start.
                    spans.Add((sh.CheckedInAt >= 0 ? sh.CheckedInAt : sh.Start, Math.Min(sh.End, now)));
                }
            }
        }
        spans.AddRange(CallOuts.WorkSpans(now));
        // The merge below relies on this order.
        spans.Sort((a, b) => a.Start.CompareTo(b.Start));
        // Merge stints less than 2 hours apart; a longer break starts a new one.
        float runStart = -1, runEnd = -1;
        foreach (var (a, z) in spans)
        {
            // Empty or inverted spans, such as a check-in after now, are skipped.
            if (z <= a)
            {
                continue;
            }
            // Spans are sorted by start, so this keeps the latest merged run rather than the
            // longest. Example: a shift 9–17 and a call-out 18–21 merge into 9–21 (12 h), while a
            // call-out at 20–22 is 3 h after the shift and starts a new run.
            if (runStart < 0 || a > runEnd + 2f)
            {
                runStart = a;
                runEnd = z;
            }
            else
            {
                // Max, because a span may lie wholly inside the run.
                runEnd = Math.Max(runEnd, z);
            }
        }
        // A run that ended more than a quarter hour ago is over, so there is no current stretch.
        // Example: stints merged into 9–21 with now at 21.3 give (-1, 0).
        if (runStart < 0 || runEnd < now - 0.25f)
        {
            return (-1f, 0f);
        }
        return (runStart, runEnd - runStart);
    }

    /// <summary>Does the captain's scheduling and decides what she says.</summary>
    private static void Order(float now, float start, float hours)
    {
        float stretchEnd = Shifts.All.FirstOrDefault(s => now >= s.Start && now < s.End
            && (s.State == Shifts.State.OnTime || s.State == Shifts.State.Late))?.End ?? now;
        // Rest runs from the end of the current on-duty shift (or from now), rounded up to the
        // whole hour. Example: the shift ends at 17.5, so rest runs until 26.
        float restUntil = Mathf.Ceil(stretchEnd + RestHours);
        RestFrom = stretchEnd;
        RestUntil = restUntil;
        // A new rest allows a new scolding.
        Scolded = false;
        _since = start;
        string scheduleChange = null;
        // Only the earliest pending shift that starts inside the rest is touched; later ones stand
        // as they are.
        var next = Shifts.All.Where(s => s.State == Shifts.State.Scheduled && s.Start > now && s.Start < restUntil)
            .OrderBy(s => s.Start).FirstOrDefault();
        if (next != null)
        {
            // Example with rest until 26: a shift 24–27 would leave 1 h and is cancelled, while a
            // shift 24–30 becomes 26–30.
            if (next.End - restUntil < GapHours)
            {
                // Shift ends too soon after the rest: cancel it, paid.
                next.State = Shifts.State.Cancelled;
                next.CancelReason = "rest";
                next.Reported = true;
                // Drops reports filed under this shift's start time.
                Reports.DropForShift(next.Start);
                scheduleChange = CaptainVoice.Pick(
                    new[] { $"Your {Shifts.Day(next.Start)} shift is off. It's paid, before you ask." },
                    new[] { $"Your {Shifts.Day(next.Start)} shift is cancelled. Paid. Don't argue." },
                    new[] { $"I've taken you off your {Shifts.Day(next.Start)} shift. You'll be paid for it, don't worry." },
                    new[] { $"I've cancelled your {Shifts.Day(next.Start)} shift, it's paid, just please rest." },
                    new[] { $"Your {Shifts.Day(next.Start)} shift is cancelled for mandatory rest. It will be paid in full." },
                    new[] { $"Your {Shifts.Day(next.Start)} shift is off, and paid. Enjoy the rare sight of your own bed." });
                Plugin.Log.LogInfo($"[rest] {hours:0.#}h straight: cancelled {Shifts.Describe(next)} (paid)");
            }
            else
            {
                // Far enough away: move it to start when the rest is over, same finish.
                float oldStart = next.Start;
                // Only the start moves; the end stays the same, so the shift gets shorter.
                next.Start = restUntil;
                next.Moved = true;
                // The reminders should fire at the new time.
                next.Reminded = false;
                scheduleChange = CaptainVoice.Pick(
                    new[] { $"Your {Shifts.Day(next.Start)} shift starts at {Shifts.Clock(next.Start)} instead of {Shifts.Clock(oldStart)}. Same finish, same pay." },
                    new[] { $"You start {Shifts.Day(next.Start)} at {Shifts.Clock(next.Start)}, not {Shifts.Clock(oldStart)}. Not a minute earlier." },
                    new[] { $"I've pushed your {Shifts.Day(next.Start)} start to {Shifts.Clock(next.Start)}. Same pay. Sleep in." },
                    new[] { $"Your {Shifts.Day(next.Start)} shift now starts at {Shifts.Clock(next.Start)}, not {Shifts.Clock(oldStart)}. Same pay. Please actually sleep." },
                    new[] { $"Your {Shifts.Day(next.Start)} shift is moved to start at {Shifts.Clock(next.Start)} (was {Shifts.Clock(oldStart)}). Finish and pay unchanged." },
                    new[] { $"Your {Shifts.Day(next.Start)} shift now starts at {Shifts.Clock(next.Start)}. Same pay for less work; don't tell the others." });
                Plugin.Log.LogInfo($"[rest] {hours:0.#}h straight: {Shifts.Describe(next)} moved from {Shifts.Clock(oldStart)}");
            }
        }
        else
        {
            Plugin.Log.LogInfo($"[rest] {hours:0.#}h straight; the next shift is already {RestHours:0}h+ away");
        }
        // Whole hours, rounded down, for the speech and the colleague's memo.
        _hours = Mathf.FloorToInt(hours);
        _speech = Speech(_hours);
        _speakUntil = now + SpeakWindow;
        _calls = 0;
        // Set to now, so the first call fires on the next attempt.
        _nextCall = now;
        _schedule = scheduleChange;
        // If you are already somewhere she can catch, it isn't "in the memo": it's told to your face right away.
        TrySpeak(now);
    }

    /// <summary>
    /// The captain lectures you, once, when you're at the office during this
    /// rest (from an hour into it).
    /// </summary>
    private static void CheckDefiance(float now)
    {
        // The scolding is possible only from an hour after RestFrom until the rest ends, and only
        // once per rest.
        if (Scolded || RestUntil < 0 || now < RestFrom + SpeakWindow || now >= RestUntil)
        {
            return;
        }
        // Only your own workplace counts as the office.
        if (!Employment.IsOwn(Player.Instance?.currentGameLocation?.thisAsAddress))
        {
            return;
        }
        Scolded = true;
        string restEnds = $"{Shifts.Day(RestUntil)} {Shifts.Clock(RestUntil)}";
        Captain.Memo("Go home", CaptainVoice.Pick(
            new[] { $"|receiver.casualname|, for crying out loud. You're supposed to be asleep. Go home. I'll see you {restEnds}." },
            new[] { $"|receiver.casualname|. What part of \"go home\" was unclear? Out. {restEnds}." },
            new[] { $"|receiver.casualname|, I can see you on the camera. Please go home. The work will still be here {restEnds}." },
            new[] { $"|receiver.casualname|, why are you here?! You need sleep. Please, please go home. {restEnds}, not before." },
            new[] { $"|receiver.casualname|, you are on mandatory rest until {restEnds}. Your presence in the office is not authorised. Leave." },
            new[] { $"|receiver.casualname|, oh for the love of... Detective. Bed. Now. The office will survive until {restEnds}, I promise." }));
        Plugin.Log.LogInfo($"[rest] you came to the office during your rest (until {restEnds}); the captain noticed");
    }

    private static string Speech(int h)
    {
        string who = Player.Instance?.GetSurName();
        string name = string.IsNullOrEmpty(who) ? "detective" : who;
        return CaptainVoice.Pick(
            new[] { $"{name}, you've been at it {h} hours. Go home and sleep. That's an order." },
            new[] { $"{name}. {h} hours. Home. Sleep. Now." },
            new[] { $"{name}, {h} hours is enough for anyone. Go home and get some sleep, please." },
            new[] { $"{name}, you've been on for {h} hours, you're going to fall over. Please go home." },
            new[] { $"{name}, regulations require rest after {h} hours on duty. Go home." },
            new[] { $"{name}, you look like the before photo in a coffee ad. {h} hours. Go home and sleep." });
    }

    /// <summary>
    /// The director tells you in person if she's near, or calls you at the
    /// cruncher; an officer nearby reports you to her; otherwise, once she's
    /// waited long enough, she sends a memo.
    /// </summary>
    private static void TrySpeak(float now)
    {
        if (_speech == null)
        {
            return;
        }
        var div = Employment.Division;
        var boss = div?.director;
        if (Near(boss))
        {
            if (Player.Instance?.computerInteractable != null)
            {
                // At the cruncher: she calls a few times, then switches it off.
                if (now < _nextCall)
                {
                    return;
                }
                string surname = Player.Instance.GetSurName();
                string name = string.IsNullOrEmpty(surname) ? "Detective" : surname;
                // Three calls, each 1/6 game hour (10 minutes) apart, then the terminal goes off.
                if (_calls < Calls)
                {
                    _calls++;
                    _nextCall = now + CallEvery;
                    // The calls escalate: "Name?", then "Name!", then the name in capitals.
                    string who = _calls switch { 1 => name + "?", 2 => name + "!", _ => name.ToUpperInvariant() + "!" };
                    Lib.GameMessage.Broadcast($"{Captain.Name()}: {who}", InterfaceController.GameMessageType.notification, InterfaceControls.Icon.citizen, null, 0f);
                    Plugin.Log.LogInfo($"[rest] the captain calls you at the cruncher ({_calls}/{Calls})");
                    return;
                }
                SwitchOff(boss);
            }
        }
        // This is checked again after SwitchOff, so if you are no longer at the terminal she
        // speaks in the same tick. Otherwise the officer or memo path below takes over.
        if (Near(boss) && Player.Instance?.computerInteractable == null)
        {
            try
            {
                // Speaking needs a Citizen; TryCast gives null for any other kind of Human.
                var bossCitizen = boss.TryCast<Citizen>();
                if (bossCitizen != null)
                {
                    Lib.Dialogs.Speak(bossCitizen, _speech, false);
                    Plugin.Log.LogInfo($"[rest] the captain told you in person: {_speech}");
                    // The speech has been said aloud, so only the schedule change goes by memo.
                    SendMemo(null, true);
                    return;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[rest] the captain couldn't say it: {e.Message}");
            }
        }
        var officer = DivisionCases.Officers(div).FirstOrDefault(Near);
        if (officer != null)
        {
            Plugin.Log.LogInfo($"[rest] {officer.GetCitizenName()} saw you and told the captain");
            // The director's words, coming from a colleague: say it and report it in one memo.
            SendMemo(officer, false);
            return;
        }
        // Once she has started calling at the cruncher, the timed memo is held back and the calls
        // run their course instead, as long as she is still near.
        if (now >= _speakUntil && (_calls == 0 || !Near(boss)))
        {
            SendMemo(null, false);
        }
    }

    /// <summary>
    /// You didn't answer her calls, so she switches the cruncher off; what she
    /// had to say still follows.
    /// </summary>
    private static void SwitchOff(Human captain)
    {
        var player = Player.Instance;
        var terminal = player?.computerInteractable;
        if (terminal == null)
        {
            return;
        }
        try
        {
            player.OnReturnFromUseComputer();
            terminal.SetSwitchState(false, captain, true, false, false);
            Plugin.Log.LogInfo("[rest] you didn't answer: the captain switched your cruncher off");
            // The calls are put in front of the speech, so whoever delivers it next mentions them.
            if (_speech != null)
            {
                _speech = CaptainVoice.Pick(
                    new[] { $"I called you three times. {_speech}" },
                    new[] { $"Three times I called. {_speech}" },
                    new[] { $"Sorry about the cruncher. I did call. {_speech}" },
                    new[] { $"You didn't answer, I had to! {_speech}" },
                    new[] { $"You failed to respond to three calls; the terminal has been shut down. {_speech}" },
                    new[] { $"Have you tried turning it off and on again? I did the first part. {_speech}" });
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[rest] could not switch the cruncher off: {e.Message}");
        }
    }

    private static bool Near(Human h)
    {
        var player = Player.Instance;
        // Dead or sleeping people, and the player, never count as near.
        if (h == null || player == null || h.isDead || h.isAsleep || h.isPlayer)
        {
            return false;
        }
        // Being in the same room counts whatever the distance; otherwise within NearMeters.
        return (h.currentRoom != null && h.currentRoom == player.currentRoom)
            || Vector3.Distance(h.transform.position, player.transform.position) < NearMeters;
    }

    /// <summary>
    /// The captain's memo. After she's told you in person, only the schedule
    /// change follows; otherwise what she'd have said goes with a colleague's
    /// report or the duty log, and the schedule change after it, as one letter.
    /// </summary>
    private static void SendMemo(Human witness, bool spoken)
    {
        string scheduleChange = _schedule;
        // With no speech, the memo text still builds.
        string speech = _speech ?? "";
        // The rest's start is moved up to when she actually told you, so the hour of grace before
        // a scolding counts from the telling.
        RestFrom = Math.Max(RestFrom, SessionData.Instance.gameTime);
        // Clearing these ends the retries in Tick and TrySpeak, whichever path sent the memo.
        _speech = null;
        _schedule = null;
        string memo;
        if (spoken)
        {
            if (scheduleChange == null)
            {
                // If she told you in person and nothing on the schedule changed, no memo is sent
                // at all.
                return;
            }
            memo = $"|receiver.casualname|, as I said: go home. {scheduleChange}";
        }
        else if (witness != null)
        {
            string who = MailLinks.Name(witness);
            memo = CaptainVoice.Pick(
                new[] { $"{who} tells me you've been here {_hours} hours and look terrible." },
                new[] { $"{who} reports you've been on {_hours} hours. And that you look it." },
                new[] { $"{who} came to me worried about you: {_hours} hours, and you look exhausted." },
                new[] { $"{who} just told me you've been working {_hours} hours and look awful. I had no idea." },
                new[] { $"{who} has reported that you have been on duty for {_hours} hours." },
                new[] { $"{who} tells me you've been here {_hours} hours and look like something the cat dragged in. The cat agrees." })
                + $" {speech}" + (scheduleChange == null ? "" : $" {scheduleChange}");
        }
        else
        {
            // She's looked, so you can't claim you simply didn't log off: she
            // saw for herself whether the office still had you in it.
            bool atOffice = Employment.IsOwn(Player.Instance?.currentGameLocation?.thisAsAddress);
            string logged = $"{Shifts.Day(_since)} {Shifts.Clock(_since)}";
            memo = (atOffice
                ? CaptainVoice.Pick(
                    new[] { $"The duty log says you've been on since {logged}. I checked the office camera to see if you'd just forgotten to log off. You hadn't." },
                    new[] { $"Duty log: on since {logged}. I checked the camera, in case you'd left your terminal on. You hadn't." },
                    new[] { $"I saw in the duty log you've been on since {logged}, and hoped you'd only forgotten to log off. The camera says otherwise." },
                    new[] { $"The duty log says you've been on since {logged}. I looked at the camera hoping you'd just left your computer on. You're actually there." },
                    new[] { $"The duty log shows you on duty since {logged}. Camera footage confirms you are still in the office." },
                    new[] { $"The duty log says you've been on since {logged}. I checked the camera, hoping you'd just forgotten the off switch. Turns out the off switch is you." })
                : CaptainVoice.Pick(
                    new[] { $"The duty log says you've been on since {logged}." },
                    new[] { $"Duty log: on since {logged}." },
                    new[] { $"I saw in the duty log that you've been on since {logged}." },
                    new[] { $"I just saw the duty log. You've been on since {logged}!" },
                    new[] { $"The duty log shows you on duty since {logged}." },
                    new[] { $"The duty log says you've been on since {logged}. I had to read it twice." })) + $" {speech}" + (scheduleChange == null ? "" : $" {scheduleChange}");
        }
        Captain.Memo("Rest", memo);
    }
}
