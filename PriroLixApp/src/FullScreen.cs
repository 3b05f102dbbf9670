using System.Text;
using PriroLix.Core;
using static PriroLix.App.NativeMethods;

namespace PriroLix.App;

/// <summary>Whether a full-screen application is in front on the monitor a window is on.</summary>
internal static class FullScreen
{
    public static bool IsActive(IntPtr hwnd)
    {
        var monitor = ToPixelRect(System.Windows.Forms.Screen.FromHandle(hwnd).Bounds);
        return FullScreenRule.FullScreenInFront(FrontToBack(), monitor);
    }

    /// <summary>
    /// The top-level windows in z-order, front first, without this process's windows, hidden, minimised and
    /// cloaked ones, and the desktop's own.
    /// </summary>
    private static IEnumerable<FullScreenRule.Seen> FrontToBack()
    {
        var shell = GetShellWindow();
        var name = new StringBuilder(64);
        for (var window = GetTopWindow(0); window != 0; window = GetWindow(window, GW_HWNDNEXT))
        {
            if (window == shell || !IsWindowVisible(window) || IsIconic(window)) continue;
            if (DwmGetWindowAttribute(window, DWMWA_CLOAKED, out var cloaked, sizeof(int)) == 0 && cloaked != 0) continue;
            GetWindowThreadProcessId(window, out var process);
            if (process == Environment.ProcessId) continue;
            name.Clear();
            GetClassName(window, name, name.Capacity);
            if (name.ToString() is "Progman" or "WorkerW") continue;
            yield return new FullScreenRule.Seen(PixelsOf(window), IsZoomed(window),
                (GetWindowLong(window, GWL_EXSTYLE) & WS_EX_TOPMOST) != 0);
        }
    }
}
