/*
 * Holds the shared constants, settings and message types passed between the engine and the pipe,
 * plus validation of user-entered settings. ClientConfig.Validate normalizes fields in place and
 * throws ArgumentException with a user-facing message, which the engine returns as the reply
 * error. The Copy methods use MemberwiseClone. Every copied property is a string, int or bool, so
 * copies can be changed without affecting the original.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ZenmeTro.Core {
    public static class Product {
        public const string ServiceName = "ZenmeTroUpdater"; public const string PipeName = @"DynHost.Updater.v1";
        /// <summary>
        /// Drops anything after '+' in the informational version; for example, "1.2.3+abc" becomes
        /// "1.2.3".
        /// </summary>
        public static string Version { get; } = typeof(Product).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion.Split('+')[0];
        public static string UserAgent => "DynHost-Windows/" + Version + (Environment.Is64BitProcess ? " (x64)" : " (x86)");
        /// <summary>
        /// A new serializer per call. Its length limit matches the 16384-byte frame limit, and
        /// nesting is capped at 12 levels.
        /// </summary>
        public static JavaScriptSerializer Json() => new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 12 };
    }

    public sealed class ClientConfig {
        public string Hostname { get; set; }
        public string Server { get; set; } = "update.dynhost.example";
        public string Username { get; set; }
        public string Password { get; set; }
        public int IntervalSeconds { get; set; } = 60;
        public bool Paused { get; set; }

        public ClientConfig Copy() { return (ClientConfig)MemberwiseClone(); }
        /// <summary>
        /// Used for every reply that carries a config, so the DDNS password never leaves the
        /// service.
        /// </summary>
        public ClientConfig PublicCopy() { var copy = Copy(); copy.Password = ""; return copy; }
        public void Validate() {
            // Trims, drops one trailing dot and lowercases, so the same name typed in any case or
            // with a final dot is accepted.
            Hostname = (Hostname ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            // Allows exactly one label of 1 to 63 letters, digits or hyphens, not starting or
            // ending with a hyphen, followed by the fixed suffix.
            if (!Regex.IsMatch(Hostname, @"^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.dynhost\.example$")) throw new ArgumentException("Enter a hostname such as mysite.dynhost.example.");
            // Only the first label is checked against the reserved names.
            if (new[] { "update", "updates", "dashboard", "www", "api", "admin", "mail", "ns1", "ns2", "ns3" }.Contains(Hostname.Split('.')[0])) throw new ArgumentException("That hostname is reserved for infrastructure.");
            Server = (Server ?? "").Trim().ToLowerInvariant();
            // Lowercased first, so only the two listed servers are accepted, in any case.
            if (Server != "update.dynhost.example" && Server != "updates.dynhost.example") throw new ArgumentException("Use update.dynhost.example or updates.dynhost.example. Connections always use HTTPS.");
            Username = (Username ?? "").Trim();
            // Trimmed to 1 to 64 characters, with no control characters or colons.
            if (Username.Length == 0 || Username.Length > 64 || Username.Any(c => char.IsControl(c) || c == ':')) throw new ArgumentException("Enter a valid DDNS username (without a colon).");
            // The password is not trimmed; it must be 1 to 256 characters with no control
            // characters.
            if (string.IsNullOrEmpty(Password) || Password.Length > 256 || Password.Any(char.IsControl)) throw new ArgumentException("Enter the DDNS password from dashboard Settings.");
            // The interval must be between 30 and 3600 seconds inclusive; it also sets the
            // worker's wait after a successful check.
            if (IntervalSeconds < 30 || IntervalSeconds > 3600) throw new ArgumentException("Check-in interval must be between 30 and 3,600 seconds.");
        }
    }

    public sealed class ClientStatus {
        /// <summary>
        /// These defaults describe an unconfigured engine; the engine builds a fresh instance when
        /// settings are saved.
        /// </summary>
        public string State { get; set; } = "Setup needed"; public string Message { get; set; } = "Open the client to configure your hostname.";
        public string Hostname { get; set; }
        public string ConfirmedIp { get; set; }
        public string LastSuccessUtc { get; set; }
        public string LastAttemptUtc { get; set; }
        public string NextCheckUtc { get; set; }
        public string LastIpChangeUtc { get; set; }
        public int IntervalSeconds { get; set; } = 60;
        public bool Configured { get; set; }
        public string InstallationId { get; set; }
        public bool Paused { get; set; }
        public ClientStatus Copy() { return (ClientStatus)MemberwiseClone(); }
    }

    public sealed class RpcRequest { public string Operation { get; set; } public string Token { get; set; } public string Password { get; set; } public string NewPassword { get; set; } public ClientConfig Config { get; set; } }
    public sealed class RpcReply {
        /// <summary>
        /// ApplicationPasswordRequired defaults to true, so failure replies never report it as
        /// disabled.
        /// </summary>
        public bool Ok { get; set; } public string Error { get; set; } public string Token { get; set; } public bool Configured { get; set; } public ClientConfig Config { get; set; } public ClientStatus Status { get; set; } public int SavedPasswordLength { get; set; } public bool ApplicationPasswordRequired { get; set; } = true;
        public static RpcReply Failure(string message) { return new RpcReply { Error = message }; }
    }
    public sealed class InstallationIdentity {
        public string Id { get; set; } public string Token { get; set; }
        public static InstallationIdentity Create() {
            // Token is 32 random bytes written as 64 lowercase hex characters, and Id is a GUID in
            // "N" form, which is 32 hex characters; Validate checks exactly these shapes.
            var bytes = new byte[32]; using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return new InstallationIdentity { Id = Guid.NewGuid().ToString("N"), Token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant() };
        }
        public void Validate() {
            // \A and \z anchor the whole string, so a trailing newline, which $ would accept, is
            // rejected.
            if (!Regex.IsMatch(Id ?? "", @"\A[a-f0-9]{32}\z") || !Regex.IsMatch(Token ?? "", @"\A[a-f0-9]{64}\z")) throw new System.IO.InvalidDataException("Invalid stored installation identity.");
        }
    }
}
