/*
 * Two Harmony patches on DatabaseApp. After UpdateSearch, a postfix rebuilds the result list with
 * the player first when the pool admits them and the search text appears in their name. Around
 * UpdateSelected, a finalizer swallows exceptions raised while the player is the selected human,
 * logging each distinct message once. Exceptions for anyone else go through unchanged.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DetectiveRoutine.Model;
using HarmonyLib;

namespace DetectiveRoutine.Cruncher;

/// <summary>
/// Lists the player in the cruncher's citizen database search, which otherwise leaves them out,
/// and keeps an incomplete card for the player from breaking the app.
/// </summary>
public static class DatabaseListing
{
    /// <summary>
    /// The full citizen pool always lists the player. The enterprise pool lists them only while
    /// employed, and only at their own business.
    /// </summary>
    private static bool ShouldList(DatabaseApp app)
    {
        switch (app.citizenPool)
        {
            case DatabaseApp.CitizenPool.poolAll:
                return true;
            case DatabaseApp.CitizenPool.poolEnterprise:
                // The business is the location of the node of the computer this app runs on.
                var node = app.controller?.ic?.interactable?.node;
                return Employment.Employed && Employment.IsOwn(node?.gameLocation?.thisAsAddress);
            default:
                return false;
        }
    }

    [HarmonyPatch(typeof(DatabaseApp), nameof(DatabaseApp.UpdateSearch))]
    public static class AddPlayer
    {
        [HarmonyPostfix]
        public static void Postfix(DatabaseApp __instance)
        {
            try
            {
                var player = Player.Instance;
                var list = __instance.list;
                if (player == null || list == null || !ShouldList(__instance)) return;
                string name = player.GetCitizenName() ?? "";
                string search = (__instance.searchString ?? "").Trim();
                // The match is a case-insensitive substring, and searches shorter than two
                // characters never list the player.
                if (search.Length < 2 || name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) return;

                var options = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();
                if (list.allOptions != null)
                {
                    foreach (var option in list.allOptions)
                    {
                        if (option == null) continue;
                        // Already listed.
                        if (option.human != null && option.human.isPlayer) return;
                        options.Add(option);
                    }
                }
                // Index 0 puts the player at the top, ahead of the game's own results.
                options.Insert(0, new ComputerOSMultiSelect.OSMultiOption { text = name, human = player });
                list.UpdateElements(options);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[cruncher] could not list you in the database: {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(DatabaseApp), nameof(DatabaseApp.UpdateSelected))]
    public static class SafeCard
    {
        /// <summary>
        /// These are messages already logged; a message that repeats is suppressed silently.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();

        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception, DatabaseApp __instance)
        {
            if (__exception == null) return null;
            // Returning the exception lets it propagate for anyone who is not the player.
            if (__instance?.selectedHuman == null || !__instance.selectedHuman.isPlayer) return __exception;
            if (Reported.Add(__exception.Message))
                Plugin.Log.LogWarning($"[cruncher] your database card is incomplete: {__exception.Message}");
            // Returning null tells Harmony the exception is handled.
            return null;
        }
    }
}
