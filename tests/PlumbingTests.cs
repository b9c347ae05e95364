// The debug keys, the quick-menu hook, debug logging and the surveys, saving and
// loading, the settings, the heartbeat and the dialog plumbing. Keys are
// pressed through the Input stand-in and read by the heartbeat's next frame; saves go through
// SOD.Common's save-game events as the game raises them.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DetectiveRoutine.Model;
using Example;
using SOD.Common.Lib;
using UnityEngine;
using Xunit;

namespace DetectiveRoutine.Tests
{
    public class PlumbingTests : HostTest
    {
        private readonly int _logMark = Host.Log.Count;

        /// <summary>The key goes down for one frame of the heartbeat, Shift held with it if asked.</summary>
        private static void Press(KeyCode key, bool shift = false)
        {
            if (shift) Input.Hold(KeyCode.LeftShift);
            Input.Press(key);
            Frames.Run(1, Host.FrameSeconds);
            Input.Release(KeyCode.LeftShift);
        }

        /// <summary>What the plug-in logged in this test.</summary>
        private List<string> Logged() => Host.Log.Skip(_logMark).Select(e => e.Data as string ?? "").ToList();

        /// <summary>
        /// Takes the errors a test provoked on purpose off the host's record, so that tests which
        /// look for errors anywhere in the process (StartTests) don't count them.
        /// </summary>
        private static void Expected(string start) =>
            Host.Log.RemoveAll(e => e.Level == BepInEx.Logging.LogLevel.Error && (e.Data as string ?? "").StartsWith(start));

        // ------------------------------------------------------------------ the debug keys

        [Fact]
        public void KeysSurveyTheBoardFileAndGrantAWarrantAddAReportAndSurveyTheBuilding() => With(() =>
        {
            var home = City.Divisions[1].director.home;
            Board(home.evidenceEntry);

            Press(KeyCode.F5);
            Assert.Contains("[board] 1 items pinned, 1 of them are places", Logged());
            Assert.Contains(Logged(), l => l.StartsWith($"[board]   {home.name} (address {home.id}, lobby False): "));

            Press(KeyCode.F6);
            Assert.Matches($"^Search warrant for {home.name} filed: about \\d+h of review.", Notes().Last(n => n.StartsWith("Search warrant")));

            // With Shift the grant key decides the transfer request instead, and the warrant waits.
            Assert.NotNull(Say("dr_phone_transfer", (Citizen)Captain));
            Reports.Write(Reports.Pending.Single(r => r.Kind == Reports.Kind.Transfer), 10f);
            var to = Transfer.Current.ToName;
            Press(KeyCode.G, shift: true);
            Assert.Equal(to, Employment.Division.name);
            Assert.Contains(Mails(), m => m.Label == "memo 'Transfer'");
            Assert.DoesNotContain(Notes(), n => n.Contains("granted"));

            Press(KeyCode.G);
            Assert.Contains($"Search warrant for {home.name} granted. Valid for 24 hours.", Notes());

            Press(KeyCode.R);
            Assert.Equal("Report due: Test report 8.0.", Notes().Last(n => n.StartsWith("Report due:")));

            Press(KeyCode.F3);
            Assert.Contains(Logged(), l => l.StartsWith($"[building] {City.PlayerHome.building.name}: "));
            Assert.Contains(Logged(), l => l.StartsWith($"[furniture] {City.PlayerHome.name} ["));
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.DebugKeys, true), (Plugin.Cfg.GrantKey, KeyCode.G), (Plugin.Cfg.ReportKey, KeyCode.R));

