namespace PriroLix.App;

/// <summary>Which build this is. The Store build (compiled with STORE) hides the updater; Store updates it.</summary>
internal static class Distribution
{
#if STORE
    public static bool Store { get; } = true;
#else
    public static bool Store { get; } = false;
#endif
}
