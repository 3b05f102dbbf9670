namespace PriroLix.Update;

/// <summary>One running copy of the app, as far as its own files say.</summary>
public sealed record RunningCopy(int ProcessId, string Product, Version Version);
