using System.Collections.Generic;

using Il2CppInterop.Runtime;

using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>
/// Crime scene lookups against the live game.
/// </summary>
public static class CrimeScenes
{
    /// <summary>The crime scene this enforcer is posted to (guard or response), or null.</summary>
    public static Scene GuardedBy(Human enforcer)
    {
        Il2CppSystem.Collections.Generic.Dictionary<NewGameLocation, GameplayController.EnforcerCall> calls = GameplayController.Instance?.enforcerCalls;
        if (calls is null)
            return null;

        int id = enforcer.humanID;
        // The first matching crime-scene call is returned, so an officer on several calls gets
        // whichever the dictionary yields first.
        foreach (Il2CppSystem.Collections.Generic.KeyValuePair<NewGameLocation, GameplayController.EnforcerCall> entry in calls)
        {
            GameplayController.EnforcerCall call = entry.Value;
            if (call is not { isCrimeScene: true })
                continue;
            // An officer counts as posted when they are the guard or listed among the responders;
            // a null response list counts as no responders.
            if (call.guard != id && (call.response is null || !call.response.Contains(id)))
                continue;
            return new Scene(entry.Key, call, MurderAt(entry.Key));
        }

        return null;
    }

    /// <summary>The murder enacted at the location, or null if there wasn't one.</summary>
    public static MurderController.Murder MurderAt(NewGameLocation location)
    {
        MurderController controller = MurderController.Instance;
        if (controller is null)
            return null;

        // Usually the very last murder that happened here, but won't assume and will match a list in full.
        foreach (Il2CppSystem.Collections.Generic.List<MurderController.Murder> list in new[] { controller.activeMurders, controller.inactiveMurders })
        {
            if (list is null)
                continue;
            // Walking backwards returns the most recently added murder first.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                MurderController.Murder murder = list[i];
                // Locations are matched by their native Pointer, since two managed wrappers for
                // the same game object would fail a reference comparison.
                if (murder?.location is not null && murder.location.Pointer == location.Pointer)
                    return murder;
            }
        }

        return null;
    }

    /// <summary>A crime scene location with its enforcer call and the murder enacted there.</summary>
    public sealed record Scene(NewGameLocation Location, GameplayController.EnforcerCall Call, MurderController.Murder Murder);
}
