using Microsoft.Win32;

namespace PriroLix.Core;

// Start with Windows (HKCU\...\Run).
public sealed class Autostart
{
    public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Renaming this leaves older registrations under the old name, where IsEnabled, Disable and
    /// TakeOver never see them.
    /// </summary>
    public const string ValueName = "CalvedorBatteryMonitor";

    private readonly string _command;
    private readonly string _runKeyPath;

    public Autostart(string exePath, string runKeyPath = RunKeyPath)
    {
        // The stored value must match this exact quoted form, since IsEnabled and TakeOver compare
        // whole strings.
        _command = $"\"{exePath}\""; // quoted so any path with spaces works
        _runKeyPath = runKeyPath;
    }

    // True only when the registry points at this very copy of the program.
    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(_runKeyPath);
            var v = key?.GetValue(ValueName) as string;
            // Windows paths ignore case, so another spelling of the same path still counts as this
            // copy.
            return v != null && string.Equals(v, _command, StringComparison.OrdinalIgnoreCase);
        }
    }

    public void Enable()
    {
        using var key = Registry.CurrentUser.CreateSubKey(_runKeyPath);
        // CreateSubKey opens the key when it exists and makes it otherwise.
        key.SetValue(ValueName, _command);
    }

    public void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(_runKeyPath, writable: true);
        // No key or no value leaves nothing to do and raises no error.
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    // Points an existing registration at this copy when it points at another copy that
    // is not at least this version. A copy in the temp folder or on a drive that is not
    // fixed never takes over. Returns what was registered, or null when there was
    // nothing to change.
    public string? TakeOver(Version thisVersion, string tempFolder,
        Func<string, Version?>? versionOf = null, Func<string, bool>? onFixedDrive = null)
    {
        // The bare path, without the quotes added in the constructor.
        var newTarget = _command.Trim('"');

        // A copy on a drive that is not fixed disappears without the program being
        // stopped, so switching to it would leave this registration pointing at a copy
        // that has gone.
        if (PathRules.IsUnder(newTarget, tempFolder) || !(onFixedDrive ?? PathRules.IsOnFixedDrive)(newTarget)) return null;

        using var key = Registry.CurrentUser.OpenSubKey(_runKeyPath, writable: true);
        var current = key?.GetValue(ValueName) as string;
        // With no registration there is nothing to move: starting a copy never turns autostart on
        // by itself.
        if (current == null || string.Equals(current, _command, StringComparison.OrdinalIgnoreCase)) return null;
        var currentTarget = current.Trim('"');
        var target = (versionOf ?? FileVersionOf)(currentTarget);
        // An equal version also keeps the registration, so two copies of one version do not keep
        // taking it from each other.
        if (target != null && target >= thisVersion) return null;
        // The key is not null here, because a null key gives a null current and returns above.
        key!.SetValue(ValueName, _command);
        return current;
    }

    /// <summary>
    /// Null for a missing file or a version string that does not parse.
    /// </summary>
    static Version? FileVersionOf(string path)
    {
        try
        {
            return File.Exists(path)
                && Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion, out var v)
                ? v : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // An unreadable copy counts as having no version, so the registration is taken over.
            return null;
        }
    }
}
