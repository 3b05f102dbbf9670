using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PriroLix.Core;

namespace PriroLix.App;

/// <summary>
/// The battery history chart. Drawn directly with WPF primitives rather than a charting
/// control, so the app stays dependency-light.
/// </summary>
public partial class HistoryWindow : Window
{
    private readonly bool _dark = WindowTheme.Dark;
    // Charging overrides the level colour with green so it stands out as an event on the
    // line rather than a separate series.
    // Resolved at draw time via these getters so the chart tracks the light/dark switch.
    private Brush LevelBrush => Frozen(_dark ? Color.FromRgb(0x60, 0xCD, 0xFF) : Color.FromRgb(0x00, 0x67, 0xC0));
    private Brush ChargingBrush => Frozen(_dark ? Color.FromRgb(0x4C, 0xC2, 0x6E) : Color.FromRgb(0x1F, 0x9D, 0x4B));
    private Brush GridBrush => Frozen(_dark ? Color.FromRgb(0x3A, 0x3A, 0x3A) : Color.FromRgb(0xE6, 0xE6, 0xE6));
    private Brush LabelBrush => Frozen(_dark ? Color.FromRgb(0xA8, 0xA8, 0xA8) : Color.FromRgb(0x6B, 0x6B, 0x6B));
    // Two readings further apart than this are drawn as a break in the line rather than a slope.
    private static readonly TimeSpan Gap = TimeSpan.FromHours(2);

    private readonly BatteryHistory _history;
    private readonly Dictionary<string, RadioButton> _deviceButtons = [];
    private string _unit;
    private TimeSpan _span = TimeSpan.FromDays(7);

    private static readonly (string Label, TimeSpan Span)[] Ranges =
    [
        ("24 hours", TimeSpan.FromHours(24)),
        ("7 days", TimeSpan.FromDays(7)),
        ("14 days", TimeSpan.FromDays(14)),
    ];

    public HistoryWindow(BatteryHistory history, string? unit)
    {
        WindowTheme.Apply(this, false);
        InitializeComponent();
        _history = history;
        // Legend swatches repainted to the theme in tandem with the chart lines.
        LegendLevel.Fill = LevelBrush;
        LegendCharging.Fill = ChargingBrush;

        foreach (var (device, label) in history.Units())
        {
            var radio = Pill(label, "Device");
            radio.Checked += (_, _) => { _unit = device; Draw(); };
            _deviceButtons[device] = radio;
            DevicePanel.Children.Add(radio);
        }
        foreach (var (label, span) in Ranges)
        {
            var radio = Pill(label, "Range");
            // This is set before the handler is attached, so building the range buttons never
            // triggers a draw.
            radio.IsChecked = span == _span;
            radio.Checked += (_, _) => { _span = span; Draw(); };
            RangePanel.Children.Add(radio);
        }

        // When there are no devices, the default tuple gives a null Unit. Select then falls
        // through to Draw, which shows the empty message.
        Select(unit ?? history.Units().FirstOrDefault().Unit);
        Chart.SizeChanged += (_, _) => Draw();
    }

    public void Select(string? unit)
    {
        // Checking the button fires its Checked handler, which sets _unit and draws. Only an
        // unknown or null unit needs the direct Draw.
        if (unit is not null && _deviceButtons.TryGetValue(unit, out var button))
            button.IsChecked = true;
        else
            Draw();
    }

    private static RadioButton Pill(string text, string group) => new()
    {
        Content = text,
        GroupName = group,
        Margin = new Thickness(0, 0, 14, 0),
    };

