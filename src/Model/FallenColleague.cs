using System;
using System.Collections.Generic;
using System.Linq;

namespace DetectiveRoutine.Model;

/// <summary>
/// When one of us is the one who got killed.
///
/// If the victim of a murder is our own colleague, the Captain's call-out says so, and the next
/// time he's at his desk after the call, a memo goes out to all staff.
/// </summary>
public static class FallenColleague
{
    /// <summary>Memo at least this many game-hours after the call — never the same second.</summary>
    private const float MemoAfterHours = 8f;

    /// <summary>
    /// The murder's victim when they are one of ours (a colleague of the Captain); otherwise null.
    /// </summary>
    public static Human Victim(MurderController.Murder murder)
    {
        // Null murder or null victim gives null; a victim who is not the Captain's colleague also
        // gives null, so callers can treat null as "not one of ours".
        Human v = murder?.victim;
        if (v == null || !CaptainCalls.IsColleague(v)) return null;
        return v;
    }

    // ── AN OFFICER OF ANOTHER DIVISION ────────────────────────────────────────

    /// <summary>
    /// A member of another division was murdered. Who, and which one — or nothing at all.
    /// </summary>
    public static (Human victim, Company division)? OtherOfficer(MurderController.Murder murder)
    {
        Human v = murder?.victim;
        Company employer = v?.job?.employer;
        // With no division of our own on record, every other division's officer counts as "another
        // division" here.
        Company mine = Employment.Division;

        // The player is never reported, and a victim whose employer is not a division gives
        // nothing.
        if (v == null || v.isPlayer || employer == null || !Divisions.IsDivision(employer)) return null;
        if (mine != null && employer.companyID == mine.companyID) return null; // ours of all things: the Captain already knows
        return (v, employer);
    }

    /// <summary>
    /// The Captain's words about a member of <em>another</em> division.
    /// </summary>
    public static string OtherLine(Human officer, Company division)
    {
        string man = MailLinks.Citizen(officer, officer.GetCitizenName());
        string from = division.name;
        string surname = officer.GetSurName() is { Length: > 0 } s ? s : officer.GetCitizenName();

        return CaptainVoice.Pick(
            new[] { $"The victim is {man}, an officer with {from}. They'll be watching this one closely." },
            new[] { $"The victim is {man}, {from}. A badge. Treat it like one of ours." },
            new[] { $"It's {man}, an officer with {from}. I didn't know {surname} well. It doesn't make it easier." },
            new[] { $"It's an officer. {man}, from {from}. Be careful out there." },
            new[] { $"The deceased is {man}, an officer of {from}. Expect the case to be followed closely." },
            new[] { $"It's {man}, from {from}. Enforcers don't usually end up on this side of the tape." });
    }

    // ── READ BACK ─────────────────────────────────────────────────────────────

    /// <summary>The colleague with this id, or null.</summary>
    public static Human ById(int humanId) => humanId < 0 ? null : Arrests.HumanById(humanId);

    // ── THE WORDS ─────────────────────────────────────────────────────────────

    /// <summary>The Captain's call-out about the victim.</summary>
    public static string Lead(Human victim, string where)
    {
        // The victim must be non-null here; callers pass what Victim returned after checking it.
        string man = MailLinks.Citizen(victim, victim.GetCitizenName());
        return CaptainVoice.Pick(
            new[] { $"|receiver.casualname|, it's one of ours. {man} was found dead at {where}." },
            new[] { $"|receiver.casualname|. {man} is dead. Found at {where}. One of ours." },
            new[] { $"|receiver.casualname|, I'm sorry to be the one telling you. {man} was found dead at {where}." },
            new[] { $"|receiver.casualname|, it's {man}. Found dead at {where}. I can't believe I'm writing this." },
            new[] { $"|receiver.casualname|, I regret to inform you that a member of this division, {man}, was found dead at {where}." },
            new[] { $"|receiver.casualname|, no jokes today. {man} was found dead at {where}." });
    }

    /// <summary>The charge. Lead carries the evidence and where to take it.</summary>
    public static string Charge() => CaptainVoice.Pick(
        new[] { "I want whoever did this found." },
        new[] { "Find who did this." },
        new[] { "Find who did this. Please." },
        new[] { "Whoever did this, I need them found. All of us do." },
        new[] { "This case has the division's full priority." },
        new[] { "Find who did this." });

    /// <summary>The murder menu line — the Captain's words folded together.</summary>
    public static string PhoneLead(Human victim, string place) =>
        "It's one of ours. " + victim.GetCitizenName() + ", found dead at " + place + ".";

