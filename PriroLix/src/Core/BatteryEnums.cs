namespace PriroLix.Core;

/// <summary>A coarse battery level as a device reports it.</summary>
public enum BatteryLevel
{
    /// <summary>
    /// Values are single bits, with 3 unused, matching a device's reported encoding rather than a
    /// sequence.
    /// </summary>
    Unknown = 0,
    Critical = 1,
    Low = 2,
    Good = 4,
    Full = 8,
}

/// <summary>The charge mark drawn beside a reading.</summary>
public enum ChargeMark
{
    None,
    Charging,
    Full,
}

/// <summary>A device's charging state.</summary>
public enum ChargeState
{
    /// <summary>
    /// Explicit numbers tie each state to a reported byte, with 255 for an unrecognised one.
    /// </summary>
    Discharging = 0,
    Charging = 1,
    ChargingSlow = 2,
    Complete = 3,
    Error = 4,
    Unknown = 255,
}

/// <summary>What kind of device a reading belongs to.</summary>
public enum DeviceKind
{
    /// <summary>
    /// Other is 99 so further kinds can be numbered after Gamepad without shifting it.
    /// </summary>
    Unknown = 0,
    Keyboard = 1,
    Mouse = 2,
    Headset = 3,
    Gamepad = 4,
    Other = 99,
}

/// <summary>Whether a device is connected, asleep or gone.</summary>
public enum Presence
{
    /// <summary>
    /// Online is first, so a default value means connected.
    /// </summary>
    Online,
    Asleep,
    Missing,
}

/// <summary>The hue a reading is drawn in.</summary>
public enum Tone
{
    Normal,
    Warning,
    Critical,
    Muted,
}
