namespace PriroLix.Core;

/// <summary>The name one device goes by in this app, instead of what the hardware says.</summary>
public sealed record DeviceName(string Unit, string Name);
