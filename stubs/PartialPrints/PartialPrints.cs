// Stand-in for PartialPrints' plug-in class (partialprints.PartialPrints): everyone's print code,
// and the partial print a piece of evidence carries.
//
// The host loads it as an installed BepInEx plug-in:
//     BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.LoadPlugin(typeof(partialprints.PartialPrints));
// That lists it under "m75partialprints" and calls Load, which binds its setting
// General / "Letters Per Digit" (how many letters, from A, a place of the code can take).
//
// A full print is CodeLength letters worked out from the person's id alone, so the same id always
// has the same print. A partial print is the writer's full print with some places smudged to '-',
// which places worked out from the writer and the evidence id, so the same evidence always shows
// the same partial, and at least one place stays readable.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace partialprints
{
    [BepInPlugin(GUID, "PartialPrints", "1.0.0")]
    public class PartialPrints : BasePlugin
    {
        public const string GUID = "m75partialprints";

        /// <summary>Places in a print code.</summary>
        public const int CodeLength = 8;

        /// <summary>The smudge mark of a partial print.</summary>
        public const char Smudge = '-';

        private static ConfigEntry<int> _lettersPerDigit;

        /// <summary>How many letters, from A, a place of a code can take (26 before Load).</summary>
        public static int LettersPerDigit => _lettersPerDigit?.Value ?? 26;

        public override void Load()
        {
            _lettersPerDigit = Config.Bind("General", "Letters Per Digit", 10,
                new ConfigDescription("How many letters (from A) each place of a print code can take.",
                    new AcceptableValueRange<int>(1, 26)));
            Log.LogInfo("PartialPrints loaded.");
        }

        /// <summary>The whole print code of the person with this id.</summary>
        public static string GetPrintFull(uint humanId)
        {
            int letters = LettersPerDigit;
            var code = new char[CodeLength];
            for (int i = 0; i < CodeLength; i++)
                code[i] = (char)('A' + (int)(Mix(humanId, (uint)i) % (uint)letters));
            return new string(code);
        }

        /// <summary>
        /// The writer's print as left on the evidence with this id: their full print with about
        /// half its places smudged, never all of them.
        /// </summary>
        public static string GetPrintPartial(uint writerId, string evidenceId)
        {
            var code = GetPrintFull(writerId).ToCharArray();
            uint seed = Mix(writerId, Hash(evidenceId ?? ""));
            int smudged = 0;
            for (int i = 0; i < code.Length; i++)
            {
                if (Mix(seed, (uint)i) % 2 != 0 || smudged == code.Length - 1) continue;
                code[i] = Smudge;
                smudged++;
            }
            return new string(code);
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
