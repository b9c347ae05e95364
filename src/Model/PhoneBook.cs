using System;
using BepInEx.Logging;
using SOD.Common;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>
/// The numbers the captain gives the player: the division's office, and the captain's
/// home. They go into the player's notebook once - after that it is the player's own
/// book, and whatever the player deletes stays deleted.
/// </summary>
public static partial class PhoneBook
{
    private static float _nextCheck;
    private static Telephone _switchboard;

    public static bool Given { get; set; }

    public static bool SwitchboardGiven { get; set; }

    public static void Reset()
    {
        Given = false;
        SwitchboardGiven = false;
        _switchboardFor = -1;
        _switchboard = null;
    }

    /// <summary>
    /// Forgets the switchboard so it is looked for again.
    /// </summary>
    public static void OnTransfer()
    {
        _switchboardFor = -1;
        _switchboard = null;
    }

    /// <summary>
    /// A telephone at a location with a number the player can dial.
    /// </summary>
    public static Telephone First(NewGameLocation location)
    {
        var phones = location?.telephones;

        if (phones == null)
        {
            return null;
        }

        foreach (var phone in phones)
        {
            // Phones with no positive number cannot be dialled, so they are skipped; the first
            // usable one wins.
            if (phone != null && phone.number > 0)
            {
                return phone;
            }
        }

        return null;
    }

    /// <summary>
    /// The division's office, or null when the player is not employed or its address
    /// is not in the city's address dictionary.
    /// </summary>
    public static NewAddress Office()
    {
        var addresses = CityData.Instance?.addressDictionary;

        // Unemployed players get no office even if the saved address id still resolves.
        return Employment.Employed
            && addresses != null
            && addresses.TryGetValue(Employment.DivisionAddressId, out var office)
                ? office
                : null;
    }

    /// <summary>
    /// The captain who runs the division, or null.
    /// </summary>
    public static Human Captain() => Employment.Division?.director;

    /// <summary>
    /// The telephone at the division's own office.
    /// </summary>
    public static Telephone OfficePhone() => First(Office());

    /// <summary>
    /// The division's own telephone, else the switchboard standing in for it.
    /// </summary>
    public static Telephone DivisionPhone() => OfficePhone() ?? Switchboard();

    /// <summary>
    /// Whether the office has no phone of its own and the switchboard is what answers
    /// for it.
    /// </summary>
    public static bool ViaSwitchboard() => OfficePhone() == null && Switchboard() != null;

    /// <summary>
    /// The building the division's office is in.
    /// </summary>
    public static NewBuilding CityHall() => Office()?.building;

    /// <summary>
    /// Whether a telephone belongs to the division's own line - its office or the
    /// switchboard standing in for it.
    /// </summary>
    public static bool IsDivisionLine(Telephone phone)
    {
        if (phone == null)
        {
            return false;
        }

        var office = Office();

        if (office != null
            && phone.location != null
            && phone.location.Pointer == office.Pointer)
        {
            return true;
        }

        var switchboard = Switchboard();

        // Looking up the switchboard here may search for it; an office phone match returns before
        // that cost.
        return switchboard != null && switchboard.Pointer == phone.Pointer;
    }

    /// <summary>
    /// How well an address suits as the switchboard: lower is better, and -1 for the
    /// office itself.
    /// </summary>
    private static int SwitchboardRank(NewAddress address)
    {
        // The office itself ranks -1, ahead of every other address.
        if (Employment.IsOffice(address))
        {
            return -1;
        }

        var preset = address.addressPreset;

        // City Hall first.
        if (preset != null && preset.name == "CityHallLobby")
        {
            return 0;
        }

        // Either lobby flag is enough for the second rank.
        if (address.isLobbyAddress || address.isLobby)
        {
            return 1;
        }

        if (preset != null && preset.access == AddressPreset.AccessType.Public)
        {
            return 2;
        }

        return 3;
    }

    /// <summary>
    /// The captain's home telephone, or null when there is none to give.
    /// </summary>
    public static Telephone CaptainHomePhone() => First(Captain()?.home);

