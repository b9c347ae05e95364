/*
 * Two immutable records: a tile with title and status text, and a labelled click action.
 */
using System;

namespace DetectiveRoutine.Cruncher.Retro
{
    internal sealed record RetroTile(string Title, string Status);
    internal sealed record RetroAction(string Label, Action Click, bool Pressed = false);
}
