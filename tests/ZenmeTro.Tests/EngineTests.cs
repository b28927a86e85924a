/*
 * Drives ClientEngine through Handle with RpcRequests, the same way the pipe server does. Each
 * test uses a SecureStore in its own temp folder, which Dispose deletes. The engine's clock is the
 * mutable now field, so a test moves time forward by assigning now instead of sleeping. A new
 * engine built by Engine() over the same folder shows what the earlier engine saved. Tests that
 * start the check loop use a Handler as the update server, count its calls in calls, and poll with
 * WaitFor because the results arrive on the loop's thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZenmeTro.Core;
using Xunit;

namespace ZenmeTro.Tests;

public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// Sent as the caller identity on every request by default; a test passes a different value to
    /// act as another user.
    /// </summary>
    private const string Sid = "S-1-5-21-1";
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    /// <summary>
    /// The kind is UTC because NextCheckUtc is compared with now formatted as "o".
    /// </summary>
    private DateTime now = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Incremented with Interlocked from the handler, which runs on the engine's loop thread, and
    /// read by the WaitFor conditions.
    /// </summary>
    private int calls;

    public void Dispose() => Directory.Delete(folder, true);

    internal static ClientConfig Config() => new() { Hostname = "home.dynhost.example", Username = "user", Password = "ddns-secret" };

    /// <summary>
    /// The time source reads the field on every call, so a later assignment to now is seen by an
    /// engine that already exists.
    /// </summary>
    private ClientEngine Engine(HttpMessageHandler handler = null) => new(new SecureStore(folder), handler == null ? new UpdateProtocol() : new UpdateProtocol(handler), () => now);

    /// <summary>
    /// Fields the test leaves out stay null, and admin defaults to false, which setup refuses.
    /// </summary>
    private static RpcReply Send(ClientEngine engine, string operation, string token = null, string password = null, string newPassword = null, ClientConfig config = null, string sid = Sid, bool admin = false)
        => engine.Handle(new RpcRequest { Operation = operation, Token = token, Password = password, NewPassword = newPassword, Config = config }, sid, admin);

    private ClientEngine SetUp(out string token, HttpMessageHandler handler = null)
    {
        var engine = Engine(handler);
        var reply = Send(engine, "setup", newPassword: "app-password", config: Config(), admin: true);
        Assert.True(reply.Ok, reply.Error);
        token = reply.Token;
        return engine;
    }

    /// <summary>
    /// A set-up engine with its check loop running, whose update server answers the numbered call.
    /// </summary>
    private ClientEngine Running(out string token, Func<int, Task<HttpResponseMessage>> answer)
    {
        // The handler ignores the request and passes the call number, starting at 1, so an answer
        // can differ from one call to the next.
        var engine = SetUp(out token, new Handler(_ => answer(Interlocked.Increment(ref calls))));
        engine.Start();
        return engine;
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls up to 200 times, 50 ms apart, for about 10 seconds. The final assert checks once
        // more, so a timeout fails with the condition still false.
        for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
        Assert.True(condition());
    }

    [Fact]
    public void SetupSavesTheConfigurationForTheNextStart()
    {
        var engine = SetUp(out string token);
        Assert.NotNull(token);
        Assert.True(Send(engine, "status").Status.Configured);
        // A second engine reading the same folder proves that the hostname was saved to the store.
        Assert.Equal("home.dynhost.example", Engine().Snapshot().Hostname);
    }

    [Fact]
    public void UnlockRefusesAWrongPasswordAndReturnsThePublicConfig()
    {
        var engine = SetUp(out _);
        Assert.Equal("Incorrect application password.", Send(engine, "unlock", password: "wrong-password").Error);
        // A failed unlock blocks the next attempt made at the same instant, so the clock is moved
        // one second before the correct password is tried.
        now = now.AddSeconds(1);
        var reply = Send(engine, "unlock", password: "app-password");
        Assert.NotNull(reply.Token);
        // The DDNS password is blanked in the reply and only its length is returned.
        Assert.Equal("", reply.Config.Password);
        Assert.Equal("ddns-secret".Length, reply.SavedPasswordLength);
    }

    [Fact]
    public void ConfigAnswersOnlyTheTokensOwnerForFiveMinutes()
    {
        var engine = SetUp(out string token);
        // A valid token is refused when it comes from a different caller identity.
        Assert.False(Send(engine, "config", token, sid: "S-1-5-21-2").Ok);
        now = now.AddMinutes(4);
        var reply = Send(engine, "config", token);
        Assert.Equal("home.dynhost.example", reply.Config.Hostname);
        Assert.Equal("", reply.Config.Password);
        now = now.AddMinutes(1);
        // The token was issued at 0, used at 4 minutes and refused at 5. Its lifetime therefore
        // counts from issue, not from the last use.
        Assert.Equal("Unlock the client again. This session is locked or expired.", Send(engine, "config", token).Error);
    }

    [Fact]
    public void SaveStoresANewHostnameAndKeepsPasswordsAndPause()
    {
        using var engine = Running(out string token, _ => Task.FromResult(Handler.Text("good 203.0.113.25")));
        WaitFor(() => engine.Snapshot().ConfirmedIp == "203.0.113.25");
        Assert.True(Send(engine, "pause", token).Ok);
        // An empty password in a save keeps the stored one, as SavedPasswordBox expects.
        var config = Config(); config.Hostname = "cabin.dynhost.example"; config.Password = "";
        Assert.True(Send(engine, "save", token, config: config).Ok);
        var status = engine.Snapshot();
        // The save clears the confirmed address, and the pause survives the save.
        Assert.Equal(("cabin.dynhost.example", "Paused", null), (status.Hostname, status.State, status.ConfirmedIp));
        now = now.AddSeconds(1);
        var reply = Send(Engine(), "unlock", password: "app-password");
        Assert.Equal(("cabin.dynhost.example", true, "ddns-secret".Length), (reply.Config.Hostname, reply.Config.Paused, reply.SavedPasswordLength));
        // Only the first check reached the server; nothing was sent after the paused save.
        Assert.Equal(1, calls);
    }

    [Fact]
    public void PauseAndResumeAreSaved()
    {
        var engine = SetUp(out string token);
        Assert.True(Send(engine, "pause", token).Ok);
        Assert.Equal("Paused", Engine().Snapshot().State);
        Assert.True(Send(engine, "resume", token).Ok);
        Assert.False(Engine().Snapshot().Paused);
    }

    [Fact]
    public void ChangePasswordEndsOldSessionsAndCanRemoveThePassword()
    {
        var engine = SetUp(out string token);
        var changed = Send(engine, "change-password", token, newPassword: "new-password");
        Assert.False(Send(engine, "config", token).Ok);
        Assert.True(Send(engine, "config", changed.Token).Ok);
        Assert.False(Send(engine, "change-password", changed.Token, newPassword: "").ApplicationPasswordRequired);
        Assert.False(Send(engine, "status").ApplicationPasswordRequired);
        // With the password removed, an empty unlock succeeds, which is what the tray relies on
        // when the password is off.
        Assert.True(Send(engine, "unlock", password: "").Ok);
    }

    [Fact]
    public void LockEndsTheSession()
    {
        var engine = SetUp(out string token);
        Assert.True(Send(engine, "lock", token).Ok);
        Assert.False(Send(engine, "config", token).Ok);
    }

    [Fact]
    public void CheckLoopReportsTheAddressAndCheckWakesItEarly()
    {
        using var engine = Running(out string token, _ => Task.FromResult(Handler.Text("good 203.0.113.25")));
        WaitFor(() => engine.Snapshot().State == "Operational");
        var status = engine.Snapshot();
        // The clock has not moved, so the next check is 60 seconds after the first one under
        // Config's default interval.
        Assert.Equal(("203.0.113.25", now.AddSeconds(60).ToString("o")), (status.ConfirmedIp, status.NextCheckUtc));
        Assert.True(Send(engine, "check", token).Ok);
        // A "check" request makes a second server call without the clock moving.
        WaitFor(() => calls == 2);
    }

    [Fact]
    public void ResumeWakesTheCheckLoopOnceATenSecondBurst()
    {
        using var engine = Running(out _, _ => Task.FromResult(Handler.Text("good 203.0.113.25")));
        WaitFor(() => engine.Snapshot().State == "Operational");
        engine.NetworkResumed();
        WaitFor(() => calls == 2 && engine.Snapshot().State == "Operational");
        // A second resume at the same clock time is ignored: half a second later the count is
        // still 2. After the clock moves 10 seconds, a resume triggers call 3.
        engine.NetworkResumed();
        Thread.Sleep(500);
        Assert.Equal(2, calls);
        now = now.AddSeconds(10);
        engine.NetworkResumed();
        WaitFor(() => calls == 3);
    }

    [Fact]
    public void SetupIsRefusedUnlessAllowedValidAndFirst()
    {
        var engine = Engine();
        Assert.StartsWith("First-time setup requires", Send(engine, "setup", newPassword: "app-password", config: Config()).Error);
        Assert.Equal("Configuration is missing.", Send(engine, "setup", newPassword: "app-password", admin: true).Error);
        var invalid = Config(); invalid.Hostname = "home.example.com";
        Assert.Equal("Enter a hostname such as mysite.dynhost.example.", Send(engine, "setup", newPassword: "app-password", config: invalid, admin: true).Error);
        Assert.StartsWith("Choose a local application password", Send(engine, "setup", newPassword: "abcd", config: Config(), admin: true).Error);
        // None of the refused attempts wrote any file.
        Assert.Empty(Directory.GetFiles(folder));
        Assert.True(Send(engine, "setup", newPassword: "app-password", config: Config(), admin: true).Ok);
        Assert.Equal("Already configured. Unlock to make changes.", Send(engine, "setup", newPassword: "other-password", config: Config(), admin: true).Error);
    }

    [Fact]
    public void UnlockIsThrottledOnlyWhileThePasswordIsOn()
    {
        const string wait = "Too many password attempts. Wait a moment and try again.";
        var engine = SetUp(out string token);
        Assert.False(Send(engine, "unlock", password: "wrong-password").Ok);
        Assert.Equal(wait, Send(engine, "unlock", password: "app-password").Error);
        // The wrong attempt at 0 blocks the right password at 0. Four more wrong attempts, at
        // seconds 1 to 4, are each judged normally, making five failures.
        for (int i = 0; i < 4; i++) { now = now.AddSeconds(1); Assert.Equal("Incorrect application password.", Send(engine, "unlock", password: "wrong-password").Error); }
        // At second 33, 29 seconds after the fifth failure, the correct password is still refused;
        // at second 34 it is accepted.
        now = now.AddSeconds(29);
        Assert.Equal(wait, Send(engine, "unlock", password: "app-password").Error);
        now = now.AddSeconds(1);
        Assert.True(Send(engine, "unlock", password: "app-password").Ok);
        Assert.True(Send(engine, "change-password", token, newPassword: "").Ok);
        // With the password off, six quick wrong attempts are never throttled.
        for (int i = 0; i < 6; i++) Assert.Equal("Incorrect application password.", Send(engine, "unlock", password: "wrong-password").Error);
        Assert.True(Send(engine, "unlock", password: "").Ok);
    }

    [Fact]
    public void UnreadableSettingsAreReportedAndKept()
    {
        string file = Path.Combine(folder, "settings.dat");
        // Three bytes that cannot be a valid settings file.
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        var engine = Engine();
        var status = Send(engine, "status");
        Assert.Equal((true, "Configuration error"), (status.Configured, status.Status.State));
        Assert.False(Send(engine, "setup", newPassword: "app-password", config: Config(), admin: true).Ok);
        Assert.False(Send(engine, "unlock", password: "app-password").Ok);
        // The unreadable file is left untouched, not replaced by the refused setup.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
    }

    [Fact]
    public void ACheckResultFromBeforeAPauseIsDiscarded()
    {
        var held = new TaskCompletionSource<bool>();
        // Call 1 is held until the test releases it and then answers good; every later call
        // answers badauth.
        using var engine = Running(out string token, async call => call == 1 && await held.Task ? Handler.Text("good 203.0.113.25") : Handler.Text("badauth"));
        WaitFor(() => calls == 1);
        Assert.True(Send(engine, "pause", token).Ok);
        // The held reply is released only after the pause.
        held.SetResult(true);
        Assert.True(Send(engine, "resume", token).Ok);
        WaitFor(() => engine.Snapshot().State == "Needs attention");
        // The state comes from the badauth check after the resume; the address from the held call
        // is never recorded.
        Assert.Null(engine.Snapshot().ConfirmedIp);
    }
}
