using System.Windows;
using System.Windows.Media;
using PriroLix.Core;

namespace PriroLix.App;

/// <summary>What one row of the main window shows; a record, so unchanged rows compare equal and are not redrawn.</summary>
internal sealed record DeviceRow(
    string Glyph, string Name, double Percent, Brush Fill, string PercentText, double Opacity, string Tooltip,
    bool Charging, Visibility ChargeVisibility, DeviceState Device)
{
    /// <summary>The row for one device, in the main window and in the list alike.</summary>
    public static DeviceRow Of(DeviceState d, DisplayInfo info, Brush fill) =>
        // Fraction runs from 0 to 1 and is rounded to a whole percent for the bar, so 0.456 gives
        // 46.
        new(FlyoutWindow.GlyphOf(d.Kind), d.Name, Math.Round(info.Fraction * 100), fill, info.PercentText,
            info.Dimmed ? 0.55 : 1.0, info.Tooltip,
            info.Charge == ChargeMark.Charging,
            info.Charge == ChargeMark.None ? Visibility.Hidden : Visibility.Visible,
            d);
}
