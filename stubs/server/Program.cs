// A stand-in for the launcher's server, not the real one: HTTPS on HOST:8445 (API) and HOST:8443
// (downloads) with in-memory state, answering the paths the launcher and its worker call. At start
// it makes (or reuses) a small CA and a leaf certificate for HOST, and writes the settings file
// endpoints.json that points the launcher at HOST with the leaf's pin.
//   dotnet out/StandInServer/StandInServer.dll --host 127.0.0.1 --settings DIR/endpoints.json
//       --certs DIR --assets DIR [--release FILE --build N]
// Calls under /standin/ are the operator's (balances, announcements, grants); only loopback
// clients may make them.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var options = StandIn.Parse(args);
var state = new StandIn(options);
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = new string[0] });
builder.Logging.ClearProviders();
var leaf = Certificates.Load(options.GetValueOrDefault("certs", "standin-certs"), options.GetValueOrDefault("host", "127.0.0.1"));
builder.WebHost.ConfigureKestrel(k => {
    var address = IPAddress.Parse(options.GetValueOrDefault("host", "127.0.0.1"));
    foreach (int port in new[] { 8445, 8443 }) k.Listen(address, port, l => l.UseHttps(leaf));
});
var app = builder.Build();
app.UseWebSockets();
Accounts.Map(app, state);
Downloads.Map(app, state);
Presence.Map(app, state);
Voice.Map(app, state);
Television.Map(app, state);
Jobs.Map(app, state);
GameRouteRelay.Map(app, state);
string pin = Convert.ToHexString(SHA256.HashData(leaf.RawData)).ToLowerInvariant();
string settings = options.GetValueOrDefault("settings", "endpoints.json");
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settings)));
await app.StartAsync();
File.WriteAllText(settings, JsonSerializer.Serialize(new { hosts = new[] { options.GetValueOrDefault("host", "127.0.0.1") }, api_pin = pin, download_pin = pin }));
Console.WriteLine("stand-in server ready; settings " + Path.GetFullPath(settings));
await app.WaitForShutdownAsync();

/// <summary>Accounts, tokens and the helpers every path uses.</summary>
sealed class StandIn {
    internal readonly Dictionary<string, string> Options;
    internal readonly object Gate = new object();
    internal readonly Dictionary<string, Account> Users = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, Account> Tokens = new Dictionary<string, Account>();
    long nextUid = 1000;
    internal StandIn(Dictionary<string, string> options) { Options = options; }
    internal static Dictionary<string, string> Parse(string[] args) {
        var result = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2) result[args[i].TrimStart('-')] = args[i + 1];
        return result;
    }
    internal long NextUid() { lock (Gate) return ++nextUid; }
    /// <summary>The account of the request's bearer token, or null.</summary>
    internal Account Auth(HttpContext context) {
        string header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ")) return null;
        lock (Gate) return Tokens.GetValueOrDefault(header.Substring(7));
    }
    internal Account Find(string username) { lock (Gate) return username == null ? null : Users.GetValueOrDefault(username); }
    internal static IResult Error(int status, string message) { return Results.Json(new { error = message }, statusCode: status); }
    internal static IResult Unauthorized() { return Error(401, "请先登录"); }
    /// <summary>Operator calls (/standin/...) are taken only from this machine.</summary>
    internal static bool Operator(HttpContext context) { return IPAddress.IsLoopback(context.Connection.RemoteIpAddress); }
    internal static async Task<JsonElement> Body(HttpContext context) {
        using var document = await JsonDocument.ParseAsync(context.Request.Body);
        return document.RootElement.Clone();
    }
}

sealed class Account {
    public string Username;
    public long Uid;
    public byte[] Salt, PasswordHash, AnswerHash;
    public string Question;
    public long Gold;
    public DateTime PremiumUntil;
    public DateTime Created = DateTime.UtcNow;
    /// <summary>Free for each feature's own per-player state (keyed by feature name).</summary>
    public readonly Dictionary<string, object> Extra = new Dictionary<string, object>();
}

static class Certificates {
    /// <summary>
    /// A CA of the stand-in's own (ca.pem, for the trust store) and a leaf for the host, reused
    /// across starts. Each CA gets a name of its own: Mono's trust store files CAs by name.
    /// </summary>
    internal static X509Certificate2 Load(string folder, string host) {
        Directory.CreateDirectory(folder);
        string pfx = Path.Combine(folder, "leaf-" + host + ".pfx"), caPfx = Path.Combine(folder, "ca.pfx");
        if (File.Exists(pfx)) return X509CertificateLoader.LoadPkcs12FromFile(pfx, "");
        X509Certificate2 ca;
        if (File.Exists(caPfx)) ca = X509CertificateLoader.LoadPkcs12FromFile(caPfx, "", X509KeyStorageFlags.Exportable);
        else {
            using RSA caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=RF4 stand-in CA " + host + " " + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)), caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllBytes(caPfx, ca.Export(X509ContentType.Pfx, ""));
            File.WriteAllText(Path.Combine(folder, "ca.pem"), ca.ExportCertificatePem());
        }
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder(); names.AddIpAddress(IPAddress.Parse(host));
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        byte[] serial = RandomNumberGenerator.GetBytes(8);
        using X509Certificate2 signed = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2), serial);
        File.WriteAllBytes(pfx, signed.CopyWithPrivateKey(key).Export(X509ContentType.Pfx, ""));
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, "");
    }
}
