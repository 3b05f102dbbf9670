using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using PriroLix.Core;
using PriroLix.Update;

namespace PriroLix.App;

/// <summary>
/// Checks for a newer version, downloads it next to this exe after the user agrees, and hands over to it.
/// Nothing gets past the signature check but a manifest signed for <see cref="UpdateKeys.Current"/>.
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly HttpClient _http = new();
    private readonly UpdateClient _client;
    private CancellationTokenSource _cancel = new();
    private UpdatePayload? _payload;

    public UpdateWindow()
    {
        WindowTheme.Apply(this);
        InitializeComponent();
        _client = new UpdateClient(_http, UpdateInfo.DefaultBase);
        Loaded += async (_, _) => await CheckAsync();
        // Closing the window stops what it is doing.
        Closed += (_, _) =>
        {
            _cancel.Cancel();
            _http.Dispose();
        };
    }

    private static Version Running => typeof(UpdateWindow).Assembly.GetName().Version ?? new Version(0, 0, 0);

    private async Task CheckAsync()
    {
        try
        {
            var manifest = await _client.FetchManifestAsync(_cancel.Token);
            var payload = UpdateInfo.Verify(manifest, UpdateKeys.Current);
            if (!UpdateInfo.IsNewer(payload, Running))
            {
                StatusText.Text = $"Version {Running.ToString(3)} is the newest.";
                return;
            }
            _payload = payload;
            StatusText.Text = $"Version {payload.Version} of {payload.Date} is available; this is {Running.ToString(3)}.";
            NotesText.Text = payload.Notes;
            NotesText.Visibility = Visibility.Visible;
            InstallButton.Visibility = Visibility.Visible;
        }
        catch (UpdateException e)
        {
            StatusText.Text = e.Message;
        }
        catch (OperationCanceledException)
        {
            // The window was closed.
        }
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        if (_payload is not { } payload || Environment.ProcessPath is not { } exe) return;
        var target = Path.Combine(Path.GetDirectoryName(exe)!, payload.File);
        _cancel = new CancellationTokenSource();
        InstallButton.IsEnabled = false;
        CancelButton.Visibility = Progress.Visibility = Visibility.Visible;
        StatusText.Text = $"Downloading version {payload.Version}…";
        try
        {
            await _client.DownloadAsync(payload, target, new Progress<double>(p => Progress.Value = p), _cancel.Token);
        }
        catch (Exception ex) when (ex is UpdateException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            if (!IsLoaded) return;
            StatusText.Text = ex switch
            {
                UpdateException => ex.Message,
                OperationCanceledException => "The download was cancelled; nothing was changed.",
                _ => "The new version could not be saved next to this one, so nothing was changed: " + ex.Message,
            };
            InstallButton.IsEnabled = true;
            CancelButton.Visibility = Progress.Visibility = Visibility.Collapsed;
            return;
        }
        CancelButton.Visibility = Visibility.Collapsed;
        await HandOverAsync(target, exe);
    }

    /// <summary>
    /// Starts the new copy with the replacement arguments and waits up to five seconds for it to say it started;
    /// then this copy ends, so the new one takes over.
    /// </summary>
    private async Task HandOverAsync(string newExe, string exe)
    {
        using var self = Process.GetCurrentProcess();
        using var started = new EventWaitHandle(false, EventResetMode.ManualReset, Replacement.StartedEventName(self.Id, App.BuildSuffix));
        StatusText.Text = "Starting the new version…";
        try
        {
            Process.Start(new ProcessStartInfo(newExe) { ArgumentList = { ReplacedArgs.Switch, exe, self.Id.ToString() } })?.Dispose();
        }
        catch (Win32Exception ex)
        {
            Log.Write("Update: the new version could not be started: " + ex.Message);
            StatusText.Text = "The new version could not be started: " + ex.Message;
            return;
        }
        if (await Task.Run(() => started.WaitOne(TimeSpan.FromSeconds(5))))
        {
            Log.Write("Update: version " + _payload?.Version + " has started, this copy ends");
            Application.Current.Shutdown();
            return;
        }
        Log.Write("Update: the new version did not say it started");
        StatusText.Text = "The new version did not start in time; this version keeps running.";
    }

    private void OnCancel(object sender, RoutedEventArgs e) => _cancel.Cancel();

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
