namespace PriroLix.Core;

/// <summary>
/// Defers refreshes while a drag owns the window. A refresh asked for during the drag is
/// recorded and reported as owed when the drag ends.
/// </summary>
public sealed class DragHold
{
    public bool Active { get; private set; }
    private bool _heldBack;

    public void Begin() => Active = true;

    /// <summary>True when the refresh may run now; on false it has been recorded as deferred.</summary>
    public bool MayRunNow()
    {
        // Outside a drag nothing is recorded, so End reports a refresh only when one was actually
        // refused.
        if (!Active) return true;
        _heldBack = true;
        return false;
    }

    /// <summary>Ends the drag; true when a refresh arrived during it and is owed now.</summary>
    public bool End()
    {
        Active = false;
        var owed = _heldBack;
        // Cleared on every End so a refresh refused in one drag is never reported again by the
        // next.
        _heldBack = false;
        return owed;
    }
}
