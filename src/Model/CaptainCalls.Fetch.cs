using UnityEngine;

namespace DetectiveRoutine.Model;

public static partial class CaptainCalls
{
    /// <summary>Preset name of the City Hall lobby, where the front desk stands.</summary>
    private const string LobbyPreset = "CityHallLobby";

    /// <summary>
    /// Carries out the fetch plan once its wait is over: the captain takes the line, with his own
    /// greeting, if the call is still the player's, still going, and he is still where he was
    /// found (at the phone for a fetch, in City Hall for a put-through). Otherwise the plan is
    /// dropped and the player stays with whoever answered.
    /// </summary>
    private static void TickFetch()
    {
        var plan = _fetch;
        if (plan == null || Time.unscaledTime < plan.At) return;
        // Dropped before anything else, so a plan that fails is never carried out twice.
        _fetch = null;

        var call = plan.Call;
        var phone = call?.toNS;
        var active = Player.Instance?.activeCall;
        if (call == null || phone == null || call.state != TelephoneController.CallState.started
            || active == null || active.Pointer != call.Pointer)
        {
            Plugin.Log.LogInfo("[phone] you hung up before the captain came to the phone");
            return;
        }

        var captain = plan.Captain;
        if (captain == null || captain.isDead)
        {
            Plugin.Log.LogInfo("[phone] the captain can't come to the phone after all");
            return;
        }

        // Where he is now decides whether he can still take it: a fetch needs him at the phone,
        // a put-through anywhere in City Hall.
        var at = captain.currentGameLocation;
        bool there = at != null && phone.location != null && at.Pointer == phone.location.Pointer;
        if (!there && !InCityHall(captain, phone))
        {
            Plugin.Log.LogInfo($"[phone] the captain left City Hall before taking your call (now at {at?.name ?? "?"})");
            return;
        }
        // Already on the line, for instance because the game put him there itself.
        if (phone.activeReceiver != null && phone.activeReceiver.Pointer == captain.Pointer) return;

        string surname = captain.GetSurName();
        var greeting = LineGreeting((surname is { Length: > 0 } ? surname : captain.GetCitizenName()) + " speaking.");
        // The call opens again with the captain's own greeting; without the line greeting the
        // game's stays.
        if (greeting != null && call.source != null)
        {
            call.source.dialogGreeting = greeting;
            call.source.dialog = greeting.name;
        }
        phone.SetTelephoneAnswered(captain);
        Plugin.Log.LogInfo($"[phone] {captain.GetCitizenName()} takes your call ({(there ? "fetched to the phone" : "put through")})");
    }

    /// <summary>
    /// Whether someone is in City Hall: the building of the called phone, else the building of
    /// the division's office. Buildings are compared by native pointer.
    /// </summary>
    private static bool InCityHall(Human who, Telephone phone)
    {
        var hall = phone?.location?.building ?? PhoneBook.CityHall();
        var inside = who?.currentBuilding;
        return hall != null && inside != null && inside.Pointer == hall.Pointer;
    }

    /// <summary>
    /// The company that staffs the City Hall front desk: the one at the switchboard's address,
    /// else the one at the City Hall lobby, else any company in City Hall with a receptionist on
    /// its roster. Divisions never count: they answer their own line.
    /// </summary>
    private static Company FrontDesk()
    {
        var switchboard = PhoneBook.Switchboard()?.location?.thisAsAddress?.company;
        if (switchboard != null && !Divisions.IsDivision(switchboard)) return switchboard;

        var hall = PhoneBook.CityHall();
        var addresses = CityData.Instance?.addressDictionary;
        if (hall == null || addresses == null) return null;

        Company reception = null;
        foreach (var pair in addresses)
        {
            var address = pair.Value;
            var company = address?.company;
            if (company == null || Divisions.IsDivision(company) || address.building == null || address.building.Pointer != hall.Pointer) continue;
            // The lobby's own company wins outright; a company with a receptionist is kept in
            // case there is none.
            if (address.addressPreset != null && address.addressPreset.name == LobbyPreset) return company;
            if (reception == null && HasReceptionist(company)) reception = company;
        }
        if (reception == null && Plugin.Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"[phone] no front desk found in {hall.name}");
        return reception;
    }

    private static bool HasReceptionist(Company company)
    {
        if (company.companyRoster == null) return false;
        foreach (var o in company.companyRoster)
            if (o?.preset != null && o.preset.receptionist) return true;
        return false;
    }
}
