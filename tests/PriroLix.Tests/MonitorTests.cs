using System.Diagnostics;
using Microsoft.Extensions.Time.Testing;
using PriroLix.Core;
using PriroLix.Hid;
using PriroLix.Hidpp;
using PriroLix.Stubs;
using Device = PriroLix.Stubs.StandInReceiver.Device;

namespace PriroLix.Tests;

public sealed class MonitorTests : IDisposable
{
    /// <summary>
    /// Tests advance the fake clock by exactly this interval to trigger one poll.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A fixed start time lets LastReadUtc be compared exactly with _time.GetUtcNow().
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.Zero));
    private readonly List<string> _log = [];
    /// <summary>
    /// Counts every channel the factory opens, which shows that each rescan reopens all receivers.
    /// </summary>
    private readonly List<StandInReceiver> _opened = [];
    private BatteryMonitor? _monitor;

    /// <summary>
    /// Only the monitor most recently built by Monitor is disposed.
    /// </summary>
    public void Dispose() => _monitor?.Dispose();

    /// <summary>A monitor over stand-ins opened afresh at every rescan, as MainWindow.OpenTransports opens receivers.</summary>
    private BatteryMonitor Monitor(params (ReceiverKind Kind, Device?[] Devices)[] receivers)
    {
        // The factory is run anew at each rescan, so every receiver gets a new StandInReceiver
        // over the same Device objects, and tests can change a device between scans.
        _monitor = new BatteryMonitor(() => receivers.Select(r =>
        {
            var channel = new StandInReceiver(r.Kind, r.Devices);
            // The lock keeps adds to _opened consistent if the factory runs while the test thread
            // reads the list.
            lock (_opened) _opened.Add(channel);
            return new BoltReceiver(channel, r.Kind, r.Kind + " stand-in", Log, 300);
        }).ToList(), Poll, _time, Log);
        return _monitor;
    }

    private void Log(string line)
    {
        lock (_log) _log.Add(line);
    }

    private static DeviceState Row(BatteryMonitor monitor, string name) => monitor.Snapshot().Single(d => d.Name == name);

    /// <summary>Waits for the monitor to say its rows changed, after <paramref name="cause"/>.</summary>
    private static IReadOnlyList<DeviceState> Changed(BatteryMonitor monitor, Action cause)
    {
        // Continuations run asynchronously so that TrySetResult does not run the waiting test code
        // inline on the thread raising the event.
        var changed = new TaskCompletionSource<IReadOnlyList<DeviceState>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps the first rows if the event fires more than once before the handler
        // is removed.
        Action<IReadOnlyList<DeviceState>> handler = rows => changed.TrySetResult(rows);
        monitor.DevicesChanged += handler;
        cause();
        // The five-second bound turns a missing event into a failure instead of a hang.
        Assert.True(changed.Task.Wait(TimeSpan.FromSeconds(5)), "DevicesChanged was not raised");
        monitor.DevicesChanged -= handler;
        return changed.Task.Result;
    }

    [Fact]
    public async Task Devices_on_every_kind_of_receiver_and_on_their_own_are_read()
    {
        var mouse = new Device { Name = "MX Master 3S", Type = 2, Wpid = 0xB034, Serial = 0x12345678, Percent = 80, Level = BatteryLevel.Good };
        var keys = new Device { Name = "MX Keys S", Type = 1, Wpid = 0xB378, Serial = 0xCAFE0001, Percent = 30, Charge = ChargeState.Charging, ExternalPower = true };
        var trackball = new Device { Name = "M570", Type = 8, Wpid = 0x1028, Serial = 7, Percent = 9, Level = BatteryLevel.Critical };
        var headset = new Device { Name = "G435", Type = 0x0D, Wpid = 0x0AC3, Percent = 60, Charge = ChargeState.ChargingSlow };
        var cable = new Device { Name = "G502 X", Type = 2, Wpid = 0x4099, Serial = 0xAB, Percent = 100, Charge = ChargeState.Complete };
        // The null Bolt slot is an empty pairing slot and yields no row, so five devices give five
        // rows. ReceiverCount is 3 although four entries are opened, so the Direct one is not
        // counted.
        var monitor = Monitor((ReceiverKind.Bolt, [mouse, null, keys]), (ReceiverKind.Unifying, [trackball]),
            (ReceiverKind.Lightspeed, [headset]), (ReceiverKind.Direct, [cable]));
        var rescanned = false;
        monitor.Rescanned += () => rescanned = true;

        // The rescan runs inside the cause, so DevicesChanged is raised while Changed is
        // subscribed.
        var rows = Changed(monitor, () => monitor.RescanAsync().Wait());

        Assert.True(rescanned);
        Assert.Equal(3, monitor.ReceiverCount);
        Assert.Equal(["MX Master 3S", "MX Keys S", "M570", "G435", "G502 X"], rows.Select(d => d.Name));
        Assert.All(rows, d => Assert.Equal((Presence.Online, _time.GetUtcNow().UtcDateTime), (d.Presence, d.LastReadUtc!.Value)));
        // The key is kind, wpid as four hex digits and serial as eight: Bolt:B034:12345678 here,
        // and below serial 0xAB becomes Direct:4099:000000AB.
        Assert.Equal(new DeviceState("Bolt:B034:12345678", "MX Master 3S", DeviceKind.Mouse,
            new BatteryReading(80, BatteryLevel.Good, ChargeState.Discharging, false), _time.GetUtcNow().UtcDateTime,
            Presence.Online, 0xB034, 0x12345678), rows[0]);
        Assert.Equal((DeviceKind.Keyboard, 30, ChargeState.Charging, true), (rows[1].Kind, rows[1].Last!.Percent, rows[1].Last!.Charge, rows[1].Last!.ExternalPower));
        Assert.Equal((DeviceKind.Mouse, (ushort)0x1028, 7u, BatteryLevel.Critical), (rows[2].Kind, rows[2].Wpid, rows[2].Serial, rows[2].Last!.Level));
        Assert.Equal((DeviceKind.Headset, ChargeState.ChargingSlow), (rows[3].Kind, rows[3].Last!.Charge));
        Assert.Equal(("Direct:4099:000000AB", true, DeviceKind.Mouse, (ushort)0x4099, ChargeState.Complete),
            (rows[4].Key, rows[4].Direct, rows[4].Kind, rows[4].Wpid, rows[4].Last!.Charge));

        // The keys stay the same at the next rescan, which opens the receivers again.
        var before = monitor.Snapshot().Select(d => d.Key).ToList();
        await monitor.RescanAsync();
        Assert.Equal(before, monitor.Snapshot().Select(d => d.Key));
        // Four entries are opened on each of two rescans, giving 8 channels.
        Assert.Equal(8, _opened.Count);
    }

    [Fact]
    public void A_device_whose_link_goes_down_is_asleep_with_its_last_reading_and_one_unpaired_is_missing()
    {
        var mouse = new Device { Name = "Mouse", Wpid = 0x4082, Serial = 1, Percent = 70 };
        var keys = new Device { Name = "Keys", Type = 1, Wpid = 0x4075, Serial = 2, Percent = 40 };
        var slots = new Device?[] { mouse, keys };
        var monitor = Monitor((ReceiverKind.Unifying, slots));
        monitor.RescanAsync().Wait();
        var read = Row(monitor, "Mouse");
        monitor.StartPolling();

        // With the link down the new percent is not read. The row keeps its earlier reading and
        // only Presence changes to Asleep.
        mouse.LinkUp = false;
        mouse.Percent = 10;
        // After StartPolling, advancing the clock by one interval runs one poll.
        Changed(monitor, () => _time.Advance(Poll));
        Assert.Equal(read with { Presence = Presence.Asleep }, Row(monitor, "Mouse"));

        // Emptying the slot unpairs Keys. Its row stays, marked Missing, with the last reading of
        // 40.
        slots[1] = null;
        monitor.RescanAsync().Wait();
        var gone = Row(monitor, "Keys");
        Assert.Equal((Presence.Missing, 40), (gone.Presence, gone.Last!.Percent));
    }

    [Fact]
    public void What_a_receiver_or_a_device_pushes_changes_its_row_at_once()
    {
        var mouse = new Device { Name = "Mouse", Wpid = 0x4082, Serial = 1, Percent = 70 };
        var monitor = Monitor((ReceiverKind.Bolt, [mouse]));
        monitor.RescanAsync().Wait();
        // Only one channel exists after a single rescan over one receiver.
        var receiver = _opened.Single();

        mouse.LinkUp = false;
        // Device index 1 addresses the first slot, which holds the mouse.
        Assert.Equal(Presence.Asleep, Changed(monitor, () => receiver.PushConnection(1)).Single().Presence);
        Assert.Equal(70, Row(monitor, "Mouse").Last!.Percent);

        // A link coming up brings a new reading too.
        mouse.LinkUp = true;
        mouse.Percent = 65;
        receiver.PushConnection(1);
        // The row is polled here rather than awaited through Changed, because the new reading
        // arrives after the connection push is handled.
        Assert.True(SpinWait.SpinUntil(() => Row(monitor, "Mouse").Last!.Percent == 65, TimeSpan.FromSeconds(5)));
        Assert.Equal(Presence.Online, Row(monitor, "Mouse").Presence);

        mouse.Percent = 64;
        mouse.Charge = ChargeState.Charging;
        var rows = Changed(monitor, () => receiver.PushBattery(1));
        Assert.Equal((64, ChargeState.Charging), (rows[0].Last!.Percent, rows[0].Last!.Charge));
    }

    [Fact]
    public void A_device_without_unified_battery_is_read_through_the_older_features()
    {
        var status = new Device { Name = "Status", Wpid = 0x1001, Serial = 1, BatteryFeature = 0x1000, Percent = 90, Charge = ChargeState.Complete };
        var voltage = new Device { Name = "Voltage", Wpid = 0x1002, Serial = 2, BatteryFeature = 0x1001, Millivolts = 3850, ExternalPower = true };
        var none = new Device { Name = "None", Wpid = 0x1003, Serial = 3, BatteryFeature = 0 };
        var monitor = Monitor((ReceiverKind.Unifying, [status, voltage, none]));
        monitor.RescanAsync().Wait();

        Assert.Equal(new BatteryReading(90, BatteryLevel.Good, ChargeState.Complete, true), Row(monitor, "Status").Last);
        // 3850 mV maps to 60 percent through PercentOf, flagged as estimated. External power
        // reports Charging.
        Assert.Equal(new BatteryReading(60, BatteryLevel.Good, ChargeState.Charging, true, Estimated: true), Row(monitor, "Voltage").Last);
        // It answers, so it is here, but has no battery to read.
        Assert.Equal((null, Presence.Online), (Row(monitor, "None").Last, Row(monitor, "None").Presence));
    }

    [Fact]
    public void A_device_that_never_answers_times_out_without_holding_up_the_others()
    {
        // A silent device never replies, so every request to it must time out.
        var silent = new Device { Name = "Silent", Wpid = 0x4001, Serial = 1, Silent = true };
        var mouse = new Device { Name = "Mouse", Wpid = 0x4002, Serial = 2, Percent = 55 };
        var keys = new Device { Name = "Keys", Wpid = 0x4003, Serial = 3, Percent = 45 };
        var monitor = Monitor((ReceiverKind.Bolt, [silent, mouse]), (ReceiverKind.Unifying, [keys]));

        var clock = Stopwatch.StartNew();
        monitor.RescanAsync().Wait();

        // At least 250 ms shows the silent device was waited on. At most 1500 ms shows the other
        // devices and receivers were not queued behind its timeouts.
        Assert.InRange(clock.ElapsedMilliseconds, 250, 1500);
        Assert.Equal((Presence.Asleep, null), (Row(monitor, "Silent").Presence, Row(monitor, "Silent").Last));
        Assert.Equal(55, Row(monitor, "Mouse").Last!.Percent);
        Assert.Equal(45, Row(monitor, "Keys").Last!.Percent);
    }

    /// <summary>
    /// The request is index 0x02, feature 0x05, function 0x1A. A report echoing all three is a
    /// Reply. The two error forms carry them shifted one byte later. A different index or function
    /// byte gives None.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0x11, 0x02, 0x05, 0x1A, 9, 9, 9 }, MatchKind.Reply)]
    [InlineData(new byte[] { 0x10, 0x02, 0x8F, 0x05, 0x1A, 0x09, 0 }, MatchKind.Error10)]
    [InlineData(new byte[] { 0x11, 0x02, 0xFF, 0x05, 0x1A, 0x07, 0 }, MatchKind.Error20)]
    [InlineData(new byte[] { 0x11, 0x03, 0x05, 0x1A, 9, 9, 9 }, MatchKind.None)]
    [InlineData(new byte[] { 0x11, 0x02, 0x05, 0x00, 9, 9, 9 }, MatchKind.None)]
    public void A_report_answers_a_request_by_its_index_feature_and_function(byte[] report, MatchKind kind)
        => Assert.Equal(kind, BoltReceiver.Match([0x11, 0x02, 0x05, 0x1A, 0, 0, 0], report, 3));

    /// <summary>
    /// 4200 mV gives 100 and 3850 gives 60. Anything at or below 3500 gives 0, so lower voltages
    /// are clamped rather than negative.
    /// </summary>
    [Theory]
    [InlineData(4200, 100)]
    [InlineData(3850, 60)]
    [InlineData(3500, 0)]
    [InlineData(3000, 0)]
    public void Millivolts_are_turned_into_an_estimated_percent(int millivolts, int percent)
        => Assert.Equal(percent, BoltReceiver.PercentOf(millivolts));
}
