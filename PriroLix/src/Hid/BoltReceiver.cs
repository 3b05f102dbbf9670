using System.Buffers.Binary;
using System.Text;
using PriroLix.Core;
using PriroLix.Hidpp;

namespace PriroLix.Hid;

/// <summary>
/// Speaks HID++ over one channel: to a receiver (Bolt, Unifying or Lightspeed) and the devices paired to it,
/// or to one device reached directly. One request is in flight at a time; anything else that arrives is a
/// notification.
/// </summary>
public sealed partial class BoltReceiver : IHidppTransport
{
    private const byte ShortReport = 0x10, LongReport = 0x11, VeryLongReport = 0x12;
    private const byte ReceiverIndex = 0xFF;
    // Any non-zero value tells our replies from the device's own notifications, which carry zero.
    private const byte SoftwareId = 0x0A;
    private const ushort DeviceInformation = 0x0003, DeviceNameType = 0x0005;
    private const ushort UnifiedBattery = 0x1004, BatteryStatus = 0x1000, BatteryVoltage = 0x1001;
    private static readonly ushort[] BatteryFeatures = [UnifiedBattery, BatteryStatus, BatteryVoltage];

    /// <summary>When set, gets one line for each report received.</summary>
    public static Action<string>? Trace { get; set; }

    private readonly IReportChannel _channel;
    private readonly string _name;
    private readonly Action<string> _log;
    private readonly int _timeoutMs;
    private readonly object _requestGate = new();
    private Pending? _pending;
    private volatile bool _faulted;

    // What the last read and the receiver's announcements said, by device index; guarded by _known.
    private readonly Dictionary<byte, DeviceState> _known = [];
    private readonly Dictionary<byte, (ushort Feature, byte Index)> _battery = [];
    private readonly Dictionary<byte, bool> _linkUp = [];

    public ReceiverKind Kind { get; }

    public event Action<DeviceState>? DeviceReported;

    internal BoltReceiver(IReportChannel channel, ReceiverKind kind, string name, Action<string> log, int timeoutMs = 1000)
    {
        _channel = channel;
        Kind = kind;
        _name = name;
        _log = log;
        _timeoutMs = timeoutMs;
        channel.StartReading(OnReport, log, OnFault);
    }

    public void Dispose() => _channel.Dispose();

    public IReadOnlyList<DeviceState> ReadDevices()
    {
        if (Kind == ReceiverKind.Direct)
            return ReadDirect() is { } direct ? [direct] : [];

        // Connection notifications on (wireless and software present), then every paired device is
        // announced with the state of its link before the devices are asked anything.
        Request([ShortReport, ReceiverIndex, 0x80, 0x00, 0x00, 0x09, 0x00], 3);
        Request([ShortReport, ReceiverIndex, 0x80, 0x02, 0x02, 0x00, 0x00], 3);
        var devices = new List<DeviceState>();
        for (byte n = 1; n <= 6; n++)
            if (ReadPaired(n) is { } device)
                devices.Add(device);
        return devices;
    }

    private DeviceState? ReadPaired(byte n)
    {
        bool bolt = Kind == ReceiverKind.Bolt;
        var pairing = ReadRegister((byte)(bolt ? BoltPairing.PairingInfoBase + n : UnifyingPairing.PairingInfoBase + n - 1));
        if (pairing is null)
        {
            lock (_known) _known.Remove(n);
            return null;
        }
        ushort wpid;
        uint serial;
        DeviceKind kind;
        string name;
        if (bolt)
        {
            (wpid, serial, kind) = (BoltPairing.Wpid(pairing), BoltPairing.Serial(pairing), BoltPairing.Kind(pairing));
            name = BoltPairing.Name(ReadRegister((byte)(BoltPairing.DeviceNameBase + n), BoltPairing.NamePart));
        }
        else
        {
            (wpid, kind) = (UnifyingPairing.Wpid(pairing), UnifyingPairing.Kind(pairing));
            serial = UnifyingPairing.Serial(ReadRegister((byte)(UnifyingPairing.ExtendedPairingBase + n - 1)));
            name = UnifyingPairing.Name(ReadRegister((byte)(UnifyingPairing.DeviceNameBase + n - 1)));
        }
        return Identified(n, name, kind, wpid, serial);
    }

