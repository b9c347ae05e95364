using System.Collections.Generic;
using DetectiveRoutine.Effects;

namespace DetectiveRoutine.Model;

/// <summary>
/// The player's standing with the division: the office that is open to the player at any hour,
/// and the Detective position on the division's roster that gives the player a job title.
/// Both are brought in line with serving on every tick, on joining, transferring, leaving and
/// loading.
/// </summary>
public static partial class Employment
{
    /// <summary>
    /// Hours of the office's guest pass. It is renewed on every tick, so it never runs out while
    /// serving; it only has to outlast the longest gap between two ticks at any game speed.
    /// </summary>
    const float OfficePassHours = 24f;

    /// <summary>Set once the missing rank-and-file model has been logged for this division.</summary>
    static int _noModelFor = -1;

    // ---- authority ----

    /// <summary>
    /// While serving, the division's office is open to the player at any hour. The office
    /// granted last is remembered in _granted: when the player leaves the force it is closed at
    /// once, and when the player moves to another office the old one is closed and opened again
    /// for OldOfficeGuestHours only, to finish up.
    /// </summary>
    public static void EnsureAuthority()
    {
        try
        {
            var gameplay = GameplayController.Instance;
            if (gameplay == null)
            {
                return;
            }
            var office = Office();

            // The office granted last is no longer the player's: close it.
            if (_granted != null && (office == null || _granted.Pointer != office.Pointer))
            {
                var old = _granted;
                // Cleared first, so a failure below does not retry the revoke on every tick.
                _granted = null;
                gameplay.guestPasses?.Remove(old);
                if (office != null)
                {
                    // Moved to another office: the old one stays open for a short while.
                    gameplay.AddGuestPass(old, OldOfficeGuestHours);
                    Plugin.Log.LogInfo($"[job] {old.company?.name ?? old.name} no longer yours; open to you for {OldOfficeGuestHours:0.#}h to finish up");
                }
                else
                {
                    Plugin.Log.LogInfo($"[job] {old.company?.name ?? old.name} is closed to you again");
                }
            }

            if (office == null)
            {
                return;
            }
            // Renewed on every call: the game keeps the later of two passes, so this only ever
            // pushes the end forward.
            gameplay.AddGuestPass(office, OfficePassHours);
            if (_granted == null)
            {
                _granted = office;
                Plugin.Log.LogInfo($"[job] {office.company?.name} premises open to you at any hour ({office.name})");
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[job] could not update your office access: {e.Message}");
        }
    }

    // ---- roster ----

    /// <summary>
    /// While serving, the player holds one Detective position (id JobId) on the division's
    /// roster, copied from the division's rank-and-file position and reporting to the captain,
    /// and that position is the player's job. Every other division loses the player's position,
    /// and a player who no longer serves goes back to having no job. Once the player has a job
    /// preset, the name placards held back while loading are compiled.
    /// </summary>
    public static void EnsureRoster()
    {
        try
        {
            var player = Player.Instance;
            if (player == null)
            {
                return;
            }
            var division = Employed ? Division : null;
            bool changed = false;

            // Off every roster but the own division's: after a transfer, after leaving, or a
            // position a save carried over.
            var companies = CityData.Instance?.companyDirectory;
            if (companies != null)
            {
                foreach (var c in companies)
                {
                    if (c == null || !Divisions.IsDivision(c) || (division != null && c.Pointer == division.Pointer))
                    {
                        continue;
                    }
                    if (RemoveOccupation(c, player))
                    {
                        changed = true;
                    }
                }
            }

            if (division != null)
            {
                var mine = OccupationOf(division, player);
                if (mine == null)
                {
                    var model = RankAndFile(division);
                    if (model == null)
                    {
                        // Logged once per division, since this runs on every tick.
                        if (_noModelFor != division.companyID)
                        {
                            Plugin.Log.LogWarning($"[job] {division.name} has no rank-and-file position to copy; you stay off its roster");
                        }
                        _noModelFor = division.companyID;
                        return;
                    }
                    mine = AddOccupation(division, model, player);
                    changed = true;
                }
                // Set again whenever the game changed the player's job behind our back.
                if (player.job == null || player.job.Pointer != mine.Pointer)
                {
                    player.SetJob(mine);
                    changed = true;
                }
            }
            else if (player.job != null && player.job.id == JobId)
            {
                // Not serving, yet still holding the Detective job: the player is jobless again.
                player.SetJob(CitizenCreator.Instance.CreateUnemployed());
                changed = true;
                Plugin.Log.LogInfo($"[job] you no longer hold the {JobName} job");
            }

            if (changed)
            {
                RecompilePlacard();
            }
            // Placards held back while the player had no job preset can be built now.
            if (player.job?.preset != null)
            {
                PlacardOnLoad.Recompile();
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[job] could not update the division roster: {e.Message}");
        }
    }

    /// <summary>The player's position on the roster: the Detective id, or any position the player holds.</summary>
    static Occupation OccupationOf(Company division, Human player)
    {
        if (division.companyRoster == null)
        {
            return null;
        }
        foreach (var o in division.companyRoster)
        {
            if (o != null && (o.id == JobId || (o.employee != null && o.employee.Pointer == player.Pointer)))
            {
                return o;
            }
        }
        return null;
    }

    /// <summary>
    /// A new Detective position on the division's roster, held by the player: a copy of the
    /// model's pay and hours with the Detective job title, reporting to the captain's position.
    /// </summary>
    static Occupation AddOccupation(Company division, Occupation model, Human player)
    {
        var job = new Occupation
        {
            id = JobId,
            name = JobName,
            preset = DetectivePreset(model.preset),
            employer = division,
            employee = player,
            // Reports to the captain; without a captain's position, to whom the model reports.
            boss = CaptainOf(division) ?? model.boss,
            isOwner = false,
            teamLeader = false,
            salary = model.salary,
            salaryString = model.salaryString,
            startTimeDecimalHour = model.startTimeDecimalHour,
            endTimeDecialHour = model.endTimeDecialHour,
            workHours = model.workHours,
            lunchBreakHoursAfterStart = model.lunchBreakHoursAfterStart,
        };
        // A copy of the days, so later changes to the model's schedule don't move the player's.
        var days = new Il2CppSystem.Collections.Generic.List<SessionData.WeekDay>();
        if (model.workDaysList != null)
        {
            foreach (var d in model.workDaysList)
            {
                days.Add(d);
            }
        }
        job.workDaysList = days;
        division.companyRoster.Add(job);
        division.numberOfJobPositions++;
        Plugin.Log.LogInfo($"[job] you are on the {division.name} roster: {JobName} #{JobId}, copied from {model.preset?.name ?? model.name} #{model.id}" +
                           (job.boss?.employee != null ? $", reporting to {job.boss.employee.GetCitizenName()}" : ""));
        return job;
    }

    /// <summary>Takes the player's positions off a roster; true when one was removed.</summary>
    static bool RemoveOccupation(Company c, Human player)
    {
        var roster = c.companyRoster;
        if (roster == null)
        {
            return false;
        }
        var gone = new List<Occupation>();
        foreach (var o in roster)
        {
            if (o != null && (o.id == JobId || (o.employee != null && o.employee.Pointer == player.Pointer)))
            {
                gone.Add(o);
            }
        }
        foreach (var o in gone)
        {
            // Walked backwards by pointer, since two wrappers can stand for the same position.
            for (int i = roster.Count - 1; i >= 0; i--)
            {
                if (roster[i] != null && roster[i].Pointer == o.Pointer)
                {
                    roster.RemoveAt(i);
                }
            }
            // The count never goes below zero.
            if (c.numberOfJobPositions > 0)
            {
                c.numberOfJobPositions--;
            }
            if (o.employee != null && o.employee.Pointer == player.Pointer)
            {
                o.employee = null;
            }
            Plugin.Log.LogInfo($"[job] your {o.name} position #{o.id} is off the {c.name} roster");
        }
        return gone.Count > 0;
    }
}