        // The arrest grant key, and ArrestTestArmed (with DebugKeys).
        [Fact]
        public void TheArrestGrantKeySendsTheTeamNowAndArrestTestArmedArmsTheSuspect() => With(() =>
        {
            var suspect = CityData.Instance.citizenDirectory.ToArray().First(c => !c.isEnforcer && c.job?.employer != null && c.home != null);
            var name = suspect.GetCitizenName();
            Board(suspect.evidenceEntry).resolveQuestions[0].input = name;
            Reports.ExpectArrest(CaseBoard.SuspectFor(suspect), 1, Office);
            Reports.Write(Reports.Pending.Single(r => r.Kind == Reports.Kind.Arrest), 10f);
            Assert.Contains(Notes(), n => n.StartsWith($"Arrest warrant for {name} filed: about "));

            Press(KeyCode.A);
            Assert.StartsWith($"Arrest warrant for {name} granted. Team dispatched: ", Notes().Last(n => n.StartsWith("Arrest warrant for")));
            suspect.currentGameLocation = suspect.home;
            suspect.currentBuilding = suspect.home.building;
            suspect.currentRoom = suspect.home.rooms[0];
            float until = SessionData.Instance.gameTime + 6f;
            while (!Notes().Any(n => n.StartsWith($"The arrest of {name} failed")) && SessionData.Instance.gameTime < until) Host.Run(0.25f);
            // Not the killer and left at Unarmed, yet the team meets an armed suspect.
            Assert.Contains($"The arrest of {name} failed: the suspect was armed.", Notes());
            Assert.Contains(Mails(), m => m.Sections[0] == "FAILED ARREST");
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.DebugKeys, true), (Plugin.Cfg.ArrestGrantKey, KeyCode.A), (Plugin.Cfg.ArrestTestArmed, true),
           (Plugin.Cfg.ArrestInjuryChance, 1f), (Plugin.Cfg.ArrestSecondInjuryChance, 0f), (Plugin.Cfg.ArrestFailChance, 1f));

        // Shift with the phone test key, the call-out key, the killer's name and
        // the division cases.
        [Fact]
        public void KeysRingTheCaptainCallOutNameTheKillerAndRollTheCases() => With(() =>
        {
            Employment.Join(Office);
            Press(KeyCode.P, shift: true);                  // no murder yet: a line check
            Assert.Equal(TelephoneController.CallState.ringing, HomePhone.activeCall.state);
            HomePhone.SetTelephoneAnswered(Player.Instance);
            Host.Run(0.02f);
            Assert.Contains($"{Captain.GetCitizenName()}: Just checking this line works, detective. Carry on.", Notes());
            TelephoneController.Instance.EndCall(Player.Instance.activeCall);

            var victim = CityData.Instance.citizenDirectory.ToArray().First(c => !c.isEnforcer && c.home != null && c.home != City.PlayerHome);
            var killer = CityData.Instance.citizenDirectory.ToArray().First(c => !c.isEnforcer && c.home != null && c != victim);
            victim.isDead = true;
            MurderController.Instance.currentMurderer = killer;
            MurderController.Instance.inactiveMurders.Add(new MurderController.Murder
                { murderID = 7, victim = victim, murderer = killer, location = victim.home, state = MurderController.MurderState.done });
            Press(KeyCode.C);
            Assert.Contains(Logged(), l => l.StartsWith($"[callout] called out to {victim.home.name} (murder 7), be there by ") && l.EndsWith(" [debug]"));
            Assert.Equal(TelephoneController.CallState.ringing, HomePhone.activeCall.state);

            Press(KeyCode.K);
            Assert.Contains($"The killer is {killer.GetCitizenName()}, living at {killer.home.name}.", Notes());
            Press(KeyCode.X);
            Assert.Matches("^Division cases: \\d+ open. Rolled and written to the log.$", Notes().Last(n => n.StartsWith("Division cases:")));
            Assert.Contains(Logged(), l => l.StartsWith("[cases] debug: "));
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.DebugKeys, true), (Plugin.Cfg.PhoneTestKey, KeyCode.P), (Plugin.Cfg.CallOutKey, KeyCode.C),
           (Plugin.Cfg.KillerNameKey, KeyCode.K), (Plugin.Cfg.CasesKey, KeyCode.X));

