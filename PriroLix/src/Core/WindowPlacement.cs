using System;
using System.Collections.Generic;

namespace PriroLix.Core;

/// <summary>
/// An axis-aligned rectangle in physical pixels — <c>Right</c>/<c>Bottom</c> exclusive — detached
/// from <c>System.Windows</c> so the placement rules are testable without a display.
/// </summary>
public readonly record struct PixelRect(int Left, int Top, int Right, int Bottom);

/// <summary>
/// Where a window may sit: its top strip must lie inside one work area, and a window that does
/// not is moved the least it must to get there.
/// </summary>
public static class WindowPlacement
{
    /// <summary>
    /// Height of the strip at the top of the window that must stay on a work area.
    /// </summary>
    public const int GripHeight = 24;

    /// <summary>
    /// The strip is at least one pixel wide and tall and at most GripHeight tall, so a zero or
    /// inverted window still yields a testable rectangle.
    /// </summary>
    public static PixelRect TopStrip(PixelRect window) => new(
        window.Left,
        window.Top,
        // ToInt, not a cast: the sums are taken in long so they cannot wrap negative.
        ToInt(Math.Max(window.Right, window.Left + 1L)),
        ToInt(window.Top + Math.Clamp(window.Bottom - (long)window.Top, 1L, GripHeight)));

    public static bool IsOnAWorkArea(PixelRect strip, IReadOnlyList<PixelRect> workAreas)
    {
        // An empty strip is never on screen, even when it sits inside an area.
        if (strip.Right <= strip.Left || strip.Bottom <= strip.Top) return false;
        foreach (var area in workAreas)
            if (strip.Left >= area.Left && strip.Top >= area.Top
                && strip.Right <= area.Right && strip.Bottom <= area.Bottom)
                return true;
        return false;
    }

    /// <summary>Moves <paramref name="window"/> the least it must to lie inside one work area.</summary>
    public static PixelRect ClampInto(PixelRect window, PixelRect workArea)
    {
        long width = Math.Max(0L, (long)window.Right - window.Left);
        long height = Math.Max(0L, (long)window.Bottom - window.Top);
        // Taking the maximum last means a window wider than the area aligns its left edge with the
        // area's left and overhangs on the right.
        long left = Math.Max(workArea.Left, Math.Min(window.Left, workArea.Right - width));
        // Likewise the top edge wins over the bottom, keeping the title strip reachable when the
        // window is too tall.
        long top = Math.Max(workArea.Top, Math.Min(window.Top, workArea.Bottom - height));

        return new PixelRect(
            ToInt(left),
            ToInt(top),
            ToInt(left + width),
            ToInt(top + height));
    }

    /// <summary>
    /// Where a finished move should leave the window. A move whose top strip ends on no work area
    /// is pulled onto the nearest one rather than left off-screen.
    /// </summary>
    public static PixelRect AfterDrop(PixelRect window, IReadOnlyList<PixelRect> workAreas)
        => IsOnAWorkArea(TopStrip(window), workAreas)
            ? window
            : ClosestFit(window, workAreas) ?? window;

    /// <summary>
    /// Where a resize whose top strip ended off every work area should leave the window.
    /// </summary>
    public static PixelRect AfterResize(PixelRect window, IReadOnlyList<PixelRect> workAreas)
    {
        // Only the top strip is tested, so a window hanging off the bottom of the screen is left
        // alone.
        if (IsOnAWorkArea(TopStrip(window), workAreas)) return window;
        // Clamped onto the work area its top-left corner sits on, so the window stays on the
        // monitor it was on; only when the corner is on none is the nearest work area used.
        if (WorkAreaAt(window.Left, window.Top, workAreas) is { } home) return ClampInto(window, home);
        // Without any work area, ClosestFit returns null and the window stays where it is.
        return ClosestFit(window, workAreas) ?? window;
    }

    public static PixelRect? WorkAreaAt(int x, int y, IReadOnlyList<PixelRect> workAreas)
    {
        foreach (var area in workAreas)
            if (Contains(area, x, y)) return area;
        return null;
    }

    /// <summary>
    /// The work area with the least distance to move the window, preferring one underneath its
    /// top-left corner and then list order, so a tie always resolves the same way.
    /// </summary>
    private static PixelRect? ClosestFit(PixelRect window, IReadOnlyList<PixelRect> workAreas)
    {
        PixelRect? best = null;
        // Starting at the largest long means the first area always becomes the best so far.
        long bestDistance = long.MaxValue;
        var bestHasCorner = false;
        foreach (var area in workAreas)
        {
            var clamped = ClampInto(window, area);
            // Distance is measured in long so two coordinates at opposite int extremes cannot
            // overflow.
            long distance = Math.Abs((long)clamped.Left - window.Left) + Math.Abs((long)clamped.Top - window.Top);
            bool hasCorner = Contains(area, window.Left, window.Top);
            // A later area replaces an equal one only when it holds the corner and the earlier
            // does not, so otherwise list order decides.
            if (distance < bestDistance || (distance == bestDistance && hasCorner && !bestHasCorner))
            {
                best = clamped;
                bestDistance = distance;
                bestHasCorner = hasCorner;
            }
        }
        return best;
    }

    /// <summary>
    /// Right and Bottom are exclusive, so a point on an area's right edge belongs to its neighbour.
    /// </summary>
    private static bool Contains(PixelRect area, int x, int y)
        => x >= area.Left && x < area.Right && y >= area.Top && y < area.Bottom;

    /// <summary>
    /// Clamps before the cast — an overflowing int would roll negative and defeat the
    /// placement.
    /// </summary>
    private static int ToInt(long value) => (int)Math.Clamp(value, int.MinValue, int.MaxValue);
}
