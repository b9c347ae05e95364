// Stand-in for the game's jobs and companies (Occupation and its preset, Company and its presets, the company structure, CitizenCreator): plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>One position in a company: who holds it, whom it reports to, and its hours.</summary>
public class Occupation : Il2CppSystem.Object
{
    private static int _nextId = 1;

    public Occupation() { id = _nextId++; }

    public int id;
    public string name = "";
    public OccupationPreset preset;
    public Company employer;
    /// <summary>Who holds the position; null while it is vacant.</summary>
    public Human employee;
    /// <summary>The position this one reports to.</summary>
    public Occupation boss;
    /// <summary>The head of the company (a division's captain).</summary>
    public bool isOwner;
    public bool teamLeader;
    public Shift shift;
    /// <summary>Pay a year.</summary>
    public float salary;
    /// <summary>The salary as it is shown.</summary>
    public string salaryString = "";

    // Hours as decimal hours of the day (9.5 is 9:30); the end field is spelled as the plug-in reads it.
    public float startTimeDecimalHour = 9f;
    public float endTimeDecialHour = 17f;
    public float workHours = 8f;
    public float lunchBreakHoursAfterStart = 4f;
    /// <summary>The days worked.</summary>
    public Il2CppSystem.Collections.Generic.List<SessionData.WeekDay> workDaysList = new();

    /// <summary>A group of positions that work the same hours.</summary>
    public class Shift : Il2CppSystem.Object
    {
        public string name = "";
        public Il2CppSystem.Collections.Generic.List<Occupation> assigned = new();
    }
}

/// <summary>What a job is (its name says which: the enforcers' job, a receptionist...).</summary>
public class OccupationPreset : UnityEngine.ScriptableObject
{
    public string presetName = "";
    public bool receptionist;
}

/// <summary>A company: its name, address, roster of positions and director.</summary>
public class Company : Il2CppSystem.Object
{
    public int companyID;
    public string name = "";
    public CompanyPreset preset;
    public NewAddress address;
    /// <summary>Every position in the company, filled or vacant.</summary>
    public Il2CppSystem.Collections.Generic.List<Occupation> companyRoster = new();
    public int numberOfJobPositions;
    /// <summary>The positions whose holder is at work now (a fresh list each time).</summary>
    public Il2CppSystem.Collections.Generic.List<Occupation> currentStaff
    {
        get
        {
            var staff = new Il2CppSystem.Collections.Generic.List<Occupation>();
            foreach (var job in companyRoster)
                if (job?.employee != null && job.employee.isAtWork) staff.Add(job);
            return staff;
        }
    }
    /// <summary>The holder of the owner's position.</summary>
    public Human director;
    /// <summary>Whether the public may walk in.</summary>
    public bool publicFacing;

    /// <summary>
    /// Takes the preset and fills the roster from its structure: each position in the structure
    /// gets positionsMinimum occupations, each reporting to the first of its parent's, and the
    /// top one is the owner's.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(CompanyPreset newPreset, NewAddress newAddress)
    {
        preset = newPreset;
        address = newAddress;
        if (newPreset != null) publicFacing = newPreset.publicFacing;
        var top = newPreset?.structure?.companyStructure;
        if (top != null) AddPositions(top, null, true);
    }

    private void AddPositions(CompanyStructurePreset.OccupationSettings settings, Occupation boss, bool owner)
    {
        Occupation first = null;
        for (int i = 0; i < settings.positionsMinimum; i++)
        {
            var job = new Occupation { preset = settings.occupation, employer = this, boss = boss, isOwner = owner };
            companyRoster.Add(job);
            numberOfJobPositions++;
            first ??= job;
        }
        if (settings.subordinates == null) return;
        foreach (var sub in settings.subordinates)
            if (sub != null) AddPositions(sub, first ?? boss, false);
    }

    /// <summary>Names the company (null keeps the name it has).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateName(string newName)
    {
        if (newName != null) name = newName;
    }
}

/// <summary>What a company is: its structure of positions.</summary>
public class CompanyPreset : UnityEngine.ScriptableObject
{
    public CompanyStructurePreset structure;
    public bool publicFacing;
}

/// <summary>The tree of positions a company is made of.</summary>
public class CompanyStructurePreset : UnityEngine.ScriptableObject
{
    /// <summary>The top position.</summary>
    public OccupationSettings companyStructure;

    /// <summary>One position in the tree: the job, how many of it, and the positions under it.</summary>
    public class OccupationSettings : Il2CppSystem.Object
    {
        public OccupationPreset occupation;
        public int positionsMinimum = 1;
        public int positionsMaximum = 1;
        public Il2CppSystem.Collections.Generic.List<OccupationSettings> subordinates = new();
    }
}

/// <summary>Makes the city's citizens. Instance is set when it is made.</summary>
public class CitizenCreator : UnityEngine.MonoBehaviour
{
    public static CitizenCreator Instance { get; private set; }

    public CitizenCreator() { Instance = this; }
    public CitizenCreator(IntPtr ptr) : base(ptr) { Instance = this; }

    /// <summary>The host calls this when the city starts loading its citizens, before it makes them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartLoading() { }

    /// <summary>A job of no company, for someone who has none.</summary>
    public Occupation CreateUnemployed() => new Occupation { startTimeDecimalHour = 0f, endTimeDecialHour = 0f, workHours = 0f };
}
