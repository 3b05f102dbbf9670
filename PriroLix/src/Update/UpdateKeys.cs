namespace PriroLix.Update;

/// <summary>The trusted release public key (P-256 SPKI, Base64).</summary>
public static class UpdateKeys
{
    /// <summary>
    /// Replacing this string changes which releases verify.
    /// </summary>
    public const string Current = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEf3vhfEglbV7XunwZlVwBeu1DYq86562YKSW9TXCW0JKRqtbpeC/8rwHYW8N4s3mti8uLZoBxdC5KKzzPMnV9ng==";
}
