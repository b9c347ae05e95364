using DetectiveRoutine.Cruncher;

namespace DetectiveRoutine.Model;

public static partial class Tasks
{
    /// <summary>
    ///     The colleague chasing an overdue assignment. Until NudgeBy they walk over to ask when
    ///     you're in the same building, no sooner than NudgeRetryHours after the overdue letter; the
    ///     walk may take NudgeWalkHours. If they can't come or give up on the way, they try again
    ///     NudgeRetryHours later. Once they've come, the NudgeLogic lines answer them; if they
    ///     haven't by NudgeBy, they write instead.
    /// </summary>
    private static void TickNudge(Assignment a, DivisionCases.Case c, float now)
    {
        // Nothing expected: never scheduled, or they came already.
        if (a.NudgeBy < 0f) return;

        var owner = NudgeOwner(a, c);
        if (owner == null)
        {
            // The colleague is gone or no longer one of ours: nobody left to ask.
            a.NudgeBy = -1f;
            Log($"[tasks] #{a.Id}: the colleague can no longer ask about it");
            return;
        }

        // A colleague on the way is left to arrive or give up first.
        if (_nudgeVisit != null && !_nudgeVisit.Over) return;
        _nudgeVisit = null;

        if (now >= a.NudgeBy)
        {
            // They never managed to catch you: they write instead.
            a.NudgeBy = -1f;
            NudgeLetter(a, c, owner);
            Log($"[tasks] #{a.Id}: {owner.GetCitizenName()} couldn't catch you, wrote instead");
            return;
        }

        // A little time after the overdue letter before anyone comes over about it.
        if (a.NudgeBy - now > NudgeHours - NudgeRetryHours) return;
        if (now < _nudgeNextTry || CitizenContact.Approach.Busy) return;

        var player = Player.Instance;
        // Only a walk across the same building: both inside it, both awake, neither busy talking.
        if (player == null || Doze.Asleep || player.currentBuilding == null || owner.currentBuilding == null
            || owner.currentBuilding.Pointer != player.currentBuilding.Pointer
            || owner.isAsleep || owner.inConversation)
            return;

        var id = a.Id;
        // On arrival, the talk is tied to this assignment and the pending letter is called off.
        // When they give up on the way, the next try waits NudgeRetryHours.
        _nudgeVisit = CitizenContact.Approach.Start(owner, NudgeOpening(a, owner),
            $"colleague nudge #{id}", v =>
            {
                _nudgeVisit = null;
                _nudgeTalkId = id;
                a.NudgeBy = -1f;
                Log($"[tasks] #{id}: {owner.GetCitizenName()} came to ask about it");
            }, v =>
            {
                _nudgeVisit = null;
                _nudgeNextTry = SessionData.Instance.gameTime + NudgeRetryHours;
                Log($"[tasks] #{id}: {owner.GetCitizenName()} didn't make it over ({v?.GaveUp ?? "gave up"}), trying again later");
            }, NudgeWalkHours, 10, false, true, 3f, 0f);

        if (_nudgeVisit == null)
        {
            // Couldn't set out: asleep, caught up in a job, or no AI.
            _nudgeNextTry = now + NudgeRetryHours;
            Log($"[tasks] #{id}: {owner.GetCitizenName()} can't come over now, trying again in {NudgeRetryHours:0.#}h");
        }
        else
            Log($"[tasks] #{id}: {owner.GetCitizenName()} is coming over to ask about it");
    }
}
