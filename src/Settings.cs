/*
 * Declares the mod's user options and binds each one to a BepInEx ConfigFile, so each value is
 * read from and kept in the plugin's config file under the section and key given here. The
 * constructor is the only place the readonly ConfigEntry fields are assigned. Each Bind call pairs
 * a section, a key, a default whose C# type fixes the entry's type, and the text users see beside
 * the option in the file. Callers hold one Settings instance and read each entry's Value. The
 * field groups follow topic, but several section strings place an option under a different heading
 * from its group here.
 */
using BepInEx.Configuration;

using UnityEngine;

namespace DetectiveRoutine;

/// <summary>
/// One ConfigEntry per option. The fields are readonly, so the set of entries is fixed once the
/// constructor has run, and only their values can change afterwards.
/// </summary>
public class Settings
{
    // Employment.
    public readonly ConfigEntry<bool> OnTheForce;
    /// <summary>
    /// Off, joining happens at the first login to a division cruncher with the player's own
    /// account, so ApplicationHours then has nothing to time.
    /// </summary>
    public readonly ConfigEntry<bool> HireInGame;
    /// <summary>
    /// Counted in game hours from the moment the application is made at the front desk.
    /// </summary>
    public readonly ConfigEntry<float> ApplicationHours;

    // Shifts.
    public readonly ConfigEntry<float> ShiftStart;
    /// <summary>
    /// ShiftStart and ShiftEnd are floats on a 0–24 clock, and the fraction is a share of an hour,
    /// not minutes: 9.5 is 9:30 and 9.25 is 9:15. An end below the start wraps past midnight, so a
    /// start of 22 and an end of 6 make an eight-hour night shift.
    /// </summary>
    public readonly ConfigEntry<float> ShiftEnd;
    /// <summary>
    /// The working days are one comma-separated string, since this is a ConfigEntry&lt;string&gt;.
    /// The default names the five weekdays in lowercase.
    /// </summary>
    public readonly ConfigEntry<string> ShiftDays;
    /// <summary>
    /// With the defaults, a shift that starts at 9 and a one-hour window make a sign-in after 10:00
    /// count as late.
    /// </summary>
    public readonly ConfigEntry<float> LateWindowHours;
    /// <summary>
    /// Measured from the call-out, not from the time of the murder. With 3, a body found at 23:00
    /// must be reached by 02:00.
    /// </summary>
    public readonly ConfigEntry<float> CallOutHours;
    /// <summary>
    /// Bound under the "Pay" section in the constructor, although it sits with the shift fields
    /// here. With a shift worth 200, an answered call-out pays 1.5 × 200 = 300.
    /// </summary>
    public readonly ConfigEntry<float> CallOutPayMultiplier;
    /// <summary>
    /// The two thresholds make two levels of impatience. With the defaults, 2 or 3 victims give
    /// level 1, and 4 or more give level 2. Both entries are bound under the "Captain" section.
    /// </summary>
    public readonly ConfigEntry<int> ImpatienceVictims1;
    public readonly ConfigEntry<int> ImpatienceVictims2;
    /// <summary>
    /// Serves as the deadline for urgent reports and as the floor that impatience can't push a
    /// normal deadline below.
    /// </summary>
    public readonly ConfigEntry<float> UrgentReportDays;
    /// <summary>
    /// By the rule its description gives, a normal 3-day deadline becomes 2.5 days at level 1 and 2
    /// days at level 2, and never less than UrgentReportDays.
    /// </summary>
    public readonly ConfigEntry<float> ImpatienceDaysPerLevel;
    /// <summary>
    /// The factor is applied once per level. A 6-hour review becomes 4.5 hours at level 1 and 3.375
    /// at level 2, with MinReviewHours as the floor. Bound under "Warrants".
    /// </summary>
    public readonly ConfigEntry<float> ImpatienceReviewFactor;
    /// <summary>
    /// The factor scales the refusal chance, not the grant chance. A no-grounds request has a 0.7
    /// chance of refusal, which becomes 0.35 at level 1, so the grant chance rises from 0.3 to
    /// 0.65.
    /// </summary>
    public readonly ConfigEntry<float> ImpatienceRefusalFactor;


    // Pay.
    public readonly ConfigEntry<float> WorkDaysPerYear;
    /// <summary>
    /// Used in place of the salary-derived figure when the position has no salary, so the
    /// shift-based amounts above still have a unit.
    /// </summary>
    public readonly ConfigEntry<float> FallbackShiftPay;
    /// <summary>
    /// A float, so fractions of a shift are allowed. With a shift worth 200, the default bonus is
    /// 400.
    /// </summary>
    public readonly ConfigEntry<float> BonusShifts;
    /// <summary>
    /// An int count of shifts worked in the same week. A clean week with only 3 shifts earns no
    /// bonus at the default of 4.
    /// </summary>
    public readonly ConfigEntry<int> BonusMinShifts;

    // Discipline.
    public readonly ConfigEntry<float> DockShifts;
    /// <summary>
    /// Probation also doubles warrant review time, on top of any impatience factor.
    /// </summary>
    public readonly ConfigEntry<float> ProbationDays;
    public readonly ConfigEntry<float> ProbationChancePenalty;
    /// <summary>
    /// The third strike's paperwork is itself a report, so it has a writing time like the entries
    /// in Reports.
    /// </summary>
    public readonly ConfigEntry<float> PaperworkHours;
    /// <summary>
    /// Forgiveness is one strike per full period without a new strike. With 7 days, two strikes and
    /// 14 quiet days bring the count back to zero. A fourth strike dismisses the player.
    /// </summary>
    public readonly ConfigEntry<float> CoolDays;
    /// <summary>
    /// Bound, with HideVanillaNameLines, under the "Badge" section rather than "Discipline".
    /// </summary>
    public readonly ConfigEntry<float> BadgeHours;
    public readonly ConfigEntry<bool> HideVanillaNameLines;
    /// <summary>
    /// Bound under "Pay". Its description says it is ignored while Divisions.RealisticShifts is on,
    /// because the captain then works the player's own days.
    /// </summary>
    public readonly ConfigEntry<bool> CaptainWorkweek;

