// Stand-in for the game's session and running game (SessionData and its clock, GameplayController and the player's money, GameplayControls, statuses and fines, sync-disk upgrades, Toolbox, Strings): plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The session and its clock. gameTime counts game hours from midnight at the start of the
/// calendar (StartDate). Each frame Update moves it on by Time.deltaTime real seconds at
/// GameMinutesPerSecond game minutes per real second times the time speed: at x1 one real second
/// is one game minute, at x3 three. It stands still until the game has started (startedGame).
/// Instance is set when it is made.
/// </summary>
public class SessionData : UnityEngine.MonoBehaviour
{
    public static SessionData Instance { get; private set; }

    public SessionData() { Instance = this; }
    public SessionData(IntPtr ptr) : base(ptr) { Instance = this; }

    /// <summary>In System.DayOfWeek's order: sunday first.</summary>
    public enum WeekDay { sunday, monday, tuesday, wednesday, thursday, friday, saturday }
    public enum Month { january, february, march, april, may, june, july, august, september, october, november, december }
    /// <summary>How many times real time the game clock runs (x1: one game minute a real second).</summary>
    public enum TimeSpeed { x1, x3 }

    /// <summary>Game minutes that pass in one real second at x1.</summary>
    public const float GameMinutesPerSecond = 1f;
    /// <summary>The calendar day at gameTime 0.</summary>
    public static readonly DateTime StartDate = new DateTime(1979, 1, 1);

    /// <summary>Game hours since midnight of StartDate.</summary>
    public float gameTime;
    /// <summary>The hour of the day, 0 to 24 (13.5 is 1:30 pm).</summary>
    public float decimalClock => DecimalClock(gameTime);
    public TimeSpeed currentTimeSpeed = TimeSpeed.x1;
    /// <summary>Set by the host once the session has begun; the clock runs only then.</summary>
    public bool startedGame;

    public void SetTimeSpeed(TimeSpeed newSpeed) { currentTimeSpeed = newSpeed; }

    private static float SpeedFactor(TimeSpeed speed) => speed == TimeSpeed.x3 ? 3f : 1f;

    /// <summary>Moves the clock on by this frame's time.</summary>
    public void Update()
    {
        if (!startedGame) return;
        gameTime += Time.deltaTime * GameMinutesPerSecond * SpeedFactor(currentTimeSpeed) / 60f;
    }

    private static float DecimalClock(float time)
    {
        float hour = time % 24f;
        return hour < 0f ? hour + 24f : hour;
    }

    /// <summary>The calendar date and time at a game time.</summary>
    private static DateTime DateAt(float time) => StartDate.AddHours(time);

    /// <summary>Hour of the day, weekday, day of the month, month and year at a game time (ref, as most callers pass them).</summary>
    public void ParseTimeData(float timeStamp, ref float hour, ref WeekDay weekDay, ref int day, ref Month month, ref int year)
    {
        var date = DateAt(timeStamp);
        hour = DecimalClock(timeStamp);
        weekDay = (WeekDay)(int)date.DayOfWeek;
        day = date.Day;
        month = (Month)(date.Month - 1);
        year = date.Year;
    }

    /// <summary>"9:05 am"; with leadingZero "09:05 am".</summary>
    public string GameTimeToClock12String(float timeStamp, bool leadingZero)
    {
        float clock = DecimalClock(timeStamp);
        int minutes = (int)Math.Round(clock * 60f) % (24 * 60);
        int hour24 = minutes / 60, minute = minutes % 60;
        int hour12 = hour24 % 12 == 0 ? 12 : hour24 % 12;
        string h = leadingZero ? hour12.ToString("00") : hour12.ToString();
        return $"{h}:{minute:00} {(hour24 < 12 ? "am" : "pm")}";
    }
}

/// <summary>The running game: the player's money, guest passes, the enforcers and their calls. Instance is set when it is made.</summary>
public class GameplayController : UnityEngine.MonoBehaviour
{
    public static GameplayController Instance { get; private set; }

    public GameplayController() { Instance = this; }
    public GameplayController(IntPtr ptr) : base(ptr) { Instance = this; }

    /// <summary>The player's money.</summary>
    public int money;
    /// <summary>Addresses the player may be in, with the game time each pass runs out.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<NewAddress, float> guestPasses = new();
    /// <summary>Every enforcer of the city.</summary>
    public Il2CppSystem.Collections.Generic.List<Human> enforcers = new();
    /// <summary>The places enforcers are called to, and each call.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<NewGameLocation, EnforcerCall> enforcerCalls = new();
    /// <summary>The phone numbers in the player's notebook, by number.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<int, PhoneNumberData> phoneNumberData = new();

