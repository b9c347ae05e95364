/*
 * Heartbeat runs every frame once a game has started, first handling optional debug keys and then
 * calling a fixed sequence of Tick methods on the mod's subsystems. One outer catch logs any
 * exception, so a failure in one frame does not stop later frames. It also holds debug helpers
 * that reveal the killer, survey the case board, and file or grant a warrant for the most recently
 * listed pinned place.
 */
using System;
using System.Linq;
using DetectiveRoutine.Dialog;
using DetectiveRoutine.Cruncher;
using DetectiveRoutine.Model;
using DetectiveRoutine.Effects;
using DetectiveRoutine.Survey;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using CaptainCalls = DetectiveRoutine.Model.CaptainCalls;

namespace DetectiveRoutine.Effects;

public class Heartbeat : MonoBehaviour
{
    /// <summary>
    /// The pointer constructor lets the Il2Cpp runtime create this injected component.
    /// </summary>
    public Heartbeat(IntPtr ptr) : base(ptr) { }

    [HideFromIl2Cpp]
    internal static void ShowKiller()
    {
        var m = MurderController.Instance?.currentMurderer;
        string line = m != null
            ? $"The killer is {m.GetCitizenName()}, living at {m.home?.name ?? "no fixed address"}."
            : "No killer in this city yet.";
        Plugin.Log.LogInfo($"[cheat] {line}");
        SOD.Common.Lib.GameMessage.Broadcast(line);
    }

    private void Update()
    {
        try
        {
            if (SessionData.Instance == null || !SessionData.Instance.startedGame) return;
            // Game time is read once per frame, so Reports, PrintSearch and CallOuts all get the
            // same value.
            float now = SessionData.Instance.gameTime;

            // Debug keys, off unless turned on in the config.
            if (Plugin.Cfg.DebugKeys.Value)
            {
                if (UnityEngine.Input.GetKeyDown(Plugin.Cfg.BoardKey.Value)) SurveyBoard();
                if (UnityEngine.Input.GetKeyDown(Plugin.Cfg.WarrantKey.Value)) FileForLastPlace();
                bool mod = UnityEngine.Input.GetKey(KeyCode.LeftShift)
                    || UnityEngine.Input.GetKey(KeyCode.RightShift);
                // with shift held the grant key decides the transfer instead
                if (UnityEngine.Input.GetKeyDown(Plugin.Cfg.GrantKey.Value))
                {
                    // With shift held, the grant key decides the transfer; without shift, it
                    // grants the warrant for the last pinned place.
                    if (mod) Transfer.DecideNow(); else GrantForLastPlace();
                }
                if (UnityEngine.Input.GetKeyDown(Plugin.Cfg.ArrestGrantKey.Value)) Arrests.GrantNow();
                if (UnityEngine.Input.GetKeyDown(Plugin.Cfg.KillerNameKey.Value)) ShowKiller();
                if (UnityEngine.Input.GetKeyDown(Plugin.Cfg.CasesKey.Value)) DivisionCases.DebugRollNow();
                // The id is the negative of the current game time, so test reports made at
                // different game times get different ids.
                if (UnityEngine.Input.GetKeyDown(Plugin.Cfg.ReportKey.Value)) Reports.Expect(Reports.Kind.Shift, $"Test report {now:F1}", -now);
                if (UnityEngine.Input.GetKeyDown(Plugin.Cfg.BuildingKey.Value))
                { BuildingSurvey.Run(); FurnitureSurvey.Run(); }
                // With shift held, the phone test key runs the captain call test; otherwise the
                // call-out key runs the call-out test.
                if ((UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift))
                    && UnityEngine.Input.GetKeyDown(Plugin.Cfg.PhoneTestKey.Value)) CaptainCalls.Debug();
                else if (UnityEngine.Input.GetKeyDown(Plugin.Cfg.CallOutKey.Value)) CallOuts.Debug(false);
            }

            // The ticks run in this order every frame, so state changed by an earlier tick is
            // already visible to later ones in the same frame.
            Warrants.Tick();
            Arrests.Tick();
            SickLeave.Tick();
            EnforcerShifts.Tick();
            DivisionCases.Tick();
            Tasks.Tick();
            Hospital.Tick();
            Employment.Tick();
            Shifts.Tick();
            Rest.Tick();
            Payroll.Tick();
            Discipline.Tick();
            Reports.Tick(now);
            PrintSearch.Tick(now);
            CallOuts.Tick(now);
            Impatience.Tick();
            Ratings.Tick();
            Remarks.Tick();
            Colleagues.Tick();

            Coffee.Tick();
            Doze.TickTell();
            DialogUiReworkBridge.Tick();
            PhoneBook.Tick();
            CaptainCalls.Tick();
            ServiceKey.Tick();
            ColleagueArrests.Tick();
            // TapeTalk has its own catch so its failure is logged only once, as a warning, instead
            // of as an error every frame.
            try { TapeTalk.Tick(); }
            catch (System.Exception ex)
            { if (!_tapeFailed) Plugin.Log.LogWarning($"[tape] look check: {ex.Message}"); _tapeFailed = true; }
        }
        catch (System.Exception ex)
        { Plugin.Log.LogError($"[heartbeat] {ex}"); }
    }

    /// <summary>
    /// Static, so once set it stays set for the rest of the process and silences later TapeTalk
    /// warnings.
    /// </summary>
    private static bool _tapeFailed;

    [HideFromIl2Cpp]
    internal static void SurveyBoard()
    {
        // Logs each pinned place with its grounds, the review hours and the grant chance derived
        // from the number of grounds.
        var pinned = CaseBoard.PinnedIds();
        var places = CaseBoard.Places();
        Plugin.Log.LogInfo($"[board] {pinned.Count} items pinned, {places.Count} of them are places");

        foreach (var p in places)
        {
            var grounds = CaseBoard.GroundsFor(p.Evidence, pinned);
            Plugin.Log.LogInfo(
                $"[board]   {p.Address.name} (address {p.Address.id}, lobby {p.Address.isLobbyAddress}): {grounds.Count} grounds, review {Warrants.ReviewHours(grounds.Count):F1}h, chance {Warrants.Chance(grounds.Count):P0}");
            foreach (var g in grounds)
                Plugin.Log.LogInfo($"[board]     - {g.Name}{(g.Custom ? " [your link: " + (g.Label ?? "no label") + "]" : "")}");
        }
    }

    [HideFromIl2Cpp]
    internal static void GrantForLastPlace()
        => Warrants.GrantNow(CaseBoard.Places().LastOrDefault());

    [HideFromIl2Cpp]
    internal static void FileForLastPlace()
    {
        var place = CaseBoard.Places().LastOrDefault();
        // LastOrDefault yields default when no place is listed, so comparing against default
        // detects an empty board.
        string msg = place == default
            ? "Pin a place from the map to the case board first."
            : Warrants.File(place, CaseBoard.GroundsFor(place.Evidence, CaseBoard.PinnedIds()), null);
        SOD.Common.Lib.GameMessage.Broadcast(msg, InterfaceController.GameMessageType.DialogMessage, InterfaceControls.Icon.Search);
    }
}
