/*
 * Builds and checks a signed update manifest. Sign validates a payload, serializes it to camelCase
 * UTF-8 JSON, signs those bytes with ECDSA over SHA-256 and wraps both as base64 in an envelope.
 * Verify parses the envelope, checks the signature over the decoded bytes before deserializing
 * them, then applies the same Check. Every parse, signature or content failure surfaces as
 * UpdateException. IsNewer compares versions on three parts only.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace PriroLix.Update;
public static partial class UpdateInfo {
  public const string Product = "battery-monitor", ManifestName = Product + ".json", ProductName = "Calvedor Battery Monitor";
  public static Uri DefaultBase { get; } = new("https://www.vendor-updates.example/downloads/");
  public const int MaxManifestBytes = 65536;
  /// <summary>
  /// 50 MiB, that is 52,428,800 bytes.
  /// </summary>
  public const long MaxExeBytes = 50L << 20;
  private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
  [System.Text.RegularExpressions.GeneratedRegex("^\\d{1,4}\\.\\d{1,4}\\.\\d{1,4}$")]
  private static partial System.Text.RegularExpressions.Regex VersionPattern();
  [System.Text.RegularExpressions.GeneratedRegex("^[0-9a-fA-F]{64}$")]
  private static partial System.Text.RegularExpressions.Regex Sha256Pattern();
  public static string FileNameFor(string version) => $"CalvedorBatteryMonitor-{version}.exe";
  public static string Sign(UpdatePayload payload, ECDsa key) {
    Check(payload);
    // The signature covers these exact bytes, so Verify checks the decoded body, not a
    // re-serialization.
    var body = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
    // The signature uses the fixed-width r||s format, which Verify must expect as well.
    return JsonSerializer.Serialize(new Envelope(Convert.ToBase64String(body), Convert.ToBase64String(key.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))), new JsonSerializerOptions(Json) { WriteIndented = true }) + "\n";
  }
  public static UpdatePayload Verify(string manifest, string publicKey) {
    byte[] body, signature;
    try {
      var parsed = JsonSerializer.Deserialize<Envelope>(manifest, Json) ?? throw new UpdateException("The update information could not be verified, so nothing was changed.");
      body = Convert.FromBase64String(parsed.Payload);
      signature = Convert.FromBase64String(parsed.Signature);
    } catch (Exception e) when (e is JsonException or FormatException or ArgumentNullException or NotSupportedException) {
      throw new UpdateException("The update information could not be verified, so nothing was changed.", e);
    }
    using var key = ECDsa.Create();
    key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
    // Checked before the payload is parsed, so unsigned content never reaches deserialization.
    if (!key.VerifyData(body, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
      throw new UpdateException("The update information could not be verified, so nothing was changed.");
    try {
      var payload = JsonSerializer.Deserialize<UpdatePayload>(body, Json) ?? throw new UpdateException("The update information could not be verified, so nothing was changed.");
      Check(payload);
      return payload;
    } catch (JsonException e) {
      throw new UpdateException("The update information could not be verified, so nothing was changed.", e);
    }
  }
  private static void Check(UpdatePayload p) {
    // The file name must equal the one derived from the version, the size must be 1..MaxExeBytes,
    // and the hash must be 64 hex digits in either case.
    if (p.Product != Product || p.Version == null || !VersionPattern().IsMatch(p.Version) || p.File != FileNameFor(p.Version) || p.Size is <= 0 or > MaxExeBytes || p.Sha256 == null || !Sha256Pattern().IsMatch(p.Sha256) || p.Notes == null || p.Date == null)
      throw new UpdateException("The update information is not valid, so nothing was changed.");
  }
  public static bool IsNewer(UpdatePayload p, Version current) => Three(Version.Parse(p.Version)).CompareTo(Three(current)) > 0;
  private static Version Three(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
  private sealed record Envelope(string Payload, string Signature);
}
