using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using SOD.Common;
using SOD.Common.Lib;

namespace DetectiveRoutine.Model
{
    // A partial fingerprint search at the lab. The player types the print one letter at a
    // time, with a wildcard for each letter they couldn't read, and the lab matches that
    // pattern against every citizen on file. The answer comes back by vmail once the lab
    // is done, and every wildcard makes the lab take longer.
    public static class PrintSearch
    {
        // The one character a reply can use for a detail the player couldn't read.
        public const char Wildcard = '-';

        /// <summary>
        /// Returns the message to show the player, or null when the pattern can be sent.
        /// </summary>
        public static string? Validate(string pattern)
        {
            if (!PartialPrintsBridge.Ready) return "Print records aren't available.";
            int length = PartialPrintsBridge.CodeLength();
            if (length <= 0) return "Print records aren't available.";
            char last = PartialPrintsBridge.LastLetter();
            if (pattern.Length == 0) return $"Type a print: {length} characters.";
            // Checked before the length so a wrong character gets the character message even when
            // the length is also wrong.
            if (pattern.Any(c => c != Wildcard && (c < 'A' || c > last)))
                return $"Only letters A-{last} and '{Wildcard}' for a smudged letter.";
            if (pattern.Length != length) return $"A print is {length} characters long; you have {pattern.Length}.";
            // A pattern of nothing but wildcards would match every print on file, so at least one
            // readable letter is required.
            if (Wildcards(pattern) == pattern.Length)
                return "That's all smudge: put in at least one letter you can read.";
            return null;
        }

