/*
 * Tracks arrest warrant applications filed under another account and walks each one through a
 * chain of mails, driven by a polling Tick. File adds an entry at Stage.Filed, and Tick, at most
 * once every two real-time seconds, calls Step on each entry. Step either waits, sends mail and
 * moves the entry to its next stage, or calls Finish, which removes the entry and marks the linked
 * report Refused. Own-account and off-duty cases close at once with a notice, while the rest go
 * query, reply, notice. The static list is the only shared state, and Save, Load and Reset copy or
 * replace it.
 */
namespace DetectiveRoutine.Model;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// Arrest warrant applications that turn up under somebody else's login. They are either filed
/// from the captain's own account or from a colleague's. The captain handles them by mail: a
/// division notice, or a query to the colleague, their reply, and a notice after that.
public static class ColleagueArrests
{
    /// <summary>
    /// Entries only move forward through these stages, and Finish can remove an entry at any of
    /// them.
    /// </summary>
    public enum Stage
    {
        Filed,      // the application exists, the captain hasn't said anything yet
        Asked,      // the captain has asked the colleague about it
        Replied     // the colleague has answered, the division notice is still due
    }

    public sealed class Prank
    {
        public int ColleagueId { get; set; } = -1;   // for the own-account case this is the captain's own ID
        public int SuspectId { get; set; } = -1;
        public string SuspectName { get; set; } = "";
        /// <summary>
        /// Finish uses this to mark the originating report Refused; if no report matches, the entry
        /// is only removed.
        /// </summary>
        public string ReportId { get; set; }
        /// <summary>
        /// In game time; the own-account branch compares it with the current time to choose its
        /// wording.
        /// </summary>
        public float FiledAt { get; set; }
        public Stage Stage { get; set; }
        /// <summary>
        /// Earliest game time for the next step: 1.5 after the query and 0.5 after the reply. It is
        /// not read at Stage.Filed.
        /// </summary>
        public float NextAt { get; set; }
    }

    /// <summary>
    /// Not readonly because Load and Reset swap in a new list.
    /// </summary>
    private static List<Prank> _pranks = new();
    /// <summary>
    /// Shared random source for Reply's choice of line.
    /// </summary>
    private static readonly System.Random Dice = new();
    /// <summary>
    /// Real-time throttle for Tick, compared against Time.unscaledTime so game speed does not
    /// change the polling rate.
    /// </summary>
    private static float _nextTick;

    /// <summary>
    /// Returns a new list holding the same Prank objects, so later changes to an entry's stage also
    /// show in the saved list.
    /// </summary>
    public static List<Prank> Save() => _pranks.ToList();
    /// <summary>
    /// A null save starts empty; otherwise the given list itself becomes the live list.
    /// </summary>
    public static void Load(List<Prank> saved) => _pranks = saved ?? new List<Prank>();
    public static void Reset() => _pranks = new List<Prank>();

    /// The unresolved application filed from this account, if any.
    public static Prank PendingFor(int colleagueId)
        => _pranks.FirstOrDefault(p => p.ColleagueId == colleagueId);

    /// Why filing for this colleague isn't on offer right now. Null means it is.
    public static string WhyNot(int colleagueId)
    {
        // Checked first, so someone off the force gets this reason even when an application is
        // pending.
        if (!Employment.Employed)
            return "You're not on the force.";
        var p = PendingFor(colleagueId);
        // Entries leave the list only through Finish, so any entry found here is still open. This
        // limits each account to one open application, but File does not check it itself.
        if (p != null)
            return $"This account's arrest warrant request for {p.SuspectName} is still with the captain.";
        return null;
    }

