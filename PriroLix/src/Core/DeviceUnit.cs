namespace PriroLix.Core;

/// <summary>
/// The unit an alert or an automatic limit applies to, kept separate from display names (which may fall back to
/// the same label) and from the device key (which changes between Bluetooth and the cable link).
/// </summary>
public static class DeviceUnit
{
    /// <summary>
    /// Kind and WPID alone, so the Bluetooth and cable rows of one unit share it, e.g. kind 2 with
    /// WPID 0x4082 gives "2:4082".
    /// </summary>
    public static string Of(DeviceState d) => d.Wpid == 0 ? $"key:{d.Key}" : $"{(int)d.Kind}:{d.Wpid:X4}";
}
