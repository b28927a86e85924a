/*
 * Checks a fixed HTTPS manifest for a newer client release and downloads the matching installer,
 * testing each stage against the manifest. CheckAsync fetches the JSON under a size limit, and
 * Validate then pins both installer URLs to a fixed pattern and checks hash format and size
 * bounds. DownloadAsync repeats that validation and requires a strictly newer version by
 * ClientVersion ordering. It then streams the file under a size cap and finishes with
 * VerifyInstaller's length, header and SHA-256 checks, deleting the file on any failure. Each
 * network call carries its own deadline because the HttpClient never times out.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZenmeTro.Core
{
    public sealed class ClientRelease
    {
        public int Schema { get; set; }
        public string Version { get; set; }
        public ReleaseInstaller X86 { get; set; }
        public ReleaseInstaller X64 { get; set; }
        public ReleaseInstaller Installer(bool is64Bit) { return is64Bit ? X64 : X86; }
    }

    public sealed class ReleaseInstaller
    {
        public string Url { get; set; }
        public string Sha256 { get; set; }
        public long SizeBytes { get; set; }
    }

    public sealed class ClientVersion : IComparable<ClientVersion>
    {
        private readonly int[] parts;
        private ClientVersion(int[] parts) { this.parts = parts; }
        public static ClientVersion Parse(string value)
        {
            // Each numeric field has no leading zeros and at most nine digits, so int.Parse cannot
            // overflow. A null value is matched as empty and rejected.
            Match m = Regex.Match(value ?? "", @"\A(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})(?:-(alpha|beta|rc)\.([1-9][0-9]{0,8}))?\z");
            if (!m.Success) throw new InvalidDataException("The update server returned an invalid version.");
            // Ranks alpha 0, beta 1, rc 2 and a final release 3. So "1.2.0-rc.3" becomes
            // {1,2,0,2,3} and "1.2.0" becomes {1,2,0,3,0}, which sorts after its release
            // candidates.
            return new ClientVersion(new[] { int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value),
                m.Groups[4].Value == "alpha" ? 0 : m.Groups[4].Value == "beta" ? 1 : m.Groups[4].Value == "rc" ? 2 : 3,
                m.Groups[5].Success ? int.Parse(m.Groups[5].Value) : 0 });
        }
        public int CompareTo(ClientVersion other)
        {
            // Compares the five parts left to right and the first difference decides, so 1.10.0 is
            // newer than 1.9.5 because 10 > 9.
            for (int i = 0; i < parts.Length; i++) { int c = parts[i].CompareTo(other.parts[i]); if (c != 0) return c; }
            return 0;
        }
    }

    public sealed class SoftwareUpdates : IDisposable
    {
        public const string ManifestUrl = "https://ddns.rip/downloads/windows/latest.json";
        private const int MaxInstallerBytes = 32 * 1024 * 1024;
        private readonly HttpClient http;
        /// <summary>
        /// The default handler follows no redirects and uses no cookies or proxy, so a redirect
        /// arrives in GetAsync as a non-200 status and is rejected there.
        /// </summary>
        public SoftwareUpdates() : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false }) { }
        public SoftwareUpdates(HttpMessageHandler handler) { http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan }; }

        public static bool IsNewer(ClientRelease release, string currentVersion)
        {
            return ClientVersion.Parse(release.Version).CompareTo(ClientVersion.Parse(currentVersion)) > 0;
        }

        public static void Validate(ClientRelease release)
        {
            if (release == null || release.Schema != 1) throw new InvalidDataException("The update server returned unsupported release information.");
            ClientVersion.Parse(release.Version);
            // Both architectures are checked even though only one will be downloaded, so a
            // manifest with either entry wrong is rejected as a whole.
            foreach (bool is64 in new[] { false, true })
            {
                ReleaseInstaller installer = release.Installer(is64);
                // The installer URL must equal exactly this path built from the release version
                // and architecture suffix, so any other host or path fails.
                string url = "https://ddns.rip/downloads/DDNS.rip-Setup-" + release.Version + (is64 ? "-x64.exe" : "-x86.exe");
                // Size must be between 2 bytes and 32 MiB, and the lower bound leaves room for the
                // two header bytes that VerifyInstaller reads.
                if (installer == null || installer.Url != url || !Regex.IsMatch(installer.Sha256 ?? "", "\\A[0-9a-fA-F]{64}\\z") || installer.SizeBytes < 2 || installer.SizeBytes > MaxInstallerBytes)
                    throw new InvalidDataException("The update server returned an invalid installer. Nothing has been installed.");
            }
        }

        public async Task<ClientRelease> CheckAsync(CancellationToken cancellation)
        {
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(20));
                using (HttpResponseMessage response = await GetAsync(ManifestUrl, deadline.Token).ConfigureAwait(false))
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] bytes = new byte[4096]; int n;
                    while ((n = await input.ReadAsync(bytes, 0, bytes.Length, deadline.Token).ConfigureAwait(false)) > 0)
                    {
                        // Checked before writing, so the buffer never grows past 16 KiB. For
                        // example, 16,000 bytes already held plus a 4096-byte read is refused.
                        if (buffer.Length + n > 16 * 1024) throw new InvalidDataException("Release information was too large.");
                        await buffer.WriteAsync(bytes, 0, n, deadline.Token).ConfigureAwait(false);
                    }
                    ClientRelease release;
                    // Only an ArgumentException is translated here, and Validate then rejects a
                    // null or malformed release.
                    try { release = Product.Json().Deserialize<ClientRelease>(Encoding.UTF8.GetString(buffer.ToArray())); }
                    catch (ArgumentException) { throw new InvalidDataException("The update server returned unreadable release information."); }
                    Validate(release);
                    return release;
                }
            }
        }

        public async Task DownloadAsync(ClientRelease release, bool is64Bit, string currentVersion, string destination,
                                        IProgress<int> progress, CancellationToken cancellation)
        {
            Validate(release);
            // Validation is repeated here rather than relied on from CheckAsync, and an equal or
            // older version is refused.
            if (!IsNewer(release, currentVersion)) throw new InvalidDataException("This release is not newer than the installed version.");
            ReleaseInstaller installer = release.Installer(is64Bit);
            bool created = false;
            try
            {
                using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    deadline.CancelAfter(TimeSpan.FromMinutes(3));
                    using (HttpResponseMessage response = await GetAsync(installer.Url, deadline.Token).ConfigureAwait(false))
                    {
                        // A declared Content-Length is compared up front. When the server sends
                        // none, the byte count in the loop below is the only size check.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != installer.SizeBytes)
                            throw new InvalidDataException("The installer size does not match this release. Nothing has been installed.");
                        // CreateNew throws if destination already exists, so an existing file is
                        // never overwritten and, on that failure, is not deleted by the catch
                        // below.
                        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 32768, true))
                        {
                            // Set only after the file is opened, so the catch deletes only a file
                            // this call created.
                            created = true;
                            byte[] buffer = new byte[32768]; long total = 0; int n;
                            while ((n = await input.ReadAsync(buffer, 0, buffer.Length, deadline.Token).ConfigureAwait(false)) > 0)
                            {
                                total += n;
                                // Stops as soon as the body runs past the manifest size, instead
                                // of writing the excess.
                                if (total > installer.SizeBytes) throw new InvalidDataException("The installer download exceeded its expected size.");
                                await output.WriteAsync(buffer, 0, n, deadline.Token).ConfigureAwait(false);
                                // Percentage of the expected size: 8 MiB received of 32 MiB
                                // reports 25.
                                if (progress != null) progress.Report((int)((total * 100L) / installer.SizeBytes));
                            }
                            if (total != installer.SizeBytes) throw new InvalidDataException("The installer download was incomplete. Please try again.");
                        }
                    }
                    // A cancellation that lands after the last read still stops the call before
                    // verification, which reopens the now-closed file from disk.
                    deadline.Token.ThrowIfCancellationRequested();
                    VerifyInstaller(destination, installer);
                }
            }
            catch
            {
                // Any failure, including cancellation or a hash mismatch, removes the partial or
                // unverified file before rethrowing.
                if (created) File.Delete(destination);
                throw;
            }
        }

        public static void VerifyInstaller(string path, ReleaseInstaller installer)
        {
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                // The first two bytes must be 'M' and 'Z', the executable header, and the length
                // must equal the manifest size.
                if (file.Length != installer.SizeBytes || file.ReadByte() != 'M' || file.ReadByte() != 'Z')
                    throw new InvalidDataException("The downloaded file is not the expected Windows installer.");
                // Rewinds past the two header bytes just read, so the hash covers the whole file.
                file.Position = 0;
                string actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                if (!string.Equals(actual, installer.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The installer verification failed. Nothing has been installed.");
            }
        }

        private async Task<HttpResponseMessage> GetAsync(string url, CancellationToken cancellation)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.UserAgent.ParseAdd(Product.UserAgent);
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                // Returns once headers arrive, so the caller can stream the body and check its
                // size as it goes.
                HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
                // Anything but 200 fails, including redirects. The response is disposed before
                // throwing because the caller never receives it.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    int code = (int)response.StatusCode;
                    response.Dispose();
                    throw new HttpRequestException("DDNS.rip could not provide the update (HTTP " + code + "). Please try again later.");
                }
                return response;
            }
        }
        public void Dispose() { http.Dispose(); }
    }
}
