using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>Camera frames as printable clues. A frame names its people and where they are; checking them is left to the player.</summary>
public static class CctvClue
{
    /// <summary>A face has to be readable: a man across a frame is a dot.</summary>
    internal const float MaxDistance = 6.5f;

    /// <summary>The whole target has to show within this much off axis along the frame's length...</summary>
    internal const float HalfWidth = 40f;

    /// <summary>...and along its height.</summary>
    internal const float HalfHeight = 28f;

    /// <summary>A frame notices anybody within this much off axis across it...</summary>
    internal const float NoticeHalfWidth = 60f;

    /// <summary>...and up it.</summary>
    internal const float NoticeHalfHeight = 45f;

    internal const float NoticeDistance = 12f;

    /// <summary>Where a frame has them, as an (angle off axis, distance) pair: from the lens to the face, and how far.</summary>
    internal static (float Aim, float Distance) Aim(SceneRecorder.SceneCapture c, SceneRecorder.ActorCapture a)
    {
        Vector3 lens = c.GetCaptureWorldPosition();
        Vector3 axis = Quaternion.Euler(c.GetCaptureWorldRotation()) * Vector3.forward;
        // This aims 1.2 units above the captured position. Frame uses the same offset, so the two
        // agree on where the face is.
        Vector3 to = a.pos + Vector3.up * 1.2f - lens;
        return (Vector3.Angle(axis, to), to.magnitude);
    }

    /// <summary>Where a frame has them across its width and up its height, in degrees off its axis.</summary>
    internal static (float Across, float Up) Frame(SceneRecorder.SceneCapture c, SceneRecorder.ActorCapture a)
    {
        // Rotating the lens-to-face offset into the camera's own frame gives x across, y up and z
        // along the axis. An offset of (1, 0, 1) gives h = 45°, v = 0. Anything behind the lens
        // comes out past ±90° across, so no frame limit accepts it.
        Vector3 to = Quaternion.Inverse(Quaternion.Euler(c.GetCaptureWorldRotation()))
            * (a.pos + Vector3.up * 1.2f - c.GetCaptureWorldPosition());
        float h = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
        // Elevation is measured against the horizontal distance. An offset of (0, 1, 1) gives v =
        // 45°.
        float v = Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
        return (h, v);
    }

    /// <summary>If a frame might have caught them, even obscured: near enough and inside the wider notice frame.</summary>
    internal static bool Noticeable(SceneRecorder.SceneCapture c, SceneRecorder.ActorCapture a)
    {
        // Distance is checked before the angles, so far-off people skip the rotation math.
        if (Aim(c, a).Distance > NoticeDistance)
            return false;
        var (h, v) = Frame(c, a);
        return Math.Abs(h) <= NoticeHalfWidth && Math.Abs(v) <= NoticeHalfHeight;
    }

    /// <summary>Whether a frame shows them: within reach and inside the frame.</summary>
    internal static bool InView(SceneRecorder.SceneCapture c, SceneRecorder.ActorCapture a, (float Aim, float Distance) aim)
    {
        // The distance comes from the caller's Aim result, so it must be computed for the same
        // capture and actor.
        if (aim.Distance > MaxDistance)
            return false;
        var (h, v) = Frame(c, a);
        return Math.Abs(h) <= HalfWidth && Math.Abs(v) <= HalfHeight;
    }

    /// <summary>The node a map position belongs to, through `PathFinder.nodeMap`.</summary>
    internal static NewNode NodeAt(Vector3 pos)
    {
        var map = PathFinder.Instance?.nodeMap;
        return map == null || CityData.Instance == null
            ? null
            : map.TryGetValue(CityData.Instance.RealPosToNode(pos), out NewNode node)
                ? node
                : null;
    }

    /// <summary>Whether their node is one of this camera's covered nodes; null if either is unknown.</summary>
    internal static bool? Covered(SceneRecorder rec, SceneRecorder.ActorCapture a)
    {
        NewNode n = NodeAt(a.pos);
        var covered = rec.coveredNodes;
        // Null means unknown, not uncovered. Callers tell the two apart.
        return n == null || covered == null ? null : covered.ContainsKey(n);
    }

