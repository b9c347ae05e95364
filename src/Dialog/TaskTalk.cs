using System;
using System.Text.Json;
using System.Threading.Tasks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BepInEx.Logging;
using DetectiveRoutine.Model;
using SOD.Common;
using SOD.Common.Helpers.DialogObjects;
using TMPro;
using static EvidenceWitness;
using static DetectiveRoutine.Plugin;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Shared by the worker-task dialogs: a random pick of lines and simple personality tests.
/// </summary>
internal static class TaskTalk
{
    /// <summary>
    /// One shared generator for every task dialog's line picks.
    /// </summary>
    internal static readonly Random Dice = new();

    /// <summary>
    /// Picks uniformly; an empty array throws, so callers must pass at least one line.
    /// </summary>
    internal static string One(params string[] lines) => lines[Dice.Next(lines.Length)];

    /// <summary>Gruff: agreeableness below 0.4.</summary>
    internal static bool Gruff(Human h) => h.agreeableness < 0.4f;

    /// <summary>Jittery without being gruff: emotionality 0.65 or more.</summary>
    internal static bool Nervous(Human h) => !Gruff(h) && h.emotionality >= 0.65f;

    /// <summary>Talkative: neither gruff nor nervous, with extraversion 0.6 or more.</summary>
    internal static bool Chatty(Human h) => !Gruff(h) && !Nervous(h) && h.extraversion >= 0.6f;

    /// <summary>Task dialogs always succeed.</summary>
    internal static DialogController.ForceSuccess Success => DialogController.ForceSuccess.success;
}
