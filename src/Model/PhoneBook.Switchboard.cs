namespace DetectiveRoutine.Model;

public static partial class PhoneBook
{
    /// <summary>
    /// The City Hall switchboard: the dialable telephone at the best address in the division's
    /// building, by SwitchboardRank (the City Hall lobby first, then any lobby, then a public
    /// address), ties going to the lowest address id. The own office ranks ahead of all of them,
    /// so a division with a phone of its own is its own switchboard. Looked up once per division
    /// and cached, a miss included, until Reset or OnTransfer.
    /// </summary>
    public static Telephone Switchboard()
    {
        var office = Office();

        if (office == null)
        {
            return null;
        }

        if (_switchboardFor == office.id)
        {
            return _switchboard;
        }

        _switchboardFor = office.id;
        _switchboard = null;

        var hall = CityHall();
        var addresses = CityData.Instance?.addressDictionary;

        if (hall == null || addresses == null)
        {
            Plugin.Log.LogWarning($"[phone] {OfficeLabel()}: no City Hall building to find a switchboard in");

            return null;
        }

        NewAddress best = null;
        Telephone bestPhone = null;
        int bestRank = int.MaxValue;

        foreach (var pair in addresses)
        {
            var address = pair.Value;

            if (address?.building == null || address.building.Pointer != hall.Pointer)
            {
                continue;
            }

            // Another division's office is that division's line, never the switchboard for this
            // one.
            if (Employment.IsOffice(address) && address.Pointer != office.Pointer)
            {
                continue;
            }

            var phone = First(address);

            if (phone == null)
            {
                continue;
            }

            int rank = SwitchboardRank(address);

            // Lower rank wins; on a tie the lower address id, so the same phone is found on every
            // run.
            if (rank < bestRank || (rank == bestRank && best != null && address.id < best.id))
            {
                best = address;
                bestPhone = phone;
                bestRank = rank;
            }
        }

        _switchboard = bestPhone;

        if (bestPhone == null)
        {
            Plugin.Log.LogInfo($"[phone] no telephone in {hall.name} to serve as the switchboard for {OfficeLabel()}");
        }
        else if (Plugin.Cfg.DebugLogging.Value)
        {
            Plugin.Log.LogInfo($"[phone] switchboard for {OfficeLabel()}: {best.name} ({best.addressPreset?.name}, rank {bestRank}) {NumberText(bestPhone)}");
        }

        return _switchboard;
    }
}
