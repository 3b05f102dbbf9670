using System.ComponentModel;
using PriroLix.Hidpp;

namespace PriroLix.Hid;

// Opening the real receivers and devices, on Windows.
public sealed partial class BoltReceiver
{
    private const ushort Logitech = 0x046D;

    /// <summary>The receivers by product ID.</summary>
    private static readonly Dictionary<ushort, ReceiverKind> Receivers = new()
    {
        [0xC548] = ReceiverKind.Bolt,
        [0xC52B] = ReceiverKind.Unifying,
        [0xC532] = ReceiverKind.Unifying,
        [0xC539] = ReceiverKind.Lightspeed,
        [0xC53A] = ReceiverKind.Lightspeed,
        [0xC53F] = ReceiverKind.Lightspeed,
        [0xC541] = ReceiverKind.Lightspeed,
        [0xC545] = ReceiverKind.Lightspeed,
        [0xC547] = ReceiverKind.Lightspeed,
    };

    /// <summary>Every receiver present. One that will not open adds a line to <paramref name="failures"/> and is skipped.</summary>
    public static IReadOnlyList<BoltReceiver> OpenAll(Action<string> log, List<string> failures) => Open(log, failures, receivers: true);

    /// <summary>Every device present with a HID++ collection of its own (on the cable, or on Bluetooth), failures as in OpenAll.</summary>
    public static IReadOnlyList<BoltReceiver> OpenDirect(Action<string> log, List<string> failures) => Open(log, failures, receivers: false);

    private static List<BoltReceiver> Open(Action<string> log, List<string> failures, bool receivers)
    {
        var opened = new List<BoltReceiver>();
        IReadOnlyList<HidCollection> collections;
        try
        {
            collections = HidChannel.List(Logitech);
        }
        catch (Win32Exception e)
        {
            failures.Add("HID devices could not be listed: " + e.Message);
            return opened;
        }
        // The HID++ collections: short reports (usage 1) and long reports (usage 2) on the vendor page.
        foreach (var device in collections.Where(c => c.UsagePage == 0xFF00 && c.Usage is 1 or 2).GroupBy(c => c.Interface))
        {
            var productId = device.First().ProductId;
            if (Receivers.TryGetValue(productId, out var kind) != receivers) continue;
            if (!receivers) kind = ReceiverKind.Direct;
            var name = receivers ? $"{kind} receiver {productId:X4}" : $"Device {productId:X4}";
            // Failures are not logged here: a failed open is retried every 30 seconds, and the status line shows them.
            try
            {
                opened.Add(new BoltReceiver(HidChannel.Open(device), kind, name, log));
            }
            catch (Exception e) when (e is Win32Exception or IOException or UnauthorizedAccessException)
            {
                failures.Add($"{name}: {e.Message}");
            }
        }
        return opened;
    }
}