    /// <summary>Adds the amount (a negative one takes it away) to the player's money.</summary>
    public void AddMoney(int amount, bool displayMessage, string reason)
    {
        money += amount;
    }

    /// <summary>Lets the player into the address for the hours from now (a longer pass already held is kept).</summary>
    public void AddGuestPass(NewAddress address, float hours)
    {
        if (address == null) return;
        float now = SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;
        float until = now + hours;
        if (guestPasses.TryGetValue(address, out var held) && held > until) return;
        guestPasses[address] = until;
    }

    /// <summary>Writes the number into the notebook under the label, with the people it belongs to; an entry already there gets the new people and label.</summary>
    public void AddOrMergePhoneNumberData(int number, bool known, Il2CppSystem.Collections.Generic.List<Human> citizens, string textOverride, bool displayMessage)
    {
        if (!phoneNumberData.TryGetValue(number, out var entry))
        {
            entry = new PhoneNumberData { number = number };
            phoneNumberData[number] = entry;
        }
        entry.known |= known;
        if (!string.IsNullOrEmpty(textOverride)) entry.textOverride = textOverride;
        if (citizens != null)
            foreach (var h in citizens)
                if (h != null && !entry.citizens.Contains(h)) entry.citizens.Add(h);
    }

    /// <summary>One notebook entry: a number, what it is written under and whose it is.</summary>
    public class PhoneNumberData : Il2CppSystem.Object
    {
        public int number;
        public bool known;
        public string textOverride = "";
        public Il2CppSystem.Collections.Generic.List<Human> citizens = new();
    }

    /// <summary>The host calls this when a murder case opens at a location; the stand-in shows no notification.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NewMurderCaseNotify(NewGameLocation newLocation) { }

    /// <summary>A code of digits (a door's, an account's).</summary>
    public class Passcode : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<int> digits = new();

        public Il2CppSystem.Collections.Generic.List<int> GetDigits() => digits;
    }

    /// <summary>Enforcers called to a place: the guard and everyone responding, by humanID.</summary>
    public class EnforcerCall : Il2CppSystem.Object
    {
        public bool isCrimeScene;
        /// <summary>The game time the first enforcer got there, 0 before.</summary>
        public float arrivalTime;
        public int guard = -1;
        public Il2CppSystem.Collections.Generic.List<int> response = new();
    }
}

/// <summary>The game's gameplay settings. Instance is set when it is made.</summary>
public class GameplayControls : UnityEngine.MonoBehaviour
{
    public static GameplayControls Instance { get; private set; }

    public GameplayControls() { Instance = this; }
    public GameplayControls(IntPtr ptr) : base(ptr) { Instance = this; }

    /// <summary>The most cases the player can have open.</summary>
    public int maxCases = 5;
}

/// <summary>The player's statuses and fines. Instance is set when it is made.</summary>
public class StatusController : UnityEngine.MonoBehaviour
{
    public static StatusController Instance { get; private set; }

    public StatusController() { Instance = this; }
    public StatusController(IntPtr ptr) : base(ptr) { Instance = this; }

    public enum CrimeType { trespassing, breakingAndEntering }

    /// <summary>The statuses the player is under now.</summary>
    public Il2CppSystem.Collections.Generic.List<StatusPreset> activeStatuses = new();
    /// <summary>Every fine recorded against the player.</summary>
    public Il2CppSystem.Collections.Generic.List<FineRecord> fineRecords = new();

    /// <summary>Records a fine for a crime at the address (obj is what it was done to, if anything).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddFineRecord(NewAddress address, Interactable obj, CrimeType crime)
    {
        fineRecords.Add(new FineRecord { address = address, obj = obj, crime = crime });
    }

    public class FineRecord : Il2CppSystem.Object
    {
        public NewAddress address;
        public Interactable obj;
        public CrimeType crime;
    }
}

/// <summary>A status the player can be under (its name says which, e.g. "Focused").</summary>
public class StatusPreset : UnityEngine.ScriptableObject
{
}

/// <summary>The effects of the player's installed sync-disk upgrades. Instance is set when it is made.</summary>
public class UpgradeEffectController : UnityEngine.MonoBehaviour
{
    public static UpgradeEffectController Instance { get; private set; }

    public UpgradeEffectController() { Instance = this; }
    public UpgradeEffectController(IntPtr ptr) : base(ptr) { Instance = this; }

