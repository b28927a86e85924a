/*
 * Carries the RPC between the local client and the service over a named pipe as length-prefixed
 * UTF-8 JSON frames. The server runs four listener loops. Each serves one request per connection:
 * it reads a frame, finds out who the caller is by impersonating it, passes the request to
 * ClientEngine.Handle and writes the reply. An eight-second deadline disposes the pipe to abort
 * stalled exchanges. Before sending, the client checks that the process owning the pipe is the one
 * the Service Control Manager reports as the running service.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZenmeTro.Core {
    public static class PipeFrames {
        /// <summary>
        /// A frame is a 4-byte length in machine byte order followed by the body; for example, the
        /// body "{}" is sent as length 2 followed by 2 bytes. Bodies over 16384 bytes are refused
        /// before anything is written.
        /// </summary>
        public static async Task WriteAsync(Stream stream, string value, CancellationToken token) { var bytes = Encoding.UTF8.GetBytes(value); if (bytes.Length > 16384) throw new InvalidDataException("Request too large."); var prefix = BitConverter.GetBytes(bytes.Length); await stream.WriteAsync(prefix, 0, 4, token).ConfigureAwait(false); await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false); await stream.FlushAsync(token).ConfigureAwait(false); }
        /// <summary>
        /// Loops because ReadAsync may return fewer bytes than asked for; zero bytes means the peer
        /// closed the pipe.
        /// </summary>
        private static async Task ReadExactly(Stream stream, byte[] bytes, CancellationToken token) { int offset = 0; while (offset < bytes.Length) { var n = await stream.ReadAsync(bytes, offset, bytes.Length - offset, token).ConfigureAwait(false); if (n == 0) throw new EndOfStreamException(); offset += n; } }
        /// <summary>
        /// The same 16384 limit applies on read; lengths below 2, including negative ones, are
        /// refused before allocating.
        /// </summary>
        public static async Task<string> ReadAsync(Stream stream, CancellationToken token) { var prefix = new byte[4]; await ReadExactly(stream, prefix, token).ConfigureAwait(false); var length = BitConverter.ToInt32(prefix, 0); if (length < 2 || length > 16384) throw new InvalidDataException("Invalid request size."); var bytes = new byte[length]; await ReadExactly(stream, bytes, token).ConfigureAwait(false); return Encoding.UTF8.GetString(bytes); }
    }

    public sealed class LocalPipeServer : IDisposable {
        private readonly ClientEngine engine;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Four listeners, matching the four pipe instances allowed in the constructor below.
        /// </summary>
        private readonly Task[] listeners = new Task[4];
        public LocalPipeServer(ClientEngine engine) { this.engine = engine; }
        public void Start() { for (int i = 0; i < listeners.Length; i++) listeners[i] = Task.Run(ListenAsync); }
        public static PipeSecurity Security() {
            var security = new PipeSecurity();
            // Drops inherited rules, so only the rules added here apply.
            security.SetAccessRuleProtection(true, false);
            // Remote logons carry the network SID, and this deny keeps them out even when they
            // also match an allow rule below.
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            foreach (var sid in new[] { WellKnownSidType.LocalServiceSid, WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid }) security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            // Interactive users may read and write frames but get no full control, so they cannot
            // change the pipe's security.
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return security;
        }
        private async Task ListenAsync() {
            while (!stop.IsCancellationRequested) {
                bool restart = false;
                try {
                    // A new pipe instance per connection; the 16384-byte buffers match the frame
                    // limit.
                    using (var pipe = new NamedPipeServerStream(Product.PipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 16384, 16384, Security())) {
                        await pipe.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
                        // When eight seconds pass or the service stops, the pipe is disposed, and
                        // the pending read or write throws. That is why the frame calls use
                        // CancellationToken.None.
                        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) { deadline.CancelAfter(TimeSpan.FromSeconds(8)); using (deadline.Token.Register(pipe.Dispose)) {
                                string request = await PipeFrames.ReadAsync(pipe, CancellationToken.None).ConfigureAwait(false);
                                string sid = null; bool admin = false;
                                // While impersonating, GetCurrent(true) returns the caller's
                                // thread token, so the SID and administrator flag describe the
                                // client rather than the service.
                                pipe.RunAsClient(new PipeStreamImpersonationWorker(() => { using (var id = WindowsIdentity.GetCurrent(true)) { sid = id.User.Value; admin = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); } }));
                                // Malformed JSON throws ArgumentException, which ends the
                                // connection without a reply.
                                var rpc = Product.Json().Deserialize<RpcRequest>(request);
                                var reply = engine.Handle(rpc, sid, admin);
                                await PipeFrames.WriteAsync(pipe, Product.Json().Serialize(reply), CancellationToken.None).ConfigureAwait(false);
                            } }
                    }
                } catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException || ex is ArgumentException || ex is InvalidOperationException || ex is UnauthorizedAccessException) { restart = true; }
                if (restart && !stop.IsCancellationRequested) await Task.Delay(150).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Waits at most three seconds for the listeners to notice cancellation.
        /// </summary>
        public void Dispose() { stop.Cancel(); try { Task.WaitAll(listeners, 3000); } catch (AggregateException) { } }
    }
    public static class LocalPipeClient {
        public static async Task<RpcReply> SendAsync(RpcRequest request) {
            using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10))) {
                // The Impersonation level lets the server's RunAsClient read this client's
                // identity.
                using (var pipe = new NamedPipeClientStream(".", Product.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation)) {
                    try {
                        // Allows 3000 ms to connect, inside an overall budget of ten seconds.
                        await pipe.ConnectAsync(3000, deadline.Token).ConfigureAwait(false);
                        // Verify that the pipe server is the running service registered in the Service Control Manager.
                        uint serverPid;
                        // Refuses to send anything unless the pipe owner's PID equals the running
                        // service's PID; a zero from either lookup fails the check.
                        if (!Native.GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out serverPid) || serverPid == 0 || serverPid != Native.ServicePid()) return RpcReply.Failure("The service identity could not be verified. Restart or repair the installation.");
                        // If the ten-second deadline fires mid-exchange, the pipe is disposed and
                        // the resulting exception yields the unavailable reply.
                        using (deadline.Token.Register(pipe.Dispose)) {
                            await PipeFrames.WriteAsync(pipe, Product.Json().Serialize(request), CancellationToken.None).ConfigureAwait(false);
                            return Product.Json().Deserialize<RpcReply>(await PipeFrames.ReadAsync(pipe, CancellationToken.None).ConfigureAwait(false));
                        }
                    } catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is OperationCanceledException || ex is ObjectDisposedException || ex is UnauthorizedAccessException || ex is ArgumentException) { return RpcReply.Failure("The DynHost service is unavailable. Start it in Windows Services or repair the installation."); }
                }
            }
        }
        private static class Native {
            [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)] public static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);
            [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true)] static extern IntPtr OpenSCManager(string machine, string database, uint access);
            [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true)] static extern IntPtr OpenService(IntPtr manager, string name, uint access);
            [System.Runtime.InteropServices.DllImport("advapi32.dll")] static extern bool QueryServiceStatusEx(IntPtr service, int level, out ServiceStatus status, int size, out int needed);
            [System.Runtime.InteropServices.DllImport("advapi32.dll")] static extern bool CloseServiceHandle(IntPtr handle);
            /// <summary>
            /// Field order matches the nine fields of the Win32 SERVICE_STATUS_PROCESS structure
            /// that QueryServiceStatusEx fills.
            /// </summary>
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] struct ServiceStatus { public uint Type, State, Controls, Win32Exit, Exit, Checkpoint, Wait, Pid, Flags; }
            /// <summary>
            /// Connects to the SCM, opens the service for status queries and asks for process info.
            /// It returns the PID only when the state is SERVICE_RUNNING and returns 0 otherwise.
            /// Both handles are closed in finally blocks.
            /// </summary>
            public static uint ServicePid() { IntPtr manager = OpenSCManager(null, null, 0x0001); if (manager == IntPtr.Zero) return 0; try { IntPtr service = OpenService(manager, Product.ServiceName, 0x0004); if (service == IntPtr.Zero) return 0; try { ServiceStatus status; int needed; return QueryServiceStatusEx(service, 0, out status, System.Runtime.InteropServices.Marshal.SizeOf(typeof(ServiceStatus)), out needed) && status.State == 0x00000004 ? status.Pid : 0; } finally { CloseServiceHandle(service); } } finally { CloseServiceHandle(manager); } }
        }
    }
}
