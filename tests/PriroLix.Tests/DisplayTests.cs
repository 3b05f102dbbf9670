using PriroLix.Core;

namespace PriroLix.Tests;

public class DisplayTests
{
    private static readonly DateTime Now = DateTime.UtcNow;

    internal static DeviceState Device(string name, int percent, ChargeState charge = ChargeState.Discharging,
        Presence presence = Presence.Online, DeviceKind kind = DeviceKind.Mouse, bool estimated = false) =>
        new("key:" + name, name, kind, new BatteryReading(percent, BatteryLevel.Good, charge, false, estimated), Now, presence);

    [Fact]
    public void A_row_shows_the_level_its_tone_and_what_the_device_is_doing()
    {
        var low = BatteryDisplayPolicy.Describe(Device("MX", 10), Now, Thresholds.Default, "about 5 hours left");
        Assert.Equal(("10%", 0.1, Tone.Critical, false, ChargeMark.None), (low.PercentText, low.Fraction, low.Tone, low.Dimmed, low.Charge));
        Assert.StartsWith("MX · last read ", low.Tooltip);
        Assert.EndsWith(" · about 5 hours left", low.Tooltip);

        var slow = BatteryDisplayPolicy.Describe(Device("MX", 10, ChargeState.ChargingSlow), Now, Thresholds.Default);
        Assert.Equal((Tone.Normal, ChargeMark.Charging), (slow.Tone, slow.Charge));
        Assert.Contains(" · charging · ", slow.Tooltip);

        var full = BatteryDisplayPolicy.Describe(Device("MX", 100, ChargeState.Complete), Now, Thresholds.Default, "soon");
        Assert.Equal(ChargeMark.Full, full.Charge);
        Assert.DoesNotContain("soon", full.Tooltip);

        var asleep = BatteryDisplayPolicy.Describe(Device("MX", 5, ChargeState.Charging, Presence.Asleep, estimated: true), Now, Thresholds.Default, "soon");
        Assert.Equal((Tone.Muted, true, ChargeMark.None), (asleep.Tone, asleep.Dimmed, asleep.Charge));
        Assert.Contains(" · asleep · ", asleep.Tooltip);
        Assert.EndsWith(" · estimated", asleep.Tooltip);

        var unread = BatteryDisplayPolicy.Describe(new DeviceState("k", "K", DeviceKind.Keyboard, null, null, Presence.Missing), Now);
        Assert.Equal(("—", 0.0, Tone.Muted), (unread.PercentText, unread.Fraction, unread.Tone));
        Assert.Equal("K · not connected · not read yet", unread.Tooltip);
    }

    [Theory]
    [InlineData(10, Tone.Critical)]
    [InlineData(11, Tone.Warning)]
    [InlineData(25, Tone.Warning)]
    [InlineData(26, Tone.Normal)]
    [InlineData(120, Tone.Normal)]
    public void Limits_are_inclusive(int percent, Tone tone)
        => Assert.Equal(tone, BatteryDisplayPolicy.Describe(Device("MX", percent), Now).Tone);

    [Fact]
    public void A_reading_from_another_day_shows_its_date()
    {
        var old = Device("MX", 50) with { LastReadUtc = Now.AddDays(-3) };
        Assert.Matches(@"last read \d{1,2} \w{3} \d\d:\d\d", BatteryDisplayPolicy.Describe(old, Now).Tooltip);
    }

    [Fact]
    public void The_tray_shows_the_lowest_device_unless_one_is_followed()
    {
        var mouse = Device("Mouse", 60, ChargeState.Charging);
        var keys = Device("Keys", 20, kind: DeviceKind.Keyboard);
        var gone = new DeviceState("x", "Old", DeviceKind.Headset, null, null, Presence.Missing);
        var summary = TraySummary.Of([mouse, keys, gone], Now, Thresholds.Default, "Title", d => d.Name == "Mouse" ? "full in about an hour" : "about 2 days left");

        Assert.Equal((0.2, Tone.Warning, true, 20, DeviceKind.Keyboard), (summary.Fraction, summary.Tone, summary.Charging, summary.Percent, summary.Kind));
        Assert.Equal("Title\nMouse · 60% · charging, full in about an hour\nKeys · 20% · about 2 days left\nOld · — · not connected", summary.Text);

        var followed = TraySummary.Of([mouse, keys], Now, Thresholds.Default, follow: d => d.Name == "Mouse");
        Assert.Equal((60, Tone.Normal), (followed.Percent, followed.Tone));

        var none = TraySummary.Of([], Now, Thresholds.Default, "Title");
        Assert.Equal((0.0, Tone.Muted, "Title\nNo devices found"), (none.Fraction, none.Tone, none.Text));

        var many = TraySummary.Of(Enumerable.Range(0, 20).Select(i => Device("Device number " + i, 50)).ToList(), Now, Thresholds.Default);
        Assert.Equal(TraySummary.MaxText, many.Text.Length);
        Assert.EndsWith("…", many.Text);
    }

    [Theory]
    [InlineData(0.02, 20, 1)]
    [InlineData(0.5, 20, 10)]
    [InlineData(1.3, 20, 20)]
    [InlineData(0, 20, 0)]
    [InlineData(double.NaN, 20, 0)]
    [InlineData(0.5, 0, 0)]
    public void The_tray_fill_shows_any_charge_and_never_overflows(double fraction, int width, int pixels)
        => Assert.Equal(pixels, TraySummary.FillPixels(fraction, width));

    [Fact]
    public void Tones_other_than_the_normal_one_use_the_programs_own_colours()
    {
        var blue = BarPalette.Resolve("BLUE").Colour;
        Assert.Equal(blue, BarPalette.ToneColour(Tone.Normal, blue));
        Assert.Equal(BarPalette.Grey, BarPalette.ToneColour(Tone.Muted, blue));
        Assert.Equal(BarPalette.Green, BarPalette.Resolve("mauve"));
        Assert.Equal("#4CC38A", BarPalette.Green.Colour.ToString());
    }
}
