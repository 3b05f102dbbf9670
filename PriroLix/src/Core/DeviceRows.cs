namespace PriroLix.Core;

/// <summary>
/// Which rows to show when one unit is reachable plugged in, but may also be reachable over Bluetooth.
/// </summary>
public static class DeviceRows
{
    /// <summary>
    /// Returns the input list itself when nothing is hidden, otherwise a new list in the original
    /// order; rows are matched by Key, so duplicate keys hide together.
    /// </summary>
    public static IReadOnlyList<DeviceState> OnePerUnit(IReadOnlyList<DeviceState> rows)
    {
        // Nothing on the cable, then every Bluetooth pairing is a separate unit and answers for itself.
        if (!rows.Any(r => r.Direct))
            return rows;

        // A charging mouse can also be used over Bluetooth, so one unit answers on both links and is listed twice.
        // Same WPID and kind is one model; kind Unknown matches either side because an unpaired device reports it.
        // The row that answers wins; when neither answers, the one read more recently stays.
        var hidden = new HashSet<string>(StringComparer.Ordinal);
        foreach (var direct in rows.Where(r => r.Direct))
        {
            // A WPID of zero names no model, so it could match any other zero and hide an
            // unrelated row.
            if (direct.Wpid == 0)
                continue;

            foreach (var other in rows.Where(r => !r.Direct && SameModel(r, direct)))
            {
                bool directOn = direct.Presence == Presence.Online, otherOn = other.Presence == Presence.Online;
                if (directOn && otherOn)
                    continue;                                // both answer, so these are two units and neither may hide

                // A row on only one side is one unit; the silent twin goes. A missing LastReadUtc
                // counts as oldest, and a tie hides the direct row.
                if (directOn)
                    hidden.Add(other.Key);
                else if (otherOn)
                    hidden.Add(direct.Key);
                else
                    hidden.Add((direct.LastReadUtc ?? DateTime.MinValue) > (other.LastReadUtc ?? DateTime.MinValue) ? other.Key : direct.Key);
            }
        }

        return hidden.Count == 0 ? rows : rows.Where(r => !hidden.Contains(r.Key)).ToList();
    }

    /// <summary>Kind match allows kind Unknown on either side, so an unpaired device still counts.</summary>
    private static bool SameModel(DeviceState a, DeviceState b)
        => a.Wpid == b.Wpid && (a.Kind == b.Kind || a.Kind == DeviceKind.Unknown || b.Kind == DeviceKind.Unknown);
}
