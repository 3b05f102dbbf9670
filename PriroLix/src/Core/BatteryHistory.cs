using System.Text.Json;

namespace PriroLix.Core;

/// <summary>
/// Keeps per-device battery readings (the newest falling run, the newest rising run and a
/// readable log) and turns them into time left and time to full estimates. Lives across device polls.
/// </summary>
public sealed class BatteryHistory
{
    public const int MinDrop = 3;
    public const int MinRise = 3;

    /// <summary>Loaded run points older than this are dropped.</summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(60);
    private const int MaxPoints = 200;

    /// <summary>An estimate of time left needs this much observed time in the newest run.</summary>
    public static readonly TimeSpan MinSpan = TimeSpan.FromHours(6);

    /// <summary>A charge has its own, much shorter credibility window: hence the
    /// <see cref="MinChargeSpan"/> rather than reusing the discharge one.</summary>
    public static readonly TimeSpan MinChargeSpan = TimeSpan.FromMinutes(10);

    /// <summary>Beyond this the projection is no longer an estimate.</summary>
    private static readonly TimeSpan MaxEstimate = TimeSpan.FromDays(120);

    /// <summary>An unchanged reading is logged again only after this long.</summary>
    public static readonly TimeSpan LogEvery = TimeSpan.FromMinutes(30);

    /// <summary>Log entries older than this are dropped.</summary>
    public static readonly TimeSpan LogAge = TimeSpan.FromDays(14);

    /// <summary>The newest falling run and the newest rising run of each device.</summary>
    private readonly Dictionary<string, List<Point>> _runs = [];
    private readonly Dictionary<string, List<Point>> _charges = [];

    /// <summary>The readable log of each device, thinned by <see cref="LogEvery"/> and <see cref="LogAge"/>.</summary>
    private readonly Dictionary<string, List<Sample>> _log = [];

    private const int MaxSamples = 3000;

    /// <summary>The last name seen for each device unit.</summary>
    private readonly Dictionary<string, string> _names = [];
    private readonly object _lock = new();

    /// <summary>Records one reading per device and reports whether anything changed.</summary>
    public bool Record(IReadOnlyList<DeviceState> devices)
    {
        var saved = false;
        lock (_lock)
        {
            foreach (var device in devices)
            {
                if (device.Presence != Presence.Online || device.Last is not { } reading) continue;
                if (device.LastReadUtc is not { } t) continue;
                var unit = DeviceUnit.Of(device);
                // A renamed device counts as a change so the new name is saved.
                if (!_names.TryGetValue(unit, out var name) || name != device.Name)
                { _names[unit] = device.Name; saved = true; }
                var rising = reading.Charge is ChargeState.Charging or ChargeState.ChargingSlow;
                // Complete or external power counts as charging for the log and stops the falling
                // run, but only Charging or ChargingSlow extends the rising run.
                var charging = rising || reading.Charge == ChargeState.Complete || reading.ExternalPower;
                saved |= Log(unit, t, reading.Percent, charging);
                // Each reading feeds both runs; the one not active for it is removed, so a device
                // has at most one live direction at a time.
                saved |= Track(_charges, unit, t, reading.Percent, rising, rising: true);
                saved |= Track(_runs, unit, t, reading.Percent, !charging, rising: false);
            }
        }
        return saved;
    }

    /// <summary>
    /// Keeps the newest run of readings in one direction, extending it, starting it anew when
    /// the direction reverses, and dropping it when the run is not active. Reports a change.
    /// </summary>
    private static bool Track(Dictionary<string, List<Point>> runs, string unit, DateTime t, int percent,
        bool active, bool rising)
    {
        runs.TryGetValue(unit, out var run);
        if (!active)
        {
            if (run is null or { Count: < 1 }) return false;
            runs.Remove(unit);
            return true;
        }
        run ??= runs[unit] = [];
        // Readings at or before the newest point are ignored, so a repeated poll with the same
        // read time adds nothing.
        if (run.Count > 0 && t <= run[^1].Utc) return false;
        // A reading against the run's direction starts a new run, so the estimate only ever sees
        // one monotonic stretch; a rise of 1 during discharge wipes the falling run.
        if (run.Count > 0 && (rising ? percent < run[^1].Percent : percent > run[^1].Percent)) run.Clear();
        // A held value keeps only its first and its latest reading, so a plateau does not pile up points.
        if (run.Count >= 2 && percent == run[^1].Percent && run[^2].Percent == percent)
            run[^1] = new Point(t, percent);
        else
            run.Add(new Point(t, percent));
        // Trims from index 1, so the run keeps its first reading and its newest ones; the span and
        // delta in the estimate always start from that first reading.
        if (run.Count > MaxPoints) run.RemoveRange(1, run.Count - MaxPoints);
        return true;
    }

