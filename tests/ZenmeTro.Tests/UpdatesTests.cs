/*
 * Tests the update checker and installer download against a fake HTTP handler instead of the
 * network. Serving answers the manifest URL with a serialized release, the x64 installer URL with
 * fixed bytes, and any other URL with 404. Most tests change one field of an otherwise valid
 * release and expect it to be refused. Others check that downloads are verified by length and hash
 * and that no file is left after a failure.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ZenmeTro.Core;
using Xunit;

namespace ZenmeTro.Tests;

public sealed class UpdatesTests : IDisposable
{
    /// <summary>
    /// Eight bytes starting with the MZ executable signature act as the installer, matching the
    /// default SizeBytes of 8 in Release.
    /// </summary>
    private static readonly byte[] Installer = { (byte)'M', (byte)'Z', 1, 2, 3, 4, 5, 6 };
    /// <summary>
    /// Uppercase hex digest with the dashes removed, used as each installer's Sha256 unless a test
    /// overrides it.
    /// </summary>
    private static readonly string Hash = BitConverter.ToString(SHA256.Create().ComputeHash(Installer)).Replace("-", "");
    private readonly string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    /// <summary>
    /// File.Delete does not throw for a missing file, so Dispose also works for tests that expect
    /// no file to exist.
    /// </summary>
    public void Dispose() => File.Delete(file);

    /// <summary>
    /// Both architectures share the sha256, size and url overrides. With no url given, each gets
    /// its own URL containing the version, and the defaults give a valid release.
    /// </summary>
    private static ClientRelease Release(string version = "1.1.0", string sha256 = null, long size = 8, string url = null, int schema = 1)
    {
        ReleaseInstaller For(string architecture) => new() { Url = url ?? $"https://ddns.rip/downloads/DDNS.rip-Setup-{version}-{architecture}.exe", Sha256 = sha256 ?? Hash, SizeBytes = size };
        return new ClientRelease { Schema = schema, Version = version, X86 = For("x86"), X64 = For("x64") };
    }

    private static SoftwareUpdates Server(Func<HttpRequestMessage, HttpResponseMessage> answer) => new(new Handler(answer));

    /// <summary>
    /// The padding goes after the JSON, so a test can enlarge the body without changing the release
    /// that is parsed.
    /// </summary>
    private static SoftwareUpdates Serving(ClientRelease release, string padding = "") => Server(request => request.RequestUri.AbsoluteUri == SoftwareUpdates.ManifestUrl
        ? Handler.Text(Product.Json().Serialize(release) + padding)
        : request.RequestUri.AbsoluteUri == release.X64.Url ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) } : new HttpResponseMessage(HttpStatusCode.NotFound));

    /// <summary>
    /// Blocks on the task and returns the exception it threw. GetResult rethrows that exception
    /// itself rather than an AggregateException, so callers can check its type or message.
    /// </summary>
    private static Exception Failure(Task task) => Assert.ThrowsAny<Exception>(() => task.GetAwaiter().GetResult());

    [Fact]
    public async Task CheckAcceptsAValidManifest()
    {
        using var updates = Serving(Release());
        var release = await updates.CheckAsync(CancellationToken.None);
        Assert.Equal(("1.1.0", Hash), (release.Version, release.X64.Sha256));
    }

    [Fact]
    public async Task DownloadWritesAVerifiedInstaller()
    {
        int last = 0;
        using var updates = Serving(Release());
        // SyncProgress reports inline, so the final value is already recorded when the await
        // returns, and it must be 100.
        await updates.DownloadAsync(Release(), true, "1.0.0", file, new SyncProgress(percent => last = percent), CancellationToken.None);
        SoftwareUpdates.VerifyInstaller(file, Release().X64);
        Assert.Equal(Installer, File.ReadAllBytes(file));
        Assert.Equal(100, last);
    }

    [Theory]
    [InlineData(2, "1.1.0", null, null, 8), InlineData(1, "1.1", null, null, 8), InlineData(1, "1.1.0", "https://ddns.rip/downloads/other.exe", null, 8)]
    [InlineData(1, "1.1.0", null, "not-a-hash", 8), InlineData(1, "1.1.0", null, null, 1), InlineData(1, "1.1.0", null, null, 32 * 1024 * 1024 + 1)]
    public void CheckRefusesAnInvalidManifest(int schema, string version, string url, string sha256, long size)
    {
        using var updates = Serving(Release(version, sha256, size, url, schema));
        Assert.IsType<InvalidDataException>(Failure(updates.CheckAsync(CancellationToken.None)));
    }

    [Fact]
    public void CheckRefusesAnOversizedManifestAndFailedReplies()
    {
        // 16 KiB of trailing spaces make the body larger while the JSON stays valid, so the
        // expected message comes from the size check.
        using var large = Serving(Release(), new string(' ', 16 * 1024));
        Assert.Equal("Release information was too large.", Failure(large.CheckAsync(CancellationToken.None)).Message);
        // A bare 302 reply with no content has to end as HttpRequestException.
        using var missing = Server(_ => new HttpResponseMessage(HttpStatusCode.Found));
        Assert.IsType<HttpRequestException>(Failure(missing.CheckAsync(CancellationToken.None)));
    }

    [Fact]
    public void OnlyANewerReleaseIsNewer()
    {
        // A final release is newer than its own rc, beta is newer than alpha, and a pre-release is
        // not newer than its final version.
        Assert.True(SoftwareUpdates.IsNewer(Release("1.1.0"), "1.1.0-rc.2"));
        Assert.True(SoftwareUpdates.IsNewer(Release("1.1.0-beta.1"), "1.1.0-alpha.9"));
        Assert.False(SoftwareUpdates.IsNewer(Release("1.1.0-rc.1"), "1.1.0"));
        using var updates = Serving(Release("1.0.0"));
        // A release equal to the current version 1.0.0 is refused even though the server would
        // deliver it.
        Assert.IsType<InvalidDataException>(Failure(updates.DownloadAsync(Release("1.0.0"), true, "1.0.0", file, null, CancellationToken.None)));
    }

    [Fact]
    public void DownloadRefusesAWrongLengthOrHashAndLeavesNoFile()
    {
        // ByteArrayContent sets Content-Length to 9 while the release declares 8, so the mismatch
        // can be found from the header.
        using var declared = Server(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[9]) });
        Assert.StartsWith("The installer size does not match", Failure(declared.DownloadAsync(Release(), true, "1.0.0", file, null, CancellationToken.None)).Message);
        // With Content-Length cleared there is no declared size, so the same 9 bytes can only be
        // caught while streaming, once more than 8 have arrived.
        using var longer = Server(_ => { var content = new ByteArrayContent(new byte[9]); content.Headers.ContentLength = null; return new HttpResponseMessage(HttpStatusCode.OK) { Content = content }; });
        Assert.Equal("The installer download exceeded its expected size.", Failure(longer.DownloadAsync(Release(), true, "1.0.0", file, null, CancellationToken.None)).Message);
        using var updates = Serving(Release());
        // The correct bytes are served but the expected hash is different, so only the hash check
        // can fail.
        Assert.Equal("The installer verification failed. Nothing has been installed.", Failure(updates.DownloadAsync(Release(sha256: new string('0', 64)), true, "1.0.0", file, null, CancellationToken.None)).Message);
        // After all three failures the target path must not exist, which shows that rejected
        // downloads are removed.
        Assert.False(File.Exists(file));
    }

    /// <summary>
    /// Calls the callback on the reporting thread, whereas Progress&lt;T&gt; posts its reports, so
    /// the test sees every value before the download task completes.
    /// </summary>
    private sealed class SyncProgress : IProgress<int>
    {
        private readonly Action<int> report;
        public SyncProgress(Action<int> report) { this.report = report; }
        public void Report(int value) => report(value);
    }
}
