namespace PriroLix.Core;

/// <summary>
/// Reports a device once when a charging session it was seen in ends as Complete. A device that is already
/// complete when first seen sends nothing, and any state other than charging or complete ends the session.
/// </summary>
public sealed class FullChargeNotifier
{
    /// <summary>
    /// Keys seen charging since the last non-charging reading; only these may report Complete.
    /// </summary>
    private readonly HashSet<string> _charging = new();

    public IReadOnlyList<DeviceState> Due(IReadOnlyList<DeviceState> devices)
    {
        var due = new List<DeviceState>();
        foreach (var d in devices)
        {
            // Offline or unread devices leave their session untouched, so a short dropout
            // mid-charge does not lose it.
            if (d.Presence != Presence.Online || d.Last is not { } b)
                continue;

            switch (b.Charge)
            {
                case ChargeState.Charging or ChargeState.ChargingSlow:
                    _charging.Add(d.Key);
                    break;

                // Remove both tests and ends the session, so a second Complete reading reports
                // nothing.
                case ChargeState.Complete when _charging.Remove(d.Key):
                    due.Add(d);
                    break;

                // Discharging, Error and Unknown: the next session must not inherit this one.
                default:
                    _charging.Remove(d.Key);
                    break;
            }
        }
        return due;
    }
}
