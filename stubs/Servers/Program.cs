// Stand-in for the DDNS update server (update.dynhost.example, updates.dynhost.example) and the
// release server (ddns.rip): one HTTPS server on 127.0.0.1:443, where stubs/start-service maps the
// three names. It answers from its own state: the accounts given at start, the address recorded for
// each hostname, the installation that holds each hostname, and the stand-in installer.
// Usage: Servers <cert.pem> <key.pem> <installer.exe> <release version> <address file> <username:password:hostname[,hostname]>...
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var (certificate, key, installerPath, version, addressFile) = (args[0], args[1], args[2], args[3], args[4]);
var accounts = args[5..].Select(account => account.Split(':', 3)).ToDictionary(account => account[0], account => (Password: account[1], Hostnames: account[2].Split(',')));
var installer = File.ReadAllBytes(installerPath);
var installerHash = Convert.ToHexString(SHA256.HashData(installer));
var addresses = new ConcurrentDictionary<string, string>();
var holders = new ConcurrentDictionary<string, string>();

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(certificate, key))));
var app = builder.Build();

app.MapGet("/nic/update", (HttpRequest request, string? hostname) =>
{
    string header = request.Headers.Authorization.ToString();
    string[] credentials = header.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2) : [];
    if (credentials.Length != 2 || !accounts.TryGetValue(credentials[0], out var account) || account.Password != credentials[1]) return Results.Text("badauth", statusCode: 401);
    if (hostname is null || !account.Hostnames.Contains(hostname)) return Results.Text("nohost");
    string installation = request.Headers["X-DDNS-Installation-ID"].ToString();
    if (holders.GetOrAdd(hostname, installation) != installation) return Results.Text("collision", statusCode: 409);
    // Over loopback the client has no WAN address, so the address file names the one it is seen at.
    string address = File.ReadAllText(addressFile).Trim();
    bool changed = !addresses.TryGetValue(hostname, out var previous) || previous != address;
    addresses[hostname] = address;
    return Results.Text((changed ? "good " : "nochg ") + address);
});

object Download(string architecture) => new { Url = $"https://ddns.rip/downloads/DDNS.rip-Setup-{version}-{architecture}.exe", Sha256 = installerHash, SizeBytes = installer.LongLength };
app.MapGet("/downloads/windows/latest.json", () => Results.Json(new { Schema = 1, Version = version, X86 = Download("x86"), X64 = Download("x64") }));
app.MapGet("/downloads/{file}", (string file) => file == $"DDNS.rip-Setup-{version}-x64.exe" || file == $"DDNS.rip-Setup-{version}-x86.exe" ? Results.File(installer, "application/octet-stream") : Results.NotFound());

app.Run();
