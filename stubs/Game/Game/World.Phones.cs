// Stand-in for the game's telephones (a phone with its number and location) and the calls between them (TelephoneController): plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;

/// <summary>A telephone: its number, where it is, the call on it and who has picked it up.</summary>
public class Telephone : Il2CppSystem.Object
{
    public int number;
    /// <summary>The number as written on the phone, or "" (the phone book writes it then).</summary>
    public string numberString = "";
    public NewGameLocation location;
    /// <summary>The call ringing or going on at this phone, or null.</summary>
    public TelephoneController.PhoneCall activeCall;
    /// <summary>Who has picked this phone up, or null.</summary>
    public Human activeReceiver;

    /// <summary>
    /// Someone picks the phone up: a call ringing here is answered by them (or, going on already,
    /// handed to them). With null the one on the line hangs up, which ends the call. When the
    /// player is on the call, the talk with the one at the other end is over the phone
    /// (InteractionController: talkingTo, isRemote, dialogMode) until the call ends.
    /// </summary>
    public void SetTelephoneAnswered(Human answering)
    {
        activeReceiver = answering;
        var call = activeCall;
        if (call == null || call.state == TelephoneController.CallState.ended) return;
        if (answering == null)
        {
            if (TelephoneController.Instance != null) TelephoneController.Instance.EndCall(call);
            else call.state = TelephoneController.CallState.ended;
            return;
        }
        // Only the called phone is answered; on a call already going on, the new one takes the line.
        if (call.toNS == null || call.toNS.Pointer != Pointer) return;
        call.recevierNS = answering;
        call.state = TelephoneController.CallState.started;
        var player = answering.TryCast<Player>();
        if (player != null) player.activeCall = call;
        // The player is on the line with whoever is at the other end: the talk is over the phone.
        var other = call.callerNS != null && call.callerNS.isPlayer ? answering : player != null ? call.callerNS : null;
        var ic = InteractionController.Instance;
        if (other != null && !other.isPlayer && ic != null)
        {
            ic.talkingTo = other.interactable;
            ic.isRemote = true;
            ic.dialogMode = true;
        }
    }
}

/// <summary>The calls going on in the city. Instance is set when it is made.</summary>
public class TelephoneController : UnityEngine.MonoBehaviour
{
    public static TelephoneController Instance { get; private set; }

    public TelephoneController() { Instance = this; }
    public TelephoneController(IntPtr ptr) : base(ptr) { Instance = this; }

    /// <summary>A call rings, then is started once picked up, and ends.</summary>
    public enum CallState { started, ringing, ended }

    /// <summary>The calls ringing or going on.</summary>
    public Il2CppSystem.Collections.Generic.List<PhoneCall> activeCalls = new();

    /// <summary>A call from one phone to another (the field names are spelled as the game spells them).</summary>
    public class PhoneCall : Il2CppSystem.Object
    {
        public Telephone fromNS;
        public Telephone toNS;
        public Human callerNS;
        /// <summary>Who answered, null until someone does.</summary>
        public Human recevierNS;
        public CallState state = CallState.ringing;
        /// <summary>What the call is about: the dialog it opens with.</summary>
        public CallSource source;
    }

    /// <summary>What a call is about: the greeting dialog, by preset and by name.</summary>
    public class CallSource : Il2CppSystem.Object
    {
        public DialogPreset dialogGreeting;
        public string dialog = "";
    }

    /// <summary>The caller rings the other phone: the call is ringing there until someone answers.</summary>
    public PhoneCall CreateNewCall(Telephone from, Telephone to, Human caller, CallSource source)
    {
        var call = new PhoneCall { fromNS = from, toNS = to, callerNS = caller, source = source, state = CallState.ringing };
        activeCalls.Add(call);
        if (from != null) from.activeCall = call;
        if (to != null) to.activeCall = call;
        var player = caller?.TryCast<Player>();
        if (player != null) player.activeCall = call;
        return call;
    }

    /// <summary>The call is over: both phones are free and it leaves the active calls.</summary>
    public void EndCall(PhoneCall call)
    {
        if (call == null) return;
        call.state = CallState.ended;
        activeCalls.Remove(call);
        foreach (var phone in new[] { call.fromNS, call.toNS })
        {
            if (phone == null || phone.activeCall == null || phone.activeCall.Pointer != call.Pointer) continue;
            phone.activeCall = null;
            phone.activeReceiver = null;
        }
        foreach (var who in new[] { call.callerNS, call.recevierNS })
        {
            var player = who?.TryCast<Player>();
            if (player != null && player.activeCall != null && player.activeCall.Pointer == call.Pointer) player.activeCall = null;
            // The player's talk over the phone ends with the call.
            var ic = InteractionController.Instance;
            if (player != null && ic != null && ic.isRemote)
            {
                ic.talkingTo = null;
                ic.isRemote = false;
                ic.dialogMode = false;
            }
        }
    }
}
