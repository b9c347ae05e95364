// Reports. Reports Due is opened as the game opens a cruncher app (the
// computer's OpenApp, which runs the app content's Setup) and worked by pressing what it shows.
using System;
using System.Collections.Generic;
using System.Linq;
using DetectiveRoutine.Model;
using Example;
using SOD.Common.Lib;
using UnityEngine;
using Xunit;

namespace DetectiveRoutine.Tests
{
    public class ReportsTests : HostTest
    {
        // ---- writing a report ---------------------------------------------------------------

        [Fact]
        public void WritingInReportsDueRunsAtX3AndFilesTheRequestWhenDone()
        {
            Assert.True(Employment.Join(Office));
            var home = SomeHome(0);
            PinnedPlace(home);
            var cruncher = SitAtCruncher();
            Open(cruncher, "Reports");
            Click(cruncher, "Warrant: " + home.name);

            Click(cruncher, "Write");
            Assert.Equal(SessionData.TimeSpeed.x3, SessionData.Instance.currentTimeSpeed);
            Host.Run(0.2f);
            Click(cruncher, "Stop");
            Assert.Equal(SessionData.TimeSpeed.x1, SessionData.Instance.currentTimeSpeed);
            int part = Written(cruncher);
            Host.Run(0.2f);
            Assert.InRange(part, 1, 99);
            Assert.Equal(part, Written(cruncher));

            Click(cruncher, "Write");
            var got = new List<string>();
            Host.Run(0.5f, got.Add);
            Assert.Contains(got, m => m.EndsWith("Report filed: Warrant application: " + home.name + "."));
            Assert.Contains(got, m => m.Contains("Search warrant for " + home.name + " filed"));
            Assert.Equal(SessionData.TimeSpeed.x1, SessionData.Instance.currentTimeSpeed);
            Assert.Contains("Under review", Screen(cruncher));
            Assert.Empty(Host.Errors(true));
        }

        // A harmless mistake: the place is taken off the board before the application is written.
        [Fact]
        public void AnApplicationWhosePlaceLeftTheBoardIsNotFiled()
        {
            Assert.True(Employment.Join(Office));
            var home = SomeHome(0);
            var murder = PinnedPlace(home);
            murder.caseElements.Clear();
            var cruncher = SitAtCruncher();
            Open(cruncher, "Reports");
            Click(cruncher, "Warrant: " + home.name);
            Click(cruncher, "Write");
            var got = new List<string>();
            Host.Run(0.5f, got.Add);
            Assert.Contains(got, m => m.EndsWith("The place is no longer on your case board; the application was not filed."));
            Assert.DoesNotContain(got, m => m.Contains("Search warrant for"));
            Assert.Contains("Not filed", Screen(cruncher));
            Assert.Empty(Host.Errors(true));
        }

        // ---- the captain reads it -----------------------------------------------------------

        [Fact]
        public void TheCaptainReadsInHisHoursSaysSoAndOverdueReportsBringStrikes()
        {
            Assert.True(Employment.Join(Office));
            var captain = Office.company.director;
            var scene = SomeHome(0);
            var other = SomeHome(1);
            Tape(scene);
            Tape(other);
            WalkTo(other);
            WalkTo(scene);
            var cruncher = SitAtCruncher();
            Open(cruncher, "Reports");
            Click(cruncher, "Crime scene: " + scene.name);
            Click(cruncher, "Write");
            var got = new List<string>();
            Host.Run(2f, got.Add);
            Assert.Contains(got, m => m.EndsWith("Report filed: Crime scene: " + scene.name + "."));

            // He is at home until his hours begin (11 am in this city): the report waits.
            float start = captain.job.startTimeDecimalHour;
            Assert.Equal(11f, start);
            Host.Run(start - SessionData.Instance.gameTime, got.Add);
            Assert.Contains("Not read yet", Screen(cruncher));
            // He comes in to his desk, reads it there, and has a word with you as you're near.
            Bring(captain);
            Host.Run(1f, got.Add);
            Assert.Contains("Read by\n" + captain.GetCitizenName() + ", Monday 11:", Screen(cruncher));
            Assert.Contains(got, m => m.Contains("notification: " + captain.GetCitizenName() + ": "));

            // The other scene's write-up is left undone: a day later it is overdue and costs a strike.
            Host.Run(8f + 24f - SessionData.Instance.gameTime + 0.1f, got.Add);
            var memo = CitizenContact.Vmail.Inbox.Last(m => m.Label == "memo 'Overdue report'");
            Assert.Contains(memo.Sections, s => s.Contains("your report \"Crime scene: " + other.name + "\" was due"));
            Assert.DoesNotContain(CitizenContact.Vmail.Inbox, m => m.Sections.Any(s => s.Contains("\"Crime scene: " + scene.name + "\"")));
            Assert.Empty(Host.Errors(true));
        }