    /// <summary>
    /// The number as the game formats it, else the plain number.
    /// </summary>
    public static string NumberText(Telephone phone)
    {
        if (phone == null)
        {
            return "";
        }

        // Formatting failure is only logged; the plain number is still returned so a label can
        // always be shown.
        try
        {
            var full = Toolbox.Instance?.GetTelephoneNumberString(phone.number);

            if (!string.IsNullOrEmpty(full))
            {
                return full;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[phone] could not format number {phone.number}: {e.Message}");
        }

        return phone.number.ToString();
    }

    /// <summary>
    /// The fallback label is used when the division or its name is missing.
    /// </summary>
    public static string OfficeLabel() => Employment.Division?.name ?? "Enforcer Division";
    public static string SwitchboardLabel() => "City Hall switchboard (" + OfficeLabel() + ")";

    public static string CaptainLabel() =>
        "Captain " + (Captain()?.GetCitizenName() ?? "?") + " (home)";

    /// <summary>
    /// Writes the division's number into the notebook: the office phone, else the
    /// switchboard.
    /// </summary>
    public static bool AddDivision(bool message)
    {
        var phone = OfficePhone();
        if (phone != null)
        {
            return Add(phone, null, OfficeLabel(), message);
        }
        var switchboard = Switchboard();
        // Short-circuits so nothing is written when there is no switchboard either.
        return switchboard != null && Add(switchboard, null, SwitchboardLabel(), message);
    }

    /// <summary>
    /// Writes the captain's home telephone into the notebook under a label for who it
    /// is.
    /// </summary>
    public static bool AddCaptainHome(bool message)
    {
        var phone = CaptainHomePhone();
        var captain = Captain();

        // Both are required: the captain is attached to the entry, so a phone without a known
        // captain is not written.
        if (phone == null || captain == null)
        {
            return false;
        }

        return Add(phone, captain, CaptainLabel(), message);
    }

    private static bool Add(Telephone phone, Human who, string label, bool message)
    {
        try
        {
            var gameplay = GameplayController.Instance;

            if (gameplay == null)
            {
                return false;
            }

            // An empty list is passed for the division line, which has no person attached.
            var crew = new Il2CppSystem.Collections.Generic.List<Human>();

            if (who != null)
            {
                crew.Add(who);
            }

            // The game merges with an existing entry for the same number, so giving a number again
            // does not duplicate it.
            gameplay.AddOrMergePhoneNumberData(phone.number, true, crew, label, message);

            if (Plugin.Cfg.DebugLogging!.Value)
            {
                Plugin.Log.LogInfo($"[phone] notebook: {label} {NumberText(phone)}");
            }

            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[phone] could not add {label} to your notebook: {e.Message}");

            return false;
        }
    }

    /// <summary>
    /// Gives both numbers to the notebook and marks them given, whether or not a phone
    /// was found, so Tick does not try again every five seconds.
    /// </summary>
    public static void GiveAll(bool message)
    {
        var divisionAdded = AddDivision(message);
        var captainAdded = AddCaptainHome(message);

        // Both flags are set even when nothing was found, so a division with no phone is not
        // retried every poll.
        Given = true;
        SwitchboardGiven = true;

        Plugin.Log.LogInfo(
            $"[phone] division numbers in your notebook: {DivisionWhat(divisionAdded)}, " +
            $"captain's home {(captainAdded ? "yes" : "no phone")}");
    }

    private static string DivisionWhat(bool added)
    {
        if (added)
        {
            return OfficePhone() == null ? "City Hall switchboard yes" : "office yes";
        }

        return "division no phone";
    }

    /// <summary>
    /// Gives the numbers to a save whose notebook does not have them yet.
    /// </summary>
    public static void Tick()
    {
        if ((Given && SwitchboardGiven) || !Employment.Employed)
        {
            return;
        }

        if (Time.unscaledTime < _nextCheck)
        {
            return;
        }

        _nextCheck = Time.unscaledTime + 5f;

        // Waits until the game and the office exist; the flags stay unset so a later poll tries
        // again.
        if (GameplayController.Instance == null || Office() == null)
        {
            return;
        }

        if (!Given)
        {
            GiveAll(message: false);

            return;
        }

        // An older save has the captain's home number already; only the division's is
        // added.
        var added = AddDivision(message: false);

        // Set regardless of the result so this older-save upgrade runs only once.
        SwitchboardGiven = true;

        Plugin.Log.LogInfo($"[phone] division number for an older save: {DivisionWhat(added)}");
    }

    /// <summary>
    /// Cleared to -1 on reset and transfer together with the cached switchboard.
    /// </summary>
    private static int _switchboardFor = -1;
}
