namespace PriroLix.Core;

/// <summary>One device's own set of limit bars.</summary>
public sealed record DeviceLimit(string Unit, string Name, int Warning, int Critical);