    // Reports.
    public readonly ConfigEntry<float> ReportDays;
    /// <summary>
    /// Only hours the captain is on duty count. With a 9–5 captain, a report filed at 16:00 gets
    /// one hour that day and counts as read at 10:00 on the next working day.
    /// </summary>
    public readonly ConfigEntry<float> CaptainReadHours;
    public readonly ConfigEntry<float> ShiftReportHours;
    /// <summary>
    /// Sits with the report fields but is bound under "Shifts". Example: a 9–17 shift, a one-hour
    /// gap, then a call-out from 18:00 to 02:00 makes 17 hours in a row, since gaps under 2 hours
    /// don't break the run. That passes 16, so the next shift starts at 10:00, eight hours after
    /// 02:00. 0 disables the check.
    /// </summary>
    public readonly ConfigEntry<float> RestAfterHours;
    public readonly ConfigEntry<float> ExplanationHours;
    public readonly ConfigEntry<float> SceneReportHours;
    /// <summary>
    /// Writing times are in game hours, while the clock runs fast during writing, so a 3-hour case
    /// report takes far less real time.
    /// </summary>
    public readonly ConfigEntry<float> CaseReportHours;
    /// <summary>
    /// A divisor on writing time while Focused. At 1.5, a 3-hour report takes 2 hours. 1 leaves
    /// writing times as they are.
    /// </summary>
    public readonly ConfigEntry<float> FocusedWriteBonus;
    /// <summary>
    /// Added on top of SceneReportHours for each board item linked to the scene or the victim. With
    /// 6 links: 1.5 h + 60 min = 2.5 h. With 15 links the total would be 4 h, which hits
    /// SceneReportMaxHours.
    /// </summary>
    public readonly ConfigEntry<float> SceneMinutesPerLink;
    public readonly ConfigEntry<float> SceneReportMaxHours;
    /// <summary>
    /// The warrant application follows the same pattern of base time, plus time per item, up to a
    /// cap. With 3 grounds: 0.25 h + 30 min = 0.75 h. The 2-hour cap is reached from 11 grounds on,
    /// since 1.75 h is 105 minutes.
    /// </summary>
    public readonly ConfigEntry<float> WarrantAppHours;
    public readonly ConfigEntry<float> WarrantMinutesPerGround;
    public readonly ConfigEntry<float> WarrantAppMaxHours;

    // Briefing and access.
    public readonly ConfigEntry<float> HoursToTimeOfDeath;
    /// <summary>
    /// HoursToTimeOfDeath and HoursToWeapon are both counted from the enforcers' arrival at the
    /// scene. With the defaults, the time of death comes an hour before the weapon.
    /// </summary>
    public readonly ConfigEntry<float> HoursToWeapon;
    /// <summary>
    /// Its description limits it to clearing the stale talking or alert mark that a reload would
    /// also clear. It acts only when the player looks at or tries to talk to an affected enforcer.
    /// </summary>
    public readonly ConfigEntry<bool> FixTapeTalk;
    /// <summary>
    /// The pass length is in game hours from when the enforcer lets the player in. Probation
    /// shortens the time, as ProbationDays describes.
    /// </summary>
    public readonly ConfigEntry<float> SceneAccessHours;
    /// <summary>
    /// Applies only while on the force and not on probation. Otherwise the CCTV padlock must be
    /// picked as usual.
    /// </summary>
    public readonly ConfigEntry<bool> ServiceKeyCCTV;
    /// <summary>
    /// The person fetched is the last one pinned to the active case, and only if they work at that
    /// business and are in.
    /// </summary>
    public readonly ConfigEntry<bool> FetchFromWorkspace;

    // Warrants.
    public readonly ConfigEntry<float> ReviewHours;
    /// <summary>
    /// The floor for review time, whatever the number of grounds or the level of impatience. Only
    /// the captain's on-duty hours count toward it.
    /// </summary>
    public readonly ConfigEntry<float> MinReviewHours;
    /// <summary>
    /// Sets only the no-grounds grant chance. By its description, requests with grounds start at
    /// 0.7 and rise.
    /// </summary>
    public readonly ConfigEntry<float> NoGroundsChance;
    /// <summary>
    /// An int limit over 24 game hours, not over a calendar day.
    /// </summary>
    public readonly ConfigEntry<int> WarrantsPerDay;
    /// <summary>
    /// The lifetime of a granted warrant, in game hours from the grant.
    /// </summary>
    public readonly ConfigEntry<float> WarrantHours;

    // Print searches and printouts.
    public readonly ConfigEntry<float> PrintSearchWriteHours;
    /// <summary>
    /// The lab time is this base plus PrintSearchHoursPerWildcard for each smudged letter. A search
    /// with 2 smudged letters takes 1 + 2 × 1 = 3 hours. Writing the request takes
    /// PrintSearchWriteHours before that.
    /// </summary>
    public readonly ConfigEntry<float> PrintSearchBaseHours;
    public readonly ConfigEntry<float> PrintSearchHoursPerWildcard;
    /// <summary>
    /// Bound with the key "MaxListed", not the field name. When there are more matches than this,
    /// the lab asks for a fuller print instead of listing them.
    /// </summary>
    public readonly ConfigEntry<int> PrintSearchMaxMatches;
    /// <summary>
    /// Bound under its own "Printouts" section, apart from "Prints".
    /// </summary>
    public readonly ConfigEntry<bool> CarryablePrintouts;

