/*
 * Stores battery history as JSON in a per-user local app data folder. Loading falls back to an
 * empty history when the file can't be read, and saving writes a temporary file that then replaces
 * the old one.
 */
namespace PriroLix.Core;

public sealed class BatteryHistoryStore
{
    private readonly string _directory;

    public static BatteryHistoryStore Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalvedorBatteryMonitor"));

    public BatteryHistoryStore(string directory)
    {
        _directory = directory;
    }

    private string FilePath => Path.Combine(_directory, "history.json");

    public BatteryHistory Load(DateTime nowUtc)
    {
        try
        {
            // A missing file hands null to FromJson instead of failing.
            var contents = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
            return BatteryHistory.FromJson(contents, nowUtc);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors land here; other exceptions still propagate.
            return new();
        }
    }

    public void Save(BatteryHistory history)
    {
        Directory.CreateDirectory(_directory);
        var temporaryPath = FilePath + ".tmp";
        File.WriteAllText(temporaryPath, history.ToJson());
        // A failed write leaves the earlier history file untouched.
        File.Move(temporaryPath, FilePath, overwrite: true);
    }
}