    /// <summary>A device on its own answers at the receiver's index, with its name and identity from its features.</summary>
    private DeviceState? ReadDirect()
    {
        var (status, nameIndex) = FeatureIndex(ReceiverIndex, DeviceNameType);
        if (status != ResponseStatus.Ok) return null;
        string name = "";
        var kind = DeviceKind.Unknown;
        if (nameIndex != 0)
        {
            name = ReadName(nameIndex);
            if (Call(ReceiverIndex, nameIndex, 2) is (ResponseStatus.Ok, { } type)) kind = KindFromType(type[4]);
        }
        ushort wpid = 0;
        uint serial = 0;
        if (FeatureIndex(ReceiverIndex, DeviceInformation) is (ResponseStatus.Ok, > 0 and var infoIndex)
            && Call(ReceiverIndex, infoIndex, 0) is (ResponseStatus.Ok, { } info))
        {
            serial = BinaryPrimitives.ReadUInt32BigEndian(info.AsSpan(5, 4));
            // One model ID per transport the device has, in the order of its bits: Bluetooth, BTLE, then the
            // receiver's radio (eQuad), whose ID is the WPID the receiver reports.
            int transports = info[10], offset = 11;
            for (int bit = 1; bit < 4; bit <<= 1)
                if ((transports & bit) != 0) offset += 2;
            if ((transports & 4) != 0) wpid = BinaryPrimitives.ReadUInt16BigEndian(info.AsSpan(offset, 2));
        }
        return Identified(ReceiverIndex, name, kind, wpid, serial);
    }

    /// <summary>Remembers who answers at this index, then reads its battery unless its link is known to be down.</summary>
    private DeviceState Identified(byte index, string name, DeviceKind kind, ushort wpid, uint serial)
    {
        var device = new DeviceState($"{Kind}:{wpid:X4}:{serial:X8}", name.Length > 0 ? name : kind.ToString(), kind,
            null, null, Presence.Asleep, wpid, serial, Kind == ReceiverKind.Direct);
        bool down;
        lock (_known)
        {
            _known[index] = device;
            down = _linkUp.TryGetValue(index, out var up) && !up;
        }
        // A device that answers is online, with a reading when it has a battery feature.
        bool answered = false;
        var reading = down ? null : ReadBattery(index, out answered);
        return answered ? device with { Last = reading, Presence = Presence.Online } : device;
    }

    private string ReadName(byte nameIndex)
    {
        if (Call(ReceiverIndex, nameIndex, 0) is not (ResponseStatus.Ok, { } count)) return "";
        var bytes = new byte[count[4]];
        int got = 0;
        while (got < bytes.Length && Call(ReceiverIndex, nameIndex, 1, (byte)got) is (ResponseStatus.Ok, { } part))
        {
            int length = Math.Min(part.Length - 4, bytes.Length - got);
            Array.Copy(part, 4, bytes, got, length);
            got += length;
        }
        return Encoding.UTF8.GetString(bytes, 0, got).TrimEnd('\0').Trim();
    }

    /// <summary>The first battery feature the device has; null when it has none or does not answer.</summary>
    private BatteryReading? ReadBattery(byte index, out bool answered)
    {
        answered = false;
        foreach (var feature in BatteryFeatures)
        {
            var (status, featureIndex) = FeatureIndex(index, feature);
            if (status != ResponseStatus.Ok) return null;
            answered = true;
            if (featureIndex == 0) continue;
            // Unified Battery's status is its function 1; the older features give theirs in function 0.
            if (Call(index, featureIndex, feature == UnifiedBattery ? 1 : 0) is not (ResponseStatus.Ok, { } reply)) return null;
            lock (_known) _battery[index] = (feature, featureIndex);
            return Battery(feature, reply);
        }
        return null;
    }

