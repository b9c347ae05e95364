using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DetectiveRoutine.Cruncher;

/// <summary>
/// While the player types into the cruncher, the game is not to hear the keys: a prefix on
/// <c>InputController.Update</c> clears <c>enableInput</c> and gives it back afterwards.
/// </summary>
[HarmonyPatch(typeof(InputController), nameof(InputController.Update))]
public static class CruncherTyping
{
    // Frame of the last Hold; -100 when released.
    private static int _frame = -100;

    /// <summary>
    /// Must be called every frame the player types; the guard lapses two frames after the last
    /// call.
    /// </summary>
    public static void Hold() => _frame = Time.frameCount;
    public static void Release() => _frame = -100;

    /// <summary>True while Hold was called this frame or the one before.</summary>
    public static bool Active => Time.frameCount - _frame <= 1;

    /// <summary>
    /// True while the player actually types into this app: the app is on screen, the player is
    /// working this computer, and the computer the player sits at is this one. Any other
    /// moment, keys belong to the game.
    /// </summary>
    public static bool Typing(CruncherAppContent app)
    {
        var controller = app?.controller;
        if (controller == null || !app.gameObject.activeInHierarchy || !controller.playerControlled)
            return false;
        var mine = Player.Instance?.computerInteractable;
        var here = controller.ic?.interactable;
        // Compared by native pointer, as two wrappers of one interactable need not be one object.
        return mine != null && here != null && mine.Pointer == here.Pointer;
    }

    [HarmonyPrefix]
    public static void Prefix(InputController __instance)
    {
        try
        {
            bool active = Active;
            if (active != _wasActive)
            {
                _wasActive = active;
                string text = "[cruncher] typing guard " + (active ? "on" : "off");
                if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo(text);
                else Plugin.Log.LogDebug(text);
            }

            if (active)
            {
                // If the game already disabled input, it is left alone and not marked as ours to
                // restore.
                if (!__instance.enableInput) return;
                __instance.enableInput = false;
                _blocked = true;
            }
            else if (_blocked)
            {
                // Only switched back on because we switched it off.
                _blocked = false;
                __instance.enableInput = true;
            }
        }
        catch (Exception e)
        {
            // Only the first error is logged, so a failure each frame cannot flood the log.
            if (_failed) return;
            _failed = true;
            Plugin.Log.LogError($"[cruncher] typing guard: {e}");
        }
    }

    /// <summary>
    /// Set only when this guard turned input off, so input the game disabled itself is never
    /// re-enabled.
    /// </summary>
    private static bool _blocked;
    private static bool _wasActive;
    private static bool _failed;
}