    private bool Log(string unit, DateTime t, int percent, bool charging)
    {
        if (!_log.TryGetValue(unit, out var log)) _log[unit] = log = [];
        if (log.Count > 0)
        {
            var last = log[^1];
            if (t <= last.Utc) return false;
            // An unchanged percent and power state is logged again only after LogEvery, so steady
            // polls do not fill the log.
            if (last.Percent == percent && last.Charging == charging && t - last.Utc < LogEvery) return false;
        }
        log.Add(new Sample(t, percent, charging));
        // FindIndex returns -1 when every entry is older than LogAge; that cannot happen here
        // since the sample just added is at age zero.
        var start = log.FindIndex(s => t - s.Utc <= LogAge);
        if (start > 0) log.RemoveRange(0, start);
        // The count cap applies after the age trim; the oldest entries go first.
        if (log.Count > MaxSamples) log.RemoveRange(0, log.Count - MaxSamples);
        return true;
    }

    /// <summary>Estimated time of charge left, or null when there is not enough to go on.</summary>
    public TimeSpan? Remaining(DeviceState d, DateTime nowUtc) => Estimate(_runs, d, nowUtc, toFull: false);

    /// <summary>Estimated time until the charge completes, or null.</summary>
    public TimeSpan? UntilFull(DeviceState d, DateTime nowUtc) => Estimate(_charges, d, nowUtc, toFull: true);

    private TimeSpan? Estimate(Dictionary<string, List<Point>> runs, DeviceState d, DateTime nowUtc, bool toFull)
    {
        List<Point> run;
        lock (_lock)
        {
            if (!runs.TryGetValue(DeviceUnit.Of(d), out var r) || r.Count < 2) return null;
            // The run is copied under the lock so the arithmetic below runs without it while
            // Record may change the list.
            run = [.. r];
        }
        var first = run[0];
        var last = run[^1];
        var span = last.Utc - first.Utc;
        var delta = toFull ? last.Percent - first.Percent : first.Percent - last.Percent;
        // Too short a span or too small a change makes the slope unreliable; charging uses its own
        // shorter window and MinRise.
        if (span < (toFull ? MinChargeSpan : MinSpan) || delta < (toFull ? MinRise : MinDrop)) return null;
        // Hours per percent over the whole run. Example: 80% to 70% over 12 h gives 1.2 h per
        // percent, so 70% left projects 84 h.
        var perPercent = span.TotalHours / delta;
        var left = (toFull ? 100 - last.Percent : last.Percent) * perPercent;
        // Time already passed since the last reading is taken off. Example: 40% left at 1.5 h per
        // percent is 60 h; read 2 h ago it gives 58 h.
        var until = TimeSpan.FromHours(left) - (nowUtc - last.Utc);
        // A projection already used up, or longer than MaxEstimate, is reported as no estimate
        // rather than clamped.
        return until <= TimeSpan.Zero || until > MaxEstimate ? null : until;
    }

    /// <summary>The phrasing for time left.</summary>
    public static string? Describe(TimeSpan? left)
        => left is not { } t ? null
        : t.TotalHours < 1 ? "less than an hour left"
        : t.TotalHours < 48 ? $"about {Math.Round(t.TotalHours, MidpointRounding.AwayFromZero):0} hours left"
        : $"about {Math.Round(t.TotalDays, MidpointRounding.AwayFromZero):0} days left";

