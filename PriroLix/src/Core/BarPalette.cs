namespace PriroLix.Core;

public readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary>
    /// Two upper-case hex digits per channel, for example (76, 195, 138) gives "#4CC38A".
    /// </summary>
    public override string ToString() => $"#{R:X2}{G:X2}{B:X2}";
}

public static class BarPalette
{
    // Warning, critical and muted are drawn in the program's own colours, never
    // the bar's, so that the level cannot be confused with the meaning.
    public static Rgb Amber { get; } = new(0xE8, 0xB3, 0x39);
    public static Rgb Red { get; } = new(0xE5, 0x48, 0x4D);
    public static Rgb Grey { get; } = new(0x8A, 0x8A, 0x8A);

    public sealed record Entry(string Key, string Name, Rgb Colour);

    /// <summary>
    /// The fallback for Resolve, and the first entry in All.
    /// </summary>
    public static Entry Green { get; } = new("green", "Green", new(0x4C, 0xC3, 0x8A));

    /// <summary>
    /// The keys are what the settings file stores; changing one sends existing settings to Green.
    /// </summary>
    public static IReadOnlyList<Entry> All { get; } = new[]
    {
        Green,
        new Entry("darkgreen", "Dark green", new(0x2F, 0x9E, 0x5F)),
        new Entry("blue", "Blue", new(0x3B, 0x9E, 0xFF)),
        new Entry("teal", "Teal", new(0x1F, 0xB5, 0xC2)),
        new Entry("purple", "Purple", new(0x9B, 0x6B, 0xF2)),
        new Entry("lightgrey", "Light grey", new(0xD4, 0xD4, 0xD4)),
    };

    // An unknown key falls back to Green rather than dropping the bar,
    // so a mistyped settings file still shows a battery.
    public static Entry Resolve(string key) =>
        All.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)) ?? Green;

    /// <summary>
    /// Normal and any other tone keep the bar's chosen colour.
    /// </summary>
    public static Rgb ToneColour(Tone tone, Rgb barColour) => tone switch
    {
        Tone.Warning => Amber,
        Tone.Critical => Red,
        Tone.Muted => Grey,
        _ => barColour,
    };
}
