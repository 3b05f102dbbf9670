/*
 * Each of the four notifiers keeps state between calls. Its Due method takes the latest device
 * snapshot and returns only the devices to announce now. The tests therefore call Due in sequence,
 * and each assertion depends on what earlier calls left behind. LowBatteryNotifier also takes a
 * time, fixed or per-device thresholds and an optional repeat interval. ConnectionNotifier takes a
 * time. ChargeLimitNotifier takes the unplug percentage. The Device helper comes from DisplayTests
 * through the static using.
 */
using PriroLix.Core;
using static PriroLix.Tests.DisplayTests;

namespace PriroLix.Tests;

public class NotifierTests
{
    /// <summary>
    /// Every time in the low battery tests is an offset from this one instant, so whether two calls
    /// fall on the same day is fixed by the offsets alone.
    /// </summary>
    private static readonly DateTime Morning = new(2026, 3, 2, 9, 0, 0);

    [Fact]
    public void A_low_battery_is_announced_once_a_day_then_once_more_at_five_percent()
    {
        var notifier = new LowBatteryNotifier();
        var limits = Thresholds.Default;
        // At 11 percent nothing is due but at 10 percent one call is, so with the default
        // thresholds the first call fires at 10 and the limit is inclusive.
        Assert.Empty(notifier.Due([Device("MX", 11)], Morning, limits));
        Assert.Single(notifier.Due([Device("MX", 10)], Morning, limits));
        // Lower but on the same day, so the daily call has been used and nothing is said.
        Assert.Empty(notifier.Due([Device("MX", 8)], Morning.AddHours(3), limits));
        // Reaching 5 percent earns the one extra call of the day.
        Assert.Single(notifier.Due([Device("MX", 5)], Morning.AddHours(4), limits));
        // Both calls are spent, so 4 percent stays silent for the rest of the day.
        Assert.Empty(notifier.Due([Device("MX", 4)], Morning.AddHours(5), limits));
        // A new day re-arms the daily call even though the level has not changed.
        Assert.Single(notifier.Due([Device("MX", 4)], Morning.AddDays(1), limits));
        // Charging says nothing, and re-arms the five percent call but not the daily one.
        Assert.Empty(notifier.Due([Device("MX", 4, ChargeState.ChargingSlow)], Morning.AddDays(1).AddHours(1), limits));
        // The charging reading re-armed the five percent call, so 3 percent is announced again on
        // a day whose daily call is already spent.
        Assert.Single(notifier.Due([Device("MX", 3)], Morning.AddDays(1).AddHours(2), limits));
        // Asleep devices are left alone.
        Assert.Empty(notifier.Due([Device("K", 3, presence: Presence.Asleep)], Morning, limits));
    }

    [Fact]
    public void Reminders_follow_the_chosen_interval_and_each_devices_own_limits()
    {
        var notifier = new LowBatteryNotifier();
        // Limits are chosen per device: K uses 50 and 40, every other device uses the defaults.
        Func<DeviceState, Thresholds> limits = d => d.Name == "K" ? new Thresholds(50, 40) : Thresholds.Default;
        var repeat = TimeSpan.FromHours(1);
        // At 30 percent only K is below its own limits, so only K is returned.
        Assert.Equal(["K"], notifier.Due([Device("MX", 30), Device("K", 30)], Morning, limits, repeat).Select(d => d.Name));
        // One minute short of the repeat interval nothing is repeated.
        Assert.Empty(notifier.Due([Device("K", 30)], Morning.AddMinutes(59), limits, repeat));
        // At exactly the interval the reminder is due, so the boundary is inclusive.
        Assert.Single(notifier.Due([Device("K", 30)], Morning.AddHours(1), limits, repeat));
    }

