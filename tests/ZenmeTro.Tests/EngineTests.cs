using System;
using System.IO;
using ZenmeTro.Core;
using Xunit;

namespace ZenmeTro.Tests;

public sealed class EngineTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    private static ClientConfig Config() => new() { Hostname = "home.dynhost.example", Username = "user", Password = "ddns-secret" };

    [Fact]
    public void SetupSavesTheConfigurationForTheNextStart()
    {
        Directory.CreateDirectory(folder);
        var engine = new ClientEngine(new SecureStore(folder), new UpdateProtocol());
        var reply = engine.Handle(new RpcRequest { Operation = "setup", Config = Config(), NewPassword = "app-password" }, "S-1-5-21-1", true);
        Assert.True(reply.Ok, reply.Error);
        Assert.NotNull(reply.Token);
        Assert.True(engine.Handle(new RpcRequest { Operation = "status" }, "S-1-5-21-1", false).Status.Configured);
        Assert.Equal("home.dynhost.example", new ClientEngine(new SecureStore(folder), new UpdateProtocol()).Snapshot().Hostname);
    }
}