        // ---- the crime scene write-up -------------------------------------------------------

        [Fact]
        public void EnteringACrimeSceneExpectsAnUrgentWriteUpOnce()
        {
            Assert.True(Employment.Join(Office));
            var scene = SomeHome(0);
            Assert.Empty(WalkTo(scene));
            Tape(scene);
            Assert.Equal(new[] { "Urgent report due: Crime scene: " + scene.name + "." }, WalkTo(scene));
            WalkTo(City.Lobby);
            Assert.Empty(WalkTo(scene));
            Assert.Empty(Host.Errors(true));
        }

        // ---- closing a case -----------------------------------------------------------------

        [Fact]
        public void ClosingACaseQueuesItsReportAndWithdrawsItsApplications()
        {
            Assert.True(Employment.Join(Office));
            var home = SomeHome(0);
            var murder = PinnedPlace(home);
            var shown = InterfaceController.Instance.notifications;
            int before = shown.Count;
            murder.Resolve();
            Assert.Equal(new[]
            {
                "Warrant application for " + home.name + " discarded: case closed.",
                "Report due: Case report: The Main Street murder.",
            }, shown.Skip(before).Select(m => m.message));
            var cruncher = SitAtCruncher();
            Open(cruncher, "Reports");
            Assert.Contains("Case report: The Main Street murder", Screen(cruncher));
            Assert.DoesNotContain("Warrant: " + home.name, Screen(cruncher));
            Assert.Empty(Host.Errors(true));
        }

        // The caught killer's second victim is the one that made the captain impatient: the case
        // counts 3 points with that count, and is then written off so the deadline is the full one.
        [Fact]
        public void ACaughtKillersCaseCountsForTheRatingsAndCalmsTheCaptain()
        {
            Assert.True(Employment.Join(Office));
            var people = CityData.Instance.citizenDirectory.ToArray().Where(c => !c.isEnforcer && c.home != null).ToList();
            var killer = people[0];
            var murders = MurderController.Instance;
            murders.currentMurderer = killer;
            foreach (var victim in people.Skip(1).Take(2))
            {
                victim.death = new Human.Death { reported = true };
                murders.activeMurders.Add(new MurderController.Murder { victim = victim, murderer = killer, location = victim.home });
            }
            killer.ai.isConvicted = true;
            OpenCase("The Main Street murder").Resolve();

            var saved = Saved();
            var report = saved.GetProperty("Reports").EnumerateArray().Single(r => r.GetProperty("Title").GetString() == "Case report: The Main Street murder");
            Assert.Equal(24f * Plugin.Cfg.ReportDays.Value, report.GetProperty("Due").GetSingle() - report.GetProperty("Created").GetSingle(), 2);
            var me = saved.GetProperty("Ratings").GetProperty("People").EnumerateArray().Single(p => p.GetProperty("Id").GetInt32() == Player.humanID);
            Assert.Equal(3f, me.GetProperty("Week").GetSingle());
            Assert.Equal(2, saved.GetProperty("ImpatienceDiscount").GetInt32());
            Assert.Empty(Host.Errors(true));
        }

        // ---- dozing off ---------------------------------------------------------------------

        [Fact]
        public void DozingOffHoldsTheWritingUntilAColleagueWakesYou()
        {
            Assert.True(Employment.Join(Office));
            try
            {
                var cruncher = WriteTired();
                var got = new List<string>();
                RunUntil(() => got.Any(m => m.EndsWith("notification: You dozed off over the report.")), 3f, got);
                int held = Written(cruncher);
                Host.Run(0.1f, got.Add);
                Assert.Equal(held, Written(cruncher));

                // A colleague in the office notices, walks over and wakes you; you get up.
                RunUntil(() => Player.computerInteractable == null, 3f, got);
                Host.Run(0.05f, got.Add);
                var woke = WokenBy(got);
                Assert.Contains(got, m => m.Contains("DialogMessage: " + Player.GetCitizenName() + ": Huh? I'm up"));
                Assert.Equal(SessionData.TimeSpeed.x1, SessionData.Instance.currentTimeSpeed);
                Assert.Equal(held, Written(cruncher));

                // "...Huh? I'm up. I'm up." to them: they say again what they woke you with; that
                // closes it, so "Don't tell the captain." is no longer on offer.
                var answer = Say("dr_doze_huh", woke.Who.TryCast<Citizen>());
                Assert.Contains(answer, m => m == woke.Who.GetCitizenName() + ": " + woke.Line);
                Assert.Null(Say("dr_doze_secret", woke.Who.TryCast<Citizen>()));
                Assert.Empty(Host.Errors(true));
            }
            finally { Rested(); }
        }

