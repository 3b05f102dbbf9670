using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace PriroLix.Update;

/// <summary>
/// What is running during an update:
/// every other copy of the app, with the version it is.
/// </summary>
/// <remarks>
/// The version is read from each copy's executable (<c>FileVersionInfo</c>),
/// not asked of the process.
/// </remarks>
public static class OlderCopies
{
    /// <summary>
    /// Matched as a name prefix, ignoring case, so any process whose name starts this way counts.
    /// </summary>
    private const string ProcessPrefix = "CalvedorBatteryMonitor";

    private const uint WM_CLOSE = 0x0010;

    /// <summary>The copies of <paramref name="product"/> whose version is older than
    /// <paramref name="version"/>.</summary>
    public static IReadOnlyList<RunningCopy> Select(
        IEnumerable<RunningCopy> running, string product, Version version) =>
        [.. running.Where(c => c.Product == product && c.Version is { } v && v < version)];

    /// <summary>Every copy of the app running on this session, except this one.</summary>
    public static IReadOnlyList<RunningCopy> Running()
    {
        var copies = new List<RunningCopy>();

        // Only copies in this session count, and this process is not one of them.
        using var self = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id == self.Id || process.SessionId != self.SessionId) continue;
                    if (!process.ProcessName.StartsWith(ProcessPrefix, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Reading the main module can throw Win32Exception for a process this one may
                    // not open; the catch below drops that copy.
                    var image = process.MainModule?.FileName;
                    if (image is null) continue;   // not ours to ask, or already gone

                    var info = FileVersionInfo.GetVersionInfo(image);
                    copies.Add(new RunningCopy(
                        process.Id,
                        info.ProductName,
                        new Version(
                            info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart)));
                }
                // None of these is a reason to leave the others unasked: a copy that exited after
                // the list was taken, or one we may not read, is simply not counted.
                catch (Exception e) when (
                    e is Win32Exception or InvalidOperationException or NotSupportedException
                         or FileNotFoundException) { }
            }
        }

        return copies;
    }

    /// <summary>
    /// Asks the copy to close, and ends it if it would not. Returns whether it is gone.
    /// </summary>
    /// <remarks>
    /// A close request is a <c>WM_CLOSE</c> posted to the copy's own windows.
    /// </remarks>
    public static bool Close(int processId, TimeSpan grace, Action<string> log)
    {
        try
        {
            // Taken before the windows are asked, so an exit during the grace period is still
            // seen; an unknown id throws ArgumentException, counted as gone.
            using var process = Process.GetProcessById(processId);
            // The request goes to each of the process's WPF (<c>HwndWrapper</c>) windows.
            foreach (var window in WindowsOf(processId))
                PostMessage(window, WM_CLOSE, 0, 0);

            // Posting does not wait, so this is the only wait; a copy without such a window runs
            // out the grace period.
            if (process.WaitForExit(grace)) return true;

            // It declined, so it is ended once the grace period has run out.
            log($"Older copy (process {processId}) did not close by itself, ending it");
            // Only this process is ended, not any it started.
            process.Kill();
            return process.WaitForExit(TimeSpan.FromSeconds(3));
        }
        // It was already gone, and that is what closing it was for.
        catch (ArgumentException) { return true; }
        catch (InvalidOperationException) { return true; }
        catch (Win32Exception e)
        {
            log($"Older copy (process {processId}) could not be closed: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// The top-level <c>HwndWrapper</c> windows the process owns.
    /// </summary>
    private static List<nint> WindowsOf(int processId)
    {
        var windows = new List<nint>();
        EnumWindows(Collect, 0);
        return windows;

        // Every path returns true, so enumeration never stops early and all top-level windows are
        // checked.
        bool Collect(nint window, nint _)
        {
            GetWindowThreadProcessId(window, out var owner);
            if (owner != processId) return true;

            var className = new StringBuilder(64);
            // Names past 63 characters are cut, still leaving the prefix; zero means no name was
            // read.
            if (GetClassName(window, className, className.Capacity) <= 0) return true;

            if (className.ToString().StartsWith("HwndWrapper[", StringComparison.Ordinal))
                windows.Add(window);
            return true;
        }
    }

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);
}
