/*
 * Supplies the quick menu with a fixed sequence of debug actions. Each tuple pairs an id with a
 * label provider and the action to run. The actions reach into the plugin's model, effects and
 * Cruncher code to force events on demand, such as revealing the killer, granting an arrest,
 * rolling cases or standings, or handing out tasks. Every label goes through the same debug-key
 * check.
 */
using System;
using System.Collections.Generic;

namespace DetectiveRoutine;

internal static class QuickMenuHook
{
    /// <summary>
    /// The returned delegate reads the DebugKeys setting each time it is invoked, not once when
    /// built, so toggling the setting takes effect without rebuilding the entries. It yields the
    /// label while the setting is on and null while it is off.
    /// </summary>
    private static Func<string> Debug(string label)
        => () => Plugin.Cfg.DebugKeys.Value ? label : null;

    /// <summary>
    /// Entries are produced lazily in this order, and each id is distinct.
    /// </summary>
    public static IEnumerable<(string, Func<string>, Action)> Entries()
    {
        yield return ("dr.killer", Debug("DR: who is the killer"),
            Effects.Heartbeat.ShowKiller);
        yield return ("dr.arrest", Debug("DR: grant arrest now"),
            Model.Arrests.GrantNow);
        yield return ("dr.warrant", Debug("DR: grant last place"),
            Effects.Heartbeat.GrantForLastPlace);
        yield return ("dr.transfer", Debug("DR: decide transfer"),
            Model.Transfer.DecideNow);
        yield return ("dr.cases", Debug("DR: cases roll now"),
            Model.DivisionCases.DebugRollNow);
        yield return ("dr.task.give", Debug("DR: give task now"),
            Model.Tasks.DebugGive);
        yield return ("dr.task.complete", Debug("DR: complete task"),
            Model.Tasks.DebugComplete);
        // Wrapped in a lambda because this debug call takes a bool and the tuple needs a
        // parameterless Action. The call always passes false.
        yield return ("dr.callout", Debug("DR: call-out"),
            () => Model.CallOuts.Debug(false));
        yield return ("dr.phone", Debug("DR: captain calls"),
            Model.CaptainCalls.Debug);
        yield return ("dr.rest", Debug("DR: send me home"),
            Model.Rest.DebugNow);
        yield return ("dr.cctv", Debug("DR: CCTV probe"),
            Model.CctvClue.DebugProbe);
        yield return ("dr.task.cctv", Debug("DR: give CCTV summons"),
            Model.Tasks.DebugGiveCctv);
        yield return ("dr.ratings", Debug("DR: weekly standings now"),
            Model.Ratings.DebugRollNow);
        yield return ("dr.task.nudge", Debug("DR: colleague asks about task"),
            Model.Tasks.DebugNudge);
        yield return ("dr.doze", Debug("DR: doze off over the next report"),
            Cruncher.Doze.DebugNow);
        yield return ("dr.search", Debug("DR: search the last pinned person"),
            Model.SuspectSearch.DebugPinned);
        yield return ("dr.coffee", Debug("DR: coffee and a note on your desk"),
            Cruncher.Coffee.DebugNow);
    }
}