    /// <summary>A battery reply or event, whose parameters start at byte 4.</summary>
    internal static BatteryReading Battery(ushort feature, byte[] report)
    {
        switch (feature)
        {
            case UnifiedBattery:
                var level = (report[5] & 8) != 0 ? BatteryLevel.Full : (report[5] & 4) != 0 ? BatteryLevel.Good
                    : (report[5] & 2) != 0 ? BatteryLevel.Low : (report[5] & 1) != 0 ? BatteryLevel.Critical : BatteryLevel.Unknown;
                var charge = report[6] <= 4 ? (ChargeState)report[6] : ChargeState.Unknown;
                // A device that reports levels only gives 0 percent; its level stands in, estimated.
                if (report[4] == 0 && level > BatteryLevel.Critical)
                    return new(level == BatteryLevel.Full ? 90 : level == BatteryLevel.Good ? 50 : 20, level, charge, report[7] != 0, true);
                return new(report[4], level, charge, report[7] != 0);
            case BatteryStatus:
                // 0 discharging, 1 recharging, 2 almost full, 3 charged, 4 slow recharge, 5 to 7 errors.
                var state = report[6] switch
                {
                    0 => ChargeState.Discharging,
                    1 or 2 => ChargeState.Charging,
                    3 => ChargeState.Complete,
                    4 => ChargeState.ChargingSlow,
                    _ => ChargeState.Error,
                };
                return new(report[4], BluetoothBatteries.LevelOf(report[4]), state, report[6] is >= 1 and <= 4);
            default:
                // Millivolts and flags: bit 7 on external power, then the low bits 0 charging, 1 complete, 7 error.
                bool external = (report[6] & 0x80) != 0;
                var voltageState = !external ? ChargeState.Discharging : (report[6] & 7) switch
                {
                    0 => ChargeState.Charging,
                    1 => ChargeState.Complete,
                    7 => ChargeState.Error,
                    _ => ChargeState.Discharging,
                };
                int percent = PercentOf(BinaryPrimitives.ReadUInt16BigEndian(report.AsSpan(4, 2)));
                return new(percent, BluetoothBatteries.LevelOf(percent), voltageState, external, true);
        }
    }

    // A lithium cell's rest voltage against its charge, in millivolts and percent, highest first.
    private static readonly (int Millivolts, int Percent)[] Curve =
        [(4150, 100), (4000, 85), (3900, 70), (3800, 50), (3750, 35), (3700, 20), (3650, 10), (3550, 3), (3500, 0)];

    /// <summary>Straight lines between the points of <see cref="Curve"/>; 3850 mV gives 60.</summary>
    internal static int PercentOf(int millivolts)
    {
        if (millivolts >= Curve[0].Millivolts) return 100;
        for (int i = 1; i < Curve.Length; i++)
        {
            var (highV, highP) = Curve[i - 1];
            var (lowV, lowP) = Curve[i];
            if (millivolts >= lowV)
                return lowP + (millivolts - lowV) * (highP - lowP) / (highV - lowV);
        }
        return 0;
    }

    /// <summary>The HID++ 2.0 device type: 0 keyboard, 2 numpad, 3 mouse, 4 trackpad, 5 trackball, 8 headset, 11 joystick, 12 gamepad.</summary>
    private static DeviceKind KindFromType(byte type) => type switch
    {
        0 or 2 => DeviceKind.Keyboard,
        3 or 4 or 5 => DeviceKind.Mouse,
        8 => DeviceKind.Headset,
        11 or 12 => DeviceKind.Gamepad,
        _ => DeviceKind.Other,
    };

    /// <summary>Root's GetFeature: the feature's index on the device, 0 when it does not have it.</summary>
    private (ResponseStatus, byte) FeatureIndex(byte device, ushort feature)
    {
        var (status, reply) = Call(device, 0, 0, (byte)(feature >> 8), (byte)feature);
        return (status, reply?[4] ?? 0);
    }

    private (ResponseStatus Status, byte[]? Reply) Call(byte device, byte featureIndex, int function, params byte[] parameters)
    {
        var request = new byte[20];
        request[0] = LongReport;
        request[1] = device;
        request[2] = featureIndex;
        request[3] = (byte)(function << 4 | SoftwareId);
        parameters.CopyTo(request, 4);
        return Request(request, 3);
    }

    /// <summary>A long read of the receiver's pairing register (0xB5) at one sub-address; null on an error or no answer.</summary>
    private byte[]? ReadRegister(byte subAddress, byte parameter = 0)
    {
        var (status, reply) = Request([ShortReport, ReceiverIndex, 0x83, 0xB5, subAddress, parameter, 0x00], 4);
        return status == ResponseStatus.Ok ? reply : null;
    }