    /// Records an arrest warrant application filed from the report filer's account.
    public static string File(Reports.Report r, Human suspect)
    {
        // NextAt stays 0 here, which is harmless because Stage.Filed never reads it.
        _pranks.Add(new Prank
        {
            ColleagueId = r.Filer,
            SuspectId = suspect.humanID,
            SuspectName = suspect.GetCitizenName(),
            ReportId = r.Id,
            FiledAt = SessionData.Instance.gameTime,
            Stage = Stage.Filed
        });
        Plugin.Log.LogInfo($"[warrant] arrest warrant for {suspect.GetCitizenName()} filed from {DivisionCases.NameOf(r.Filer)}'s account");
        return $"Arrest warrant application for {suspect.GetCitizenName()} filed. " +
               $"The captain reviews it during working hours.";
    }

    public static void Tick()
    {
        // Returning before the throttle is set means an empty list never pushes _nextTick forward.
        if (_pranks.Count == 0) return;
        if (Time.unscaledTime < _nextTick) return;
        // Example: a call at unscaled time 10.3 sets the next allowed run to 12.3, and calls
        // before that return at once.
        _nextTick = Time.unscaledTime + 2f;

        var s = SessionData.Instance;
        // The throttle is already advanced, so a missing session is retried two seconds later.
        if (s == null) return;
        float now = s.gameTime;

        // Iterates over a copy because Step and Finish remove entries from _pranks, which would
        // break enumeration of the live list.
        foreach (var p in _pranks.ToList())
        {
            // A failing entry is logged and finished, so one broken entry cannot fail every tick,
            // and the remaining entries still run.
            try { Step(p, now); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[warrant] colleague arrest chain: {e.Message}");
                Finish(p);
            }
        }
    }

    /// On duty and at their desk.
    private static bool CaptainIn(float now) => Captain.OnDuty(now) && !Arrests.CaptainOut(now);

    /// <summary>
    /// Counts as working only if on duty, alive and not on sick leave.
    /// </summary>
    private static bool Working(Human h) => h.isOnDuty && !h.isDead && !SickLeave.OnLeave(h.humanID);

