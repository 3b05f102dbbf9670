using PriroLix.Core;
using PriroLix.Hidpp;

namespace PriroLix.Hid;

/// <summary>One receiver, or one device reached without a receiver, as the battery monitor reads it.</summary>
public interface IHidppTransport : IDisposable
{
    /// <summary>How its devices are reached; <see cref="ReceiverKind.Direct"/> is a device on its own.</summary>
    ReceiverKind Kind { get; }

    /// <summary>
    /// Reads every device it reaches now. A paired device that does not answer comes back Asleep without a
    /// reading; a device it no longer reaches is left out. LastReadUtc is left to the caller.
    /// </summary>
    IReadOnlyList<DeviceState> ReadDevices();

    /// <summary>
    /// What a device reported by itself (it connected, its link went down, its battery changed), raised on
    /// the thread that received it; Last is null when the report carried no reading.
    /// </summary>
    event Action<DeviceState>? DeviceReported;
}
