/*
 * Runs every frame once a game has started: while the debug-key flag is set, key presses trigger
 * surveys, warrant and arrest grants, test reports and test calls, and then each model's Tick runs
 * in a fixed order, some of them taking the current game time. An exception in any tick ends the
 * rest of that frame's work and is logged each time, while a TapeTalk failure is caught on its own
 * and warned about once.
 */
using System.Linq;
using UnityEngine;
using DetectiveRoutine.Model;
using DetectiveRoutine.Survey;

namespace DetectiveRoutine.Effects;

/// <summary>Per-frame driver once a game has started: the debug keys when they are enabled, then every model tick.</summary>
public class Heartbeat : MonoBehaviour
{
    /// <summary>
    /// Static and never reset, so only the first TapeTalk failure of the process is logged; later
    /// ones pass silently.
    /// </summary>
    static bool _tapeFailed;

    public Heartbeat(System.IntPtr ptr) : base(ptr) { }

    void Update()
    {
        try
        {
            if (SessionData.Instance == null || !SessionData.Instance.startedGame) return;
            // the debug keys below are held behind one config flag
            if (Plugin.Cfg.DebugKeys.Value)
            {
                if (Input.GetKeyDown(Plugin.Cfg.BoardKey.Value)) SurveyBoard();
                if (Input.GetKeyDown(Plugin.Cfg.WarrantKey.Value)) FileForLastPlace();
                var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                if (Input.GetKeyDown(Plugin.Cfg.GrantKey.Value))
                {
                    // Holding either Shift turns the grant key into an immediate transfer decision
                    // instead of a warrant grant.
                    if (shift) Model.Transfer.DecideNow();
                    else GrantForLastPlace();
                }
                if (Input.GetKeyDown(Plugin.Cfg.ArrestGrantKey.Value)) Model.Arrests.GrantNow();
                // The third argument is the report's key, as the case id is for case reports; at
                // game time 12.5 this queues "Test report 12.5" under -12.5.
                if (Input.GetKeyDown(Plugin.Cfg.ReportKey.Value))
                    Model.Reports.Expect(Model.Reports.Kind.Shift, $"Test report {SessionData.Instance.gameTime:F1}", -SessionData.Instance.gameTime);
                if (Input.GetKeyDown(Plugin.Cfg.BuildingKey.Value))
                {
                    BuildingSurvey.Run();
                    FurnitureSurvey.Run();
                }
                // With Shift held this key goes to the captain call test, and the else keeps the
                // call-out test from also firing on the same press.
                if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && Input.GetKeyDown(Plugin.Cfg.PhoneTestKey.Value))
                    CaptainCalls.Debug();
                else if (Input.GetKeyDown(Plugin.Cfg.CallOutKey.Value))
                    Model.CallOuts.Debug(false);
            }
            // Ticks run even when debug keys are off; a throw here skips every later tick until
            // the next frame.
            Warrants.Tick();
            Arrests.Tick();
            SickLeave.Tick();
            Hospital.Tick();
            Employment.Tick();
            Shifts.Tick();
            Payroll.Tick();
            Discipline.Tick();
            Reports.Tick(SessionData.Instance.gameTime);
            PrintSearch.Tick(SessionData.Instance.gameTime);
            CallOuts.Tick(SessionData.Instance.gameTime);
            Impatience.Tick();
            PhoneBook.Tick();
            CaptainCalls.Tick();
            try { TapeTalk.Tick(); }
            catch (System.Exception te) { if (!_tapeFailed) Plugin.Log.LogWarning($"[tape] look check: {te.Message}"); _tapeFailed = true; }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[heartbeat] {e}");
        }
    }

    static void SurveyBoard()
    {
        // what the pins imply about each pinned place, in the same read the warrant uses
        var pinned = CaseBoard.PinnedIds();
        var places = CaseBoard.Places();
        Plugin.Log.LogInfo($"[board] {pinned.Count} items pinned, {places.Count} of them are places");
        foreach (var place in places)
        {
            // The grounds count drives both the review hours and the chance shown, the same
            // numbers a filed warrant would use.
            var grounds = CaseBoard.GroundsFor(place.Evidence, pinned);
            Plugin.Log.LogInfo($"[board]   {place.Address.name} (address {place.Address.id}, lobby {place.Address.isLobbyAddress}): {grounds.Count} grounds, review {Warrants.ReviewHours(grounds.Count):F1}h, chance {Warrants.Chance(grounds.Count):P0}");
            foreach (var g in grounds)
                Plugin.Log.LogInfo($"[board]     - {g.Name}{(g.Custom ? " [your link: " + (g.Label ?? "no label") + "]" : "")}");
        }
    }

    /// <summary>
    /// With no place pinned, LastOrDefault passes null to GrantNow.
    /// </summary>
    static void GrantForLastPlace() => Warrants.GrantNow(CaseBoard.Places().LastOrDefault());

    static void FileForLastPlace()
    {
        // Only the most recently listed place is filed for, and the outcome appears as a dialog
        // message.
        var place = CaseBoard.Places().LastOrDefault();
        var msg = place == null
            ? "Pin a place from the map to the case board first."
            : Warrants.File(place, CaseBoard.GroundsFor(place.Evidence, CaseBoard.PinnedIds()), null);
        SOD.Common.Lib.GameMessage.Broadcast(msg, InterfaceController.GameMessageType.DialogMessage, InterfaceControls.Icon.Search);
    }
}