        // A harmless mistake: F6 with no place pinned says what to do; and without
        // DebugKeys no key does anything.
        [Fact]
        public void KeysAreDeadWithoutDebugKeysAndF6AsksForAPinnedPlace() => With(() =>
        {
            Employment.Join(Office);
            foreach (var key in new[] { KeyCode.F5, KeyCode.F6, KeyCode.F3, KeyCode.R }) Press(key);
            Assert.DoesNotContain(Notes(), n => n.StartsWith("Report due: Test report") || n.StartsWith("Pin a place"));
            Assert.DoesNotContain(Logged(), l => l.StartsWith("[board]") || l.StartsWith("[building]"));

            Plugin.Cfg.DebugKeys.Value = true;
            Press(KeyCode.F6);
            Assert.Contains("Pin a place from the map to the case board first.", Notes());
            Assert.Null(Warrants.Current);
        }, (Plugin.Cfg.DebugKeys, false), (Plugin.Cfg.ReportKey, KeyCode.R));

        // ------------------------------------------------------------------ the quick menu

        // Nothing consumes the quick-menu entries (no menu is added for them); the test stands in
        // for one: every entry has its own id, shows its label only with DebugKeys, and runs.
        [Fact]
        public void TheQuickMenuEntriesNameActionsThatRun() => With(() =>
        {
            Employment.Join(Office);
            var hook = typeof(Plugin).Assembly.GetType("DetectiveRoutine.QuickMenuHook", true);
            var entries = ((IEnumerable<(string Id, Func<string> Label, Action Run)>)hook.GetMethod("Entries").Invoke(null, null)).ToList();
            Assert.Equal(17, entries.Count);
            Assert.Equal(17, entries.Select(e => e.Id).Distinct().Count());
            Assert.All(entries, e => Assert.StartsWith("dr.", e.Id));
            Assert.All(entries, e => Assert.Null(e.Label()));

            Plugin.Cfg.DebugKeys.Value = true;
            Assert.All(entries, e => Assert.StartsWith("DR: ", e.Label()));
            foreach (var e in entries) e.Run();
            Host.Run(0.1f);
            Assert.Contains(Notes(), n => n.StartsWith("Division cases: "));
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.DebugKeys, false));

        // ------------------------------------------------------------------ debug logging

        // With DebugLogging on: the cruncher survey when the main menu comes up, the division
        // survey when a new city is ready, and each kind of premises the player walks into.
        [Fact]
        public void DebugLoggingSurveysTheCrunchersTheDivisionsAndThePremisesEntered() => With(() =>
        {
            static bool Presets(string l) => System.Text.RegularExpressions.Regex.IsMatch(l, "^\\[cruncher\\] \\d+ app presets$");
            Assert.DoesNotContain(Host.Log, e => Presets(e.Data as string ?? ""));   // off at the first menu
            City.MainMenu();
            Frames.Run(1, Host.FrameSeconds);
            Assert.Contains(Logged(), Presets);
            Assert.Contains(Logged(), l => l.StartsWith("[cruncher]   Warrants: "));

            Host.NewGame();
            Assert.Contains("[staff] after new game: 3 divisions (rosters of new cities follow population and desks)", Logged());
            Assert.Contains(Logged(), l => l.StartsWith($"[staff] {City.Divisions[0].name} #"));

            var player = Player.Instance;
            player.Teleport(player.FindSafeTeleport(Office, false, true), null, true, true, true);
            player.OnGameLocationChange();
            // Each kind of premises is logged once per process, so an earlier visit may have logged it.
            Assert.Contains(Host.Log, e => (e.Data as string ?? "").EndsWith(" (EnforcerOffice), enforcer premises"));
            Assert.Empty(Host.Errors(true));
        }, (Plugin.Cfg.DebugLogging, true));

        // ------------------------------------------------------------------ saving and loading

        private static string SaveFile(string save) => System.IO.Path.Combine(SaveGame.SaveFolder, save, "detectiveroutine.json");

