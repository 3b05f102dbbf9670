using System;
using System.Collections.Generic;
using System.Linq;

namespace PriroLix.Core;

/// <summary>
/// The status row: what the scan found when no device row can say it, with the receivers that
/// could not be opened or read as its tooltip.
/// </summary>
public sealed record StatusLine(string Text, string? Tooltip, bool Visible)
{
    public static StatusLine Of(bool scanned, IReadOnlyList<string> openFailures, IReadOnlyList<string> held,
        int receiverCount, int deviceCount)
    {
        var failed = openFailures.Count > 0;
        var blocked = held.Count > 0;

        // The order sets priority: an open failure hides a held receiver, and both hide the
        // empty-result wording.
        var text = !scanned ? "Searching…"
            : failed ? "A receiver could not be opened"
            : blocked ? "A Unifying receiver cannot be read"
            : receiverCount > 0 ? "No paired devices"
            : "No Logitech receiver found";

        // Open failures come first in the tooltip, then held receivers, one per line.
        var tip = (failed || blocked)
            ? string.Join(Environment.NewLine, openFailures.Concat(held))
            : null;

        // Shown whenever there is no device row, or a receiver failed.
        return new StatusLine(text, tip, deviceCount == 0 || failed || blocked);
    }
}
