/*
 * Starts a BepInEx IL2CPP plugin and holds its configuration. At load, Plugin publishes the logger
 * and a Settings object through static properties, runs the installers, applies Harmony patches,
 * registers several component types with the IL2CPP runtime and creates one persistent scene
 * object. Settings binds every option to the plugin's config file once, in its constructor. Other
 * code reads options through Plugin.Cfg, so nothing may read Plugin.Cfg before Load has assigned
 * it.
 */
using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using DetectiveRoutine.Effects;
using DetectiveRoutine.Cruncher;

namespace DetectiveRoutine
{
    /// <summary>
    /// The hard dependency stops BepInEx from loading this plugin when that plugin is absent. The
    /// two soft dependencies only order loading: if they are installed, this plugin loads after
    /// them, and if they are not, it loads anyway.
    /// </summary>
    [BepInPlugin("melvaro.detectiveroutine", "Detective Routine", "1.4.0")]
    [BepInDependency("Venomaus.SOD.Common", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("DialogUIRework", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("m75partialprints", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Kept as a field so the Harmony instance, created with the same ID string as the plugin
        /// GUID, stays referenced after Load returns.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// `new static` hides the inherited instance Log, so any class can log through Plugin.Log
        /// without a plugin reference. It stays null until the first line of Load runs.
        /// </summary>
        public static new BepInEx.Logging.ManualLogSource Log { get; private set; }
        /// <summary>
        /// Has a private setter, so only Load assigns it. Any code that reads options through this
        /// property before Load has run gets null.
        /// </summary>
        public static Settings Cfg { get; private set; }

        /// <summary>
        /// BepInEx calls this once when it loads the plugin. The order matters: Log and Cfg are set
        /// first, so every installer and patch that runs afterwards can already log and read
        /// options.
        /// </summary>
        public override void Load()
        {
            Log = base.Log;
            // Config is the ConfigFile that BepInEx gives the plugin. Building Settings here binds
            // all entries before any patched method can run.
            Cfg = new Settings(Config);
            Dialog.DialogRegistry.Install();
            _harmony = new Harmony("melvaro.detectiveroutine");
            // PatchAll with no argument scans the calling assembly, this plugin, for Harmony patch
            // classes and applies all of them at once.
            _harmony.PatchAll();
            Model.Divisions.Install();
            Model.Warrants.Install();
            // Runs last, after patching, so the persistent object is created only once everything
            // above it has succeeded.
            InstallHeartbeat();
            Log.LogInfo($"{"Detective Routine"} {"1.4.0"} loaded.");
        }

        /// <summary>
        /// Registration has to happen before any of these types is added as a component. Doing it
        /// once here covers every later AddComponent call in the plugin.
        /// </summary>
        private static void InstallHeartbeat()
        {
            // IL2CPP cannot create a managed MonoBehaviour subclass it does not know about.
            // Without this call, the AddComponent<Heartbeat> below fails.
            ClassInjector.RegisterTypeInIl2Cpp<Heartbeat>();
            ClassInjector.RegisterTypeInIl2Cpp<WarrantsApp>();
            ClassInjector.RegisterTypeInIl2Cpp<ReportsApp>();
            ClassInjector.RegisterTypeInIl2Cpp<PrintsApp>();
            ClassInjector.RegisterTypeInIl2Cpp<RosterApp>();
            var go = new GameObject("Detective RoutineHeartbeat");
            // Keeps the object alive across scene loads, so its component does not die when the
            // player changes scenes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes. It
            // also stops the object from being unloaded as an unused asset.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Heartbeat>();
        }
    }

    /// <summary>
    /// Each option is kept as its ConfigEntry rather than a copied value, so a reader gets the
    /// entry's Value at the moment it reads. The grouping comments here do not always match the
    /// config-file section passed to Bind; the constructor's strings decide where each option lives
    /// in the file.
    /// </summary>
    public class Settings
    {
        // --- Employment
        public readonly ConfigEntry<bool> OnTheForce;
        public readonly ConfigEntry<bool> HireInGame;
        /// <summary>
        /// Game hours, so at 4 an application filed at 10:00 is answered at 14:00 game time.
        /// </summary>
        public readonly ConfigEntry<float> ApplicationHours;

        // --- Shifts
        public readonly ConfigEntry<float> ShiftStart;
        /// <summary>
        /// A fractional hour on a 0 to 24 clock. For example, ShiftStart 22 with ShiftEnd 6
        /// describes a shift that crosses midnight.
        /// </summary>
        public readonly ConfigEntry<float> ShiftEnd;
        /// <summary>
        /// A single comma-separated string of lowercase weekday names, not a list, so it is written
        /// to the file as one line.
        /// </summary>
        public readonly ConfigEntry<string> ShiftDays;
        /// <summary>
        /// With the defaults, signing in at 9:59 after a 9:00 start is on time, and 10:01 counts as
        /// late.
        /// </summary>
        public readonly ConfigEntry<float> LateWindowHours;
        public readonly ConfigEntry<float> CallOutHours;
        /// <summary>
        /// Declared in this group but bound in the "Pay" section. At 1.5, a shift normally worth
        /// 200 pays 300 as a call-out.
        /// </summary>
        public readonly ConfigEntry<float> CallOutPayMultiplier;
        /// <summary>
        /// Bound in the "Captain" section with the next field. With the defaults, 0 to 1 victims
        /// means no impatience, 2 to 3 means level 1, and 4 or more means level 2.
        /// </summary>
        public readonly ConfigEntry<int> ImpatienceVictims1;
        public readonly ConfigEntry<int> ImpatienceVictims2;
        /// <summary>
        /// Bound in the "Reports" section. Urgent reports use this deadline in place of ReportDays.
        /// </summary>
        public readonly ConfigEntry<float> UrgentReportDays;
        /// <summary>
        /// With ReportDays 3 at impatience level 2, the deadline drops to 3 − 2 × 0.5 = 2 days. The
        /// floor is UrgentReportDays, 1.
        /// </summary>
        public readonly ConfigEntry<float> ImpatienceDaysPerLevel;
        /// <summary>
        /// Bound in the "Warrants" section, like the next field. At level 2, a 6-hour review
        /// becomes 6 × 0.75 × 0.75 = 3.375 hours, which is still above the 2-hour minimum.
        /// </summary>
        public readonly ConfigEntry<float> ImpatienceReviewFactor;
        /// <summary>
        /// Scales the refusal chance, not the grant chance. A no-grounds grant chance of 0.3 is a
        /// refusal chance of 0.7. At level 1 that refusal drops to 0.35, so the grant chance
        /// becomes 0.65.
        /// </summary>
        public readonly ConfigEntry<float> ImpatienceRefusalFactor;

        // --- Pay
        public readonly ConfigEntry<float> WorkDaysPerYear;
        /// <summary>
        /// Per its description, pay per shift is the yearly salary divided by WorkDaysPerYear, so
        /// 52000 / 260 = 200. This flat amount applies only when the position has no salary.
        /// </summary>
        public readonly ConfigEntry<float> FallbackShiftPay;
        /// <summary>
        /// Counted in shifts' pay, so with a 200 shift the default bonus of 2 is worth 400.
        /// </summary>
        public readonly ConfigEntry<float> BonusShifts;
        /// <summary>
        /// An int count, compared against the shifts worked in that week.
        /// </summary>
        public readonly ConfigEntry<int> BonusMinShifts;

        // --- Discipline
        public readonly ConfigEntry<float> DockShifts;
        public readonly ConfigEntry<float> ProbationDays;
        /// <summary>
        /// A reduction in grant chance on a 0 to 1 scale. It applies during the ProbationDays
        /// window.
        /// </summary>
        public readonly ConfigEntry<float> ProbationChancePenalty;
        public readonly ConfigEntry<float> PaperworkHours;
        /// <summary>
        /// Forgiveness is one strike per full period without a new strike. With 3 strikes and 14
        /// quiet days, 2 are forgiven.
        /// </summary>
        public readonly ConfigEntry<float> CoolDays;
        /// <summary>
        /// Bound in the "Badge" section together with HideVanillaNameLines.
        /// </summary>
        public readonly ConfigEntry<float> BadgeHours;
        public readonly ConfigEntry<bool> HideVanillaNameLines;
        /// <summary>
        /// Bound in the "Pay" section.
        /// </summary>
        public readonly ConfigEntry<bool> CaptainWorkweek;

        // --- Reports
        public readonly ConfigEntry<float> ReportDays;
        /// <summary>
        /// Counts only the captain's on-duty hours. Two hours filed just before the captain goes
        /// off duty can therefore stretch across a night.
        /// </summary>
        public readonly ConfigEntry<float> CaptainReadHours;
        public readonly ConfigEntry<float> ShiftReportHours;
        /// <summary>
        /// Used for late-arrival and missed-shift explanations in place of ShiftReportHours.
        /// </summary>
        public readonly ConfigEntry<float> ExplanationHours;
        public readonly ConfigEntry<float> SceneReportHours;
        public readonly ConfigEntry<float> CaseReportHours;
        /// <summary>
        /// Writing time is divided by this factor. A 3-hour case report takes 3 / 1.5 = 2 hours
        /// while Focused.
        /// </summary>
        public readonly ConfigEntry<float> FocusedWriteBonus;
        /// <summary>
        /// With 12 linked items, a write-up takes 1.5 h + 12 × 10 min = 3.5 h. With 20 items it
        /// would come to about 4.8 h, which SceneReportMaxHours caps at 4.
        /// </summary>
        public readonly ConfigEntry<float> SceneMinutesPerLink;
        public readonly ConfigEntry<float> SceneReportMaxHours;
        /// <summary>
        /// The base time for an application. With 5 grounds it becomes 0.25 h + 5 × 10 min, about
        /// 1.08 h, and WarrantAppMaxHours caps it at 2.
        /// </summary>
        public readonly ConfigEntry<float> WarrantAppHours;
        public readonly ConfigEntry<float> WarrantMinutesPerGround;
        public readonly ConfigEntry<float> WarrantAppMaxHours;

        // --- Briefing
        public readonly ConfigEntry<float> HoursToTimeOfDeath;
        public readonly ConfigEntry<float> HoursToWeapon;
        /// <summary>
        /// A bool switch. With it off, the stale talking or alert mark on enforcers is left alone.
        /// </summary>
        public readonly ConfigEntry<bool> FixTapeTalk;

        // --- Access
        public readonly ConfigEntry<float> SceneAccessHours;

        // --- Warrants
        public readonly ConfigEntry<float> ReviewHours;
        /// <summary>
        /// The lower bound for ReviewHours. Neither grounds nor impatience can push a review below
        /// it.
        /// </summary>
        public readonly ConfigEntry<float> MinReviewHours;
        /// <summary>
        /// A probability from 0 to 1. By its description, requests with grounds start from 0.7
        /// instead of this value.
        /// </summary>
        public readonly ConfigEntry<float> NoGroundsChance;
        /// <summary>
        /// An int limit over a rolling 24 game hours, not over calendar days.
        /// </summary>
        public readonly ConfigEntry<int> WarrantsPerDay;
        public readonly ConfigEntry<float> WarrantHours;

        // --- Prints (fingerprint search, PartialPrints)
        public readonly ConfigEntry<float> PrintSearchWriteHours;
        /// <summary>
        /// Lab time is the base plus the per-wildcard hours. A search with 3 smudged letters takes
        /// 1 + 3 × 1 = 4 game hours.
        /// </summary>
        public readonly ConfigEntry<float> PrintSearchBaseHours;
        public readonly ConfigEntry<float> PrintSearchHoursPerWildcard;
        /// <summary>
        /// When there are more matches than this, no list is given at all.
        /// </summary>
        public readonly ConfigEntry<int> PrintSearchMaxMatches;
        /// <summary>
        /// Bound in its own "Printouts" section, not "Prints".
        /// </summary>
        public readonly ConfigEntry<bool> CarryablePrintouts;

        // --- Debug
        public readonly ConfigEntry<bool> DebugLogging;
        /// <summary>
        /// The master switch for every KeyCode entry in this group. ArrestTestArmed also depends on
        /// it.
        /// </summary>
        public readonly ConfigEntry<bool> DebugKeys;
        public readonly ConfigEntry<KeyCode> BoardKey;
        /// <summary>
        /// Bound to a function key by default, unlike the test keys further down, which default to
        /// KeyCode.None and so are unbound.
        /// </summary>
        public readonly ConfigEntry<KeyCode> WarrantKey;
        public readonly ConfigEntry<KeyCode> GrantKey;
        public readonly ConfigEntry<KeyCode> BuildingKey;
        public readonly ConfigEntry<KeyCode> ReportKey;
        public readonly ConfigEntry<KeyCode> CallOutKey;
        public readonly ConfigEntry<KeyCode> PhoneTestKey;
        /// <summary>
        /// Bound in the "Phone" section with the next two fields. With it off, call-outs arrive
        /// only as vmail.
        /// </summary>
        public readonly ConfigEntry<bool> CallOutByPhone;
        /// <summary>
        /// At 0.1 game hours, the phone rings for six game minutes before the vmail is sent.
        /// </summary>
        public readonly ConfigEntry<float> RingHours;
        /// <summary>
        /// Measured in real seconds, not game time, unlike most durations here.
        /// </summary>
        public readonly ConfigEntry<float> SwitchboardAnswerSeconds;
        /// <summary>
        /// Bound in the "Shifts" section. At 24, an extra shift requested at 18:00 can start no
        /// earlier than 18:00 the next day.
        /// </summary>
        public readonly ConfigEntry<float> ExtraShiftMinLeadHours;

        // --- Arrests
        public readonly ConfigEntry<bool> ArrestWarrants;
        /// <summary>
        /// This group's keys drop the "Arrest" prefix: this field is "TimeoutHours" in the
        /// "Arrests" section. Renaming a key string makes an existing file's value be ignored in
        /// favour of the default.
        /// </summary>
        public readonly ConfigEntry<float> ArrestTimeoutHours;
        public readonly ConfigEntry<float> ArrestHoldDays;
        /// <summary>
        /// The base team size. For a killer with 4 victims who is marked armed, the team is 2 +
        /// min(3 × 1, 2) + 2 = 6, which is exactly ArrestMaxTeam.
        /// </summary>
        public readonly ConfigEntry<int> ArrestMinTeam;
        public readonly ConfigEntry<int> ArrestMaxTeam;
        public readonly ConfigEntry<int> ArrestPerExtraVictim;
        public readonly ConfigEntry<int> ArrestMaxVictimBonus;
        public readonly ConfigEntry<int> ArrestFirearmBonus;
        /// <summary>
        /// Bound in the "Debug" section together with KillerNameKey.
        /// </summary>
        public readonly ConfigEntry<KeyCode> ArrestGrantKey;
        public readonly ConfigEntry<KeyCode> KillerNameKey;
        public readonly ConfigEntry<float> ArrestInjuryChance;
        /// <summary>
        /// Rolled only after a first injury. With the defaults, the chance of two injured officers
        /// is 0.6 × 0.25 = 0.15.
        /// </summary>
        public readonly ConfigEntry<float> ArrestSecondInjuryChance;
        /// <summary>
        /// A failure leads to a second attempt after ArrestRetryHours, with a bigger team that
        /// treats the suspect as armed.
        /// </summary>
        public readonly ConfigEntry<float> ArrestFailChance;
        public readonly ConfigEntry<float> ArrestRetryHours;
        public readonly ConfigEntry<float> ArrestLeaveDays;
        /// <summary>
        /// Bound in the "Debug" section. It has an effect only when DebugKeys is on.
        /// </summary>
        public readonly ConfigEntry<bool> ArrestTestArmed;

        // --- Cruncher
        public readonly ConfigEntry<bool> RestyleVanillaIcons;
        public readonly ConfigEntry<bool> CompactDesktop;
        /// <summary>
        /// Takes effect the next time an app is opened, so toggling it does not redraw apps that
        /// are already open.
        /// </summary>
        public readonly ConfigEntry<bool> RetroLook;

        // --- Hospital
        public readonly ConfigEntry<bool> HospitalDivisionPays;
        /// <summary>
        /// An int threshold counted within a 14-day window. Below it, the captain sends only a
        /// notification.
        /// </summary>
        public readonly ConfigEntry<int> HospitalGrumbleAfter;

        // --- Transfer
        public readonly ConfigEntry<bool> TransferEnabled;
        /// <summary>
        /// The key is "ReviewDays" in the "Transfer" section. Unlike warrant reviews, all hours
        /// count here.
        /// </summary>
        public readonly ConfigEntry<float> TransferReviewDays;
        public readonly ConfigEntry<float> TransferWriteHours;

        // --- Divisions
        public readonly ConfigEntry<bool> UniqueDivisionNames;

        /// <summary>
        /// Each Bind looks up the section and key in the plugin's config file. It uses a stored
        /// value when one is present, and otherwise writes the default with its description. A key
        /// is identified only by its section and key strings, never by the field name.
        /// </summary>
        public Settings(ConfigFile config)
        {
            // The main switch for the career features. With it off, the game plays as it normally
            // would.
            OnTheForce = config.Bind("Employment", "OnTheForce", true, "Enable the detective career: joining an Enforcer Division, crime scene briefings, access, search warrants. Off means the plain game.");
            HireInGame = config.Bind("Employment", "HireInGame", true, "Apply for the job at the City Hall front desk. Off: you join the division whose cruncher you first log into with your own account, no application needed.");
            ApplicationHours = config.Bind("Employment", "ApplicationHours", 4f, "Game hours until your application is answered.");

            // A float on a 0 to 24 clock, so 9.5 is 9:30, as the description says.
            ShiftStart = config.Bind("Shifts", "ShiftStart", 9f, "Hour your shift starts (0-24, 9.5 is 9:30).");
            ShiftEnd = config.Bind("Shifts", "ShiftEnd", 17f, "Hour your shift ends. Earlier than the start means it runs past midnight.");
            ShiftDays = config.Bind("Shifts", "ShiftDays", "monday,tuesday,wednesday,thursday,friday", "Days you work, comma separated.");
            ExtraShiftMinLeadHours = config.Bind("Shifts", "ExtraShiftMinLeadHours", 24f, "When you ask your captain for an extra shift on the phone, the earliest it can start, in game hours from now. At most one extra shift a day: the evening after your regular shift, or your usual hours on a day off.");
            LateWindowHours = config.Bind("Shifts", "LateWindowHours", 1f, "How late you can sign in at your division's cruncher before it counts as being late.");
            CallOutHours = config.Bind("Shifts", "CallOutHours", 3f, "When a murder victim is found outside your shift, your captain calls you out: be at the scene within this many game hours (walk in, or ask the enforcer on the door to let you in). Missing a call-out is not a strike, just a shift you don't get paid for.");
            // The first entry bound to the "Phone" section, even though the field is declared
            // under Debug.
            CallOutByPhone = config.Bind("Phone", "CallOutByPhone", true, "Your captain phones you with a call-out: a phone rings where you are (your hotel room, your apartment, the division office), else at home, else the nearest phone. If nobody picks up, or there is no phone, you get a vmail instead.");
            RingHours = config.Bind("Phone", "RingHours", 0.1f, "How long your captain lets the phone ring before giving up and sending a vmail, in game hours.");
            SwitchboardAnswerSeconds = config.Bind("Phone", "SwitchboardAnswerSeconds", 2f, "When you dial your division's number (the City Hall switchboard), how long it rings before the front desk picks up, in real seconds. Nobody at the desk: the captain answers if they're in City Hall, else it rings out.");

            WorkDaysPerYear = config.Bind("Pay", "WorkDaysPerYear", 260f, "Your yearly salary divided by this is your pay for one shift.");
            FallbackShiftPay = config.Bind("Pay", "FallbackShiftPay", 150f, "Pay per shift if your position has no salary.");
            BonusShifts = config.Bind("Pay", "BonusShifts", 2f, "Weekly bonus for a clean week (no late arrivals, missed shifts or overdue reports), in shifts' pay.");
            BonusMinShifts = config.Bind("Pay", "BonusMinShifts", 4, "Shifts you must have worked in the week to earn the bonus.");
            CallOutPayMultiplier = config.Bind("Pay", "CallOutPayMultiplier", 1.5f, "An emergency shift (a call-out you answered in time) pays this many times a normal shift. It is paid at the end of your captain's day once the crime scene report is filed.");
            // The "Captain" section exists only for these two impatience thresholds.
            ImpatienceVictims1 = config.Bind("Captain", "ImpatienceVictims1", 2, "Your captain gets impatient once the current killer has this many victims found: warrants come faster and are refused less often, report deadlines get shorter, letters get sharper. Handing the case in calms the captain down.");
            ImpatienceVictims2 = config.Bind("Captain", "ImpatienceVictims2", 4, "With this many victims found, your captain is at the end of the rope (second level of impatience).");

            DockShifts = config.Bind("Discipline", "DockShifts", 2f, "Second strike: this many shifts' pay comes out of your next pay.");
            ProbationDays = config.Bind("Discipline", "ProbationDays", 7f, "Third strike: probation for this many game days. Warrant reviews take twice as long and are granted less often; enforcers tell you less and let you in for less time.");
            ProbationChancePenalty = config.Bind("Discipline", "ProbationChancePenalty", 0.2f, "How much less likely a warrant is granted while you are on probation.");
            PaperworkHours = config.Bind("Discipline", "PaperworkHours", 4f, "Third strike also hands you disciplinary paperwork: a report this many game hours long.");
            // Bound between Discipline entries but stored in the "Pay" section.
            CaptainWorkweek = config.Bind("Pay", "CaptainWorkweek", true, "Your captain works Monday to Friday (some captains only work three days a week, which would leave your warrants and pay waiting).");
            BadgeHours = config.Bind("Badge", "BadgeHours", 1f, "After you show your badge, questions to that person can't be refused for this many game hours. Using it to get into their home without a warrant is a strike.");
            HideVanillaNameLines = config.Bind("Badge", "HideVanillaNameLines", true, "While you're on the force, enforcers whose name you don't know yet get your own introduction (\"Detective ..., <division>. And you are?\"), which always works. The game's ways of asking a name, which they can refuse (\"Introduce\" and offering money for their name), are hidden for them meanwhile.");
            CoolDays = config.Bind("Discipline", "CoolDays", 7f, "Every this many game days without a new strike, one strike is forgiven. Four strikes and you're dismissed.");
            ReportDays = config.Bind("Reports", "ReportDays", 3f, "Game days you have to write a report before it is overdue.");
            CaptainReadHours = config.Bind("Reports", "CaptainReadHours", 2f, "Hours of your captain's working time before a filed report counts as read. The clock only runs while the captain is on duty; an impatient captain reads faster (Warrants.ImpatienceReviewFactor per level).");
            UrgentReportDays = config.Bind("Reports", "UrgentReportDays", 1f, "Game days you have to write an urgent report (crime scene write-ups are always urgent).");
            // The floor is UrgentReportDays, so with the defaults no normal report deadline drops
            // below 1 day.
            ImpatienceDaysPerLevel = config.Bind("Reports", "ImpatienceDaysPerLevel", 0.5f, "Each level of your captain's impatience takes this many days off the deadline of normal reports, never shorter than UrgentReportDays.");
            ShiftReportHours = config.Bind("Reports", "ShiftReportHours", 1f, "Game hours it takes to write a shift report. Time runs fast while you write.");
            ExplanationHours = config.Bind("Reports", "ExplanationHours", 0.5f, "Game hours it takes to explain a late arrival or a missed shift.");
            SceneReportHours = config.Bind("Reports", "SceneReportHours", 1.5f, "Game hours it takes to write up a crime scene.");
            CaseReportHours = config.Bind("Reports", "CaseReportHours", 3f, "Game hours it takes to write the report after you hand a case in.");
            FocusedWriteBonus = config.Bind("Reports", "FocusedWriteBonus", 1.5f, "How much faster you write while Focused (coffee and the like). 1 turns it off.");
            SceneMinutesPerLink = config.Bind("Reports", "SceneMinutesPerLink", 10f, "Extra game minutes to write up a crime scene for every piece of evidence on your board linked to the scene or the victim.");
            SceneReportMaxHours = config.Bind("Reports", "SceneReportMaxHours", 4f, "A crime scene write-up never takes longer than this, in game hours.");
            WarrantAppHours = config.Bind("Reports", "WarrantAppHours", 0.25f, "Game hours to write a search warrant application with no grounds.");
            WarrantMinutesPerGround = config.Bind("Reports", "WarrantMinutesPerGround", 10f, "Extra game minutes to write a warrant application for every ground you list.");
            WarrantAppMaxHours = config.Bind("Reports", "WarrantAppMaxHours", 2f, "A warrant application never takes longer than this, in game hours.");

            HoursToTimeOfDeath = config.Bind("Briefing", "HoursToTimeOfDeath", 1f, "Game hours after the enforcers arrive before they can tell you the time of death.");
            HoursToWeapon = config.Bind("Briefing", "HoursToWeapon", 2f, "Game hours after the enforcers arrive before they can tell you what the victim was killed with.");
            FixTapeTalk = config.Bind("Briefing", "FixTapeTalk", true, "Fix for a game bug: after securing a crime scene (police tape on a door or barriers on the street), an enforcer can be left marked as still talking to someone or still on alert, and then won't talk to you until you reload. When you look at or try to talk to an enforcer in that state, the stale mark is cleared (only what a reload would clear anyway).");

            SceneAccessHours = config.Bind("Access", "SceneAccessHours", 2f, "How long the pass lasts when an enforcer lets you into a crime scene, in game hours.");

            ReviewHours = config.Bind("Warrants", "ReviewHours", 6f, "Game hours to review a search warrant request with no grounds. Every piece of evidence linked to the place on your case board makes it faster, down to MinReviewHours.");
            MinReviewHours = config.Bind("Warrants", "MinReviewHours", 2f, "The shortest a search warrant review can take, in game hours, however many grounds you have. Like the whole review, these hours only count while your captain is on duty.");
            NoGroundsChance = config.Bind("Warrants", "NoGroundsChance", 0.3f, "Chance a request with no grounds is granted. With grounds it starts at 0.7 and grows.");
            ImpatienceReviewFactor = config.Bind("Warrants", "ImpatienceReviewFactor", 0.75f, "Each level of your captain's impatience multiplies the warrant review time by this, never below MinReviewHours. 1 turns it off.");
            ImpatienceRefusalFactor = config.Bind("Warrants", "ImpatienceRefusalFactor", 0.5f, "Each level of your captain's impatience multiplies the chance of a refusal by this. 1 turns it off.");
            WarrantsPerDay = config.Bind("Warrants", "WarrantsPerDay", 3, "How many search warrant requests you can file in 24 game hours.");
            WarrantHours = config.Bind("Warrants", "WarrantHours", 24f, "How long a granted search warrant lasts, in game hours.");

            ArrestWarrants = config.Bind("Arrests", "ArrestWarrants", true, "Apply for an arrest warrant on a person pinned to your case board (Warrant Requests app). If the captain grants it, a team of enforcers goes to bring them in; you don't take part.");
            // From here on the keys lack the "Arrest" prefix that the field names carry.
            ArrestTimeoutHours = config.Bind("Arrests", "TimeoutHours", 2f, "If the arrest team hasn't reached the suspect after this many game hours, they make the arrest anyway.");
            ArrestHoldDays = config.Bind("Arrests", "HoldDays", 1f, "How many game days an arrested person is held. If the case isn't handed in by then, they're let go.");
            ArrestMinTeam = config.Bind("Arrests", "MinTeam", 2, "The smallest arrest team, and the size of the team for a suspect the captain has no reason to fear.");
            ArrestMaxTeam = config.Bind("Arrests", "MaxTeam", 6, "The largest arrest team.");
            ArrestPerExtraVictim = config.Bind("Arrests", "PerExtraVictim", 1, "Extra officers for every victim of the suspect beyond the first (only counts if the suspect really is the killer).");
            ArrestMaxVictimBonus = config.Bind("Arrests", "MaxVictimBonus", 2, "At most this many extra officers for the victims.");
            ArrestFirearmBonus = config.Bind("Arrests", "FirearmBonus", 2, "Extra officers if you mark the suspect as armed in the Warrant Requests app. The captain goes by your assessment.");
            ArrestInjuryChance = config.Bind("Arrests", "InjuryChance", 0.6f, "If the suspect really is the killer, kills with a gun, and you didn't mark them as armed: the chance that an officer of the arrest team gets hurt (0 to 1). An injured officer goes on sick leave.");
            ArrestSecondInjuryChance = config.Bind("Arrests", "SecondInjuryChance", 0.25f, "In the same case, the chance that a second officer gets hurt too (0 to 1). Only rolled if the first one was hurt.");
            ArrestFailChance = config.Bind("Arrests", "FailChance", 0.5f, "In the same case, the chance that the arrest fails (0 to 1). The captain then sends a bigger team, treating the suspect as armed, after RetryHours.");
            ArrestRetryHours = config.Bind("Arrests", "RetryHours", 2f, "Game hours between a failed arrest and the second attempt.");
            ArrestLeaveDays = config.Bind("Arrests", "LeaveDays", 7f, "Game days of sick leave for an officer hurt in an arrest. While on leave they don't go to work (their schedule is cleared and restored when the leave ends). Let any leave run out before you remove the mod.");

            // Applies to every cruncher in the city, not just to enforcer offices.
            RestyleVanillaIcons = config.Bind("Cruncher", "RestyleVanillaIcons", true, "Give the game's Employee Database and Gov Database apps their own desktop icons (an ID badge and a filing drawer) instead of the same paper sheet. Applies to every cruncher in the city.");
            // Takes effect only on desktops with more than 8 apps. Those are shown in 5 columns,
            // so up to 10 icons fit on two rows.
            CompactDesktop = config.Bind("Cruncher", "CompactDesktop", true, "When a cruncher desktop has more than 8 apps (Enforcer offices with this mod), show smaller icons in 5 columns so they all fit on two rows. Desktops with 8 apps or fewer are left as they are.");
            RetroLook = config.Bind("Cruncher", "RetroLook", true, "Draw the division apps (Duty Roster, Warrant Requests, Reports Due, Forensics) in the new retro look (their own blue window with a dithered title bar, tiles on the left and framed panels). Set to false to keep the old look based on the game's mail app. Takes effect the next time an app is opened.");

            HospitalDivisionPays = config.Bind("Hospital", "DivisionPays", true, "While you're on the force, the doctor's bedside choices in hospital include 'Bill it to <your division>.': you recover exactly as if you had paid, and the division picks up the fee.");
            HospitalGrumbleAfter = config.Bind("Hospital", "GrumbleAfter", 2, "From this many division-paid hospital stays within 14 days, the captain vmails you about it, more irritated each time. Fewer than that: just a notification.");

            TransferEnabled = config.Bind("Transfer", "Enabled", true, "Ask your captain for a transfer to another division (in person or on the phone). You write the request up in Reports Due, choosing a division that has a free desk.");
            // Counted in whole game days of any hours. The default of 2 means 48 game hours after
            // filing.
            TransferReviewDays = config.Bind("Transfer", "ReviewDays", 2f, "Game days a written transfer request takes to be decided (all hours count, not just the captain's).");
            TransferWriteHours = config.Bind("Transfer", "WriteHours", 1f, "Game hours to write up a transfer request.");

            // Applies only when a city is generated. Existing cities keep any duplicate names.
            UniqueDivisionNames = config.Bind("Divisions", "UniqueNames", true, "No two Enforcer Divisions share a name: in a newly generated city a would-be duplicate gets an unused Greek letter. Cities you already have are left as they are.");

            // Has an effect only with the PartialPrints mod installed.
            PrintSearchWriteHours = config.Bind("Prints", "PrintSearchWriteHours", 0.25f, "Game hours to write up a fingerprint search request (needs the PartialPrints mod).");
            PrintSearchBaseHours = config.Bind("Prints", "PrintSearchBaseHours", 1f, "Game hours the lab takes to answer a fingerprint search with every letter known.");
            PrintSearchHoursPerWildcard = config.Bind("Prints", "PrintSearchHoursPerWildcard", 1f, "Extra game hours the lab takes for every smudged letter (-) in the search.");
            PrintSearchMaxMatches = config.Bind("Prints", "PrintSearchMaxMatches", 6, "The most people the lab will list. With more matches than this it asks for a more complete print.");
            // Bound in the "Printouts" section, apart from the other print options.
            CarryablePrintouts = config.Bind("Printouts", "CarryablePrintouts", true, "Printed vmails and database records can be picked up and carried, not just pinned. Print your warrant to leave a copy at the door.");

            DebugLogging = config.Bind("Debug", "DebugLogging", false, "Write what the mod does to LogOutput.log.");
            DebugKeys = config.Bind("Debug", "DebugKeys", false, "Enable the debug keys below.");
            BoardKey = config.Bind("Debug", "BoardKey", KeyCode.F5, "Write the places on your case board and the grounds for a warrant on each to the log.");
            WarrantKey = config.Bind("Debug", "WarrantKey", KeyCode.F6, "File a search warrant request for the place you pinned last. Stand-in until the cruncher app exists.");
            // Unbound by default. Holding Shift changes what the key does, so one key serves two
            // test actions.
            GrantKey = config.Bind("Debug", "GrantKey", KeyCode.None, "For testing, unbound by default. Grant a search warrant for the place you pinned last right away, letter included. Hold Shift and press it to decide your transfer request right away.");
            BuildingKey = config.Bind("Debug", "BuildingKey", KeyCode.F3, "Write every address in the building you are in to the log, with its company and staff.");
            ReportKey = config.Bind("Debug", "ReportKey", KeyCode.None, "For testing, unbound by default. Add a test report to your queue, so you don't have to wait for the end of a shift.");
            CallOutKey = config.Bind("Debug", "CallOutKey", KeyCode.None, "For testing, unbound by default. Get called out to the latest murder scene right away, as if the body had just been found outside your shift.");
            // Works even with CallOutByPhone off, but only while Shift is held.
            PhoneTestKey = config.Bind("Debug", "PhoneTestKey", KeyCode.None, "For testing, unbound by default. Hold Shift and press this key: your captain phones you right away (a call-out to the latest murder by phone, or a line check if there is none), even with CallOutByPhone off.");
            ArrestGrantKey = config.Bind("Debug", "ArrestGrantKey", KeyCode.None, "For testing, unbound by default. Grant your arrest warrant request under review right away, so the team goes out now.");
            KillerNameKey = config.Bind("Debug", "KillerNameKey", KeyCode.None, "For testing, unbound by default. Cheat: shows the current killer's name and where they live, so you can try arrest warrants without solving the case.");
            // Needs DebugKeys. It makes every arrest target count as an armed killer, so the
            // injury and failure rolls run whenever the target is left marked unarmed.
            ArrestTestArmed = config.Bind("Debug", "ArrestTestArmed", false, "For testing, off by default. Treat every arrest target as an armed killer when the team makes the arrest, so leaving the button at 'Unarmed' triggers the injury and failure rolls (InjuryChance, FailChance). Needs DebugKeys.");
        }
    }
}
