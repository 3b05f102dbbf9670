using System.Buffers.Binary;
using PriroLix.Core;

namespace PriroLix.Hidpp;

// Reads a Bolt receiver's pairing replies, and the device types both kinds of receiver report.
public static class BoltPairing
{
    /// <summary>
    /// Joined with a device number (1 to 6, not 0 to 5 as on Unifying) to ask for one kind of reply;
    /// the name is read with the extra parameter <see cref="NamePart"/>.
    /// </summary>
    public const byte PairingInfoBase = 0x50;
    public const byte DeviceNameBase = 0x60;
    public const byte NamePart = 0x01;

    /// <summary>
    /// The HID++ 1.0 device type: 1 keyboard, 2 mouse, 3 numpad, 4 presenter, 7 remote, 8 trackball,
    /// 9 touchpad, 0x0A tablet, 0x0B gamepad, 0x0C joystick, 0x0D headset; 0 is unknown.
    /// </summary>
    public static DeviceKind KindFromCode(int code) => code switch
    {
        0 => DeviceKind.Unknown,
        1 or 3 => DeviceKind.Keyboard,
        2 or 8 or 9 => DeviceKind.Mouse,
        0x0B or 0x0C => DeviceKind.Gamepad,
        0x0D => DeviceKind.Headset,
        _ => DeviceKind.Other,
    };

    /// <summary>The low four bits of byte 5; a reply under 12 bytes gives Unknown.</summary>
    public static DeviceKind Kind(ReadOnlySpan<byte> frame) =>
        frame.Length >= 12 ? KindFromCode(frame[5] & 0x0F) : DeviceKind.Unknown;

    /// <summary>Little-endian in bytes 6 and 7; zero when the reply is too short.</summary>
    public static ushort Wpid(ReadOnlySpan<byte> frame) =>
        frame.Length >= 12 ? BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(6, 2)) : (ushort)0;

    /// <summary>Bytes 8 to 11; zero when the reply is too short.</summary>
    public static uint Serial(ReadOnlySpan<byte> frame) =>
        frame.Length >= 12 ? BinaryPrimitives.ReadUInt32BigEndian(frame.Slice(8, 4)) : 0u;

    /// <summary>
    /// The length is at byte 6 and the text begins at byte 7, after the part number: a Unifying name reply's
    /// layout one byte later.
    /// </summary>
    public static string Name(ReadOnlySpan<byte> frame) => frame.Length < 8 ? "" : UnifyingPairing.Name(frame[1..]);
}
