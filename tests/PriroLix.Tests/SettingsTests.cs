/*
 * These tests cover how settings are stored and how AppSettings applies them. SettingsStore loads
 * and saves settings.json in a directory; here that directory is a fresh temporary one per test.
 * Loading keeps every well-typed value and drops the rest to defaults. Names, limits and hidden
 * flags are stored by device unit rather than by device key, so one model reached two ways shares
 * them. Thresholds.From checks each limit and the pair's order.
 */
using PriroLix.Core;

namespace PriroLix.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty directory;
    /// Dispose deletes it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "prirolix-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// A mouse reached through a receiver, under key "rx:1" with WPID 0x4082.
    /// </summary>
    private static readonly DeviceState Mouse = new("rx:1", "MX Master", DeviceKind.Mouse,
        new BatteryReading(50, BatteryLevel.Good, ChargeState.Discharging, false), DateTime.UtcNow, Presence.Online, Wpid: 0x4082);

    private void WriteFile(string json)
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "settings.json"), json);
    }

    [Fact]
    public void Choices_survive_a_save_and_a_new_load()
    {
        var store = new SettingsStore(_dir);
        var settings = store.Load();
        // With no file yet, Load returns the defaults, in which AlwaysOnTop is on.
        Assert.True(settings.AlwaysOnTop);
        settings.X = 10; settings.Y = -20; settings.OpacityPercent = 80; settings.BarColour = "blue";
        settings.TrayStyle = "percent"; settings.ReminderHours = 4; settings.UnplugAtPercent = 80;
        var unit = DeviceUnit.Of(Mouse);
        // The surrounding spaces are trimmed before saving, so "Office mouse" comes back.
        settings.SetName(unit, "  Office mouse ");
        settings.SetLimits(unit, Mouse.Name, new Thresholds(40, 15));
        settings.Hide(Mouse);
        // Hiding the same device twice leaves one entry.
        settings.Hide(Mouse);
        store.Save(settings);

        var back = store.Load();
        Assert.Equal((10, -20), (back.X, back.Y));
        Assert.Equal(80, back.EffectiveOpacityPercent);
        Assert.Equal("blue", back.EffectiveBarColour.Key);
        Assert.True(back.TrayShowsPercent);
        Assert.Equal(TimeSpan.FromHours(4), back.ReminderInterval);
        Assert.Equal(80, back.EffectiveUnplugAt);
        Assert.Equal("Office mouse", back.Named(Mouse).Name);
        Assert.Equal(new Thresholds(40, 15), back.LimitsFor(Mouse));
        // The hidden entry records the unit, not the key "rx:1", so the same device seen another
        // way is hidden too.
        Assert.Equal("2:4082", Assert.Single(back.Hidden).Unit);
        Assert.True(back.IsHidden(Mouse));
    }

    [Fact]
    public void A_wrong_typed_value_is_dropped_and_the_rest_kept()
    {
        // X is a string, Theme is a number, opacity is a fraction and HiddenDevices is an object,
        // so each of these is dropped. The limit entry with a string Warning is dropped whole, and
        // the name that is only spaces is dropped.
        WriteFile("""
            {"X":"left","Y":5,"Theme":7,"AlwaysOnTop":false,"OpacityPercent":3.5,"HiddenDevices":{"a":1},
             "DeviceLimits":[{"Unit":"2:4082","Warning":"x","Critical":5},{"Unit":"2:4083","Warning":30,"Critical":10}],
             "DeviceNames":[{"Unit":"u","Name":"   "},{"Unit":"v","Name":" Desk "}]}
            """);
        var settings = new SettingsStore(_dir).Load();
        Assert.Null(settings.X);
        Assert.Equal(5, settings.Y);
        Assert.Equal("system", settings.EffectiveTheme);
        Assert.False(settings.AlwaysOnTop);
        Assert.Equal(100, settings.EffectiveOpacityPercent);
        Assert.Empty(settings.Hidden);
        var limit = Assert.Single(settings.DeviceLimits);
        // A stored limit without a Name takes its unit as the name.
        Assert.Equal(("2:4083", "2:4083"), (limit.Unit, limit.Name));
        Assert.Equal("Desk", Assert.Single(settings.DeviceNames).Name);
    }

    [Theory]
    [InlineData("{\"X\": 1,")]
    [InlineData("null")]
    [InlineData("[1,2]")]
    public void A_broken_file_reads_as_the_defaults(string json)
    {
        // A truncated object, a JSON null and an array all load as the defaults rather than
        // failing.
        WriteFile(json);
        var settings = new SettingsStore(_dir).Load();
        Assert.Null(settings.X);
        Assert.True(settings.LowBatteryNotification);
    }

    [Fact]
    public void Defaults_put_back_every_choice_but_place_names_and_hidden_devices()
    {
        var settings = new AppSettings
        {
            X = 3, Y = 4, WindowHidden = true, AlwaysOnTop = false, OpacityPercent = 70, WarningPercent = 50,
            CriticalPercent = 20, FullChargeNotification = false, HideInFullScreen = false, OtherBluetoothDevices = false,
            TrayStyle = "device", TrayPerDevice = true, TrayClick = "list", Theme = "dark", ReminderHours = 1,
        };
        var unit = DeviceUnit.Of(Mouse);
        settings.SetLimits(unit, "MX", new Thresholds(60, 30));
        settings.SetName(unit, "Mine");
        settings.Hide(Mouse);

        // ResetChoices restores every choice to its default but keeps the window's place, its
        // hidden state, the names and the hidden devices.
        settings.ResetChoices();

        Assert.True(settings.AlwaysOnTop && settings.FullChargeNotification && settings.HideInFullScreen && settings.OtherBluetoothDevices);
        Assert.Equal(100, settings.EffectiveOpacityPercent);
        Assert.Equal(Thresholds.Default, settings.LimitsFor(Mouse));
        Assert.False(settings.TrayShowsDevice || settings.TrayPerDevice || settings.TrayClickShowsList);
        Assert.Equal("system", settings.EffectiveTheme);
        // After a reset no reminder interval is set.
        Assert.Null(settings.ReminderInterval);
        Assert.Equal((3, 4, true), (settings.X, settings.Y, settings.WindowHidden));
        Assert.Equal("Mine", settings.NameFor(Mouse));
        Assert.True(settings.IsHidden(Mouse));
    }

    [Fact]
    public void Names_limits_and_hiding_go_by_unit_and_can_be_taken_back()
    {
        var settings = new AppSettings();
        var unit = DeviceUnit.Of(Mouse);
        // The same model on the cable has another key but the same unit.
        var cable = Mouse with { Key = "direct:1", Direct = true };
        settings.SetName(unit, "Mine");
        settings.SetLimits(unit, "MX", new Thresholds(60, 30));
        settings.Hide(Mouse);
        Assert.Equal("Mine", settings.Named(cable).Name);
        Assert.Equal(60, settings.LimitsFor(cable).Warning);
        Assert.True(settings.IsHidden(cable));

        // A blank name removes the name, so Named gives back the very same device instance.
        settings.SetName(unit, " ");
        // Null limits remove the device's own limits.
        settings.SetLimits(unit, "MX", null);
        settings.Unhide(unit);
        Assert.Same(Mouse, settings.Named(Mouse));
        Assert.False(settings.HasOwnLimits(unit));
        Assert.False(settings.IsHidden(Mouse));
        // A device without a WPID is its own unit.
        Assert.Equal("key:bt:1", DeviceUnit.Of(Mouse with { Key = "bt:1", Wpid = 0 }));
    }

    [Theory]
    [InlineData(30, 10, 30, 10)]
    [InlineData(100, 10, 25, 10)]
    [InlineData(null, 0, 25, 10)]
    [InlineData(10, 10, 25, 10)]
    [InlineData(5, 20, 25, 10)]
    [InlineData(2, 1, 2, 1)]
    public void Limits_fall_back_per_value_and_whole_when_out_of_order(int? warning, int? critical, int w, int c)
        => Assert.Equal(new Thresholds(w, c), Thresholds.From(warning, critical));
}
