using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using SOD.Common.Lib;

namespace DetectiveRoutine.Model;

/// <summary>
/// Optional integration with a print database mod: Loops &amp; Whorls first, Partial Prints otherwise.
///
/// Loops &amp; Whorls is a <em>soft</em> dependency: it is reached only through its PrintsApi type by
/// reflection, never by referencing its assembly, and when it is absent — or its API is an older
/// revision — everything here behaves as if it were not there.
/// </summary>
public static class Fingerprints
{
    /// <summary>L&amp;W's own plugin id.</summary>
    public const string LoopsGuid = "melvaro.loopsandwhorls";
    /// <summary>
    /// Looked up by full name in every loaded assembly, so the mod's assembly is never referenced
    /// directly.
    /// </summary>
    private const string ApiType  = "LoopsAndWhorls.PrintsApi";

    /// <summary>The lowest PrintsApi version this class understands.</summary>
    private const int ApiVersion = 1;

    /// <summary>The mark for a finger or letter that can't be read.</summary>
    public const char Unknown = '-';

    /// <summary>
    /// The probe runs once per session: whatever the first read of Loops finds is kept, even if the
    /// mod appears later.
    /// </summary>
    private static bool _looked;
    private static Type _api;

    /// <summary>Which third-party print database is connected, for official surfaces.</summary>
    public static string Source => Loops ? "Loops & Whorls" : PartialPrintsBridge.Loaded ? "PartialPrints" : "none";

    /// <summary>A print database mod is loaded.</summary>
    public static bool Loaded => LoopsLoaded || PartialPrintsBridge.Loaded;

    /// <summary>The connected print database is ready to be searched.</summary>
    public static bool Ready => Loops ? Get<bool>("get_Ready") : PartialPrintsBridge.Ready;

    /// <summary>Mod loaded at all; does not require the API type.</summary>
    private static bool LoopsLoaded
    {
        get
        {
            // Any failure of the detection call is treated as "not loaded".
            try { return PluginDetection.IsPluginLoaded(LoopsGuid); }
            catch { return false; }
        }
    }

    /// <summary>L&amp;W is loaded and its PrintsApi is usable. Looked up once.</summary>
    private static bool Loops
    {
        get
        {
            if (_looked) return _api != null;
            // Set before probing, so a probe that throws is not retried on every read.
            _looked = true;

            if (!LoopsLoaded)
                return false;

            try
            {
                // Assemblies whose GetType throws are skipped; the first assembly that has the
                // type is used.
                _api = AppDomain.CurrentDomain.GetAssemblies()
                                .Select(a => { try { return a.GetType(ApiType); } catch { return null; } })
                                .FirstOrDefault(t => t != null);

                // A missing or null Version reads as 0, which is below ApiVersion, so the API is
                // dropped. A value that can't be converted throws into the catch below.
                int version = _api == null ? 0 : Convert.ToInt32(_api.GetProperty("Version")?.GetValue(null) ?? 0);
                if (version < ApiVersion) _api = null; // an older build we do not understand: behave as if absent

                Plugin.Log.LogInfo(_api != null
                    ? $"[prints] Loops & Whorls found (API {version}), print searches enabled"
                    : "[prints] Loops & Whorls is loaded, but its PrintsApi was not found; no print searches");
            }
            catch (Exception ex)
            {
                _api = null;
                Plugin.Log.LogWarning($"[prints] could not reach Loops & Whorls: {ex.Message}");
            }

            return _api != null;
        }
    }

    /// <summary>
    /// Missing methods are cached as null too, so each name is reflected at most once.
    /// </summary>
    private static readonly Dictionary<string, MethodInfo> _methods = new();

    private static MethodInfo M(string name)
    {
        if (_api == null) return null;
        // Only public static methods are found; PrintsApi is used only as a static API, with null
        // as the target.
        if (!_methods.TryGetValue(name, out MethodInfo m)) _methods[name] = m = _api.GetMethod(name, BindingFlags.Static | BindingFlags.Public);
        return m;
    }

