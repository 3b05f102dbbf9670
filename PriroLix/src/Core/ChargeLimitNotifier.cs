namespace PriroLix.Core;

/// <summary>
/// Once per charging session when the level reaches the limit. A session ends as soon as the device is seen
/// online and not charging, so the next charge can report again.
/// </summary>
public sealed class ChargeLimitNotifier
{
    /// <summary>
    /// A key stays here from the first report at the limit until the device is seen online and not
    /// charging.
    /// </summary>
    private readonly HashSet<string> _announced = new();

    /// <summary>Complete counts as charging on purpose: a full battery still on the cable is the same session.</summary>
    public IReadOnlyList<DeviceState> Due(IReadOnlyList<DeviceState> devices, int limitPercent)
    {
        var due = new List<DeviceState>();
        foreach (var d in devices)
        {
            // Offline or unread rows keep the session, so a dropout at 85% does not report the
            // limit twice.
            if (d.Presence != Presence.Online || d.Last is not { } b)
                continue;
            if (b.Charge is not (ChargeState.Charging or ChargeState.Complete or ChargeState.ChargingSlow))
            {
                _announced.Remove(d.Key);
                continue;
            }

            // Inclusive, and Add fails for an already reported key; a limit of 0 reports every
            // session at once.
            if (b.Percent >= limitPercent && _announced.Add(d.Key))
                due.Add(d);
        }
        return due;
    }
}