    /// <summary>A frame showing them whether the lens can see them: in it and not behind anything the lens can't see through.</summary>
    internal static bool Visible(SceneRecorder rec, SceneRecorder.SceneCapture c, SceneRecorder.ActorCapture a, out (float Aim, float Distance) aim)
    {
        aim = Aim(c, a);
        // Only a known covered node counts. An unknown node or camera (null) is treated as not
        // visible.
        return InView(c, a, aim) && Covered(rec, a) == true;
    }

    /// <summary>For every person a camera showed in the last `hours`, the frame that shows them and how many people were in it.</summary>
    public static Dictionary<int, Shot> Recent(float hours, int onlyId = -1)
    {
        var shots = new Dictionary<int, Shot>();
        var all = CityData.Instance?.surveillanceDirectory;
        if (all == null)
            return shots;

        float now = SessionData.Instance.gameTime;
        foreach (SceneRecorder rec in all)
        {
            var caps = rec?.interactable?.cap;
            if (caps == null)
                continue;
            foreach (SceneRecorder.SceneCapture c in caps)
            {
                // Frames with nobody in them, or older than `hours` in game time, are skipped.
                if (c?.aCap == null || c.aCap.Count == 0 || now - c.t > hours)
                    continue;
                var present = new List<(SceneRecorder.ActorCapture A, (float Aim, float Distance) Aim)>();
                // This counts everyone the frame could have noticed, the target included. A
                // visible person is within 6.5 m and ±40°×±28°, so also within 12 m and ±60°×±45°.
                // That makes People at least 1 for any shot.
                int noticed = 0;
                foreach (SceneRecorder.ActorCapture a in c.aCap)
                {
                    if (a == null)
                        continue;
                    if (Visible(rec, c, a, out var aim))
                        present.Add((a, aim));
                    if (Noticeable(c, a))
                        noticed++;
                }
                foreach (var (a, aim) in present)
                {
                    // The filter comes after counting, so People still reflects the whole frame
                    // when only one id is asked for.
                    if (onlyId >= 0 && a.id != onlyId)
                        continue;
                    Human h = Arrests.HumanById(a.id);
                    // The player, the dead, the removed and enforcers never get a shot.
                    if (h == null || h.isPlayer || h.isDead || h.removedFromWorld || h.isEnforcer)
                        continue;
                    // Keeps the frame that noticed the fewest people. On a tie, a frame more than
                    // 5° nearer the axis wins, and within 5° the newer one wins. With 1 person
                    // noticed, 12° beats 20°, and 12° beats 14° only if it is later.
                    if (!shots.TryGetValue(a.id, out Shot prev) || prev.People > noticed
                        || (prev.People == noticed && prev.Angle >= aim.Aim - 5f
                            && (Math.Abs(prev.Angle - aim.Aim) > 5f || prev.Capture.t < c.t)))
                    {
                        shots[a.id] = new Shot(rec, c, noticed, aim.Aim, aim.Distance);
                    }
                }
            }
        }
        return shots;
    }

    /// <summary>A printout of a snapshot at `pos`. Null if there's nothing to print it with.</summary>
    public static Interactable Print(Shot shot, Vector3 pos, Vector3 euler)
    {
        Interactable camera = shot.Recorder.interactable;
        InteractablePreset preset = InteriorControls.Instance?.surveillancePrintout;
        Player player = Player.Instance;
        if (camera == null || preset == null || player == null)
            return null;
        // A recorder without a saved list cannot hold the frame, so nothing is printed.
        if (camera.sCap == null)
            return null;

        // The printout looks its frame up among the recorder's saved captures, so keep it there.
        bool saved = false;
        foreach (SceneRecorder.SceneCapture have in camera.sCap)
        {
            if (have != null && have.id == shot.Capture.id)
            {
                saved = true;
                break;
            }
        }
        if (!saved)
            camera.sCap.Add(shot.Capture);
        shot.Capture.k = true;

        var passed = new Il2CppSystem.Collections.Generic.List<Interactable.Passed>();
        // The printout finds its frame by this saved capture id.
        passed.Add(new Interactable.Passed(Interactable.PassedVarType.savedCaptureID, shot.Capture.id, null));
        return InteractableCreator.Instance.CreateWorldInteractable(preset, player, player, null, pos, euler, passed, null, "");
    }

