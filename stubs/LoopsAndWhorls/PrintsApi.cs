// Stand-in for Loops & Whorls' PrintsApi: the static API other plug-ins call.
//
// A print is ten fingers, right hand thumb to little finger then the left, each two marks: the
// pattern (L loop, W whorl, A arch, T tented arch) and the ridge count 0-5, so a code is 20
// characters, e.g. "W3L0A5...". A person's print is worked out from their id alone, so the same id
// always has the same print. A print left on evidence is its writer's print with some fingers
// unread ("--") or half read ("W-"), which ones worked out from the writer and the evidence id.
// '-' marks what can't be read, in codes and in typed patterns alike.
//
// The file holds the prints of the people booked (Book) in the current city; Search looks through
// it and FileSize counts it. A new city starts an empty file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LoopsAndWhorls
{
    public static class PrintsApi
    {
        /// <summary>The revision of this API.</summary>
        public static int Version => 1;

        /// <summary>Fingers in a print.</summary>
        public const int Fingers = 10;

        /// <summary>The mark for what can't be read.</summary>
        public const char Unknown = '-';

        private const string Patterns = "LWAT";
        private const int MaxRidges = 5;

        /// <summary>Set by the plug-in's Load.</summary>
        internal static bool Loaded;

        /// <summary>The booked humanIDs, in the order booked, and the city they were booked in.</summary>
        private static readonly List<int> _file = new();
        private static CityData _fileCity;

        /// <summary>The print file can be searched.</summary>
        public static bool Ready => Loaded;

        /// <summary>Characters in a whole print: two marks a finger.</summary>
        public static int CodeLength => Fingers * 2;

        /// <summary>The whole print of the person with this id.</summary>
        public static string FullCode(int humanId)
        {
            var code = new StringBuilder(Fingers * 2);
            for (int f = 0; f < Fingers; f++)
            {
                uint h = Mix((uint)humanId, (uint)f);
                code.Append(Patterns[(int)(h % (uint)Patterns.Length)]);
                code.Append((char)('0' + (int)(h / (uint)Patterns.Length % (MaxRidges + 1))));
            }
            return code.ToString();
        }

        /// <summary>
        /// The print on the evidence with this id, as left by its writer: each finger read, half
        /// read or unread, at least one read whole. Null when there is no such evidence or it has no
        /// writer.
        /// </summary>
        public static string PrintCode(string evidenceId)
        {
            Evidence evidence = null;
            if (evidenceId == null || Toolbox.Instance == null || !Toolbox.Instance.TryGetEvidence(evidenceId, out evidence)
                || evidence?.writer == null)
                return null;
            int writer = evidence.writer.humanID;
            var code = FullCode(writer).ToCharArray();
            uint seed = Mix((uint)writer, Hash(evidenceId));
            int read = 0;
            for (int f = 0; f < Fingers; f++)
            {
                uint roll = Mix(seed, (uint)f) % 10;
                // The last finger is kept whole when none before it was.
                if (f == Fingers - 1 && read == 0) roll = 9;
                if (roll < 4) code[f * 2] = code[f * 2 + 1] = Unknown;       // unread
                else if (roll < 6) code[f * 2 + 1] = Unknown;               // pattern only
                else read++;
            }
            return new string(code);
        }

        /// <summary>A print folded for comparison: upper case, with no spaces or separators.</summary>
        public static string Normalize(string pattern)
        {
            if (pattern == null) return "";
            var folded = new StringBuilder(pattern.Length);
            foreach (char c in pattern.ToUpperInvariant())
                if (!char.IsWhiteSpace(c) && c != '/' && c != '|' && c != '·') folded.Append(c);
            return folded.ToString();
        }

        /// <summary>
        /// A print for the player: the fingers in pairs, the two hands apart ("W3 L0 A5 T1 L2 / ...").
        /// A preview drops the unread fingers of a partial print. Anything not 20 marks long is
        /// shown as it is.
        /// </summary>
        public static string Format(string code, bool preview)
        {
            string folded = Normalize(code);
            if (folded.Length != Fingers * 2) return code;
            var hands = new List<string>();
            for (int h = 0; h < 2; h++)
            {
                var fingers = new List<string>();
                for (int f = 0; f < 5; f++)
                {
                    string pair = folded.Substring((h * 5 + f) * 2, 2);
                    if (!preview || pair != "--") fingers.Add(pair);
                }
                hands.Add(fingers.Count > 0 ? string.Join(" ", fingers) : "--");
            }
            return string.Join(" / ", hands);
        }

        /// <summary>Why a typed print is not one; null when its shape is right.</summary>
        public static string Problem(string pattern)
        {
            string folded = Normalize(pattern);
            if (folded.Length != Fingers * 2)
                return $"A print is {Fingers} fingers of two marks each ({Fingers * 2}); you have {folded.Length}.";
            for (int i = 0; i < folded.Length; i++)
            {
                char c = folded[i];
                if (c == Unknown) continue;
                if (i % 2 == 0 && Patterns.IndexOf(c) < 0)
                    return $"Finger {i / 2 + 1}: the pattern is L, W, A or T ('{Unknown}' if you can't read it).";
                if (i % 2 == 1 && (c < '0' || c > (char)('0' + MaxRidges)))
                    return $"Finger {i / 2 + 1}: the ridge count is 0 to {MaxRidges} ('{Unknown}' if you can't read it).";
            }
            if (folded.All(c => c == Unknown))
                return "Nothing of that print is read: give at least one mark.";
            return null;
        }

        /// <summary>Fingers in a pattern not read in full (a mark of the finger is '-').</summary>
        public static int UnknownFingers(string pattern)
        {
            string folded = Normalize(pattern);
            int unknown = 0;
            for (int f = 0; f < Fingers; f++)
            {
                int at = f * 2;
                bool patternRead = at < folded.Length && folded[at] != Unknown;
                bool ridgesRead = at + 1 < folded.Length && folded[at + 1] != Unknown;
                if (!patternRead || !ridgesRead) unknown++;
            }
            return unknown;
        }

        /// <summary>The humanIDs on file whose print fits the pattern ('-' fits any mark), in the order booked.</summary>
        public static int[] Search(string pattern)
        {
            string folded = Normalize(pattern);
            if (folded.Length != Fingers * 2) return Array.Empty<int>();
            return File().Where(id => Fits(folded, FullCode(id))).ToArray();
        }

        /// <summary>People on file.</summary>
        public static int FileSize() => File().Count;

        /// <summary>Puts the person's prints on file; false when there is no such person here or they already are.</summary>
        public static bool Book(int humanId)
        {
            var city = CityData.Instance;
            if (city == null || !city.citizenDictionary.ContainsKey(humanId)) return false;
            var file = File();
            if (file.Contains(humanId)) return false;
            file.Add(humanId);
            return true;
        }

        /// <summary>The file of the current city; a new city starts an empty one.</summary>
        private static List<int> File()
        {
            if (!ReferenceEquals(_fileCity, CityData.Instance))
            {
                _file.Clear();
                _fileCity = CityData.Instance;
            }
            return _file;
        }

        private static bool Fits(string pattern, string code)
        {
            if (pattern.Length != code.Length) return false;
            for (int i = 0; i < pattern.Length; i++)
                if (pattern[i] != Unknown && pattern[i] != code[i]) return false;
            return true;
        }

        /// <summary>Mixes two numbers into one, the same every time.</summary>
        private static uint Mix(uint a, uint b)
        {
            ulong x = ((ulong)a << 32 | b) + 0x9E3779B97F4A7C15UL;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            x ^= x >> 31;
            return (uint)(x ^ (x >> 32));
        }

        /// <summary>A text's number (FNV-1a), the same in every run.</summary>
        private static uint Hash(string text)
        {
            uint h = 2166136261;
            foreach (char c in text)
            {
                h ^= c;
                h *= 16777619;
            }
            return h;
        }
    }
}
