namespace PriroLix.Core;

/// <summary>
/// Whether notifications hold back because a full screen application is in front, a full screen video for
/// example, which a popup would cover. A maximized window is only the usable area, the whole screen less the
/// taskbar, so a maximized window counts only when it matches the monitor exactly.
/// </summary>
public static class FullScreenRule
{
    /// <summary>
    /// One top level window is the thing that blocks: it covers the whole monitor, and when maximized it must
    /// match the monitor exactly. The frame shadow Windows adds around a window is allowed to stick out.
    /// </summary>
    public static bool Covers(PixelRect window, PixelRect monitor, bool maximized)
        => window.Left <= monitor.Left && window.Top <= monitor.Top
        && window.Right >= monitor.Right && window.Bottom >= monitor.Bottom
        && (!maximized || window == monitor);

    /// <summary>
    /// Walking windows front to back: a full screen window in front wins; a topmost one that is not is skipped
    /// because it sits above an ordinary window and says nothing about what is running; anything else in front
    /// settles it, so a full screen window behind a normal one does not count.
    /// </summary>
    public static bool FullScreenInFront(IEnumerable<Seen> frontToBack, PixelRect monitor)
    {
        // An empty sequence, or one of only topmost windows that do not cover, means no
        // full-screen window.
        foreach (var (rect, maximized, topmost) in frontToBack)
        {
            if (Covers(rect, monitor, maximized))
                return true;

            // Order matters: the first non-topmost window decides, whether or not it covers.
            if (!topmost)
                return false;
        }
        return false;
    }

    public readonly record struct Seen(PixelRect Rect, bool Maximized, bool Topmost);
}