    /// <summary>A frame if a camera caught them this recently with at most `maxPeople` in it, or null.</summary>
    public static Shot ForHuman(int humanId, float hours, int maxPeople = 1)
    {
        // maxPeople counts the target too, so the default of 1 means they were alone in the frame.
        return Recent(hours, humanId).TryGetValue(humanId, out Shot shot) && shot.People <= maxPeople ? shot : null;
    }

    /// <summary>Who else a frame could have noticed, other than the target.</summary>
    public static List<Human> Others(Shot shot, int targetId)
    {
        var others = new List<Human>();
        foreach (SceneRecorder.ActorCapture a in shot.Capture.aCap)
        {
            // This uses the wider notice frame and distance, not InView, so it also lists people
            // at the edge or partly out of shot.
            if (a != null && a.id != targetId && Noticeable(shot.Capture, a))
            {
                Human h = Arrests.HumanById(a.id);
                if (h != null)
                    others.Add(h);
            }
        }
        return others;
    }

    /// <summary>Where a frame was taken, for a clue: the address the camera was watching, else what the recorder is on, else the camera itself.</summary>
    public static string Where(Shot shot)
    {
        NewGameLocation loc = shot.Capture.GetCaptureGamelocation();
        string name = loc?.name ?? "";
        NewBuilding building = loc?.thisAsAddress?.building ?? shot.Recorder.interactable?.node?.building;
        // A street location with no name or "No Street" reads as an alley.
        if (loc?.thisAsStreet != null)
            return name.Length != 0 && name != "No Street" ? name : "an alley";
        // An empty or "Outside" name falls back to the building, either the watched address's or
        // the recorder's node's.
        if (name.Length == 0 || name == "Outside")
            return building != null && !string.IsNullOrEmpty(building.name) ? $"outside {building.name}" : "a street camera";
        return name;
    }

    /// <summary>A frame printed onto the placard if the player left it on their desk (see `Desks.PlacardId`), else null.</summary>
    public static Interactable PrintOnDesk(Shot shot)
    {
        var dict = CityData.Instance?.savableInteractableDictionary;
        // A placard id below zero means none was recorded. A stale id that is no longer in the
        // dictionary gives null.
        if (Desks.PlacardId < 0 || dict == null || !dict.TryGetValue(Desks.PlacardId, out Interactable placard) || placard == null)
            return null;
        var rot = Quaternion.Euler(placard.wEuler);
        // This places the print 0.22 along the placard's own right and 0.01 up, so it sits beside
        // it, just above its surface, at its rotation.
        Vector3 pos = placard.wPos + rot * Vector3.right * 0.22f + Vector3.up * 0.01f;
        return Print(shot, pos, placard.wEuler);
    }

