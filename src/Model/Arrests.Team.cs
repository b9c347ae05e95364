using System;

namespace DetectiveRoutine.Model;

public static partial class Arrests
{
    // Sends every able member of the team to where the suspect is now (Destination), and
    // remembers where they were sent, so the tick can tell when the suspect has moved on.
    private static void SendTeam(Operation op, Human target)
    {
        var dest = Destination(target);
        if (dest == null)
        {
            // Nowhere to send them yet. Without a record, the next tick sends them as soon as the
            // suspect has a location again.
            _dispatchedTo.Remove(op.Id);
            Debug($"{op.TargetName} has no location, the team waits");
            return;
        }

        var again = _dispatchedTo.ContainsKey(op.Id);
        var sent = 0;
        foreach (var m in op.Team)
        {
            try
            {
                var h = HumanById(m.HumanId);
                if (h == null || h.isDead)
                {
                    Debug($"{m.Name} can't be sent: {(h == null ? "not found" : "dead")}");
                    continue;
                }
                // A fresh dispatch starts the lost-goal count over.
                _lost.Remove(m.HumanId);
                var result = Respond(m, h, dest);
                sent++;
                Plugin.Log.LogInfo($"[arrest] {m.Name} sent to {dest.name}: {result}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[arrest] could not send {m.Name} after {op.TargetName}: {e.Message}"); }
        }

        // Keyed by building, so moving between rooms of one building is not a new destination;
        // the exact location is kept beside it for the log.
        _dispatchedTo[op.Id] = (KeyOf(dest), dest.Pointer);
        // The next tick that keeps them on the way logs the goals they actually took up.
        _reportGoals.Add(op.Id);
        Plugin.Log.LogInfo($"[arrest] team {(again ? "re-sent" : "sent")} after {op.TargetName} to {dest.name}: {sent} of {op.Team.Count} on the way" +
            (op.Team.Count == 0 ? " (the duty patrol)" : ""));
    }

    // Whether the team must be sent again: never sent in this session, or the suspect's
    // destination is now in another building (or, outside, another place). A move within the
    // building is not: the team keeps going, and a goal that ends there is set again for the new
    // place by KeepResponding.
    private static bool NeedsRedispatch(Operation op, Human target, NewGameLocation dest)
    {
        if (!_dispatchedTo.TryGetValue(op.Id, out var sent)) return true;

        var key = KeyOf(dest);
        if (sent.Item1 != key)
        {
            Plugin.Log.LogInfo($"[arrest] {op.TargetName} moved on (now at {target.currentGameLocation?.name ?? "?"}), the team follows to {dest.name}");
            return true;
        }

        if (sent.Item2 != dest.Pointer)
        {
            // Recorded, so the move is logged once.
            _dispatchedTo[op.Id] = (key, dest.Pointer);
            Debug($"{op.TargetName} moved within the building to {dest.name}; the team keeps going");
        }
        return false;
    }
}
