namespace PriroLix.Core;

/// <summary>
/// A small diagnostic log under %LOCALAPPDATA%, for the paths that cannot be reproduced from a desk.
/// Never throws (it is called from catch blocks and pollers) and never blocks for disk I/O beyond one
/// short append.
/// </summary>
public static class Log
{
    /// <summary>
    /// One rotation only: the old log.1.txt is overwritten, so at most about twice this much stays
    /// on disk.
    /// </summary>
    private const long MaxBytes = 256 * 1024;          // one rotation to log.1.txt, so the folder stays small for good
    private static readonly object Gate = new();

    /// <summary>%LOCALAPPDATA%\CalvedorBatteryMonitor.</summary>
    public static string LogDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvedorBatteryMonitor");

    /// <summary>
    /// Appends one time-stamped line, rotating the file once it grows past the limit. Every failure is swallowed,
    /// so logging can never break the poller or the windows that call it.
    /// </summary>
    public static void Write(string message)
    {
        // Threads share the file, so rotation and append run under one lock to keep a move from
        // racing an append.
        lock (Gate)
            try
            {
                Directory.CreateDirectory(LogDirectory);
                var path = Path.Combine(LogDirectory, "log.txt");

                // A failed rotation still lets the line be appended, so the file may grow past the
                // limit until a move succeeds.
                try
                {
                    var info = new FileInfo(path);
                    if (info.Exists && info.Length > MaxBytes)
                        File.Move(path, Path.Combine(LogDirectory, "log.1.txt"), overwrite: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }

                // Local time, matching what the user sees on the clock when describing a problem.
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch (Exception)
            {
            }
    }
}