    // Debug.
    public readonly ConfigEntry<bool> DebugLogging;
    /// <summary>
    /// Gates the debug keys listed after it. Their own entries only choose which key is used.
    /// </summary>
    public readonly ConfigEntry<bool> DebugKeys;
    /// <summary>
    /// KeyCode comes from UnityEngine, which is why that namespace is imported. KeyCode.None, the
    /// default for several of these keys, leaves the key unbound.
    /// </summary>
    public readonly ConfigEntry<KeyCode> BoardKey;
    public readonly ConfigEntry<KeyCode> WarrantKey;
    /// <summary>
    /// With Shift held, the same key decides the pending transfer request instead of granting a
    /// warrant.
    /// </summary>
    public readonly ConfigEntry<KeyCode> GrantKey;
    public readonly ConfigEntry<KeyCode> BuildingKey;
    public readonly ConfigEntry<KeyCode> ReportKey;
    public readonly ConfigEntry<KeyCode> CallOutKey;
    /// <summary>
    /// Needs Shift held, and works even with CallOutByPhone off.
    /// </summary>
    public readonly ConfigEntry<KeyCode> PhoneTestKey;
    /// <summary>
    /// Sits with the debug fields but is bound under the "Phone" section, like RingHours and
    /// SwitchboardAnswerSeconds.
    /// </summary>
    public readonly ConfigEntry<bool> CallOutByPhone;
    /// <summary>
    /// In game hours: 0.1 is six game minutes of ringing before the captain falls back to a vmail.
    /// </summary>
    public readonly ConfigEntry<float> RingHours;
    /// <summary>
    /// The only timing here given in real seconds rather than game time.
    /// </summary>
    public readonly ConfigEntry<float> SwitchboardAnswerSeconds;
    /// <summary>
    /// Bound under "Shifts". With 24, an extra shift asked for at 14:00 can start no earlier than
    /// 14:00 the next day.
    /// </summary>
    public readonly ConfigEntry<float> ExtraShiftMinLeadHours;

    // Arrest warrants.
    public readonly ConfigEntry<bool> ArrestWarrants;
    /// <summary>
    /// The Arrest prefix exists only in the field names. The keys in the "Arrests" section are
    /// bound without it, such as "TimeoutHours", so those strings, not the field names, identify
    /// the saved values.
    /// </summary>
    public readonly ConfigEntry<float> ArrestTimeoutHours;
    public readonly ConfigEntry<float> ArrestHoldDays;
    /// <summary>
    /// Team size by the described rule: MinTeam, plus PerExtraVictim for each victim past the first
    /// up to MaxVictimBonus, plus FirearmBonus if the suspect is marked armed, all capped at
    /// MaxTeam. For 3 victims and marked armed: 2 + 2 + 2 = 6.
    /// </summary>
    public readonly ConfigEntry<int> ArrestMinTeam;
    public readonly ConfigEntry<int> ArrestMaxTeam;
    public readonly ConfigEntry<int> ArrestPerExtraVictim;
    public readonly ConfigEntry<int> ArrestMaxVictimBonus;
    public readonly ConfigEntry<int> ArrestFirearmBonus;
    public readonly ConfigEntry<KeyCode> ArrestGrantKey;
    public readonly ConfigEntry<KeyCode> KillerNameKey;
    /// <summary>
    /// The three chances below are probabilities from 0 to 1. They are rolled only when the suspect
    /// is the killer, kills with a gun, and was not marked armed.
    /// </summary>
    public readonly ConfigEntry<float> ArrestInjuryChance;
    /// <summary>
    /// Rolled only if the first officer was hurt. At the defaults, two injuries happen 0.6 × 0.25 =
    /// 0.15 of the time.
    /// </summary>
    public readonly ConfigEntry<float> ArrestSecondInjuryChance;
    public readonly ConfigEntry<float> ArrestFailChance;
    /// <summary>
    /// After a failed arrest, the second attempt comes this many hours later, with a bigger team
    /// that treats the suspect as armed.
    /// </summary>
    public readonly ConfigEntry<float> ArrestRetryHours;
    /// <summary>
    /// During leave the officer's schedule is cleared and restored when the leave ends.
    /// </summary>
    public readonly ConfigEntry<float> ArrestLeaveDays;

    // The stock cruncher, and the hospital stop.
    public readonly ConfigEntry<bool> RestyleVanillaIcons;
    /// <summary>
    /// The compact layout is 5 columns by two rows, room for 10 icons. Desktops with 8 apps or
    /// fewer keep the game's own layout.
    /// </summary>
    public readonly ConfigEntry<bool> CompactDesktop;
    /// <summary>
    /// Its description says the change shows the next time an app is opened, not in apps already
    /// open.
    /// </summary>
    public readonly ConfigEntry<bool> RetroLook;
    public readonly ConfigEntry<bool> DozeOff;
    /// <summary>
    /// The only float entry here with an AcceptableValueRange. BepInEx holds it between 1 and 20,
    /// so it can't make dozing easier than falling asleep in bed.
    /// </summary>
    public readonly ConfigEntry<float> DozeSlowdown;
    /// <summary>
    /// Bound under "Hospital" with the key "DivisionPays".
    /// </summary>
    public readonly ConfigEntry<bool> HospitalDivisionPays;
    /// <summary>
    /// An int threshold over a 14-day span. At 2, the first division-paid stay only brings a
    /// notification, and the second within 14 days brings a vmail.
    /// </summary>
    public readonly ConfigEntry<int> HospitalGrumbleAfter;

