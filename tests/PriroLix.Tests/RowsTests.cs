/*
 * These tests cover the device list and the status line. OnePerUnit merges a device seen both on
 * the cable and through a receiver into one row, matching rows by WPID and kind. It keeps
 * whichever row is answering, or the one read last. StatusLine.Of turns the search state, the
 * failures, the held receivers, the receiver count and the row count into the single line shown
 * when there is nothing else to see.
 */
using PriroLix.Core;

namespace PriroLix.Tests;

public class RowsTests
{
    private static readonly DateTime Now = new(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Rows default to WPID 0x4082, a mouse, and a read time of Now; direct marks the cable row.
    /// </summary>
    private static DeviceState Row(string key, bool direct, Presence presence, ushort wpid = 0x4082,
        DeviceKind kind = DeviceKind.Mouse, DateTime? read = null) =>
        new(key, "MX", kind, null, read ?? Now, presence, wpid, Direct: direct);

    [Fact]
    public void A_unit_on_the_cable_and_on_a_receiver_is_listed_once()
    {
        var cable = Row("cable", true, Presence.Online);
        var receiver = Row("rx", false, Presence.Asleep);
        var other = Row("keys", false, Presence.Online, 0x4075, DeviceKind.Keyboard);
        // Cable and receiver rows share WPID and kind. The answering cable row stays, the asleep
        // receiver row goes, and the keyboard with another WPID is untouched.
        Assert.Equal(["cable", "keys"], DeviceRows.OnePerUnit([cable, receiver, other]).Select(r => r.Key));
        // When only the receiver row answers, it is the one kept.
        Assert.Equal(["rx"], DeviceRows.OnePerUnit([cable with { Presence = Presence.Missing }, receiver with { Presence = Presence.Online }]).Select(r => r.Key));
        // Both answering: two units of one model.
        Assert.Equal(2, DeviceRows.OnePerUnit([cable, receiver with { Presence = Presence.Online }]).Count);
        // Neither answering: the one read last stays; a tie hides the cable row.
        Assert.Equal(["cable"], DeviceRows.OnePerUnit([Row("cable", true, Presence.Missing, read: Now.AddMinutes(1)), receiver]).Select(r => r.Key));
        // With equal read times the receiver row is kept.
        Assert.Equal(["rx"], DeviceRows.OnePerUnit([Row("cable", true, Presence.Missing), receiver]).Select(r => r.Key));
        // An unknown kind matches, a zero WPID never does, and nothing on the cable leaves the list as it is.
        Assert.Single(DeviceRows.OnePerUnit([cable, receiver with { Kind = DeviceKind.Unknown }]));
        // Rows with WPID 0 are never merged, even when one is on the cable.
        Assert.Equal(2, DeviceRows.OnePerUnit([Row("cable", true, Presence.Online, 0), Row("rx", false, Presence.Asleep, 0)]).Count);
        IReadOnlyList<DeviceState> wireless = [receiver, other];
        // Without any cable row the very same list instance comes back.
        Assert.Same(wireless, DeviceRows.OnePerUnit(wireless));
    }

    [Fact]
    public void The_status_line_says_what_no_row_can()
    {
        string[] none = [];
        // Before the search has finished, the line says it is searching.
        Assert.Equal(new StatusLine("Searching…", null, true), StatusLine.Of(false, none, none, 0, 0));
        Assert.Equal(new StatusLine("No Logitech receiver found", null, true), StatusLine.Of(true, none, none, 0, 0));
        // One receiver but no rows gives "No paired devices". Once rows exist, the line is hidden.
        Assert.Equal(new StatusLine("No paired devices", null, true), StatusLine.Of(true, none, none, 1, 0));
        Assert.False(StatusLine.Of(true, none, none, 1, 2).Visible);
        var held = StatusLine.Of(true, none, ["Receiver C52B is held by driver X"], 1, 2);
        // A held receiver gets its own text, with the reason in the tooltip.
        Assert.Equal(("A Unifying receiver cannot be read", "Receiver C52B is held by driver X", true), (held.Text, held.Tooltip, held.Visible));
        var failed = StatusLine.Of(true, ["Bolt receiver: access denied"], ["held"], 0, 0);
        // A failure to open takes precedence over a held receiver. The tooltip lists the failures
        // first, then the held messages, one per line.
        Assert.Equal("A receiver could not be opened", failed.Text);
        Assert.Equal("Bolt receiver: access denied" + Environment.NewLine + "held", failed.Tooltip);
    }
}
