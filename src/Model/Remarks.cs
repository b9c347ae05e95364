/*
 * Queues a short line for an NPC to speak once the player comes near, and builds the captain's and
 * assignment owner's lines that feed that queue. Say stores at most one entry per human, with an
 * expiry in game time and an earliest moment in unscaled real time. Tick drops expired entries,
 * then speaks the first due entry whose human is near, and holds off further lines for a real-time
 * gap. Speak posts a broadcast message when the player is at a computer, and otherwise uses
 * citizen dialog. ReportsRead and AssignmentDone only choose text and hand it to Say.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lib = SOD.Common.Lib;
using UnityEngine;
using Reports = DetectiveRoutine.Model.Reports;

namespace DetectiveRoutine.Model;

/// <summary>
/// Parting shots: an NPC with dialog to spare says one short line when you walk in
/// range, a beat after the thing that made them worth saying it. Opportunities only,
/// never triggers, never a quest - walk away and the chance passes. States the game
/// already fires, read the other way round for once.
/// </summary>
public static class Remarks
{
    /// <summary>
    /// One queued line. It mixes two clocks: Until is compared with SessionData game time and
    /// NotBefore with Unity's unscaled real time.
    /// </summary>
    private sealed class Pending
    {
        public string Text = "", Tag = "";
        /// <summary>
        /// Only the id is kept; Tick looks the human up again through Arrests.HumanById on every
        /// pass and drops the entry once that returns null.
        /// </summary>
        public int HumanId;
        public float Until;       // stops being worth saying
        public float NotBefore;   // a little time for the game's own line while you're still in the room
    }

    /// <summary>
    /// Say keeps this to at most one entry per HumanId, so its length never exceeds the number of
    /// humans with something pending.
    /// </summary>
    private static readonly List<Pending> _queue = new();
    private const float NearMeters = 6f;
    private const float GapSeconds = 5f; // never two in quick succession
    /// <summary>
    /// Real-time moment before which Tick does nothing at all. It is set only when a line is handed
    /// to Speak.
    /// </summary>
    private static float _nextReal;

    /// <summary>
    /// Clears pending lines but leaves _nextReal alone, so a gap already running still holds after
    /// a reset.
    /// </summary>
    public static void Reset() => _queue.Clear();

    /// <summary>
    /// Also true for entries not yet due and for expired entries that Tick has not yet pruned,
    /// because pruning happens only in Tick.
    /// </summary>
    public static bool Waiting(int humanId) => _queue.Any(p => p.HumanId == humanId);

    /// <summary>
    /// window is added to game time and delaySeconds to unscaled real time. Example: window 0.25 at
    /// gameTime 10 gives Until 10.25, and Tick drops the entry once game time passes 10.25.
    /// </summary>
    public static void Say(Human who, string text, float window, string tag, float delaySeconds = 0f)
    {
        // A null human, blank text or a missing session queues nothing, and it also leaves any
        // earlier line for that human in place.
        if (who == null || string.IsNullOrWhiteSpace(text) || SessionData.Instance == null) return;
        // The newest line replaces an older one for the same human rather than queuing behind it.
        _queue.RemoveAll(p => p.HumanId == who.humanID);
        // A negative delay is clamped to zero, so NotBefore is never earlier than now.
        _queue.Add(new Pending
        {
            HumanId = who.humanID, Text = text,
            Until = SessionData.Instance.gameTime + window,
            Tag = tag,
            NotBefore = Time.unscaledTime + Math.Max(0f, delaySeconds),
        });
        Plugin.Log.LogInfo($"[remark] {who.GetCitizenName()} ({tag}) will say if you're near: {text}");
    }

    /// <summary>
    /// Runs only when something is queued, the gap has passed and a session exists. During the gap,
    /// expired entries stay until the next pass after it.
    /// </summary>
    public static void Tick()
    {
        if (_queue.Count == 0 || Time.unscaledTime < _nextReal || SessionData.Instance == null) return;
        float now = SessionData.Instance.gameTime;
        // Until is compared strictly, so an entry is still eligible at the exact game time it
        // expires.
        _queue.RemoveAll(p => p.Until < now);

        // Iterates a copy because entries are removed from _queue inside the loop.
        foreach (var p in _queue.ToList())
        {
            var human = Arrests.HumanById(p.HumanId);
            // A human who can no longer be found loses the line for good. An entry that is only
            // early or out of range stays queued for later ticks.
            if (human == null) { _queue.Remove(p); continue; }
            if (Time.unscaledTime < p.NotBefore) continue;
            if (!Near(human)) continue;
            _queue.Remove(p);
            // The gap starts before Speak runs, so it applies even when Speak fails or skips the
            // line.
            _nextReal = Time.unscaledTime + GapSeconds;
            Speak(human, p);
            // At most one line per call. Entries later in the list wait even if their human is
            // also near.
            return; // one a tick
        }
    }

    /// <summary>
    /// Public, so callers can also use it to test whether a human is in speaking range of the
    /// player.
    /// </summary>
    public static bool Near(Human h)
    {
        Human player = Player.Instance;
        if (h == null || player == null) return false;
        // Humans who are dead, asleep, the player, removed, knocked out or restrained never count
        // as near, so their lines wait or expire.
        if (h.isDead || h.isAsleep || h.isPlayer || h.removedFromWorld) return false;
        if (h.ai != null && (h.ai.ko || h.ai.restrained)) return false;
        try
        {
            // Same room is enough regardless of size; otherwise straight line.
            if (h.currentRoom != null && h.currentRoom == player.currentRoom) return true;
            // Reached only when the two are not in the same room. The comparison is strict, so
            // exactly 6 m is not near. Any exception while reading rooms or positions counts as
            // not near.
            return Vector3.Distance(h.transform.position, player.transform.position) < NearMeters;
        }
        catch { return false; }
    }

    /// <summary>
    /// Tick has already removed the entry and started the gap, so a line dropped here is not
    /// retried.
    /// </summary>
    private static void Speak(Human who, Pending p)
    {
        try
        {
            // While the player has a computer interactable, the line goes out as a broadcast
            // prefixed with the speaker's name, e.g. "Name: Read it. Fine.", and no dialog is
            // attempted.
            if (Player.Instance?.computerInteractable != null)
            {
                // At the cruncher the floating line isn't going to draw (we've seen the
                // director's ignore us here); post it as a cruncher message so it can't
                // be missed.
                Lib.GameMessage.Broadcast(who.GetCitizenName() + ": " + p.Text);
                Plugin.Log.LogInfo($"[remark] {who.GetCitizenName()} ({p.Tag}), you at the cruncher: {p.Text}");
                return;
            }
            // Only humans that cast to Citizen can speak through Lib.Dialogs. Any other human
            // loses the line without a log entry.
            var citizen = who.TryCast<Citizen>();
            if (citizen == null) return;
            Lib.Dialogs.Speak(citizen, p.Text);
            Plugin.Log.LogInfo($"[remark] {who.GetCitizenName()} ({p.Tag}): {p.Text}");
        }
        catch (Exception e)
        {
            // Any exception from the broadcast, the cast or the dialog call ends here as a
            // warning, not a throw into Tick.
            Plugin.Log.LogWarning($"[remark] {who.GetCitizenName()} couldn't say it: {e.Message}");
        }
    }

    // ---- the captain comments on the paperwork he reads -----------------------

    /// <summary>
    /// Governor ticked the director's name off the judges' list when he read these
    /// (the call site only reports our own unconsumed reports that came off the list).
    /// The least outlandish one speaks, when he's near; unread remarks lapse quietly.
    /// </summary>
    public static void ReportsRead(IReadOnlyList<(Reports.Report r, bool? accepted)> read)
    {
        // Without a division or director nothing is said, and an empty list is rejected here
        // because First would throw on it.
        var dir = Employment.Division?.director;
        if (dir == null || read.Count == 0) return;
        // Only the highest-weighted report gets a line. OrderByDescending is stable, so on a tie
        // the earliest entry in read wins. Example: an on-time Case (4) and a late Shift (5) give
        // the Shift.
        var (r, accepted) = read.OrderByDescending(x => Weight(x.r, x.accepted)).First();
        // CaptainLine can return null for a Shift report that misses its roll or for an unlisted
        // kind, and then nothing is queued.
        string line = CaptainLine(r, accepted);
        // Immediate: he's only moments away when the shift moves on, and the cruncher
        // shows it as a message the moment he files. Better than nothing when he doesn't.
        if (line != null) Say(dir, line, window: 0.25f, tag: $"read {r.Kind}");
    }

    /// <summary>
    /// Assignment reports never count as late, and a negative DoneAt is excluded. Example: DoneAt
    /// 9.5 with Due 9 is late, and DoneAt equal to Due is not.
    /// </summary>
    private static bool FiledLate(Reports.Report r) =>
        r.Kind != Reports.Kind.Assignment && r.DoneAt >= 0f && r.DoneAt > r.Due;

    /// <summary>
    /// The checks run top to bottom and the first match wins, so a rejected report always weighs 6
    /// whatever its kind or timing, and a late one weighs 5 before its kind is looked at.
    /// </summary>
    private static int Weight(Reports.Report r, bool? accepted) =>
        accepted == false ? 6 :            // a wrong name stands out
        FiledLate(r) ? 5 :                 // filed past the deadline is a character note
        r.Kind == Reports.Kind.Case || r.Kind == Reports.Kind.CrimeScene ? 4 :
        r.Kind is Reports.Kind.Assignment or Reports.Kind.Missed ? 3 :
        r.Kind is Reports.Kind.Late or Reports.Kind.Paperwork ? 2 :
        1;

    /// <summary>
    /// Follows the same order as Weight: rejection, then lateness, then kind. So the line chosen
    /// matches the reason the report was ranked.
    /// </summary>
    private static string CaptainLine(Reports.Report r, bool? accepted)
    {
        // CaptainVoice.Pick receives six alternative sets of two lines each. How it chooses
        // between them is decided there.
        if (accepted == false) return CaptainVoice.Pick(
            new[] { "I read your report. That's not who we're after. Have another look.",
                    "Your report names the wrong person. Back to it." },
            new[] { "Wrong name in your report. Fix it.",
                    "That's not our person. Again." },
            new[] { "Close, but that's not who we need. Have another go, you'll get there.",
                    "Not the right person, I'm afraid. Take another look." },
            new[] { "That's... not the right person. We need the right one, please.",
                    "Oh no, wrong name. Can you look again? Quickly?" },
            new[] { "Your report identifies the wrong individual. It is returned for correction.",
                    "Report rejected: incorrect subject. Resubmit." },
            new[] { "Lovely report. Wrong person, but lovely.",
                    "Nice prose. Shame about the name." });
        // Lateness takes precedence over the kind-specific lines, so a late Case report gets a
        // lateness line, not a case line.
        if (FiledLate(r)) return CaptainVoice.Pick(
            new[] { "Got your report. Finally.",
                    "Read it. Next time, on time." },
            new[] { "Late. Again. I read it anyway.",
                    "Your report. Late. Don't make a habit of it." },
            new[] { "Thanks for the report. A bit late, but thanks.",
                    "Read your report. Try to get them in on time, alright?" },
            new[] { "Your report, at last. I had to explain the delay upstairs.",
                    "Finally! I was getting asked about that one." },
            new[] { "Your report has been read. It was filed past the deadline; that is noted.",
                    "Received and read. Late." },
            new[] { "Your report. Fashionably late.",
                    "Read it. It aged well while I waited." });
        // Kinds not listed fall to null, and a Shift report gets a line only when Dice.Next(3)
        // returns 0.
        return r.Kind switch
        {
            Reports.Kind.Assignment => CaptainVoice.Pick(
                new[] { "Read your assignment report. That's the one. Good.",
                        "Your report checks out. Good work." },
                new[] { "Your report checks out.",
                        "Right person. Good." },
                new[] { "Your report's spot on. Thank you.",
                        "That's exactly right. Nice work." },
                new[] { "It checks out? It checks out. Oh, good.",
                        "That's the right one. Thank you, really." },
                new[] { "Assignment report read and accepted.",
                        "Your report is accepted. It goes on the case file." },
                new[] { "Your report checks out. I'm almost suspicious.",
                        "Right first time. Who are you and what have you done with my detective?" }),
            Reports.Kind.CrimeScene => CaptainVoice.Pick(
                new[] { "Read your scene report. Grim one.",
                        "Your scene report's in. Thorough. Good." },
                new[] { "Scene report read. Now find who did it.",
                        "Read it. Good. Now get them." },
                new[] { "Read your scene report. That can't have been easy. You alright?",
                        "Your scene report's good. Take a breath after that one." },
                new[] { "I read the scene report. God. We have to catch them.",
                        "Your scene report... that's awful. Please tell me there's a lead." },
                new[] { "Crime scene report read and filed.",
                        "Scene report received. It's in order." },
                new[] { "Read your scene report. Lunch is cancelled.",
                        "Your scene report. Very vivid. Too vivid." }),
            Reports.Kind.Case => CaptainVoice.Pick(
                new[] { "Read your case report. Good to have that one closed.",
                        "Case report read. Well done." },
                new[] { "Case report read. Closed. Good.",
                        "One less. Read it." },
                new[] { "Read your case report. Really good work on that one.",
                        "Case report's read. I'm proud of that work." },
                new[] { "Read your case report. It's really over? Thank goodness.",
                        "Case report read. I can finally sleep." },
                new[] { "Case report read. The file is closed.",
                        "Your case report is complete and filed." },
                new[] { "Read your case report. Upstairs might even smile.",
                        "Case closed. I'll frame your report. Maybe." }),
            Reports.Kind.Late => CaptainVoice.Pick(
                new[] { "Read why you were late. Fine. Just be on time.",
                        "Got your explanation. Don't let it happen again." },
                new[] { "Read your excuse. Be on time.",
                        "Excuse noted. Not accepted. Be on time." },
                new[] { "Read your note about being late. It happens. Just try, alright?",
                        "Got your note. No harm done this time." },
                new[] { "Read why you were late. Please, just be on time, I get asked.",
                        "Your late note. Please don't make me explain it again." },
                new[] { "Your late arrival report has been read and filed.",
                        "Late arrival report: read. Punctuality is expected." },
                new[] { "Read your late note. Very creative.",
                        "Your excuse was better than last time. Still late." }),
            Reports.Kind.Missed => CaptainVoice.Pick(
                new[] { "Read your note about the missed shift.",
                        "Got your explanation for the missed shift." },
                new[] { "A whole shift. Read your excuse. Don't.",
                        "Read it. A missed shift is a missed shift." },
                new[] { "Read your note about the shift. Everything alright at home?",
                        "Got your note. If something's wrong, tell me." },
                new[] { "Read about the missed shift. We were short, you know.",
                        "Your missed shift... please don't do that to me." },
                new[] { "Missed shift report read. It stays on your record.",
                        "Your explanation has been read and filed." },
                new[] { "Read your missed shift note. We missed you too.",
                        "So that's where you were. Riveting." }),
            Reports.Kind.Paperwork => CaptainVoice.Pick(
                new[] { "Read your disciplinary paperwork. Let's put it behind us.",
                        "Paperwork's read. Moving on." },
                new[] { "Read your paperwork. Don't make me read another.",
                        "Paperwork's done. Keep it that way." },
                new[] { "Read the paperwork. It's done now. Fresh start.",
                        "That's the paperwork sorted. Let's forget it." },
                new[] { "Read your paperwork. Please don't give me more of those.",
                        "Paperwork read. Upstairs has it now." },
                new[] { "Disciplinary paperwork read and filed.",
                        "Your paperwork is complete. It goes on your record." },
                new[] { "Read your paperwork. Bestseller material.",
                        "Disciplinary paperwork. My favourite genre." }),
            // a routine shift report only gets a word now and then
            Reports.Kind.Shift => Dialog.TaskTalk.Dice.Next(3) != 0 ? null : CaptainVoice.Pick(
                new[] { "Read your shift report. Fine.",
                        "Shift report's read. Thanks." },
                new[] { "Shift report. Read.",
                        "Read it. Fine." },
                new[] { "Read your shift report. Thanks, good shift.",
                        "Shift report's in. Thanks for that." },
                new[] { "Read your shift report. Nothing alarming? Good.",
                        "Shift report read. Quiet day, thank goodness." },
                new[] { "Shift report read and filed.",
                        "Your shift report is in order." },
                new[] { "Read your shift report. Gripping stuff.",
                        "Shift report. I nearly dozed off. That's a compliment." }),
            _ => null,
        };
    }

    /// <summary>Nothing wrong with someone having done the job well. Which isn't every shift.</summary>
    public static void AssignmentDone(Human owner, bool summons)
    {
        if (owner == null) return;
        // The temperament checks run in order Gruff, Nervous, Chatty, then a plain fallback, so an
        // owner matching several gets the earliest. summons changes only the first option of each
        // pair.
        string line = Dialog.TaskTalk.Gruff(owner)
            ? Dialog.TaskTalk.One(new[]
            {
                summons ? "Heard you found them. About time. Thanks." : "Heard the canvass is done. Good. I can move now.",
                "Captain says it's done. Fine. Thanks.",
            })
            : Dialog.TaskTalk.Nervous(owner)
            ? Dialog.TaskTalk.One(new[]
            {
                summons ? "You found them! Thank you, I was really stuck." : "The canvass is done? Oh, thank you, I owe you one.",
                "Thank you so much. I didn't know how I'd get to it.",
            })
            : Dialog.TaskTalk.Chatty(owner)
            ? Dialog.TaskTalk.One(new[]
            {
                summons ? "There they are! Thanks for bringing them in, I owe you one." : "Thanks for the canvass! Anyone interesting up there? I owe you one.",
                "You're a lifesaver. Next round's on me.",
            })
            : Dialog.TaskTalk.One(new[]
            {
                summons ? "Thanks for tracking them down." : "Thanks for doing the canvass.",
                "Captain told me. Thanks, I appreciate it.",
            });
        // The window of 0.5 game-time units is longer than the captain's 0.25, and there is no
        // delay, so the line can fire on the next Tick once the owner is near.
        Say(owner, line, window: 0.5f, tag: "assignment done");
    }
}