        // Dozing off as quickly as Creature Discomforts says you'd fall asleep in bed (DozeSlowdown 1).
        [Fact]
        public void ThePhoneAndTheCaptainWakeYouTooAndTheCaptainCostsRating()
        {
            Assert.True(Employment.Join(Office));
            var captain = Office.company.director;
            float slowdown = Plugin.Cfg.DozeSlowdown.Value;
            Plugin.Cfg.DozeSlowdown.Value = 1f;
            try
            {
                var cruncher = WriteTired();
                var got = new List<string>();
                RunUntil(() => got.Any(m => m.EndsWith("You dozed off over the report.")), 1f, got);
                CitizenContact.Phone.Ring(captain, new List<CitizenContact.PhonePlace> { new(Office, "office", true) },
                    _ => "It's me.", "a call", null, null, 0.5f, null);
                RunUntil(() => got.Any(m => m.EndsWith(Player.GetCitizenName() + ": Huh? I'm up... still dead tired, though.")), 0.05f, got);
                int woken = Written(cruncher);
                Host.Run(0.05f);
                Assert.True(Written(cruncher) > woken, "writing goes on after the phone");
                Assert.NotNull(Player.computerInteractable);

                // Nodding off again with the captain at the desk beside you: he is the one who comes
                // over. It costs a point of rating, he doesn't go telling himself, and asking him not
                // to tell the captain is not on offer.
                Bring(captain);
                captain.transform.position = Player.transform.position;
                RunUntil(() => Player.computerInteractable == null, 2f, got);
                var me = Saved().GetProperty("Ratings").GetProperty("People").EnumerateArray().Single(p => p.GetProperty("Id").GetInt32() == Player.humanID);
                Assert.Equal(-1f, me.GetProperty("Week").GetSingle());
                Assert.Null(Say("dr_doze_secret", captain.TryCast<Citizen>()));
                Assert.NotNull(Say("dr_doze_huh", captain.TryCast<Citizen>()));
                Host.Run(1f);
                Assert.DoesNotContain(CitizenContact.Vmail.Inbox, m => m.Label == "memo 'Asleep at your desk'");
                Assert.Empty(Host.Errors(true));
            }
            finally { Plugin.Cfg.DozeSlowdown.Value = slowdown; Rested(); }
        }

        // A kind colleague in the room sees you nodding off and comes back with a coffee.
        [Fact]
        public void ACaringColleagueBringsCoffeeWhenYouGrowDrowsy()
        {
            Assert.True(Employment.Join(Office));
            var colleague = DivisionCases.Officers(Office.company).First(h => h.currentGameLocation == Office);
            colleague.agreeableness = 0.8f;
            try
            {
                WriteTired();
                var got = new List<string>();
                RunUntil(() => got.Any(m => m.Contains("notification: " + colleague.GetCitizenName() + ": ")), 3f, got);
                Assert.DoesNotContain(got, m => m.Contains("You dozed off"));
                var cups = new List<Interactable>();
                foreach (var item in CityData.Instance.savableInteractableDictionary)
                    if (item.Value.preset?.name == "TakeawayCoffee" && item.Value.belongsTo == colleague) cups.Add(item.Value);
                Assert.Single(cups);
                Assert.True(Vector3.Distance(cups[0].wPos, Player.computerInteractable.wPos) < 1f, "the cup is beside the cruncher");
                Assert.Empty(Host.Errors(true));
            }
            finally { Rested(); }
        }

        [Fact]
        public void WithDozeOffOffNobodyNodsOff()
        {
            Assert.True(Employment.Join(Office));
            bool dozeOff = Plugin.Cfg.DozeOff.Value;
            Plugin.Cfg.DozeOff.Value = false;
            try
            {
                var cruncher = WriteTired();
                var got = new List<string>();
                Host.Run(2f, got.Add);
                Assert.DoesNotContain(got, m => m.Contains("You dozed off"));
                Assert.InRange(Written(cruncher), 60, 70);
                Assert.Empty(Host.Errors(true));
            }
            finally { Plugin.Cfg.DozeOff.Value = dozeOff; Rested(); }
        }

