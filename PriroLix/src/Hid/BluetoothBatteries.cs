/*
 * Reads battery percentages of Bluetooth devices from the Windows device property store through
 * SetupAPI and returns one state per physical device. Read walks the device nodes of two
 * enumerators and reads each property through Get, which decodes nothing itself; String, Strings,
 * KindOf and InstanceId turn the raw bytes into name, category and Bluetooth flag. Nodes are
 * merged by container id in one dictionary shared across both enumerators, then filtered, mapped
 * and sorted into the result.
 */
using System.Runtime.InteropServices;
using System.Text;
using PriroLix.Core;
namespace PriroLix.Hid;
public static class BluetoothBatteries {
  [StructLayout(LayoutKind.Sequential)]
  private struct DEVPROPKEY { public Guid fmtid; public uint pid; }
  [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDevicePropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool SetupDiGetDevicePropertyW(nint set, ref NativeMethods.SP_DEVINFO_DATA d, ref DEVPROPKEY key, out uint type, byte[]? buffer, int size, out int required, uint flags);
  private static readonly Guid BatteryFmt = new("104EA319-6EE2-4701-BD47-8DDBF425BBE5");
  private static readonly Guid DeviceFmt = new("A45C254E-DF1C-4EFD-8020-67D146A850E0");
  private static readonly Guid ContainerIdFmt = new("8C7ED206-3F8A-4827-B3AB-AE9E1FAEFC6C");
  private static readonly Guid ConnectedFmt = new("83DA6326-97A6-4088-9453-A1923F573B29");
  private static readonly Guid ContainerFmt = new("78C34FC8-104A-4ACA-9EA4-524D52996E57");
  private const uint TypeByte = 3, TypeGuid = 13, TypeFileTime = 16, TypeBoolean = 17, TypeString = 18, TypeStringList = 8210;
  /// <summary>
  /// The public overload always limits the scan to present, connected devices.
  /// </summary>
  public static IReadOnlyList<DeviceState> Read(Action<string>? log = null) => Read(log, true);
  internal static IReadOnlyList<DeviceState> Read(Action<string>? log, bool connectedOnly) {
    // Keyed by container id, so several device nodes of one physical device collapse into a single
    // entry.
    var grouped = new Dictionary<Guid, (string Name, bool Bluetooth, int Percent, DateTime? Read, DeviceKind Kind)>();
    foreach (var enumerator in new[] { "BTHLE", "BTHENUM" }) {
      // All device classes under this enumerator; with DIGCF_PRESENT only devices present now.
      var set = NativeMethods.SetupDiGetClassDevsW(nint.Zero, enumerator, nint.Zero, (connectedOnly ? NativeMethods.DIGCF_PRESENT : 0u) | NativeMethods.DIGCF_ALLCLASSES);
      // An enumerator that yields no handle is skipped, not treated as an error.
      if (set == NativeMethods.INVALID_HANDLE) continue;
      try {
        // Runs until SetupDiEnumDeviceInfo reports no item at the current index.
        for (uint index = 0; ;index++) {
          // SetupAPI rejects the structure unless cbSize holds its own size.
          var info = new NativeMethods.SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<NativeMethods.SP_DEVINFO_DATA>() };
          if (!NativeMethods.SetupDiEnumDeviceInfo(set, index, ref info)) break;
          var battery = Get(set, ref info, BatteryFmt, 2, TypeByte);
          // Nodes without a one-byte battery value in 0..100 carry no reading and are skipped.
          if (battery == null || battery.Length < 1 || battery[0] > 100) continue;
          // A missing connected property keeps the node; only an explicit zero drops it.
          if (connectedOnly) { var connected = Get(set, ref info, ConnectedFmt, 15, TypeBoolean); if (connected is { Length: >= 1 } && connected[0] == 0) continue; }
          var container = Get(set, ref info, ContainerIdFmt, 2, TypeGuid);
          if (container?.Length != 16) continue;
          var id = new Guid(container);
          var name = String(Get(set, ref info, DeviceFmt, 14, TypeString));
          var instance = InstanceId(set, ref info);
          var bluetooth = instance != null && (instance.StartsWith(@"BTHLE\DEV_", StringComparison.OrdinalIgnoreCase) || instance.StartsWith(@"BTHENUM\DEV_", StringComparison.OrdinalIgnoreCase));
          var time = Get(set, ref info, BatteryFmt, 7, TypeFileTime);
          // The property is an 8-byte FILETIME; other lengths leave the time null, and the result
          // then falls back to the current time.
          var taken = time?.Length == 8 ? DateTime.FromFileTimeUtc(BitConverter.ToInt64(time)) : (DateTime?)null;
          var kind = KindOf(Strings(Get(set, ref info, ContainerFmt, 90, TypeStringList)));
          // An entry is written only for a new container or when a Bluetooth node replaces a
          // non-Bluetooth one; an Unknown kind keeps the earlier known kind.
          if (!grouped.TryGetValue(id, out var old) || (!old.Bluetooth && bluetooth)) grouped[id] = (name!, bluetooth, battery[0], taken, kind == DeviceKind.Unknown && old.Kind != DeviceKind.Unknown ? old.Kind : kind);
        }
      } catch (Exception e) when (e is System.ComponentModel.Win32Exception or ArgumentException) { log?.Invoke("Bluetooth batteries could not be read: " + e.Message);
      } finally { NativeMethods.SetupDiDestroyDeviceInfoList(set); }
    }
    // Ids become "bt:" plus 32 hex digits; blank names are dropped and the rest trimmed and sorted
    // case-insensitively.
    return grouped.Where(p => !string.IsNullOrWhiteSpace(p.Value.Name)).Select(p => new DeviceState("bt:" + p.Key.ToString("N"), p.Value.Name.Trim(), p.Value.Kind, new BatteryReading(p.Value.Percent, LevelOf(p.Value.Percent), ChargeState.Discharging, false, false), p.Value.Read ?? DateTime.UtcNow, Presence.Online)).OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
  }
  internal static DeviceKind KindOf(IReadOnlyList<string> categories) {
    // The first category matching any rule decides, so ["Input.Keyboard", "Input.Mouse"] gives
    // Keyboard; a category containing "Head", such as a headset, gives Headset.
    foreach (var category in categories) if (category.Contains("Mouse", StringComparison.OrdinalIgnoreCase)) return DeviceKind.Mouse; else if (category.Contains("Keyboard", StringComparison.OrdinalIgnoreCase)) return DeviceKind.Keyboard; else if (category.Contains("Gaming", StringComparison.OrdinalIgnoreCase) || category.Contains("Game", StringComparison.OrdinalIgnoreCase) || category.Contains("Joystick", StringComparison.OrdinalIgnoreCase)) return DeviceKind.Gamepad; else if (category.StartsWith("Audio", StringComparison.OrdinalIgnoreCase) || category.Contains("Head", StringComparison.OrdinalIgnoreCase)) return DeviceKind.Headset;
    // Categories that match nothing give Other; an empty list gives Unknown.
    return categories.Count > 0 ? DeviceKind.Other : DeviceKind.Unknown;
  }
  /// <summary>
  /// 10 is Critical, 11 to 25 Low, 26 to 94 Good, 95 and up Full.
  /// </summary>
  internal static BatteryLevel LevelOf(int percent) => percent <= 10 ? BatteryLevel.Critical : percent <= 25 ? BatteryLevel.Low : percent >= 95 ? BatteryLevel.Full : BatteryLevel.Good;
  private static byte[]? Get(nint set, ref NativeMethods.SP_DEVINFO_DATA info, Guid fmt, uint pid, uint expectedType) {
    var key = new DEVPROPKEY { fmtid = fmt, pid = pid };
    // First call passes no buffer only to learn the required size; its return value is ignored.
    SetupDiGetDevicePropertyW(set, ref info, ref key, out _, null, 0, out var size, 0);
    // Sizes outside 1..4096 bytes are treated as absent.
    if (size <= 0 || size > 4096) return null;
    // A value whose stored type differs from the expected one is also treated as absent.
    var bytes = new byte[size]; if (!SetupDiGetDevicePropertyW(set, ref info, ref key, out var type, bytes, bytes.Length, out _, 0) || type != expectedType) return null; return bytes;
  }
  private static string? String(byte[]? b) => b == null ? null : Encoding.Unicode.GetString(b).TrimEnd('\0');
  /// <summary>
  /// Multi-string values are null-separated UTF-16; empty entries, including the trailing
  /// terminator, are removed.
  /// </summary>
  private static IReadOnlyList<string> Strings(byte[]? b) => b == null ? [] : Encoding.Unicode.GetString(b).Split('\0', StringSplitOptions.RemoveEmptyEntries);
  internal static string? InstanceId(nint set, ref NativeMethods.SP_DEVINFO_DATA info) {
    var chars = new char[512];
    // The reported length counts the terminating null, hence required - 1.
    return NativeMethods.SetupDiGetDeviceInstanceIdW(set, ref info, chars, chars.Length, out var required) && required > 0 ? new string(chars, 0, required - 1) : null;
  }
}
