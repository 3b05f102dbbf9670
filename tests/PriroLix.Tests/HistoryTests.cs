using PriroLix.Core;

namespace PriroLix.Tests;

public sealed class HistoryTests : IDisposable
{
    private static readonly DateTime Start = new(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "prirolix-history-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    private static DeviceState Mouse(int percent, DateTime at, ChargeState charge = ChargeState.Discharging,
        Presence presence = Presence.Online, string name = "MX") =>
        new("rx:1", name, DeviceKind.Mouse, new BatteryReading(percent, BatteryLevel.Good, charge, false), at, presence, Wpid: 0x4082);

    [Fact]
    public void Readings_make_a_time_left_estimate_that_survives_a_save_and_load()
    {
        var history = new BatteryHistory();
        Assert.True(history.Record([Mouse(80, Start)]));
        Assert.False(history.Record([Mouse(80, Start)]));
        history.Record([Mouse(75, Start.AddHours(6))]);
        history.Record([Mouse(70, Start.AddHours(12), name: "Office mouse")]);

        // 10% in 12 hours: 70% lasts 84 hours, two of which have passed since the last reading.
        var now = Start.AddHours(14);
        var left = history.Remaining(Mouse(70, now), now);
        Assert.Equal(TimeSpan.FromHours(82), left);
        Assert.Equal("about 3 days left", BatteryHistory.Describe(left));

        var store = new BatteryHistoryStore(_dir);
        store.Save(history);
        var loaded = store.Load(now);
        Assert.Equal(left, loaded.Remaining(Mouse(70, now), now));
        Assert.Equal([80, 75, 70], loaded.Samples("2:4082", Start).Select(s => s.Percent));
        Assert.Equal(("2:4082", "Office mouse"), Assert.Single(loaded.Units()));
    }

    [Fact]
    public void A_charge_makes_a_time_to_full_estimate()
    {
        var history = new BatteryHistory();
        history.Record([Mouse(40, Start, ChargeState.Charging)]);
        history.Record([Mouse(50, Start.AddMinutes(30), ChargeState.ChargingSlow)]);
        // 10% in half an hour: 50% more takes two and a half hours.
        var full = history.UntilFull(Mouse(50, Start), Start.AddMinutes(30));
        Assert.Equal(TimeSpan.FromHours(2.5), full);
        Assert.Equal("full in about 3 hours", BatteryHistory.DescribeFull(full));
        // Charging ended the falling run.
        Assert.Null(history.Remaining(Mouse(50, Start), Start.AddMinutes(30)));
    }

    [Fact]
    public void No_estimate_without_enough_time_or_change_or_across_a_reversal()
    {
        var history = new BatteryHistory();
        history.Record([Mouse(80, Start)]);
        history.Record([Mouse(70, Start.AddHours(5))]);
        Assert.Null(history.Remaining(Mouse(70, Start), Start.AddHours(5)));
        history.Record([Mouse(78, Start.AddHours(13))]);
        Assert.Null(history.Remaining(Mouse(78, Start), Start.AddHours(13)));
        history.Record([Mouse(76, Start.AddHours(20))]);
        Assert.Null(history.Remaining(Mouse(76, Start), Start.AddHours(20)));
        // A reading left unread for longer than the projection gives no estimate either.
        history.Record([Mouse(70, Start.AddHours(30))]);
        Assert.NotNull(history.Remaining(Mouse(70, Start), Start.AddHours(30)));
        Assert.Null(history.Remaining(Mouse(70, Start), Start.AddDays(60)));
        // Devices that are not online are not recorded.
        Assert.False(history.Record([Mouse(10, Start.AddHours(31), presence: Presence.Asleep)]));
    }

    [Theory]
    [InlineData(0.5, "less than an hour left")]
    [InlineData(47.4, "about 47 hours left")]
    [InlineData(60, "about 3 days left")]
    public void Time_left_is_worded_by_size(double hours, string words)
        => Assert.Equal(words, BatteryHistory.Describe(TimeSpan.FromHours(hours)));

    [Theory]
    [InlineData(7, "full in a few minutes")]
    [InlineData(11, "full in about 10 minutes")]
    [InlineData(23, "full in about 25 minutes")]
    [InlineData(70, "full in about an hour")]
    [InlineData(150, "full in about 3 hours")]
    public void Time_to_full_is_worded_by_size(double minutes, string words)
        => Assert.Equal(words, BatteryHistory.DescribeFull(TimeSpan.FromMinutes(minutes)));

    [Fact]
    public void The_log_keeps_a_steady_level_once_in_half_an_hour_and_drops_what_is_too_old()
    {
        var history = new BatteryHistory();
        history.Record([Mouse(60, Start)]);
        history.Record([Mouse(60, Start.AddMinutes(10))]);
        history.Record([Mouse(60, Start.AddMinutes(30))]);
        history.Record([Mouse(60, Start.AddMinutes(35), ChargeState.Complete)]);
        Assert.Equal([Start, Start.AddMinutes(30), Start.AddMinutes(35)], history.Samples("2:4082", Start).Select(s => s.Utc));

        var loaded = BatteryHistory.FromJson(history.ToJson(), Start.AddDays(15));
        Assert.Empty(loaded.Samples("2:4082", DateTime.MinValue));
        Assert.Empty(BatteryHistory.FromJson("{not json", Start).Units());
        Assert.Empty(BatteryHistory.FromJson("""{"Version":2,"Runs":{}}""", Start).Units());
    }
}
