using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PriroLix.Core;

namespace PriroLix.App;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes both names to the user's session, so each signed-in user runs a
    /// copy of their own.
    /// </summary>
    const string MutexName = @"Local\PritaNia";
    const string ShowEventName = @"Local\PritaNia.Show";

    internal const string BuildSuffix = "";

    Mutex? _single;
    EventWaitHandle? _showEvent;
    RegisteredWaitHandle? _showWait;
    WorkingSetTrimmer? _trimmer;
    /// <summary>
    /// Tracing is on only when the variable is exactly "1"; any other value, or none, leaves it
    /// off.
    /// </summary>
    public static bool TraceEnabled { get; } = Environment.GetEnvironmentVariable("CALVEDOR_LOGI_TRACE") == "1";

    protected override void OnStartup(StartupEventArgs e)
    {
        // Null on a start without replacement arguments.
        var replaced = Update.ReplacedArgs.Parse(e.Args);
        if (replaced is not null)
        {
            // A launcher of this copy might be blocked on this signal for up to five seconds.
            if (EventWaitHandle.TryOpenExisting(Update.Replacement.StartedEventName(replaced.OldProcessId, BuildSuffix), out var started))
                using (started) started.Set();
            // On timeout startup carries on; the old copy then still holds the mutex and is left
            // to TakeOverFromOlderCopies below.
            if (!Update.Replacement.WaitForExit(replaced.OldProcessId, TimeSpan.FromSeconds(15)))
                Log.Write($"Update: the old version (process {replaced.OldProcessId}) is still running");
        }

        // Before the mutex: the copy to follow might be the one being replaced.
        FollowStartWithWindows();
        // After it, so the manifest lists this copy when an older one opens Add or remove programs.
        FollowInstalledEntry();

        // Claimed last, so two copies starting at once don't each tell the other they're running.
        // Another copy is closed instead of being shown: this exe is the one to follow and the
        // installer is about to replace the one running, which is the same thing from the user's side.
        _single = SingleInstance.TryClaim(MutexName) ?? TakeOverFromOlderCopies();
        // No mutex even after the takeover: the running copy is asked to show itself and this one
        // quits.
        if (_single is null) { SingleInstance.TrySignal(ShowEventName); Shutdown(); return; }

        // Can't be waited on without it: a second copy refuses to start until this process is gone.
        try { _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName); }
        catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException or IOException)
        { Log.Write("Show signal could not be set up: " + ex.Message); }
        // Marked handled so a UI exception is logged and the app keeps running; the AppDomain
        // handler below can only log, the process still ends.
        DispatcherUnhandledException += (_, ev) => { Log.Write($"UI error: {ev.Exception}"); ev.Handled = true; };
        TaskScheduler.UnobservedTaskException += (_, ev) => { Log.Write($"Task error: {ev.Exception}"); ev.SetObserved(); };
        AppDomain.CurrentDomain.UnhandledException += (_, ev) => Log.Write($"Fatal error: {ev.ExceptionObject}");
        // Off by default: the trace logs one line per received report, so a keyboard left connected for a day
        // turns the log into an unbounded file while the app is idle.
        if (TraceEnabled) Hid.BoltReceiver.Trace = Log.Write;
        _trimmer = new WorkingSetTrimmer(TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(1), Log.Write);

        base.OnStartup(e);
        MainWindow main;
        try { main = new MainWindow(); main.Start(); }
        catch (Exception ex) { Log.Write($"Window could not be opened: {ex}"); Shutdown(); return; }
        // Not awaited, so the window is already up while shortcuts are rewritten.
        if (replaced is not null) _ = FinishUpdateAsync(replaced, main);
        if (_showEvent is not null)
            _showWait = ThreadPool.RegisterWaitForSingleObject(_showEvent,
                (_, _) => Dispatcher.InvokeAsync(() => (MainWindow as MainWindow)?.ShowAtDefaultPlace()), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// Takes the mutex from whatever copies are left of this app, rather than getting behind them only
    /// to then show that copy. Closing them is how the installer hands over too, it just does it itself.
    /// Null when there's nothing to close, so a holder we can't name turns into a visible event again.
    static Mutex? TakeOverFromOlderCopies()
    {
        var us = Environment.ProcessPath;
        var name = us is null ? null : Update.Replacement.ProductNameOf(us);
        var version = typeof(App).Assembly.GetName().Version;
        if (name is null || version is null) return null;

        var older = Update.OlderCopies.Select(Update.OlderCopies.Running(), name, version);
        if (older.Count == 0) return null;
        foreach (var copy in older)
        {
            Log.Write($"Closing version {copy.Version?.ToString(3)} (process {copy.ProcessId}): this is {version.ToString(3)}");
            Update.OlderCopies.Close(copy.ProcessId, TimeSpan.FromSeconds(5), Log.Write);
        }
        // The mutex turns free when the process dies, not when Process exposes it, so wait a moment
        // rather than retrying straight away against the copy that is about to be gone.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(3);
        // Polls every 100 ms until the three-second deadline, so roughly 30 attempts before giving
        // up with null.
        while (true)
        {
            var taken = SingleInstance.TryClaim(MutexName);
            if (taken is not null) return taken;
            if (DateTime.UtcNow >= deadline) return null;
            Thread.Sleep(100);
        }
    }

    /// Start with Windows is a copy of this exe name in the Run key, and the installer puts that copy next to
    /// this one's own. Runs before the single-instance handshake: the copy to follow is usually the one being
    /// replaced.
    static void FollowStartWithWindows()
    {
        var us = Environment.ProcessPath; var version = typeof(App).Assembly.GetName().Version;
        if (us is null || version is null) return;
        try
        {
            var replaced = new Autostart(us, "Software/Microsoft/Windows/CurrentVersion/Run".Replace('/', '\\')).TakeOver(version, Path.GetTempPath());
            if (replaced is not null) Log.Write("Start with Windows now starts this exe (was " + replaced + ")");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        { Log.Write("Start with Windows could not be moved to this exe: " + ex.Message); }
    }

    /// The uninstall entry's manifest lives in the AppData folder, outside the install folder, so Inno Setup
    /// neither replaces it nor removes it when it replaces the folder's own copy: this exe is the one running
    /// after a silent update, and the entry is what the user finds in Add or remove programs afterwards.
    static void FollowInstalledEntry()
    {
        var us = Environment.ProcessPath; var version = typeof(App).Assembly.GetName().Version;
        if (us is null || version is null) return;
        try
        {
            var replaced = InstalledEntry.Follow(us, version, "Software/Microsoft/Windows/CurrentVersion/Uninstall/{928CA8FC-37D6-436F-ACAE-F3462B3C3C3C}_is1".Replace('/', '\\'));
            if (replaced is not null) Log.Write($"Installed apps entry now shows {version.ToString(3)} (was {replaced})");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        { Log.Write("Installed apps entry could not be updated: " + ex.Message); }
    }

    /// Off the UI thread: walking and rewriting shortcuts is file I/O that can take seconds when Explorer or an
    /// antivirus scanner holds them, and none of it needs the dispatcher.
    static async Task FinishUpdateAsync(Update.ReplacedArgs replaced, MainWindow main)
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        var version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "?";
        // The await resumes on the UI thread this was started from, so AnnounceUpdate below
        // reaches the window from the thread that owns it.
        var pointed = await Task.Run(() => Update.Replacement.RepointShortcuts(Update.Replacement.ShortcutFolders(), replaced.OldExe, exe, Log.Write));
        foreach (var shortcut in pointed.Changed) Log.Write("Update: shortcut " + shortcut + " now starts " + exe);
        // Checked after the repoint, because that is what tells shortcuts that point at the old copy
        // apart from ones that don't; while the Run key points at the old copy, deleting it would
        // switch the app off the next time Windows starts. If the key can't be read at all, the old
        // copy is left where it is.
        bool autostart;
        try { autostart = new Autostart(replaced.OldExe, "Software/Microsoft/Windows/CurrentVersion/Run".Replace('/', '\\')).IsEnabled; }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException) { autostart = true; }
        // The old exe is removed only when every shortcut could be checked, Start with Windows no
        // longer starts it, and MayDelete agrees.
        if (pointed.Failed > 0 || autostart)
            Log.Write($"Update: kept {replaced.OldExe}: " + (autostart ? "Start with Windows still starts it" : $"{pointed.Failed} shortcut(s) could not be checked"));
        else if (Update.Replacement.MayDelete(replaced.OldExe, exe, Update.Replacement.ProductNameOf))
            Log.Write(await Update.Replacement.DeleteAsync(replaced.OldExe, TimeSpan.FromSeconds(10))
                ? "Update: removed " + replaced.OldExe
                : "Update: " + replaced.OldExe + " could not be removed");
        // Announced whether or not the old copy was removed.
        Log.Write("Update: version " + version + " is running");
        main.AnnounceUpdate(version);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _trimmer?.Dispose();
        // Unregistered before the event is disposed, so no wait is still pending on a closed
        // handle.
        _showWait?.Unregister(null); _showEvent?.Dispose();
        // Released on the UI thread that claimed it in OnStartup; ReleaseMutex throws on any other
        // thread.
        _single?.ReleaseMutex(); _single?.Dispose();
        base.OnExit(e);
    }
}
