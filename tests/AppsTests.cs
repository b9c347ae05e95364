// The division apps and forensics. An app is opened as the game opens it
// (the computer's OpenApp, which runs the app content's Setup) and used by pressing its keys and
// buttons; what it shows is read off its texts.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using DetectiveRoutine.Model;
using Example;
using LoopsAndWhorls;
using TMPro;
using UnityEngine;
using Xunit;

namespace DetectiveRoutine.Tests
{
    public class AppsTests : HostTest
    {
        private readonly List<string> _got = new();

        // ---------------------------------------------------------------- the division apps

        [Fact]
        public void TheDivisionAppsAreOnOfficeCrunchersLabelledWithIconsInBothLooksAndKeepTheirTyping()
        {
            Employment.Join(Office);
            var pc = SitAt(Player);
            pc.OpenApp(City.Assets.Desktop);
            var icons = pc.currentAppContent.GetComponent<DesktopApp>().spawnedIcons.ToArray();
            Assert.Equal(new[] { "GovDatabase", "Warrant Requests", "Reports Due", "Forensics", "Duty Roster", "EmployeeDatabase" },
                icons.Select(i => i.iconText.text));
            // Each the icon set for it, the two databases restyled too (RestyleVanillaIcons).
            Assert.Equal(new[] { "GovDatabase", "Warrants", "Reports", "Prints", "Roster", "Employee" }.Select(a => "DetectiveRoutine_icon_" + a),
                icons.Select(i => i.app.desktopIcon?.name));

            foreach (bool retro in new[] { true, false })
            {
                Plugin.Cfg.RetroLook.Value = retro;
                try
                {
                    foreach (var (app, title) in new[] { ("Warrants", "Warrant Requests"), ("Reports", "Reports Due"),
                                 ("Prints", "Print Search"), ("Roster", "Duty Roster") })
                    {
                        Open(pc, app);
                        Assert.Contains(title, ScreenTexts(pc));
                    }
                }
                finally { Plugin.Cfg.RetroLook.Value = true; }
            }

            // Keys typed into Forensics are kept from the game until the app is left.
            Open(pc, "Prints");
            Type("W3-");
            Assert.Contains(ScreenTexts(pc), t => t.Contains("W3 -"));
            Assert.False(InputController.Instance.enableInput);
            Click(pc, "Exit");
            Frames.Run(2);
            Assert.Null(pc.currentAppContent);
            Assert.True(InputController.Instance.enableInput);
            Assert.Empty(Host.Errors(true));
        }