        [Fact]
        public void ASaveKeepsTheCareerInItsOwnFileAndALoadBringsItBack()
        {
            Employment.Join(Office);
            Assert.Contains(Say("dr_phone_extra_shift", (Citizen)Captain), s => s.Contains("I can use you on"));
            Host.Run(0.5f);
            var division = Employment.Division.name;
            var shifts = Shifts.All.Select(s => (s.Start, s.End, s.Extra)).ToList();

            SaveGame.Save("first");
            string saved = System.IO.File.ReadAllText(SaveFile("first"));
            SaveGame.Save("second");
            SaveGame.NewGame();
            Assert.False(Employment.Employed);
            Assert.Empty(Shifts.All);

            SaveGame.Load("first");
            Assert.Equal(division, Employment.Division.name);
            Assert.Equal(shifts, Shifts.All.Select(s => (s.Start, s.End, s.Extra)).ToList());
            SaveGame.Save("again");
            Assert.Equal(saved, System.IO.File.ReadAllText(SaveFile("again")));

            SaveGame.Delete("second");
            Assert.False(System.IO.File.Exists(SaveFile("second")));
            Assert.True(System.IO.File.Exists(SaveFile("first")));
            foreach (var save in new[] { "first", "again" }) SaveGame.Delete(save);
            Assert.Empty(Host.Errors(true));
        }

        // A save the plug-in has no file for (made before it was installed), or whose file cannot
        // be read, loads with the career at its start.
        [Fact]
        public void ASaveWithoutOurFileOrWithAnUnreadableOneLoadsClean()
        {
            Employment.Join(Office);
            SaveGame.Save("broken");
            System.IO.File.WriteAllText(SaveFile("broken"), "{ not json");
            SaveGame.Load("broken");
            Assert.Contains(Logged(), l => l.StartsWith("[warrant] unreadable save data, starting clean: "));
            Expected("[warrant] unreadable save data");
            Assert.False(Employment.Employed);

            Employment.Join(Office);
            System.IO.File.Delete(SaveFile("broken"));
            SaveGame.Load("broken");
            Assert.False(Employment.Employed);
            SaveGame.Delete("broken");
        }

        // ------------------------------------------------------------------ after a load

        // After a load: a call-out that was still ringing comes as the captain's memo, desks held
        // by someone no longer on a division's staff are cleared, and the player keeps their desk.
        // The ringing phone, now unknown to the plug-in, still gets the captain's call-out when
        // picked up (CaptainCalls.Register's lost-call answer).
        [Fact]
        public void AfterALoadTheRingingCallOutIsAMemoStaleDesksAreClearedAndYourDeskIsKept()
        {
            Host.Run(12f);                                   // Monday 8 pm: no shift for hours
            Employment.Join(Office);
            int desk = Employment.DeskId;
            var victim = CityData.Instance.citizenDirectory.ToArray().First(c => !c.isEnforcer && c.home != null && c.home != City.PlayerHome);
            victim.isDead = true;
            victim.death = new Human.Death { discoveredAt = SessionData.Instance.gameTime };
            MurderController.Instance.activeMurders.Add(new MurderController.Murder
                { murderID = 1, victim = victim, location = victim.home, state = MurderController.MurderState.done });
            GameplayController.Instance.NewMurderCaseNotify(victim.home);
            Host.Run(0.02f);
            Assert.Equal(TelephoneController.CallState.ringing, HomePhone.activeCall.state);
            Assert.Empty(Mails().Where(m => m.Label == "memo 'Call-out'"));

            // An officer of another division leaves the force; his desk stays his.
            var other = City.Divisions[1];
            var leaver = other.companyRoster.ToArray().First(j => !j.isOwner && j.employee != null);
            int free = Desks.Free(other.address).Count;
            leaver.employee = null;

            SaveGame.Save("ringing");
            SaveGame.Load("ringing");
            Assert.Contains(Mails(), m => m.Label == "memo 'Call-out'" && m.Sections.Any(s => s.Contains("we have a body at") && s.Contains(victim.home.name)));
            Assert.Equal(free + 1, Desks.Free(other.address).Count);
            Assert.Equal(desk, Employment.DeskId);

            HomePhone.SetTelephoneAnswered(Player.Instance);
            Host.Run(0.02f);
            Assert.Contains(Notes(), n => n.StartsWith($"{Captain.GetCitizenName()}: ") && n.Contains($"We have a body at {victim.home.name}"));
            Assert.Contains($"[phone] you picked up a call the mod had lost track of: told you about {victim.home.name}", Logged());
            SaveGame.Delete("ringing");
            Assert.Empty(Host.Errors(true));
        }

