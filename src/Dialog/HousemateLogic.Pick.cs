using DetectiveRoutine.Model;
using UnityEngine;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Who is at the door, and who they are asked to fetch.
/// </summary>
public partial class HousemateLogic
{
    /// <summary>
    /// How near one of the home's own doors the asked citizen must stand, in metres.
    /// </summary>
    private const float DoorReach = 2.5f;

    /// <summary>
    /// The asked citizen stands at a door of their own home: within DoorReach of the access
    /// point of one of the address's entrances that has a door.
    /// </summary>
    private static bool AtTheirDoor(Human h)
    {
        var home = h.home;
        if (home?.entrances == null) return false;
        var at = h.transform.position;
        foreach (var entrance in home.entrances)
        {
            if (entrance?.door == null) continue;
            if (Vector3.Distance(entrance.worldAccessPoint, at) <= DoorReach) return true;
        }
        return false;
    }

    /// <summary>
    /// Who to ask for. A housemate who is the citizen pinned last on the active case comes
    /// first, by name. Failing that, task is true and the person is a housemate still to be
    /// asked on an open canvass, one who is home if there is one; the line then asks for
    /// "anyone else". Null when there is nobody to ask for.
    /// </summary>
    private static (Human person, bool task) Pick(Human saysTo)
    {
        var home = saysTo?.home;
        if (home == null) return (null, false);

        var pinned = FetchLogic.Target(saysTo);
        // Same home by native pointer, as two wrappers of one address need not be one object.
        if (pinned?.home != null && pinned.home.Pointer == home.Pointer) return (pinned, false);

        if (home.inhabitants == null) return (null, false);
        Human away = null;
        foreach (var h in home.inhabitants)
        {
            if (h == null || h.isPlayer || h.isDead || h.Pointer == saysTo.Pointer) continue;
            if (Tasks.CanvassFor(h) == null) continue;
            if (Home(h)) return (h, true);
            // Not home: kept in case nobody else is, so the answer can say they're out.
            away ??= h;
        }
        return (away, away != null);
    }
}
