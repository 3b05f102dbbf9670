namespace PriroLix.Core;

/// <summary>
/// Plain path checks, kept apart so they can be proved in tests.
/// </summary>
public static class PathRules
{
    /// <summary>Whether the file sits below the folder.</summary>
    public static bool IsUnder(string path, string folder)
    {
        // An empty folder would resolve to the current directory, so it is rejected first.
        if (string.IsNullOrEmpty(folder))
            return false;

        var file = Path.GetFullPath(path);
        var dir = Path.GetFullPath(folder);
        // The trailing separator stops "C:\Apps" matching "C:\App"; the folder itself is not under
        // itself.
        if (!dir.EndsWith(Path.DirectorySeparatorChar))
            dir += Path.DirectorySeparatorChar;
        return file.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the path is on a fixed local drive. UNC paths, other drive types and paths that cannot be
    /// resolved count as not fixed.
    /// </summary>
    public static bool IsOnFixedDrive(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // UNC paths are refused before DriveInfo, which needs a drive letter root.
            if (full.StartsWith(@"\\", StringComparison.Ordinal))
                return false;

            var root = Path.GetPathRoot(full);
            return root is { Length: > 0 } && new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Both paths are compared as full paths, ignoring case.</summary>
    public static bool SamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
