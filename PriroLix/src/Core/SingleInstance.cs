using System;
using System.Threading;

namespace PriroLix.Core;

/// <summary>
/// Enforces one running copy of the application, and lets a second launch signal the running one
/// instead of exiting in silence.
/// </summary>
public static class SingleInstance
{
    /// <summary>Takes the name, or returns <c>null</c> because another copy owns it or it could
    /// not be opened.</summary>
    public static Mutex? TryClaim(string name)
    {
        Mutex mutex;
        try
        {
            // Asking for initial ownership in the same call leaves no gap in which two launches
            // could both see themselves as first.
            mutex = new Mutex(initiallyOwned: true, name, out bool createdNew);
            if (createdNew) return mutex;
            // Another copy created the name first; holding this handle would only keep the name
            // alive after that copy exits.
            mutex.Dispose();  // ours to surrender at once
            return null;
        }
        catch (UnauthorizedAccessException)
            // An owner exists and could not be opened.
            { return null; }
    }

    /// <summary>
    /// Signals a running copy through its named event. <c>false</c> when no instance is running
    /// or it could not be reached.
    /// </summary>
    public static bool TrySignal(string name)
    {
        try
        {
            // Opening never creates the event, so a missing instance is reported as an exception,
            // not as a fresh unsignalled event.
            using var evt = EventWaitHandle.OpenExisting(name);
            return evt.Set();
        }
        catch (Exception e) when (e is WaitHandleCannotBeOpenedException
                                    or UnauthorizedAccessException or System.IO.IOException)
        {
            // Not running, or owned by a session this one cannot reach.
            return false;
        }
        // Any other failure is a defect and surfaces rather than masquerading as "no instance".
    }
}
