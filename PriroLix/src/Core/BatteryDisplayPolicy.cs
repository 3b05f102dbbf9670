using System.Globalization;

namespace PriroLix.Core;

/// <summary>
/// The shape the window needs for one device row.
/// </summary>
public sealed record DisplayInfo(
    string PercentText,     // "75%" or "—"
    double Fraction,        // bar length, 0..1
    Tone Tone,              // bar colour
    bool Dimmed,            // not currently connected
    string Tooltip,         // hover tooltip text
    ChargeMark Charge = ChargeMark.None); // the bolt beside the level

// Turns a device's state into what the window shows. No Windows or
// HID code involved, so all of it is easy to unit test.
public static class BatteryDisplayPolicy
{
    /// <summary>
    /// Uses the default limits when a device has none of its own.
    /// </summary>
    public static DisplayInfo Describe(DeviceState s, DateTime nowUtc) =>
        Describe(s, nowUtc, Thresholds.Default);

    // The caller passes the device's amber and red limits; the remaining time is added
    // to the tooltip while the device is online and not fully charged.
    public static DisplayInfo Describe(DeviceState s, DateTime nowUtc, Thresholds limits, string? remaining = null)
    {
        // With no reading the text is a dash and the bar is empty.
        string percent = s.Last is { } r ? $"{r.Percent}%" : "—";
        // A percent outside 0..100 is clamped, so 120 gives a full bar and never overflows it.
        double fraction = s.Last is { } rr ? Math.Clamp(rr.Percent / 100.0, 0, 1) : 0;
        // Worked out once, because the tooltip, the bolt and the tone must agree.
        var mark = MarkFor(s);

        // Times are shown local, and the day is judged in local time too.
        string lastRead = s.LastReadUtc is { } t
            ? "last read " + ReadTime(t.ToLocalTime(), nowUtc.ToLocalTime())
            : "not read yet";

        // Charging and fully charged are only named while the device is online; asleep or gone
        // shows its presence instead.
        string tooltip = s.Presence switch
        {
            Presence.Online when mark == ChargeMark.Charging => $"{s.Name} · charging · {lastRead}",
            Presence.Online when mark == ChargeMark.Full => $"{s.Name} · fully charged · {lastRead}",
            Presence.Online => $"{s.Name} · {lastRead}",
            Presence.Asleep => $"{s.Name} · asleep · {lastRead}",
            _ => $"{s.Name} · not connected · {lastRead}",
        };

        // An estimated reading says so.
        if (s.Last is { Estimated: true })
            tooltip += " · estimated";

        // A fully charged device gets no remaining time.
        if (remaining != null && s.Presence == Presence.Online && mark != ChargeMark.Full)
            tooltip += " · " + remaining;

        return new DisplayInfo(
            PercentText: percent,
            Fraction: fraction,
            Tone: ToneFor(s, limits),
            Dimmed: s.Presence != Presence.Online,
            Tooltip: tooltip,
            Charge: mark);
    }

    // The bolt follows the last reading while the device is online.
    static ChargeMark MarkFor(DeviceState s) => s switch
    {
        { Presence: Presence.Online, Last: { Charge: ChargeState.Charging or ChargeState.ChargingSlow } } => ChargeMark.Charging,
        { Presence: Presence.Online, Last.Charge: ChargeState.Complete } => ChargeMark.Full,
        _ => ChargeMark.None,
    };

    // A reading from another day shows its date.
    static string ReadTime(DateTime readLocal, DateTime nowLocal) =>
        readLocal.Date == nowLocal.Date
            ? readLocal.ToString("HH:mm", CultureInfo.InvariantCulture)
            : readLocal.ToString("d MMM HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Offline or unread devices are grey whatever their level. Limits are inclusive: with Critical
    /// 10 and Warning 25, 10% is red, 25% is amber and 26% is the bar colour.
    /// </summary>
    static Tone ToneFor(DeviceState s, Thresholds limits) =>
        s is not { Presence: Presence.Online, Last: { } r }
            ? Tone.Muted
            : r.Charge is ChargeState.Charging or ChargeState.ChargingSlow or ChargeState.Complete
                ? Tone.Normal // charging: no alarm
                : r.Percent <= limits.Critical ? Tone.Critical
                : r.Percent <= limits.Warning ? Tone.Warning
                : Tone.Normal;
}
