/*
 * These tests cover the placement helpers, the drag hold and the full-screen rule. Window
 * placement is judged only by a thin strip along the window's top, which must lie on one work
 * area. Drops and resizes are corrected by clamping the window into a chosen area. DragHold defers
 * a refresh until a drag ends. FullScreenRule decides from a front-to-back list of seen windows.
 */
using PriroLix.Core;

namespace PriroLix.Tests;

public class PlacementTests
{
    /// <summary>
    /// A PixelRect reads as left, top, right and bottom. Two work areas sit side by side, each 1920
    /// wide and ending at y 1040.
    /// </summary>
    private static readonly PixelRect Left = new(0, 0, 1920, 1040);
    private static readonly PixelRect Right = new(1920, 0, 3840, 1040);
    private static readonly PixelRect[] Areas = [Left, Right];

    [Fact]
    public void A_saved_place_is_kept_only_while_its_top_strip_is_on_a_work_area()
    {
        var window = new PixelRect(100, 100, 300, 400);
        // The strip keeps the window's full width and its top 24 pixels: top 100 gives bottom 124.
        Assert.Equal(new PixelRect(100, 100, 300, 124), WindowPlacement.TopStrip(window));
        Assert.True(WindowPlacement.IsOnAWorkArea(WindowPlacement.TopStrip(window), Areas));
        // Across two monitors the strip lies on neither work area.
        Assert.False(WindowPlacement.IsOnAWorkArea(WindowPlacement.TopStrip(new PixelRect(1800, 10, 2000, 200)), Areas));
        // A window whose top is at y -30 has its strip above every area.
        Assert.False(WindowPlacement.IsOnAWorkArea(WindowPlacement.TopStrip(new PixelRect(100, -30, 300, 200)), Areas));
        // An empty rectangle is never on a work area.
        Assert.False(WindowPlacement.IsOnAWorkArea(new PixelRect(5, 5, 5, 5), Areas));
        // A zero-size window still gets a 1 by 1 strip, so the check has something to test.
        Assert.Equal(new PixelRect(5, 5, 6, 6), WindowPlacement.TopStrip(new PixelRect(5, 5, 0, 0)));
    }

    [Fact]
    public void A_drop_off_every_screen_is_pulled_onto_the_nearest_work_area()
    {
        var dropped = new PixelRect(4000, 900, 4200, 1200);
        // The dropped window is 200 by 300 and lies off every screen. It goes onto the right area,
        // the nearest, with its right edge at 3840 and its bottom at 1040, which gives left 3640
        // and top 740.
        Assert.Equal(new PixelRect(3640, 740, 3840, 1040), WindowPlacement.AfterDrop(dropped, Areas));
        var fine = new PixelRect(10, 10, 210, 310);
        Assert.Equal(fine, WindowPlacement.AfterDrop(fine, Areas));
        // Only the top strip must be on a work area, so a bottom hanging off the screen stays.
        var hangsBelow = new PixelRect(100, 900, 300, 1300);
        Assert.Equal(hangsBelow, WindowPlacement.AfterDrop(hangsBelow, Areas));
        // With no work areas at all the window is left where it was dropped.
        Assert.Equal(dropped, WindowPlacement.AfterDrop(dropped, []));
    }

    [Fact]
    public void A_resize_keeps_the_window_on_its_own_monitor_and_leaves_a_low_bottom_alone()
    {
        var growsOffTheTop = new PixelRect(2000, -50, 2200, 400);
        // The window is moved down by 50 with its size kept, so top -50 and bottom 400 become 0
        // and 450 on the right monitor, where x 2000 lies.
        Assert.Equal(new PixelRect(2000, 0, 2200, 450), WindowPlacement.AfterResize(growsOffTheTop, Areas));
        var hangsBelow = new PixelRect(100, 900, 300, 1300);
        Assert.Equal(hangsBelow, WindowPlacement.AfterResize(hangsBelow, Areas));
        // Too wide for the area: the left edge wins.
        Assert.Equal(new PixelRect(0, 0, 2000, 100), WindowPlacement.ClampInto(new PixelRect(-50, -5, 1950, 95), Left));
        // Right edges are exclusive: x 1920 is on the right monitor.
        Assert.Equal(Right, WindowPlacement.WorkAreaAt(1920, 0, Areas));
        // Bottom edges are exclusive too, so y 1040 lies on no area.
        Assert.Null(WindowPlacement.WorkAreaAt(0, 1040, Areas));
    }

    [Fact]
    public void A_refresh_during_a_drag_waits_for_the_drop()
    {
        // End returns true once for each Begin, telling the caller a refresh was held back.
        // Without a Begin, or on a second End, it returns false.
        var hold = new DragHold();
        Assert.True(hold.MayRunNow());
        Assert.False(hold.End());
        hold.Begin();
        Assert.False(hold.MayRunNow());
        Assert.True(hold.End());
        Assert.False(hold.End());
    }

    [Fact]
    public void Only_a_full_screen_window_in_front_counts()
    {
        var monitor = new PixelRect(0, 0, 1920, 1080);
        // Seen holds the bounds, whether the window is maximized, and a flag that makes the rule
        // pass the window over, as the toolbar shows.
        var video = new FullScreenRule.Seen(new PixelRect(-8, -8, 1928, 1088), false, false);
        var maximized = new FullScreenRule.Seen(new PixelRect(-8, -8, 1928, 1048), true, false);
        var maximizedExact = new FullScreenRule.Seen(monitor, true, false);
        var toolbar = new FullScreenRule.Seen(new PixelRect(0, 0, 100, 100), false, true);
        var editor = new FullScreenRule.Seen(new PixelRect(100, 100, 900, 700), false, false);

        // The list runs front to back. The passed-over toolbar is skipped, and the video behind it
        // covers the monitor, including the 8-pixel overhang on each side.
        Assert.True(FullScreenRule.FullScreenInFront([toolbar, video], monitor));
        Assert.True(FullScreenRule.FullScreenInFront([maximizedExact], monitor));
        // A maximized window counts only when its bounds match the monitor exactly; this one falls
        // 32 pixels short at the bottom.
        Assert.False(FullScreenRule.FullScreenInFront([maximized], monitor));
        // An ordinary window in front hides the full-screen video behind it.
        Assert.False(FullScreenRule.FullScreenInFront([editor, video], monitor));
        Assert.False(FullScreenRule.FullScreenInFront([toolbar], monitor));
        // With the maximized flag set, even bounds that overhang the monitor do not count as
        // covering it.
        Assert.False(FullScreenRule.Covers(new PixelRect(-8, -8, 1928, 1088), monitor, maximized: true));
    }
}
