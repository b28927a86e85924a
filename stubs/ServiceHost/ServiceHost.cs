// Stand-in for the Service Control Manager and the Windows pipe security, so the service runs here
// under Mono. It does what UpdaterService.OnStart does with the project's own classes, but serves
// the pipe without PipeSecurity (its socket open to every local user) and creates the settings
// folder without its ACL (both Windows-only), and records its pid for the SCM stand-in in stubs/win32.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mono.Unix;
using Mono.Unix.Native;
using ZenmeTro.Core;

namespace ZenmeTro.Stubs;

internal static class ServiceHost
{
    private static void Main()
    {
        var store = new SecureStore(Directory.CreateDirectory(SecureStore.DefaultDirectory).FullName);
        var engine = new ClientEngine(store, new UpdateProtocol(), null);
        var stop = new CancellationTokenSource();
        var listeners = Enumerable.Range(0, 4).Select(_ => Task.Run(() => ListenAsync(engine, stop.Token))).ToArray();
        engine.Start();
        File.WriteAllText(Path.Combine(Directory.CreateDirectory("/tmp/service-control-manager").FullName, Product.ServiceName + ".pid"), Process.GetCurrentProcess().Id.ToString());
        Console.WriteLine($"{Product.ServiceName} is running (settings in {SecureStore.DefaultDirectory}). Ctrl+C stops it.");
        UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
        // As OnStop: the pipe first, then the engine.
        stop.Cancel();
        Task.WaitAll(listeners, 3000);
        engine.Dispose();
    }

    private static async Task ListenAsync(ClientEngine engine, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(Product.PipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 16384, 16384);
                // As the Interactive rule of LocalPipeServer.Security(): other local users may read and write.
                Syscall.chmod(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + Product.PipeName), FilePermissions.DEFFILEMODE);
                await pipe.WaitForConnectionAsync(stop);
                var request = Product.Json().Deserialize<RpcRequest>(await PipeFrames.ReadAsync(pipe, stop));
                // The caller comes from the connection: RunAsClient takes on the peer's Unix user.
                uint user = 0;
                pipe.RunAsClient(() => user = Syscall.geteuid());
                var reply = engine.Handle(request, new UnixUserInfo(user).UserName, user == 0);
                await PipeFrames.WriteAsync(pipe, Product.Json().Serialize(reply), stop);
            }
            catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is ArgumentException || ex is InvalidOperationException || ex is UnauthorizedAccessException) { }
        }
    }
}