    private static T Get<T>(string method, params object[] args)
    {
        try
        {
            MethodInfo m = M(method);
            // A null result or one of another type gives default: false, 0 or null. Callers supply
            // their own fallback with ??.
            return m == null ? default : m.Invoke(null, args) is T result ? result : default;
        }
        catch (Exception ex)
        {
            // Reflection wraps the mod's exception in TargetInvocationException, so the inner
            // message is the useful one.
            Plugin.Log.LogWarning($"[prints] Loops & Whorls {method} failed: {ex.InnerException?.Message ?? ex.Message}");
            return default;
        }
    }

    /// <summary>Whole-print length in characters. 0 when unknown.</summary>
    public static int CodeLength() => Loops ? Get<int>("get_CodeLength") : PartialPrintsBridge.CodeLength();

    /// <summary>Characters per cell in the player's UI (L&amp;W: two marks per finger; Partial Prints: one letter).</summary>
    public static int CellWidth => Loops ? 2 : 1;

    /// <summary>What length we expect, for the kit's wording.</summary>
    public static string FormatHint(int length) =>
        // L&W prints are ten fingers, so say so rather than giving a length.
        Loops ? $"10 fingers: pattern L/W/A/T and ridge count 0-5; '{Unknown}' where you can't read it"
              : $"{length} characters, A-{PartialPrintsBridge.LastLetter()}, '{Unknown}' for a smudge";

    /// <summary>
    /// A character the player may put in this position at all. The unknown mark is always accepted.
    /// </summary>
    public static bool Accepts(int index, char c)
    {
        if (c == Unknown) return true;

        // With L&W a finger is two cells: an even index holds the pattern (L, W, A or T) and an
        // odd one the ridge count 0 to 5, e.g. "W3".
        if (Loops)
            return index % 2 == 0 ? "LWAT".IndexOf(c) >= 0
                                  : (c >= '0' && c <= '5');

        return c >= 'A' && c <= PartialPrintsBridge.LastLetter();
    }

