/*
 * UpdateProtocol sends one authenticated GET to the configured server's /nic/update endpoint,
 * carrying the hostname, Basic credentials and the installation identity headers, and turns the
 * reply into an UpdateResult. Status codes are checked first, and only a success status reaches
 * Parse, which turns the body into a success or a mapped error. Timeouts and connection failures
 * come back as retryable results rather than exceptions, while cancellation by the caller's token
 * still propagates. Schedule.RetrySeconds turns the failure count and the permanent flag into the
 * wait before the next attempt.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZenmeTro.Core
{
    /// <summary>
    /// Success is set to true only by Parse. In the code shown, State is filled in only by the
    /// collision branch.
    /// </summary>
    public sealed class UpdateResult
    {
        public bool Success { get; set; }
        public bool PermanentError { get; set; }
        public string Ip { get; set; }
        public string Message { get; set; }
        public string State { get; set; }
        /// <summary>
        /// Builds a failed result, so Success stays false and Ip and State stay null.
        /// </summary>
        public static UpdateResult Error(string message, bool permanent = false) { return new UpdateResult { Message = message, PermanentError = permanent }; }
    }

    public sealed class UpdateProtocol : IDisposable
    {
        /// <summary>
        /// Each CheckAsync call on this instance reuses this one client until Dispose.
        /// </summary>
        private readonly HttpClient http;
        /// <summary>
        /// The default handler turns off redirects, so a 3xx reply reaches CheckAsync as a response
        /// instead of being followed along with the Authorization header.
        /// </summary>
        public UpdateProtocol() : this(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false }) { }
        public UpdateProtocol(HttpMessageHandler handler)
        {
            // Any reply longer than 4096 bytes fails the read and is reported through the
            // HttpRequestException branch.
            http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 4096 };
        }

        public async Task<UpdateResult> CheckAsync(ClientConfig config, CancellationToken cancellation, InstallationIdentity identity)
        {
            // Invalid config or identity throws before any request is sent, instead of being
            // returned as an UpdateResult.
            config.Validate();
            if (identity == null) throw new ArgumentException("Installation identity is required.");
            identity.Validate();
            // Only the hostname is escaped, so characters such as & or spaces cannot add query
            // parameters. Server is inserted as it is, after config.Validate has run.
            Uri uri = new Uri("https://" + config.Server + "/nic/update?hostname=" + Uri.EscapeDataString(config.Hostname));
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // For example, username u and password p give "u:p", which is sent as "Basic
                // dTpw".
                string pair = config.Username + ":" + config.Password;
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)));
                request.Headers.UserAgent.ParseAdd(Product.UserAgent);
                request.Headers.Add("X-DDNS-Installation-ID", identity.Id);
                request.Headers.Add("X-DDNS-Ownership-Token", identity.Token);
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                try
                {
                    // ResponseContentRead buffers the whole body inside SendAsync, which is where
                    // the 4096-byte limit is enforced.
                    using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellation).ConfigureAwait(false))
                    {
                        // Trimming lets a trailing newline still match "collision" exactly.
                        string body = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
                        // A 409 status counts as a collision hold only when the body is exactly
                        // "collision". Any other 409 falls through to the retry branch.
                        if (response.StatusCode == HttpStatusCode.Conflict && body == "collision") return new UpdateResult {
                            State = "Name collision", PermanentError = true,
                            Message = "Competing IP updates triggered a hold. No further IP changes will be made until an Admin reviews Collision protection in Domain Details." };
                        // Rejected credentials are permanent, so the caller waits the long
                        // interval instead of retrying quickly.
                        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden) return UpdateResult.Error("DDNS credentials were rejected. Check the username, password and allowed credentials for this hostname.", true);
                        // Redirects are not followed, so a 3xx reply shows up here and is treated
                        // as permanent.
                        if ((int)response.StatusCode >= 300 && (int)response.StatusCode <= 399) return UpdateResult.Error("The update server returned a redirect. Credentials were not forwarded.", true);
                        // Any other failure status, such as 500 or 404, is retryable.
                        if (!response.IsSuccessStatusCode) return UpdateResult.Error("Server has not confirmed DNS yet (HTTP " + (int)response.StatusCode + "). Will retry.");
                        return Parse(body);
                    }
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return UpdateResult.Error("The connection timed out. Will retry automatically."); }
                catch (HttpRequestException) { return UpdateResult.Error("Cannot connect securely to the server. Check internet connectivity and the server certificate. Will retry."); }
            }
        }

        /// <summary>
        /// Success requires exactly two tokens: "good" or "nochg", followed by a public IPv4
        /// address. Anything else, including a "good" with a private address, goes to the error
        /// switch.
        /// </summary>
        public static UpdateResult Parse(string body)
        {
            string[] parts = (body ?? "").Trim().Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && (parts[0] == "good" || parts[0] == "nochg"))
            {
                IPAddress ip;
                if (IPAddress.TryParse(parts[1], out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && IsPublic(ip))
                    return new UpdateResult { Success = true, Ip = ip.ToString(), Message = parts[0] == "good" ? "DNS updated. Service is operational." : "DNS is synced. Service is operational." };
            }
            // An empty body maps to "" and reaches the default case, as does "good" or "nochg"
            // with an unacceptable address.
            switch (parts.Length == 0 ? "" : parts[0])
            {
                case "badauth": return UpdateResult.Error("DDNS credentials were rejected. Check the username, password and hostname permissions.", true);
                case "nohost": return UpdateResult.Error("Hostname unavailable: invalid, reserved, deleted, blacklisted, or automatic creation is blocked. Check the dashboard.", true);
                case "badagent": return UpdateResult.Error("The server rejected this client request. Check for a client update.", true);
                // Unlike the other known codes, 911 is retryable rather than permanent.
                case "911": return UpdateResult.Error("DNS is pending, paused, or temporarily unavailable. Will retry.");
                default: return UpdateResult.Error("The server returned an unrecognized response. DNS has not been confirmed.");
            }
        }
        /// <summary>
        /// Rejects the 0/8, 10/8, 127/8, 169.254/16, 172.16/12, 192.168/16 and 100.64/10 ranges,
        /// plus everything from 224 upward (multicast and reserved).
        /// </summary>
        private static bool IsPublic(IPAddress ip)
        {
            // Parse calls this only for InterNetwork addresses, so the array has four bytes and
            // b[1] exists.
            byte[] b = ip.GetAddressBytes();
            if (b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224) return false;
            if (b[0] == 169 && b[1] == 254) return false;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;
            // A /10 fixes the top two bits of the second octet, so 100.64 to 100.127 are rejected.
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;
            return true;
        }
        public void Dispose() { http.Dispose(); }
    }

    /// <summary>
    /// Computes the wait before the next update attempt.
    /// </summary>
    public static class Schedule
    {
        /// <summary>
        /// Permanent errors wait 15 minutes. Otherwise the wait doubles from 30 seconds for
        /// failures of 1 or less: 30, 60, 120, 240, 480, and then stays at the 900 cap from the
        /// sixth failure on. The shift is capped at 5, so it cannot overflow.
        /// </summary>
        public static int RetrySeconds(int failures, bool permanent)
        {
            if (permanent) return 900;
            // For example, failures = 0 or below clamps the shift to 0 and gives 30. failures =
            // 100 clamps the shift to 5, giving 960, which the outer Min lowers to 900.
            return Math.Min(900, 30 * (1 << Math.Min(Math.Max(failures - 1, 0), 5)));
        }
    }
}
