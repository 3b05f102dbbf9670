// STAND-IN, not a device: a plain HID++ receiver (or one directly attached device) that answers over
// IReportChannel the way the receiver code asks, from paired devices its caller configures. Tests and tries hand
// it to BoltReceiver as MainWindow.OpenTransports hands real receivers. It answers the pairing register (0xB5),
// the notification registers, Root GetFeature and the features 0x0003, 0x0005, 0x1004, 0x1000 and 0x1001; what it
// does not know gets the HID++ error report. Replies come in order on a thread of its own, as a reader's would.
using System.Collections.Concurrent;
using System.Text;
using PriroLix.Core;
using PriroLix.Hid;
using PriroLix.Hidpp;

namespace PriroLix.Stubs;

internal sealed class StandInReceiver : IReportChannel
{
    /// <summary>One paired device. <see cref="Type"/> is the HID++ 1.0 device type (2 mouse, 1 keyboard).</summary>
    public sealed class Device
    {
        public string Name { get; set; } = "Device";
        public int Type { get; set; } = 2;
        public ushort Wpid { get; set; }
        public uint Serial { get; set; }
        public int Percent { get; set; } = 50;
        public BatteryLevel Level { get; set; } = BatteryLevel.Good;
        public ChargeState Charge { get; set; }
        public bool ExternalPower { get; set; }
        public int Millivolts { get; set; } = 3900;
        public bool LinkUp { get; set; } = true;
        /// <summary>Paired and linked, but never answers.</summary>
        public bool Silent { get; set; }
        /// <summary>0x1004, 0x1000 or 0x1001; 0 for none.</summary>
        public ushort BatteryFeature { get; set; } = 0x1004;

        /// <summary>Root, then what every device here has, then its battery feature.</summary>
        public ushort[] Features => [0x0000, 0x0003, 0x0005, BatteryFeature];
    }

    private readonly ReceiverKind _kind;
    private readonly Dictionary<byte, Device> _devices = [];
    private readonly BlockingCollection<byte[]> _outgoing = [];
    private Action<byte[]>? _onReport;

    /// <summary>Devices by slot (1 to 6); a Direct stand-in is its one device, at index 0xFF.</summary>
    public StandInReceiver(ReceiverKind kind, params Device?[] slots)
    {
        _kind = kind;
        for (int i = 0; i < slots.Length; i++)
            if (slots[i] is { } device)
                _devices[kind == ReceiverKind.Direct ? (byte)0xFF : (byte)(i + 1)] = device;
    }

    public void StartReading(Action<byte[]> onReport, Action<string> log, Action<string> onFault)
    {
        _onReport = onReport;
        new Thread(() =>
        {
            foreach (var report in _outgoing.GetConsumingEnumerable()) _onReport(report);
        }) { IsBackground = true }.Start();
    }

    public int Write(byte[] data, int timeoutMs)
    {
        Answer(data);
        return data.Length;
    }

    public void Dispose() => _outgoing.CompleteAdding();

    /// <summary>The receiver tells that a device's link came up or went down.</summary>
    public void PushConnection(byte slot)
    {
        var d = _devices[slot];
        Send(0x10, slot, 0x41, 0x04, (byte)(d.LinkUp ? 0x00 : 0x40), (byte)d.Wpid, (byte)(d.Wpid >> 8));
    }

    /// <summary>The device sends its battery status by itself (function 0, software ID 0).</summary>
    public void PushBattery(byte slot)
    {
        var d = _devices[slot];
        Send(Long(slot, (byte)Array.IndexOf(d.Features, d.BatteryFeature), 0x00, BatteryStatus(d)));
    }

    private void Answer(byte[] r)
    {
        if (r[1] == 0xFF && _kind != ReceiverKind.Direct) AnswerRegister(r);
        else if (_devices.TryGetValue(r[1], out var device) && r[0] == 0x11) AnswerFeature(r, device);
        // A receiver answers for a slot with no device; a device on its own ignores what is not HID++ 2.0.
        else if (_kind != ReceiverKind.Direct) Send(0x10, r[1], 0x8F, r[2], r[3], 0x08, 0x00);
    }

