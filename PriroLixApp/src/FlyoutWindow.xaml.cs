using System.Windows;
using System.Windows.Media;
using PriroLix.Core;

namespace PriroLix.App;

/// <summary>The list of batteries a tray click opens: near the tray, on top, gone when it loses focus.</summary>
public partial class FlyoutWindow : Window
{
    /// <summary>The gap between the list and the corner of the work area.</summary>
    private const double CornerGap = 8;

    private readonly Action _openSettings;
    private readonly Action _openHistory;
    private readonly Action _showWindow;
    private readonly Func<Tone, Brush> _brushFor;
    private bool _closing;

    public FlyoutWindow(Action openSettings, Action openHistory, Action showWindow, Func<Tone, Brush> brushFor)
    {
        WindowTheme.Apply(this, true);
        InitializeComponent();
        _openSettings = openSettings;
        _openHistory = openHistory;
        _showWindow = showWindow;
        _brushFor = brushFor;
        Deactivated += (_, _) => CloseOnce();
        Closing += (_, _) => _closing = true;
        // Rows coming and going keep the list in the corner.
        SizeChanged += (_, _) => PlaceInCorner();
    }

    /// <summary>The glyph (Segoe MDL2 Assets) of each kind of device.</summary>
    public static string GlyphOf(DeviceKind kind) => kind switch
    {
        DeviceKind.Mouse => "\uE962",
        DeviceKind.Keyboard => "\uE765",
        DeviceKind.Headset => "\uE95B",
        DeviceKind.Gamepad => "\uE7FC",
        _ => "\uE772",
    };

    /// <summary>Fills the list; called again while it is open, whenever the devices change.</summary>
    public void Show(IReadOnlyList<DeviceState> devices, DateTime nowUtc, Func<DeviceState, Thresholds> limitsFor,
        Func<DeviceState, string?> remaining)
    {
        List.ItemsSource = devices.Select(d =>
        {
            var info = BatteryDisplayPolicy.Describe(d, nowUtc, limitsFor(d), remaining(d));
            return DeviceRow.Of(d, info, _brushFor(info.Tone));
        }).ToList();
        Empty.Visibility = devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Shows the list in the corner above the tray and gives it the focus.</summary>
    public void Open()
    {
        Show();
        PlaceInCorner();
        Activate();
    }

    private void PlaceInCorner()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - CornerGap;
        Top = area.Bottom - ActualHeight - CornerGap;
    }

    /// <summary>Losing the focus while already closing must not close it twice.</summary>
    private void CloseOnce()
    {
        if (!_closing) Close();
    }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        CloseOnce();
        _openSettings();
    }

    private void OnHistory(object sender, RoutedEventArgs e)
    {
        CloseOnce();
        _openHistory();
    }

    private void OnShowWindow(object sender, RoutedEventArgs e)
    {
        CloseOnce();
        _showWindow();
    }
}