        /// <summary>
        /// True when every readable letter equals the code's letter at that position; a wildcard
        /// matches any letter.
        /// </summary>
        public static bool Matches(string pattern, string code)
        {
            if (pattern.Length != code.Length) return false; // a length mismatch kills the scan outright
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i] != Wildcard && pattern[i] != code[i]) return false;
            }
            return true;
        }

        // A base time at the lab, plus extra time for every letter the player couldn't read.
        public static float LabHours(string pattern)
        {
            // Clamped at zero so configured negative values never give a deadline before the
            // submit time. With a base of 2 and 1.5 per wildcard, "AB--C" takes 2 + 1.5 × 2 = 5
            // hours.
            return Math.Max(0f, Plugin.Cfg.PrintSearchBaseHours.Value + Plugin.Cfg.PrintSearchHoursPerWildcard.Value * Wildcards(pattern));
        }

        // What's at the lab. Persisted with the save, so a search sent today is still
        // waiting tomorrow.
        public sealed class Request
        {
            // The suspect's print, one letter per character, '-' where the player
            // couldn't read one.
            public string Pattern { get; set; } = "";
            public float SubmittedAt { get; set; }
            public float ReadyAt { get; set; }
            // "Hurry the lab" cuts the wait in half, once.
            public bool Hurried { get; set; }
            // The station that filed this search; -1 when none was recorded.
            public int StationId { get; set; } = -1;
        }

        private static List<Request> _pending = new();

        public static IReadOnlyList<Request> Pending => _pending;

        /// <summary>
        /// Returns a copy, so later changes to the pending list don't alter what was handed to the
        /// save.
        /// </summary>
        public static List<Request> Save() => _pending.ToList();

        public static void Load(List<Request>? pending)
        {
            // A save without print searches loads as an empty list, never null.
            _pending = pending ?? new List<Request>();
            if (_pending.Count > 0)
                Plugin.Log.LogInfo($"[prints] loaded {_pending.Count} print searches at the lab");
        }

        public static void Reset() { _pending = new List<Request>(); }

        // --- matching -------------------------------------------------------------

        public static int Wildcards(string pattern) => pattern.Count(c => c == Wildcard);

        // Find everyone on file whose print the pattern could be.
        public static List<(Citizen Citizen, string Full)> Candidates(string pattern)
        {
            var result = new List<(Citizen Citizen, string Full)>();
            var std = CityData.Instance?.citizenDirectory;
            if (std == null || !PartialPrintsBridge.Ready) return result;
            // Runs once before the scan, so every citizen's print is read after it.
            PartialPrintsBridge.Unstick();
            foreach (var c in std)
            {
                // The player and citizens without a home are never candidates; the reply links
                // each match to a home address.
                if (c == null || c.isPlayer || c.home == null) continue;
                var full = PartialPrintsBridge.Full(c);
                if (full == null || !Matches(pattern, full)) continue;
                result.Add((c, full));
            }
            return result;
        }

        public static void Send(string pattern, int stationId)
        {
            float now = SessionData.Instance.gameTime;
            float hours = LabHours(pattern);
            _pending.Add(new Request { Pattern = pattern, SubmittedAt = now, ReadyAt = now + hours, StationId = stationId });
            Plugin.Log.LogInfo($"[prints] search for {pattern} sent to the lab, answer in {hours:0.#}h");
            // The shown wait is rounded up and is at least 1, so 0.2h reads "about 1h" and 4.1h
            // reads "about 5h".
            GameMessage.Broadcast($"Print search for {pattern} is with the lab. Expect an answer in about {Math.Max(1, (int)Math.Ceiling(hours))}h.");
        }

        // "Hurry the lab": cut the wait of every search that hasn't been hurried yet in
        // half, once. Returns how many searches were sped up, 0 when nothing is at the
        // lab and -1 when everything there has already been hurried.
        public static int Hurry(float now)
        {
            if (_pending.Count == 0) return 0;
            // Copied to a list so the count returned matches exactly the searches changed here.
            var targets = _pending.Where(r => !r.Hurried).ToList();
            if (targets.Count == 0) return -1; // "nothing to hurry" path
            foreach (var r in targets)
            {
                // Clamped at zero so a search already past its deadline stays ready now instead of
                // being pushed into the past.
                float remaining = Math.Max(0f, r.ReadyAt - now);
                // Halves only what is left, not the whole wait: 6h submitted with 4h remaining
                // becomes 2h from now.
                r.ReadyAt = now + remaining * 0.5f; // "cut the wait in half"
                r.Hurried = true;
                Plugin.Log.LogInfo($"[prints] lab hurried on {r.Pattern}: {remaining:0.##}h left -> {remaining * 0.5f:0.##}h");
            }
            return targets.Count;
        }

        // The soonest of the open searches' deadlines; -1 when nothing's out.
        public static float NextReady() => _pending.Count == 0 ? -1f : _pending.Min(r => r.ReadyAt);

        // At each deadline: drop the request and answer it, unless the player is off the force.
        public static void Tick(float now)
        {
            if (_pending.Count == 0) return;
            // The matches are copied with ToList first because the loop removes from _pending;
            // removing while enumerating the live list would throw.
            foreach (var r in _pending.Where(r => now >= r.ReadyAt).ToList())
            {
                // The request is removed before answering, so an answer that fails or is skipped
                // is never retried on a later tick.
                _pending.Remove(r);
                // Past the deadline but off the force, the search is dropped for good, with no
                // reply.
                if (!Employment.Employed) { Plugin.Log.LogInfo($"[prints] search for {r.Pattern} dropped: not on the force"); continue; }
                Answer(r);
            }
        }

        private static void Answer(Request r)
        {
            // Any failure is logged and swallowed, so one bad reply doesn't stop Tick from
            // answering the rest.
            try
            {
                // The reply goes out from the station's division director, or the
                // fallback sender when there is none.
                Company? division = Warrants.Division(r.StationId);
                // A recorded station's division director signs first; with no station or no
                // director, the fallback sender signs.
                var director = division?.director ?? WarrantMail.Sender();
                if (director == null) { Plugin.Log.LogWarning($"[prints] no one to answer the print search for {r.Pattern}"); return; }

                var hits = Candidates(r.Pattern);
                // At least one name is always listed, even when the configured limit is zero or
                // negative.
                int shown = Math.Max(1, Plugin.Cfg.PrintSearchMaxMatches.Value);
                List<string>? names = null;
                string body;
                string caseReadback;
                if (hits.Count == 0)
                {
                    body = $"The lab compared print {r.Pattern} against the city's records. Nobody on file matches it.";
                    caseReadback = $"Print search {r.Pattern}: no match on file.";
                }
                else if (hits.Count > shown)
                {
                    body = $"The lab compared print {r.Pattern} against the city's records. {hits.Count} people on file match it, " +
                           "too many to list. Bring us a more complete print.";
                    caseReadback = $"Print search {r.Pattern}: {hits.Count} matches, too many to list.";
                }
                else
                {
                    body = $"The lab compared print {r.Pattern} against the city's records. " +
                           $"{(hits.Count == 1 ? "One person on file matches it:" : $"{hits.Count} people on file match it:")}";
                    names = hits.Select(h => $"{MailLinks.Citizen(h.Citizen, (h.Citizen.GetCitizenName()))}: {h.Full}, {MailLinks.AddressLink(h.Citizen.home)}").ToList();
                    caseReadback = $"Print search {r.Pattern}: {hits.Count} match{(hits.Count == 1 ? "" : "es")}.";
                }

                string subject = "FINGERPRINT SEARCH: " + r.Pattern;
                // Without a division the sign-off is plain text, with no division link.
                string signOffAt = division == null
                    ? "Enforcer Records"
                    : $"{MailLinks.Division(division, "Enforcer Division")}, Records";
                WarrantMail.Letter(director, body, subject, signOffAt,
                    $"print search letter for {r.Pattern}", names);
                GameMessage.Broadcast(caseReadback + " Check your vmail.");
                Plugin.Log.LogInfo($"[prints] answered {r.Pattern}: {hits.Count} matches");
            }
            catch (Exception e) { Plugin.Log.LogError($"[prints] could not answer the print search for {r.Pattern}: {e}"); }
        }
    }
}
