using HarmonyLib;
using Il2CppSystem.Collections.Generic;
using DetectiveRoutine.Model;

namespace DetectiveRoutine.Cruncher;

// The login screen of the office terminal: the player's own account is offered at the top of
// the user list, and selecting it starts the shift before the game's own passcode entry runs.
public static class StationLogin
{
    private const string OfficePreset = "EnforcerOffice";

    // A computer reaches ComputerLogin from the monitor's network node, whose game location is
    // the address the computer stands in.
    private static NewAddress AddressOf(ComputerController controller)
      => controller?.ic?.interactable?.node?.gameLocation?.thisAsAddress;

    private static bool AtStation(ComputerController controller)
    {
        var address = AddressOf(controller);
        // A missing preset or any other preset name means this is not an office terminal.
        if (address?.addressPreset == null || address.addressPreset.name != OfficePreset)
            return false;

        // Once employed, only the player's own office counts; any other office of the same preset
        // is refused.
        if (Employment.Employed)
            return Employment.IsOwn(address);

        // Unemployed, the station counts only when hiring is automatic and no division address is
        // set, which a negative id marks.
        return Employment.AutoHire && Employment.DivisionAddressId < 0;
    }

    // Adds the player's account at the first position and rebuilds the list through the
    // screen's own UpdateElements rather than editing allOptions directly.
    [HarmonyPatch(typeof(ComputerLogin), nameof(ComputerLogin.OnSetup))]
    public static class AddAccount
    {
        [HarmonyPostfix]
        public static void Postfix(ComputerLogin __instance)
        {
            // An exception escaping a postfix would reach the game's own setup call; it is logged
            // instead.
            try
            {
                var player = Player.Instance;
                var selection = __instance.loginSelection;

                if (player == null || selection == null || !AtStation(__instance.controller))
                    return;

                var options = new Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelect.OSMultiOption>();

                if (selection.allOptions != null)
                {
                    foreach (var option in selection.allOptions)
                    {
                        if (option == null) continue;
                        // Returning here, not skipping, leaves the list untouched when the player
                        // is already offered, so a repeated OnSetup never adds the account twice.
                        if (option.human != null && option.human.isPlayer) return; // already offered
                        options.Add(option);
                    }
                }

                // Index 0 puts the player's account at the top; the other options keep their order
                // behind it.
                options.Insert(0, new ComputerOSMultiSelect.OSMultiOption
                {
                    text = player.GetInitialledName(),
                    human = player,
                });

                selection.UpdateElements(options);

                if (Plugin.Cfg.DebugLogging.Value)
                    Plugin.Log.LogInfo($"[cruncher] station login: added your account ({options.Count} users)");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[cruncher] could not add your account: {e}");
            }
        }
    }

    // Selecting the player's account: join the office if hiring is automatic, check in for the
    // shift, then go through the game's own passcode entry, or log in directly when the account
    // has no passcode.
    [HarmonyPatch(typeof(ComputerLogin), nameof(ComputerLogin.OnNewUserSelected))]
    public static class EnterOwnCode
    {
        [HarmonyPostfix]
        public static void Postfix(ComputerLogin __instance)
        {
            try
            {
                var human = __instance.loginSelection?.selected?.option?.human;
                if (human == null || !human.isPlayer || !AtStation(__instance.controller))
                    return;

                var address = AddressOf(__instance.controller);
                // Joining needs the address, so a computer without a location skips hiring but
                // still checks in.
                if (address != null && Employment.AutoHire)
                    Employment.Join(address);

                Shifts.CheckIn();

                var digits = human.passcode?.GetDigits();

                // Join and CheckIn have already run above, so an entry already in progress still
                // gets the shift started but is not fed the digits a second time.
                if (__instance.inputCodeActive)
                    return; // code entry is already running

                // A null or empty digit list both take the direct login path.
                if (digits != null && digits.Count > 0)
                {
                    // The game's own passcode entry, fed the account's digits.
                    __instance.OnInputCode(digits, 0.1f);
                }
                else
                {
                    // No passcode for the account: log in and leave the login app.
                    __instance.controller.SetLoggedIn(human);
                    __instance.controller.OnAppExit();
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[cruncher] could not log you in: {e}");
            }
        }
    }
}