    private void Draw()
    {
        // Every draw rebuilds the canvas from scratch, so old lines must go first.
        Chart.Children.Clear();
        var width = Chart.ActualWidth;
        var height = Chart.ActualHeight;
        // In a chart this small nothing is drawn, and the empty message keeps its previous state.
        if (width < 50 || height < 50) return;

        const double left = 34;                // room for the % labels
        const double bottom = 18;              // room for the time labels
        var now = DateTime.UtcNow;
        var from = now - _span;
        // With no device selected, an empty list is used, so the empty message shows and no lines
        // are drawn.
        var samples = _unit is null ? [] : _history.Samples(_unit, from);
        Empty.Visibility = samples.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var plotW = width - left;
        var plotH = height - bottom;
        // X maps time as a fraction of the span. In a 7-day view, a reading 3.5 days after the
        // start lands at left + plotW / 2.
        double X(DateTime t) => left + (t - from).TotalSeconds / _span.TotalSeconds * plotW;
        // Battery is a 0-100 percentage: exactly the axis a chart wants, with no rescaling.
        double Y(int percent) => 8 + (100 - percent) / 100.0 * (plotH - 8);

        // Horizontal grid with the percentage it marks.
        foreach (var p in new[] { 0, 25, 50, 75, 100 })
        {
            Chart.Children.Add(new Line { X1 = left, X2 = width, Y1 = Y(p), Y2 = Y(p), Stroke = GridBrush, StrokeThickness = 1 });
            Label($"{p}%", 0, Y(p) - 8, 28, TextAlignment.Right);
        }

        // Time ticks on the local clock, since that is what the user lives by; the data
        // stays in UTC.
        var step = _span <= TimeSpan.FromDays(1) ? TimeSpan.FromHours(6)
            : _span <= TimeSpan.FromDays(7) ? TimeSpan.FromDays(1)
            : TimeSpan.FromDays(2);
        var localFrom = from.ToLocalTime();
        // The first tick is the next step boundary after the start. For 6-hour steps starting at
        // 13:20 local, ceil(13.33 / 6) = 3 gives 18:00. Longer steps start at the next local
        // midnight.
        var first = step < TimeSpan.FromDays(1)
            ? localFrom.Date.AddHours(Math.Ceiling(localFrom.TimeOfDay.TotalHours / step.TotalHours) * step.TotalHours)
            : localFrom.Date.AddDays(1);
        for (var tick = first; tick <= now.ToLocalTime(); tick += step)
        {
            // Ticks are computed on the local clock but placed by UTC, so they line up with the
            // UTC samples.
            var x = X(tick.ToUniversalTime());
            Chart.Children.Add(new Line { X1 = x, X2 = x, Y1 = 8, Y2 = plotH, Stroke = GridBrush, StrokeThickness = 1 });
            var text = step < TimeSpan.FromDays(1)
                ? tick.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                : tick.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture);
            // Each label is 60 wide and centred on its tick. Near either edge it is pinned inside
            // the plot instead, so it is not clipped.
            if (x - 30 < left) Label(text, left, plotH + 2, 60, TextAlignment.Left);
            else if (x + 30 > width) Label(text, width - 60, plotH + 2, 60, TextAlignment.Right);
            else Label(text, x - 30, plotH + 2, 60, TextAlignment.Center);
        }

        // The line, in segments; charging colours the segment that ends on it, and a long
        // silence is left as a break rather than a slope.
        for (var i = 1; i < samples.Count; i++)
        {
            var before = samples[i - 1];
            var after = samples[i];
            // Segments across a gap longer than two hours are skipped. The readings on either side
            // can still get dots below.
            if (after.Utc - before.Utc > Gap) continue;
            Chart.Children.Add(new Line
            {
                X1 = X(before.Utc), Y1 = Y(before.Percent),
                X2 = X(after.Utc), Y2 = Y(after.Percent),
                Stroke = before.Charging || after.Charging ? ChargingBrush : LevelBrush,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            });
        }

        // Extend the last reading to now, so the chart reads as the current level rather
        // than sealing off at the last log write.
        var alive = samples.Count > 0 && now - samples[^1].Utc <= BatteryHistory.LogEvery + TimeSpan.FromMinutes(5);
        // The tail is drawn only while readings are current: within one log interval plus five
        // minutes of slack. An older last reading ends the line where it stands.
        if (alive)
        {
            var last = samples[^1];
            Chart.Children.Add(new Line
            {
                X1 = X(last.Utc), Y1 = Y(last.Percent),
                X2 = X(now), Y2 = Y(last.Percent),
                Stroke = last.Charging ? ChargingBrush : LevelBrush,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            });
        }

        // A dot on every reading that stands alone, so a single sample (a fresh app, or a
        // device that turned up once) is visible rather than a blank chart.
        for (var i = 0; i < samples.Count; i++)
        {
            // A reading counts as joined if a segment reaches it from either side. For the last
            // reading, the extension to now counts as that segment, so a live final reading gets
            // no dot.
            var near = (i > 0 && samples[i].Utc - samples[i - 1].Utc <= Gap)
                    || (i < samples.Count - 1 ? samples[i + 1].Utc - samples[i].Utc <= Gap : alive);
            if (near) continue;
            // The offset of 2.5 is half the 5-pixel dot, so the dot is centred on the reading.
            var dot = new Ellipse { Width = 5, Height = 5, Fill = samples[i].Charging ? ChargingBrush : LevelBrush };
            Canvas.SetLeft(dot, X(samples[i].Utc) - 2.5);
            Canvas.SetTop(dot, Y(samples[i].Percent) - 2.5);
            Chart.Children.Add(dot);
        }
    }

    private void Label(string text, double x, double y, double width, TextAlignment align)
    {
        var block = new TextBlock
        {
            Text = text,
            Width = width,
            TextAlignment = align,
            FontSize = 10.5,
            Foreground = LabelBrush,
        };
        Canvas.SetLeft(block, x);
        Canvas.SetTop(block, y);
        Chart.Children.Add(block);
    }

    // Frozen brushes are reused freely; a fresh one per line is just allocation.
    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
