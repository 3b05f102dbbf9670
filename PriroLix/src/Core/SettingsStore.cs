using System;
using System.IO;
using System.Text.Json;

namespace PriroLix.Core;

/// <summary>
/// Reads and writes <see cref="AppSettings"/> under the user's roaming data folder. A missing or
/// malformed file yields the defaults rather than an error.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>
    /// Indented so the file stays readable and editable by hand; reading does not depend on it.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _directory;

    /// <summary>The per-user, roaming folder the application owns: <c>%APPDATA%\CalvedorBatteryMonitor</c>.</summary>
    public static SettingsStore Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvedorBatteryMonitor"));

    /// <summary>Names the folder directly. Production uses <see cref="Default"/>; the directory is
    /// a parameter so the file round-trip is testable against a temporary folder.</summary>
    public SettingsStore(string directory) => _directory = directory;

    /// <summary>
    /// Only the folder varies between stores; the file name is fixed, so a test folder holds
    /// exactly one settings file.
    /// </summary>
    private string FilePath => Path.Combine(_directory, "settings.json");

    /// <summary>The stored settings, or fresh defaults when nothing usable is there. Only file,
    /// access and JSON failures are absorbed — a malformed file means "first run"; any other error
    /// is a real defect that should surface, not be disguised as a fresh start.</summary>
    public AppSettings Load()
    {
        try
        {
            // A file containing the JSON literal null deserializes to null, which also falls back
            // to defaults.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Deleted between the Exists check and the read, half-written, not JSON, or folder
            // locked — all "first run" rather than data loss.
            return new AppSettings();
        }
    }

    /// <summary>Writes the settings, creating the folder first.</summary>
    public void Save(AppSettings settings)
    {
        // Creating an existing folder does nothing, so every save can call it without a prior
        // check.
        Directory.CreateDirectory(_directory);
        // The temporary file sits in the same folder so the move below replaces the target rather
        // than copying across volumes.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
        // Atomic replace: a direct write could briefly expose a truncated document to a
        // concurrent reader.
        File.Move(tmp, FilePath, overwrite: true);
    }
}