    /// <summary>
    /// Sends one request and waits for what answers it. A reply repeats the request's bytes 1 to
    /// <paramref name="echo"/>: the device index, then the sub-ID and register, or the feature index and function.
    /// </summary>
    private (ResponseStatus Status, byte[]? Reply) Request(byte[] request, int echo)
    {
        if (_faulted) return (ResponseStatus.WriteFailed, null);
        lock (_requestGate)
        {
            var pending = new Pending(request, echo);
            _pending = pending;
            try
            {
                if (_channel.Write(request, _timeoutMs) <= 0) return (ResponseStatus.WriteFailed, null);
                if (!pending.Done.Wait(_timeoutMs)) return (ResponseStatus.Timeout, null);
                return (pending.Match switch
                {
                    MatchKind.Reply => ResponseStatus.Ok,
                    MatchKind.Error10 => ResponseStatus.Error10,
                    _ => ResponseStatus.Error20,
                }, pending.Reply);
            }
            finally
            {
                _pending = null;
                pending.Done.Dispose();
            }
        }
    }

    /// <summary>How a report answers a request: an error report names the request's sub-ID (or feature index) and address.</summary>
    internal static MatchKind Match(byte[] request, byte[] report, int echo)
    {
        if (report.Length <= echo || report[1] != request[1]) return MatchKind.None;
        if (report[2] == 0x8F && report[3] == request[2] && report[4] == request[3]) return MatchKind.Error10;
        if (report[2] == 0xFF && report[3] == request[2] && report[4] == request[3]) return MatchKind.Error20;
        for (int i = 2; i <= echo; i++)
            if (report[i] != request[i]) return MatchKind.None;
        return MatchKind.Reply;
    }

    private void OnReport(byte[] report)
    {
        Trace?.Invoke($"{_name} < {Convert.ToHexString(report)}");
        if (report.Length < 7 || report[0] is not (ShortReport or LongReport or VeryLongReport)) return;
        var pending = _pending;
        if (pending is not null && Match(pending.Request, report, pending.Echo) is var match and not MatchKind.None)
        {
            pending.Reply = report;
            pending.Match = match;
            try { pending.Done.Set(); } catch (ObjectDisposedException) { }
            return;
        }
        OnNotification(report);
    }

    /// <summary>A device connecting or its link going down (0x41 from the receiver), or a battery event (function 0, software ID 0).</summary>
    private void OnNotification(byte[] report)
    {
        byte index = report[1];
        bool link = report[2] == 0x41 && Kind != ReceiverKind.Direct, up = (report[4] & 0x40) == 0, changed = false;
        DeviceState? device;
        (ushort Feature, byte Index) battery;
        lock (_known)
        {
            _known.TryGetValue(index, out device);
            _battery.TryGetValue(index, out battery);
            if (link)
            {
                // Every read has the receiver announce its devices again; only a change is news.
                changed = !_linkUp.TryGetValue(index, out var was) || was != up;
                _linkUp[index] = up;
            }
        }
        if (device is null) return;
        if (link && changed)
        {
            DeviceReported?.Invoke(device with { Presence = up ? Presence.Online : Presence.Asleep });
            // The reading follows once the device answers; not on this thread, which must deliver that answer.
            if (up) Task.Run(() => { if (ReadBattery(index, out _) is { } reading) DeviceReported?.Invoke(device with { Last = reading, Presence = Presence.Online }); });
        }
        else if (!link && battery.Index != 0 && report[0] != ShortReport && report[2] == battery.Index && report[3] == 0)
            DeviceReported?.Invoke(device with { Last = Battery(battery.Feature, report), Presence = Presence.Online });
    }

    private void OnFault(string reason)
    {
        _faulted = true;
        _log($"{_name} stopped answering: {reason}");
    }

    private sealed class Pending(byte[] request, int echo)
    {
        public byte[] Request { get; } = request;
        public int Echo { get; } = echo;
        public ManualResetEventSlim Done { get; } = new();
        public byte[]? Reply { get; set; }
        public MatchKind Match { get; set; }
    }
}
