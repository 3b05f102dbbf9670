namespace PriroLix.Core;

/// <summary>
/// One notice the moment a device answers again after it was reported gone, and one when it has stopped
/// answering for longer than <see cref="Grace"/>. Tracked per device key.
/// </summary>
public sealed class ConnectionNotifier
{
    /// <summary>A walk out of range or a dongle a moment away takes less than this and is no event.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Entries are never removed, so a key once seen keeps its state for the life of the notifier.
    /// </summary>
    private readonly Dictionary<string, Seen> _seen = new();

    /// <param name="nowUtc">Explicit so the tests can prove the grace without waiting minutes.</param>
    public IReadOnlyList<(DeviceState Device, bool Connected)> Due(IReadOnlyList<DeviceState> devices, DateTime nowUtc)
    {
        var due = new List<(DeviceState, bool)>();
        foreach (var d in devices)
        {
            bool online = d.Presence == Presence.Online;
            if (!_seen.TryGetValue(d.Key, out var st))
            {
                // First sight never notifies. OfflineSinceUtc is set even when online and is
                // replaced at the first drop.
                _seen[d.Key] = new Seen { Online = online, WasOnline = online,
                                          OfflineSinceUtc = nowUtc, AnnouncedOff = false };
                continue;
            }

            if (online)
            {
                // A return is reported only after a gone notice; coming back within the grace
                // sends nothing.
                if (st.AnnouncedOff)
                    due.Add((d, true));
                st.Online = st.WasOnline = true;
                st.AnnouncedOff = false;
            }
            else if (st.WasOnline)
            {
                // Only the online-to-offline edge starts the clock, so repeated offline polls do
                // not reset it.
                if (st.Online)
                {
                    st.Online = false;
                    st.OfflineSinceUtc = nowUtc;
                }
                // Inclusive: exactly two minutes offline is reported.
                if (!st.AnnouncedOff && nowUtc - st.OfflineSinceUtc >= Grace)
                {
                    st.AnnouncedOff = true;
                    due.Add((d, false));
                }
            }
            // else: absent since before the app started, nobody expects a notice for that
        }
        return due;
    }

    private sealed class Seen
    {
        public bool Online, WasOnline, AnnouncedOff;
        public DateTime OfflineSinceUtc;
    }
}
