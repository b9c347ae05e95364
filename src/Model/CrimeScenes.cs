using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace DetectiveRoutine.Model;

/// <summary>
///     One crime scene, as far as the game sees it: a building, the GameplayController.EnforcerCall
///     that put it on the map, and the MurderController.Murder inside that building if there
///     is one. The join between a scene and a murder is the location, and this is the one
///     place that join is computed. Null Murder: no murder in that building.
/// </summary>
public static class CrimeScenes
{
    /// <summary>
    ///     The crime scene this enforcer is guarding, if any.
    /// </summary>
    public static Scene? GuardedBy(Human enforcer)
    {
        // With no gameplay controller or no calls, no enforcer is guarding anything.
        Il2CppSystem.Collections.Generic.Dictionary<NewGameLocation, GameplayController.EnforcerCall>? calls = GameplayController.Instance?.enforcerCalls;
        if (calls == null) return null;
        int id = enforcer.humanID;
        foreach (Il2CppSystem.Collections.Generic.KeyValuePair<NewGameLocation, GameplayController.EnforcerCall> kv in calls)
        {
            GameplayController.EnforcerCall? c = kv.Value;
            // Calls that are not crime scenes are skipped, even when this enforcer answered them.
            if (c is not { isCrimeScene: true }) continue;
            // A scene can have more than one officer, so anyone in the call's response
            // counts as guarding it, not only the call's named guard.
            if (c.guard != id && (c.response == null || !c.response.Contains(id))) continue;
            // If an enforcer is on several scenes, the first one in dictionary order is returned.
            return new Scene(kv.Key, c, MurderAt(kv.Key));
        }
        return null;
    }

    /// <summary>
    ///     The murder (if any) inside this building; the most recent one if there
    ///     are several.
    /// </summary>
    public static MurderController.Murder? MurderAt(NewGameLocation location)
    {
        MurderController? controller = MurderController.Instance;
        if (controller == null) return null;
        // Active murders are searched before inactive ones, so an active murder in this building
        // wins over any inactive one.
        foreach (Il2CppSystem.Collections.Generic.List<MurderController.Murder>? list in new[] { controller.activeMurders, controller.inactiveMurders })
        {
            if (list == null) continue;
            // Scanning from the end returns the last-added murder for this building.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                MurderController.Murder m = list[i];
                // Buildings are matched by native pointer, because two interop wrappers can wrap
                // the same game object.
                if (m?.location != null && m.location.Pointer == location.Pointer) return m;
            }
        }
        return null;
    }

    /// <param name="Location">The scene's building.</param>
    /// <param name="Call">The dispatch call -- its isCrimeScene flag is what puts the tape up.</param>
    /// <param name="Murder">The murder inside, or null if there is none.</param>
    public sealed record Scene(NewGameLocation Location, GameplayController.EnforcerCall Call, MurderController.Murder? Murder);
}
