/*
 * Finds the game's Goodbye dialog preset among all dialog presets, by message id first and name
 * second, and gives it a ranking below the lowest ranking of every other preset. A ranking is only
 * ever lowered here, never raised, and any failure is logged without stopping the game's start.
 */
using HarmonyLib;
using DDSSaveClasses;

namespace DetectiveRoutine.Dialog;

/// Gives the game's Goodbye option a ranking below every other dialog preset's, so it is
/// listed after all other options, including those added by mods. Runs as a last-priority
/// postfix of the dialog controller's start, after SOD.Common.
[HarmonyPatch(typeof(DialogController), nameof(DialogController.Start))]
public static class GoodbyeLast
{
    private const string GoodbyeMsgId = "5782e38b-a47d-434a-9b67-df366e0840a5";
    private const string GoodbyeName = "Goodbye";

    [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyAfter("Venomaus.SOD.Common")]
    public static void Postfix()
    {
        try
        {
            var all = Toolbox.Instance?.allDialog;
            if (all == null)
            {
                return;
            }

            DialogPreset goodbye = null;
            var lowestOther = int.MaxValue;
            for (var i = 0; i < all.Count; i++)
            {
                var preset = all[i];
                if (preset == null)
                {
                    continue;
                }

                // Only the first match is taken; any later preset that also looks like Goodbye
                // falls to the else branch and counts as another line.
                if (goodbye == null && IsGoodbye(preset))
                {
                    goodbye = preset;
                }
                else if (preset.ranking < lowestOther)
                {
                    lowestOther = preset.ranking;
                }
            }

            if (goodbye == null)
            {
                Plugin.Log.LogWarning("[dialog] could not find the game's Goodbye line; mod lines may be listed after it.");
                return;
            }

            // The target is always at most -1. Lowest other 5 gives min(5, 0) - 1 = -1, lowest
            // other -3 gives -4, and no other presets gives -1.
            var target = (lowestOther == int.MaxValue ? 0 : System.Math.Min(lowestOther, 0)) - 1;
            if (goodbye.ranking <= target)
            {
                return;
            }

            var was = goodbye.ranking;
            goodbye.ranking = target;
            Plugin.Log.LogInfo($"[dialog] Goodbye is now always the last line (ranking {was} -> {target}).");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[dialog] could not move Goodbye to the end of the list: {e.Message}");
        }
    }

    private static bool IsGoodbye(DialogPreset p)
    {
        if (p.msgID == GoodbyeMsgId)
        {
            return true;
        }

        // Any exception while reading the name counts as not Goodbye.
        try
        {
            return p.name == GoodbyeName;
        }
        catch
        {
            return false;
        }
    }
}