    /// <summary>Debug: camera counts, frame ages and aim statistics in the log, then four frames printed in front of the player.</summary>
    public static void DebugProbe()
    {
        string text;
        try
        {
            var all = CityData.Instance?.surveillanceDirectory;
            if (all == null)
            {
                Notify("No surveillance directory.");
                return;
            }

            float now = SessionData.Instance.gameTime;
            int cameras = 0, inStreet = 0, frames = 0, captured = 0;
            float oldest = float.MaxValue, newest = float.MinValue;
            int logged = 0;
            foreach (SceneRecorder r in all)
            {
                Interactable interactable = r?.interactable;
                if (interactable == null)
                    continue;
                NewGameLocation loc = interactable.node?.gameLocation;
                bool street = loc != null && loc.thisAsStreet != null;
                if (street)
                    inStreet++;
                int cameraFrames = interactable.cap?.Count ?? 0, kept = interactable.sCap?.Count ?? 0;
                frames += cameraFrames;
                captured += kept;
                if (interactable.cap != null)
                    foreach (SceneRecorder.SceneCapture f in interactable.cap)
                        if (f != null)
                        {
                            oldest = Math.Min(oldest, f.t);
                            newest = Math.Max(newest, f.t);
                        }
                // Only the first 12 cameras get a line of their own. The totals still cover all of
                // them.
                if (logged++ < 12)
                    Plugin.Log.LogInfo($"[cctv] camera {interactable.preset?.name} at {loc?.name ?? "?"} ({(street ? "street" : "address")}): {cameraFrames} frames, {kept} saved");
            }
            Plugin.Log.LogInfo($"[cctv] {all.Count} cameras ({inStreet} on streets), {frames} frames, {captured} saved; " +
                               (frames > 0 ? $"oldest {now - oldest:0.#}h ago, newest {now - newest:0.##}h ago" : "no frames"));

            // Angles off axis of everybody in the frames of the last 12 hours.
            var angles = new int[7];
            int farther = 0, covered = 0, uncovered = 0, nowhere = 0;
            foreach (SceneRecorder r in all)
            {
                var caps = r?.interactable?.cap;
                if (caps == null)
                    continue;
                foreach (SceneRecorder.SceneCapture c in caps)
                {
                    if (c?.aCap == null || now - c.t > NoticeDistance)
                        continue;
                    foreach (SceneRecorder.ActorCapture a in c.aCap)
                    {
                        if (a == null)
                            continue;
                        var (aim, distance) = Aim(c, a);
                        // Each bin spans 15°, and bin 6 gathers everything from 90° to 180°. For
                        // example, 37° goes into bin 2.
                        angles[Math.Min(6, (int)(aim / 15f))]++;
                        if (distance > MaxDistance)
                            farther++;
                        switch (Covered(r, a))
                        {
                            case true: covered++; break;
                            case false: uncovered++; break;
                            default: nowhere++; break;
                        }
                    }
                }
            }
            Plugin.Log.LogInfo($"[cctv] angles (15° bins, last 12h): {string.Join(" ", angles)}; beyond {MaxDistance}m: {farther}; " +
                               $"line of sight: {covered} covered, {uncovered} not, {nowhere} no node; covered nodes per camera ~{all.ToArray().Where(r => r?.coveredNodes != null).Select(r => r.coveredNodes.Count).DefaultIfEmpty(0).Average():0}");

            var hits = Recent(NoticeDistance);
            Plugin.Log.LogInfo($"[cctv] {hits.Count} people in view of a camera in the last 12h (±{HalfWidth}°×±{HalfHeight}° frame, {MaxDistance}m, line of sight), {hits.Values.Count(x => x.People == 1)} of them alone in a frame");

            var solo = hits.Values.Where(x => x.People == 1).ToList();
            // The best pick is the fewest people, then nearest the axis, then the newest.
            Shot pick = hits.Values.OrderBy(x => x.People).ThenBy(x => x.Angle).ThenByDescending(x => x.Capture.t).FirstOrDefault();
            if (pick == null)
            {
                Notify("Nobody on camera in the last 12 hours.");
                return;
            }

            // Four picks, a frame each, left to right: the best available, a fresh one, one with them off to the side, and one taken from way off.
            var rnd = new System.Random();
            // An empty pool gives null, and the slot is then logged as having no candidate. A draw
            // may repeat the best pick.
            Shot Draw(IEnumerable<Shot> from)
            {
                List<Shot> pool = from.ToList();
                return pool.Count == 0 ? null : pool[rnd.Next(pool.Count)];
            }
            var draws = new (string Name, Shot Shot)[]
            {
                ("best", pick),
                ("fresh", Draw(solo.Where(x => now - x.Capture.t <= 0.25f))),
                ("mid", Draw(solo.Where(x => x.Angle >= 15))),
                ("far", Draw(solo.Where(x => x.Distance >= 5))),
            };

            Player player = Player.Instance;
            int printed = 0;
            for (int i = 0; i < draws.Length; i++)
            {
                (string Name, Shot shot) = draws[i];
                if (shot == null)
                {
                    Plugin.Log.LogInfo($"[cctv] {Name}: no candidate");
                    continue;
                }

                var act = shot.Capture.aCap.ToArray().Select(a =>
                {
                    var (aim, distance) = Aim(shot.Capture, a);
                    var (h, v) = Frame(shot.Capture, a);
                    bool? canSee = Covered(shot.Recorder, a);
                    Human person = Arrests.HumanById(a.id);
                    string movedOn = person == null ? "" : $", now {Vector3.Distance(person.transform.position, a.pos):0.0}m from it";
                    return $"{person?.GetCitizenName() ?? $"#{a.id}"} (pos {a.pos}{movedOn}; {aim:0}°: h {h:0}° v {v:0}°, {distance:0.0}m, {(canSee == null ? "no node" : canSee.Value ? "covered" : "not covered")}{(InView(shot.Capture, a, (aim, distance)) ? ", target-sized" : Noticeable(shot.Capture, a) ? ", noticeable" : ", out of frame")})";
                });
                NewGameLocation loc = shot.Capture.GetCaptureGamelocation();
                NewAddress watched = loc?.thisAsAddress;
                Plugin.Log.LogInfo($"[cctv] {Name}: camera at {loc?.name ?? "?"}: " +
                    $"{(loc?.thisAsStreet != null ? "street" : watched != null ? $"address {watched.name} ({watched.preset?.name}), building {watched.building?.name}" : "?")}, " +
                    $"capture pos {shot.Capture.GetCaptureWorldPosition()}, rot {shot.Capture.GetCaptureWorldRotation()}; " +
                    $"camera object wPos {shot.Recorder.interactable.wPos}, wEuler {shot.Recorder.interactable.wEuler}, age {(now - shot.Capture.t) * 60f:0} min");

                // Slot i sits (i − 1.5) × 0.35 across, giving −0.525, −0.175, 0.175 and 0.525 for
                // the four prints. It is 0.6 ahead and 0.9 up. Skipped slots keep their place, so
                // prints stay in order.
                Vector3 at = player.transform.position + player.transform.forward * 0.6f
                                 + player.transform.right * (0.35f * (i - 1.5f)) + Vector3.up * 0.9f;
                Interactable printout = Print(shot, at, player.transform.eulerAngles);
                if (printout != null)
                    printed++;
                // printout may be null here. The log line below then shows "none" and "-".
                Evidence printoutEvidence = printout?.evidence;
                Plugin.Log.LogInfo($"[cctv] {Name}: printed frame {shot.Capture.id} at {Shifts.Day(shot.Capture.t)} {Shifts.Clock(shot.Capture.t)}, " +
                                   $"people: {string.Join(", ", act)}; " +
                                   $"printout {printout?.preset?.name ?? "none"} (id {printout?.id}): {(printoutEvidence == null ? "-" : printoutEvidence.GetNameForDataKey(Evidence.DataKey.name))}");
            }
            text = printed > 0
                ? $"Printed {printed} CCTV frame(s), left to right: best, fresh, mid, far (see the log)."
                : "Could not print a frame (see the log).";
        }
        catch (Exception e)
        {
            // Any failure is logged with its stack, and the player still gets a message below.
            Plugin.Log.LogError($"[cctv] probe failed: {e}");
            text = "CCTV probe failed (see the log).";
        }
        Notify(text);
    }

    private static void Notify(string text)
    {
        SOD.Common.Lib.GameMessage.Broadcast(text);
    }

    /// <summary>One frame of a person: the recorder, the capture, how many people it noticed, and their angle off axis and distance.</summary>
    public sealed record Shot(SceneRecorder Recorder, SceneRecorder.SceneCapture Capture, int People, float Angle, float Distance);
}
