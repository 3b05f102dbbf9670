namespace PriroLix.Core;

/// <summary>
/// Warns when a device on its own power is at or below its critical level: once per day or per repeat
/// interval, and once more when the level drops to <see cref="AlmostEmpty"/>. A charging device is not warned.
/// </summary>
public sealed class LowBatteryNotifier
{
    /// <summary>
    /// Keyed by device key, so the cable and Bluetooth rows of one unit are tracked apart.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastAnnounced = new();
    private readonly HashSet<string> _almostEmptyAnnounced = new();

    public const int AlmostEmpty = 5;

    public IReadOnlyList<DeviceState> Due(IReadOnlyList<DeviceState> devices, DateTime nowLocal, Thresholds limits)
        => Due(devices, nowLocal, _ => limits);

    public IReadOnlyList<DeviceState> Due(IReadOnlyList<DeviceState> devices, DateTime nowLocal,
                                          Func<DeviceState, Thresholds> limitsFor)
        => Due(devices, nowLocal, limitsFor, null);

    /// <summary>
    /// <paramref name="limitsFor"/> is asked for each device, not once, so each unit can carry its own limits.
    /// <paramref name="repeat"/> sets the repeat interval; null keeps once per day.
    /// </summary>
    public IReadOnlyList<DeviceState> Due(IReadOnlyList<DeviceState> devices, DateTime nowLocal,
                                          Func<DeviceState, Thresholds> limitsFor, TimeSpan? repeat)
    {
        var due = new List<DeviceState>();
        foreach (var d in devices)
        {
            // An offline or unread device keeps its stored times, so it is not warned again on
            // return the same day.
            if (d.Presence != Presence.Online || d.Last is not { } b)
                continue;
            // Charging re-arms the almost-empty notice but not the daily one, so a brief charge
            // does not bring an extra warning that day.
            if (b.Charge is ChargeState.Charging or ChargeState.Complete or ChargeState.ChargingSlow)
            {
                _almostEmptyAnnounced.Remove(d.Key);
                continue;
            }

            // Critical is inclusive: at 10 with a limit of 10 the device is warned.
            if (b.Percent > limitsFor(d).Critical)
                continue;

            // Without a repeat, any change of calendar day qualifies, so 23:59 and 00:01 are two
            // warnings.
            bool newlyLow = !_lastAnnounced.TryGetValue(d.Key, out var last)
                         || (repeat is { } rep ? nowLocal - last >= rep
                                               : DateOnly.FromDateTime(last) != DateOnly.FromDateTime(nowLocal));

            // once more per discharge, when the level reaches AlmostEmpty
            bool nearlyEmpty = b.Percent <= AlmostEmpty && _almostEmptyAnnounced.Add(d.Key);

            if (newlyLow || nearlyEmpty)
            {
                // A normal warning already at or below 5 also uses up the almost-empty notice, so
                // it does not fire again next poll.
                if (b.Percent <= AlmostEmpty)
                    _almostEmptyAnnounced.Add(d.Key);
                // The time of any notice restarts the interval, including an almost-empty one.
                _lastAnnounced[d.Key] = nowLocal;
                due.Add(d);
            }
        }
        return due;
    }
}
