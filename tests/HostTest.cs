// The base of every test: the plug-in loaded once per process (Host.Start), a new game for each
// test (xunit makes the test class anew for each test, so the constructor runs each time), and
// the helpers that several test files use.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using CitizenContact;
using DetectiveRoutine.Model;
using Example;
using SOD.Common.Lib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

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

        // ---------------------------------------------------------------- the first division

        protected static Company Division => City.Divisions[0];
        protected static NewAddress Office => Division.address;
        protected static Human Captain => Division.director;
        protected static Telephone HomePhone => City.PlayerHome.telephones[0];

        // ---------------------------------------------------------------- settings and time

        /// <summary>Runs the test with settings changed, restoring them after.</summary>
        protected static void With(Action test, params (ConfigEntryBase Entry, object Value)[] settings)
        {
            var before = settings.Select(s => s.Entry.BoxedValue).ToArray();
            try
            {
                foreach (var (entry, value) in settings) entry.BoxedValue = value;
                test();
            }
            finally
            {
                for (int i = 0; i < settings.Length; i++) settings[i].Entry.BoxedValue = before[i];
            }
        }

        /// <summary>Runs the game until the clock reads the game time given; what reaches the player meanwhile goes to reached.</summary>
        protected static void RunTo(float time, Action<string> reached = null) => Host.Run(time - SessionData.Instance.gameTime, reached);

        /// <summary>Runs the game for the hours given: what reached the player meanwhile.</summary>
        protected static List<string> Run(float hours)
        {
            var got = new List<string>();
            Host.Run(hours, got.Add);
            return got;
        }

        // ---------------------------------------------------------------- what the player got

        protected static List<string> Notes() => InterfaceController.Instance.notifications.Select(n => n.message).ToList();

        /// <summary>The vmails to the player.</summary>
        protected static List<Vmail.Mail> Mails() => Vmail.Inbox.Where(m => m.ToId == Player.Instance.humanID).ToList();

        protected static List<Vmail.Mail> Mail(string label) => Vmail.Inbox.Where(m => m.Label == label).ToList();

        // ---------------------------------------------------------------- the case board

        /// <summary>The player on the force and a murder case on the board, active, with the things given pinned to it.</summary>
        protected static Case Board(params Evidence[] pinned)
        {
            Employment.Join(Office);
            var c = new Case("The case", Case.CaseType.Murder, Case.CaseStatus.handInCollected);
            c.resolveQuestions.Add(new Case.ResolveQuestion { name = "What is the full name of the killer?", inputType = Case.InputType.NPCName });
            c.resolveQuestions.Add(new Case.ResolveQuestion { name = "Arrest the killer", inputType = Case.InputType.Arrest });
            var panel = CasePanelController.Instance;
            panel.activeCases.Add(c);
            panel.SetActiveCase(c);
            foreach (var e in pinned)
                panel.PinToCasePanel(c, e, new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>(), false, Vector2.zero, false);
            return c;
        }

        /// <summary>A murder case of that name on the board, active.</summary>
        protected static Case OpenCase(string name)
        {
            var c = new Case(name, Case.CaseType.Murder, Case.CaseStatus.handInCollected);
            CasePanelController.Instance.activeCases.Add(c);
            CasePanelController.Instance.SetActiveCase(c);
            return c;
        }

        // ---------------------------------------------------------------- the crunchers

        /// <summary>The first cruncher in the office.</summary>
        protected static ComputerController Cruncher(NewAddress office) => UnityEngine.Object.FindObjectsOfType<ComputerController>()
            .First(c => c.ic?.interactable?.node?.gameLocation == office);

        /// <summary>The player walks to their desk in the office and sits at its cruncher.</summary>
        protected static ComputerController SitAtCruncher()
        {
            var player = Player.Instance;
            var cruncher = UnityEngine.Object.FindObjectsOfType<ComputerController>().First(c => c.ic.interactable.furnitureParent?.id == Employment.DeskId);
            player.Teleport(cruncher.ic.interactable.node, null, true, true, true);
            player.transform.position = cruncher.ic.interactable.wPos;
            player.OnGameLocationChange();
            cruncher.playerControlled = true;
            player.computerInteractable = cruncher.ic.interactable;
            return cruncher;
        }

        /// <summary>Opens the app from the cruncher's desktop, as the game does, and lets it lay out.</summary>
        protected static void Open(ComputerController cruncher, string app)
        {
            cruncher.OpenApp(cruncher.ic.interactable.preset.additionalApps.ToArray().First(a => a.name == app));
            Frame();
            Frame();
        }

        /// <summary>Presses the button (or report sheet) on screen that shows the label, else one whose label starts with it.</summary>
        protected static void Click(ComputerController cruncher, string label)
        {
            var buttons = cruncher.currentAppContent.GetComponentsInChildren<Button>(false);
            bool Reads(Button b, Func<string, bool> fits) => b.GetComponentsInChildren<TextMeshProUGUI>(true).Any(t => fits(t.text));
            (buttons.FirstOrDefault(b => Reads(b, t => t == label)) ?? buttons.First(b => Reads(b, t => t.StartsWith(label))))
                .onClick.Invoke();
            Frame();
        }

        /// <summary>Every text the app shows now.</summary>
        protected static string Screen(ComputerController cruncher)
            => string.Join("\n", cruncher.currentAppContent.GetComponentsInChildren<TextMeshProUGUI>(true)
                .Where(t => t.gameObject.activeInHierarchy && t.gameObject.name != "Measure").Select(t => t.text));

        protected static void Frame() => Frames.Run(1, Host.FrameSeconds);

        /// <summary>
        /// Up for two days and worn out (Creature Discomforts has them falling asleep within
        /// minutes), the player sits down to write a case report.
        /// </summary>
        protected static ComputerController WriteTired()
        {
            CreatureDiscomforts.SleepHook.HoursAwake = 40f;
            Player.Instance.energy = 0.1f;
            OpenCase("The Main Street murder").Resolve();
            var cruncher = SitAtCruncher();
            Open(cruncher, "Reports");
            Click(cruncher, "Case report: The Main Street murder");
            Click(cruncher, "Write");
            return cruncher;
        }

        protected static void Rested() => CreatureDiscomforts.SleepHook.HoursAwake = 0f;
    }
}
