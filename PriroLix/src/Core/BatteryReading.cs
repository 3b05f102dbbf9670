namespace PriroLix.Core;

/// <summary>One poll as the device reported it.</summary>
public sealed record BatteryReading(
    int Percent, BatteryLevel Level, ChargeState Charge, bool ExternalPower, bool Estimated = false);

/// <summary>
/// The presenter works from a list of these rather than raw HID handles, so an automated test can
/// build a fake device without plugging hardware in.
/// </summary>
public sealed record DeviceState(
    string Key, string Name, DeviceKind Kind, BatteryReading? Last, DateTime? LastReadUtc,
    Presence Presence, ushort Wpid = 0, uint Serial = 0, bool Direct = false);
