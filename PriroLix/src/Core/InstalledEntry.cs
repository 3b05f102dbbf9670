using Microsoft.Win32;

namespace PriroLix.Core;

/// <summary>
/// The installer's "Add or remove programs" entry, pointed at wherever the app runs. The updater replaces the
/// file in place, so an entry written at install time keeps pointing at an old version for as long as the
/// install lives. The entry is checked on every start rather than once.
/// </summary>
public static class InstalledEntry
{
    // The installer's AppId as it is registered, braces included.
    public const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{928CA8FC-37D6-436F-ACAE-F3462B3C3C3C}_is1";

    /// <summary>
    /// Updates the version markers of an entry that belongs to the folder the app runs from, and only when the
    /// recorded version is older. The display name and the uninstall strings are left alone.
    /// </summary>
    /// <returns>
    /// Null when nothing was written; otherwise the previously recorded display version, or an empty string
    /// when there was none.
    /// </returns>
    public static string? Follow(string exe, Version version, string keyPath = KeyPath)
    {
        // Only the current user's hive is looked at; a per-machine entry is never touched.
        using var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true);
        if (key?.GetValue("InstallLocation") is not string folder || folder.Length == 0)
            return null;

        var dir = Path.GetDirectoryName(exe);
        // Trailing separators are trimmed so "C:\App\" and "C:\App" match; an entry for another
        // folder belongs to a different install.
        if (dir is null || !string.Equals(Path.TrimEndingDirectorySeparator(folder),
                                          Path.TrimEndingDirectorySeparator(dir), StringComparison.OrdinalIgnoreCase))
            return null;

        var shown = key.GetValue("DisplayVersion") as string;
        // An unparsable recorded version counts as older and gets overwritten.
        if (shown is not null && Version.TryParse(shown, out var recorded) && Normal(recorded) >= Normal(version))
            return null;

        key.SetValue("DisplayVersion", version.ToString(3));
        key.SetValue("DisplayIcon", exe);
        key.SetValue("MajorVersion", version.Major, RegistryValueKind.DWord);
        key.SetValue("MinorVersion", version.Minor, RegistryValueKind.DWord);

        // The old version for the caller to report; empty when none was recorded.
        return shown ?? "";
    }

    /// <summary>Three parts, the shape DisplayVersion is written in, so a four part version compares equal to it.</summary>
    private static Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
