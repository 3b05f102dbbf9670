using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using PriroLix.Core;

namespace PriroLix.Update;

/// <summary>
/// Everything the replacement needs, kept free of process-exit side effects so it is testable.
/// </summary>
public static partial class Replacement
{
    /// <summary>
    /// The "Local\" prefix keeps the event within the current session. Process 4120 with suffix
    /// "-x" gives a name ending in "Updated.4120-x", so each old process and build gets its own
    /// event.
    /// </summary>
    public static string StartedEventName(int oldProcessId, string buildSuffix) =>
        $"Local\\CalvedorBatteryMonitor.Updated.{oldProcessId}{buildSuffix}";

    /// <summary>True when the old process is gone or exits within the timeout.</summary>
    public static bool WaitForExit(int processId, TimeSpan timeout)
    {
        // Any failure to find or inspect the old process counts as exited, so the caller never
        // waits on a process it cannot observe.
        try
        {
            using var old = Process.GetProcessById(processId);
            using var current = Process.GetCurrentProcess();
            // A reused process ID is a different process that started later; waiting on it would be meaningless.
            if (old.StartTime > current.StartTime) return true;
            // False means the old process was still running when the timeout ran out.
            return old.WaitForExit(timeout);
        }
        catch (ArgumentException) { return true; }
        catch (InvalidOperationException) { return true; }
        catch (System.ComponentModel.Win32Exception) { return true; }
    }

    /// <summary>
    /// The old file may be removed only when it is in the same install folder under a different name
    /// and carries the same product name as the new one, so a foreign file cannot be deleted.
    /// </summary>
    public static bool MayDelete(string oldExe, string newExe, Func<string, string?> productNameOf)
    {
        try
        {
            // Normalising first means the comparisons below see absolute paths, not relative or
            // "..\" forms of the same file.
            var oldPath = Path.GetFullPath(oldExe);
            var newPath = Path.GetFullPath(newExe);
            // The same path would mean deleting the program that just took over.
            if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(Path.GetDirectoryName(oldPath), Path.GetDirectoryName(newPath), StringComparison.OrdinalIgnoreCase)) return false;
            if (!oldPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            if (!File.Exists(oldPath)) return false;
            // A missing or empty product name never matches, so a file without version information
            // is kept.
            var name = productNameOf(oldPath);
            return name is { Length: > 0 } && name == productNameOf(newPath);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be parsed counts as not deletable.
            return false;
        }
    }

    public static string? ProductNameOf(string path)
    {
        try
        {
            // ProductName can be null when the file carries no version resource.
            return FileVersionInfo.GetVersionInfo(path).ProductName;
        }
        catch (Exception e) when (e is FileNotFoundException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Deletes the file, retrying while it is locked until the timeout has passed.</summary>
    public static async Task<bool> DeleteAsync(string path, TimeSpan timeout)
    {
        // The deadline is checked only after a failed attempt, so even a zero timeout tries once.
        // A 5-second timeout allows roughly 20 attempts, 250 ms apart. A file that is already gone
        // counts as deleted, because File.Delete does not throw for it.
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (DateTime.UtcNow >= until) return false;
                await Task.Delay(250);
            }
        }
    }

    /// <summary>Where enabling run-at-startup or pinning to the taskbar may have left shortcuts: the desktop, the
    /// user Start menu and startup folders, and the taskbar-pinned folder.</summary>
    public static IReadOnlyList<(string Folder, bool Recurse)> ShortcutFolders() => new[]
    {
        (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), false),
        (Environment.GetFolderPath(Environment.SpecialFolder.Programs), true),
        (Environment.GetFolderPath(Environment.SpecialFolder.Startup), false),
        (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"), false),
    };