    // ── THE MEMO ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Enough game time since the call and the memo hasn't gone out: send it, if the Captain is on duty.
    /// Called with the calendar's hours.
    /// </summary>
    public static void Tick(IEnumerable<CallOuts.CallOut> calls, float now)
    {
        // CallOut is a class, so the flags set below stay on the caller's call-outs and carry over
        // to the next tick.
        foreach (CallOuts.CallOut call in calls)
        {
            // A call-out from an older save can come without a known victim: recover them from their
            // file, and hold the memo for the next pass.
            if (call.ColleagueId < 0 && !call.StaffMemoSent)
            {
                // Closed first, so recovery from an older save is tried only once; it is reopened
                // only when a colleague is found.
                call.StaffMemoSent = true;

                // Only for a record that's still warm: an old one is past recovering, and the memo
                // would be the Captain announcing to every desk a colleague killed long ago.
                if (now - call.CalledAt < 48f)
                {
                    // A call made at hour 100 can still be recovered at 147.9 but not at 148. A
                    // murder that can't be found gives a null victim.
                    Human v = Victim(CallOuts.FindMurder(call.MurderId));
                    if (v != null)
                    {
                        call.ColleagueId = v.humanID;
                        call.StaffMemoSent = false;  // not yet: that waits for the hours to pass
                        Plugin.Log.LogInfo($"[callout] {v.GetCitizenName()} was one of ours (call-out from an older save)");
                    }
                }
            }

            // Calls about someone who was not a colleague, and memos already sent, are skipped for
            // good.
            if (call.ColleagueId < 0 || call.StaffMemoSent) continue;
            // A call made at hour 10.0 can send its memo at 18.0 at the earliest; later ticks keep
            // checking until he is on duty.
            if (now < call.CalledAt + MemoAfterHours) continue;   // eight hours, minimum: newsworthy, not shocking
            if (!Captain.OnDuty(now)) continue;                   // in bed: this one keeps until he's at his desk

            call.StaffMemoSent = true;   // whatever happens below, it's one letter, not a flood

            // The id is never negative here, so ById looks it up; a colleague no longer on record
            // gets no memo, and the call stays closed.
            Human victim = ById(call.ColleagueId);
            if (victim == null) continue;

            // Caught per call, so one failing memo doesn't stop the rest of the loop on this tick.
            try   { StaffMemo(victim, CallOuts.FindMurder(call.MurderId)); }
            catch (Exception ex) { Plugin.Log.LogError($"[callout] staff memo about #{call.ColleagueId}: {ex}"); }
        }
    }