        // Who woke you, and a colleague's tale to the captain, do not carry over from one game to the next.
        [Fact]
        public void ANewGameForgetsWhoWokeYouAtTheCruncher()
        {
            Assert.True(Employment.Join(Office));
            int waker;
            try
            {
                WriteTired();
                var got = new List<string>();
                RunUntil(() => Player.computerInteractable == null, 3f, got);
                Host.Run(0.05f, got.Add);
                waker = WokenBy(got).Who.humanID;
            }
            finally { Rested(); }

            Host.NewGame(1);
            var same = CityData.Instance.citizenDictionary[waker].TryCast<Citizen>();
            Assert.Null(Say("dr_doze_huh", same));
            Assert.True(Employment.Join(Office));
            Host.Run(1f);
            Assert.DoesNotContain(CitizenContact.Vmail.Inbox, m => m.Label == "memo 'Asleep at your desk'");
            Assert.Empty(Host.Errors(true));
        }

        // ---- the player's side -------------------------------------------------------------

        private static NewAddress SomeHome(int i)
            => CityData.Instance.citizenDirectory.ToArray().Select(c => c.home)
                .Where(h => h != null && h != City.PlayerHome).Distinct().ElementAt(i);

        /// <summary>
        /// The address pinned on the active case, and the search warrant application for it
        /// started as Warrant Requests starts it.
        /// </summary>
        private static Case PinnedPlace(NewAddress address)
        {
            var murder = OpenCase("The Main Street murder");
            CasePanelController.Instance.PinToCasePanel(murder, address.evidenceEntry, null, false, Vector2.zero, false);
            Reports.ExpectWarrant(CaseBoard.Places().Single(), 1, null);
            return murder;
        }

        /// <summary>An officer of another division tapes the address off as a crime scene.</summary>
        private static void Tape(NewAddress scene)
            => ActionController.Instance.PutUpPoliceTape(null, scene.rooms[0].nodes[0], City.Divisions[1].director);

        /// <summary>The player walks into the address: what was shown meanwhile.</summary>
        private List<string> WalkTo(NewAddress where)
        {
            var shown = InterfaceController.Instance.notifications;
            int before = shown.Count;
            var node = where.rooms[0].nodes[0];
            Player.Teleport(node, null, true, true, true);
            Player.transform.position = node.position;
            Player.OnGameLocationChange();
            return shown.Skip(before).Select(m => m.message).ToList();
        }

        /// <summary>Someone comes in to work, to their desk.</summary>
        private static void Bring(Human who)
        {
            var node = who.workPosition.node;
            who.Teleport(node, null, true, true, true);
            who.transform.position = node.position;
        }

        /// <summary>The "Written: N%" the open report shows.</summary>
        private static int Written(ComputerController cruncher)
        {
            var line = Screen(cruncher).Split('\n').First(l => l.Contains("Written: "));
            return int.Parse(new string(line.Substring(line.IndexOf("Written: ") + 9).TakeWhile(char.IsDigit).ToArray()));
        }

        /// <summary>The colleague who woke the player, and what they said as the player came to.</summary>
        private static (Human Who, string Line) WokenBy(List<string> got)
        {
            int woke = got.FindIndex(m => m.Contains(": Huh? I'm up"));
            foreach (var m in got.Skip(woke))
                foreach (var c in DivisionCases.Officers(Office.company))
                {
                    string said = "DialogMessage: " + c.GetCitizenName() + ": ";
                    int at = m.IndexOf(said);
                    if (at >= 0) return (c, m.Substring(at + said.Length));
                }
            throw new Xunit.Sdk.XunitException("nobody woke you; got:\n" + string.Join("\n", got));
        }

        private static void RunUntil(Func<bool> done, float hours, List<string> got)
        {
            float until = SessionData.Instance.gameTime + hours;
            while (!done())
            {
                Assert.True(SessionData.Instance.gameTime < until, "not in time; got:\n" + string.Join("\n", got));
                Host.Run(0.02f, got.Add);
            }
        }

        /// <summary>The plug-in's saved state after a save.</summary>
        private static System.Text.Json.JsonElement Saved()
        {
            var args = SaveGame.Save("reports");
            return System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(SaveGame.GetSaveGameDataPath(args, "detectiveroutine.json"))).RootElement;
        }
    }
}
