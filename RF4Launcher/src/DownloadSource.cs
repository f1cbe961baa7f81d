/*
 * Redirects launcher downloads from the API origin to a separate download server and pins that
 * server's certificate. Resolve rewrites only asset archives named by a 64-hex digest and numbered
 * launcher releases, returning every other URL unchanged. Configure attaches a certificate check
 * and timeout only to requests for those same paths. DownloadSourceTests checks the routing rules,
 * then performs a real download verified by hash.
 */
using System; using System.Collections.Generic; using System.IO; using System.Net; using System.Text.RegularExpressions;

static class DownloadSource {
    internal const string Server = "https://203.0.113.5:8443";
    internal static string CertificateSHA256 { get { return EndpointSettings.Current.download_pin; } }
    /// <summary>
    /// Anchored match: assets/&lt;64 lowercase hex&gt;.gz or releases/&lt;number without leading
    /// zero&gt;/RF4Launcher.exe; null becomes empty and fails.
    /// </summary>
    internal static bool ResourcePath(string path) { return Regex.IsMatch(path ?? "", @"^/launcher/(assets/[a-f0-9]{64}\.gz|releases/[1-9][0-9]*/RF4Launcher\.exe)$"); }
    internal static string Resolve(string url) {
        Uri parsed, origin = new Uri("https://203.0.113.5:8445");
        // Any query, fragment or user info blocks the rewrite, so an asset URL carrying ?token=...
        // keeps its original origin.
        if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || parsed.Scheme != origin.Scheme || parsed.Host != origin.Host || parsed.Port != origin.Port || parsed.Query != "" || parsed.Fragment != "" || parsed.UserInfo != "" || !ResourcePath(parsed.AbsolutePath)) return url;
        return Server + parsed.AbsolutePath;
    }
    internal static void Configure(HttpWebRequest request) {
        Uri target = request.RequestUri, origin = new Uri(Server);
        // The host may be Server's own or an EndpointRoutes member for port 8443, but the port
        // must still equal Server's; anything else keeps default handling.
        if (target.Scheme != origin.Scheme || (target.Host != origin.Host && !EndpointRoutes.Member(target, 8443)) || target.Port != origin.Port || !ResourcePath(target.AbsolutePath)) return;
        // Accepts the certificate only when Program.Hash of its raw bytes equals download_pin,
        // regardless of chain or name errors.
        request.ServerCertificateValidationCallback = (sender, cert, chain, errors) => cert != null && Program.Hash(cert.GetRawCertData()) == CertificateSHA256;
        request.Timeout = 15000;
    }
}

static class DownloadSourceTests {
    static void Check(bool ok, string message) { if (!ok) throw new Exception(message); }
    internal static void Run(string[] args) {
        string hash = "b5378e65eb529e8e5ec5beafa9580d9a486d4b047186d7d95fa2702f281b15cc", asset = "/launcher/assets/" + hash + ".gz", api = "https://203.0.113.5:8445";
        Check(DownloadSource.Resolve(api + asset) == DownloadSource.Server + asset, "asset not routed");
        Check(DownloadSource.Resolve(api + "/launcher/releases/80/RF4Launcher.exe") == DownloadSource.Server + "/launcher/releases/80/RF4Launcher.exe", "launcher not routed");
        foreach (string path in new[] { "/launcher/latest.json", "/launcher/api/login", "/launcher/api/register", asset + "?token=secret", "/launcher/assets/other.gz" }) Check(DownloadSource.Resolve(api + path) == api + path, "non-download routed");
        Check(DownloadSource.Resolve("https://example.com" + asset) == "https://example.com" + asset, "foreign host routed");
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "download-source-test"); Directory.CreateDirectory(folder);
        string run = Path.Combine(folder, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(run);
        string file = Path.Combine(run, hash + ".gz");
        var messages = new List<string>();
        // Downloads a real 3033-byte asset and then requires the saved file's hash to equal the
        // hash in its name.
        ResumableDownload.Fetch(DownloadSource.Server + asset, file, 3033L, hash, "源站验证", s => messages.Add(s));
        Check(Program.Hash(File.ReadAllBytes(file)) == hash, "real origin hash mismatch");
        Program.Save(Path.Combine(folder, "result.json"), Program.Json.Serialize(new { ok = true, server = DownloadSource.Server, size = 3033, messages }));
    }
}
