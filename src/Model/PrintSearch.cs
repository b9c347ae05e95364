using BepInEx.Logging;
using DetectiveRoutine.Model;
using SOD.Common.Lib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DetectiveRoutine.Model
{
    /// <summary>
    /// The partial-print lab search. You send the lab a print with wildcards, it comes back after some
    /// lab time while the game keeps running, and the station's captain mails you whoever on file matches.
    /// Word folding, the match test and the wildcard count ride on DetectiveRoutine.Model.Fingerprints.
    /// </summary>
    public static class PrintSearch
    {
        private static List<Request> _pending = new List<Request>();

        public static IReadOnlyList<Request> Pending => _pending;

        /// <summary>The in-progress searches, for the save record. The caller gets a copy.</summary>
        public static List<Request> Save() => _pending.ToList();

        /// <summary>Load the saved searches back in. A null list means none.</summary>
        public static void Load(List<Request> pending)
        {
            // The given list is kept as is, not copied, so later sends, hurries and ticks change
            // it.
            _pending = pending ?? new List<Request>();
            if (_pending.Count > 0) Plugin.Log.LogInfo($"[prints] loaded {_pending.Count} print searches at the lab");
        }

        /// <summary>Forget every pending search.</summary>
        public static void Reset()
        {
            _pending = new List<Request>();
        }

        /// <summary>The partial-print wildcard.</summary>
        public const char Wildcard = '-';

        /// <summary>How many cells of a pattern are wildcards, as Fingerprints.Unread counts them.</summary>
        public static int Wildcards(string pattern) => Fingerprints.Unread(pattern);

        /// <summary>Lab hours this pattern costs: the base wait plus a per-wildcard allowance
        /// (weighted by Fingerprints.UnreadWeight), never below zero.</summary>
        public static float LabHours(string pattern) => Math.Max(0f,
            Plugin.Cfg.PrintSearchBaseHours.Value + Plugin.Cfg.PrintSearchHoursPerWildcard.Value
                                                 * Fingerprints.UnreadWeight * Wildcards(pattern));

        /// <summary>Why this pattern is not sendable, or null when it is.</summary>
        public static string Validate(string pattern) => Fingerprints.Problem(pattern);

        /// <summary>
        /// Send the request to the lab: the answer is due after LabHours(pattern) of game time.
        /// </summary>
        public static void Send(string pattern, int stationId)
        {
            float now = SessionData.Instance.gameTime;
            float hours = LabHours(pattern);

            _pending.Add(new Request { Pattern = pattern, SubmittedAt = now, ReadyAt = now + hours, StationId = stationId });
            Plugin.Log.LogInfo($"[prints] search for {pattern} sent to the lab, answer in {hours:0.#}h");
            // Rounded up and at least 1 so the notice never promises 0h. Example: 2.3h shows as
            // 3h, and 0h shows as 1h.
            GameMessage.Broadcast($"Print search for {Fingerprints.Format(pattern, preview: true)} is with the lab. Expect an answer in about {Math.Max(1, (int)Math.Ceiling(hours))}h.", InterfaceController.GameMessageType.notification,
                InterfaceControls.Icon.info, null, 0f);
        }

        /// <summary>
        /// The hurry-up: halves the remaining lab time of every pending search not hurried yet.
        /// Returns how many were hurried, -1 if all are already hurried, 0 if there is nothing pending.
        /// </summary>
        public static int Hurry(float now)
        {
            if (_pending.Count == 0) return 0;

            // Snapshot so the count returned is the same set that was hurried.
            List<Request> fresh = _pending.Where(r => !r.Hurried).ToList();
            // -1 tells "all already hurried" apart from 0 for "nothing pending".
            if (fresh.Count == 0) return -1;

            foreach (Request r in fresh)
            {
                // Clamped so an overdue search stays due now instead of moving further into the
                // past. Example: ReadyAt 20, now 14, 6h left, new ReadyAt 17.
                float remaining = Math.Max(0f, r.ReadyAt - now);
                r.ReadyAt = now + remaining * 0.5f;
                r.Hurried = true;
                Plugin.Log.LogInfo($"[prints] lab hurried on {r.Pattern}: {remaining:0.##}h left -> {remaining * 0.5f:0.##}h");
            }

            return fresh.Count;
        }

        /// <summary>When the next search comes back from the lab (in-game time), or -1 if none are
        /// pending.</summary>
        public static float NextReady()
        {
            // -1 marks none pending; otherwise the earliest ReadyAt, whatever the list order.
            if (_pending.Count == 0) return -1f;
            return _pending.Min(r => r.ReadyAt);
        }

        /// <summary>
        /// Deal out any lab answers that are due. An answer that comes due while the player is not on
        /// the force is dropped.
        /// </summary>
        public static void Tick(float now)
        {
            if (_pending.Count == 0) return;

            // The snapshot is needed because the loop removes from _pending; removing from the
            // list being enumerated would throw.
            foreach (Request r in _pending.Where(r => now >= r.ReadyAt).ToList())
            {
                // The request leaves the list before it is answered, so a dropped, unanswerable or
                // failing search is gone for good and is never retried on a later tick.
                _pending.Remove(r);
                // A search that comes due while not employed is dropped, not held until the player
                // is back on the force.
                if (!Employment.Employed) { Plugin.Log.LogInfo($"[prints] search for {r.Pattern} dropped: not on the force"); continue; }
                Answer(r);
            }
        }

        /// <summary>
        /// Check the file against the print and mail the answer home. The letter comes from the director
        /// of the station's division, or from the usual warrant sender when there is none.
        /// </summary>
        private static void Answer(Request r)
        {
            try
            {
                Company division = Warrants.Division(r.StationId);
                // With neither a division director nor a warrant sender, the answer is lost, since
                // the request is already removed.
                Human captain = division?.director ?? WarrantMail.Sender();
                if (captain == null) { Plugin.Log.LogWarning($"[prints] no one to answer the print search for {r.Pattern}"); return; }

                List<(Human h, string code)> matches = Fingerprints.Candidates(r.Pattern);
                string shown = Fingerprints.Format(r.Pattern, preview: false);
                int records = Fingerprints.FileSize();
                // With an empty file count the letter falls back to the generic wording.
                string scope = records > 0 ? $"against {records} records on file" : "against the city's records";
                // At least 1, so a config of 0 or below still lists a single match.
                int cap = Math.Max(1, Plugin.Cfg.PrintSearchMaxMatches.Value);
                // Stays null unless matches are listed, so the no-match and too-many letters carry
                // no info lines.
                List<string> info = null;
                string body;
                string notice;
                if (matches.Count == 0)
                {
                    body = $"The lab got back to me on print {shown}. They checked it {scope}: nobody on file matches it.";
                    notice = $"Print search {Fingerprints.Format(r.Pattern, preview: true)}: no match on file.";
                }
                else if (matches.Count > cap)
                {
                    body = $"The lab got back to me on print {shown}. They checked it {scope}: {matches.Count} people on file match it, "
                         + "too many to list. Bring me a more complete print.";
                    notice = $"Print search {Fingerprints.Format(r.Pattern, preview: true)}: {matches.Count} matches, too many to list.";
                }
                else
                {
                    body = $"The lab got back to me on print {shown}. They checked it {scope}. {(matches.Count == 1 ? "One person on file matches it:" : $"{matches.Count} people on file match it:")}";
                    // One info line per match: name (profile-linked) to their shown set, and wherever
                    // the files say they live.
                    info = matches.Select(f => MailLinks.Citizen(f.h, f.h.GetCitizenName()) + ": " + Fingerprints.Format(f.code, preview: false) + ", "
                        + (f.h.home != null ? MailLinks.AddressLink(f.h.home) : "no fixed address")).ToList();
                    notice = $"Print search {Fingerprints.Format(r.Pattern, preview: true)}: {matches.Count} match{(matches.Count == 1 ? "" : "es")}.";
                }

                // The signature takes the director even when it is null and the letter itself
                // comes from the fallback sender.
                string signature = MailLinks.CaptainSignature(division?.director, division);
                WarrantMail.Letter(captain, body, "PRINT SEARCH", signature, "print search letter for " + r.Pattern, info);
                GameMessage.Broadcast(notice + " Check your vmail.", InterfaceController.GameMessageType.notification,
                    InterfaceControls.Icon.info, null, 0f);
                Plugin.Log.LogInfo($"[prints] answered {r.Pattern}: {matches.Count} matches");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[prints] could not answer the print search for {r.Pattern}: {e}");
            }
        }

        public sealed class Request
        {
            public string Pattern { get; set; } = "";
            public int StationId { get; set; } = -1;
            public float SubmittedAt { get; set; }
            public float ReadyAt { get; set; }
            /// <summary>Already hurried once (Hurry above), so it is not hurried again.</summary>
            public bool Hurried { get; set; }
        }
    }
}