    private void AnswerRegister(byte[] r)
    {
        if (r[2] == 0x80 && r[3] is 0x00 or 0x02)
        {
            Send(0x10, 0xFF, 0x80, r[3], 0x00, 0x00, 0x00);
            if (r[3] == 0x02 && r[4] == 0x02)
                foreach (var slot in _devices.Keys.Order()) PushConnection(slot);
            return;
        }
        if (r[2] == 0x83 && r[3] == 0xB5 && Pairing(r[4], r[5]) is { } payload)
        {
            Send(Long(0xFF, 0x83, 0xB5, [r[4], .. payload]));
            return;
        }
        // Invalid address.
        Send(0x10, 0xFF, 0x8F, r[2], r[3], 0x02, 0x00);
    }

    /// <summary>What follows the sub-address in a pairing reply, laid out for this kind of receiver; null when nothing is there.</summary>
    private byte[]? Pairing(byte sub, byte parameter)
    {
        if (_kind == ReceiverKind.Bolt)
        {
            if (sub is > 0x50 and <= 0x56 && _devices.TryGetValue((byte)(sub - 0x50), out var d))
                return [(byte)d.Type, (byte)d.Wpid, (byte)(d.Wpid >> 8), .. BigEndian(d.Serial)];
            if (sub is > 0x60 and <= 0x66 && parameter == 1 && _devices.TryGetValue((byte)(sub - 0x60), out var named))
                return [0x01, (byte)named.Name.Length, .. Encoding.ASCII.GetBytes(named.Name)];
            return null;
        }
        if (!_devices.TryGetValue((byte)((sub & 0x0F) + 1), out var device)) return null;
        return (sub & 0xF0) switch
        {
            0x20 => [0x00, 0x08, (byte)(device.Wpid >> 8), (byte)device.Wpid, 0x00, 0x00, (byte)device.Type],
            0x30 => BigEndian(device.Serial),
            0x40 => [(byte)device.Name.Length, .. Encoding.ASCII.GetBytes(device.Name)],
            _ => null,
        };
    }

    private void AnswerFeature(byte[] r, Device d)
    {
        if (d.Silent) return;
        // The receiver answers for a device whose link is down.
        if (!d.LinkUp) { Send(0x10, r[1], 0x8F, r[2], r[3], 0x09, 0x00); return; }
        int function = r[3] >> 4;
        ushort feature = r[2] < d.Features.Length ? d.Features[r[2]] : (ushort)0xFFFF;
        byte[]? answer = (feature, function) switch
        {
            (0x0000, 0) => [(byte)Math.Max(0, Array.IndexOf(d.Features, (ushort)(r[4] << 8 | r[5]), 1)), 0, 0],
            (0x0003, 0) => [1, .. BigEndian(d.Serial), 0x00, 0x06, 0xB0, 0x23, (byte)(d.Wpid >> 8), (byte)d.Wpid, 0, 0],
            (0x0005, 0) => [(byte)d.Name.Length],
            (0x0005, 1) => [.. Encoding.ASCII.GetBytes(d.Name).Skip(r[4]).Take(16)],
            (0x0005, 2) => [d.Type == 1 ? (byte)0 : (byte)3],
            (0x1004, 1) or (0x1000, 0) or (0x1001, 0) => BatteryStatus(d),
            _ => null,
        };
        // Unsupported: the HID++ 2.0 error report.
        Send(answer is null ? Long(r[1], 0xFF, r[2], [r[3], 0x07]) : Long(r[1], r[2], r[3], answer));
    }

    private static byte[] BatteryStatus(Device d) => d.BatteryFeature switch
    {
        0x1004 => [(byte)d.Percent, (byte)d.Level, (byte)d.Charge, d.ExternalPower ? (byte)1 : (byte)0],
        0x1000 => [(byte)d.Percent, 0, d.Charge switch
        {
            ChargeState.Charging => 1, ChargeState.Complete => 3, ChargeState.ChargingSlow => 4,
            ChargeState.Error => 5, _ => 0,
        }],
        _ => [(byte)(d.Millivolts >> 8), (byte)d.Millivolts,
            (byte)((d.ExternalPower ? 0x80 : 0) | (d.Charge == ChargeState.Complete ? 1 : 0))],
    };

    private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    /// <summary>A long report: the device index, the feature index and function (for a register, the sub-ID and
    /// register), then the parameters, padded to 20 bytes.</summary>
    private static byte[] Long(byte index, byte featureIndex, byte function, byte[] parameters)
    {
        var report = new byte[20];
        (report[0], report[1], report[2], report[3]) = (0x11, index, featureIndex, function);
        parameters.CopyTo(report, 4);
        return report;
    }

    private void Send(params byte[] report)
    {
        if (!_outgoing.IsAddingCompleted) _outgoing.Add(report);
    }
}
