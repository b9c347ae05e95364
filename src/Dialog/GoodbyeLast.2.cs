using System;
using DetectiveRoutine.Model;
using HarmonyLib;
using SOD.Common;
using UnityEngine;

namespace DetectiveRoutine.Dialog
{
    /// <summary>
    /// Keeps 'Goodbye' at the bottom of every window the game shows it in.
    /// </summary>
    /// <remarks>
    /// A line's place in a window follows its 'ranking'. After the dialog controller has
    /// started, Goodbye's ranking is lowered below every other line's, so mod lines can
    /// never be listed after it.
    /// </remarks>
    [HarmonyPatch(typeof(DialogController), nameof(DialogController.Start))]
    public static class GoodbyeLast
    {
        /// The game's own Goodbye preset id. Matching on this as well as the name means a
        /// line that is merely called 'Goodbye' is not taken for the game's when the id is known.
        private const string GoodbyeMsgId = "5782e38b-a47d-434a-9b67-df366e0840a5";
        /// <summary>
        /// Fallback match by asset name, for when the preset id does not match.
        /// </summary>
        private const string GoodbyeName = "Goodbye";

        /// <summary>
        /// Runs last and after SOD.Common, so presets that library registers are already in
        /// allDialog when the lowest ranking is taken.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("Elvania.SOD.Common")]
        public static void Postfix()
        {
            try
            {
                var all = Toolbox.Instance?.allDialog;
                if (all == null) return;

                DialogPreset goodbye = null;
                var lowest = int.MaxValue;
                for (var i = 0; i < all.Count; i++)
                {
                    var p = all[i];
                    if (p == null) continue;
                    // Only the first Goodbye is taken out of the comparison; any later match is
                    // counted among the other lines.
                    if (goodbye == null && IsGoodbye(p)) goodbye = p;
                    else if (p.ranking < lowest) lowest = p.ranking;
                }

                if (goodbye == null)
                {
                    Plugin.Log.LogWarning("[dialog] could not find the game's Goodbye line; mod lines may be listed after it.");
                    return;
                }

                // The result is always below zero and below every other ranking. Example: lowest 5
                // gives -1; lowest -3 gives -4; an empty list gives -1.
                var floor = Math.Min(lowest == int.MaxValue ? 0 : lowest, 0) - 1;
                // Goodbye is left alone if it already sits low enough, so running Start again
                // changes nothing.
                if (goodbye.ranking <= floor) return;

                var was = goodbye.ranking;
                goodbye.ranking = floor;
                Plugin.Log.LogInfo($"[dialog] Goodbye is now always the last line (ranking {was} -> {floor}).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[dialog] could not move Goodbye to the end of the list: {e.Message}");
            }
        }

        private static bool IsGoodbye(DialogPreset p)
        {
            if (p.msgID == GoodbyeMsgId) return true;
            try
            {
                // Reading the name can throw on a destroyed native object; that case counts as not
                // Goodbye.
                return ((UnityEngine.Object)p).name == GoodbyeName;
            }
            catch
            {
                return false;
            }
        }
    }
}
