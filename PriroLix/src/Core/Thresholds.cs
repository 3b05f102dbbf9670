namespace PriroLix.Core;

/// <summary>
/// The user's two battery thresholds, which define the three zones the bar is drawn in and the tray
/// colour follows:
///
/// critical &lt; warning &lt;= 100
///
/// so a reading in [critical, warning) is "Low" and one in [0, critical) is "Critical".
///
/// This chooses a <b>zone</b>, never the length — the bar length is always the percentage itself.
/// </summary>
public readonly record struct Thresholds(int Warning, int Critical)
{
    public static Thresholds Default { get; } = new(Warning: 25, Critical: 10);

    /// <summary>
    /// Builds a threshold pair from values that may be absent or implausible, falling back per
    /// value and never returning a pair whose critical is not below its warning — such a pair
    /// falls back to <see cref="Default"/> whole.
    /// </summary>
    /// <remarks>
    /// Lower bounds are non-zero so each zone is always reachable: a warning of at least 2 and a
    /// critical of at least 1.
    /// </remarks>
    public static Thresholds From(int? warning, int? critical)
    {
        // For example, 100 is out of range and becomes 25, while 2 is kept as the lowest allowed.
        int w = warning is { } ww && ww is >= 2 and <= 99 ? ww : Default.Warning;
        int c = critical is { } cc && cc is >= 1 and <= 98 ? cc : Default.Critical;
        // Warning 10 with critical 10, or warning 5 with critical 20, both fall back to 25 and 10
        // whole.
        return c < w ? new Thresholds(w, c) : Default;
    }
}
