using System.Buffers.Binary;
using System.Text;
using PriroLix.Core;

namespace PriroLix.Hidpp;

// Reads a Unifying receiver's pairing replies.
public static class UnifyingPairing
{
    /// <summary>
    /// Each base is joined with a device number to ask the receiver for one kind of pairing reply.
    /// </summary>
    public const byte PairingInfoBase = 0x20;
    public const byte ExtendedPairingBase = 0x30;
    public const byte DeviceNameBase = 0x40;

    /// <summary>
    /// Only the low four bits of byte 0x0B hold the kind; a reply under 12 bytes gives Unknown.
    /// </summary>
    public static DeviceKind Kind(ReadOnlySpan<byte> frame) =>
        frame.Length >= 12 ? BoltPairing.KindFromCode(frame[0x0B] & 0x0F) : DeviceKind.Unknown;

    /// <summary>
    /// Big-endian in bytes 7 and 8; zero when the reply is too short.
    /// </summary>
    public static ushort Wpid(ReadOnlySpan<byte> frame) =>
        frame.Length >= 9 ? (ushort)((frame[7] << 8) | frame[8]) : (ushort)0;

    // Zero when the reply is too short.
    public static uint Serial(ReadOnlySpan<byte> frame) =>
        frame.Length >= 9 ? BinaryPrimitives.ReadUInt32BigEndian(frame.Slice(5, 4)) : 0u;

    // The length is at byte 5 and the text begins at byte 6; it ends at the
    // first zero and keeps no more than the reply holds.
    public static string Name(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 7) return "";
        // A length byte larger than the reply is cut to the bytes actually present.
        int length = Math.Min(frame[5], frame.Length - 6);
        string name = Encoding.UTF8.GetString(frame.Slice(6, length));
        int end = name.IndexOf('\0');
        return end < 0 ? name : name[..end];
    }
}