    /// <summary>The phrasing for time until the charge completes, buckets tuned for the shorter horizon.</summary>
    public static string? DescribeFull(TimeSpan? left)
        => left is not { } t ? null
        : t.TotalMinutes < 10 ? "full in a few minutes"
        : t.TotalMinutes < 60 ? $"full in about {Math.Max(10, Math.Round(t.TotalMinutes / 5, MidpointRounding.AwayFromZero) * 5):0} minutes"
        : t.TotalHours < 1.5 ? "full in about an hour"
        : $"full in about {Math.Round(t.TotalHours, MidpointRounding.AwayFromZero):0} hours";

    /// <summary>The readable logged history of one device, from a cut off, oldest first.</summary>
    public IReadOnlyList<Sample> Samples(string unit, DateTime sinceUtc)
    {
        lock (_lock)
            return _log.TryGetValue(unit, out var log) ? [.. log.Where(s => s.Utc >= sinceUtc)] : [];
    }

    /// <summary>Every logged device, by its unit name, keeping the last name seen.</summary>
    public IReadOnlyList<(string Unit, string Name)> Units()
    {
        // Units without a recorded name fall back to the unit itself and sort among the names.
        lock (_lock)
            return [.. _log.Keys.Select(u => (u, name: _names.TryGetValue(u, out var n) ? n : u))
                .OrderBy(x => x.name, StringComparer.CurrentCulture)];
    }

    public string ToJson()
    {
        lock (_lock)
            return JsonSerializer.Serialize(new Saved(1,
                _runs.ToDictionary(p => p.Key, p => p.Value.ToList()),
                _charges.ToDictionary(p => p.Key, p => p.Value.ToList()),
                _log.ToDictionary(p => p.Key, p => p.Value.ToList()),
                new Dictionary<string, string>(_names)));
    }

    public static BatteryHistory FromJson(string? json, DateTime nowUtc)
    {
        var history = new BatteryHistory();
        if (string.IsNullOrWhiteSpace(json)) return history;
        try
        {
            var s = JsonSerializer.Deserialize<Saved>(json);
            // Unreadable JSON, a different Version or no Runs yields an empty history rather than
            // an error.
            if (s?.Runs is null || s.Version != 1) return history;
            Load(s.Runs, history._runs, nowUtc);
            if (s.Charges is not null) Load(s.Charges, history._charges, nowUtc);
            if (s.Log is not null)
                foreach (var (unit, log) in s.Log)
                {
                    // Loaded entries out of range, older than LogAge or in the future relative to
                    // nowUtc are dropped, then sorted so appending keeps oldest first.
                    var clean = log?.Where(s => s is not null && s.Percent is >= 0 and <= 100
                        && nowUtc - s.Utc < LogAge && s.Utc <= nowUtc).OrderBy(s => s.Utc).TakeLast(MaxSamples).ToList();
                    if (clean is { Count: > 0 }) history._log[unit] = clean;
                }
            if (s.Names is not null)
                foreach (var (unit, name) in s.Names)
                    if (!string.IsNullOrEmpty(name)) history._names[unit] = name;
        }
        catch (JsonException) { }
        return history;
    }

    private static void Load(Dictionary<string, List<Point>> from, Dictionary<string, List<Point>> into, DateTime nowUtc)
    {
        foreach (var (unit, run) in from)
        {
            // Same filtering for runs using MaxAge; TakeLast keeps the newest MaxPoints, which can
            // drop a run's first reading and so shorten its span.
            var clean = run?.Where(p => p is not null && p.Percent is >= 0 and <= 100
                && nowUtc - p.Utc < MaxAge && p.Utc <= nowUtc).OrderBy(p => p.Utc).TakeLast(MaxPoints).ToList();
            // A unit whose points were all filtered out gets no run entry, so Track starts it
            // afresh.
            if (clean is { Count: > 0 }) into[unit] = clean;
        }
    }

    public sealed record Point(DateTime Utc, int Percent);

    public sealed record Sample(DateTime Utc, int Percent, bool Charging);

    private sealed record Saved(int Version, Dictionary<string, List<Point>> Runs,
        Dictionary<string, List<Point>>? Charges = null, Dictionary<string, List<Sample>>? Log = null,
        Dictionary<string, string>? Names = null);
}
