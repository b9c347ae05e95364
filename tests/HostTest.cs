// The base of every test: the plug-in loaded once per process (Host.Start), a new game for each
// test (xunit makes the test class anew for each test, so the constructor runs each time).
using System.Collections.Generic;
using System.Linq;
using Example;
using SOD.Common.Lib;

namespace DetectiveRoutine.Tests
{
    public abstract class HostTest
    {
        protected HostTest(int seed = 1)
        {
            Host.Start(quiet: true);
            Player = Host.NewGame(seed);
        }

        protected Player Player { get; }

        /// <summary>
        /// Chooses a registered line with a citizen as the player does: only when the game's own
        /// check offers it, then through DialogController.ExecuteDialog. Returns what was said and
        /// shown meanwhile, or null when the line is not on offer.
        /// </summary>
        protected static List<string> Say(string line, Citizen to)
        {
            var preset = Dialogs.KnownModDialogs.First(d => d.Name == line).Preset;
            var dialog = DialogController.Instance;
            if (!dialog.TestSpecialCaseAvailability(preset, to, null)) return null;
            var shown = InterfaceController.Instance.notifications;
            int before = shown.Count;
            dialog.ExecuteDialog(new EvidenceWitness.DialogOption { preset = preset }, to.interactable, null,
                Player.Instance, DialogController.ForceSuccess.none);
            return shown.Skip(before).Select(m => m.message).ToList();
        }
    }
}
