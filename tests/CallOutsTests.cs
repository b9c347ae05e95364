// Call-outs and the phone. A murder is the game's input: the victim dead at
// home, the murder on MurderController's list, then GameplayController.NewMurderCaseNotify as the
// game calls it; a scene guard is the game's enforcer call at that place. The player answers the
// phone (Telephone.SetTelephoneAnswered), dials (TelephoneController.CreateNewCall), walks in
// (Teleport, then Player.OnGameLocationChange), looks at someone (currentLookingAtInteractable)
// and chooses lines (Say).
using System.Collections.Generic;
using System.Linq;
using DetectiveRoutine.Model;
using Example;
using SOD.Common.Lib;
using UnityEngine;
using Xunit;

namespace DetectiveRoutine.Tests
{
    /// <summary>
    /// Every test ends by asserting that Host.Errors(true) is empty. The clock is moved with Run or
    /// Host.Run, and the existing notes read their figures as hours: Host.Run(12f) from the start
    /// gives Monday 8 pm, so the day starts at 8 am.
    /// </summary>
    public class CallOutsTests : HostTest
    {
        /// <summary>The first officer of the division who isn't its captain.</summary>
        private static Human Officer(Company division) => division.companyRoster.ToArray()
            .Select(j => j.employee).First(h => h != null && h != division.director);

        /// <summary>A resident of another home, not on the force.</summary>
        private static Citizen Resident() => CityData.Instance.citizenDirectory.ToArray()
            .First(c => !c.isEnforcer && c.job?.employer?.address?.building != City.CityHall && c.home != City.PlayerHome);

        /// <summary>The victim found dead at home, the murder as the game records it, and the game's notice of it.</summary>
        private static MurderController.Murder Murder(Human victim, string weapon = null)
        {
            // Discovery is stamped at the current game time, and the time of death falls 3 to 1
            // before it: with gameTime 100 the range is (97, 99). All of this is set before
            // NewMurderCaseNotify below, so the notice already finds the victim dead, with a
            // finder and that range.
            float now = SessionData.Instance.gameTime;
            victim.isDead = true;
            victim.death = new Human.Death { discoveredAt = now, discoveredBy = Resident(), timeOfDeathRange = new Vector2(now - 3f, now - 1f) };
            // murderID follows the number of murders already listed, counted before the Add below,
            // so the first murder in a test gets 1. weaponPreset carries only the name passed in,
            // or is null when no weapon is given.
            var m = new MurderController.Murder
            {
                murderID = MurderController.Instance.activeMurders.Count + 1, victim = victim, location = victim.home,
                state = MurderController.MurderState.done,
                weaponPreset = weapon == null ? null : new InteractablePreset { presetName = weapon },
            };
            MurderController.Instance.activeMurders.Add(m);
            GameplayController.Instance.NewMurderCaseNotify(victim.home);
            return m;
        }

        private static void Enter(NewGameLocation at)
        {
            var p = Player.Instance;
            // The safe spot is searched for inside the location passed in, so entering a home or a
            // lobby puts the player there before the location-change call that follows.
            p.Teleport(p.FindSafeTeleport(at, false, true), null, true, true, true);
            p.OnGameLocationChange();
        }

        /// <summary>What the one who picked up the player's call opens with.</summary>
        private static string Greeting(TelephoneController.PhoneCall call)
        {
            // Follows the first response of the call's greeting to its DDS message by id, then
            // returns the text filed for that message's first block under "dds.blocks", the table
            // DialogBuilder writes its block texts to. It assumes the greeting has at least one
            // response and the message at least one block.
            var message = Toolbox.Instance.allDDSMessages[call.source.dialogGreeting.responses[0].ddsMessageID];
            return DdsStrings.Get("dds.blocks", message.blocks[0].blockID);
        }

