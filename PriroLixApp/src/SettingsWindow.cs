/*
 * Code-behind for a settings window that reads and writes the settings owned by the main window
 * and calls that window's Apply methods for changes that need more than a stored value. Load
 * copies every setting into the controls while the _ready flag is false. Handlers that check the
 * flag ignore the change events this causes. The device choices and the two limit sliders work
 * together: a chosen device unit (or null for all devices) decides whether the sliders edit the
 * common thresholds or that unit's own limits. OnDefaults resets the settings, clears the device
 * choice and runs Load again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using PriroLix.Core;

namespace PriroLix.App;

public partial class SettingsWindow : Window
{
    private readonly MainWindow _main;
    /// <summary>
    /// False while controls are being filled from settings; handlers that test it return early so
    /// programmatic changes are not written back.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// Pairs each colour tile with its palette entry so Load can re-check the right tile without
    /// rebuilding the panel.
    /// </summary>
    private readonly List<(RadioButton Tile, BarPalette.Entry Entry)> _tiles = [];

    public SettingsWindow(MainWindow main)
    {
        WindowTheme.Apply(this, true);
        InitializeComponent();
        MaxHeight = SystemParameters.WorkArea.Height;    // never taller than the screen
        _main = main;
        // Tiles are built once here, before Load, because Load only changes which existing tile is
        // checked.
        AddTiles(main.Settings.EffectiveBarColour);
        Load();
    }

    /// <summary>
    /// Null means the sliders show and edit the common thresholds; otherwise it is the device unit
    /// whose limits are shown.
    /// </summary>
    private string? _limitsUnit;             // which device's limits the sliders are showing
    private string _limitsName = "";

    // One radio button per shown device, plus "all devices".
    private void AddDeviceChoices()
    {
        var settings = _main.Settings;
        // Devices are grouped by unit and only the first of each group is kept, so a unit shown
        // more than once gets one choice, labelled with that first device's name.
        var devices = _main.ShownDevices.GroupBy(DeviceUnit.Of).Select(g => g.First()).ToList();

        TrayFollowPanel.Children.Clear();
        AddChoice(TrayFollowPanel, "TrayFollow", "The lowest level", settings.TrayDevice == null,
            () => _main.ApplyTrayDevice(null));
        foreach (var device in devices)
        {
            var unit = DeviceUnit.Of(device);
            AddChoice(TrayFollowPanel, "TrayFollow", device.Name, settings.TrayDevice == unit,
                () => _main.ApplyTrayDevice(unit));
        }
        ShowTrayFollow();

        LimitsDevicePanel.Children.Clear();
        // "All devices" starts checked on every rebuild, which matches _limitsUnit being null
        // after construction or after OnDefaults.
        AddChoice(LimitsDevicePanel, "LimitsDevice", "All devices", true, () => SelectLimits(null, ""));
        foreach (var device in devices)
        {
            var unit = DeviceUnit.Of(device);
            AddChoice(LimitsDevicePanel, "LimitsDevice", device.Name, false, () => SelectLimits(unit, device.Name));
        }
        // With no shown devices only the "All devices" choice exists, so the whole panel is
        // hidden.
        LimitsDevicePanel.Visibility = devices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void AddChoice(Panel panel, string group,
        string text, bool chosen, Action onChosen)
    {
        var choice = new RadioButton
        {
            Content = text,
            GroupName = group,
            IsChecked = chosen,
            Margin = new Thickness(0, 0, 14, 6),
        };
        // The handler is attached after IsChecked is set in the initializer, so a button created
        // already chosen does not call onChosen.
        choice.Checked += (_, _) => onChosen();
        panel.Children.Add(choice);
    }

    private void ShowTrayFollow()
    {
        // The negation is lifted over bool?, so an unchecked or indeterminate box (null) both give
        // true: one tray icon follows a single chosen device.
        bool single = !TrayPerDeviceBox.IsChecked ?? true;
        TrayFollowPanel.IsEnabled = TrayFollowTitle.IsEnabled = single;
        TrayFollowTitle.Opacity = single ? 1 : 0.5;
    }

    private void OnTrayPerDevice(object sender, RoutedEventArgs e)
    {
        _main.ApplyTrayPerDevice(TrayPerDeviceBox.IsChecked ?? false);
        ShowTrayFollow();
    }

    private void SelectLimits(string? unit, string name)
    {
        _limitsUnit = unit;
        _limitsName = name;
        ShowLimits();
    }

    private void ShowLimits()
    {
        var settings = _main.Settings;
        // If the selected unit is no longer among the shown devices, device is null and the common
        // thresholds are displayed.
        var device = _limitsUnit == null
            ? null : _main.ShownDevices.FirstOrDefault(d => DeviceUnit.Of(d) == _limitsUnit);
        var thresholds = device == null ? settings.Thresholds : settings.LimitsFor(device);

        // The previous flag is saved and restored because this runs both during Load (flag false)
        // and later from device choices (flag true).
        bool was = _ready;
        _ready = false;                       // setting Value must not raise Changed
        WarningSlider.Value = thresholds.Warning;
        CriticalSlider.Value = thresholds.Critical;
        _ready = was;

        // A device shows its own limits only when one is selected and the settings hold limits for
        // that unit.
        bool own = _limitsUnit is { } u && settings.HasOwnLimits(u);
        LimitsOwnLine.Visibility = _limitsUnit == null ? Visibility.Collapsed : Visibility.Visible;
        LimitsOwnText.Text = own
            ? $"{_limitsName} has its own limits."
            : $"{_limitsName} uses the common limits; moving a slider gives it its own.";

        ShowValues();
    }

    private void OnLimitsCommon(object sender, RoutedEventArgs e)
    {
        if (_limitsUnit == null) return;
        // Passing null limits drops the device's own limits so it goes back to the common ones;
        // the view is then redrawn from the settings.
        _main.ApplyDeviceLimits(_limitsUnit, _limitsName, null);
        ShowLimits();
    }

    private void ShowHidden()
    {
        HiddenPanel.Children.Clear();
        foreach (var hidden in _main.Settings.Hidden)
        {
            var line = new DockPanel { Margin = new Thickness(0, 0, 0, 6), LastChildFill = true };

            var show = new Button { Content = "Show", Padding = new Thickness(12, 2, 12, 2) };
            show.SetResourceReference(StyleProperty, "QuietButton");
            AutomationProperties.SetName(show, $"Show {hidden.Name}");
            // After unhiding, the list is rebuilt from the settings so the unhidden device's line
            // disappears.
            show.Click += (_, _) => { _main.Unhide(hidden.Unit); ShowHidden(); };
            DockPanel.SetDock(show, Dock.Right);
            line.Children.Add(show);

            line.Children.Add(new TextBlock { Text = hidden.Name, VerticalAlignment = VerticalAlignment.Center });
            HiddenPanel.Children.Add(line);
        }
        // The "none" text is shown only when the hidden list is empty.
        HiddenNone.Visibility = _main.Settings.Hidden.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds a resource dictionary from a pack URI pointing at a file in a named assembly.
    /// </summary>
    private static ResourceDictionary Dictionary(string file) => new()
    {
        Source = new Uri("pack://application:,,,/PritaNia;component/" + file)
    };

    // One radio button per palette colour.
    private void AddTiles(BarPalette.Entry current)
    {
        foreach (var colour in BarPalette.All)
        {
            var tile = new RadioButton
            {
                Content = colour.Name,
                Tag = MainWindow.Frozen(colour.Colour),
                GroupName = "BarColour",
                IsChecked = colour == current,
            };
            tile.SetResourceReference(StyleProperty, "Tile");
            AutomationProperties.SetName(tile, $"Bar colour {colour.Name}");
            // The tile events raised while the tiles are built and while Load re-checks them are
            // ignored, because _ready is false then.
            tile.Checked += (_, _) => { if (_ready) _main.ApplyBarColour(colour); };
            TilesPanel.Children.Add(tile);
            _tiles.Add((tile, colour));
        }
    }

    private void OnTopmost(object sender, RoutedEventArgs e)
    {
        _main.SetTopmost(TopmostBox.IsChecked ?? false);
    }

    private void OnAutostart(object sender, RoutedEventArgs e)
    {
        // The checkbox is set to what SetAutostart returns, so it shows the resulting state rather
        // than the click.
        AutostartBox.IsChecked = _main.SetAutostart(AutostartBox.IsChecked ?? false);
    }

    private void OnNotify(object sender, RoutedEventArgs e)
    {
        _main.ApplyNotification(NotifyBox.IsChecked ?? false);
        ShowNotificationOptions();
    }

    private void OnOpacity(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        _main.ApplyOpacity((int)OpacitySlider.Value);
        ShowValues();
    }

    private void OnWarning(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        // Critical must stay below warning: with warning moved down to 20 while critical is 20,
        // critical becomes 19. That change raises OnCritical, which finds 20 > 19 and applies the
        // limits itself before this handler applies them too.
        if (CriticalSlider.Value >= WarningSlider.Value)
            CriticalSlider.Value = WarningSlider.Value - 1;
        ApplyLimits();
    }

    private void OnCritical(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        // The mirror rule: with critical moved up to 30 while warning is 30, warning becomes 31.
        if (WarningSlider.Value <= CriticalSlider.Value)
            WarningSlider.Value = CriticalSlider.Value + 1;
        ApplyLimits();
    }

    private void ApplyLimits()
    {
        var limits = Thresholds.From((int)WarningSlider.Value, (int)CriticalSlider.Value);
        // With a device selected, any slider move gives that device its own limits, so the note is
        // switched without asking the settings again.
        if (_limitsUnit is { } unit)
        {
            _main.ApplyDeviceLimits(unit, _limitsName, limits);
            LimitsOwnText.Text = $"{_limitsName} has its own limits.";
        }
        else _main.ApplyThresholds(limits);
        ShowValues();
    }

    private void OnOtherBluetooth(object sender, RoutedEventArgs e)
    {
        _main.ApplyOtherBluetooth(OtherBluetoothBox.IsChecked ?? false);
    }

    private void OnFullScreen(object sender, RoutedEventArgs e)
    {
        _main.Settings.HideInFullScreen = FullScreenBox.IsChecked ?? false;
    }

    private void OnTheme(object sender, RoutedEventArgs e)
    {
        string theme = ThemeDarkRadio.IsChecked == true ? "dark"
            : ThemeLightRadio.IsChecked == true ? "light" : "system";
        _main.ApplyTheme(theme);
    }

    private void OnSound(object sender, RoutedEventArgs e)
    {
        _main.Settings.LowBatterySound = SoundBox.IsChecked ?? false;
    }

    private void OnFullCharge(object sender, RoutedEventArgs e)
    {
        _main.ApplyFullChargeNotification(FullChargeBox.IsChecked ?? false);
    }

    private void OnRemind(object sender, RoutedEventArgs e)
    {
        // One and four hours map to their radios; any other choice stores null.
        _main.Settings.ReminderHours = Remind1Radio.IsChecked == true ? 1
            : Remind4Radio.IsChecked == true ? 4 : null;
    }

    private void OnUnplug(object sender, RoutedEventArgs e)
    {
        // Unchecking stores null, which turns the unplug reminder off; checking stores the
        // slider's current level.
        _main.Settings.UnplugAtPercent = UnplugBox.IsChecked == true ? (int)UnplugSlider.Value : null;
        ShowNotificationOptions();
    }

    private void OnUnplugLevel(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label follows the slider even while loading; the setting is written only after Load
        // and only while the reminder is on.
        UnplugText.Text = $"{(int)UnplugSlider.Value}%";
        if (_ready && UnplugBox.IsChecked == true)
            _main.Settings.UnplugAtPercent = (int)UnplugSlider.Value;
    }

    private void OnConnection(object sender, RoutedEventArgs e)
    {
        _main.Settings.ConnectionNotification = ConnectionBox.IsChecked ?? false;
    }

    private void OnTrayStyle(object sender, RoutedEventArgs e)
    {
        string style = TrayPercentRadio.IsChecked == true ? "percent"
            : TrayDeviceRadio.IsChecked == true ? "device" : "battery";
        _main.ApplyTrayStyle(style);
    }

    private void OnTrayClick(object sender, RoutedEventArgs e)
    {
        _main.Settings.TrayClick = TrayClickListRadio.IsChecked == true ? "list" : "window";
    }

    private void ShowNotificationOptions()
    {
        // Dependent options are disabled, not hidden, when their checkbox is off.
        LowOptions.IsEnabled = NotifyBox.IsChecked == true;
        UnplugLine.IsEnabled = UnplugBox.IsChecked == true;
        UnplugText.Text = $"{(int)UnplugSlider.Value}%";
    }

    private void ShowValues()
    {
        OpacityText.Text = $"{(int)OpacitySlider.Value}%";
        WarningText.Text = $"{(int)WarningSlider.Value}%";
        CriticalText.Text = $"{(int)CriticalSlider.Value}%";
    }

    /// <summary>Sets every control from the settings; the handlers stay quiet until it is done.</summary>
    private void Load()
    {
        _ready = false;
        var settings = _main.Settings;
        var colour = settings.EffectiveBarColour;
        // Re-checks the tile whose entry equals the effective colour; checking one radio in the
        // group unchecks the others.
        foreach (var (tile, entry) in _tiles) tile.IsChecked = entry == colour;

        TopmostBox.IsChecked = settings.AlwaysOnTop;
        AutostartBox.IsChecked = _main.AutostartEnabled();
        FullScreenBox.IsChecked = settings.HideInFullScreen;
        OpacitySlider.Value = settings.EffectiveOpacityPercent;
        ThemeSystemRadio.IsChecked = settings.EffectiveTheme == "system";
        ThemeLightRadio.IsChecked = settings.EffectiveTheme == "light";
        ThemeDarkRadio.IsChecked = settings.EffectiveTheme == "dark";

        // Before the device choices, which read it to enable the tray choice.
        TrayPerDeviceBox.IsChecked = settings.TrayPerDevice;
        AddDeviceChoices();
        ShowLimits();

        NotifyBox.IsChecked = settings.LowBatteryNotification;
        SoundBox.IsChecked = settings.LowBatterySound;
        Remind1Radio.IsChecked = settings.ReminderHours == 1;
        Remind4Radio.IsChecked = settings.ReminderHours == 4;
        // Any stored value other than 1 or 4, including null, selects the third reminder radio.
        RemindDayRadio.IsChecked = settings.ReminderHours is not (1 or 4);
        FullChargeBox.IsChecked = settings.FullChargeNotification;
        UnplugBox.IsChecked = settings.EffectiveUnplugAt is not null;
        // When no unplug level is stored the slider still starts at 80, so turning the option on
        // has a level to use.
        UnplugSlider.Value = settings.EffectiveUnplugAt ?? 80;
        ConnectionBox.IsChecked = settings.ConnectionNotification;

        TrayPercentRadio.IsChecked = settings.TrayShowsPercent;
        TrayDeviceRadio.IsChecked = settings.TrayShowsDevice;
        TrayBatteryRadio.IsChecked = !settings.TrayShowsPercent && !settings.TrayShowsDevice;
        TrayClickListRadio.IsChecked = settings.TrayClickShowsList;
        TrayClickWindowRadio.IsChecked = !settings.TrayClickShowsList;
        OtherBluetoothBox.IsChecked = settings.OtherBluetoothDevices;
        ShowHidden();

        ShowNotificationOptions();
        ShowValues();
        // Set last, so every control change above was made while handlers that test the flag were
        // still ignoring it.
        _ready = true;
    }

    private void OnDefaults(object sender, RoutedEventArgs e)
    {
        var ask = MessageBox.Show(this,
            "Put every setting back to how it was after installing?" +
            "\n\nDevice names, hidden devices and Start with Windows stay as they are.",
            "Defaults", MessageBoxButton.OKCancel, MessageBoxImage.Question,
            MessageBoxResult.Cancel);
        // Cancel is the default result, so closing the dialog or pressing Escape leaves the
        // settings unchanged.
        if (ask != MessageBoxResult.OK) return;
        _main.ResetSettings();
        // The device selection is cleared before Load because AddDeviceChoices checks "All
        // devices" again; a kept unit would leave the sliders showing a different device than the
        // chosen button.
        _limitsUnit = null;
        _limitsName = "";
        Load();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
