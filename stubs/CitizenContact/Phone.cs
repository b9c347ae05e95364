// Stand-in for CitizenContact's phone calls to the player. Ring picks the phone: one at a known
// place where the player is, else the first known place that is not only rung while the player is
// there (home); it rings there through the game's TelephoneController.CreateNewCall. When the player
// picks that phone up (Telephone.SetTelephoneAnswered(player), as the host does it), the caller says
// the greeting and the answered callback runs; the call then goes on until the player hangs up. A
// call still ringing after its hours stops ringing and the missed callback runs. A call the player
// picks up that nobody here placed (one this library lost track of) gets the first greeting that a
// lost-call answer gives.
using System;
using System.Collections.Generic;
using System.Linq;
using SOD.Common.Extensions;
using SOD.Common.Lib;

namespace CitizenContact
{
    /// <summary>A place with a phone the player may be rung at.</summary>
    public sealed class PhonePlace
    {
        public PhonePlace(NewGameLocation location, string label, bool onlyWhenThere = false)
        {
            Location = location;
            Label = label ?? "";
            OnlyWhenThere = onlyWhenThere;
        }

        public NewGameLocation Location { get; }
        public string Label { get; }
        /// <summary>Rung only while the player is there (an office), not as the fallback.</summary>
        public bool OnlyWhenThere { get; }
    }

    public static class Phone
    {
        /// <summary>A call placed by Ring.</summary>
        public sealed class Call
        {
            public Human Caller { get; internal set; }
            public Telephone From { get; internal set; }
            public Telephone To { get; internal set; }
            public PhonePlace Place { get; internal set; }
            public string Label { get; internal set; } = "";
            public TelephoneController.PhoneCall GameCall { get; internal set; }
            /// <summary>Game time the ringing stops.</summary>
            public float RingUntil { get; internal set; }
            public bool Answered { get; internal set; }
            /// <summary>Why the call was missed; null unless it was.</summary>
            public string Missed { get; internal set; }

            internal Func<Call, string> Greeting;
            internal Action<Call> OnAnswered, OnMissed;
        }

        private static readonly List<Call> _ringing = new();
        private static readonly List<Func<string>> _lostCallAnswers = new();
        /// <summary>Game calls placed here or already greeted as lost, so none is greeted twice.</summary>
        private static readonly HashSet<IntPtr> _handled = new();

        /// <summary>True while a call placed here rings, or the player is on a call.</summary>
        public static bool Busy => _ringing.Count > 0 || Player.Instance?.activeCall != null;

        /// <summary>The player's own places with a phone: home.</summary>
        public static List<PhonePlace> KnownPlaces()
        {
            var places = new List<PhonePlace>();
            var home = Player.Instance?.home;
            if (home != null) places.Add(new PhonePlace(home, "home"));
            return places;
        }

        /// <summary>A greeting for a call the player picks up that no Ring placed; null to pass.</summary>
        public static void AddLostCallAnswer(Func<string> answer)
        {
            if (answer != null) _lostCallAnswers.Add(answer);
        }

        /// <summary>
        /// Rings the player from the caller's phone. Null when there is no game, no player, no caller,
        /// the player's phone is busy, or none of the places has a free phone to ring.
        /// </summary>
        public static Call Ring(Human caller, List<PhonePlace> places, Func<Call, string> greeting, string label,
            Action<Call> answered, Action<Call> missed, float ringHours, Telephone from)
        {
            var controller = TelephoneController.Instance;
            var player = Player.Instance;
            if (caller == null || controller == null || player == null || places == null || Busy) return null;
            var place = Pick(places, player);
            var phone = place == null ? null : PhoneAt(place.Location);
            if (phone == null || phone.activeCall != null) return null;

            var source = new TelephoneController.CallSource { dialog = label ?? "" };
            var call = new Call
            {
                Caller = caller, From = from, To = phone, Place = place, Label = label ?? "",
                GameCall = controller.CreateNewCall(from, phone, caller, source),
                RingUntil = Now() + Math.Max(0f, ringHours),
                Greeting = greeting, OnAnswered = answered, OnMissed = missed,
            };
            _ringing.Add(call);
            _handled.Add(call.GameCall.Pointer);
            Plugin.Logger?.LogInfo($"[phone] {caller.GetCitizenName()} rings you at {place.Label} ({call.Label})");
            return call;
        }

        internal static void Reset()
        {
            _ringing.Clear();
            _handled.Clear();
        }

        internal static void Tick()
        {
            foreach (var call in _ringing.ToList())
            {
                try
                {
                    var state = call.GameCall.state;
                    if (state == TelephoneController.CallState.started) Answer(call);
                    else if (state == TelephoneController.CallState.ended) Miss(call, "the call was cut off");
                    else if (Now() >= call.RingUntil)
                    {
                        TelephoneController.Instance?.EndCall(call.GameCall);
                        Miss(call, "nobody picked up");
                    }
                }
                catch (Exception e)
                {
                    _ringing.Remove(call);
                    Plugin.Logger?.LogWarning($"[phone] {call.Label}: {e.Message}");
                }
            }
            LostCalls();
        }

        private static void Answer(Call call)
        {
            _ringing.Remove(call);
            call.Answered = true;
            Say(call.Caller, call.Greeting?.Invoke(call));
            call.OnAnswered?.Invoke(call);
        }

        private static void Miss(Call call, string why)
        {
            _ringing.Remove(call);
            call.Missed = why;
            Plugin.Logger?.LogInfo($"[phone] {call.Label}: {why}");
            call.OnMissed?.Invoke(call);
        }

        /// <summary>The player picked up a call that nobody here placed: the first lost-call answer greets.</summary>
        private static void LostCalls()
        {
            var calls = TelephoneController.Instance?.activeCalls;
            var player = Player.Instance;
            if (calls == null || player == null || _lostCallAnswers.Count == 0) return;
            foreach (var game in calls.ToList())
            {
                if (game == null || game.state != TelephoneController.CallState.started || game.callerNS == null
                    || game.callerNS.isPlayer || game.recevierNS == null || game.recevierNS.Pointer != player.Pointer
                    || !_handled.Add(game.Pointer)) continue;
                foreach (var answer in _lostCallAnswers)
                {
                    string text = answer();
                    if (text == null) continue;
                    Say(game.callerNS, text);
                    break;
                }
            }
        }

        private static void Say(Human who, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Dialogs.Speak(who?.TryCast<Citizen>(), text);
        }

        private static PhonePlace Pick(List<PhonePlace> places, Player player)
        {
            var here = player.currentGameLocation;
            foreach (var p in places)
                if (p?.Location != null && here != null && p.Location.Pointer == here.Pointer && PhoneAt(p.Location) != null) return p;
            foreach (var p in places)
                if (p?.Location != null && !p.OnlyWhenThere && PhoneAt(p.Location) != null) return p;
            return null;
        }

        /// <summary>The first numbered phone at the location, or null.</summary>
        private static Telephone PhoneAt(NewGameLocation location)
        {
            if (location?.telephones == null) return null;
            foreach (var phone in location.telephones)
                if (phone != null && phone.number > 0) return phone;
            return null;
        }

        private static float Now() => SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;
    }
}
