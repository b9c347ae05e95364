using System;
using System.Linq;
using System.Reflection;
using SOD.Common.Lib;

namespace DetectiveRoutine.Model;

// Bridge to the PartialPrints plugin (m75partialprints): a person's full print code, and the
// partial print a writer gives for a piece of evidence. The plugin may not be installed, so it is
// reached by reflection; when it isn't there or its methods can't be found, every answer is null.
public static class PartialPrintsBridge
{
    public const string Guid = "m75partialprints";
    private const string TypeName = "partialprints.PartialPrints";

    /// <summary>
    /// Null means not yet asked; the answer is then cached for the rest of the session, including a
    /// false from a throwing check.
    /// </summary>
    private static bool? _loaded;
    /// <summary>
    /// Resolution is tried only once, whether it succeeds or fails, so the log line appears at most
    /// once.
    /// </summary>
    private static bool _resolved;
    private static MethodInfo _full;
    private static MethodInfo _partial;

    public static bool Loaded
    {
        get
        {
            if (_loaded == null)
                try { _loaded = PluginDetection.IsPluginLoaded(Guid); }
                catch { _loaded = false; }
            return _loaded.Value;
        }
    }

    // Loaded AND the methods are reachable. Every caller needs both, so this is the question - and
    // resolving it is what reports, once, whether print searches are actually switched on.
    public static bool Ready => Loaded && Resolve();

    private static bool Resolve()
    {
        if (_resolved) return _full != null && _partial != null;
        _resolved = true;
        try
        {
            Type type = null;
            // Prefer the type of the plugin's own instance; otherwise look for an assembly
            // named after the GUID.
            if (PluginDetection.TryGetPluginInfo(Guid, out var info)) type = info.Instance?.GetType();
            // If the plugin instance is not of the expected type, fall back to searching loaded
            // assemblies by name.
            if (type?.FullName != TypeName)
                type = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == Guid)
                    ?.GetType(TypeName);

            // The exact parameter types are given so an overload with other parameters is never
            // picked.
            _full = type?.GetMethod("GetPrintFull", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(uint) }, null);
            _partial = type?.GetMethod("GetPrintPartial", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(uint), typeof(string) }, null);

            if (_full == null || _partial == null)
                Plugin.Log.LogWarning("[prints] PartialPrints is loaded, but its print code methods were not found; no print searches");
            else
                Plugin.Log.LogInfo("[prints] PartialPrints found, print searches enabled");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[prints] could not reach PartialPrints: {e.Message}");
            // Both are cleared together so Ready never reports half a bridge.
            _partial = null; _full = null;
        }
        return _full != null && _partial != null;
    }

    // A person's whole print code. Null when the plugin isn't there or gives no answer.
    public static string Full(Human human)
    {
        if (!Ready || human == null) return null;
        try
        {
            // humanID is cast to uint; a negative id wraps to a large unsigned value.
            string print = _full.Invoke(null, new object[] { (uint)human.humanID }) as string;
            if (print == null)
            {
                // No answer: unstick the plugin and ask once more.
                Unstick();
                // A second null is returned as is; there is only one retry.
                print = _full.Invoke(null, new object[] { (uint)human.humanID }) as string;
            }
            return print;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[prints] GetPrintFull failed: {e.Message}");
            return null;
        }
    }

    // The partial print the writer gives for the evidence with the given id.
    public static string Partial(Human writer, string evidenceId)
    {
        if (!Ready || writer == null || string.IsNullOrEmpty(evidenceId)) return null;
        try { return _partial.Invoke(null, new object[] { (uint)writer.humanID, evidenceId }) as string; }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[prints] GetPrintPartial failed: {e.Message}");
            return null;
        }
    }

    // Asks the plugin for an id no citizen has, ignoring whatever comes of it.
    public static void Unstick()
    {
        if (!Ready) return;
        // uint.MaxValue is used as the id no citizen has; the result is thrown away.
        try { _full.Invoke(null, new object[] { uint.MaxValue }); }
        catch { }
    }

    // The length of the first print code a citizen of this city has; zero when there is no
    // citizen whose print can be read.
    public static int CodeLength()
    {
        var citizens = CityData.Instance?.citizenDirectory;
        if (citizens == null) return 0;
        foreach (Citizen citizen in citizens)
        {
            if (citizen == null) continue;
            // Each call may cost two plugin invocations, so this can be slow on a large city where
            // early citizens have no print.
            string print = Full(citizen);
            if (!string.IsNullOrEmpty(print)) return print.Length;
        }
        return 0;
    }

    // The last letter a print digit can take, from the plugin's "Letters Per Digit" setting
    // (26 when it can't be read).
    public static char LastLetter()
    {
        int lettersPerDigit = 26;
        try { lettersPerDigit = PluginDetection.GetPluginConfigEntryValue<int>(Guid, "General", "Letters Per Digit"); }
        catch { }
        // The clamp keeps the result within A..Z; for example 10 gives 'J', and 0 or a negative
        // value gives 'A'.
        return (char)('A' + Math.Clamp(lettersPerDigit, 1, 26) - 1);
    }
}