    /// <summary>
    /// Re-targets every file-system shortcut that points at the old executable, keeping its arguments,
    /// description, hotkey and run style. Anything that is not a shortcut or cannot be read is left alone.
    /// </summary>
    public static RepointResult RepointShortcuts(IEnumerable<(string Folder, bool Recurse)> folders, string oldExe, string newExe, Action<string> log)
    {
        var changed = new List<string>();
        int failed = 0;
        foreach (var (folder, recurse) in folders)
        {
            // GetFolderPath returns an empty string for a folder that does not exist on this
            // machine.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            IReadOnlyList<string> links;
            try
            {
                // Enumeration is lazy. Listing everything here keeps errors from unreadable
                // subfolders inside this try, not in the loop below.
                links = Directory.EnumerateFiles(folder, "*.lnk", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var link in links)
            {
                try
                {
                    // One unreadable or locked shortcut is counted and logged without stopping the
                    // rest.
                    if (Repoint(link, oldExe, newExe)) changed.Add(link);
                }
                catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException or ArgumentException or InvalidCastException)
                {
                    failed++;
                    log($"Shortcut {link} could not be checked or updated: {e.Message}");
                }
            }
        }
        return new RepointResult(changed, failed);
    }

    /// <summary>Re-targets one shortcut; reports whether anything was written.</summary>
    static bool Repoint(string linkPath, string oldExe, string newExe)
    {
        var shellLink = (IShellLinkW)new ShellLink();
        try
        {
            var persist = (IPersistFile)shellLink;
            // Opened read-write because a matching link is saved back to the same file.
            persist.Load(linkPath, 0x2 /* STGM_READWRITE */);
            var target = new StringBuilder(1024);
            shellLink.GetPath(target, target.Capacity, IntPtr.Zero, 0);
            // Links to shell items rather than files report an empty path and are skipped.
            if (target.Length == 0 || !SamePathSafe(target.ToString(), oldExe)) return false;
            shellLink.SetPath(newExe);
            // Only an icon that is visibly this application would follow it, so shortcuts on a foreign
            // custom icon are not silently re-iconed. Updated applications normally keep their icon anyway.
            target.Clear();
            // The icon index is kept so only the file changes, not which icon inside it is shown.
            shellLink.GetIconLocation(target, target.Capacity, out var iconIndex);
            if (target.Length > 0 && SamePathSafe(target.ToString(), oldExe))
            {
                shellLink.SetIconLocation(newExe, iconIndex);
            }
            // This is reached only after the target matched, so unrelated shortcuts are never
            // rewritten.
            persist.Save(linkPath, fRemember: true);
            return true;
        }
        finally
        {
            // Releases the COM object immediately on every path, including exceptions, instead of
            // waiting for finalization.
            Marshal.FinalReleaseComObject(shellLink);
        }
    }

    /// <summary>
    /// A path that cannot be expanded or compared counts as different, so the shortcut stays as it
    /// is.
    /// </summary>
    static bool SamePathSafe(string a, string b)
    {
        try
        {
            // Shell links may keep "%SystemRoot%\..." forms; the executable itself is a plain path.
            return PathRules.SamePath(Environment.ExpandEnvironmentVariables(a), b);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>Creates a shortcut to the target, optionally with an icon.</summary>
    internal static void CreateShortcut(string linkPath, string target, string? iconPath = null)
    {
        var shellLink = (IShellLinkW)new ShellLink();
        try
        {
            shellLink.SetPath(target);
            if (iconPath is not null) shellLink.SetIconLocation(iconPath, 0);
            ((IPersistFile)shellLink).Save(linkPath, fRemember: true);
        }
        finally
        {
            Marshal.FinalReleaseComObject(shellLink);
        }
    }

    internal static (string Target, string Icon) ReadShortcut(string linkPath)
    {
        var shellLink = (IShellLinkW)new ShellLink();
        try
        {
            ((IPersistFile)shellLink).Load(linkPath, 0 /* STGM_READ */);
            var target = new StringBuilder(1024);
            shellLink.GetPath(target, target.Capacity, IntPtr.Zero, 0);
            var icon = new StringBuilder(1024);
            shellLink.GetIconLocation(icon, icon.Capacity, out _);
            return (target.ToString(), icon.ToString());
        }
        finally
        {
            Marshal.FinalReleaseComObject(shellLink);
        }
    }

    /// <param name="Failed">Shortcuts that could not be checked or updated.</param>
    public sealed record RepointResult(IReadOnlyList<string> Changed, int Failed);

    /// <summary>
    /// COM calls are dispatched by slot position. The members must stay in exactly this order, and
    /// unused ones such as GetIDList cannot be removed without shifting every later call.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
