/*
 * These tests cover the update path and the handover from the old copy to the new one. The update
 * client fetches a signed manifest and downloads the file it names, through an in-memory handler,
 * so no network is used. UpdateInfo signs and verifies manifests with a P-256 ECDSA key. A
 * manifest is refused when it is too large, changed after signing or served from the wrong host or
 * scheme. A download is refused and deleted when its length or hash differ. ReplacedArgs and
 * Replacement cover reading the command line the new copy is started with and deciding which old
 * file may be removed.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using PriroLix.Update;

namespace PriroLix.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Responses must come back from this https host; the redirect tests answer with other URIs to
    /// check this.
    /// </summary>
    private static readonly Uri Base = new("https://updates.test/downloads/");
    private readonly string _dir = Directory.CreateTempSubdirectory("prirolix-update-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The served executable; each payload records its exact length and SHA-256 hash.
    /// </summary>
    private static readonly byte[] Exe = Encoding.ASCII.GetBytes("MZ a new version");

    /// <summary>
    /// The file name is derived from the version, and the hash is uppercase hex, as
    /// Convert.ToHexString writes it.
    /// </summary>
    private static UpdatePayload Payload(string version = "0.7.0", byte[]? body = null) =>
        new(UpdateInfo.Product, version, UpdateInfo.FileNameFor(version), (body ?? Exe).Length,
            Convert.ToHexString(SHA256.HashData(body ?? Exe)), "2026-12-01", "Faster.");

    /// <summary>Answers every request from the test's own function, as a server would.</summary>
    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = answer(request);
            // When the test's answer sets no RequestMessage, the original request is attached, so
            // the client sees the URI it asked for.
            response.RequestMessage ??= request;
            return Task.FromResult(response);
        }
    }

    private static UpdateClient Client(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        new(new HttpClient(new Server(answer)), Base);

    [Fact]
    public void A_signed_manifest_is_fetched_verified_and_its_file_downloaded()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        // Sign returns JSON whose "payload" property is the payload JSON in base64, alongside the
        // signature.
        var manifest = UpdateInfo.Sign(Payload(), key);
        var client = Client(r => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = r.RequestUri!.AbsolutePath.EndsWith(".json") ? new StringContent(manifest) : new ByteArrayContent(Exe),
        });

        var payload = UpdateInfo.Verify(client.FetchManifestAsync(default).Result, publicKey);
        Assert.True(UpdateInfo.IsNewer(payload, new Version(0, 6, 1)));
        Assert.False(UpdateInfo.IsNewer(payload, new Version(0, 7, 0, 5)));
        var file = Path.Combine(_dir, payload.File);
        double last = 0;
        // Progress<T> would post reports to a synchronization context or the thread pool. This
        // reporter runs inline, so last holds the final value as soon as the download ends.
        client.DownloadAsync(payload, file, new SyncProgress(p => last = p), default).Wait();
        Assert.Equal(Exe, File.ReadAllBytes(file));
        // The last report is 1.0, the whole file.
        Assert.Equal(1.0, last);
    }

    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    [Fact]
    public void A_manifest_changed_or_signed_by_another_key_is_refused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var manifest = UpdateInfo.Sign(Payload(), key);
        // The payload is changed after signing: a newer version, same signature.
        var signed = System.Text.Json.JsonDocument.Parse(manifest).RootElement.GetProperty("payload").GetString()!;
        // The version inside the payload is raised after signing while the signature is kept, so
        // verification must fail on the changed bytes.
        var changed = Encoding.UTF8.GetString(Convert.FromBase64String(signed)).Replace("0.7.0", "9.7.0");
        var swapped = manifest.Replace(signed, Convert.ToBase64String(Encoding.UTF8.GetBytes(changed)));

        Assert.Throws<UpdateException>(() => UpdateInfo.Verify(swapped, publicKey));
        // The manifest is signed by a freshly made key, which UpdateKeys.Current cannot verify.
        Assert.Throws<UpdateException>(() => UpdateInfo.Verify(manifest, UpdateKeys.Current));
        Assert.Throws<UpdateException>(() => UpdateInfo.Verify("not json", publicKey));
        // A payload that names another file is not even signed.
        Assert.Throws<UpdateException>(() => UpdateInfo.Sign(Payload() with { File = "other.exe" }, key));
    }

    [Fact]
    public void An_oversized_manifest_is_refused()
    {
        // One byte over the limit.
        var big = new string('x', UpdateInfo.MaxManifestBytes + 1);
        // StringContent announces its length, so the size can be refused from the header.
        var announced = Client(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(big) });
        Assert.Throws<UpdateException>(() => announced.FetchManifestAsync(default).GetAwaiter().GetResult());
        // Here no length is announced, so the limit must be enforced while the body is read.
        var unannounced = Client(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new NoLengthStream(big)) });
        Assert.Throws<UpdateException>(() => unannounced.FetchManifestAsync(default).GetAwaiter().GetResult());
    }

    /// <summary>A body whose length is not known up front, as a chunked response has.</summary>
    private sealed class NoLengthStream(string text) : MemoryStream(Encoding.ASCII.GetBytes(text))
    {
        /// <summary>
        /// A stream that cannot seek gives StreamContent no length to announce.
        /// </summary>
        public override bool CanSeek => false;
    }

    [Theory]
    [InlineData("MZ a new versioN")]
    [InlineData("MZ a new version and more")]
    [InlineData("MZ")]
    public void A_download_that_does_not_match_is_refused_and_deleted(string served)
    {
        var client = Client(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new NoLengthStream(served)) });
        var file = Path.Combine(_dir, Payload().File);
        Assert.Throws<UpdateException>(() => client.DownloadAsync(Payload(), file, null, default).GetAwaiter().GetResult());
        // A refused download leaves no file behind.
        Assert.False(File.Exists(file));
        var wrongLength = Client(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.ASCII.GetBytes(served)) });
        Assert.Throws<UpdateException>(() => wrongLength.DownloadAsync(Payload(), file, null, default).GetAwaiter().GetResult());
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void A_response_from_another_host_or_a_failed_status_is_refused()
    {
        var redirected = Client(r => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("{}"),
            RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://elsewhere.test/battery-monitor.json"),
        });
        Assert.Throws<UpdateException>(() => redirected.FetchManifestAsync(default).GetAwaiter().GetResult());
        var plain = Client(r => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("{}"),
            RequestMessage = new HttpRequestMessage(HttpMethod.Get, "http://updates.test/downloads/battery-monitor.json"),
        });
        Assert.Throws<UpdateException>(() => plain.FetchManifestAsync(default).GetAwaiter().GetResult());
        var missing = Client(_ => new HttpResponseMessage(HttpStatusCode.NotFound));
        Assert.Throws<UpdateException>(() => missing.FetchManifestAsync(default).GetAwaiter().GetResult());
        // A network failure reaches the caller as an UpdateException, not an HttpRequestException.
        var offline = Client(_ => throw new HttpRequestException("no network"));
        Assert.Throws<UpdateException>(() => offline.FetchManifestAsync(default).GetAwaiter().GetResult());
    }

    [Fact]
    public void The_new_copy_reads_who_it_replaces()
    {
        // The path and process id follow the switch, and any argument before the switch is
        // ignored.
        Assert.Equal(new ReplacedArgs(@"C:\A\old.exe", 42), ReplacedArgs.Parse(["--x", ReplacedArgs.Switch, @"C:\A\old.exe", "42"]));
        // An occurrence with an empty path is skipped and a later complete one is used.
        Assert.Equal(new ReplacedArgs("b.exe", 7), ReplacedArgs.Parse([ReplacedArgs.Switch, "", "3", ReplacedArgs.Switch, "b.exe", "7"]));
        // A process id of 0, or a missing one, gives null.
        Assert.Null(ReplacedArgs.Parse([ReplacedArgs.Switch, "a.exe", "0"]));
        Assert.Null(ReplacedArgs.Parse([ReplacedArgs.Switch, "a.exe"]));
        // The event name ends with "Updated.", the process id and the suffix.
        Assert.EndsWith("Updated.4120-x", Replacement.StartedEventName(4120, "-x"));
    }

    [Fact]
    public void Only_an_older_copy_of_this_product_beside_the_new_one_may_be_deleted()
    {
        // Only the old copy exists on disk; the new one need not.
        var old = Path.Combine(_dir, "CalvedorBatteryMonitor-0.6.0.exe");
        var fresh = Path.Combine(_dir, "CalvedorBatteryMonitor-0.7.0.exe");
        File.WriteAllText(old, "");
        Func<string, string?> product = _ => UpdateInfo.ProductName;
        // Deletion is allowed only when the old copy exists in the same directory as the new one
        // and is a different file. It must also be an executable that the product lookup names as
        // this product.
        Assert.True(Replacement.MayDelete(old, fresh, product));
        Assert.False(Replacement.MayDelete(old, old, product));
        Assert.False(Replacement.MayDelete(old, Path.Combine(_dir, "sub", "new.exe"), product));
        Assert.False(Replacement.MayDelete(old, fresh, p => p == old ? "Other" : UpdateInfo.ProductName));
        Assert.False(Replacement.MayDelete(old, fresh, _ => null));
        Assert.False(Replacement.MayDelete(Path.Combine(_dir, "gone.exe"), fresh, product));
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "");
        Assert.False(Replacement.MayDelete(Path.Combine(_dir, "notes.txt"), fresh, product));
    }
}
