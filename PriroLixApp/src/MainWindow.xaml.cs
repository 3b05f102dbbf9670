/*
 * Hosts the main window and ties together device scanning, display, tray, notifications and
 * settings. A BatteryMonitor opens transports through OpenTransports and raises events. Those
 * events are marshalled onto the dispatcher, and both lead to Render. Render names the readings,
 * records history, drops hidden devices, swaps rows only when they change, and updates the status
 * line, tray, flyout and notifiers. Dispatcher timers drive rescans after device-change messages,
 * after resume and after failed opens, plus a minute clock and Bluetooth reads. The settings
 * window changes the shared AppSettings through the internal Apply methods, which re-render but do
 * not save; saving happens when that window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PriroLix.Core;
using PriroLix.Hid;
using PriroLix.Hidpp;

namespace PriroLix.App;

/// <summary>The small window: one row per Logitech device, dragged anywhere, remembered across runs.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Win32 message and power-event codes checked in WndProc: device arrival or removal, and the
    /// two resume-from-sleep notifications.
    /// </summary>
    private const int WmDeviceChange = 0x0219;
    private const int WmPowerBroadcast = 0x0218;
    private const int PbtResumeSuspend = 0x0007;
    private const int PbtResumeAutomatic = 0x0012;

    /// <summary>
    /// Shared brushes for the warning, critical and muted tones, frozen so every row and the flyout
    /// can reuse them.
    /// </summary>
    private static readonly Brush WarningBrush = Frozen(BarPalette.Amber);
    private static readonly Brush CriticalBrush = Frozen(BarPalette.Red);
    private static readonly Brush MutedBrush = Frozen(BarPalette.Grey);
    /// <summary>
    /// Tooltip title: a fixed name plus the assembly version cut to three parts, such as 1.4.2, or
    /// "?" when the assembly has no version.
    /// </summary>
    private static readonly string TrayTitle = "PritaNia " + (typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "?");

    /// <summary>
    /// Brush for the normal tone; it is rebuilt whenever the bar colour changes or the settings are
    /// reset, so it is not readonly.
    /// </summary>
    private Brush _normalBrush;
    private readonly SettingsStore _store = SettingsStore.Default;
    private readonly AppSettings _settings;
    private readonly IStartWithWindows _autostart = new RunKeyStartup(new Autostart(
        Environment.ProcessPath ?? "PritaNia.exe",
        Autostart.RunKeyPath));
    private readonly BatteryMonitor _monitor;
    private readonly WindowPlacer _placer;
    /// <summary>
    /// Restarted on every device-change message, so a burst of messages ends in one rescan two
    /// seconds after the last one.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _rescanDebounce = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Runs while no receiver is open or some failed to open. Each tick stops it and rescans, and
    /// OnRescanned starts it again if it is still needed, which gives a retry every 30 seconds.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _retry = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Re-renders the current snapshot each minute, so time-dependent text moves on without a new
    /// reading.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _clock = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Set by the first OnRescanned; until then RescanAsync forces an OnRescanned and the status
    /// line treats the window as not yet scanned.
    /// </summary>
    private bool _scanned;
    /// <summary>
    /// Set in the Closed handler; queued dispatcher work and finished background reads check it and
    /// do nothing once the window is gone.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Rows last given to the list; null before the first render, so the first render always
    /// assigns ItemsSource.
    /// </summary>
    private List<DeviceRow>? _rows;
    /// <summary>
    /// Replaced, not cleared, by each OpenTransports call; while it is non-empty, OnRescanned keeps
    /// the retry timer running.
    /// </summary>
    private List<string> _openFailures = new();
    /// <summary>
    /// Result of the last FindHeld, compared against the next result so its lines are logged only
    /// when they change.
    /// </summary>
    private IReadOnlyList<string> _held = Array.Empty<string>();
    private readonly LowBatteryNotifier _notifier = new();
    private readonly FullChargeNotifier _fullNotifier = new();
    private readonly ConnectionNotifier _connectionNotifier = new();
    private readonly ChargeLimitNotifier _chargeLimitNotifier = new();
    /// <summary>
    /// Last Bluetooth read; empty while that source is off, and merged with the monitor's readings
    /// in WithOtherBluetooth.
    /// </summary>
    private IReadOnlyList<DeviceState> _bluetooth = Array.Empty<DeviceState>();
    private readonly System.Windows.Threading.DispatcherTimer _bluetoothTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly TrayIcon _tray;
    /// <summary>
    /// Polls every two seconds whether a full-screen window is in front.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _fullScreenTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Delay after a resume message before rescanning; it is restarted by each message, so several
    /// resume notifications lead to one rescan eight seconds after the last.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _resume = new() { Interval = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// True only while the window is hidden because of a full-screen app, so it can come back
    /// without touching the user's own hidden setting.
    /// </summary>
    private bool _hiddenForFullScreen;
    private FlyoutWindow? _flyout;
    private readonly BatteryHistoryStore _historyStore = BatteryHistoryStore.Default;
    /// <summary>
    /// Loaded once at construction with the current UTC time, so it holds readings from earlier
    /// runs too.
    /// </summary>
    private readonly BatteryHistory _history = BatteryHistoryStore.Default.Load(DateTime.UtcNow);
    /// <summary>
    /// Set when Record reports a change; cleared only by a successful save.
    /// </summary>
    private bool _historyDirty;
    /// <summary>
    /// Time of the last save attempt, successful or not, which SaveHistory uses to space out
    /// writes.
    /// </summary>
    private DateTime _historySavedUtc = DateTime.UtcNow;
    /// <summary>
    /// Device under the cursor at the last right click, or null when the click was not on a row; it
    /// drives the per-device menu items.
    /// </summary>
    private DeviceState? _menuDevice;
    /// <summary>
    /// Named, non-hidden devices from the last render, reused by the flyout and the settings
    /// window.
    /// </summary>
    private IReadOnlyList<DeviceState> _shownDevices = Array.Empty<DeviceState>();
    private HistoryWindow? _historyWindow;
    private SettingsWindow? _settingsWindow;
    private AboutWindow? _aboutWindow;
    private UpdateWindow? _updateWindow;

    public MainWindow()
    {
        InitializeComponent();
        // Store builds hide the update menu item.
        if (Distribution.Store)
        {
            UpdateItem.Visibility = Visibility.Collapsed;
        }
        // Settings are loaded before anything below reads them; theme, position, topmost, opacity
        // and bar colour all come from them.
        _settings = _store.Load();
        WindowTheme.Preference = _settings.EffectiveTheme;
        _placer = new WindowPlacer(this, _settings.X, _settings.Y, Log.Write);
        // A position chosen by the user is saved at once, not when the settings window closes.
        _placer.PositionChosen += (x, y) => { _settings.X = x; _settings.Y = y; SaveSettings(); };
        Topmost = _settings.AlwaysOnTop;
        // Opacity is kept as a percent, so 85 becomes 0.85.
        Opacity = _settings.EffectiveOpacityPercent / 100.0;
        _normalBrush = Frozen(_settings.EffectiveBarColour.Colour);
        TopmostItem.IsChecked = _settings.AlwaysOnTop;

        // The tray gets callbacks rather than the window itself; Exit closes the window, which
        // runs the Closed cleanup below. A tray image path is set only while tracing.
        _tray = new TrayIcon(new TrayIcon.Actions(
            Show: ToggleWindow,
            IsVisible: () => IsVisible,
            IsTopmost: () => _settings.AlwaysOnTop,
            SetTopmost: on => { SetTopmost(on); SaveSettings(); },
            Refresh: () => RescanAsync(),
            OpenSettings: OpenSettings,
            OpenAbout: OpenAbout,
            OpenUpdate: OpenUpdate,
            Exit: Close,
            OpenHistory: () => OpenHistory(),
            OnLeftClick: OnTrayLeftClick), Log.Write)
        { SnapshotPath = App.TraceEnabled ? System.IO.Path.Combine(Log.LogDirectory, "tray.png") : null };
        _tray.SetBarColour(_settings.EffectiveBarColour.Colour);

        // OpenTransports is the monitor's way of opening transports, so its updates to
        // _openFailures and _held happen whenever the monitor calls it.
        _monitor = new BatteryMonitor(
            OpenTransports,
            TimeSpan.FromMinutes(5),
            null,
            Log.Write);
        // DevicesChanged and Rescanned are raised off the UI thread, so both are marshalled back
        // through the dispatcher before anything touches the window; one queued as the window
        // closes is dropped, like a late Rescanned in OnRescanned.
        _monitor.DevicesChanged += _ => Dispatcher.InvokeAsync(() => { if (!_closed) Render(_monitor.Snapshot()); });
        _monitor.Rescanned += () => Dispatcher.InvokeAsync(OnRescanned);

        // Each timer that leads to a rescan stops itself first, so it fires once per start.
        _rescanDebounce.Tick += async (_, _) => { _rescanDebounce.Stop(); await RescanAsync(); };
        _retry.Tick += async (_, _) => { _retry.Stop(); await RescanAsync(); };
        _clock.Tick += (_, _) => Render(_monitor.Snapshot());
        _bluetoothTimer.Tick += async (_, _) => await ReadBluetoothAsync();
        _fullScreenTimer.Tick += (_, _) => StepAsideForFullScreen();
        // After resume both the receivers and the Bluetooth batteries are read again, in that
        // order.
        _resume.Tick += async (_, _) =>
        {
            _resume.Stop();
            Log.Write("Resumed from sleep: rescanning");
            await RescanAsync();
            await ReadBluetoothAsync();
        };
        Loaded += OnLoaded;
        // The message hook is installed once the window has a handle, which Start forces even for
        // a hidden window, so device-change and resume messages arrive whether or not the window
        // is shown.
        SourceInitialized += (_, _) =>
            System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle)
                ?.AddHook(WndProc);
        // Closing stops every timer before disposing the monitor, and forces the history save so
        // readings since the last ten-minute flush are written.
        Closed += (_, _) => { _closed = true; _rescanDebounce.Stop(); _retry.Stop(); _clock.Stop(); _bluetoothTimer.Stop(); _fullScreenTimer.Stop(); _resume.Stop(); _flyout?.Close(); _historyWindow?.Close(); _monitor.Dispose(); SaveHistory(force: true); _tray.Dispose(); };
    }

    /// <summary>A second launch shows this window, on the screen it was on the last time it was used.</summary>
    public void ShowAtDefaultPlace()
    {
        Log.Write("SHOW signal received");
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        _placer.ResetToDefault();
        Show();
        // An explicit show clears the user's hidden choice, so the next launch shows the window
        // too.
        if (_settings.WindowHidden)
        {
            _settings.WindowHidden = false;
            SaveSettings();
        }
        // Toggling Topmost off and on around Activate raises the window above others even when
        // always-on-top is off; the user's choice is put back afterwards.
        Topmost = false;
        Topmost = true;
        Activate();
        Topmost = _settings.AlwaysOnTop;
        if (App.TraceEnabled)
        {
            TracePosition();
        }
    }

    public void Start()
    {
        // A hidden start never raises Loaded, so the handle is created here to install the message
        // hook, and startup runs directly. If the window is shown later, Loaded calls StartOnce
        // again and the guard returns.
        if (_settings.WindowHidden)
        {
            new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            StartOnce();
            return;
        }
        Show();
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => StartOnce();

    /// <summary>
    /// Both Start and Loaded can call this. The first rescan is awaited before polling starts, and
    /// polling starts in the finally, so a failed first rescan still leaves the monitor polling.
    /// Bluetooth reading begins only after the first rescan.
    /// </summary>
    private async void StartOnce()
    {
        if (_started)
        {
            return;
        }
        _started = true;
        _clock.Start();
        _fullScreenTimer.Start();
        try
        {
            await RescanAsync();
        }
        finally
        {
            _monitor.StartPolling();
        }
        _bluetoothTimer.Start();
        await ReadBluetoothAsync();
    }

    /// <summary>
    /// Set on first entry to StartOnce, before any await, so a second call made during the first
    /// rescan returns at once.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Opens every receiver and direct transport, collecting open failures into a fresh list and
    /// refreshing the held-receiver list; OnRescanned and the status line in Render read both
    /// later.
    /// </summary>
    private IReadOnlyList<IHidppTransport> OpenTransports()
    {
        var failures = new List<string>();
        var receivers = BoltReceiver.OpenAll(Log.Write, failures);
        var direct = BoltReceiver.OpenDirect(Log.Write, failures);
        _openFailures = failures;
        _held = FindHeld();
        return [.. receivers, .. direct];
    }

    private void ToggleWindow()
    {
        // A manual toggle overrides any full-screen hiding, so StepAsideForFullScreen will not
        // bring the window back by itself.
        _hiddenForFullScreen = false;
        if (IsVisible)
        {
            Hide();
        }
        else
        {
            Show();
            Activate();
        }
        // The saved flag follows the final visibility, so Start keeps the window hidden on the
        // next run.
        _settings.WindowHidden = !IsVisible;
        SaveSettings();
    }

    /// <summary>
    /// Runs the monitor's rescan on the thread pool; an exception from it still reaches the caller
    /// after the finally.
    /// </summary>
    private async Task RescanAsync()
    {
        try
        {
            await Task.Run(_monitor.RescanAsync);
        }
        finally
        {
            if (!_scanned)
            {
                // Even a failed rescan should reveal the (empty) window.
                OnRescanned();
            }
        }
    }

    /// <summary>
    /// Runs on the dispatcher after each rescan.
    /// </summary>
    private void OnRescanned()
    {
        if (_closed) return;
        _scanned = true;
        Render(_monitor.Snapshot());
        // Example: no receiver opened, or two opened and one failed, and the retry timer keeps
        // running; all opened with no failures, and it stops.
        if (_monitor.ReceiverCount == 0 || _openFailures.Count > 0)
        {
            // A device can arrive late, and a receiver we could not open needs another look.
            if (!_retry.IsEnabled)
            {
                // Not restarted while already running, so repeated rescans do not keep pushing the
                // retry back.
                _retry.Start();
            }
            return;
        }
        _retry.Stop();
    }

    /// <summary>
    /// Lists held receivers. A Win32Exception is logged and treated as none held, and that empty
    /// list then becomes the stored _held.
    /// </summary>
    private IReadOnlyList<string> FindHeld()
    {
        IReadOnlyList<string> held;
        try
        {
            held = HeldReceivers.Find();
        }
        catch (Win32Exception e)
        {
            Log.Write("Receiver drivers could not be listed: " + e.Message);
            return Array.Empty<string>();
        }
        // Logging only on change keeps the same lines from repeating on every rescan.
        if (!held.SequenceEqual(_held))
        {
            foreach (var line in held)
            {
                Log.Write(line);
            }
        }
        return held;
    }

    /// <summary>
    /// Called on the dispatcher with the monitor's current readings. Order matters: history sees
    /// all named devices first, then hidden ones are dropped before rows, tray, notifiers and
    /// flyout.
    /// </summary>
    private void Render(IReadOnlyList<DeviceState> logitech)
    {
        var now = DateTime.UtcNow;

        // Applies the user's renames to each reading.
        IReadOnlyList<DeviceState> Named(IEnumerable<DeviceState> source) =>
            source.Select(_settings.Named).ToList();

        var devices = Named(WithOtherBluetooth(logitech));

        Thresholds Limits(DeviceState d) => _settings.LimitsFor(d);

        // Every sighting makes the history, including devices that are kept out of the window.
        if (_history.Record(devices))
        {
            _historyDirty = true; // flushed at most every 10 minutes, not on every reading
        }
        SaveHistory(force: false);

        // Hidden devices stay out of the window, the flyout, the tray and the
        // notifications; they keep their history.
        var shown = devices.Where(d => !_settings.IsHidden(d)).ToList();
        _shownDevices = shown;
        string Remaining(DeviceState d)
        {
            // Charging devices show the time until full; others show the time until empty, both
            // worked out from the recorded history.
            var closing = d.Last?.Charge is ChargeState.Charging or ChargeState.ChargingSlow;
            return closing
                ? BatteryHistory.DescribeFull(_history.UntilFull(d, now))
                : BatteryHistory.Describe(_history.Remaining(d, now));
        }

        var rows = shown.Select(d => ToRow(
            d, BatteryDisplayPolicy.Describe(d, now, Limits(d), Remaining(d)))).ToList();
        // Replacing the rows for every poll loses any scroll position; swap only
        // when what is shown has really changed.
        if (_rows is null || !rows.SequenceEqual(_rows))
        {
            Rows.ItemsSource = rows;
            _rows = rows;
        }
        // The status line counts all devices, hidden ones included.
        var status = StatusLine.Of(_scanned, _openFailures, _held,
            _monitor.ReceiverCount, devices.Count);
        StatusText.Text = status.Text;
        StatusText.ToolTip = status.Tooltip;
        StatusText.Visibility = status.Visible ? Visibility.Visible : Visibility.Collapsed;
        _tray.SetPercentStyle(_settings.TrayShowsPercent);
        _tray.SetDeviceStyle(_settings.TrayShowsDevice);
        // Only the chosen device, when one is chosen.
        var trayDevice = _settings.TrayDevice;
        // The filter is passed to the tray only when a device is chosen; null means every shown
        // device counts.
        bool TrayShows(DeviceState d) => trayDevice is null || DeviceUnit.Of(d) == trayDevice;
        _tray.Update(TraySummary.Of(shown, now, Limits, TrayTitle,
            Remaining, trayDevice is null ? null : TrayShows));
        // One battery per device, for the per-device tray.
        _tray.UpdateDevices(_settings.TrayPerDevice
            ? shown.Select(d => (d.Key, TraySummary.Of([d], now, Limits, TrayTitle,
                Remaining, null))).ToList()
            : null);
        NotifyLowBatteries(shown, Limits);
        NotifyFullCharge(shown);
        NotifyConnections(shown);
        NotifyChargeLimit(shown);
        // An open flyout is refreshed in place; a closed one is null and skipped.
        _flyout?.Show(shown, now, Limits, Remaining);

        if (App.TraceEnabled)
        {
            foreach (var d in shown)
            {
                Log.Write($"STATE {d.Key}|{d.Name}|{d.Presence}|{d.Last?.Percent.ToString() ?? "-"}");
            }
            TracePosition();
            // Queued at idle priority, so the image is taken after this update has been laid out
            // and drawn.
            Dispatcher.InvokeAsync(SaveSnapshot, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    /// <summary>
    /// A device that has just run low: one message, however many devices are below the mark.
    /// The sound follows its own setting.
    /// </summary>
    private void NotifyLowBatteries(
        IReadOnlyList<DeviceState> devices, Func<DeviceState, Thresholds> limits)
    {
        if (!_settings.LowBatteryNotification)
        {
            return;
        }
        // The setting is checked first, so the notifier is not asked at all while low-battery
        // notifications are off; it gets local time and the reminder interval.
        var due = _notifier.Due(devices, DateTime.Now, limits, _settings.ReminderInterval);
        if (due.Count == 0) return;
        var lines = due.Select(d => $"{d.Name}: {d.Last!.Percent}% left").ToList();
        Log.Write("Low battery notification: " + string.Join("; ", lines));
        _tray.Notify("Battery low", string.Join(Environment.NewLine, lines));
        if (_settings.LowBatterySound)
        {
            System.Media.SystemSounds.Hand.Play();
        }
    }

    /// <summary>
    /// Devices that have gone off or come back: one balloon for all of them, never a sound.
    /// </summary>
    private void NotifyConnections(IReadOnlyList<DeviceState> devices)
    {
        // Here the notifier is asked before the setting is checked, so it sees every render even
        // while these balloons are off.
        var changes = _connectionNotifier.Due(devices, DateTime.UtcNow);
        if (changes.Count == 0) return;
        if (!_settings.ConnectionNotification) return;
        var lines = changes.Select(x => x.Connected
            ? $"{x.Device.Name} is back."
            : $"{x.Device.Name} turned off or went to sleep.").ToList();
        Log.Write("Connection notification: " + string.Join("; ", lines));
        _tray.Notify("Devices", string.Join(Environment.NewLine, lines), info: true);
    }

    /// <summary>
    /// Devices that have just reached the user's chosen limit: one balloon for all of them.
    /// </summary>
    private void NotifyChargeLimit(IReadOnlyList<DeviceState> devices)
    {
        // With no limit chosen there is no check at all; otherwise the limit, for example 80,
        // titles the balloon "Charged to 80%".
        if (_settings.EffectiveUnplugAt is not { } at) return;
        var due = _chargeLimitNotifier.Due(devices, at);
        if (due.Count == 0) return;
        var lines = due.Select(d => $"{d.Name} is at {d.Last!.Percent}%: you can unplug it.").ToList();
        Log.Write("Charge limit notification: " + string.Join("; ", lines));
        _tray.Notify($"Charged to {at}%",
            string.Join(Environment.NewLine, lines), info: true);
    }

    /// <summary>Logitech readings first; a Bluetooth entry only where no receiver reported that name.</summary>
    private IReadOnlyList<DeviceState> WithOtherBluetooth(IReadOnlyList<DeviceState> logitech)
    {
        // Nothing to merge when the source is off or the last read found nothing.
        if (!_settings.OtherBluetoothDevices || _bluetooth.Count == 0) return logitech;
        // Names match regardless of case: a Bluetooth entry "mouse a" is dropped when a receiver
        // reported "Mouse A".
        var names = logitech.Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var merged = new List<DeviceState>(logitech);
        merged.AddRange(_bluetooth.Where(b => !names.Contains(b.Name)));
        return merged;
    }

    /// <summary>
    /// Reads off the UI thread and re-renders only when the list changed. With the source turned
    /// off it yields an empty list, which clears Bluetooth entries already shown.
    /// </summary>
    private async Task ReadBluetoothAsync()
    {
        if (_closed) return;
        var list = _settings.OtherBluetoothDevices
            ? await Task.Run(() => BluetoothBatteries.Read(Log.Write))
            : Array.Empty<DeviceState>();
        // Checked again because the window may have closed during the read.
        if (_closed || list.SequenceEqual(_bluetooth)) return;
        _bluetooth = list;
        Render(_monitor.Snapshot());
    }

    private void StepAsideForFullScreen()
    {
        // Acted on only while the setting is on; with it off, a window hidden for a full-screen
        // app is shown again on the next tick.
        bool overFullScreen = _settings.HideInFullScreen && FullScreen.IsActive(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        if (overFullScreen && IsVisible)
        {
            _hiddenForFullScreen = true;
            Log.Write("Full-screen app in front: window hides");
            Hide();
        }
        else if (!overFullScreen && _hiddenForFullScreen)
        {
            // `_settings.WindowHidden` means the user hid it; stepping aside for a game is not that.
            _hiddenForFullScreen = false;
            Log.Write("Full-screen app gone: window comes back");
            if (!_settings.WindowHidden) Show();
        }
    }

    /// <summary>A left click on the tray icon: the list of batteries at the cursor, or straight to the window.</summary>
    private void OnTrayLeftClick()
    {
        if (!_settings.TrayClickShowsList)
        {
            ToggleWindow();
            return;
        }
        // A second click on the icon closes an open flyout.
        if (_flyout is { IsVisible: true }) { _flyout.Close(); return; }
        _flyout = new FlyoutWindow(
            OpenSettings,
            () => OpenHistory(),
            () => { if (!IsVisible) ToggleWindow(); },
            BrushFor);
        // Clearing the field on close lets the next click build a fresh flyout and lets Render
        // skip it.
        _flyout.Closed += (_, _) => _flyout = null;
        var now = DateTime.UtcNow;
        // Filled from the last render's shown devices rather than from a new snapshot.
        _flyout.Show(_shownDevices, now, _settings.LimitsFor,
            d => d.Last?.Charge is ChargeState.Charging or ChargeState.ChargingSlow
                ? BatteryHistory.DescribeFull(_history.UntilFull(d, now))
                : BatteryHistory.Describe(_history.Remaining(d, now)));
        _flyout.Open();
    }

    /// <summary>
    /// Maps a display tone to a brush; any other tone, the normal one included, uses the user's bar
    /// colour.
    /// </summary>
    private Brush BrushFor(Tone tone) => tone switch
    {
        Tone.Warning => WarningBrush,
        Tone.Critical => CriticalBrush,
        Tone.Muted => MutedBrush,
        _ => _normalBrush,
    };

    /// <summary>
    /// A device that has just become fully charged: one balloon.
    /// </summary>
    private void NotifyFullCharge(IReadOnlyList<DeviceState> devices)
    {
        // Asked before the setting is checked, as for connections.
        var due = _fullNotifier.Due(devices);
        if (due.Count == 0 || !_settings.FullChargeNotification)
        {
            return;
        }
        var lines = due.Select(d => d.Name + " is fully charged.").ToList();
        Log.Write("Full charge notification: " + string.Join("; ", lines));
        _tray.Notify("Fully charged", string.Join(Environment.NewLine, lines), info: true);
    }

    /// <summary>Written back at most every ten minutes, unless forced.</summary>
    private void SaveHistory(bool force)
    {
        // Example: dirty and last attempt four minutes ago, and an unforced call returns; at
        // eleven minutes, or when forced, it writes. A clean history is never written, even when
        // forced.
        if (!_historyDirty || (!force && DateTime.UtcNow - _historySavedUtc < TimeSpan.FromMinutes(10)))
        {
            return;
        }
        try
        {
            _historyStore.Save(_history);
            _historyDirty = false;
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            Log.Write("Battery history could not be saved: " + e.Message);
        }
        // Stamped even after a failed save, so a failing write is retried no sooner than ten
        // minutes later unless forced.
        _historySavedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// A right click outside a row leaves null, which hides the device items in OnMenuOpened.
    /// </summary>
    private void OnRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The context menu belongs to the shared window, not to each row.
        _menuDevice = ((e.OriginalSource as FrameworkElement)?.DataContext as DeviceRow)?.Device;
    }

    private void OnRenameDeviceClick(object sender, RoutedEventArgs e)
    {
        // Works on the device recorded by the last right click.
        if (_menuDevice is not { } device) return;
        var unit = DeviceUnit.Of(device);
        // The name as the readings report it, before renames, is looked up by unit among fresh
        // readings; the shown name is the fallback when the device is gone.
        var dataName = _monitor.Snapshot().Concat(_bluetooth)
            .FirstOrDefault(d => DeviceUnit.Of(d) == unit)?.Name ?? device.Name;
        var dialog = new RenameWindow(device.Name, dataName) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // Choosing the reported name again stores null, which drops the rename rather than saving
        // a copy of the same name.
        _settings.SetName(unit, dialog.NewName == dataName ? null : dialog.NewName);
        SaveSettings();
        Log.Write("Renamed: " + unit + " -> " + (dialog.NewName ?? dataName));
        Render(_monitor.Snapshot());
    }

    private void OnHideDeviceClick(object sender, RoutedEventArgs e)
    {
        if (_menuDevice is not { } device) return;
        // A hidden device keeps recording history; the render below leaves it out of everything
        // shown.
        _settings.Hide(device);
        SaveSettings();
        Log.Write($"Hidden: {device.Name} ({DeviceUnit.Of(device)})");
        Render(_monitor.Snapshot());
    }

    /// <summary>Called back from the settings window.</summary>
    internal void Unhide(string unit)
    {
        // Not saved here; closing the settings window saves it.
        _settings.Unhide(unit);
        Render(_monitor.Snapshot());
    }

    /// <summary>
    /// Takes effect at the next render; nothing is saved here.
    /// </summary>
    internal void ApplyFullChargeNotification(bool on) => _settings.FullChargeNotification = on;

    internal void ApplyTheme(string theme)
    {
        _settings.Theme = theme;
        // The effective theme, not the raw choice, goes to WindowTheme.
        WindowTheme.Preference = _settings.EffectiveTheme;
        WindowTheme.Refresh();
    }

    /// <summary>What the settings window lets you pick names for and per-device limits on.</summary>
    internal IReadOnlyList<DeviceState> ShownDevices => _shownDevices;

    internal void ApplyTrayPerDevice(bool on)
    {
        _settings.TrayPerDevice = on;
        Render(_monitor.Snapshot());
    }

    internal void ApplyTrayDevice(string? unit)
    {
        _settings.TrayDevice = unit;
        Render(_monitor.Snapshot());
    }

    internal void ApplyDeviceLimits(string unit, string name, Thresholds? limits)
    {
        _settings.SetLimits(unit, name, limits);
        // Re-rendered at once, so rows and tray pick up the new limits.
        Render(_monitor.Snapshot());
    }

    /// <summary>The recorded battery history, including what was read in earlier runs.</summary>
    internal BatteryHistory History => _history;

    private void OnHistoryClick(object sender, RoutedEventArgs e)
        => OpenHistory(_menuDevice is { } d ? DeviceUnit.Of(d) : null);

    /// <summary>
    /// Only one history window exists: a second call selects the given unit in the open one and
    /// brings it forward.
    /// </summary>
    internal void OpenHistory(string? unit = null)
    {
        if (_historyWindow is { } existing)
        {
            if (unit != null) existing.Select(unit);
            existing.Activate();
            return;
        }
        _historyWindow = new HistoryWindow(_history, unit);
        _historyWindow.Closed += (_, _) => _historyWindow = null;
        _historyWindow.Show();
    }

    internal void ApplyTrayStyle(string style)
    {
        _settings.TrayStyle = style;
        Render(_monitor.Snapshot());
    }

    internal void ApplyOtherBluetooth(bool on)
    {
        _settings.OtherBluetoothDevices = on;
        _ = ReadBluetoothAsync(); // turning it off empties the picture without waiting for the next read
    }

    /// <summary>Where the window actually sits, in DIPs and in screen pixels, for reading a trace.</summary>
    private void TracePosition() =>
        Log.Write($"POS {Left:0},{Top:0} {ActualWidth:0}x{ActualHeight:0} "
            + $"WA {SystemParameters.WorkArea.Right:0},{SystemParameters.WorkArea.Bottom:0} "
            + $"PX {_placer.DescribePixels()}");

    /// <summary>
    /// The row's bar brush follows the tone chosen by the display policy.
    /// </summary>
    private DeviceRow ToRow(DeviceState d, DisplayInfo info) => DeviceRow.Of(d, info, BrushFor(info.Tone));

    /// <summary>
    /// Dragging goes through the placer rather than through DragMove on the window.
    /// </summary>
    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            _placer.DragMove();
        }
    }

    /// <summary>
    /// Refreshed on every open: the topmost tick may have changed from the tray, and the device
    /// items appear only when the right click was on a row.
    /// </summary>
    private void OnMenuOpened(object sender, RoutedEventArgs e)
    {
        TopmostItem.IsChecked = _settings.AlwaysOnTop;
        var visibility = _menuDevice is null ? Visibility.Collapsed : Visibility.Visible;
        RenameDeviceItem.Visibility = HideDeviceItem.Visibility
            = HideDeviceSeparator.Visibility = visibility;
        if (_menuDevice is { } row)
        {
            HideDeviceItem.Header = "Hide " + row.Name;
            RenameDeviceItem.Header = "Rename " + row.Name + "…";
        }
    }

    private void OnTopmostClick(object sender, RoutedEventArgs e)
    {
        // Saved straight away, unlike SetTopmost called from the settings window.
        SetTopmost(TopmostItem.IsChecked);
        SaveSettings();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e) => OpenSettings();

    private void OnAboutClick(object sender, RoutedEventArgs e) => OpenAbout();

    private void OnUpdateClick(object sender, RoutedEventArgs e) => OpenUpdate();

    private void OnHideClick(object sender, RoutedEventArgs e) => ToggleWindow();

    /// <summary>The settings the settings window reads and changes.</summary>
    internal AppSettings Settings => _settings;

    internal void SetTopmost(bool on)
    {
        _settings.AlwaysOnTop = on; // written back by the settings window's own save
        Topmost = on;
    }

    /// <summary>Turns start with Windows on or off; on failure, reports what is actually set.</summary>
    internal bool SetAutostart(bool on)
    {
        try
        {
            return _autostart.Set(on);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException
            or System.IO.IOException or System.Runtime.InteropServices.COMException)
        {
            Log.Write("Start with Windows could not be changed: " + e.Message);
            // On failure the check box gets the real state read back, which is itself false if
            // that read fails too.
            return AutostartEnabled();
        }
    }

    internal void ApplyOpacity(int percent)
    {
        _settings.OpacityPercent = percent;
        // The effective percent is used, as at startup.
        Opacity = _settings.EffectiveOpacityPercent / 100.0;
    }

    /// <summary>What counts as low, applied straight away.</summary>
    internal void ApplyThresholds(Thresholds limits)
    {
        // Sets the global warning and critical marks and re-renders at once.
        _settings.WarningPercent = limits.Warning;
        _settings.CriticalPercent = limits.Critical;
        Render(_monitor.Snapshot());
    }

    internal void ApplyNotification(bool on) => _settings.LowBatteryNotification = on;

    /// <summary>Straight away, so the tray and the window agree.</summary>
    internal void ApplyBarColour(BarPalette.Entry colour)
    {
        _settings.BarColour = colour.Key;
        // The normal brush is rebuilt before Render, so rows drawn now already use the new colour.
        _normalBrush = Frozen(colour.Colour);
        _tray.SetBarColour(colour.Colour);
        Render(_monitor.Snapshot());
    }

    /// <summary>The settings window has put everything back; the numbers on screen do not know that yet.</summary>
    internal void ResetSettings()
    {
        // After the reset, every value the window applied at startup is applied again: topmost,
        // opacity, bar colour and theme, then a Bluetooth read and a render.
        _settings.ResetChoices();
        SetTopmost(_settings.AlwaysOnTop);
        Opacity = _settings.EffectiveOpacityPercent / 100.0;
        var colour = _settings.EffectiveBarColour;
        _normalBrush = Frozen(colour.Colour);
        _tray.SetBarColour(colour.Colour);
        WindowTheme.Preference = _settings.EffectiveTheme;
        WindowTheme.Refresh();
        Log.Write("Settings put back to the defaults");
        // Not awaited; it renders again on its own if the Bluetooth list changes.
        _ = ReadBluetoothAsync();
        Render(_monitor.Snapshot());
    }

    private void OpenSettings()
    {
        // Each of these windows is opened only once; a second request brings the open one forward.
        if (_settingsWindow is { } existing) { existing.Activate(); return; }
        _settingsWindow = new SettingsWindow(this);
        // Closing the settings window is where changes made through the Apply methods get saved.
        _settingsWindow.Closed += (_, _) => { _settingsWindow = null; SaveSettings(); };
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    private void OpenAbout()
    {
        if (_aboutWindow is { } existing) { existing.Activate(); return; }
        // The about window's update check opens the same single update window.
        _aboutWindow = new AboutWindow { CheckForUpdates = OpenUpdate };
        _aboutWindow.Closed += (_, _) => _aboutWindow = null;
        _aboutWindow.Show();
        _aboutWindow.Activate();
    }

    internal void OpenUpdate()
    {
        if (_updateWindow is { } existing) { existing.Activate(); return; }
        _updateWindow = new UpdateWindow();
        _updateWindow.Closed += (_, _) => _updateWindow = null;
        _updateWindow.Show();
        _updateWindow.Activate();
    }

    internal void AnnounceUpdate(string version)
    {
        _tray.Notify("PritaNia updated", "Version " + version + " is running.", info: true);
    }

    /// <summary>Whether the start-with-Windows entry exists, for the check box to show the truth.</summary>
    internal bool AutostartEnabled()
    {
        try
        {
            // A failed read reports false, so the check box shows unchecked.
            return _autostart.IsEnabled;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException
            or System.IO.IOException or System.Runtime.InteropServices.COMException)
        {
            Log.Write("Start with Windows could not be read: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// The refresh button runs the same rescan as the timers.
    /// </summary>
    private async void OnRefreshClick(object sender, RoutedEventArgs e) => await RescanAsync();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// handled is left false and zero is returned, so WPF still processes these messages.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmDeviceChange)
        {
            // Stop then Start restarts the two-second wait.
            _rescanDebounce.Stop();
            _rescanDebounce.Start();
            return IntPtr.Zero;
        }
        if (msg == WmPowerBroadcast
            && wParam.ToInt32() is PbtResumeSuspend or PbtResumeAutomatic)
        {
            // Restarting the timer folds several resume notifications for one wake into a single
            // rescan.
            _resume.Stop();
            _resume.Start();
        }
        return IntPtr.Zero;
    }

    internal void SaveSettings()
    {
        try
        {
            // Only I/O and access errors are logged and swallowed; the settings keep their
            // in-memory values.
            _store.Save(_settings);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            Log.Write("Settings could not be saved: " + e.Message);
        }
    }

    private void SaveSnapshot()
    {
        // Skipped before the content has been laid out.
        if (Content is not FrameworkElement root || root.ActualWidth < 1) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Pixel size is the DIP size times the display scale: 200 by 120 DIPs at 150% become 300
        // by 180 pixels.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(root);
        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // Overwrites the same file in the log directory each time.
        using var file = System.IO.File.Create(System.IO.Path.Combine(Log.LogDirectory, "snapshot.png"));
        png.Save(file);
    }

    /// <summary>
    /// A frozen brush cannot change afterwards and can be shared across threads.
    /// </summary>
    internal static Brush Frozen(Rgb colour)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(colour.R, colour.G, colour.B));
        brush.Freeze();
        return brush;
    }
}