    /// <summary>
    /// Each stage returns without changing anything when its condition is not met, so the same step
    /// is simply retried on a later tick.
    /// </summary>
    private static void Step(Prank p, float now)
    {
        var colleague = Arrests.HumanById(p.ColleagueId);
        var division = Employment.Division;
        var captain = division?.director;
        // Without the colleague, the division or its director the chain cannot continue, so it
        // ends and the report is refused.
        if (colleague == null || division == null || captain == null) { Finish(p); return; }
        var voice = CaptainVoice.Of(captain);
        string name = colleague.GetCitizenName();
        string them = CaseMail.Surname(colleague);

        switch (p.Stage)
        {
            case Stage.Filed:
                // Nothing is decided until the captain is on duty and at the desk.
                if (!CaptainIn(now)) return;
                // Reference comparison with the director; true when the application came from the
                // captain's own account.
                if (colleague == captain)
                {
                    string when = !Working(captain) || now - p.FiledAt > 1f ? "while I was out" : "while I stepped away from my desk";
                    string said = CaptainVoice.Pick(voice,
                        new[] { $"To all staff. I found an arrest warrant for {p.SuspectName} in my review queue, filed under my own login {when}. I didn't file it. Rejected. Whoever was at my terminal: don't do it again." },
                        new[] { $"To all staff. Somebody used my login {when} to file an arrest warrant for {p.SuspectName}. Rejected. If it happens again, I will find out who." },
                        new[] { $"Everyone: someone filed an arrest warrant for {p.SuspectName} from my account {when}. I'm not even angry, I'm a little impressed. I'm also changing my password. Please don't." },
                        new[] { $"Everyone, please. Someone filed an arrest warrant for {p.SuspectName} under MY login, {when}. In my name! If that ever goes upstairs... Never again, all right?" },
                        new[] { $"To all staff. An arrest warrant application for {p.SuspectName} was submitted under the captain's login {when}. I did not submit it. Unauthorised use of a superior's account is a disciplinary matter. Application rejected." },
                        new[] { $"To all staff. Apparently I want {p.SuspectName} arrested. News to me. Someone used my terminal {when}. Rejected. From now on I log out even to refill my coffee." });
                    // Colleague and captain are the same person here, so Division sends only the
                    // general notice.
                    Division(captain, division, captain, said, "MY ACCOUNT");
                    Plugin.Log.LogInfo($"[warrant] colleague arrest for {p.SuspectName}: filed from the captain's own account");
                    Finish(p);
                    return;
                }
                // If the account owner is not working, the captain treats the filing as misuse
                // right away instead of asking; null means they are working.
                string off = Working(colleague)
                    ? null
                    : CaptainVoice.Pick(voice,
                        new[] { $"Somebody filed an arrest warrant for {p.SuspectName} on {name}'s account while {them} was off duty. Whoever thinks this is funny: it isn't. And {them}: log off your damn computer when you go home." },
                        new[] { $"An arrest warrant for {p.SuspectName}, filed on {name}'s account. {them} was off duty. Not funny. It stops now." },
                        new[] { $"Someone filed an arrest warrant for {p.SuspectName} on {name}'s account while {them} was at home. I'd rather not know who. Please don't do it again." },
                        new[] { $"An arrest warrant for {p.SuspectName} came in on {name}'s account while {them} was off duty. Do you know what upstairs would say? Please, whoever it was, stop." },
                        new[] { $"An arrest warrant application for {p.SuspectName} was submitted under {name}'s login while {them} was off duty. Misuse of another officer's account is not permitted. Application rejected." },
                        new[] { $"Fun fact: {name} filed an arrest warrant for {p.SuspectName} while off duty. Impressive, from the sofa. Whoever did it: hilarious. Don't. {them}: log off when you leave." });
                if (off != null)
                {
                    // Division sends one copy to the colleague and one as the general notice.
                    Division(captain, division, colleague, off, "ACCOUNT MISUSE");
                    Plugin.Log.LogInfo($"[warrant] colleague arrest for {p.SuspectName}: {name} was off duty, the captain calls it out");
                    Finish(p);
                    return;
                }

                string query = CaptainVoice.Pick(voice,
                    new[] { $"{them}, an arrest warrant for {p.SuspectName}? Since when do you file arrest warrants? That's not your job. Come and see me." },
                    new[] { $"{them}. An arrest warrant for {p.SuspectName}, from you. You don't file those. Explain." },
                    new[] { $"{them}, I've got an arrest warrant for {p.SuspectName} from you. You know you can't file those. What's going on?" },
                    new[] { $"{them}, an arrest warrant for {p.SuspectName}?! You can't file those! If upstairs sees this... What happened?" },
                    new[] { $"{them}: you submitted an arrest warrant application for {p.SuspectName}. Arrest warrants are filed by detectives, not by enforcers. Explain in writing." },
                    new[] { $"{them}, an arrest warrant for {p.SuspectName}. Bold. Last I checked, you don't get to file those. Promoted yourself overnight?" });
                // Goes only to the colleague; the division is not told at this stage.
                WarrantMail.Letter(captain, query, "ARREST WARRANT", MailLinks.CaptainSignature(captain, division), "colleague arrest query",
                    null, to: colleague);
                p.Stage = Stage.Asked;
                p.NextAt = now + 1.5f;
                Plugin.Log.LogInfo($"[warrant] colleague arrest for {p.SuspectName}: the captain asks {name}");
                break;

            case Stage.Asked:
                // The reply waits both for the delay and for the colleague to be back at work; the
                // captain's presence is not needed here.
                if (now < p.NextAt || !Working(colleague)) return;
                WarrantMail.Letter(colleague, Reply(colleague, p), "RE: ARREST WARRANT", name,
                    "colleague arrest reply", null, to: captain);
                p.Stage = Stage.Replied;
                // The closing notice comes at least 0.5 later and, per the Replied case, only once
                // the captain is in.
                p.NextAt = now + 0.5f;
                Plugin.Log.LogInfo($"[warrant] colleague arrest for {p.SuspectName}: {name} says they filed nothing");
                break;

            case Stage.Replied:
                if (now < p.NextAt || !CaptainIn(now)) return;
                string notice = CaptainVoice.Pick(voice,
                    new[] { $"Someone's been using {name}'s login: the arrest warrant for {p.SuspectName} wasn't {them}'s. {them}, log off your damn computer when you leave. Everyone else: keep your accounts to yourselves." },
                    new[] { $"Someone used {name}'s login to file an arrest warrant for {p.SuspectName}. {them}, shut that damn machine off when you walk away. All of you, log out when you leave your desk." },
                    new[] { $"Turns out {them} never filed that arrest warrant for {p.SuspectName}; someone used the login. {them}, please log off before you leave your desk. Look after your accounts, everyone." },
                    new[] { $"Someone's been using {name}'s login to file arrest warrants. For {p.SuspectName}! {them}, you left it logged in, didn't you? Please, everyone, log out properly." },
                    new[] { $"The arrest warrant application for {p.SuspectName} was filed by an unknown person under {name}'s login, left open at an unattended terminal. Reminder: accounts are personal. Log out after use." },
                    new[] { $"Mystery solved, mostly: someone's been using {name}'s login to arrest {p.SuspectName}. {them}, the off switch is the big button. Use it. The coffee machine is still communal." });
                // Last step of the full chain; Finish then refuses the report.
                Division(captain, division, colleague, notice, "ACCOUNTS");
                Plugin.Log.LogInfo($"[warrant] colleague arrest for {p.SuspectName}: closed, someone used {name}'s login");
                Finish(p);
                break;
        }
    }