    /// <summary>
    /// Send the memo. This is the Captain telling all staff one of his colleagues is dead,
    /// and whether the killer has been convicted.
    /// </summary>
    private static void StaffMemo(Human victim, MurderController.Murder murder)
    {
        Human murderer = murder?.murderer;
        // A murderer removed from the world counts as convicted even without the conviction flag;
        // an unknown murder or murderer counts as not convicted.
        bool convicted = murderer != null && (murderer.ai?.isConvicted == true || murderer.removedFromWorld);

        string name = victim.GetCitizenName();
        // Same fallback as OtherLine: an empty surname becomes the full name.
        string s = victim.GetSurName(); string surname = s is { Length: > 0 } ? s : name;

        // The Captain's remembrance is about the <em>man</em>: the trait furthest from the middle.
        string remembered = Remember(victim, surname, out string trait);
        string body;
        if (convicted) body = CaptainVoice.Pick(
            new[] { $"To all staff. We lost {name} yesterday. {remembered} The one who did it is behind bars. It doesn't bring {surname} back, but it's done." },
            new[] { $"To all staff. {name} is dead. {remembered} The killer is convicted. Back to work." },
            new[] { $"Everyone: by now you've heard about {name}. {remembered} Whoever did it is behind bars now; thank you to everyone who helped. Look after each other this week." },
            new[] { $"Everyone: {name} is gone. {remembered} The killer is locked up, at least. I keep checking that it's true." },
            new[] { $"To all staff. It is my duty to confirm the death of {name}, a member of this division. {remembered} The person responsible has been convicted. The case is closed." },
            new[] { $"Everyone: no jokes this time. We lost {name}. {remembered} The one who did it is already convicted. Small mercies." });
        else        body = CaptainVoice.Pick(
            new[] { $"To all staff. We lost {name} yesterday. {remembered} Until this is solved, it comes before everything else on your desks. If you know anything, put it in writing to me." },
            new[] { $"To all staff. {name} is dead. {remembered} Finding who did it comes first. Anything you know goes to me, in writing. Today." },
            new[] { $"Everyone: by now you've heard about {name}. {remembered} Look after each other this week. And if you know anything that could help, anything at all, write to me." },
            new[] { $"Everyone: {name} is gone. I still can't quite believe it. {remembered} If you know anything, please, write to me. And be careful out there." },
            new[] { $"To all staff. It is my duty to confirm the death of {name}, a member of this division. {remembered} The investigation takes precedence over all other casework. Any relevant information is to be submitted to me in writing." },
            new[] { $"Everyone: no jokes this time. We lost {name}. {remembered} Whoever did this, we find them. If you know anything, write to me." });

        // And if the killer was one of ours — the Captain would have said something about that, too.
        if (convicted && Arrests.IsOfficer(murderer))
        {
            string killer  = murderer.GetCitizenName();
            // The "one of us" wording covers the Captain himself as well as his colleagues; any
            // other officer gets the other-division wording.
            bool  ours = CaptainCalls.IsColleague(murderer) || CaptainCalls.IsCaptain(murderer);
            // An officer without a known employer is named as being from "another division".
            string by = (murderer.job?.employer?.name) ?? "another division";

            body += " " + (ours
                ? CaptainVoice.Pick(
                    new[] { "And you all know by now it was " + killer + ". One of us. I don't have anything to say about that yet." },
                    new[] { "It was " + killer + ". One of ours. There will be questions, and I will answer them. Not you." },
                    new[] { "And it was " + killer + ". I worked beside both of them. I don't know what to tell you, except that I'm here." },
                    new[] { $"And it was {killer}. One of us. I keep reading the file and it still says {killer}." },
                    new[] { $"The convicted is {killer}, a member of this division. Internal review will follow. Do not discuss the case with the press." },
                    new[] { $"And it was {killer}. I've got nothing clever for that one." })
                : CaptainVoice.Pick(
                    new[] { $"And it was {killer}, from {by}. One of theirs killed one of ours. They'll be answering for that a long time." },
                    new[] { $"The killer was {killer}, {by}. That division will answer for it." },
                    new[] { $"It was {killer}, from {by}. A badge, like ours. I still can't make sense of it." },
                    new[] { $"It was {killer}. An enforcer, from {by}. I don't like what that says about any of us." },
                    new[] { $"The convicted is {killer} of {by}. The matter has been referred to that division's captain." },
                    new[] { $"It was {killer}, from {by}. I'd make a joke about inter-division rivalry, but no." }));
        }

        Captain.Memo(surname, body);

        // Repeats the body's tests so the log agrees with the memo, e.g. "(high extraversion 0.91,
        // killer already convicted)".
        Plugin.Log.LogInfo($"[callout] staff memo about {name} ({trait}{(convicted ? ", killer already convicted" : "")}{(convicted && Arrests.IsOfficer(murderer) ? ", an enforcer" : "")})");
    }

    /// <summary>
    /// What the Captain remembers about a man, for his memo — and the trait it came from.
    /// Of all his traits, the one furthest from the middle of the scale, high or low.
    /// </summary>
    private static string Remember(Human h, string s, out string trait)
    {
        // Each entry is (trait name, value, line when high, line when low); Item3 and Item4 below
        // pick between the last two.
        var facts = new[]
        {
            ("conscientiousness", h.conscientiousness, s + " never once filed a report late, and never let anyone else get away with it either.",
                               s + " never cared much for paperwork, but always showed up when it counted."),
            ("extraversion",      h.extraversion,      s + " was the loudest voice in this station. It's going to be very quiet now.",
                               s + " didn't say much. When " + s + " did, it was worth listening to."),
            ("agreeableness",     h.agreeableness,     s + " never said no when any of you needed a hand.",
                               s + " could be hard to work with. " + s + " was also usually right."),
            ("humility",          h.humility,          s + " never took credit for a collar, and there were plenty to take credit for.",
                               s + " liked to be the one who cracked it, and cracked more than a few."),
            ("emotionality",      h.emotionality,      s + " took every case to heart, every victim, every family.",
                               s + " was the steadiest of us. Nothing out there ever rattled " + s + "."),
            ("creativity",        h.creativity,        s + " saw angles the rest of us missed.",
                               s + " did things by the book, and the book was better for it."),
        };

        // The most <em>extreme</em> trait: the one furthest from the middle of the scale (0.5).
        var best = facts.OrderByDescending(t => Math.Abs(t.Item2 - 0.5f)).First();
        // Extraversion 0.90 (0.40 from the middle) beats agreeableness 0.15 (0.35).
        // OrderByDescending is stable, so a tie goes to the trait listed first. Exactly 0.5 counts
        // as high.
        bool high = best.Item2 >= 0.5f;

        trait = $"{(high ? "high" : "low")} {best.Item1} {best.Item2:0.00}";
        return high ? best.Item3 : best.Item4;
    }
}
