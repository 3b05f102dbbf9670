using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace PriroLix.Hid;

/// <summary>Unifying receivers whose HID++ interface a driver other than Windows' own HID driver holds, so none of it can be read.</summary>
public static class HeldReceivers
{
    private static readonly ushort[] Unifying = [0xC52B, 0xC532];

    /// <summary>One line for each such receiver, naming it and the driver; Win32Exception when the device list cannot be read.</summary>
    public static IReadOnlyList<string> Find()
    {
        var set = NativeMethods.SetupDiGetClassDevsW(0, "USB", 0, NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_ALLCLASSES);
        if (set == NativeMethods.INVALID_HANDLE) throw new Win32Exception();
        var held = new List<string>();
        try
        {
            for (uint index = 0; ; index++)
            {
                var info = new NativeMethods.SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<NativeMethods.SP_DEVINFO_DATA>() };
                if (!NativeMethods.SetupDiEnumDeviceInfo(set, index, ref info)) break;
                // The receiver's HID++ interface is its third: USB\VID_046D&PID_C52B&MI_02\…
                var id = BluetoothBatteries.InstanceId(set, ref info);
                var productId = Array.Find(Unifying, p => id?.StartsWith($@"USB\VID_046D&PID_{p:X4}&MI_02", StringComparison.OrdinalIgnoreCase) == true);
                if (productId == 0) continue;
                var service = Service(set, ref info);
                if (!string.IsNullOrEmpty(service) && !string.Equals(service, "HidUsb", StringComparison.OrdinalIgnoreCase))
                    held.Add($"Unifying receiver {productId:X4} is held by the driver {service}");
            }
        }
        finally
        {
            NativeMethods.SetupDiDestroyDeviceInfoList(set);
        }
        return held;
    }

    /// <summary>The name of the driver service the device runs under.</summary>
    private static string? Service(nint set, ref NativeMethods.SP_DEVINFO_DATA info)
    {
        var buffer = new byte[512];
        return NativeMethods.SetupDiGetDeviceRegistryPropertyW(set, ref info, NativeMethods.SPDRP_SERVICE, out _, buffer, buffer.Length, out var size)
            ? Encoding.Unicode.GetString(buffer, 0, Math.Max(0, Math.Min(size, buffer.Length))).TrimEnd('\0')
            : null;
    }
}