    /// The colleague's denial, coloured by their temperament.
    private static string Reply(Human h, Prank p)
    {
        // Each temperament has two lines, and some of them name the suspect while others do not.
        string[] angry =
        {
            "I didn't file any warrant for " + p.SuspectName + ". Someone's been on my account. Find out who.",
            "Not mine. Somebody's using my login, and when I find out who..."
        };
        string[] upset =
        {
            "Captain, I swear I didn't file anything for " + p.SuspectName + ". Someone must have used my account. I'm so sorry.",
            "That wasn't me! Someone's been using my account. Should I change my code?"
        };
        string[] cheery =
        {
            "Ha, no. I've never even heard of " + p.SuspectName + ". Someone's been having fun on my account.",
            "Not guilty, captain. Somebody's borrowed my login. I'd love to know who."
        };
        string[] plain =
        {
            "I didn't file anything like that. Someone's been using my account.",
            "That warrant for " + p.SuspectName + " isn't mine. Someone must have used my login."
        };
        // Checked in order, so low agreeableness wins over the rest. Example: agreeableness 0.5
        // and emotionality 0.7 give upset; 0.5, 0.5 and extraversion 0.6 give cheery; anything
        // else gives plain.
        var pick = h.agreeableness < 0.4f ? angry
            : h.emotionality >= 0.65f ? upset
            : h.extraversion >= 0.6f ? cheery : plain;
        // Next(Length) picks an index from 0 to Length - 1 with equal chance.
        return pick[Dice.Next(pick.Length)];
    }

    private static void Division(Human captain, Company division, Human colleague, string text, string header)
    {
        string sig = MailLinks.CaptainSignature(captain, division);
        // Reference comparison: the captain never gets a personal copy of their own notice.
        if (colleague != captain)
            WarrantMail.Letter(captain, text, header, sig, "division notice (colleague account)", null, to: colleague);
        // Sent again without a recipient as the division-wide notice, so this line runs for every
        // call.
        WarrantMail.Letter(captain, text, header, sig, "division notice (colleague account)");
    }

    private static void Finish(Prank p)
    {
        // List.Remove does nothing if the entry is already gone, so Finish can be called twice
        // without harm.
        _pranks.Remove(p);
        // A report that no longer exists is skipped, and the entry is still removed.
        var r = Reports.ById(p.ReportId);
        if (r != null)
            r.State = Reports.WarrantState.Refused;
    }
}