    // Transfers between divisions.
    public readonly ConfigEntry<bool> TransferEnabled;
    /// <summary>
    /// Unlike CaptainReadHours and the warrant reviews, every game hour counts here, not just the
    /// captain's.
    /// </summary>
    public readonly ConfigEntry<float> TransferReviewDays;
    public readonly ConfigEntry<float> TransferWriteHours;

    /// <summary>
    /// Bound under "Divisions" with the key "UniqueNames". It only takes effect when a city is
    /// generated.
    /// </summary>
    public readonly ConfigEntry<bool> UniqueDivisionNames;
    /// <summary>
    /// Applied on every load, so turning it off restores the game's own shifts from the next load.
    /// The captain works the player's days two hours later, so a 9–5 shift gives an 11–7 captain.
    /// </summary>
    public readonly ConfigEntry<bool> RealisticShifts;

    // Division cases.
    public readonly ConfigEntry<bool> CasesEnabled;
    /// <summary>
    /// Each roll can move a case forward, set it back, or both, once per this many game hours of an
    /// officer's shift.
    /// </summary>
    public readonly ConfigEntry<float> CasesRollHours;
    /// <summary>
    /// No note is sent when there is nothing to report, so a quiet period produces no mail.
    /// </summary>
    public readonly ConfigEntry<float> CasesDigestDays;
    public readonly ConfigEntry<KeyCode> CasesKey;

    // Assignments from the captain, and solved-case bonuses.
    public readonly ConfigEntry<bool> TasksEnabled;
    /// <summary>
    /// Capped by an AcceptableValueRange of 1 to 2. It counts only the extra assignments, so with 2
    /// the player can hold three at once, counting the shift assignment.
    /// </summary>
    public readonly ConfigEntry<int> TasksMaxActive;
    /// <summary>
    /// Applies to extra assignments. Shift assignments are due by the end of the next shift
    /// instead.
    /// </summary>
    public readonly ConfigEntry<float> TasksDeadlineDays;
    public readonly ConfigEntry<bool> TasksSummonsVisit;
    /// <summary>
    /// A share of one shift's pay. With a 200 shift, 0.3 pays 60 when the captain reads the
    /// assignment report. 0 disables it.
    /// </summary>
    public readonly ConfigEntry<float> TasksReward;

    // Ratings of officers and divisions.
    public readonly ConfigEntry<bool> RatingsEnabled;
    /// <summary>
    /// With 0.5, a week scoring 10 on an old score of 6 gives 0.5 × 10 + 0.5 × 6 = 8. The
    /// AcceptableValueRange of 0.1 to 1 keeps some weight on the latest week. At 1, old scores are
    /// dropped.
    /// </summary>
    public readonly ConfigEntry<float> RatingsSmoothing;
    /// <summary>
    /// The murder points step down by victim count: 6 after one victim, 2 after two, none after
    /// three or more. RatingsVictimPenalty then takes 4 for each victim from the third on, so 4
    /// victims cost 8.
    /// </summary>
    public readonly ConfigEntry<float> RatingsSolvedFirst;
    public readonly ConfigEntry<float> RatingsSolvedSecond;
    public readonly ConfigEntry<float> RatingsVictimPenalty;
    /// <summary>
    /// A share of case points sent to the captain. With 0.2, a case worth 10 points gives the
    /// captain 2.
    /// </summary>
    public readonly ConfigEntry<float> RatingsLeadership;
    /// <summary>
    /// A debug option bound under "Debug" despite sitting with the ratings fields. It needs
    /// DebugKeys.
    /// </summary>
    public readonly ConfigEntry<bool> ArrestTestArmed;