    /// <summary>Normalise a typed print for comparison; never for display.</summary>
    public static string Normalize(string pattern) =>
        Loops ? Get<string>("Normalize", pattern) ?? pattern
              : new string(pattern.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>A print as the player should be shown it.</summary>
    public static string Format(string code, bool preview = false)
    {
        if (Loops)
            return preview ? Short(code) : Get<string>("Format", code, preview) ?? code;

        return code;
    }

    /// <summary>
    /// An L&amp;W print, but only the fingers that were read: "R 1:LW 2:AT · L 3:WW".
    /// A print with nothing read at all is "--".
    /// </summary>
    private static string Short(string code)
    {
        code = Normalize(code);
        // 20 is ten fingers times two marks. Any other length is returned as it is.
        if (code.Length != 20) return code;

        var hands = new List<string>();
        for (int h = 0; h < 2; h++)
        {
            var fingers = new List<string>();
            for (int f = 0; f < 5; f++)
            {
                // Right hand first. Left hand finger 3 (h=1, f=2) starts at (5+2)*2 = 14.
                string pair = code.Substring((h * 5 + f) * 2, 2);
                // Only a wholly unread finger is dropped; a half-read one such as "W-" is still
                // shown.
                if (pair != "--") fingers.Add($"{f + 1}:{pair}");
            }
            if (fingers.Count > 0) hands.Add((h == 0 ? "R " : "L ") + string.Join(" ", fingers));
        }
        return hands.Count > 0 ? string.Join(" · ", hands) : "--";
    }

    /// <summary>
    /// Why a typed print can't be sent, or null when it is worth sending. Only <em>format</em> is
    /// checked; with L&amp;W, its own wording is used.
    /// </summary>
    public static string Problem(string pattern)
    {
        if (!Ready) return "Print records aren't available.";

        int length = CodeLength();
        // CodeLength is 0 when the database can't say, so no length check would be meaningful.
        if (length <= 0) return "Print records aren't available.";

        // Checked before handing over to L&W, so an empty print always gets this wording.
        if (pattern.Length == 0)
            return Loops ? "Type a print: 10 fingers, two marks each."
                         : $"Type a print: {length} characters.";

        if (Loops)
            return Get<string>("Problem", pattern); // the mod's own wording; null if the shape is right

        char last = PartialPrintsBridge.LastLetter();

        // A smudge is the one thing allowed that a print cannot be.
        if (pattern.Any(c => c != Unknown && (c < 'A' || c > last)))
            return $"Only letters A-{last} and '{Unknown}' for a smudged letter.";

        // Characters are checked before length, so a wrong letter is reported ahead of a wrong
        // count.
        if (pattern.Length != length)
            return $"A print is {length} characters long; you have {pattern.Length}.";

        // An all-smudge print would match every print of that length in Matches.
        if (pattern.All(c => c == Unknown))
            return "That's all smudge: put in at least one letter you can read.";

        return null; // worth sending
    }

    /// <summary>Unknown fingers (L&amp;W) or smudged letters (Partial Prints) in this pattern.</summary>
    public static int Unread(string pattern)
        => Loops ? Get<int>("UnknownFingers", pattern)
                     : pattern.Count(c => c == Unknown);

    /// <summary>How much each unread finger or letter weighs.</summary>
    public static float UnreadWeight => Loops ? 0.25f : 1f;

    /// <summary>How to word it in the kit ("2 fingers unread").</summary>
    public static string UnreadWord => Loops ? "fingers unread" : "smudged";

    /// <summary>
    /// Everybody on file who could have left this print, with their full print. Never the player.
    /// </summary>
    public static List<(Human human, string printCode)> Candidates(string pattern)
    {
        var matches = new List<(Human, string)>();
        if (!Ready) return matches;

        var player = Player.Instance;
        // Compared by humanID. With no player instance, nobody is excluded by this test.
        bool IsThePlayer(Human h) => player != null && h.humanID == player.humanID;

        if (Loops)
        {
            // A null search result means no matches; a missing full print becomes "".
            int[] ids = Get<int[]>("Search", pattern);
            foreach (int id in ids ?? Array.Empty<int>())
            {
                var h = Arrests.HumanById(id);
                if (h == null || IsThePlayer(h)) continue;
                matches.Add((h, Get<string>("FullCode", id) ?? ""));
            }
            return matches;
        }

        // Partial Prints: walk the citizen directory and compare each full print.
        var directory = CityData.Instance?.citizenDirectory;
        if (directory == null) return matches;

        PartialPrintsBridge.Unstick();

        var found = new List<(Human, string)>();
        foreach (Citizen c in directory)
        {
            // Citizens without a home are never candidates.
            if (c == null || c.isPlayer || c.home == null) continue;
            string code = PartialPrintsBridge.Full(c);
            if (code == null || !Matches(pattern, code)) continue;
            found.Add(((Human)c, code));
        }
        return found;
    }

    /// <summary>How many people are in the database; -1 when unknown.</summary>
    public static int FileSize() => Loops ? Get<int>("FileSize") : -1;

    /// <summary>
    /// The print on this piece of evidence as the print database holds it, or null.
    /// </summary>
    public static string PrintCode(Evidence evidence)
    {
        if (!Ready || evidence == null) return null;

        // L&W keys prints by evidence id; Partial Prints by the evidence's writer and id, and
        // evidence with no writer has no print.
        if (Loops) return Get<string>("PrintCode", evidence.evID);

        Human w = evidence.writer;
        return w == null ? null : PartialPrintsBridge.Partial(w, evidence.evID);
    }

    /// <summary>
    /// Put this person's prints on file in L&amp;W (PrintsApi.Book).
    /// </summary>
    public static void Book(Human human)
    {
        if (human == null || !Loops) return;
        // Logged only when Book returns true; false, or a failed call, stays silent here.
        if (Get<bool>("Book", human.humanID))
            Plugin.Log.LogInfo($"[prints] {human.GetCitizenName()} booked: prints now on file (Loops & Whorls)");
    }

    private static bool Matches(string pattern, string code)
    {
        // Only the pattern's unknown mark is a wildcard, never a character in the code: "A-C"
        // matches "ABC" and "AZC", but not "ABD" or "AB".
        if (pattern.Length != code.Length) return false;
        for (int i = 0; i < pattern.Length; i++)
            if (pattern[i] != Unknown && pattern[i] != code[i]) return false;
        return true;
    }
}
