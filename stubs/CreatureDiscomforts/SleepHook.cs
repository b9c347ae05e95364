// Stand-in for Creature Discomforts' SleepHook: how tired the player is, and what sleep does to it.
//
// Tiredness is the hours the player has been awake, kept here against the game's clock
// (SessionData.gameTime, in hours); the count starts at zero at the first question asked, and
// again when the clock goes back (a new game). The more hours awake, the sooner the player falls
// asleep: MinutesToFallAsleep is FreshMinutes / (1 + hours awake / HalvingHours), never below
// MinMinutes. An hour slept is not an hour awake, and pays back RecoveryPerHour hours awake
// besides: a nap all at once on waking (Napped), a doze in chunks while it lasts (Dozing, then
// WokeFromDoze on waking). Waking gives the line the player says.
namespace CreatureDiscomforts
{
    public static class SleepHook
    {
        /// <summary>Minutes to fall asleep when fully rested.</summary>
        public const float FreshMinutes = 240f;
        /// <summary>Hours awake that halve the minutes to fall asleep (then third them, and so on).</summary>
        public const float HalvingHours = 4f;
        /// <summary>The fewest minutes it takes to fall asleep.</summary>
        public const float MinMinutes = 5f;
        /// <summary>Hours awake paid back by an hour of sleep.</summary>
        public const float RecoveryPerHour = 2f;

        /// <summary>The game time the hours awake count from; NaN until first asked.</summary>
        private static float _awakeFrom = float.NaN;
        /// <summary>Hours slept in the doze under way, as Dozing reported them.</summary>
        private static float _dozed;

        private static float Now => SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;

        /// <summary>Hours the player has been awake (less what sleep paid back); setting it resets the count.</summary>
        public static float HoursAwake
        {
            get
            {
                // Counting starts at the first question, and again when the clock went back (a new game).
                if (float.IsNaN(_awakeFrom) || _awakeFrom > Now) _awakeFrom = Now;
                return System.Math.Max(0f, Now - _awakeFrom);
            }
            set => _awakeFrom = Now - System.Math.Max(0f, value);
        }

        /// <summary>Hours slept so far in the doze under way.</summary>
        public static float HoursDozed => _dozed;

        /// <summary>Minutes it would take the player to fall asleep now.</summary>
        public static float MinutesToFallAsleep()
            => System.Math.Max(MinMinutes, FreshMinutes / (1f + HoursAwake / HalvingHours));

        /// <summary>A nap of this many hours is over: it is paid back at once. Returns what the player says.</summary>
        public static string Napped(float hours, bool woken)
        {
            Rest(hours);
            return Line(hours, woken);
        }

        /// <summary>This many more hours of the doze under way were slept: they are paid back now.</summary>
        public static void Dozing(float hours)
        {
            if (hours <= 0f) return;
            Rest(hours);
            _dozed += hours;
        }

        /// <summary>
        /// The doze of this many hours is over (what it slept was paid back through Dozing, and any
        /// of the given hours Dozing did not report is paid back now). Returns what the player says.
        /// </summary>
        public static string WokeFromDoze(float hours, bool woken)
        {
            if (hours > _dozed) Rest(hours - _dozed);
            _dozed = 0f;
            return Line(hours, woken);
        }

        /// <summary>Takes the hours slept off the hours awake (the clock ran on meanwhile), and pays back RecoveryPerHour for each.</summary>
        private static void Rest(float hours)
        {
            if (hours > 0f) HoursAwake = HoursAwake - hours * (1f + RecoveryPerHour);
        }

        /// <summary>What the player says on waking: startled when woken, else by how rested they are.</summary>
        private static string Line(float hours, bool woken)
        {
            if (woken)
                return HoursAwake > 8f ? "Huh? I'm up... still dead tired, though." : "Huh? I'm up, I'm up.";
            if (hours < 0.5f) return "Just resting my eyes.";
            return HoursAwake > 8f ? "That helped, a little." : "That nap did me good.";
        }
    }
}
