/*
 * Runs the background update loop and answers local RPC requests against one shared saved state,
 * all under a single lock. The constructor loads the store and, if needed, completes it. Handle
 * then gates operations in a fixed order: status, then first-time setup, then password unlock,
 * then token-checked operations. Every change writes the store before it replaces the in-memory
 * copy, bumps a generation counter and releases the wake semaphore so the worker re-checks at
 * once. The worker copies the config under the lock and runs the check outside it. It discards any
 * result whose generation changed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZenmeTro.Core {
    public sealed class ClientEngine : IDisposable {
        /// <summary>
        /// Guards saved, status, sessions, the counters and lastNetworkWake; RPC handling, the
        /// worker and the network debounce all take it.
        /// </summary>
        private readonly object gate = new object();
        private readonly SecureStore store;
        private readonly UpdateProtocol protocol;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// The maximum count of 1 folds any number of Wake calls into one pending signal.
        /// </summary>
        private readonly SemaphoreSlim wake = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Every expiry, lockout and debounce time is compared against this clock, so tests can
        /// inject one; it defaults to UtcNow.
        /// </summary>
        private readonly Func<DateTime> clock;
        /// <summary>
        /// Keyed by the token string handed to the caller; each entry binds the token to the
        /// Windows SID that unlocked it.
        /// </summary>
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private ClientStatus status = new ClientStatus();
        /// <summary>
        /// Null means not yet configured, unless loadFailed is also set.
        /// </summary>
        private SavedState saved;
        private bool loadFailed;
        /// <summary>
        /// generation changes on each config edit so the worker can drop stale results; failures
        /// counts consecutive failed checks for retry scheduling; badPasswords counts wrong unlocks
        /// since the last success or lockout.
        /// </summary>
        private int generation, failures, badPasswords;
        /// <summary>
        /// lockedUntil blocks unlocks for 30 seconds after five wrong passwords; nextAuth spaces
        /// all attempts at least one second apart.
        /// </summary>
        private DateTime lockedUntil = DateTime.MinValue, nextAuth = DateTime.MinValue;
        private Task worker;
        private sealed class Session { public string Sid; public DateTime Expires; }

        public ClientEngine(SecureStore store, UpdateProtocol protocol, Func<DateTime> clock = null) {
            this.store = store; this.protocol = protocol; this.clock = clock ?? (() => DateTime.UtcNow);
            try {
                saved = store.Load();
                // State saved without an identity gets one, which is persisted right away so the
                // same Id is kept from then on.
                if (saved != null && saved.Identity == null) { saved.Identity = InstallationIdentity.Create(); store.Save(saved); }
            } catch (Exception ex) when (ex is System.IO.IOException || ex is CryptographicException || ex is ArgumentException || ex is NullReferenceException || ex is FormatException) {
                loadFailed = true; saved = null;
                status.State = "Configuration error";
                status.Message = "Saved configuration cannot be read. Repair the installation or uninstall and reinstall. Configuration has not been reset.";
            }
            // ApplyStatus dereferences saved, its Identity and its Config, so it runs only once
            // loading succeeded.
            if (saved != null) ApplyStatus();
        }
        public void Start() {
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
            worker = Task.Run(RunAsync);
        }
        /// <summary>
        /// Resets State, Message and NextCheckUtc from the saved config but keeps ConfirmedIp and
        /// the timestamps; save replaces status first so they clear there.
        /// </summary>
        private void ApplyStatus() { status.InstallationId = saved.Identity.Id; status.Configured = true; status.Hostname = saved.Config.Hostname; status.IntervalSeconds = saved.Config.IntervalSeconds; status.Paused = saved.Config.Paused; status.State = saved.Config.Paused ? "Paused" : "Connecting"; status.Message = saved.Config.Paused ? "Updates are paused. Resume to keep this hostname current." : "Connecting securely to DynHost…"; status.NextCheckUtc = null; }
        public ClientStatus Snapshot() { lock (gate) return status.Copy(); }
        /// <summary>
        /// A full semaphore means a wake is already pending, so the exception is ignored.
        /// </summary>
        public void Wake() { try { wake.Release(); } catch (SemaphoreFullException) { } }
        private DateTime lastNetworkWake = DateTime.MinValue;
        public void NetworkResumed() {
            // Debounce: events within 10 seconds of the last accepted one are dropped. For
            // example, events at t=0, 4 and 12 wake the worker at 0 and 12, and the event at 4 is
            // ignored.
            lock (gate) { if ((clock() - lastNetworkWake).TotalSeconds < 10) return; lastNetworkWake = clock(); }
            Wake();
        }
        private void OnNetworkChanged(object sender, EventArgs e) { NetworkResumed(); }
        /// <summary>
        /// Only a transition to available counts; losing the network does not wake the worker.
        /// </summary>
        private void OnAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) { if (e.IsAvailable) NetworkResumed(); }
        /// <summary>
        /// The whole request runs under gate, so requests from the four pipe listeners are
        /// serialized with each other and with the worker's reads.
        /// </summary>
        public RpcReply Handle(RpcRequest request, string callerSid, bool elevatedAdministrator) {
            if (request == null || callerSid == null) return RpcReply.Failure("Invalid request.");
            lock (gate) {
                try {
                    // Needs no token. Configured is also true after a load failure, so the client
                    // shows the error instead of offering setup.
                    if (request.Operation == "status") return new RpcReply { Ok = true, Configured = saved != null || loadFailed, Status = status.Copy(), ApplicationPasswordRequired = saved == null || !saved.ApplicationPasswordDisabled };
                    if (loadFailed) return RpcReply.Failure(status.Message);
                    if (request.Operation == "setup") {
                        if (saved != null) return RpcReply.Failure("Already configured. Unlock to make changes.");
                        if (!elevatedAdministrator) return RpcReply.Failure("First-time setup requires Windows administrator approval. Run the client as administrator.");
                        if (request.Config == null) return RpcReply.Failure("Configuration is missing.");
                        // Validate normalizes the fields in place and throws ArgumentException,
                        // which the catch below returns as the reply error. Setup always starts
                        // unpaused.
                        request.Config.Validate(); request.Config.Paused = false;
                        var next = new SavedState { Config = request.Config.Copy(), Identity = InstallationIdentity.Create() };
                        // The store is written before saved is assigned, so a failed write leaves
                        // the engine unconfigured.
                        SecureStore.SetPassword(next, request.NewPassword, false); store.Save(next); saved = next; generation++; ApplyStatus(); Wake();
                        // The config goes out through PublicCopy without the DDNS password; only
                        // its length is returned.
                        return new RpcReply { Ok = true, Configured = true, Token = IssueToken(callerSid), Config = saved.Config.PublicCopy(), SavedPasswordLength = saved.Config.Password.Length };
                    }
                    if (saved == null) return RpcReply.Failure("Complete first-time setup first.");
                    if (request.Operation == "unlock") {
                        var now = clock();
                        // Throttling is skipped entirely when the application password is
                        // disabled.
                        if (!saved.ApplicationPasswordDisabled && (now < lockedUntil || now < nextAuth)) return RpcReply.Failure("Too many password attempts. Wait a moment and try again.");
                        // Set before verifying, so correct attempts also count against the
                        // one-second spacing.
                        nextAuth = now.AddSeconds(1);
                        // After five wrong passwords the counter resets and a 30-second lockout
                        // starts, so the sixth attempt is refused until it expires.
                        if (!SecureStore.Verify(saved, request.Password)) { badPasswords++; if (badPasswords >= 5) { lockedUntil = now.AddSeconds(30); badPasswords = 0; } return RpcReply.Failure("Incorrect application password."); }
                        badPasswords = 0;
                        return new RpcReply { Ok = true, Configured = true, Token = IssueToken(callerSid), Config = saved.Config.PublicCopy(), SavedPasswordLength = saved.Config.Password.Length, ApplicationPasswordRequired = !saved.ApplicationPasswordDisabled };
                    }
                    Session session;
                    // A token only works for the same Windows SID that received it, and only until
                    // it expires.
                    if (request.Token == null || !sessions.TryGetValue(request.Token, out session) || session.Sid != callerSid || session.Expires <= clock()) return RpcReply.Failure("Unlock the client again. This session is locked or expired.");
                    if (request.Operation == "lock") { sessions.Remove(request.Token); return new RpcReply { Ok = true }; }
                    if (request.Operation == "config") return new RpcReply { Ok = true, Config = saved.Config.PublicCopy(), SavedPasswordLength = saved.Config.Password.Length };
                    if (request.Operation == "save") {
                        if (request.Config == null) return RpcReply.Failure("Configuration is missing.");
                        var nextConfig = request.Config.Copy();
                        // Replies carry a blank password, so an empty one here means "keep the
                        // stored password".
                        if (string.IsNullOrEmpty(nextConfig.Password)) nextConfig.Password = saved.Config.Password;
                        // Saving account settings is not a resume gesture; the deliberately persisted
                        // pause state must survive normal operator edits and worker restarts.
                        nextConfig.Paused = saved.Config.Paused;
                        nextConfig.Validate();
                        // Keeps the identity and password-hash fields. Failures reset to zero and
                        // status is rebuilt, which clears the old IP and timestamps.
                        var next = new SavedState { Config = nextConfig, Identity = saved.Identity, Salt = saved.Salt, PasswordHash = saved.PasswordHash, Iterations = saved.Iterations, ApplicationPasswordDisabled = saved.ApplicationPasswordDisabled }; store.Save(next); saved = next; generation++; failures = 0; status = new ClientStatus(); ApplyStatus(); Wake(); return new RpcReply { Ok = true, Config = saved.Config.PublicCopy(), SavedPasswordLength = saved.Config.Password.Length };
                    }
                    if (request.Operation == "change-password") {
                        // Salt and hash are not copied, so SetPassword fills them. Every session
                        // and throttle value is cleared, and a fresh token goes only to this
                        // caller. Generation stays the same because the config did not change.
                        var next = new SavedState { Config = saved.Config.Copy(), Identity = saved.Identity }; SecureStore.SetPassword(next, request.NewPassword, true); store.Save(next); saved = next; sessions.Clear(); badPasswords = 0; nextAuth = lockedUntil = DateTime.MinValue;
                        return new RpcReply { Ok = true, Token = IssueToken(callerSid), ApplicationPasswordRequired = !saved.ApplicationPasswordDisabled };
                    }
                    // Copies every field and flips only Paused; status is kept apart from State
                    // and Message.
                    if (request.Operation == "pause" || request.Operation == "resume") { var next = new SavedState { Config = saved.Config.Copy(), Identity = saved.Identity, Salt = saved.Salt, PasswordHash = saved.PasswordHash, Iterations = saved.Iterations, ApplicationPasswordDisabled = saved.ApplicationPasswordDisabled }; next.Config.Paused = request.Operation == "pause"; store.Save(next); saved = next; generation++; failures = 0; ApplyStatus(); Wake(); return new RpcReply { Ok = true }; }
                    // Only signals the worker; the result appears in later status replies.
                    if (request.Operation == "check") { Wake(); return new RpcReply { Ok = true }; }
                    return RpcReply.Failure("Unknown operation.");
                } catch (ArgumentException ex) { return RpcReply.Failure(ex.Message); } catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is CryptographicException) { return RpcReply.Failure("Could not save protected settings. Check the installation and disk access."); }
            }
        }
        /// <summary>
        /// Prunes expired sessions and clears all of them once 32 remain. Each token is 32 random
        /// bytes in Base64, which gives 44 characters. Tokens last five minutes, or never expire
        /// when the application password is disabled.
        /// </summary>
        private string IssueToken(string sid) { var stale = new List<string>(); foreach (var item in sessions) if (item.Value.Expires <= clock()) stale.Add(item.Key); foreach (var key in stale) sessions.Remove(key); if (sessions.Count >= 32) sessions.Clear(); var bytes = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes); var token = Convert.ToBase64String(bytes); sessions[token] = new Session { Sid = sid, Expires = saved.ApplicationPasswordDisabled ? DateTime.MaxValue : clock().AddMinutes(5) }; return token; }
        private async Task RunAsync() {
            try {
                while (!stop.IsCancellationRequested) {
                    // Drains a signal left over from before this pass, so that signal does not
                    // start a second pass at once.
                    while (wake.Wait(0)) { }
                    ClientConfig config; int revision; InstallationIdentity identity;
                    // Paused or unconfigured state yields a null config, so no check runs and the
                    // loop sleeps up to 3600 seconds or until woken.
                    lock (gate) { config = saved == null || saved.Config.Paused ? null : saved.Config.Copy(); revision = generation; identity = saved?.Identity; if (config != null) { status.State = "Syncing"; status.Message = "Checking WAN address and DNS…"; status.LastAttemptUtc = clock().ToString("o"); } }
                    int wait = 3600;
                    if (config != null) {
                        var result = await protocol.CheckAsync(config, stop.Token, identity).ConfigureAwait(false);
                        lock (gate) {
                            // A config edit during the check makes the result stale; continue
                            // skips the status update and the wait and restarts the pass at once.
                            if (generation != revision) continue;
                            // The first success also sets LastIpChangeUtc, because ConfirmedIp
                            // starts null.
                            if (result.Success) { failures = 0; if (status.ConfirmedIp != result.Ip) status.LastIpChangeUtc = clock().ToString("o"); status.ConfirmedIp = result.Ip; status.LastSuccessUtc = clock().ToString("o"); status.State = "Operational"; wait = config.IntervalSeconds; }
                            else { failures++; status.State = result.State ?? (result.PermanentError ? "Needs attention" : "Retrying"); wait = Schedule.RetrySeconds(failures, result.PermanentError); }
                            status.Message = result.Message; status.NextCheckUtc = clock().AddSeconds(wait).ToString("o");
                        }
                    }
                    // Returns on Wake or timeout; stop raises OperationCanceledException, which
                    // ends the loop.
                    await wake.WaitAsync(TimeSpan.FromSeconds(wait), stop.Token).ConfigureAwait(false);
                }
            } catch (OperationCanceledException) { } catch (Exception) { lock (gate) { status.State = "Service error"; status.Message = "The worker stopped unexpectedly. Restart the DynHost service."; } Environment.Exit(1); }
        }
        /// <summary>
        /// Unsubscribes before cancelling so network events cannot wake a stopping worker, then
        /// waits up to five seconds for it.
        /// </summary>
        public void Dispose() { NetworkChange.NetworkAddressChanged -= OnNetworkChanged; NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged; stop.Cancel(); if (worker != null) try { worker.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { } protocol.Dispose(); }
    }
}
