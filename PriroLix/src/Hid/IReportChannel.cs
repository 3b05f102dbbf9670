using System;

namespace PriroLix.Hid;

/// <summary>A channel that reads and writes raw HID reports.</summary>
internal interface IReportChannel : IDisposable
{
    /// <summary>Starts delivering incoming reports to <paramref name="onReport"/>.</summary>
    void StartReading(Action<byte[]> onReport, Action<string> log, Action<string> onFault);

    /// <summary>Writes one report, waiting at most <paramref name="timeoutMs"/> milliseconds.</summary>
    int Write(byte[] data, int timeoutMs);
}
