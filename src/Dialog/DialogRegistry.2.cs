/*
 * Builds, registers, protects and files every dialog line of the mod. Install creates each line
 * through Dialogs.Builder, giving it its logic and either fixed response text or a method called
 * for the reply. Lines with an Act callback are handed to CaptainCalls.Track, and all the phone
 * lines go through the Phone helper. Only after all lines exist does Install call
 * CaptainCalls.Register and DialogKeepAlive.Protect, record each preset pointer for
 * DeadPresetProbe, and place the lines in their categories.
 */
using System.Linq;
using BepInEx.Logging;
using SOD.Common.Helpers.DialogObjects;
using SOD.Common.Lib;
using UnityEngine;
using DetectiveRoutine.Model;

namespace DetectiveRoutine.Dialog;

/// <summary>
/// Registers the mod's dialog lines through SOD.Common's Dialogs builder, protects their presets
/// and files them under their categories.
/// </summary>
public static class DialogRegistry
{
    public static void Install()
    {
        // Asked of the officer guarding a crime scene.
        var briefing = new BriefingLogic();
        // The response is an instance method, so it reads the _subject that this same
        // BriefingLogic stored when the option was shown or chosen.
        var briefingLine = Dialogs.Builder("dr_briefing")
            .SetText("What have we got?")
            .SetDialogLogic(briefing)
            .AddResponse(briefing.Answer)
            .CreateAndRegister();

        var access = new SceneAccessLogic();
        var accessLine = Dialogs.Builder("dr_scene_access")
            .SetText("I need to take a look inside.")
            .SetDialogLogic(access)
            .AddResponse(SceneAccessLogic.Answer)
            .CreateAndRegister();

        var report = new StreetReportLogic();
        var reportLine = Dialogs.Builder("dr_scene_report")
            .SetText("Detective here, reporting in.")
            .SetDialogLogic(report)
            .AddResponse("About time, detective. Have a look around.")
            .CreateAndRegister();
        // The line is tracked with the logic's Act callback and a log tag, here "[access]".
        CaptainCalls.Track(reportLine, StreetReportLogic.Act, "[access]");

        // City hall reception: apply to or resign from the force.
        var apply = new DeskLogic(false);
        // Apply and resign share DeskLogic; the constructor flag is the only difference between
        // the two instances.
        var applyLine = Dialogs.Builder("dr_desk_apply")
            .SetText("I'd like to apply as a detective.")
            .SetDialogLogic(apply)
            .AddResponse(DeskLogic.ApplyAnswer)
            .CreateAndRegister();

        var resign = new DeskLogic(true);
        var resignLine = Dialogs.Builder("dr_desk_resign")
            .SetText("I'd like to resign from the force.")
            .SetDialogLogic(resign)
            .AddResponse(DeskLogic.ResignAnswer)
            .CreateAndRegister();

        // The badge.
        var badge = new BadgeLogic();
        var badgeLine = Dialogs.Builder("dr_badge")
            .SetText("Enforcer Division. I need your cooperation.")
            .SetDialogLogic(badge)
            .AddResponse(BadgeLogic.Answer)
            .CreateAndRegister();

        // Which division a colleague works for
        var division = new DivisionLogic();
        var divisionLine = Dialogs.Builder("dr_division")
            .SetText("Which division are you with?")
            .SetDialogLogic(division)
            .AddResponse("Does it matter? We all work for the same city.")
            .CreateAndRegister();
        CaptainCalls.Track(divisionLine, DivisionLogic.Act, "[dialog]");

        var intro = new IntroduceLogic();
        var introLine = Dialogs.Builder("dr_introduce")
            .SetText("I'm a detective with the Enforcer Division. And you are?")
            .SetDialogLogic(intro)
            .AddResponse("Sure, detective. Here's my name.")
            .CreateAndRegister();
        // The built line is kept on IntroduceLogic before it is tracked.
        IntroduceLogic.Line = introLine;
        CaptainCalls.Track(introLine, IntroduceLogic.Act, "[dialog]");

        // The captain's home number
        var captainNumber = new CaptainNumberLogic();
        var captainNumberLine = Dialogs.Builder("dr_captain_number")
            .SetText("What's the captain's home number?")
            .SetDialogLogic(captainNumber)
            .AddResponse(CaptainNumberLogic.Answer)
            .CreateAndRegister();

        // Telephone lines, tied to the phone key
        var putCaptainOn = Phone("dr_phone_put_captain_on",
            "Can you put me through to the captain?", new PutCaptainOnLogic());

        var extraShift = Phone("dr_phone_extra_shift", "Any extra shifts going?", new ExtraShiftLogic());

        var hurryLab = Phone("dr_phone_hurry_lab", "Can you hurry the lab on my print search?", new HurryLabLogic());

        var transfer = Phone("dr_phone_transfer",
            "I'd like a transfer to another division.", new TransferLogic());

        // A hospital decision option that bills the stay to the force, with no skill test.
        var hospitalBill = Dialogs.Builder("dr_hospital_bill")
            .SetText("Bill it to the Enforcer Division.")
            .SetDialogLogic(new HospitalBillLogic())
            .ModifyDialogOptions(p =>
            {
                // Makes this a hospital decision option with no success test and no cost; the
                // ranking of 6 is passed as it stands.
                p.hospitalDecisionOption = true;
                p.useSuccessTest = false;
                p.ranking = 6;
                p.cost = 0;
            })
            .CreateAndRegister();
        // The registered line is kept on HospitalBillLogic.Line.
        HospitalBillLogic.Line = hospitalBill;

        // Runs after every Track call above, including those made inside Phone.
        CaptainCalls.Register();

        Plugin.Log.LogInfo(
            $"[dialog] registered the crime scene briefing and access, the city hall desk, the badge, the phone lines and the hospital bill.");

        // Once every line exists, protect their presets from unloading.
        DialogKeepAlive.Protect();

        // The same presets, by pointer, for DeadPresetProbe.
        foreach (var line in new[] { briefingLine, accessLine, reportLine, applyLine, resignLine, badgeLine,
            divisionLine, introLine, captainNumberLine, putCaptainOn, extraShift, hurryLab, transfer, hospitalBill })
        {
            // A line whose preset is null is skipped, so it is never counted as ours.
            if (line.Preset != null) DeadPresetProbe.Ours.Add(line.Preset.Pointer);
        }

        // One Place() per category
        Place("Investigation", briefingLine, accessLine, reportLine);
        Place("Confrontation", badgeLine);
        Place("Work", applyLine, resignLine, divisionLine, introLine, captainNumberLine, putCaptainOn,
            extraShift, hurryLab, transfer);
        // The Dialogue category takes whatever CaptainCalls.Lines holds after Register has run.
        Place("Dialogue", CaptainCalls.Lines.ToArray());
        Place("Medical", hospitalBill);
    }

    /// <summary>
    /// Each phone line gets the placeholder reply "...", is tied to the phone key, and is tracked
    /// with its logic's Act and the "[phone]" tag; the returned line is then protected and placed
    /// like the others.
    /// </summary>
    static DialogObject Phone(string name, string text, PhoneLogic logic)
    {
        var line = Dialogs.Builder(name)
            .SetText(text)
            .SetDialogLogic(logic)
            .AddResponse("...")
            .ModifyDialogOptions(p => p.tiedToKey = Evidence.DataKey.phone)
            .CreateAndRegister();

        CaptainCalls.Track(line, logic.Act, "[phone]");
        return line;
    }

    /// <summary>
    /// Files these lines under a category by their message ids.
    /// </summary>
    static void Place(string category, params DialogObject[] lines)
    {
        // Null presets and empty message ids are filtered out, so a category can receive fewer ids
        // than lines, or none at all. "Dialogue" is passed as the third argument for every
        // category.
        DialogUiReworkBridge.Install(category,
            lines.Select(d => d.Preset?.msgID).Where(id => !string.IsNullOrEmpty(id)).ToArray(), "Dialogue");
    }
}