    /// <summary>
    /// Every readonly field gets its entry here. A field left unassigned would stay null for the
    /// life of the object. Each section and key pair must be unique: "Enabled" is reused, but only
    /// in separate sections.
    /// </summary>
    public Settings(ConfigFile config)
    {
        // The master switch for the career. The other options describe parts of it.
        OnTheForce = config.Bind("Employment", "OnTheForce", true,
            "Enable the detective career: joining an Enforcer Division, crime scene briefings, access, search warrants. Off means the plain game.");
        HireInGame = config.Bind("Employment", "HireInGame", true,
            "Apply for the job at the City Hall front desk. Off: you join the division whose cruncher you first log into with your own account, no application needed.");
        ApplicationHours = config.Bind("Employment", "ApplicationHours", 4f, "Game hours until your application is answered.");

        ShiftStart = config.Bind("Shifts", "ShiftStart", 9f, "Hour your shift starts (0-24, 9.5 is 9:30).");
        ShiftEnd = config.Bind("Shifts", "ShiftEnd", 17f, "Hour your shift ends. Earlier than the start means it runs past midnight.");
        ShiftDays = config.Bind("Shifts", "ShiftDays", "monday,tuesday,wednesday,thursday,friday", "Days you work, comma separated.");
        ExtraShiftMinLeadHours = config.Bind("Shifts", "ExtraShiftMinLeadHours", 24f,
            "When you ask your captain for an extra shift on the phone, the earliest it can start, in game hours from now. At most one extra shift a day: the evening after your regular shift, or your usual hours on a day off.");
        LateWindowHours = config.Bind("Shifts", "LateWindowHours", 1f,
            "How late you can sign in at your division's cruncher before it counts as being late.");
        RestAfterHours = config.Bind("Shifts", "RestAfterHours", 16f,
            "After this many game hours of work in a row (shifts and call-outs, breaks under 2 hours don't count), your captain sends you home: your next shift starts 8 hours after you finish, or is called off with pay if little would be left. 0 turns it off.");
        CallOutHours = config.Bind("Shifts", "CallOutHours", 3f,
            "When a murder victim is found outside your shift, your captain calls you out: be at the scene within this many game hours (walk in, or talk to the enforcer on the door). Missing a call-out is not a strike, just a shift you don't get paid for.");
        CallOutByPhone = config.Bind("Phone", "CallOutByPhone", true,
            "Your captain phones you with a call-out: a phone rings where you are (your hotel room, your apartment, the division office), else at home, else the nearest phone. If nobody picks up, or there is no phone, you get a vmail instead.");
        RingHours = config.Bind("Phone", "RingHours", 0.1f,
            "How long your captain lets the phone ring before giving up and sending a vmail, in game hours.");
        SwitchboardAnswerSeconds = config.Bind("Phone", "SwitchboardAnswerSeconds", 2f,
            "When you dial your division's number (the City Hall switchboard), how long it rings before the front desk picks up, in real seconds. Nobody at the desk: the captain answers if they're in City Hall, else it rings out.");

        WorkDaysPerYear = config.Bind("Pay", "WorkDaysPerYear", 260f, "Your yearly salary divided by this is your pay for one shift.");
        FallbackShiftPay = config.Bind("Pay", "FallbackShiftPay", 150f, "Pay per shift if your position has no salary.");
        BonusShifts = config.Bind("Pay", "BonusShifts", 2f, "Weekly bonus for a clean week (no late arrivals, missed shifts or overdue reports), in shifts' pay.");
        BonusMinShifts = config.Bind("Pay", "BonusMinShifts", 4, "Shifts you must have worked in the week to earn the bonus.");
        CallOutPayMultiplier = config.Bind("Pay", "CallOutPayMultiplier", 1.5f, "An emergency shift (a call-out you answered in time) pays this many times a normal shift. It is paid at the end of your captain's day once the crime scene report is filed.");
        // Bound under a "Captain" section that no other entry in the block shares except
        // ImpatienceVictims2.
        ImpatienceVictims1 = config.Bind("Captain", "ImpatienceVictims1", 2,
            "Your captain gets impatient once the current killer has this many victims found: warrants come faster and are refused less often, report deadlines get shorter, letters get sharper. Handing the case in calms the captain down.");
        ImpatienceVictims2 = config.Bind("Captain", "ImpatienceVictims2", 4, "With this many victims found, your captain is at the end of the rope (second level of impatience).");
        DockShifts = config.Bind("Discipline", "DockShifts", 2f, "Second strike: this many shifts' pay comes out of your next pay.");
        ProbationDays = config.Bind("Discipline", "ProbationDays", 7f, "Third strike: probation for this many game days. Warrant reviews take twice as long and are granted less often; enforcers tell you less and let you in for less time.");
        ProbationChancePenalty = config.Bind("Discipline", "ProbationChancePenalty", 0.2f, "How much less likely a warrant is granted while you are on probation.");
        PaperworkHours = config.Bind("Discipline", "PaperworkHours", 4f, "Third strike also hands you disciplinary paperwork: a report this many game hours long.");
        // The description names another option as Divisions.RealisticShifts. Renaming that section
        // or key would leave this text pointing at a name that no longer exists.
        CaptainWorkweek = config.Bind("Pay", "CaptainWorkweek", true,
            "Your captain works Monday to Friday (some captains only work three days a week, which would leave your warrants and pay waiting). Ignored while Divisions.RealisticShifts is on: then the captain works your days.");
        BadgeHours = config.Bind("Badge", "BadgeHours", 1f,
            "After you show your badge, questions to that person can't be refused for this many game hours. Using it to get into their home without a warrant is a strike.");
        HideVanillaNameLines = config.Bind("Badge", "HideVanillaNameLines", true,
            "While you're on the force, enforcers whose name you don't know yet get your own introduction (\"Detective ..., <division>. And you are?\"), which always works. The game's ways of asking a name, which they can refuse (\"Introduce\" and offering money for their name), are hidden for them meanwhile.");
        CoolDays = config.Bind("Discipline", "CoolDays", 7f,
            "Every this many game days without a new strike, one strike is forgiven. Four strikes and you're dismissed.");

        ReportDays = config.Bind("Reports", "ReportDays", 3f, "Game days you have to write a report before it is overdue.");
        // The description points to Warrants.ImpatienceReviewFactor for the faster reading when
        // the captain is impatient. That is the same factor the warrant reviews use.
        CaptainReadHours = config.Bind("Reports", "CaptainReadHours", 2f,
            "Hours of your captain's working time before a filed report counts as read. The clock only runs while the captain is on duty; an impatient captain reads faster (Warrants.ImpatienceReviewFactor per level).");
        UrgentReportDays = config.Bind("Reports", "UrgentReportDays", 1f, "Game days you have to write an urgent report (crime scene write-ups are always urgent).");
        ImpatienceDaysPerLevel = config.Bind("Reports", "ImpatienceDaysPerLevel", 0.5f,
            "Each level of your captain's impatience takes this many days off the deadline of normal reports, never shorter than UrgentReportDays.");
        ShiftReportHours = config.Bind("Reports", "ShiftReportHours", 1f, "Game hours it takes to write a shift report. Time runs fast while you write.");
        ExplanationHours = config.Bind("Reports", "ExplanationHours", 0.5f, "Game hours it takes to explain a late arrival or a missed shift.");
        SceneReportHours = config.Bind("Reports", "SceneReportHours", 1.5f, "Game hours it takes to write up a crime scene.");
        CaseReportHours = config.Bind("Reports", "CaseReportHours", 3f, "Game hours it takes to write the report after you hand a case in.");
        FocusedWriteBonus = config.Bind("Reports", "FocusedWriteBonus", 1.5f, "How much faster you write while Focused (coffee and the like). 1 turns it off.");
        SceneMinutesPerLink = config.Bind("Reports", "SceneMinutesPerLink", 10f,
            "Extra game minutes to write up a crime scene for every piece of evidence on your board linked to the scene or the victim.");
        SceneReportMaxHours = config.Bind("Reports", "SceneReportMaxHours", 4f, "A crime scene write-up never takes longer than this, in game hours.");
        WarrantAppHours = config.Bind("Reports", "WarrantAppHours", 0.25f, "Game hours to write a search warrant application with no grounds.");
        WarrantMinutesPerGround = config.Bind("Reports", "WarrantMinutesPerGround", 10f,
            "Extra game minutes to write a warrant application for every ground you list.");
        WarrantAppMaxHours = config.Bind("Reports", "WarrantAppMaxHours", 2f, "A warrant application never takes longer than this, in game hours.");

        HoursToTimeOfDeath = config.Bind("Briefing", "HoursToTimeOfDeath", 1f, "Game hours after the enforcers arrive before they can tell you the time of death.");
        HoursToWeapon = config.Bind("Briefing", "HoursToWeapon", 2f, "Game hours after the enforcers arrive before they can tell you what the victim was killed with.");
        FixTapeTalk = config.Bind("Briefing", "FixTapeTalk", true,
            "Fix for a game bug: after securing a crime scene (police tape on a door or barriers on the street), an enforcer can be left marked as still talking to someone or still on alert, and then won't talk to you until you reload. When you look at or try to talk to an enforcer in that state, the stale mark is cleared (only what a reload would clear anyway).");
        SceneAccessHours = config.Bind("Access", "SceneAccessHours", 2f, "How long the pass lasts when an enforcer lets you into a crime scene, in game hours.");
        FetchFromWorkspace = config.Bind("Access", "FetchFromWorkspace", true,
            "Ask someone working at a business to fetch a person from the back: the last person pinned to your active case. If they work there and are in, they come out to the door to talk to you.");
        ServiceKeyCCTV = config.Bind("Access", "ServiceKeyCCTV", true,
            "As a detective on the force (not on probation), you open the padlock on street CCTV boxes with the department's service key: no lockpicks, nothing illegal. Off, or off the force: you pick it like anyone else.");

        ReviewHours = config.Bind("Warrants", "ReviewHours", 6f, "Game hours to review a search warrant request with no grounds. Every piece of evidence linked to the place on your case board makes it faster, down to MinReviewHours.");
        MinReviewHours = config.Bind("Warrants", "MinReviewHours", 2f,
            "The shortest a search warrant review can take, in game hours, however many grounds you have. Like the whole review, these hours only count while your captain is on duty.");
        NoGroundsChance = config.Bind("Warrants", "NoGroundsChance", 0.3f, "Chance a request with no grounds is granted. With grounds it starts at 0.7 and grows.");
        ImpatienceReviewFactor = config.Bind("Warrants", "ImpatienceReviewFactor", 0.75f,
            "Each level of your captain's impatience multiplies the warrant review time by this, never below MinReviewHours. 1 turns it off.");
        ImpatienceRefusalFactor = config.Bind("Warrants", "ImpatienceRefusalFactor", 0.5f,
            "Each level of your captain's impatience multiplies the chance of a refusal by this. 1 turns it off.");
        WarrantsPerDay = config.Bind("Warrants", "WarrantsPerDay", 3, "How many search warrant requests you can file in 24 game hours.");
        WarrantHours = config.Bind("Warrants", "WarrantHours", 24f, "How long a granted search warrant lasts, in game hours.");

        ArrestWarrants = config.Bind("Arrests", "ArrestWarrants", true,
            "Apply for an arrest warrant on a person pinned to your case board (Warrant Requests app). If the captain grants it, a team of enforcers goes to bring them in; you don't take part.");
        // The key here is "TimeoutHours", without the field's prefix. Changing this string makes
        // BepInEx create a fresh entry with the default, and any saved value stays under the old
        // key.
        ArrestTimeoutHours = config.Bind("Arrests", "TimeoutHours", 2f,
            "If the arrest team hasn't reached the suspect after this many game hours, they make the arrest anyway.");
        ArrestHoldDays = config.Bind("Arrests", "HoldDays", 1f,
            "How many game days an arrested person is held. If the case isn't handed in by then, they're let go.");
        ArrestMinTeam = config.Bind("Arrests", "MinTeam", 2, "The smallest arrest team, and the size of the team for a suspect the captain has no reason to fear.");
        ArrestMaxTeam = config.Bind("Arrests", "MaxTeam", 6, "The largest arrest team.");
        ArrestPerExtraVictim = config.Bind("Arrests", "PerExtraVictim", 1, "Extra officers for every victim of the suspect beyond the first (only counts if the suspect really is the killer).");
        ArrestMaxVictimBonus = config.Bind("Arrests", "MaxVictimBonus", 2, "At most this many extra officers for the victims.");
        ArrestFirearmBonus = config.Bind("Arrests", "FirearmBonus", 2, "Extra officers if you mark the suspect as armed in the Warrant Requests app. The captain goes by your assessment.");
        ArrestInjuryChance = config.Bind("Arrests", "InjuryChance", 0.6f,
            "If the suspect really is the killer, kills with a gun, and you didn't mark them as armed: the chance that an officer of the arrest team gets hurt (0 to 1). An injured officer goes on sick leave.");
        ArrestSecondInjuryChance = config.Bind("Arrests", "SecondInjuryChance", 0.25f,
            "In the same case, the chance that a second officer gets hurt too (0 to 1). Only rolled if the first one was hurt.");
        ArrestFailChance = config.Bind("Arrests", "FailChance", 0.5f,
            "In the same case, the chance that the arrest fails (0 to 1). The captain then sends a bigger team, treating the suspect as armed, after RetryHours.");
        ArrestRetryHours = config.Bind("Arrests", "RetryHours", 2f, "Game hours between a failed arrest and the second attempt.");
        ArrestLeaveDays = config.Bind("Arrests", "LeaveDays", 7f,
            "Game days of sick leave for an officer hurt in an arrest. While on leave they don't go to work (their schedule is cleared and restored when the leave ends). Let any leave run out before you remove the mod.");

        RestyleVanillaIcons = config.Bind("Cruncher", "RestyleVanillaIcons", true,
            "Give the game's Employee Database and Gov Database apps their own desktop icons (an ID badge and a filing drawer) instead of the same paper sheet. Applies to every cruncher in the city.");
        CompactDesktop = config.Bind("Cruncher", "CompactDesktop", true,
            "When a cruncher desktop has more than 8 apps (Enforcer offices with this mod), show smaller icons in 5 columns so they all fit on two rows. Desktops with 8 apps or fewer are left as they are.");
        RetroLook = config.Bind("Cruncher", "RetroLook", true,
            "Draw the division apps (Duty Roster, Warrant Requests, Reports Due, Forensics) in the new retro look (their own blue window with a dithered title bar, tiles on the left and framed panels). Set to false to keep the old look based on the game's mail app. Takes effect the next time an app is opened.");
        DozeOff = config.Bind("Cruncher", "DozeOff", true,
            "Only with Creature Discomforts installed: if you're tired, you can doze off while writing a report. Writing stops until you wake up on your own or someone wakes you (the captain, a colleague, the phone). Creature Discomforts decides how sleepy you are and how the nap treats you.");
        // Passing a ConfigDescription instead of a plain string is what attaches the range. A
        // plain string description carries no range.
        DozeSlowdown = config.Bind("Cruncher", "DozeSlowdown", 4f,
            new ConfigDescription("How much longer it takes to doze off at the cruncher than to fall asleep in bed (Creature Discomforts' estimate for where you are). Higher means fewer naps.",
                new AcceptableValueRange<float>(1f, 20f)));
        HospitalDivisionPays = config.Bind("Hospital", "DivisionPays", true,
            "While you're on the force, the doctor's bedside choices in hospital include 'Bill it to <your division>.': you recover exactly as if you had paid, and the division picks up the fee.");
        HospitalGrumbleAfter = config.Bind("Hospital", "GrumbleAfter", 2,
            "From this many division-paid hospital stays within 14 days, the captain vmails you about it, more irritated each time. Fewer than that: just a notification.");

        TransferEnabled = config.Bind("Transfer", "Enabled", true,
            "Ask your captain for a transfer to another division (in person or on the phone). You write the request up in Reports Due, choosing a division that has a free desk.");
        TransferReviewDays = config.Bind("Transfer", "ReviewDays", 2f, "Game days a written transfer request takes to be decided (all hours count, not just the captain's).");
        TransferWriteHours = config.Bind("Transfer", "WriteHours", 1f, "Game hours to write up a transfer request.");

        UniqueDivisionNames = config.Bind("Divisions", "UniqueNames", true,
            "No two Enforcer Divisions share a name: in a newly generated city a would-be duplicate gets an unused Greek letter. Cities you already have are left as they are.");
        RealisticShifts = config.Bind("Divisions", "RealisticShifts", true,
            "Enforcers work realistic shifts in every division: officers 8 hours plus a half-hour handover, five days on and two off, staggered day (7AM), evening (3PM) and, with three officers or more, night (11PM) shifts with days off spread out; your captain works your days, two hours later than your shift (9-5 gives 11-7); the other divisions' captains work five days with staggered days off and hours (9-5, 2-10, 12-8), so some captain is always in during the day and evening. Applied to new and existing cities on every load. Off: the game's own shifts again from the next load.");
        CasesEnabled = config.Bind("Cases", "Enabled", true,
            "Every Enforcer Division works a few small cases of its own behind the scenes (burglaries, missing persons, assaults, fraud, noise complaints, vandalism), each tied to a real address, resident or business. The captain hands them to the officers, who make progress (or run into setbacks) while on shift. See them in the Duty Roster, ask colleagues \"How's work?\", and read your captain's caseload notes.");
        CasesRollHours = config.Bind("Cases", "RollHours", 3f,
            "How often an officer on shift makes headway on their case, in game hours. Each time it may move forward, run into a setback, or both.");
        CasesDigestDays = config.Bind("Cases", "DigestDays", 3f,
            "Every this many game days your captain sends a caseload note during working hours: who closed what, whose case has stalled. Nothing to report, no note.");

        TasksEnabled = config.Bind("Tasks", "Enabled", true,
            "Your captain gives you small assignments from your colleagues' stalled cases: find someone from a description and serve them a summons, or ask the residents of a floor what they saw. Each opens a case on your board; hand it in with an assignment report at a division cruncher. You get one every shift; its report stands in for your shift report, and it's due by the end of your next shift (or it goes overdue, then on your record). Ask your captain \"Anything for me?\" for extra ones. Needs Cases.Enabled.");
        // The default of 1 lies inside the 1-to-2 range.
        TasksMaxActive = config.Bind("Tasks", "MaxActive", 1,
            new ConfigDescription("How many extra assignments (\"Anything for me?\") you can have at once, on top of your shift assignment.",
                new AcceptableValueRange<int>(1, 2)));
        TasksDeadlineDays = config.Bind("Tasks", "DeadlineDays", 3f, "Game days to finish an extra assignment. Past that, the captain takes it back and gives the case back to your colleague. No other penalty.");
        TasksReward = config.Bind("Tasks", "Reward", 0.3f,
            "Bonus for an extra assignment the captain accepts (shift assignments are part of the shift), as a share of one shift's pay (0.3 = 30%). Paid when the captain reads your assignment report. 0 turns the bonus off.");
        TasksSummonsVisit = config.Bind("Tasks", "SummonsVisit", true,
            "Someone you served a summons on later goes to your division's office in their free time, within about a day, which helps the case a little more. Off: serving the summons is all there is.");
        PrintSearchWriteHours = config.Bind("Prints", "PrintSearchWriteHours", 0.25f, "Game hours to write up a fingerprint search request (needs Loops & Whorls or PartialPrints).");
        PrintSearchBaseHours = config.Bind("Prints", "PrintSearchBaseHours", 1f, "Game hours the lab takes to answer a fingerprint search with every letter known.");
        PrintSearchHoursPerWildcard = config.Bind("Prints", "PrintSearchHoursPerWildcard", 1f, "Extra game hours the lab takes for every smudged letter (-) in the search.");
        // The key "MaxListed" differs from the field name PrintSearchMaxMatches.
        PrintSearchMaxMatches = config.Bind("Prints", "MaxListed", 15, "The most people the lab will list in its answer. With more matches than this it asks for a more complete print.");
        CarryablePrintouts = config.Bind("Printouts", "CarryablePrintouts", true, "Printed vmails and database records can be picked up and carried, not just pinned. Print your warrant to leave a copy at the door.");

        RatingsEnabled = config.Bind("Ratings", "Enabled", true,
            "Officers and divisions earn points for their work (closed cases, arrests, your assignments and solved murders) and lose them for setbacks, strikes and a killer left at large. Once a week your captain sends the standings. Needs Cases.Enabled.");
        // The description gives the smoothing formula as the score update itself.
        RatingsSmoothing = config.Bind("Ratings", "Smoothing", 0.5f,
            new ConfigDescription("How much the latest week counts in a score: score = Smoothing * this week + (1 - Smoothing) * old score. Higher means the standings react faster and forget sooner.",
                new AcceptableValueRange<float>(0.1f, 1f)));
        RatingsSolvedFirst = config.Bind("Ratings", "SolvedAfterFirstVictim", 6f,
            "Points to your division when a killer is caught after a single victim. An ordinary officer earns about 8 a week.");
        RatingsSolvedSecond = config.Bind("Ratings", "SolvedAfterSecondVictim", 2f,
            "Points to your division when a killer is caught after two victims. After three or more, nothing.");
        RatingsVictimPenalty = config.Bind("Ratings", "VictimPenalty", 4f,
            "Points your division loses for every victim of the same killer from the third one on.");
        RatingsLeadership = config.Bind("Ratings", "Leadership", 0.2f,
            "Share of the points for cases closed in a division that goes to its captain.");

        DebugLogging = config.Bind("Debug", "DebugLogging", false, "Write what the mod does to LogOutput.log.");
        DebugKeys = config.Bind("Debug", "DebugKeys", false, "Enable the debug keys below.");
        BoardKey = config.Bind("Debug", "BoardKey", KeyCode.F5, "Write the places on your case board and the grounds for a warrant on each to the log.");
        // Files a request for the last place pinned, whatever the case board holds.
        WarrantKey = config.Bind("Debug", "WarrantKey", KeyCode.F6, "File a search warrant request for the place you pinned last. Stand-in until the cruncher app exists.");
        GrantKey = config.Bind("Debug", "GrantKey", KeyCode.None, "For testing, unbound by default. Grant a search warrant for the place you pinned last right away, letter included. Hold Shift and press it to decide your transfer request right away.");
        BuildingKey = config.Bind("Debug", "BuildingKey", KeyCode.F3, "Write every address in the building you are in to the log, with its company and staff.");
        ReportKey = config.Bind("Debug", "ReportKey", KeyCode.None, "For testing, unbound by default. Add a test report to your queue, so you don't have to wait for the end of a shift.");
        CallOutKey = config.Bind("Debug", "CallOutKey", KeyCode.None, "For testing, unbound by default. Get called out to the latest murder scene right away, as if the body had just been found outside your shift.");
        PhoneTestKey = config.Bind("Debug", "PhoneTestKey", KeyCode.None,
            "For testing, unbound by default. Hold Shift and press this key: your captain phones you right away (a call-out to the latest murder by phone, or a line check if there is none), even with CallOutByPhone off.");
        ArrestGrantKey = config.Bind("Debug", "ArrestGrantKey", KeyCode.None,
            "For testing, unbound by default. Grant your arrest warrant request under review right away, so the team goes out now.");
        KillerNameKey = config.Bind("Debug", "KillerNameKey", KeyCode.None,
            "For testing, unbound by default. Cheat: shows the current killer's name and where they live, so you can try arrest warrants without solving the case.");
        CasesKey = config.Bind("Debug", "CasesKey", KeyCode.None,
            "For testing, unbound by default. Every officer on shift works their case right now, and every division's cases are written to the log ([cases]).");
        // Forces the armed-killer case at arrest time, so InjuryChance and FailChance are rolled
        // whenever the button is left at 'Unarmed'.
        ArrestTestArmed = config.Bind("Debug", "ArrestTestArmed", false,
            "For testing, off by default. Treat every arrest target as an armed killer when the team makes the arrest, so leaving the button at 'Unarmed' triggers the injury and failure rolls (InjuryChance, FailChance). Needs DebugKeys.");
    }
}