    [Fact]
    public void Full_charge_is_announced_when_a_charge_seen_here_completes()
    {
        var notifier = new FullChargeNotifier();
        // The first Complete comes before any charging was seen here, so it is not announced.
        Assert.Empty(notifier.Due([Device("MX", 100, ChargeState.Complete)]));
        Assert.Empty(notifier.Due([Device("MX", 90, ChargeState.ChargingSlow)]));
        // An asleep charging reading neither announces anything nor breaks the session started by
        // the reading before it.
        Assert.Empty(notifier.Due([Device("MX", 90, ChargeState.Charging, Presence.Asleep)]));
        // A Complete after a charge seen here is announced once.
        Assert.Single(notifier.Due([Device("MX", 100, ChargeState.Complete)]));
        // The same Complete again is not repeated.
        Assert.Empty(notifier.Due([Device("MX", 100, ChargeState.Complete)]));
        // An error ends the session.
        notifier.Due([Device("MX", 90, ChargeState.Charging)]);
        // Charging followed by Error closes the session, so the next Complete has nothing to
        // announce.
        notifier.Due([Device("MX", 90, ChargeState.Error)]);
        Assert.Empty(notifier.Due([Device("MX", 100, ChargeState.Complete)]));
    }

    [Fact]
    public void A_device_is_announced_gone_after_the_grace_and_back_when_it_answers()
    {
        var notifier = new ConnectionNotifier();
        // This test uses a UTC start, unlike Morning; every step below is an offset of it.
        var start = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);
        // The first call sets the baseline and announces nothing, including a device that is
        // already asleep.
        Assert.Empty(notifier.Due([Device("MX", 50), Device("Asleep at start", 50, presence: Presence.Asleep)], start));
        Assert.Empty(notifier.Due([Device("MX", 50, presence: Presence.Asleep)], start.AddMinutes(1)));
        // At 2 minutes 59 seconds of not answering the device is still within its grace, so asleep
        // is not yet gone.
        Assert.Empty(notifier.Due([Device("MX", 50, presence: Presence.Asleep)], start.AddMinutes(2).AddSeconds(59)));
        // At three minutes the device is reported gone with Connected false; Asleep and Missing
        // both count as not answering.
        var gone = Assert.Single(notifier.Due([Device("MX", 50, presence: Presence.Missing)], start.AddMinutes(3)));
        Assert.False(gone.Connected);
        // Being gone is announced once, not on every later call.
        Assert.Empty(notifier.Due([Device("MX", 50, presence: Presence.Missing)], start.AddMinutes(9)));
        // Answering again after being announced gone gives one entry with Connected true.
        var back = Assert.Single(notifier.Due([Device("MX", 50)], start.AddMinutes(10)));
        Assert.True(back.Connected);
        // A device asleep since the start is not announced when it wakes.
        Assert.Empty(notifier.Due([Device("Asleep at start", 50)], start.AddMinutes(11)));
        // Back within the grace: nothing either way.
        Assert.Empty(notifier.Due([Device("MX", 50, presence: Presence.Asleep)], start.AddMinutes(12)));
        // The device slept for only one minute, never passed the grace, and so has no return to
        // announce.
        Assert.Empty(notifier.Due([Device("MX", 50)], start.AddMinutes(13)));
    }

    [Fact]
    public void The_unplug_level_is_announced_once_a_charging_session()
    {
        var notifier = new ChargeLimitNotifier();
        // 79 is below the unplug level of 80.
        Assert.Empty(notifier.Due([Device("MX", 79, ChargeState.Charging)], 80));
        // ChargingSlow counts as charging, and reaching exactly 80 fires the announcement.
        Assert.Single(notifier.Due([Device("MX", 80, ChargeState.ChargingSlow)], 80));
        // Once announced, the session stays quiet whether complete, asleep or still charging.
        Assert.Empty(notifier.Due([Device("MX", 95, ChargeState.Complete)], 80));
        Assert.Empty(notifier.Due([Device("MX", 95, ChargeState.Charging, Presence.Asleep)], 80));
        Assert.Empty(notifier.Due([Device("MX", 95, ChargeState.Charging)], 80));
        // A reading without a charging state ends the session; its result is not checked.
        notifier.Due([Device("MX", 94)], 80);
        // A new charging session above the level is announced again at once.
        Assert.Single(notifier.Due([Device("MX", 94, ChargeState.Charging)], 80));
    }
}
