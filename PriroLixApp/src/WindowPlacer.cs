using System.Windows;
using System.Windows.Interop;
using PriroLix.Core;
using static PriroLix.App.NativeMethods;
using Screen = System.Windows.Forms.Screen;

namespace PriroLix.App;

/// <summary>
/// Where the main window sits, in screen pixels: the saved place when its top strip is on a work area, else a
/// default place in the bottom-right corner; kept on screen after a drag and when rows come and go.
/// </summary>
internal sealed class WindowPlacer
{
    /// <summary>The gap between the default place and the corner of the work area.</summary>
    private const int CornerGap = 12;

    private readonly Window _window;
    private readonly Action<string> _log;
    private readonly DragHold _hold = new();

    /// <summary>Where a drag left the window, top-left in screen pixels.</summary>
    public event Action<int, int>? PositionChosen;

    public WindowPlacer(Window window, int? x, int? y, Action<string> log)
    {
        _window = window;
        _log = log;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // The handle exists, and the window has its size, from here on.
        window.SourceInitialized += (_, _) => PlaceAtStart(x, y);
        window.SizeChanged += (_, _) =>
        {
            if (_hold.MayRunNow()) KeepOnScreen();
        };
    }

    private nint Handle => new WindowInteropHelper(_window).Handle;

    /// <summary>Every monitor's work area, in pixels.</summary>
    private static IReadOnlyList<PixelRect> WorkAreas() => [.. Screen.AllScreens.Select(s => ToPixelRect(s.WorkingArea))];

    private void MoveTo(int x, int y) => SetWindowPos(Handle, 0, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);

    private void PlaceAtStart(int? x, int? y)
    {
        var now = PixelsOf(Handle);
        if (x is { } left && y is { } top)
        {
            var saved = new PixelRect(left, top, left + now.Right - now.Left, top + now.Bottom - now.Top);
            if (WindowPlacement.IsOnAWorkArea(WindowPlacement.TopStrip(saved), WorkAreas()))
            {
                MoveTo(left, top);
                return;
            }
            _log($"Saved position {left},{top} is off every screen: the window goes to its default place");
        }
        MoveToCorner(Screen.PrimaryScreen?.WorkingArea ?? Screen.FromHandle(Handle).WorkingArea);
    }

    private void MoveToCorner(System.Drawing.Rectangle area)
    {
        var now = PixelsOf(Handle);
        MoveTo(area.Right - (now.Right - now.Left) - CornerGap, area.Bottom - (now.Bottom - now.Top) - CornerGap);
    }

    /// <summary>The default place on the work area the window is on.</summary>
    public void ResetToDefault() => MoveToCorner(Screen.FromHandle(Handle).WorkingArea);

    /// <summary>
    /// The window's own drag. A resize during it waits for the drop; then the window is pulled onto a work
    /// area if it was dropped off one, and its place is reported.
    /// </summary>
    public void DragMove()
    {
        bool owed;
        _hold.Begin();
        try
        {
            _window.DragMove();
        }
        finally
        {
            owed = _hold.End();
        }
        var areas = WorkAreas();
        var dropped = WindowPlacement.AfterDrop(PixelsOf(Handle), areas);
        if (owed) dropped = WindowPlacement.AfterResize(dropped, areas);
        MoveTo(dropped.Left, dropped.Top);
        PositionChosen?.Invoke(dropped.Left, dropped.Top);
    }

    /// <summary>A window that grew or shrank keeps its top strip on a work area.</summary>
    private void KeepOnScreen()
    {
        if (Handle == 0) return;
        var now = PixelsOf(Handle);
        var kept = WindowPlacement.AfterResize(now, WorkAreas());
        if (kept != now) MoveTo(kept.Left, kept.Top);
    }

    /// <summary>The window's rectangle in screen pixels, for the trace.</summary>
    public string DescribePixels()
    {
        var r = PixelsOf(Handle);
        return $"{r.Left},{r.Top} {r.Right - r.Left}x{r.Bottom - r.Top}";
    }
}
