/*
 * Builds and registers every dialog line the mod adds, using the SOD.Common dialog builder. Each
 * line gets its text, a logic object that gates and runs it, and usually a reply. Many lines are
 * also passed to CaptainCalls.Track together with an action and a log tag. After all lines exist,
 * Install registers CaptainCalls, shields the presets from asset unloading, and records each
 * preset's native pointer in DeadPresetProbe.Ours. Only then does it file the preset msgIDs under
 * dialog menu categories. That order matters, because both the pointer list and the filing read
 * Preset, which only exists after CreateAndRegister.
 */
using System.Linq;
using DetectiveRoutine.Model;
using SOD.Common;
using SOD.Common.Lib;
using SOD.Common.Helpers.DialogObjects;

namespace DetectiveRoutine.Dialog
{
    public static class DialogRegistry
    {
        /// <summary>Ranking for lines that should be listed first.</summary>
        private const int TopRanking = 50;

        /// <summary>Register every line the mod uses.</summary>
        public static void Install()
        {
            // A single BriefingLogic instance both gates the line and supplies its reply through
            // its Answer method, so the reply comes from the same object that decided to show the
            // line.
            var briefing = new BriefingLogic();
            DialogObject briefingLine = Dialogs.Builder("dr_briefing")
                .SetText("Detective here. What have we got?")
                .SetDialogLogic(briefing)
                .AddResponse(briefing.Answer, cancelText: true)
                .CreateAndRegister();

            // The city hall desk.
            DialogObject applyLine = Dialogs.Builder("dr_desk_apply")
                .SetText("I'd like to apply as a detective.")
                .SetDialogLogic(new DeskLogic(resign: false))
                .AddResponse(DeskLogic.ApplyAnswer, cancelText: true)
                .CreateAndRegister();

            // This is the same DeskLogic class as the apply line, with the flag flipped; its
            // visibility rule keeps the two lines from ever showing together.
            DialogObject resignLine = Dialogs.Builder("dr_desk_resign")
                .SetText("I'd like to resign from the force.")
                .SetDialogLogic(new DeskLogic(resign: true))
                .AddResponse(DeskLogic.ResignAnswer, cancelText: true)
                .CreateAndRegister();

            // The reply is given as a method rather than fixed text, as with the briefing and the
            // two phone-number lines.
            DialogObject badgeLine = Dialogs.Builder("dr_badge")
                .SetText("Enforcer Division. I need your cooperation.")
                .SetDialogLogic(new BadgeLogic())
                .AddResponse(BadgeLogic.Answer, cancelText: true)
                .CreateAndRegister();

            DialogObject whichDivision = Dialogs.Builder("dr_division")
                .SetText("Remind me, which division are you with?")
                .SetDialogLogic(new DivisionLogic())
                .AddResponse("Does it matter? We all work for the same city.", cancelText: true)
                .CreateAndRegister();
            // Lines passed to CaptainCalls.Track pair a fixed reply with the logic class's Act
            // method and a log tag; the tags used here are "[dialog]", "[tasks]", "[doze]" and
            // "[phone]".
            CaptainCalls.Track(whichDivision, DivisionLogic.Act, "[dialog]");

            DialogObject howsWork = Dialogs.Builder("dr_hows_work")
                .SetText("How's work?")
                .SetDialogLogic(new HowsWorkLogic())
                .AddResponse("Busy. Always busy.", cancelText: true)
                .CreateAndRegister();
            CaptainCalls.Track(howsWork, HowsWorkLogic.Act, "[dialog]");

            DialogObject taskSummons = Dialogs.Builder("dr_task_summons")
                .SetText("You're wanted at the station. Here's a summons.")
                .SetDialogLogic(new SummonsLogic())
                .AddResponse("A summons? Fine. I'll come by.", cancelText: true)
                .CreateAndRegister();
            CaptainCalls.Track(taskSummons, SummonsLogic.Act, "[tasks]");

            DialogObject taskCanvass = Dialogs.Builder("dr_task_canvass")
                .SetText("Did you see anything unusual around here?")
                .SetDialogLogic(new CanvassLogic())
                .AddResponse("Can't say I did.", cancelText: true)
                .CreateAndRegister();
            CaptainCalls.Track(taskCanvass, CanvassLogic.Act, "[tasks]");

            DialogObject taskAsk = Dialogs.Builder("dr_task_ask")
                .SetText("Anything for me?")
                .SetDialogLogic(new AskForWorkLogic())
                .AddResponse("Nothing right now.", cancelText: true)
                .CreateAndRegister();
            CaptainCalls.Track(taskAsk, AskForWorkLogic.Act, "[tasks]");

            DialogObject taskMoreTime = Dialogs.Builder("dr_task_more_time")
                .SetText("I need more time on this one.")
                .SetDialogLogic(new MoreTimeLogic())
                .AddResponse("Fine. One more shift.", cancelText: true)
                .CreateAndRegister();
            CaptainCalls.Track(taskMoreTime, MoreTimeLogic.Act, "[tasks]");

            DialogObject taskGiveUp = Dialogs.Builder("dr_task_give_up")
                .SetText("I can't crack this one.")
                .SetDialogLogic(new GiveUpLogic())
                .AddResponse("All right. I'll give it back.", cancelText: true)
                .CreateAndRegister();
            CaptainCalls.Track(taskGiveUp, GiveUpLogic.Act, "[tasks]");

            DialogObject nudgeOnIt = Dialogs.Builder("dr_task_nudge_on_it")
                .SetText("Not yet. I'm on it.")
                .SetDialogLogic(new NudgeLogic(sorry: false))
                .AddResponse("Right. Let me know.", cancelText: true, removeOnAnswer: true)
                .ModifyDialogOptions(o => o.ranking = TopRanking)
                .CreateAndRegister();
            CaptainCalls.Track(nudgeOnIt, NudgeLogic.ActOnIt, "[tasks]");

            DialogObject nudgeSorry = Dialogs.Builder("dr_task_nudge_sorry")
                .SetText("Sorry, it got away from me. I'll get it done.")
                .SetDialogLogic(new NudgeLogic(sorry: true))
                .AddResponse("Right. Let me know.", cancelText: true, removeOnAnswer: true)
                .ModifyDialogOptions(o => o.ranking = TopRanking - 1)
                .CreateAndRegister();
            CaptainCalls.Track(nudgeSorry, NudgeLogic.ActSorry, "[tasks]");

            // The captain was caught asleep.
            DialogObject dozeHuh = Dialogs.Builder("dr_doze_huh")
                .SetText("...Huh? I'm up. I'm up.")
                .SetDialogLogic(new WokeLogic(secret: false))
                .AddResponse("You fell asleep.", cancelText: true)
                .ModifyDialogOptions(o => o.ranking = TopRanking)
                .CreateAndRegister();
            CaptainCalls.Track(dozeHuh, WokeLogic.ActHuh, "[doze]");

            // As with the nudges, the secret line ranks one below the huh line (49 against 50),
            // but only this line of the pair removes itself once answered.
            DialogObject dozeSecret = Dialogs.Builder("dr_doze_secret")
                .SetText("Don't tell the captain.")
                .SetDialogLogic(new WokeLogic(secret: true))
                .AddResponse("You fell asleep.", cancelText: true, removeOnAnswer: true)
                .ModifyDialogOptions(o => o.ranking = TopRanking - 1)
                .CreateAndRegister();
            CaptainCalls.Track(dozeSecret, WokeLogic.ActSecret, "[doze]");

            // Fetch a loitering citizen out of the crowd.
            DialogObject fetch = Dialogs.Builder("dr_fetch")
                .SetText("Could you get someone out here for me?")
                .SetDialogLogic(new FetchLogic())
                .AddResponse("Let me see.", cancelText: true)
                .CreateAndRegister();
            CaptainCalls.Track(fetch, FetchLogic.Act, "[dialog]");

            DialogObject fetchHousemate = Dialogs.Builder("dr_fetch_housemate")
                .SetText("Is anyone else home? I'd like a word with them too.")
                .SetDialogLogic(new HousemateLogic())
                .AddResponse("Hold on.", cancelText: true)
                .CreateAndRegister();
            CaptainCalls.Track(fetchHousemate, HousemateLogic.Act, "[dialog]");

            // Introduce yourself and get a name logged into the case.
            DialogObject introduce = Dialogs.Builder("dr_introduce")
                .SetText("I'm a detective with the Enforcer Division. And you are?")
                .SetDialogLogic(new IntroduceLogic())
                .AddResponse("Sure, detective. Here's my name.", cancelText: true)
                .CreateAndRegister();
            // Line is set before Track, so IntroduceLogic can reach its own registered line.
            IntroduceLogic.Line = introduce;
            CaptainCalls.Track(introduce, IntroduceLogic.Act, "[dialog]");

            DialogObject cityHallNumber = Dialogs.Builder("dr_city_hall_number")
                .SetText("What's the number for City Hall again?")
                .SetDialogLogic(new CityHallNumberLogic())
                .AddResponse(CityHallNumberLogic.Answer, cancelText: true)
                .CreateAndRegister();

            DialogObject captainNumber = Dialogs.Builder("dr_captain_number")
                .SetText("What's the captain's home number?")
                .SetDialogLogic(new CaptainNumberLogic())
                .AddResponse(CaptainNumberLogic.Answer, cancelText: true)
                .CreateAndRegister();

            // Lines said over the phone.
            DialogObject putCaptainOn = Phone("dr_phone_put_captain_on",
                "Can you put me through to the captain?", new PutCaptainOnLogic());

            // Each Phone call ties its line to the phone data key and tracks it with the "[phone]"
            // tag; see Phone below.
            DialogObject extraShift = Phone("dr_phone_extra_shift",
                "Any extra shifts going?", new ExtraShiftLogic());

            DialogObject hurryLab = Phone("dr_phone_hurry_lab",
                "Can you hurry the lab on my print search?", new HurryLabLogic());

            DialogObject transferCall = Phone("dr_phone_transfer",
                "I'd like a transfer to another division.", new TransferLogic());

            // Being taken to hospital: the division pays.
            DialogObject hospitalBill = Dialogs.Builder("dr_hospital_bill")
                .SetText("Bill it to the Enforcer Division.")
                .SetDialogLogic(new HospitalBillLogic())
                .ModifyDialogOptions(o =>
                {
                    // The hospital line is the only one built here with no AddResponse; its
                    // options mark it as a hospital decision.
                    o.hospitalDecisionOption = true;
                    // With useSuccessTest off and a cost of 0, choosing this line involves no
                    // check and no charge.
                    o.useSuccessTest = false;
                    // Ranking 6 is far below the 50 and 49 used for the nudge and doze lines.
                    o.ranking = 6;
                    o.cost = 0;
                })
                .CreateAndRegister();
            // The registered line is stored on HospitalBillLogic, in the same way as
            // IntroduceLogic.Line.
            HospitalBillLogic.Line = hospitalBill;
            // Register is called only after every Track call above, so it runs once all tracked
            // lines exist.
            CaptainCalls.Register();

            // The preset pointers recorded next let DeadPresetProbe tell a destroyed preset of
            // this mod from a foreign one; a line whose Preset is null is skipped, so it never
            // enters Ours.
            Plugin.Log.LogInfo("[dialog] registered the crime scene briefing and access, the city hall desk, the badge, the phone lines and the hospital bill.");

            // Keep the presets from being unloaded (see DialogKeepAlive).
            DialogKeepAlive.Protect();

            // Remember our presets so a destroyed one can be told apart from a foreign one.
            foreach (DialogObject d in new[] { briefingLine, applyLine, resignLine, badgeLine, whichDivision,
                howsWork, introduce, captainNumber, cityHallNumber, taskSummons, taskCanvass, taskAsk,
                taskMoreTime, taskGiveUp, nudgeOnIt, nudgeSorry, dozeHuh, dozeSecret, fetch, fetchHousemate,
                putCaptainOn, extraShift, hurryLab, transferCall, hospitalBill })
                if (d.Preset != null) DeadPresetProbe.Ours.Add(((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)d.Preset).Pointer);

            // Place passes only non-empty msgIDs, so a line with no preset or an empty msgID is
            // dropped from its category and the others are still filed.
            Place("Investigation", briefingLine);
            Place("Badge", badgeLine, taskSummons, fetch, fetchHousemate);
            // "Dialogue" is passed twice, once for the doze lines and once for CaptainCalls.Lines;
            // each Place call makes its own Install call.
            Place("Dialogue", dozeHuh, dozeSecret);
            Place("Work", applyLine, resignLine, whichDivision, howsWork, taskAsk, taskMoreTime,
                taskGiveUp, nudgeOnIt, nudgeSorry, taskCanvass, introduce, captainNumber, cityHallNumber,
                putCaptainOn, extraShift, hurryLab, transferCall);
            // CaptainCalls.Lines is read after Register, at the end of Install.
            Place("Dialogue", CaptainCalls.Lines.ToArray());
            Place("Medical", hospitalBill);
        }

        /// <summary>
        /// A phone line to an enforcer: tied to the phone data key, with the reply handled
        /// by the logic's own action.
        /// </summary>
        private static DialogObject Phone(string name, string text, PhoneLogic logic)
        {
            // Every phone line shares the placeholder reply "..." and is tied to
            // Evidence.DataKey.phone, unlike the face-to-face lines above.
            DialogObject o = Dialogs.Builder(name)
                .SetText(text)
                .SetDialogLogic(logic)
                .AddResponse("...", cancelText: true)
                .ModifyDialogOptions(p => p.tiedToKey = Evidence.DataKey.phone)
                .CreateAndRegister();
            // Track receives the instance's own Act, so each PhoneLogic subclass supplies the
            // action for its line.
            CaptainCalls.Track(o, logic.Act, "[phone]");
            return o;
        }

        /// <summary>Files the lines under a category of the dialog menu.</summary>
        private static void Place(string category, params DialogObject[] lines)
            => DialogUiReworkBridge.Install(category, lines.Select(d => d.Preset?.msgID).Where(id => !string.IsNullOrEmpty(id)).ToArray(), "Dialogue");
    }
}