        // Only the player's own login sees the player's lab queue and shifts.
        [Fact]
        public void AnotherLoginSeesNeitherYourLabQueueNorYourShifts()
        {
            Employment.Join(Office);
            var pc = SitAt(Player);
            Open(pc, "Prints");
            Type("W3L1A0T2L4W0W1A2T3L5");
            Click(pc, "Submit");
            Assert.Contains("<b>write it up</b>", ScreenTexts(pc));

            pc.SetLoggedIn(Captain);
            Open(pc, "Prints");
            Assert.Contains($"Logged in as {Captain.GetInitialledName()}. No print searches on this account.", ScreenTexts(pc));
            Assert.DoesNotContain("<b>write it up</b>", ScreenTexts(pc));
            Open(pc, "Roster");
            Assert.DoesNotContain("Your shifts", ScreenTexts(pc));

            pc.SetLoggedIn(Player);
            Open(pc, "Roster");
            Assert.Contains("Your shifts", ScreenTexts(pc));
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- the duty roster

        [Fact]
        public void TheDutyRosterShowsTheOfficersYourCalendarAndTheStandings()
        {
            Employment.Join(Office);
            Host.Run(0.5f);                                      // the division's cases handed out
            var officers = City.Divisions[0].companyRoster.ToArray().Select(j => j.employee)
                .Where(h => h != null && !h.isPlayer && h != Captain).OrderBy(h => h.GetCitizenName()).ToList();
            var suspect = CityData.Instance.citizenDirectory.ToArray().First(c => c.home != null && c.job?.employer == null);
            SickLeave.Start(officers[0], "hurt in a fall");
            Arrests.Load(new Arrests.SavedState                                  // a team brought someone in
            {
                Operations = new List<Arrests.Operation> { new()
                {
                    TargetId = suspect.humanID, TargetName = suspect.GetCitizenName(), State = Arrests.OpState.InCustody,
                    ArrestedAt = SessionData.Instance.gameTime, Deadline = SessionData.Instance.gameTime + 24f,
                    Team = new List<Arrests.Member> { new() { HumanId = officers[1].humanID, Name = officers[1].GetCitizenName(), OwnDivision = true } },
                } },
                Leaves = SickLeave.Save(),
            });

            var pc = SitAt(Player);
            Open(pc, "Roster");
            var screen = ScreenTexts(pc);                        // your calendar leads
            Assert.Contains("Your shifts", screen);
            Assert.Contains("Next: Today, 9:00 am", screen);
            Assert.Contains(screen, t => t.EndsWith(" of 3 on shift"));             // the officers on shift now
            Assert.Contains("Today", screen);
            Assert.Contains("9AM-5PM", screen);
            Assert.Contains("<b>planned</b>", screen);
            Assert.Contains(screen, t => t.StartsWith("<color=#B0182A><b>Sick</b> till "));
            Assert.Contains("<color=#2343A8><b>Arrest team</b></color>", screen);

            Click(pc, officers[0].GetCitizenName());
            Assert.Contains("Hurt: in a fall.", ScreenTexts(pc));
            Click(pc, officers[1].GetCitizenName());
            Assert.Contains(ScreenTexts(pc), t => t.StartsWith("On arrest team:"));
            Assert.Contains($"<color=#2343A8><b>Arrest team</b>, {suspect.GetCitizenName()}, arrested</color>", ScreenTexts(pc));
            Click(pc, Captain.GetCitizenName());
            Assert.Contains(ScreenTexts(pc), t => t.StartsWith("Division cases · ") && !t.EndsWith(" 0 open"));

            Click(pc, "Standings");
            screen = ScreenTexts(pc);
            Assert.Contains("Division standings", screen);
            Assert.Contains(screen, t => t.EndsWith(" of 3 so far this week"));
            Assert.Contains(screen, t => t.EndsWith(". You"));
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- a crowded desktop

        [Fact]
        public void MoreThanEightAppsShareACompactDesktopOfFiveColumns()
        {
            Employment.Join(Office);
            var pc = SitAt(Player);
            pc.OpenApp(City.Assets.Desktop);
            Assert.All(Icons(pc), i => Assert.Equal(Vector3.one, i.rect.localScale));      // six: as the game lays them

            var apps = pc.ic.interactable.preset.additionalApps;
            var more = Enumerable.Range(1, 3).Select(_ => UnityEngine.Object.Instantiate(City.Assets.VMail)).ToList();
            try
            {
                foreach (var app in more) apps.Add(app);
                pc.OpenApp(City.Assets.Desktop);
                var icons = Icons(pc);
                Assert.Equal(9, icons.Count);
                Assert.Equal(new[] { 5, 4 }, icons.GroupBy(i => i.rect.anchoredPosition.y).Select(row => row.Count()));
                Assert.Equal(icons[0].rect.anchoredPosition.x, icons[5].rect.anchoredPosition.x);
                Assert.All(icons, i => Assert.True(i.rect.localScale.x < 1f));
            }
            finally
            {
                foreach (var app in more) { apps.Remove(app); UnityEngine.Object.Destroy(app); }
            }
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- print search

        [Fact]
        public void APrintSearchThroughLoopsAndWhorlsComesBackByVmailWithTheMatch()
        {
            Employment.Join(Office);
            var onFile = CityData.Instance.citizenDirectory.ToArray().Where(c => !c.isPlayer && c.home != null).Take(6).ToList();
            foreach (var c in onFile) PrintsApi.Book(c.humanID);               // Loops & Whorls' own file
            var suspect = onFile[3];
            var print = PrintsApi.FullCode(suspect.humanID).ToCharArray();
            print[3] = print[6] = print[7] = '-';                              // a ridge count and a finger unread

            var pc = SitAt(Player);
            SendToLab(pc, new string(print));
            Assert.Contains(_got, s => s.EndsWith("Write it up in Reports (about 15 min), then the lab needs about 1.5h."));
            Assert.Contains(_got, s => s.Contains("is with the lab. Expect an answer in about 2h."));
            Host.Run(1.6f, _got.Add);

            var mail = Assert.Single(Mails("PRINT SEARCH"));
            Assert.Contains("against 6 records on file. One person on file matches it:", mail);
            Assert.Contains(suspect.GetCitizenName() + "</link>: " + PrintsApi.Format(PrintsApi.FullCode(suspect.humanID), false), mail);
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void APrintSearchThroughPartialPrintsComesBackByVmailWithTheMatch()
        {
            Employment.Join(Office);
            var suspect = CityData.Instance.citizenDirectory.ToArray().Where(c => !c.isPlayer && c.home != null).ElementAt(4);
            var print = partialprints.PartialPrints.GetPrintFull((uint)suspect.humanID).ToCharArray();
            print[2] = print[5] = '-';                                         // two smudged letters
            WithoutLoopsAndWhorls(() =>
            {
                var pc = SitAt(Player);
                SendToLab(pc, new string(print));
                Assert.Contains(_got, s => s.EndsWith("then the lab needs about 3h."));
                Host.Run(3.1f, _got.Add);
            });

            var mail = Assert.Single(Mails("PRINT SEARCH"));
            Assert.Contains($"The lab got back to me on print {new string(print)}. They checked it against the city's records.", mail);
            Assert.Contains(suspect.GetCitizenName() + "</link>: " + partialprints.PartialPrints.GetPrintFull((uint)suspect.humanID), mail);
            Assert.Empty(Host.Errors(true));
        }

        // A print pinned on the case board shows as a chip in Forensics, with its code as Loops &
        // Whorls reads it, and goes out from there.
        [Fact]
        public void APinnedPrintGoesOutFromItsChipUnderLoopsAndWhorls()
        {
            var suspect = CityData.Instance.citizenDirectory.ToArray().Where(c => !c.isPlayer && c.home != null).ElementAt(2);
            PrintsApi.Book(suspect.humanID);
            var found = new EvidenceFingerprint("FP-pinned", "Fingerprint") { writer = suspect };
            Toolbox.Instance.evidenceDictionary[found.evID] = found;
            Board(found);

            SendToLab(SitAt(Player), PrintsApi.PrintCode(found.evID), pinned: true);
            Host.Run(4f, _got.Add);
            Assert.Contains(suspect.GetCitizenName() + "</link>: ", Assert.Single(Mails("PRINT SEARCH")));
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- hurrying the lab

        [Fact]
        public void TheCaptainHurriesTheLabOnYourPrintSearch()
        {
            Employment.Join(Office);
            var pc = SitAt(Player);
            Assert.Null(Say("dr_phone_hurry_lab", (Citizen)Captain));         // nothing at the lab yet
            SendToLab(pc, "W3------------------");                            // nine fingers unread
            Open(pc, "Prints");
            Assert.Contains("about 4h left", ScreenTexts(pc));

            Assert.Contains(Say("dr_phone_hurry_lab", (Citizen)Captain), s => s.Contains(": I'll ask them, but the lab has its own queue. Don't make a habit of it. Expect it around "));
            Open(pc, "Prints");
            Assert.Contains("about 2h left", ScreenTexts(pc));
            Assert.Contains(Say("dr_phone_hurry_lab", (Citizen)Captain), s => s.EndsWith(": I already called them about it once. They're going as fast as they can."));
            Host.Run(1.9f, _got.Add);
            Assert.Single(Mails("PRINT SEARCH"));
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- rules and mistakes

        // A harmless mistake: a print too short for Loops & Whorls is refused with its wording, and
        // nothing is filed; the same print twice is refused too.
        [Fact]
        public void AShortOrRepeatedPrintIsRefusedAndNothingIsFiled()
        {
            Employment.Join(Office);
            var pc = SitAt(Player);
            Open(pc, "Prints");
            Type("W3L1");
            Click(pc, "Submit");
            Assert.Contains("> A print is 10 fingers of two marks each (20); you have 4.", ScreenTexts(pc));
            Assert.Empty(Reports.Pending);

            Type("A0T2L4W0W1A2T3L5");
            Click(pc, "Submit");
            Click(pc, "Submit");
            Assert.Contains("> You've already asked the lab about W3L1A0T2L4W0W1A2T3L5.", ScreenTexts(pc));
            Assert.Single(Reports.Pending);
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>The player sits at the office's first cruncher, logged in on the given account.</summary>
        private static ComputerController SitAt(Human login)
        {
            var pc = Office.GetComponentsInChildren<ComputerController>(true).First();
            Player.Instance.computerInteractable = pc.ic.interactable;
            pc.playerControlled = true;
            pc.SetLoggedIn(login);
            return pc;
        }

        /// <summary>Every text the app shows now, one an item.</summary>
        private static List<string> ScreenTexts(ComputerController pc)
            => pc.currentAppContent.GetComponentsInChildren<TextMeshProUGUI>(false).Select(t => t.text).ToList();

        private static List<ComputerDesktopIcon> Icons(ComputerController pc)
            => pc.currentAppContent.GetComponent<DesktopApp>().spawnedIcons.ToArray().ToList();

        /// <summary>Presses the keys one a frame: letters, digits and '-'.</summary>
        private static void Type(string keys)
        {
            foreach (char c in keys)
            {
                Input.Press(c == '-' ? KeyCode.Minus : char.IsDigit(c) ? KeyCode.Alpha0 + (c - '0') : KeyCode.A + (c - 'A'));
                Frames.Run(1);
            }
        }

        /// <summary>
        /// The print typed (or its pinned chip picked) in Forensics and submitted, then written up in Reports Due until filed,
        /// wide awake (dozing off over a report is tested with the reports, and a debug doze may be pending).
        /// </summary>
        private void SendToLab(ComputerController pc, string print, bool pinned = false)
        {
            bool dozeOff = Plugin.Cfg.DozeOff.Value;
            Plugin.Cfg.DozeOff.Value = false;
            try
            {
                Open(pc, "Prints");
                if (pinned) Click(pc, Fingerprints.Format(print, true));       // its chip
                else Type(print);
                Click(pc, "Submit");
                Open(pc, "Reports");
                Click(pc, "Print search");
                Click(pc, "Write");
                Host.Run(0.3f, _got.Add);
            }
            finally { Plugin.Cfg.DozeOff.Value = dozeOff; }
        }

        private IEnumerable<string> Mails(string heading)
            => CitizenContact.Vmail.Inbox.Where(m => m.Sections.FirstOrDefault() == heading).Select(m => string.Join("\n", m.Sections));

        /// <summary>
        /// PartialPrints as the only print database: Loops &amp; Whorls off the chainloader's list
        /// and the plug-in made to look for it again (it looks once and keeps what it found, with no
        /// reset of its own), both put back after.
        /// </summary>
        private static void WithoutLoopsAndWhorls(Action body)
        {
            var plugins = IL2CPPChainloader.Instance.Plugins;
            var loops = plugins[LoopsAndWhorlsPlugin.GUID];
            plugins.Remove(LoopsAndWhorlsPlugin.GUID);
            LookAgain();
            try { body(); }
            finally
            {
                plugins[LoopsAndWhorlsPlugin.GUID] = loops;
                LookAgain();
            }
        }

        private static void LookAgain()
        {
            const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            typeof(Fingerprints).GetField("_looked", Private).SetValue(null, false);
            typeof(Fingerprints).GetField("_api", Private).SetValue(null, null);
        }
    }
}