        // ------------------------------------------------------------------ the settings

        /// <summary>Every setting the plug-in bound.</summary>
        private static List<ConfigEntryBase> Entries(Settings settings) =>
            typeof(Settings).GetFields().Select(f => f.GetValue(settings)).OfType<ConfigEntryBase>().ToList();

        /// <summary>The lines of a .cfg file under each section, by key.</summary>
        private static Dictionary<(string Section, string Key), (string Default, string Value)> Read(string path)
        {
            var found = new Dictionary<(string, string), (string, string)>();
            string section = "", fallback = null;
            foreach (var line in System.IO.File.ReadAllLines(path))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.StartsWith("# Default value: ")) fallback = line.Substring("# Default value: ".Length);
                else if (line.Contains(" = ")) found[(section, line.Substring(0, line.IndexOf(" = ")))] = (fallback, line.Substring(line.IndexOf(" = ") + 3));
            }
            return found;
        }

        [Fact]
        public void TheCfgHasEveryKeyAndDefaultFromTheFirstStartKeepsStoredValuesAndClampsRanges()
        {
            // The plug-in's own file, written when it first started: every key with its default.
            var path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "melvaro.detectiveroutine.cfg");
            var file = Read(path);
            var bound = Entries(Plugin.Cfg);
            Assert.True(bound.Count >= 110, $"{bound.Count} settings");
            foreach (var e in bound)
            {
                Assert.True(file.TryGetValue((e.Definition.Section, e.Definition.Key), out var line), $"{e.Definition} not in the file");
                Assert.Equal(e.DefaultValue switch
                {
                    bool b => b ? "true" : "false",
                    IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                    var v => v.ToString(),
                }, line.Default);
            }
            Assert.Equal(("false", "false"), file[("Debug", "DebugKeys")]);
            Assert.Equal(("F5", "F5"), file[("Debug", "BoardKey")]);
            Assert.Equal(("15", "15"), file[("Prints", "MaxListed")]);

            // The next start reads the file back: a value the player stored is kept, one out of
            // its range is brought into it, and the rest stay at their defaults.
            var next = System.IO.Path.Combine(Host.Folder, "next-start.cfg");
            var text = System.IO.File.ReadAllText(path)
                .Replace("ShiftStart = 9", "ShiftStart = 7.5").Replace("DozeSlowdown = 4", "DozeSlowdown = 50")
                .Replace("\nMaxActive = 1", "\nMaxActive = 5").Replace("Smoothing = 0.5", "Smoothing = 0.01");
            System.IO.File.WriteAllText(next, text);
            var settings = new Settings(new ConfigFile(next, false));
            Assert.Equal(7.5f, settings.ShiftStart.Value);
            Assert.Equal(20f, settings.DozeSlowdown.Value);
            Assert.Equal(2, settings.TasksMaxActive.Value);
            Assert.Equal(0.1f, settings.RatingsSmoothing.Value);
            Assert.Equal(17f, settings.ShiftEnd.Value);
            Assert.Contains("ShiftStart = 7.5", System.IO.File.ReadAllText(next));
            System.IO.File.Delete(next);
        }

        // ------------------------------------------------------------------ the heartbeat

        private static bool Fails() => throw new InvalidOperationException("the tick failed");

        // A failing tick is logged and the heartbeat goes on: the tape check's failure once, the
        // frame's ticks running all the same; any other tick's failure each frame it recurs, the
        // ticks before it still running (the shift reminder), and everything runs again once it
        // stops failing.
        [Fact]
        public void AFailingTickIsLoggedAndTheHeartbeatGoesOn()
        {
            Employment.Join(Office);
            var harmony = new HarmonyLib.Harmony("tests.faults");
            var fails = new HarmonyLib.HarmonyMethod(typeof(PlumbingTests).GetMethod(nameof(Fails), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
            try
            {
                harmony.Patch(HarmonyLib.AccessTools.Method(typeof(CaptainCalls), nameof(CaptainCalls.Tick)), prefix: fails);
                int frame = Time.frameCount;
                Host.Run(0.4f);
                Assert.Equal(Time.frameCount - frame, Logged().Count(l => l.StartsWith("[heartbeat] System.InvalidOperationException: the tick failed")));
                Assert.Contains("Your shift starts at 9:00 am. Sign in at a division cruncher.", Notes());
                harmony.UnpatchAll("tests.faults");

                harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Effects.TapeTalk), nameof(Effects.TapeTalk.Tick)), prefix: fails);
                int failed = Logged().Count(l => l.StartsWith("[heartbeat]"));
                Host.Run(0.2f);
                Assert.Single(Host.Log, e => (e.Data as string ?? "").StartsWith("[tape] look check: "));
                Assert.Contains(Host.Log, e => (e.Data as string) == "[tape] look check: the tick failed");
                Assert.Equal(failed, Logged().Count(l => l.StartsWith("[heartbeat]")));
            }
            finally
            {
                harmony.UnpatchAll("tests.faults");
                Expected("[heartbeat] System.InvalidOperationException: the tick failed");
            }
            int logged = Host.Log.Count;
            Host.Run(0.2f);
            Assert.DoesNotContain(Host.Log.Skip(logged), e => (e.Data as string ?? "").StartsWith("[heartbeat]") || (e.Data as string ?? "").StartsWith("[tape]"));
            Assert.DoesNotContain(Frames.Errors, e => e.Message == "the tick failed");   // none got past the heartbeat
        }

        // ------------------------------------------------------------------ the dialog plumbing

        // Goodbye is listed after every line (GoodbyeLast), the lines are kept from asset
        // unloading (DialogKeepAlive), a line destroyed before the game's dialog controller starts
        // is dropped while the rest work on, and the game asking about a destroyed line is
        // reported once (DeadPresetProbe). The captain's phone greeting line (CaptainCalls.Register)
        // is never offered; its greeting and lost-call answer are heard in the debug-key and
        // after-a-load tests above.
        [Fact]
        public void GoodbyeComesLastTheLinesAreKeptAndADestroyedLineIsDroppedAndReportedOnce()
        {
            Employment.Join(Office);
            var captain = (Citizen)Captain;
            var lines = Dialogs.KnownModDialogs.Where(d => d.Name.StartsWith("dr_")).ToList();
            captain.interactable.AddDialogOption(Evidence.DataKey.name, City.Assets.Goodbye);
            foreach (var line in lines) captain.interactable.AddDialogOption(line.Preset.tiedToKey, line.Preset);
            ActionController.Instance.TalkTo(captain.interactable, captain.interactable.node, Player);
            InteractionController.Instance.RefreshDialogOptions();
            var menu = DialogUIRework.DialogUIReworkPlugin.TabbedDialogUI.OptionsIn("All");
            Assert.True(menu.Count > 3, $"{menu.Count} options");
            Assert.Same(City.Assets.Goodbye, menu.Last().preset);
            Assert.All(lines, l => Assert.True((l.Preset.hideFlags & HideFlags.DontUnloadUnusedAsset) != 0, l.Name));
            Assert.Null(Say("dr_phone_line_greeting", captain));

            var gone = Dialogs.Builder("tests_gone").SetText("Gone.").CreateAndRegister();
            var pointer = gone.Preset.Pointer;
            UnityEngine.Object.Destroy(gone.Preset);
            for (int i = 0; i < 2; i++) DialogController.Instance.TestSpecialCaseAvailability(gone.Preset, captain, null);
            Assert.Single(Logged(), $"[dialog] a destroyed dialog preset is still offered (not ours, {pointer})");

            DialogController.Instance.Start();               // the game's dialog controller starts again (a game loads)
            Assert.Contains("[dialog] 1 mod dialog line(s) were destroyed before the game loaded; dropped them so the rest still work", Logged());
            Assert.DoesNotContain(gone, Dialogs.KnownModDialogs);
            Assert.Contains(Say("dr_phone_extra_shift", captain), s => s.Contains("I can use you on"));
        }
    }
}
