using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PriroLix.App;

/// <summary>
/// Hands the memory the program is not using back to Windows, once a while after the start and then
/// regularly, so an idle tray program stays small. A failure is logged once.
/// </summary>
internal sealed class WorkingSetTrimmer : IDisposable
{
    private readonly Timer _timer;
    private readonly Action<string> _log;
    private bool _failed;

    public WorkingSetTrimmer(TimeSpan first, TimeSpan every, Action<string> log)
    {
        _log = log;
        _timer = new Timer(_ => Trim(), null, first, every);
    }

    private void Trim()
    {
        using var self = Process.GetCurrentProcess();
        // Both sizes -1: take out as many pages as possible.
        if (SetProcessWorkingSetSize(self.Handle, -1, -1) || _failed) return;
        _failed = true;
        _log("Working set could not be trimmed: " + new Win32Exception(Marshal.GetLastPInvokeError()).Message);
    }

    public void Dispose() => _timer.Dispose();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSize(nint process, nint minimum, nint maximum);
}
