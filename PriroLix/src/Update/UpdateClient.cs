using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using PriroLix.Core;

namespace PriroLix.Update;

/// <summary>The update manifest the site publishes.</summary>
public sealed record UpdatePayload(string Product, string Version, string File, long Size, string Sha256, string Date, string Notes);

public sealed class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Fetches the published manifest and binary. It never runs anything fetched, and it treats the
/// download as untrusted until the size and SHA-256 check both pass, no matter which network path
/// delivered it: a response that did not end at the configured host is refused.
/// </summary>
public sealed class UpdateClient
{
    /// <summary>
    /// Network, status, redirect and idle failures all end in this one message, so the user always
    /// gets the same actionable explanation.
    /// </summary>
    const string Unreachable = "Could not reach www.pelnoza.com. Check the internet connection and try again.";

    private readonly HttpClient _http;
    private readonly Uri _baseAddress;
    private readonly TimeSpan _idle;

    /// <param name="idleTimeout">
    /// How long a download may go without producing a byte before it is abandoned with an explanation, instead of
    /// the progress bar and the Cancel button freezing with no way out. Defaults to 30 seconds.
    /// </param>
    public UpdateClient(HttpClient http, Uri baseAddress, TimeSpan? idleTimeout = null)
    {
        _http = http;
        _baseAddress = baseAddress;
        _idle = idleTimeout ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>The manifest's address under the configured base address.</summary>
    public Uri ManifestAddress => new(_baseAddress, UpdateInfo.ManifestName);

    public Uri ExeAddress(UpdatePayload p) => new(_baseAddress, p.File);

    /// <summary>Fetches the manifest text, refusing anything larger than 64 KiB.</summary>
    public async Task<string> FetchManifestAsync(CancellationToken ct)
    {
        // The manifest is a few hundred bytes; a hostile or broken server must not be able to hand over something that fills memory.
        using var response = await SendAsync(ManifestAddress, ct);
        // ContentLength may be absent. The bounded read below catches that case.
        if (response.Content.Headers.ContentLength is > UpdateInfo.MaxManifestBytes)
            throw new UpdateException(Unreachable);
        await using var body = await OpenAsync(response, ct);
        // One spare byte lets an oversize body show itself: reading 65,537 bytes proves the 64 KiB
        // limit was exceeded.
        var buffer = new byte[UpdateInfo.MaxManifestBytes + 1];
        int read, total = 0;
        while (total < buffer.Length && (read = await ReadAsync(body, buffer.AsMemory(total), ct)) > 0)
            total += read;
        if (total > UpdateInfo.MaxManifestBytes)
            throw new UpdateException(Unreachable);
        return Encoding.UTF8.GetString(buffer, 0, total);
    }

    /// <summary>
    /// Downloads to a file and verifies length and SHA-256 against the manifest that advertised them.
    /// On any mismatch the partial file is deleted and the caller sees an <see cref="UpdateException"/>.
    /// </summary>
    public async Task DownloadAsync(UpdatePayload p, string destination, IProgress<double>? progress, CancellationToken ct)
    {
        int read;
        try
        {
            using var response = await SendAsync(ExeAddress(p), ct);
            // A missing header is not an error here. The byte count below still enforces the size.
            if (response.Content.Headers.ContentLength is { } announced && announced != p.Size)
                throw new UpdateException("The downloaded file is not the one that was announced, so nothing was changed.");
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            // FileMode.Create truncates any earlier file at the destination.
            await using (var file = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            await using (var body = await OpenAsync(response, ct))
            {
                // With Size 100,000 and one full read done, the next request is 18,081 bytes: the
                // 18,080 left plus one.
                var buffer = new byte[81920];
                // Asking for one byte more than remains lets a body longer than announced show up as an
                // overrun here instead of being cut off silently at the announced size.
                while (total < p.Size && (read = await ReadAsync(body, buffer.AsMemory(0, (int)Math.Min(buffer.Length, p.Size - total + 1)), ct)) > 0)
                {
                    total += read;
                    if (total > p.Size) throw new UpdateException("The downloaded file is larger than announced, so nothing was changed.");
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    progress?.Report((double)total / p.Size);
                }
            }
            // A short total means the stream ended early. The comparison ignores case because
            // ToHexString produces upper case.
            if (total != p.Size || !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), p.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("The downloaded file does not match the update information, so nothing was changed.");
        }
        catch
        {
            // This also runs on cancellation, so no partial file is left behind. The original
            // exception is rethrown.
            TryDelete(destination);
            throw;
        }
    }

    async Task<HttpResponseMessage> SendAsync(Uri address, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            // Caches on the way must revalidate, so a stale manifest or binary is not served.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // Returns once the headers arrive, so the body is streamed instead of buffered whole.
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException e) { throw new UpdateException(Unreachable, e); }
        // Not the caller's cancellation means the request timed out, which is an unavailable connection, not a quit.
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested) { throw new UpdateException(Unreachable, e); }
        // Where the response ended up is what proves the connection reached the designated host, so a redirect to
        // another scheme or host is refused rather than trusted.
        var final = response.RequestMessage?.RequestUri ?? address;
        if (!response.IsSuccessStatusCode || final.Scheme != _baseAddress.Scheme || !string.Equals(final.Host, _baseAddress.Host, StringComparison.OrdinalIgnoreCase))
        {
            // The caller never receives this response, so it is disposed here.
            response.Dispose();
            throw new UpdateException(Unreachable);
        }
        return response;
    }

    async Task<Stream> OpenAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadAsStreamAsync(ct);
        }
        catch (Exception e) when (e is IOException or HttpRequestException)
        {
            throw new UpdateException(Unreachable, e);
        }
    }

    /// <summary>One read with an idle limit that is re-armed by every byte received, so a long but progressing download is never cut off.</summary>
    async Task<int> ReadAsync(Stream body, Memory<byte> buffer, CancellationToken ct)
    {
        // A fresh linked source per read restarts the idle timer while the caller's token still
        // cancels.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        idle.CancelAfter(_idle);
        try
        {
            return await body.ReadAsync(buffer, idle.Token);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new UpdateException(Unreachable, e);
        }
        catch (Exception e) when (e is IOException or HttpRequestException)
        {
            throw new UpdateException(Unreachable, e);
        }
    }

    static void TryDelete(string path)
    {
        // Best effort only, so a failed cleanup never hides the exception being rethrown.
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
