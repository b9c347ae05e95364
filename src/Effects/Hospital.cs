/*
 * Watches each player knockout to see whether it ends in a hospital ward, and if so cancels the
 * employed player's shifts for the next game day and sends a captain's memo. KoPatch opens the
 * watch by stamping the game time in _koAt. Tick, polled from outside, then checks about once per
 * real second whether the player is in a ward, or gives up. FeesPatch ends the watch the same way
 * when the medical fees are paid. BillDivision runs the game's own fee payment with _billing
 * raised, so that hook can tell who paid, and keeps game-time stamps of division-paid bills to
 * choose between a plain message and a memo.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Lib = SOD.Common.Lib;

namespace DetectiveRoutine.Effects;

/// <summary>
/// If the player ends up in a hospital ward after being knocked out, the captain cancels every
/// shift starting in the next 24 hours. The division can also pay the medical fees, and the
/// captain grumbles once that happens too often in a fortnight.
/// </summary>
public static class Hospital
{
    /// <summary>
    /// Matched against the name of the address preset at the player's current location to recognise
    /// a hospital ward.
    /// </summary>
    public const string WardPreset = "HospitalWard";
    /// <summary>
    /// Passed to Shifts.CancelWithin as the length of the cancellation window, in game hours,
    /// counted from the moment of admission.
    /// </summary>
    const float WindowHours = 24f;
    /// <summary>
    /// Game hours after the knockout before the watch gives up, even if the player is still knocked
    /// out.
    /// </summary>
    const float WaitHours = 12f;
    const float BillWindowHours = 336f; // one fortnight of game time
    /// <summary>
    /// Game time of the knockout being watched; -1 means no watch. Every path that ends a watch
    /// sets it back to -1, and KoPatch only starts a new watch when it is negative.
    /// </summary>
    static float _koAt = -1f;
    /// <summary>
    /// Real (unscaled) time at which the knockout sequence was first seen as over, or -1 while it
    /// is still running or not yet checked.
    /// </summary>
    static float _upSince = -1f;
    /// <summary>
    /// Real time before which TickInner does nothing, so the checks run about once a second; Reset
    /// leaves it alone.
    /// </summary>
    static float _nextCheck;
    /// <summary>
    /// Pointer of the last bed EnsureBillOption looked at, so each bed object is inspected only
    /// once; IntPtr.Zero after Reset makes the next bed count as new.
    /// </summary>
    static IntPtr _bedChecked;
    /// <summary>
    /// Game-time stamps of each division-paid bill, pruned to the last fortnight whenever a new
    /// bill is added.
    /// </summary>
    static List<float> _bills = new List<float>();

    /// <summary>
    /// Ends any watch and forgets bills and the checked bed; _upSince is left as is because KoPatch
    /// clears it when the next watch starts.
    /// </summary>
    public static void Reset() { _koAt = -1f; _bills = new List<float>(); _bedChecked = IntPtr.Zero; }

    /// <summary>Saved with the rest of the detective's state, so the count of division-paid
    /// bills is not restarted by a save and load.</summary>
    public static List<float> SaveBills() => new List<float>(_bills);
    /// <summary>
    /// Adopts the given list itself rather than a copy, and turns null into an empty list so the
    /// pruning in BillDivision always has a list.
    /// </summary>
    public static void LoadBills(List<float> bills) => _bills = bills ?? new List<float>();

    /// <summary>
    /// Adds the line that bills the division to the hospital bedside choices, once per bed.
    /// Does nothing if the bed already offers it, or without a bed.
    /// </summary>
    public static void EnsureBillOption()
    {
        // Both the bed and the billing line's preset may be missing; either one missing means
        // there is nothing to add.
        var bed = CityData.Instance?.hospitalBed;
        var preset = Dialog.HospitalBillLogic.Line?.Preset;
        if (bed == null || preset == null || bed.Pointer == _bedChecked) return;
        // Recorded before the scan, so a bed that already offers the line is not scanned again on
        // later ticks either.
        _bedChecked = bed.Pointer;
        Il2CppSystem.Collections.Generic.List<EvidenceWitness.DialogOption> existing = null;
        // Options are grouped by the preset's tiedToKey; a missing key or missing dictionary
        // leaves existing null and goes straight to adding.
        if (bed.dialogOptions != null && bed.dialogOptions.TryGetValue(preset.tiedToKey, out var found))
            existing = found;
        if (existing != null)
            foreach (var o in existing)
                if (o?.preset != null && o.preset.Pointer == preset.Pointer)
                {
                    if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo("[hospital] the bedside already offers 'Bill it to the Enforcer Division.'");
                    return;
                }
        // Reached only when no option under that key points at the same preset, so the line is
        // added once per bed.
        bed.AddDialogOption(preset.tiedToKey, preset);
        Plugin.Log.LogInfo("[hospital] added 'Bill it to the Enforcer Division.' to the hospital bedside choices");
    }

    /// <summary>
    /// The factory medical fee, read from the factory's own preset, after any sync disk discount.
    /// </summary>
    static int VanillaFee()
    {
        // Without the dialog list there is no fee to read, and 0 makes the messages leave out the
        // amount.
        var presets = Toolbox.Instance?.allDialog;
        if (presets == null) return 0;
        foreach (var preset in presets)
            if (preset != null && preset.name == "PayMedicalFees")
            {
                // The cost is read with no speaker or target passed.
                float f = preset.GetCost(null, null);
                // The sync disk effect is used as a fraction off the fee, 0 when there is no
                // upgrade controller.
                float upgrade = UpgradeEffectController.Instance?.GetUpgradeEffect(SyncDiskPreset.Effect.MedicalPayments) ?? 0f;
                // For example, a cost of 500 with an effect of 0.25 gives 375; an effect above 1
                // would make the fee negative, so it is clamped to 0.
                return System.Math.Max(0, UnityEngine.Mathf.RoundToInt(f * (1f - upgrade)));
            }
        // No preset named PayMedicalFees was found.
        return 0;
    }

    /// <summary>
    /// True only while BillDivision's own PayMedicalFees call runs, so FeesPatch can word its log
    /// as the division paying.
    /// </summary>
    static bool _billing;

    /// <summary>
    /// Runs the factory PayMedicalFees on the division's behalf, then counts the bills the
    /// division paid in the last fortnight: a message below the limit, a captain's memo from it on.
    /// </summary>
    public static void BillDivision(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
        NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef)
    {
        int fee = 0;
        // The fee is worked out before paying; if this fails, the bill still goes through and the
        // messages leave out the amount.
        try { fee = VanillaFee(); } catch (Exception e) { Plugin.Log.LogWarning($"[hospital] could not work out the fee: {e.Message}"); }
        _billing = true;
        // Falls back to the shared DialogController when none was passed. If the payment throws,
        // no bill is stamped or counted, and finally still lowers _billing.
        try { (instance ?? DialogController.Instance).PayMedicalFees(saysTo, saysToInteractable, where, saidBy, success, roomRef, jobRef); }
        catch (Exception e) { Plugin.Log.LogError($"[hospital] recovery on the division's bill failed: {e}"); return; }
        finally { _billing = false; }

        // Only bills from the last fortnight of game time count; saves carry the stamps.
        float now = SessionData.Instance.gameTime;
        // Keeps stamps from the last 336 game hours up to one hour ahead. With now = 1000 that is
        // 664 to 1001, so stamps from a later point in time, such as an older save's future, are
        // dropped.
        _bills.RemoveAll(t => t < now - BillWindowHours || t > now + 1f);
        _bills.Add(now);
        // The count includes the bill just added.
        int count = _bills.Count;
        Plugin.Log.LogInfo($"[hospital] the division paid the medical fees (Cr {fee}); division-paid stays in 14 days: {count}");
        // The configured limit is raised to at least 1, so a value of 0 or below behaves like 1
        // and every bill brings a memo.
        int limit = System.Math.Max(1, Plugin.Cfg.HospitalGrumbleAfter.Value);
        // With a limit of 3, the first two bills in a fortnight get a message; the third gives
        // level 0, the fourth level 1, and the fifth and later use the sternest texts.
        if (count < limit)
        {
            Lib.GameMessage.Broadcast(fee > 0 ? $"{PayerName()} covered your hospital bill (Cr {fee})."
                : $"{PayerName()} covered your hospital bill.");
            return;
        }
        // The level is how far the count has passed the limit, starting at 0 on the bill that
        // reaches it.
        Model.Captain.Memo("Hospital bill", BillMemo(count, count - limit, fee), true);
    }

    /// <summary>
    /// The name of the division that paid, or "Your division" if it has none.
    /// </summary>
    static string PayerName()
    {
        // Falls back to a generic name when there is no division or its name is blank.
        string name = Model.Employment.Division?.name;
        return string.IsNullOrWhiteSpace(name) ? "Your division" : name;
    }

    /// <summary>
    /// Spells out counts up to five and uses digits after that, so the result is never empty.
    /// </summary>
    static string Times(int n) => n switch { 1 => "once", 2 => "twice", 3 => "three times", 4 => "four times", 5 => "five times", _ => $"{n} times" };

    /// <summary>
    /// The captain's memo about a repeated hospital bill, sterner the further the count is past the limit.
    /// </summary>
    static string BillMemo(int count, int level, int fee)
    {
        // capitalTimes upper-cases the first letter for lines where the count opens a sentence;
        // times is never empty, so both the index and the range are defined.
        string cost = fee > 0 ? $"Cr {fee}" : "the bill", times = Times(count), capitalTimes = times[0].ToString().ToUpperInvariant() + times[1..];
        // Level 0, the first bill at the limit: six arrays of lines are handed to
        // CaptainVoice.Pick, each mixing the worded count with the fee or "the bill".
        if (level <= 0) return Model.CaptainVoice.Pick(
            new[]
            {
                "|receiver.casualname|, the hospital sent us your bill again. That's " + times + " this fortnight. The division isn't your insurance company.",
                $"|receiver.casualname|, another hospital bill on the division's desk: {cost}. {capitalTimes} in two weeks. " +
                    "Watch yourself out there.",
                "|receiver.casualname|, accounts just asked me why the division keeps paying your hospital bills. " + capitalTimes + " this fortnight. I didn't have a good answer.",
            },
            new[]
            {
                $"|receiver.casualname|, hospital bill. {cost}. {capitalTimes} this fortnight. We're not your insurance.",
                "|receiver.casualname|, " + times + " in two weeks the hospital has billed us for you. Be more careful.",
            },
            new[]
            {
                $"|receiver.casualname|, the hospital sent us your bill again: {cost}. That's {times} this fortnight. " +
                    "The money I can handle. I'd just rather you didn't keep getting hurt.",
                $"|receiver.casualname|, {cost} from the hospital, {times} in two weeks now. Are you all right? Watch yourself out there.",
            },
            new[]
            {
                $"|receiver.casualname|, the hospital called about you again. {capitalTimes} this fortnight! I nearly dropped the phone. The bill's {cost}.",
                $"|receiver.casualname|, another hospital bill: {cost}. {capitalTimes} in two weeks. Every time accounts rings, I think it's worse news.",
            },
            new[]
            {
                $"|receiver.casualname|, the division has paid {cost} for your hospital stay. That's {times} this fortnight. " +
                    "The medical budget is not meant for repeat visits.",
                $"|receiver.casualname|, hospital invoice received: {cost}. {capitalTimes} this fortnight. I've had to log it with accounts.",
            },
            new[]
            {
                $"|receiver.casualname|, the hospital sent us your bill again: {cost}. That's {times} this fortnight. " +
                    "They've asked whether you'd like a loyalty card. Watch yourself out there.",
                $"|receiver.casualname|, {cost} from the hospital, {times} in two weeks. I'm glad you're in one piece; " +
                    "accounts is less glad. Watch yourself out there.",
            });
        // Level 1, one bill past the limit.
        if (level == 1) return Model.CaptainVoice.Pick(
            new[]
            {
                $"|receiver.casualname|, {times} in two weeks. I signed off on {cost} for your bed this morning, " +
                    "and I'm running out of ways to explain it upstairs.",
                "|receiver.casualname|, the ward knows the division's account number by heart now. That's " + times + " this fortnight. Whatever you're doing, stop doing it.",
                $"|receiver.casualname|, {cost}. Again. {capitalTimes} this fortnight. " +
                    "This budget is supposed to cover the whole division, not one detective.",
            },
            new[]
            {
                $"|receiver.casualname|, {cost}. Again. {capitalTimes} this fortnight. Stop it. I need you in one piece.",
                "|receiver.casualname|, " + times + " in two weeks. Whatever you're doing, stop.",
            },
            new[]
            {
                $"|receiver.casualname|, {times} in two weeks. I signed off on {cost} this morning, and honestly I'm more worried than annoyed. " +
                    "Slow down a little.",
                "|receiver.casualname|, the ward knows your name by now. That's " + times + " this fortnight. Please look after yourself.",
            },
            new[]
            {
                $"|receiver.casualname|, {times} in two weeks. I signed {cost} for your bed and my pen was shaking. " +
                    "I don't know how to explain this upstairs.",
                $"|receiver.casualname|, {cost}, again. {capitalTimes} this fortnight. One of these times it won't be a bill, it'll be a call.",
            },
            new[]
            {
                $"|receiver.casualname|, {times} in two weeks. I approved {cost} this morning and had to attach a written justification. " +
                    "I'd rather not write another.",
                $"|receiver.casualname|, {cost}. {capitalTimes} this fortnight. The medical budget covers the whole division, not one detective.",
            },
            new[]
            {
                $"|receiver.casualname|, {times} in two weeks. I signed off on {cost} for your bed this morning. " +
                    "At this rate we should have your name stitched on the pillow.",
                "|receiver.casualname|, the ward knows the division's account number by heart now. " + capitalTimes + " this fortnight. I'm glad you keep coming back from there. I'd be gladder if you stopped going.",
            });
        // Every level from 2 up shares these lines.
        return Model.CaptainVoice.Pick(
            new[]
            {
                "|receiver.casualname|, " + times + " in two weeks. I am not paying for a private room at City Hall. Next time, think before you walk into whatever keeps putting you there.",
                "|receiver.casualname|, accounts have stopped asking and started sending me the bills directly. " + capitalTimes + " this fortnight. I want a detective, not a patient.",
                $"|receiver.casualname|, {cost}, and that's {times} this fortnight. The division isn't your insurance company, " +
                    "and I'm done pretending otherwise.",
                $"|receiver.casualname|, {cost}. {capitalTimes} in two weeks. The nurses have started asking after you by name. " +
                    "That is not a good sign.",
                $"|receiver.casualname|, another bed, another bill: {cost}. That's {times} this fortnight. " +
                    "If you're trying to set a record, you've set it.",
            },
            new[]
            {
                $"|receiver.casualname|, {cost}. {capitalTimes} this fortnight. I want a detective, not a patient.",
                "|receiver.casualname|, " + times + " in two weeks. I need you at your desk, not in a hospital bed.",
                $"|receiver.casualname|, {cost}. {capitalTimes}. Enough.",
                "|receiver.casualname|, " + times + " this fortnight. Next time, stay on your feet.",
            },
            new[]
            {
                $"|receiver.casualname|, {times} in two weeks. I'll pay {cost}, I'll always pay it. But I need you to stop " +
                    "walking into whatever keeps putting you there.",
                $"|receiver.casualname|, {cost}, {times} this fortnight. I'm not angry. I'm scared for you. Take care of yourself.",
                $"|receiver.casualname|, {times} in two weeks. The bill's paid, {cost}, don't think about it. " +
                    "Think about why you keep ending up there.",
                "|receiver.casualname|, I've stopped counting the money and started counting the times: " + times + " this fortnight. Come and talk to me if something's wrong.",
            },
            new[]
            {
                $"|receiver.casualname|, {times} in two weeks. Accounts send me the bills directly now: {cost}. I can't sleep for thinking about it.",
                $"|receiver.casualname|, {cost}. {capitalTimes} this fortnight. Every time the phone rings I think it's the hospital. Please stop.",
                $"|receiver.casualname|, {times} in two weeks. I keep a bottle of antacids in my desk now. {cost}. Please.",
                $"|receiver.casualname|, the hospital again, {cost}. {capitalTimes} this fortnight. I've started flinching at the word 'ward'.",
            },
            new[]
            {
                $"|receiver.casualname|, {cost}, and that's {times} this fortnight. Accounts has opened a file on it. " +
                    "The division isn't your insurance company.",
                "|receiver.casualname|, " + times + " in two weeks. I've been asked to report on it formally. I want a detective, not a patient.",
                $"|receiver.casualname|, {cost}. {capitalTimes} this fortnight. I've had to fill in the incident form again. " +
                    "The form has a box for 'cause'. I'd like to be able to fill it in.",
                $"|receiver.casualname|, hospital invoice: {cost}, {times} in two weeks. This is now a standing item on my report upstairs.",
            },
            new[]
            {
                $"|receiver.casualname|, {cost}. {capitalTimes} this fortnight. The nurses have started sending me holiday cards. " +
                    "Please stay out of there; I'm running out of shelf space.",
                "|receiver.casualname|, " + times + " in two weeks. At this rate the hospital will start sending you a Christmas card. And me the bill.",
                $"|receiver.casualname|, another bed, another bill: {cost}. That's {times} this fortnight. " +
                    "I'd send flowers, but the flower money went on the bed.",
                "|receiver.casualname|, " + times + " in two weeks. I'm told the hospital food is terrible, so it must be the company. Stay on your feet, would you?",
            });
    }

    /// <summary>
    /// Any exception ends the watch, so a failing check is not repeated on every later tick.
    /// </summary>
    public static void Tick()
    {
        try { TickInner(); }
        catch (Exception e) { Plugin.Log.LogError($"[hospital] {e}"); _koAt = -1; }
    }

    static void TickInner()
    {
        // Nothing runs between checks or without a watch, so the bedside option is only ensured
        // while a knockout is being watched.
        if (_koAt < 0 || UnityEngine.Time.unscaledTime < _nextCheck) return;
        try { EnsureBillOption(); }
        catch (Exception e) { Plugin.Log.LogWarning($"[hospital] could not check the bedside choices: {e.Message}"); }
        // The next check is scheduled before the player and session lookups, so a missing player
        // is simply tried again a second later.
        _nextCheck = UnityEngine.Time.unscaledTime + 1f;
        var player = Player.Instance;
        var session = SessionData.Instance;
        if (player == null || session == null) return;
        var address = player.currentGameLocation?.thisAsAddress;
        // Being in a ward settles it at once, whatever the knockout timers show.
        if (address?.addressPreset != null && address.addressPreset.name == WardPreset)
        {
            Admitted($"woke up at {address.name}");
            return;
        }
        // The watch ends once the KO sequence has been over for 30 seconds of real time,
        // or after WaitHours of game time.
        if (player.playerKOInProgress) _upSince = -1;
        else if (_upSince < 0) _upSince = UnityEngine.Time.unscaledTime;
        // For example, a knockout at game hour 100 is given up after hour 112, and a player seen
        // up at real second 50 is given up after second 80, whichever comes first.
        if (session.gameTime > _koAt + WaitHours || (_upSince >= 0 && UnityEngine.Time.unscaledTime > _upSince + 30f))
        {
            if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo("[hospital] the KO didn't end in a hospital ward");
            _koAt = -1;
        }
    }

    static void Admitted(string how)
    {
        // The watch ends first, so a later ward check or fee hook for the same knockout does not
        // cancel shifts a second time.
        _koAt = -1;
        Plugin.Log.LogInfo($"[hospital] the player is in hospital ({how})");
        // An unemployed player's admission is only logged.
        if (!Model.Employment.Employed) return;
        // Cancels shifts starting within the next 24 game hours and returns those it cancelled.
        var cancelled = Model.Shifts.CancelWithin(SessionData.Instance.gameTime, WindowHours, "hospital");
        if (cancelled.Count == 0) { Plugin.Log.LogInfo("[hospital] no shifts in the next 24 hours to cancel"); return; }
        // One shift is named in full; several are only counted.
        Lib.GameMessage.Broadcast(cancelled.Count == 1
            ? "Shift cancelled: " + Model.Shifts.Describe(cancelled[0]) + " (doctor's orders)."
            : $"{cancelled.Count} shifts cancelled (doctor's orders).");
        // Unlike the bill memo, this one passes false as its last argument.
        Model.Captain.Memo("Doctor's orders", MemoText(cancelled), false);
    }

    static string MemoText(List<Model.Shifts.Shift> cancelled)
    {
        // Each cancelled shift becomes a phrase joined with " and ", such as "your shift on Monday
        // at 9:00 and the extra shift on Tuesday at 14:00".
        string which = string.Join(" and ", cancelled.Select(s => $"{(s.Extra ? "the extra shift" : "your shift")} on {Model.Shifts.Day(s.Start)} at {Model.Shifts.Clock(s.Start)}"));
        string how = "I've taken you off " + which + ".";
        return Model.CaptainVoice.Pick(
            new[]
            {
                "|receiver.casualname|, the hospital called. Take tomorrow off. Doctor's orders. " + how + " No need to write anything up.",
                "|receiver.casualname|, heard you ended up in a hospital bed. Take tomorrow off; that's the doctor talking, not me. " + how,
                "|receiver.casualname|, the ward rang. Stay home and rest. " + how + " It won't count against you.",
                "|receiver.casualname|, doctor's orders: a day off. " + how + " Don't let me see you at a cruncher before then.",
            },
            new[]
            {
                "|receiver.casualname|, doctor says a day off. " + how + " Rest.",
                "|receiver.casualname|, the hospital called. Day off. " + how + " Rest. That's an order.",
            },
            new[]
            {
                "|receiver.casualname|, the hospital called and you had me worried. Take tomorrow off and rest properly. " + how + " Nothing to write up, it won't count against you.",
                "|receiver.casualname|, I heard. I'm glad you're in one piece. Doctor wants you off for a day, and so do I. " + how,
            },
            new[]
            {
                "|receiver.casualname|, the hospital called and my heart stopped. Take tomorrow off. Please actually rest. " + how,
                "|receiver.casualname|, the ward rang, I've been on edge all morning. Doctor's orders: a day off. " + how + " It won't count against you.",
            },
            new[]
            {
                "|receiver.casualname|, the hospital has signed you off for a day. " + how + " Medical leave does not count against you and needs no report.",
                "|receiver.casualname|, doctor's orders: one day of medical leave. " + how + " You are not to sign in at a cruncher before then.",
            },
            new[]
            {
                "|receiver.casualname|, the hospital called. Apparently you lost an argument with the floor. Take tomorrow off, doctor's orders. " + how + " No need to write anything up.",
                "|receiver.casualname|, heard you tried out a hospital bed. Glad you're in one piece. The doctor wants you off for a day, and I'm told I can't overrule doctors. " + how + " It won't count against you.",
            });
    }

    /// <summary>
    /// Runs after each call to the game's knockout trigger and opens the watch.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TriggerPlayerKO))]
    public static class KoPatch
    {
        public static void Postfix(Player __instance)
        {
            try
            {
                // Only a call that leaves a knockout in progress counts.
                if (__instance == null || !__instance.playerKOInProgress) return;
                // A KO that starts while one is already in progress is the same one continuing.
                if (_koAt >= 0) return;
                // The game time is stamped and the real-time timer cleared, so the timeout counts
                // from this knockout.
                _koAt = SessionData.Instance.gameTime;
                _upSince = -1f;
                if (Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[hospital] knocked out (dirty: {__instance.dirtyDeath}), watching for a hospital ward");
            }
            catch (Exception e) { Plugin.Log.LogError($"[hospital] KO hook: {e.Message}"); }
        }
    }

    /// <summary>
    /// Runs after each fee payment, including the one from BillDivision; it acts only while a
    /// knockout is being watched.
    /// </summary>
    [HarmonyPatch(typeof(DialogController), nameof(DialogController.PayMedicalFees))]
    public static class FeesPatch
    {
        public static void Postfix()
        {
            // Paying the fees during a watch counts as admission even if the ward check has not
            // yet seen the player in a ward.
            try { if (_koAt >= 0) Admitted(_billing ? "the division paid the medical fees" : "paid the medical fees"); }
            catch (Exception e) { Plugin.Log.LogError($"[hospital] medical fees hook: {e.Message}"); }
        }
    }
}
