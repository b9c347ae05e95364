// Stand-in for CitizenContact's approaches: a citizen walks over to the player (their position
// moves toward the player's each frame, at walking pace, twice that when running) and, once within
// reach, stands in the player's room: the arrived callback runs, and a citizen who came to talk
// says their opening and stays to talk until the player walks off or TalkHours pass. One visit at a
// time; a visit not arrived within its hours gives up ("couldn't reach you in time").
using System;
using System.Collections.Generic;
using System.Linq;
using SOD.Common.Lib;
using UnityEngine;

namespace CitizenContact
{
    /// <summary>One citizen's walk over to the player.</summary>
    public sealed class Visit
    {
        public Human Who { get; internal set; }
        public string Opening { get; internal set; } = "";
        /// <summary>What the visit is for, for the log.</summary>
        public string Why { get; internal set; } = "";
        public int Priority { get; internal set; }
        public bool Run { get; internal set; }
        /// <summary>Whether they stay to talk on arrival.</summary>
        public bool Talk { get; internal set; }
        /// <summary>How close, in metres, counts as arrived.</summary>
        public float Reach { get; internal set; }
        /// <summary>Game time they set off, and by which they must have arrived.</summary>
        public float SetOffAt { get; internal set; }
        public float GiveUpAt { get; internal set; }
        public bool Arrived { get; internal set; }
        public float ArrivedAt { get; internal set; } = -1f;
        public bool Over { get; internal set; }
        /// <summary>Why the visit ended without arriving (or was cancelled); null otherwise.</summary>
        public string GaveUp { get; internal set; }

        internal Action<Visit> OnArrived, OnGaveUp;
    }

    public static class Approach
    {
        /// <summary>Walking pace in metres per second of frame time; running is twice this.</summary>
        public const float WalkSpeed = 1.5f;
        /// <summary>How long, in game hours, a citizen who came to talk stays.</summary>
        public const float TalkHours = 1f;

        private static readonly List<Visit> _visits = new();

        /// <summary>True while someone is on the way, or standing with the player to talk.</summary>
        public static bool Busy => _visits.Any(v => !v.Over);

        /// <summary>
        /// Sends who over to the player. Null when there is no player, who is dead, asleep or the
        /// player, or another visit is under way.
        /// </summary>
        public static Visit Start(Human who, string opening, string why, Action<Visit> arrived, Action<Visit> gaveUp,
            float hours, int priority, bool run, bool talk, float reach, float delayHours)
        {
            var player = Player.Instance;
            if (who == null || player == null || who.isPlayer || who.isDead || who.isAsleep || who.removedFromWorld || Busy)
                return null;
            float now = Now();
            var visit = new Visit
            {
                Who = who, Opening = opening ?? "", Why = why ?? "", Priority = priority, Run = run, Talk = talk,
                Reach = Mathf.Max(0.5f, reach), SetOffAt = now + Mathf.Max(0f, delayHours),
                GiveUpAt = now + Mathf.Max(0f, delayHours) + Mathf.Max(0f, hours),
                OnArrived = arrived, OnGaveUp = gaveUp,
            };
            _visits.Add(visit);
            return visit;
        }

        /// <summary>Calls the visit off; the gave-up callback is not run.</summary>
        public static void Cancel(Visit visit, string why)
        {
            if (visit == null || visit.Over) return;
            visit.Over = true;
            if (!visit.Arrived) visit.GaveUp = why ?? "";
            _visits.Remove(visit);
        }

        /// <summary>Whether who came over to talk and is still standing with the player.</summary>
        public static bool CameToTalk(Human who)
            => who != null && _visits.Any(v => !v.Over && v.Arrived && v.Talk && v.Who.Pointer == who.Pointer);

        internal static void Reset() => _visits.Clear();

        internal static void Tick()
        {
            foreach (var visit in _visits.ToList())
            {
                try { Step(visit); }
                catch (Exception e) { Plugin.Logger?.LogWarning($"[approach] {visit.Why}: {e.Message}"); End(visit, "something went wrong"); }
            }
            _visits.RemoveAll(v => v.Over);
        }

        private static void Step(Visit v)
        {
            var player = Player.Instance;
            var who = v.Who;
            float now = Now();
            if (player == null) { End(v, "you're gone"); return; }
            if (who == null || who.isDead || who.isAsleep || who.removedFromWorld) { End(v, "they can't come any more"); return; }

            float distance = Vector3.Distance(who.transform.position, player.transform.position);
            if (v.Arrived)
            {
                // Standing with the player to talk, until the player walks off or the time is up.
                if (distance > v.Reach * 2f || now >= v.ArrivedAt + TalkHours) v.Over = true;
                return;
            }
            if (now < v.SetOffAt) return;
            if (distance > v.Reach)
            {
                if (now >= v.GiveUpAt) { End(v, "couldn't reach you in time"); return; }
                float step = WalkSpeed * (v.Run ? 2f : 1f) * Time.deltaTime;
                var to = player.transform.position - who.transform.position;
                who.transform.position += to * Mathf.Min(1f, step / distance);
                if (Vector3.Distance(who.transform.position, player.transform.position) > v.Reach) return;
            }
            Arrive(v, player, now);
        }

        private static void Arrive(Visit v, Player player, float now)
        {
            var who = v.Who;
            who.currentGameLocation = player.currentGameLocation;
            who.currentRoom = player.currentRoom;
            who.currentBuilding = player.currentBuilding;
            v.Arrived = true;
            v.ArrivedAt = now;
            // A visit that does not stay to talk is over on arrival, so the callback may start another.
            if (!v.Talk) v.Over = true;
            else if (v.Opening.Length > 0) Dialogs.Speak(who.TryCast<Citizen>(), v.Opening);
            Plugin.Logger?.LogInfo($"[approach] {who.GetCitizenName()} came over ({v.Why})");
            v.OnArrived?.Invoke(v);
        }

        private static void End(Visit v, string why)
        {
            v.Over = true;
            v.GaveUp = why;
            Plugin.Logger?.LogInfo($"[approach] {v.Who?.GetCitizenName() ?? "?"} gave up ({v.Why}): {why}");
            v.OnGaveUp?.Invoke(v);
        }

        private static float Now() => SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;
    }
}
