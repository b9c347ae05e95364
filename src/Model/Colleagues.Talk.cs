using System;
using System.Collections.Generic;
using DetectiveRoutine.Cruncher;
using UnityEngine;

namespace DetectiveRoutine.Model;

public static partial class Colleagues
{
    /// <summary>
    ///     One look around: the coworkers standing near you in your room. Someone who has just
    ///     come near says hello when they haven't greeted you for GreetHours (and nobody has
    ///     greeted you for GreetGap), otherwise now and then a passing remark, at most once per
    ///     PassHours each. One line per look at most; the line goes through Remarks, which says it
    ///     while you're still near.
    /// </summary>
    private static void Check()
    {
        Player player = Player.Instance;
        SessionData session = SessionData.Instance;
        Company division = Employment.Division;
        if (player == null || session == null || division == null)
        {
            _wasNear.Clear();
            return;
        }

        NewRoom room = player.currentRoom;
        nint roomKey = room != null ? room.Pointer : IntPtr.Zero;
        // A new room: whoever stands near you there has only just met you.
        if (roomKey != _room)
        {
            _room = roomKey;
            _wasNear.Clear();
        }

        // Nobody chats to you while you're asleep at the cruncher or out of any room.
        if (room == null || Doze.Asleep || player.isDead)
        {
            _wasNear.Clear();
            return;
        }

        float now = session.gameTime;
        var near = new HashSet<int>();
        Human speaker = null;
        bool greet = false;
        foreach (Human h in DivisionCases.Officers(division))
        {
            if (!Near(h, player, room)) continue;
            near.Add(h.humanID);
            // Only someone who has just come near speaks, and only one a look.
            if (speaker != null || _wasNear.Contains(h.humanID)) continue;
            // Someone with a remark already waiting says that one first.
            if (Remarks.Waiting(h.humanID)) continue;

            Rel r = Of(h.humanID);
            if (now - r.GreetedAt >= GreetHours && now - _lastGreet >= GreetGap)
            {
                speaker = h;
                greet = true;
            }
            // A passing remark only with a PassChance, so walking past isn't always a chat.
            else if (now - r.SpokeAt >= PassHours && Dice.NextDouble() < PassChance)
            {
                speaker = h;
            }
        }
        _wasNear.Clear();
        _wasNear.UnionWith(near);

        if (speaker == null) return;
        Rel rel = Of(speaker.humanID);
        string line = greet ? Greeting(speaker, rel, now) : Passing(speaker, rel, now);
        rel.SpokeAt = now;
        if (greet)
        {
            rel.GreetedAt = now;
            _lastGreet = now;
        }
        if (Plugin.Cfg.DebugLogging.Value)
            Plugin.Log.LogInfo($"[colleague] {speaker.GetCitizenName()} ({(greet ? "greeting" : "passing")}, mood {rel.Mood:0.#}): {line}");
        // A short window: if you've walked off before it's said, the moment has passed.
        Remarks.Say(speaker, line, 0.1f, greet ? "greeting" : "passing");
    }

    /// <summary>
    ///     In your room, within NearMeters, awake, on their feet and not in a conversation.
    /// </summary>
    private static bool Near(Human h, Player player, NewRoom room)
    {
        if (h == null || h.isDead || h.isAsleep || h.inConversation || h.removedFromWorld) return false;
        if (h.ai != null && (h.ai.ko || h.ai.restrained)) return false;
        if (h.currentRoom == null || h.currentRoom.Pointer != room.Pointer) return false;
        return Vector3.Distance(h.transform.position, player.transform.position) < NearMeters;
    }
}