        /// <summary>
        /// Always dials from the player's home phone, as the player, with a new CallSource.
        /// Greeting later reads that source's dialogGreeting, so the greeting is filled in after
        /// the call is made.
        /// </summary>
        private static TelephoneController.PhoneCall Dial(Telephone to) =>
            TelephoneController.Instance.CreateNewCall(HomePhone, to, Player.Instance, new TelephoneController.CallSource());

        // ---------------------------------------------------------------- the call-out

        [Fact]
        public void CalledOutByPhoneAndOnTheSceneInTimeIsAPaidEmergencyShift()
        {
            Host.Run(12f);                                   // Monday 8 pm: no shift for hours
            Employment.Join(Office);
            var victim = Resident();
            Murder(victim);
            // This short run is enough for the call-out to be ringing. The unanswered-call test
            // runs 0.2 instead, and by then the call has rung out and activeCall is null.
            Run(0.02f);
            Assert.Equal(TelephoneController.CallState.ringing, HomePhone.activeCall.state);

            HomePhone.SetTelephoneAnswered(Player.Instance);
            var told = Run(0.05f);
            // The captain's words arrive as a DialogMessage naming him. The separate 'Call-out:'
            // line and the 'Call-out' memo carry the address, the memo in one of its sections.
            Assert.Contains(told, t => t.Contains($"DialogMessage: {Captain.GetCitizenName()}: ") && t.Contains($"We have a body at {victim.home.name}"));
            Assert.Contains(told, t => t.Contains($"Call-out: a body at {victim.home.name}. Be on the scene by"));
            Assert.Contains(Mail("memo 'Call-out'"), m => m.Sections.Any(s => s.Contains(victim.home.name)));

            Enter(victim.home);
            Assert.Contains(Run(0.05f), t => t.EndsWith("Call-out: you're on the scene. This counts as an emergency shift."));
            // Single requires exactly one pending crime-scene report from this call-out. The
            // report is written before the day-long run, so the payment checked below comes after
            // it.
            Reports.Write(Reports.Pending.Single(r => r.Kind == Reports.Kind.CrimeScene), 10f);

            // The expected pay is the per-shift rate times the configured multiplier, rounded by
            // Mathf.Round, which rounds halves to even: 55 × 1.5 = 82.5 gives 82, while 50 × 1.5
            // gives exactly 75.
            int pay = (int)Mathf.Round(Payroll.PerShift() * Plugin.Cfg.CallOutPayMultiplier.Value);
            var paid = Run(24f);
            Assert.Contains(paid, t => t.EndsWith($"Emergency shift: Cr {pay}."));
            Assert.Equal(pay, GameplayController.Instance.money);
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void CalledOutBeforeAShiftTheSceneSignsYouInAndTheEarlyCallIsPaidOnTop()
        {
            Employment.Join(Office);
            Run(0.1f);                                       // the week is planned: today 9 to 5
            var victim = Resident();
            // No Host.Run(12f) here, so only 0.1 has passed since the 8 am start when the murder
            // comes. That puts it before today's 9-to-5 shift, and arriving at the scene counts as
            // signing in.
            Murder(victim);
            Assert.Contains(Run(0.2f), t => t.EndsWith("Go there instead of the station: that counts as signing in."));

            Enter(victim.home);
            Assert.Contains(Run(0.05f), t => t.EndsWith("Signed in for your shift until 5:00 pm."));
            Reports.Write(Reports.Pending.Single(r => r.Kind == Reports.Kind.CrimeScene), 10f);

            float perShift = Payroll.PerShift();
            var paid = Run(12f);                             // the captain's day ends
            // Only the base part is checked exactly, with the rate truncated by the int cast (79.6
            // gives Cr 79); the early call-in amount after 'Cr ' is left open.
            Assert.Contains(paid, t => t.Contains($"approved 1 shift report: Cr {(int)perShift}. Early call-in: Cr "));
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void ACallNobodyAnswersComesAsAMemoAndExpiresUnattended()
        {
            Host.Run(12f);
            Employment.Join(Office);
            var victim = Resident();
            Murder(victim);
            Run(0.2f);                                       // the phone rings out
            Assert.Null(HomePhone.activeCall);
            var memo = Mail("memo 'Call-out'").Single();
            // Contains is case-sensitive: the memo says 'we have a body at' in lower case, unlike
            // the 'We have a body at' spoken on an answered call.
            Assert.Contains(memo.Sections, s => s.Contains("we have a body at") && s.Contains(victim.home.name));

            Run(3f);                                         // past the deadline
            Enter(victim.home);
            Assert.DoesNotContain(Run(24f), t => t.Contains("on the scene") || t.Contains("Emergency shift"));
            Assert.Equal(0, GameplayController.Instance.money);
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void OnSickLeaveNoCallOutButTheCaptainWritesWithTheCoronersFindings()
        {
            Employment.Join(Office);
            Player.TriggerPlayerKO(false);                   // to hospital, a day off
            // The fees are settled with the player as payer right after the knockout, so the
            // murder below falls within the sick leave.
            DialogController.Instance.PayMedicalFees(null, null, null, Player, true, null, null);
            var victim = Resident();
            Murder(victim, "Knife");
            Run(0.2f);
            Assert.Null(HomePhone.activeCall);
            Assert.Empty(Mail("memo 'Call-out'"));

            // Two more hours pass, the same wait that turns the guard's briefing from 'still
            // working' into a time-of-death range. By then the captain's letter gives both the
            // range and the weapon, with the preset name 'Knife' written as 'a knife'.
            Run(2f);
            var letter = Mail("memo 'While you're out'").Single();
            var text = string.Join(" ", letter.Sections);
            Assert.Contains(victim.GetCitizenName(), text);
            Assert.Contains("The coroner puts the time of death between", text);
            Assert.Contains("Looks like it was done with a knife.", text);
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- a fallen colleague

        [Fact]
        public void AFallenColleagueIsCalledOutAndTheCaptainWritesToAllStaff()
        {
            Host.Run(12f);
            Employment.Join(Office);
            var colleague = Officer(Division);
            Murder(colleague);
            Run(0.02f);
            HomePhone.SetTelephoneAnswered(Player.Instance);
            var told = Run(0.05f);
            Assert.Contains(told, t => t.Contains($"It's one of ours. {colleague.GetCitizenName()}, found dead at {colleague.home.name}."));
            Assert.Contains(told, t => t.Contains($"Call-out: {colleague.GetCitizenName()}, one of ours, found dead at {colleague.home.name}."));

            Run(8f);                                         // 4 am: the captain isn't in yet
            Assert.Empty(Mail($"memo '{colleague.GetSurName()}'"));
            Run(8f);                                         // noon: he is
            var memo = Mail($"memo '{colleague.GetSurName()}'").Single();
            Assert.Contains(memo.Sections, s => s.Contains(colleague.GetCitizenName()) && (s.StartsWith("To all staff") || s.StartsWith("Everyone")));
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- the guard's briefing

        [Fact]
        public void WhatHaveWeGotBriefsLetsYouInAndCountsAsTheCallOut()
        {
            Host.Run(12f);
            Employment.Join(Office);
            var victim = Resident();
            var murder = Murder(victim, "Knife");
            var guard = Officer(City.Divisions[1]);
            // The guard is posted through the game's enforcer-call table under the victim's home.
            // He arrives at the current time and is named by humanID, not by reference.
            GameplayController.Instance.enforcerCalls[victim.home] = new GameplayController.EnforcerCall
            {
                isCrimeScene = true, arrivalTime = SessionData.Instance.gameTime, guard = guard.humanID,
            };
            // First throws if the victim's building has no lobby address, so this test relies on
            // the chosen resident living in a building that has one.
            var hallway = CityData.Instance.addressDirectory.ToArray().First(a => a.isLobby && a.building == victim.home.building);
            Enter(hallway);
            // From the lobby the home's first room still counts as trespassing. Only the briefing
            // below lifts that, and the player never enters the home.
            Assert.True(Player.IsTrespassing(victim.home.rooms[0], out _));

            var said = Say("dr_briefing", (Citizen)guard);
            var finder = victim.death.discoveredBy.GetCitizenName();
            // Right after the guard's arrival the coroner hasn't reported yet. The briefing gives
            // the victim and the finder but holds back the knife, even though the murder has one.
            Assert.Contains(said, t => t.StartsWith(guard.GetCitizenName() + ": ") && t.Contains("Go ahead inside.")
                && t.Contains($"Victim is {victim.GetCitizenName()}. {finder} found the body at")
                && t.Contains("Coroner's still working on time of death.") && !t.Contains("done with"));
            Assert.Contains(said, t => t == "Call-out: you're on the scene. This counts as an emergency shift.");
            Assert.False(Player.IsTrespassing(victim.home.rooms[0], out _));

            Run(2f);
            var later = Say("dr_briefing", (Citizen)guard);
            Assert.Contains(later, t => t.Contains("Coroner puts time of death between") && t.EndsWith("Looks like it was done with a knife."));
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- a guard at the tape

        [Fact]
        public void AGuardLeftOnAlertAndBusyWithTheTapeCanBeTalkedTo()
        {
            var guard = Officer(City.Divisions[1]);
            // The guard starts on alert (escalation 1) and busy with a 'police tape' interactable;
            // the test expects looking at him and talking to him to clear both.
            guard.SetEscalation(1);
            guard.SetInteracting(new Interactable { name = "police tape" });
            var look = new GameObject("look").AddComponent<InteractableController>();
            look.interactable = guard.interactable;
            InteractionController.Instance.currentLookingAtInteractable = look;
            Run(0.05f);                                      // three seconds looking at him
            Assert.Equal(0, guard.escalationLevel);

            // The action currently on the primary key is taken as the talk option. Invoking it
            // with the player ends the guard's tape job and makes him the one being talked to.
            var talk = guard.interactable.currentActions[InteractablePreset.InteractionKey.primary].currentAction;
            guard.interactable.OnInteraction(talk, Player);
            Assert.Null(guard.interactingWith);
            Assert.Same(guard.interactable, InteractionController.Instance.talkingTo);
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- dialling the division

        [Fact]
        public void DiallingTheDivisionAColleagueOnShiftPicksUp()
        {
            Employment.Join(Office);
            var call = Dial(Office.telephones[0]);
            Run(0.05f);
            Assert.Equal(TelephoneController.CallState.started, call.state);
            // The receiver must be both a colleague and at work, yet the greeting is the City Hall
            // switchboard one. isRemote marks the conversation as held over the phone.
            Assert.True(CaptainCalls.IsColleague(call.recevierNS) && call.recevierNS.isAtWork);
            Assert.Equal("City Hall switchboard. How can I direct your call?", Greeting(call));
            Assert.True(InteractionController.Instance.isRemote);
            Assert.Same(call.recevierNS.interactable, InteractionController.Instance.talkingTo);
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void WithoutAnOfficePhoneTheDivisionIsReachedThroughTheCityHallFrontDesk()
        {
            // The phones are cleared before Join, so the division is joined with no office phone.
            // The colleague then points to the switchboard, and a receptionist answers.
            Office.telephones.Clear();
            Employment.Join(Office);
            var colleague = Officer(Division);
            Assert.Contains(Say("dr_city_hall_number", (Citizen)colleague),
                t => t.EndsWith($": {City.Switchboard.numberString}. That's the switchboard; ask them for {Division.name}."));

            var call = Dial(City.Switchboard);
            Run(0.05f);
            Assert.True(call.recevierNS.job.preset.receptionist);
            Assert.Equal("City Hall switchboard. How can I direct your call?", Greeting(call));
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void WithNobodyInTheOfficeTheCaptainInCityHallTakesTheDivisionLine()
        {
            Employment.Join(Office);
            foreach (var job in Division.companyRoster) if (job.employee != null) job.employee.isAtWork = false;   // gone home
            Captain.Teleport(Captain.FindSafeTeleport(City.Lobby, false, true), null, true, true, true);            // downstairs
            // The roster has gone home and the captain is only in the City Hall lobby. The office
            // line is still answered, by the captain, with his own 'surname speaking' greeting
            // instead of the switchboard's.
            var call = Dial(Office.telephones[0]);
            Run(0.05f);
            Assert.Same(Captain, call.recevierNS);
            Assert.Equal(Captain.GetSurName() + " speaking.", Greeting(call));
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- putting the captain on

        [Fact]
        public void PutMeThroughFetchesTheCaptainToThePhone()
        {
            Employment.Join(Office);
            Captain.Teleport(Captain.FindSafeTeleport(Office, false, true), null, true, true, true);   // at work early
            var call = Dial(Office.telephones[0]);
            Run(0.05f);
            var colleague = (Citizen)call.recevierNS;
            Assert.Contains(Say("dr_phone_put_captain_on", colleague),
                t => t == $"{colleague.GetCitizenName()}: Hold on, I'll get Captain {Captain.GetSurName()}.");
            // The handover takes a further short run (0.1, twice the 0.05 pickup wait). Only then
            // does the receiver become the captain, and he is the one being talked to.
            Run(0.1f);
            Assert.Same(Captain, call.recevierNS);
            Assert.Equal(Captain.GetSurName() + " speaking.", Greeting(call));
            Assert.Same(Captain.interactable, InteractionController.Instance.talkingTo);
            Assert.Empty(Host.Errors(true));
        }

        [Fact]
        public void AskingForTheCaptainWhileHesOutGetsHisHomeNumber()
        {
            Employment.Join(Office);
            GameplayController.Instance.phoneNumberData.Clear();          // the player tore the page out
            var call = Dial(Office.telephones[0]);
            Run(0.05f);
            var home = Captain.home.telephones[0];
            Assert.Contains(Say("dr_phone_put_captain_on", (Citizen)call.recevierNS),
                t => t.EndsWith($": Captain {Captain.GetSurName()} is out. Try at home: {home.numberString}."));
            // Hearing the number also files it in phoneNumberData under the captain. The table was
            // cleared first, so this entry can only come from the reply. The call itself stays
            // with the colleague.
            Assert.Same(Captain, GameplayController.Instance.phoneNumberData[home.number].citizens[0]);
            Assert.NotSame(Captain, call.recevierNS);
            Assert.Empty(Host.Errors(true));
        }

        // ---------------------------------------------------------------- the numbers

        [Fact]
        public void AColleagueGivesTheDivisionAndTheCaptainsNumbers()
        {
            Employment.Join(Office);
            var numbers = GameplayController.Instance.phoneNumberData;
            // The table is emptied first, so the entries checked below come only from the
            // colleague's answers. The office number is filed with the division's name as
            // textOverride, and the captain's home number under him.
            numbers.Clear();
            var colleague = (Citizen)Officer(Division);
            var office = Office.telephones[0];
            var home = Captain.home.telephones[0];

            Assert.Contains(Say("dr_city_hall_number", colleague), t => t.EndsWith($": {office.numberString}. That goes straight to {Division.name}."));
            Assert.Equal(Division.name, numbers[office.number].textOverride);
            Assert.Contains(Say("dr_captain_number", colleague), t => t.EndsWith($": {home.numberString}. Only call the captain at home if it can't wait, and you didn't get it from me."));
            Assert.Same(Captain, numbers[home.number].citizens[0]);

            // An officer of another division doesn't hand out our captain's number.
            var stranger = (Citizen)Officer(City.Divisions[1]);
            // Assert.Null means the other division's officer gives no reply to this option at all,
            // not a refusal.
            Assert.Null(Say("dr_captain_number", stranger));
            Assert.Empty(Host.Errors(true));
        }
    }
}
