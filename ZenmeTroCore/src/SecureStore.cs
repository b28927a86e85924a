/*
 * Persists the client's settings, identity and local password hash as one JSON document encrypted
 * with machine-scoped DPAPI, in a directory whose access list is locked down. Save does not create
 * the directory, so EnsureDirectory has to run first for the file to pick up the restricted
 * permissions. Load decrypts and validates the file, returning null when nothing is stored.
 * SetPassword and Verify only read and write the Salt, Iterations and PasswordHash fields of a
 * SavedState using PBKDF2-SHA256, so a password change reaches disk only after Save.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace ZenmeTro.Core
{
    public sealed class SavedState
    {
        public ClientConfig Config { get; set; }
        public InstallationIdentity Identity { get; set; }
        public string Salt { get; set; }
        public string PasswordHash { get; set; }
        /// <summary>
        /// New states start at the lowest iteration count that Load accepts.
        /// </summary>
        public int Iterations { get; set; } = 210000;
        public bool ApplicationPasswordDisabled { get; set; }
    }

    public sealed class SecureStore
    {
        private readonly string directory;
        public static string DefaultDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DDNS.rip"); }
        }
        public SecureStore(string directory) { this.directory = directory; }
        private string FilePath { get { return Path.Combine(directory, "settings.dat"); } }

        public void EnsureDirectory()
        {
            Directory.CreateDirectory(directory);
            // Refuses a directory that is a reparse point, such as a junction or symbolic link,
            // before its permissions are replaced.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Configuration directory must not be a link.");
            DirectorySecurity security = new DirectorySecurity();
            // Drops inherited rules without copying them, so only the three accounts below can
            // access the directory, and their rules are inherited by subfolders and files.
            security.SetAccessRuleProtection(true, false);
            WellKnownSidType[] sids = { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalServiceSid };
            foreach (WellKnownSidType sid in sids)
            {
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            }
            Directory.SetAccessControl(directory, security);
        }

        public SavedState Load()
        {
            // A missing file means nothing has been saved yet, so callers get null rather than an
            // exception.
            if (!File.Exists(FilePath)) return null;
            byte[] encrypted = File.ReadAllBytes(FilePath);
            // LocalMachine scope ties the file to this computer, and no extra entropy is used.
            byte[] bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
            try
            {
                SavedState state = Product.Json().Deserialize<SavedState>(Encoding.UTF8.GetString(bytes));
                state.Config.Validate();
                if (state.Identity != null) state.Identity.Validate();
                // Iterations must lie in 210000..2000000, and the salt and hash must each decode
                // to exactly 32 bytes, which matches what SetPassword writes.
                if (state.Iterations < 210000 || state.Iterations > 2000000 ||
                    Convert.FromBase64String(state.Salt).Length != 32 || Convert.FromBase64String(state.PasswordHash).Length != 32)
                    throw new InvalidDataException("Invalid stored credentials.");
                return state;
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        public void Save(SavedState state)
        {
            string json = Product.Json().Serialize(state);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            byte[] encrypted;
            // The plaintext JSON bytes are wiped even if encryption throws.
            try { encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine); }
            finally { Array.Clear(bytes, 0, bytes.Length); }

            // Writes to a sibling temp file, flushes it through to disk, then swaps it in, so a
            // crash partway through the write leaves the previous settings.dat intact.
            string temp = FilePath + ".new";
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(encrypted, 0, encrypted.Length);
                stream.Flush(true);
            }
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
            else File.Move(temp, FilePath);
        }

        public static void SetPassword(SavedState state, string password, bool allowRemoval = false)
        {
            // An empty password is accepted only with allowRemoval, and any other password needs 5
            // to 128 characters. A 4-character password, or an empty one without allowRemoval,
            // throws.
            if (password == null || (password.Length == 0 ? !allowRemoval : password.Length < 5 || password.Length > 128))
                throw new ArgumentException("Choose a local application password between 5 and 128 characters.");
            byte[] salt = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(salt); }
            state.Salt = Convert.ToBase64String(salt);
            state.Iterations = 210000;
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password, salt, state.Iterations, HashAlgorithmName.SHA256))
                state.PasswordHash = Convert.ToBase64String(kdf.GetBytes(32));
            // Even an empty password is stored as a hash, and this flag is what records that the
            // password was removed.
            state.ApplicationPasswordDisabled = password.Length == 0;
        }

        public static bool Verify(SavedState state, string password)
        {
            // Null and over-long input fail without running the costly derivation.
            if (password == null || password.Length > 128) return false;
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password, Convert.FromBase64String(state.Salt), state.Iterations, HashAlgorithmName.SHA256))
            {
                byte[] actual = kdf.GetBytes(32);
                byte[] expected = Convert.FromBase64String(state.PasswordHash);
                int diff = 0;
                // Accumulates every byte difference instead of returning at the first mismatch, so
                // the loop's duration does not depend on how many leading bytes matched.
                for (int i = 0; i < actual.Length; i++) diff |= actual[i] ^ expected[i];
                return diff == 0;
            }
        }
    }
}