    /// <summary>The installed upgrades' value for each effect.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<SyncDiskPreset.Effect, float> effects = new();

    /// <summary>The installed value of the effect, 0 with none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetUpgradeEffect(SyncDiskPreset.Effect effect)
    {
        return effects.TryGetValue(effect, out var value) ? value : 0f;
    }
}

/// <summary>A sync-disk upgrade.</summary>
public class SyncDiskPreset : UnityEngine.ScriptableObject
{
    public enum Effect { none, InterfaceSecurityLevel, MedicalPayments }
}

/// <summary>The game's lookup tables: dialogs, documents, statuses, presets, evidence. Instance is set when it is made.</summary>
public class Toolbox : UnityEngine.MonoBehaviour
{
    public static Toolbox Instance { get; private set; }

    public Toolbox() { Instance = this; }
    public Toolbox(IntPtr ptr) : base(ptr) { Instance = this; }

    /// <summary>Every dialog option a citizen can be asked.</summary>
    public Il2CppSystem.Collections.Generic.List<DialogPreset> allDialog = new();
    public Il2CppSystem.Collections.Generic.List<StatusPreset> allStatuses = new();
    public Il2CppSystem.Collections.Generic.List<InteractablePreset> allInteractables = new();
    /// <summary>Document trees by id.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<string, DDSSaveClasses.DDSTreeSave> allDDSTrees = new();
    /// <summary>Messages by msgID.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<string, DDSSaveClasses.DDSMessageSave> allDDSMessages = new();
    /// <summary>Evidence by id.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<string, Evidence> evidenceDictionary = new();

    public bool TryGetEvidence(string id, out Evidence evidence)
    {
        evidence = null;
        return id != null && evidenceDictionary.TryGetValue(id, out evidence);
    }

    /// <summary>The interactable preset of that name, or null.</summary>
    public InteractablePreset GetInteractablePreset(string presetName)
    {
        foreach (var p in allInteractables)
            if (p != null && p.name == presetName) return p;
        return null;
    }

    /// <summary>A phone number as it is written: 5550123 is "555-0123".</summary>
    public string GetTelephoneNumberString(int number)
    {
        string digits = number.ToString("0000000");
        return digits.Substring(0, digits.Length - 4) + "-" + digits.Substring(digits.Length - 4);
    }
}

/// <summary>The game's text: its table of texts, turning what is shown into text, and the links in it.</summary>
public class Strings : UnityEngine.MonoBehaviour
{
    public Strings() { }
    public Strings(IntPtr ptr) : base(ptr) { }

    /// <summary>The game's texts: dictionary name (e.g. "computer", "dds.blocks"), then key, to text.</summary>
    public static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> textTable = new();

    /// <summary>The text under the key in the dictionary, or "" when there is none.</summary>
    public static string Get(string dictionary, string key)
        => key != null && textTable.TryGetValue(dictionary, out var entries) && entries.TryGetValue(key, out var text) ? text : "";

    /// <summary>Whether links in a text stay links or are shown as plain text.</summary>
    public enum LinkSetting { automatic, plainText }

    /// <summary>Every link made, by id.</summary>
    public static readonly Il2CppSystem.Collections.Generic.Dictionary<int, LinkData> linkIDReference = new();
    private static int _nextLinkId = 1;

    /// <summary>The text that gets shown for a component; the stand-in shows the component's text as it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetTextForComponent(string componentText, LinkSetting linkSetting)
    {
        return componentText;
    }

    /// <summary>The link to this evidence (made once, then the same one).</summary>
    public static LinkData AddOrGetLink(Evidence evidence) => Link(evidence, null);

    /// <summary>The link to this telephone (made once, then the same one).</summary>
    public static LinkData AddOrGetLink(Telephone telephone) => Link(null, telephone);

    private static LinkData Link(Evidence evidence, Telephone telephone)
    {
        if (evidence == null && telephone == null) return null;
        foreach (var pair in linkIDReference)
        {
            var l = pair.Value;
            if (evidence != null && l.evidence == evidence) return l;
            if (telephone != null && l.telephone == telephone) return l;
        }
        var link = new LinkData { id = _nextLinkId++, evidence = evidence, telephone = telephone };
        linkIDReference[link.id] = link;
        return link;
    }

    /// <summary>A link: what it opens.</summary>
    public class LinkData : Il2CppSystem.Object
    {
        public int id;
        public Evidence evidence;
        public Telephone telephone;
    }
}
