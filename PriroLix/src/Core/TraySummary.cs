using System;
using System.Collections.Generic;
using System.Linq;

namespace PriroLix.Core;

/// <summary>
/// The tray icon's state, computed from the devices: the fill and its tone, whether any device is
/// charging, and the tooltip text.
/// </summary>
public sealed record TraySummary(
    double Fraction,   // 0..1, fill length along the bottom edge
    Tone Tone,         // hue of the drawn fill
    bool Charging,     // lightning mark over the fill
    string Text,       // ≤127 chars, shown in the tray tooltip
    int? Percent = null,          // the chosen device's percentage
    DeviceKind Kind = DeviceKind.Unknown)
{
    /// <summary>The <c>Shell_NotifyIcon</c> tooltip ceiling, excluding the terminating null.</summary>
    public const int MaxText = 127;

    /// <summary>Pixels of <paramref name="innerWidth"/> a fill of <paramref name="fraction"/>
    /// covers; any positive fraction shows at least one pixel.</summary>
    public static int FillPixels(double fraction, int innerWidth)
    {
        // The negated comparison also returns zero for NaN, which would otherwise reach the
        // rounding below.
        if (innerWidth <= 0 || !(fraction > 0)) return 0;
        // With a width of 20, a fraction of 0.02 rounds to 0 and is raised to 1 pixel so a nearly
        // empty battery still shows; 1.3 is cut back to 20.
        return Math.Clamp((int)Math.Round(fraction * innerWidth), 1, innerWidth);
    }

    /// <summary>
    /// Computes the summary with the same thresholds for every device.
    /// </summary>
    /// <param name="remaining">A remaining-life forecast for a device, or <c>null</c> when it
    /// cannot be made; shown on the line of an online device that is not full.</param>
    public static TraySummary Of(IReadOnlyList<DeviceState> devices, DateTime nowUtc,
        Thresholds limits, string title = "Calvedor Battery Monitor", Func<DeviceState, string?>? remaining = null,
        Func<DeviceState, bool>? follow = null)
        => Of(devices, nowUtc, _ => limits, title, remaining, follow);

    public static TraySummary Of(IReadOnlyList<DeviceState> devices, DateTime nowUtc,
        Func<DeviceState, Thresholds> limitsFor, string title = "Calvedor Battery Monitor",
        Func<DeviceState, string?>? remaining = null, Func<DeviceState, bool>? follow = null)
    {
        // The title is always the first tooltip line, so an empty device list still yields two
        // lines.
        var lines = new List<string> { title };

        if (devices.Count == 0) lines.Add("No devices found");

        foreach (var d in devices)
        {
            var info = BatteryDisplayPolicy.Describe(d, nowUtc, limitsFor(d));

            // Only for a device that is genuinely here: "2 days left" for an asleep mouse would
            // contradict its own "asleep" word.
            var forecast = d.Presence == Presence.Online && info.Charge != ChargeMark.Full
                ? remaining?.Invoke(d) : null;

            var status = d.Presence switch
            {
                Presence.Asleep => " · asleep",
                Presence.Missing => " · not connected",
                _ => info.Charge == ChargeMark.Charging
                    ? " · charging" + (forecast == null ? "" : ", " + forecast)
                    : forecast == null ? "" : " · " + forecast,
            };
            lines.Add($"{d.Name} · {info.PercentText}{status}");
        }
        var text = string.Join("\n", lines);
        // One character is dropped to leave room for the ellipsis, keeping the result at exactly
        // MaxText, 127 characters.
        if (text.Length > MaxText) text = text[..(MaxText - 1)] + "…";

        // Only a device with a reading can carry the icon. Presence is not required: an asleep
        // device's last reading is still a genuine measurement. MinBy keeps the first of a tie.
        var withReading = devices.Where(d => d.Last != null).ToList();
        // The followed device when there is one, otherwise the lowest reading.
        var follows = follow == null ? null : withReading.FirstOrDefault(follow);
        // A followed device without a reading is skipped by the filter, so following falls back to
        // the lowest reading.
        var device = follows
            ?? withReading.MinBy(d => d.Last!.Percent);

        // With no reading anywhere the icon has an empty, muted fill, but the tooltip still lists
        // every device.
        if (device == null) return new TraySummary(0, Tone.Muted, false, text);

        var shown = BatteryDisplayPolicy.Describe(device, nowUtc, limitsFor(device));
        // Charging is taken from every device, not only the shown one, so the mark appears while
        // any device charges.
        var anyCharging = devices.Any(d =>
            BatteryDisplayPolicy.Describe(d, nowUtc, limitsFor(d)).Charge == ChargeMark.Charging);

        return new TraySummary(shown.Fraction, shown.Tone, anyCharging, text, device.Last!.Percent, device.Kind);
    }
}
