/*
 * Tests how UpdateProtocol builds its request and reads the reply, the retry backoff in Schedule,
 * and ClientConfig.Validate, all without network access. Check wraps one fixed response in a
 * Handler and waits on CheckAsync with a fresh installation identity, so each theory row tests a
 * single server reply. EngineTests.Config supplies the valid baseline that the theories then
 * change one property at a time.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZenmeTro.Core;
using Xunit;

namespace ZenmeTro.Tests;

public sealed class ProtocolTests
{
    /// <summary>
    /// Every request gets the same response object, and the result is read synchronously through
    /// Result.
    /// </summary>
    private static UpdateResult Check(HttpResponseMessage response) { using var protocol = new UpdateProtocol(new Handler(_ => response)); return protocol.CheckAsync(EngineTests.Config(), CancellationToken.None, InstallationIdentity.Create()).Result; }

    [Fact]
    public async Task UpdateRequestCarriesTheHostnameCredentialsAndInstallation()
    {
        HttpRequestMessage seen = null;
        var identity = InstallationIdentity.Create();
        using var protocol = new UpdateProtocol(new Handler(request => { seen = request; return Handler.Text("nochg 203.0.113.25"); }));
        var result = await protocol.CheckAsync(EngineTests.Config(), CancellationToken.None, identity);
        // A "nochg" reply counts as success and carries the address.
        Assert.Equal((true, "203.0.113.25"), (result.Success, result.Ip));
        // Config() sets no server, so the default update server appears in the URL, with the
        // hostname as the query.
        Assert.Equal("https://update.dynhost.example/nic/update?hostname=home.dynhost.example", seen.RequestUri.AbsoluteUri);
        // Basic authentication over UTF-8 "username:password", encoded in Base64.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:ddns-secret")), seen.Headers.Authorization.ToString());
        Assert.Equal(identity.Id, seen.Headers.GetValues("X-DDNS-Installation-ID").Single());
        // Both the installation id and its ownership token are sent as headers.
        Assert.Equal(identity.Token, seen.Headers.GetValues("X-DDNS-Ownership-Token").Single());
    }

    [Theory]
    [InlineData("good 10.0.0.1", false), InlineData("good 127.0.0.1", false), InlineData("good 0.1.2.3", false), InlineData("good 224.0.0.1", false), InlineData("good 169.254.1.1", false)]
    [InlineData("good 172.16.0.1", false), InlineData("good 172.32.0.1", true), InlineData("good 192.168.1.1", false), InlineData("good 100.64.0.1", false), InlineData("good 100.128.0.1", true)]
    [InlineData("good 2001:db8::1", false), InlineData("good 203.0.113.256", false), InlineData("good 203.0.113.25 extra", false)]
    public void OnlyPublicIPv4AddressesAreConfirmed(string body, bool confirmed)
    {
        var result = UpdateProtocol.Parse(body);
        Assert.Equal(confirmed, result.Success);
        // Every refused address gets the same message.
        if (!confirmed) Assert.Equal("The server returned an unrecognized response. DNS has not been confirmed.", result.Message);
    }

    /// <summary>
    /// Each row maps a body or HTTP code to a message prefix and says whether the failure is
    /// permanent. For example, a 409 with "collision" is a permanent name collision, while a 409
    /// with any other body is temporary and its message shows the code.
    /// </summary>
    [Theory]
    [InlineData(200, "badauth", "DDNS credentials were rejected. Check the username, password and hostname", true)]
    [InlineData(200, "nohost", "Hostname unavailable", true)]
    [InlineData(200, "badagent", "The server rejected this client request", true)]
    [InlineData(200, "911", "DNS is pending", false)]
    [InlineData(200, "abuse", "The server returned an unrecognized response", false)]
    [InlineData(401, "", "DDNS credentials were rejected. Check the username, password and allowed", true)]
    [InlineData(403, "", "DDNS credentials were rejected. Check the username, password and allowed", true)]
    [InlineData(409, "collision", "Name collision", true)]
    [InlineData(409, "busy", "Server has not confirmed DNS yet (HTTP 409)", false)]
    [InlineData(302, "", "The update server returned a redirect", true)]
    [InlineData(503, "", "Server has not confirmed DNS yet (HTTP 503)", false)]
    public void ServerRepliesMapToTheirMessageAndPermanence(int code, string body, string expected, bool permanent)
    {
        var result = Check(Handler.Text(body, (HttpStatusCode)code));
        Assert.False(result.Success);
        // Some failures put their text in State and others in Message, so the assertion reads
        // whichever is set, starting with State.
        Assert.StartsWith(expected, result.State ?? result.Message);
        Assert.Equal(permanent, result.PermanentError);
    }

    [Fact]
    public void RetryWaitsDoubleUpToFifteenMinutes()
    {
        // Zero and one failures both wait 30 seconds. The wait then doubles to 60, 120, 240 and
        // 480; the next doubling, 960, is capped at 900. The true flag goes straight to 900.
        Assert.Equal(new[] { 30, 30, 60, 120, 240, 480, 900, 900 }, Enumerable.Range(0, 8).Select(failures => Schedule.RetrySeconds(failures, false)));
        Assert.Equal(900, Schedule.RetrySeconds(1, true));
    }

    [Fact]
    public void ValidateNormalisesTheConfig()
    {
        var config = new ClientConfig { Hostname = " Home.DynHost.Example. ", Server = " UPDATES.dynhost.example", Username = " user ", Password = "p", IntervalSeconds = 3600 };
        config.Validate();
        // The hostname and server are trimmed and lowercased, and the hostname's trailing dot is
        // removed; the username is only trimmed. A one-character password and an interval of 3600
        // pass.
        Assert.Equal(("home.dynhost.example", "updates.dynhost.example", "user"), (config.Hostname, config.Server, config.Username));
    }

    [Theory]
    [InlineData("Hostname", "www.dynhost.example"), InlineData("Hostname", "ns1.dynhost.example"), InlineData("Hostname", "home.example.com"), InlineData("Hostname", "-home.dynhost.example")]
    [InlineData("Server", "update.example.com"), InlineData("Username", "us:er"), InlineData("Username", " "), InlineData("Password", ""), InlineData("Password", "pass\tword")]
    [InlineData("IntervalSeconds", 29), InlineData("IntervalSeconds", 3601)]
    public void ValidateRefusesOutOfRuleValues(string property, object value)
    {
        var config = EngineTests.Config();
        // Reflection sets the property by name, so one theory covers every field. The boxed value
        // must match the property's type, such as int for IntervalSeconds.
        typeof(ClientConfig).GetProperty(property).SetValue(config, value);
        Assert.Throws<ArgumentException>(config.Validate);
    }
}
