using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroLix.Core;

/// <summary>A device the user has removed from this menu, keyed by its stable device id.</summary>
public sealed record HiddenDevice(string Unit, string Name);
