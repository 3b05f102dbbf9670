using System.Windows;
using System.Windows.Media;
using PriroLix.Core;

namespace PriroLix.App;

/// <summary>What one row of the main window shows; a record, so unchanged rows compare equal and are not redrawn.</summary>
internal sealed record DeviceRow(
    string Glyph, string Name, double Percent, Brush Fill, string PercentText, double Opacity, string Tooltip,
    bool Charging, Visibility ChargeVisibility, DeviceState Device);
