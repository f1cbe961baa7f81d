/*
 * Shared launcher plumbing: endpoint settings read once from endpoints.json, the HTTPS helper that
 * server calls go through, the window palette, an append-only error log, and checks on an update
 * record and its download. Api.RequestAt resolves the address through EndpointRoutes, pins the
 * server certificate to EndpointSettings.Current.api_pin, aborts on its own timer, and turns HTTP
 * errors into exceptions that carry the server's text. LauncherForm runs Updater.Verify on the
 * record before reading its fields, and VerifyDownload on the file once it has been fetched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The server addresses and the two certificate pins. endpoints.json in the data directory, else
/// beside the executable, replaces the built-in values; without it the live server stands.
/// </summary>
internal sealed class EndpointSettings {
    public string[] hosts { get; set; } = { EndpointRoutes.Live };
    public string api_pin { get; set; } = "9afa08f3c2d238e194036da8d09947fc89c05186571e3d21ec196d845ba14e3c";
    public string download_pin { get; set; } = "a054f52020b95c5ba1b9870abed39536440e1e1a587fcc466ab5b894c2af9c24";
    /// <summary>
    /// Loaded once, at type initialization, so an edit to endpoints.json takes effect only on the
    /// next start; an exception from Load surfaces on first use as a TypeInitializationException.
    /// </summary>
    internal static readonly EndpointSettings Current = Load();
    private static EndpointSettings Load() {
        string path = Path.Combine(Program.Data, "endpoints.json");
        // The data directory's file wins; the copy beside the executable is read only when the
        // first is absent.
        if (!File.Exists(path)) path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "endpoints.json");
        return File.Exists(path) ? Program.Json.Deserialize<EndpointSettings>(File.ReadAllText(path)) : new EndpointSettings();
    }
}

internal static class Api {
    internal const string Origin = "https://203.0.113.5:8445";
    /// <summary>
    /// Prefixes Origin and fixes a 30 s timeout; RequestAt passes unused along but never reads it.
    /// </summary>
    internal static Task<string> Request(string path, string method, string body, string token, object unused, bool raw) {
        return RequestAt(Origin + path, method, body, token, unused, raw, 30000);
    }
    /// <summary>
    /// raw keeps an HTTP error as the WebException for callers that read its status and body;
    /// otherwise the server's "error" text becomes the exception message.
    /// </summary>
    internal static async Task<string> RequestAt(string url, string method, string body, string token, object unused, bool raw, int timeoutMs) {
        string address = await EndpointRoutes.Resolve(url, 8445).ConfigureAwait(false);
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
        // With no proxy and no redirects, the request reaches only the address Resolve returned.
        request.Method = method; request.Proxy = null; request.AllowAutoRedirect = false;
        // The callback ignores the policy errors in e, so a certificate passes exactly when
        // Program.Hash of its raw bytes equals api_pin.
        request.ServerCertificateValidationCallback = (s, c, h, e) => c != null && Program.Hash(c.GetRawCertData()) == EndpointSettings.Current.api_pin;
        if (!string.IsNullOrEmpty(token)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
        // When timeoutMs elapses, the registration aborts the request, which then fails as a
        // WebException; the registration is disposed with the using, so a late timer cannot abort
        // anything.
        using (var timeout = new CancellationTokenSource(timeoutMs))
        using (timeout.Token.Register(request.Abort))
            try {
                if (body != null) {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    request.ContentType = "application/json; charset=utf-8";
                    using (Stream stream = await request.GetRequestStreamAsync().ConfigureAwait(false)) await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                }
                using (WebResponse response = await request.GetResponseAsync().ConfigureAwait(false))
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return await reader.ReadToEndAsync().ConfigureAwait(false);
            } catch (WebException e) when (e.Response != null && !raw) {
                string message;
                using (e.Response)
                using (var reader = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
                    try { message = Program.Str(Program.Object(reader.ReadToEnd()), "error"); } catch (Exception) { message = ""; }
                throw new InvalidOperationException(string.IsNullOrEmpty(message) ? "服务器请求失败（" + (int)((HttpWebResponse)e.Response).StatusCode + "）" : message);
            } catch (Exception e) when (EndpointRoutes.NetworkFailure(e)) {
                EndpointRoutes.Failure(address, 8445);
                if (timeout.IsCancellationRequested) throw new TimeoutException("服务器响应超时", e);
                throw;
            }
    }
}

internal static class Palette {
    internal static readonly Color Surface = Color.FromArgb(22, 34, 39);
    internal static readonly Color Ink = Color.White;
    internal static readonly Color Muted = Color.Silver;
    internal static readonly Color Field = Color.FromArgb(34, 50, 57);
}

/// <summary>
/// Appends one line per error (local time, stage, type name, message with CRLF flattened). The lock
/// orders writers within this process, and any failure to write is swallowed so that logging never
/// throws.
/// </summary>
internal static class Diagnostics {
    private static readonly object gate = new object();
    internal static void Record(string stage, Exception error) {
        try {
            lock (gate) File.AppendAllText(Path.Combine(Program.Data, "launcher-diagnostics.log"),
                DateTime.Now.ToString("o") + " " + stage + " " + error.GetType().Name + ": " + error.Message.Replace("\r\n", " ") + Environment.NewLine);
        } catch (Exception) { }
    }
}

internal static class Updater {
    internal const int Build = 114;
    /// <summary>
    /// A null reply, a build or size that fails to parse or is below 1, or a sha256 that is not
    /// exactly 64 lowercase hex characters raises InvalidDataException; otherwise the parsed
    /// dictionary is returned as is.
    /// </summary>
    internal static Dictionary<string, object> Verify(string json) {
        var update = Program.Object(json);
        int build; long size;
        if (update == null || !int.TryParse(Program.Str(update, "build"), out build) || build < 1
            || !long.TryParse(Program.Str(update, "size"), out size) || size < 1
            || !Regex.IsMatch(Program.Str(update, "sha256"), "^[a-f0-9]{64}$"))
            throw new InvalidDataException("更新信息无效");
        return update;
    }
    internal static void VerifyDownload(string path, long size, string sha256) {
        // The cheap size test runs first; the hash is then computed over the whole file read into
        // memory and compared ordinally with the lowercase hex that Verify required.
        if (!File.Exists(path) || new FileInfo(path).Length != size) throw new InvalidDataException("更新文件大小不符");
        if (Program.Hash(File.ReadAllBytes(path)) != sha256) throw new InvalidDataException("更新文件校验失败");
    }
}

internal interface IVoiceAudio : IDisposable {
    /// <summary>
    /// Audio is exchanged as 16-bit PCM sample arrays.
    /// </summary>
    short[] Capture();
    bool Play(short[] pcm);
    void Clear();
}
