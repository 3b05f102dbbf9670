using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace PriroLix.Hid;

/// <summary>One HID collection present now: its path, its IDs and the size of its reports.</summary>
internal sealed record HidCollection(string Path, ushort VendorId, ushort ProductId, ushort UsagePage, ushort Usage,
    int InputLength, int OutputLength)
{
    /// <summary>
    /// The collections of one interface differ only in their collection number and the last part of their
    /// instance: <c>\\?\hid#vid_046d&amp;pid_c52b&amp;mi_02&amp;col01#8&amp;2a9c&amp;0&amp;0000#{…}</c>.
    /// </summary>
    public string Interface => Regex.Replace(Path, "&col[0-9a-f]{2}(#[^#]*)&[0-9a-f]{4}#", "$1#", RegexOptions.IgnoreCase);
}

/// <summary>
/// The channel to one HID++ device on Windows. Windows splits it into a collection for short reports and one
/// for long reports: each report is written to the collection that carries its report ID, and both are read.
/// </summary>
internal sealed class HidChannel : IReportChannel
{
    private readonly List<(FileStream Stream, HidCollection Collection)> _collections;
    private readonly CancellationTokenSource _stop = new();

    private HidChannel(List<(FileStream, HidCollection)> collections) => _collections = collections;

    /// <summary>Every HID collection present of this vendor; Win32Exception when the list cannot be read.</summary>
    public static IReadOnlyList<HidCollection> List(ushort vendorId)
    {
        NativeMethods.HidD_GetHidGuid(out var hid);
        var set = NativeMethods.SetupDiGetClassDevsW(ref hid, null, 0, NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE);
        if (set == NativeMethods.INVALID_HANDLE) throw new Win32Exception();
        var found = new List<HidCollection>();
        try
        {
            for (uint index = 0; ; index++)
            {
                var data = new NativeMethods.SP_DEVICE_INTERFACE_DATA { cbSize = Marshal.SizeOf<NativeMethods.SP_DEVICE_INTERFACE_DATA>() };
                if (!NativeMethods.SetupDiEnumDeviceInterfaces(set, 0, ref hid, index, ref data)) break;
                if (PathOf(set, ref data) is { } path && Describe(path) is { } collection && collection.VendorId == vendorId)
                    found.Add(collection);
            }
        }
        finally
        {
            NativeMethods.SetupDiDestroyDeviceInfoList(set);
        }
        return found;
    }

    private static string? PathOf(nint set, ref NativeMethods.SP_DEVICE_INTERFACE_DATA data)
    {
        // The first call only asks for the size.
        NativeMethods.SetupDiGetDeviceInterfaceDetailW(set, ref data, 0, 0, out var size, 0);
        if (size <= 0) return null;
        var detail = Marshal.AllocHGlobal(size);
        try
        {
            // cbSize is that of the structure without its path: a DWORD and one character, aligned.
            Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
            return NativeMethods.SetupDiGetDeviceInterfaceDetailW(set, ref data, detail, size, out _, 0)
                ? Marshal.PtrToStringUni(detail + 4) : null;
        }
        finally
        {
            Marshal.FreeHGlobal(detail);
        }
    }

    /// <summary>Opened without read or write access, which is enough for the IDs and the capabilities.</summary>
    private static HidCollection? Describe(string path)
    {
        using var handle = NativeMethods.CreateFileW(path, 0, NativeMethods.FILE_SHARE_READ_WRITE, 0, NativeMethods.OPEN_EXISTING, 0, 0);
        if (handle.IsInvalid) return null;
        var attributes = new NativeMethods.HIDD_ATTRIBUTES { Size = Marshal.SizeOf<NativeMethods.HIDD_ATTRIBUTES>() };
        if (!NativeMethods.HidD_GetAttributes(handle, ref attributes) || !NativeMethods.HidD_GetPreparsedData(handle, out var preparsed))
            return null;
        try
        {
            return NativeMethods.HidP_GetCaps(preparsed, out var caps) == NativeMethods.HIDP_STATUS_SUCCESS
                ? new HidCollection(path, attributes.VendorID, attributes.ProductID, caps.UsagePage, caps.Usage,
                    caps.InputReportByteLength, caps.OutputReportByteLength)
                : null;
        }
        finally
        {
            NativeMethods.HidD_FreePreparsedData(preparsed);
        }
    }

    /// <summary>Opens every collection of one device for reading and writing; Win32Exception says why one would not open.</summary>
    public static HidChannel Open(IEnumerable<HidCollection> collections)
    {
        var opened = new List<(FileStream, HidCollection)>();
        try
        {
            foreach (var collection in collections)
            {
                var handle = NativeMethods.CreateFileW(collection.Path, NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE,
                    NativeMethods.FILE_SHARE_READ_WRITE, 0, NativeMethods.OPEN_EXISTING, NativeMethods.FILE_FLAG_OVERLAPPED, 0);
                if (handle.IsInvalid) throw new Win32Exception();
                opened.Add((new FileStream(handle, FileAccess.ReadWrite, 0, isAsync: true), collection));
            }
        }
        catch
        {
            foreach (var (stream, _) in opened) stream.Dispose();
            throw;
        }
        return new HidChannel(opened);
    }

    public void StartReading(Action<byte[]> onReport, Action<string> log, Action<string> onFault)
    {
        foreach (var (stream, collection) in _collections)
            _ = Task.Run(async () =>
            {
                var buffer = new byte[collection.InputLength];
                try
                {
                    int read;
                    while ((read = await stream.ReadAsync(buffer, _stop.Token)) > 0)
                        onReport(buffer[..read]);
                    onFault("the device closed");
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException)
                {
                    if (!_stop.IsCancellationRequested) onFault(e.Message);
                }
            });
    }

    /// <summary>Pads the report to the collection's output size; returns the bytes written, 0 when it failed or timed out.</summary>
    public int Write(byte[] data, int timeoutMs)
    {
        ushort usage = data[0] == 0x10 ? (ushort)1 : (ushort)2;
        var (stream, collection) = _collections.FirstOrDefault(c => c.Collection.Usage == usage);
        if (stream is null)
            (stream, collection) = _collections.FirstOrDefault(c => c.Collection.OutputLength >= data.Length);
        if (stream is null) return 0;
        var report = new byte[collection.OutputLength];
        Array.Copy(data, report, Math.Min(data.Length, report.Length));
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            timeout.CancelAfter(timeoutMs);
            stream.WriteAsync(report, timeout.Token).AsTask().GetAwaiter().GetResult();
            return data.Length;
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
            return 0;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        foreach (var (stream, _) in _collections) stream.Dispose();
    }
}
