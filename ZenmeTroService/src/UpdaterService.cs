/*
 * Hosts a Windows service that builds a client engine over a storage directory, exposes it through
 * a local pipe server, relays power-resume events to it, and disposes both on stop or shutdown.
 */
using System.ServiceProcess;
using ZenmeTro.Core;

namespace ZenmeTro.Service;

internal sealed partial class UpdaterService : ServiceBase
{
    private ClientEngine engine;
    private LocalPipeServer pipe;

    public UpdaterService()
    {
        ServiceName = Product.ServiceName;
        CanHandlePowerEvent = true;
        CanShutdown = true;
        AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        var store = new SecureStore(SecureStore.DefaultDirectory);
        store.EnsureDirectory();
        engine = new ClientEngine(store, new UpdateProtocol(), null);
        pipe = new LocalPipeServer(engine);
        pipe.Start();
        engine.Start();
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        // Both automatic and user-triggered resume notify the engine; other power states are
        // ignored.
        if (powerStatus == PowerBroadcastStatus.ResumeAutomatic || powerStatus == PowerBroadcastStatus.ResumeSuspend)
        {
            engine.NetworkResumed();
        }
        return true;
    }

    protected override void OnStop()
    {
        // The null checks let stop run even if start failed before these fields were assigned.
        pipe?.Dispose();
        engine?.Dispose();
    }

    /// <summary>
    /// Shutdown takes the same cleanup path as stop.
    /// </summary>
    protected override void OnShutdown() => OnStop();

    private static void Main() => Run(new UpdaterService());
}
