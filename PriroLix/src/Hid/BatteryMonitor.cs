using PriroLix.Core;
using PriroLix.Hidpp;

namespace PriroLix.Hid;

/// <summary>
/// Keeps one row per HID++ device: what every transport read at the last rescan or poll, and what a device
/// reported by itself since. A device that stops answering keeps its last reading. Events are raised off the
/// UI thread.
/// </summary>
public sealed class BatteryMonitor : IDisposable
{
    private readonly Func<IReadOnlyList<IHidppTransport>> _open;
    private readonly TimeSpan _pollInterval;
    private readonly TimeProvider _time;
    private readonly Action<string> _log;
    // One rescan or poll at a time; _gate guards the rows, which are replaced, never changed in place.
    private readonly SemaphoreSlim _reading = new(1, 1);
    private readonly object _gate = new();
    private IReadOnlyList<IHidppTransport> _transports = [];
    private List<DeviceState> _rows = [];
    private ITimer? _timer;
    private string? _found;
    private volatile bool _disposed;

    /// <summary>The rows changed; raised with <see cref="Snapshot"/>.</summary>
    public event Action<IReadOnlyList<DeviceState>>? DevicesChanged;

    /// <summary>A rescan has finished, changed or not.</summary>
    public event Action? Rescanned;

    /// <summary>Receivers opened at the last rescan; devices reached directly are not counted.</summary>
    public int ReceiverCount { get; private set; }

    /// <param name="time">The clock and timers; null is the system's.</param>
    public BatteryMonitor(Func<IReadOnlyList<IHidppTransport>> open, TimeSpan pollInterval, TimeProvider? time, Action<string> log)
    {
        _open = open;
        _pollInterval = pollInterval;
        _time = time ?? TimeProvider.System;
        _log = log;
    }

    /// <summary>Closes the transports, opens them again and reads every device.</summary>
    public async Task RescanAsync()
    {
        await _reading.WaitAsync();
        try
        {
            if (_disposed) return;
            Close();
            var opened = _open();
            foreach (var transport in opened) transport.DeviceReported += OnReported;
            _transports = opened;
            ReceiverCount = opened.Count(t => t.Kind != ReceiverKind.Direct);
            // Logged when it changes, not at every retry.
            var found = $"{ReceiverCount} receiver(s) and {opened.Count - ReceiverCount} direct device(s) opened";
            if (found != _found) _log(_found = found);
            await ReadAllAsync();
        }
        finally
        {
            _reading.Release();
        }
        Rescanned?.Invoke();
    }

    /// <summary>Reads every device again every poll interval, from now on.</summary>
    public void StartPolling()
    {
        if (_disposed) return;
        _timer ??= _time.CreateTimer(_ => _ = PollAsync(), null, _pollInterval, _pollInterval);
    }

    /// <summary>The rows, with a unit reached on two links listed once.</summary>
    public IReadOnlyList<DeviceState> Snapshot()
    {
        lock (_gate) return DeviceRows.OnePerUnit(_rows);
    }

    private async Task PollAsync()
    {
        await _reading.WaitAsync();
        try
        {
            if (!_disposed) await ReadAllAsync();
        }
        finally
        {
            _reading.Release();
        }
    }

    /// <summary>Every transport at once, so a device that does not answer holds up only its own receiver.</summary>
    private async Task ReadAllAsync()
    {
        var read = await Task.WhenAll(_transports.Select(t => Task.Run(t.ReadDevices)));
        var now = _time.GetUtcNow().UtcDateTime;
        bool changed;
        lock (_gate)
        {
            var rows = new List<DeviceState>();
            // A unit paired to two receivers answers on one of them.
            foreach (var same in read.SelectMany(r => r).GroupBy(d => d.Key))
            {
                var device = same.FirstOrDefault(d => d.Last is not null) ?? same.First();
                rows.Add(Update(_rows.Find(r => r.Key == device.Key), device, now));
            }
            // A device no transport reaches any more is gone, with what was last read of it.
            rows.AddRange(_rows.Where(old => !rows.Exists(r => r.Key == old.Key))
                .Select(old => old with { Presence = Presence.Missing }));
            changed = !rows.SequenceEqual(_rows);
            _rows = rows;
        }
        if (changed) DevicesChanged?.Invoke(Snapshot());
    }

    private void OnReported(DeviceState reported)
    {
        lock (_gate)
        {
            int i = _rows.FindIndex(r => r.Key == reported.Key);
            // A device not read yet gets its row from the read that is under way.
            if (i < 0) return;
            var row = Update(_rows[i], reported, _time.GetUtcNow().UtcDateTime);
            if (row == _rows[i]) return;
            _rows = [.. _rows];
            _rows[i] = row;
        }
        DevicesChanged?.Invoke(Snapshot());
    }

    /// <summary>A report without a reading keeps the last reading and the time it was taken.</summary>
    private static DeviceState Update(DeviceState? old, DeviceState now, DateTime nowUtc) =>
        now.Last is null
            ? now with { Last = old?.Last, LastReadUtc = old?.LastReadUtc }
            : now with { LastReadUtc = nowUtc };

    private void Close()
    {
        foreach (var transport in _transports)
        {
            transport.DeviceReported -= OnReported;
            transport.Dispose();
        }
        _transports = [];
    }

    public void Dispose()
    {
        _disposed = true;
        _timer?.Dispose();
        Close();
    }
}
