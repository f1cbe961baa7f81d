/*
 * Runs as a child process that reads one JSON import request from standard input, shows a window
 * that turns a pasted Douyin link into a video, and writes one JSON result line to standard
 * output. Main validates the request and runs ImportForm. When the form is shown, Import checks
 * the link with TVLinkPolicy and drives a WebView2 player page until it reports a playable source
 * and duration. It then either returns that source or streams it through Download into a new file.
 * A single CancellationTokenSource is shared by the cancel button, the parent-process watchdog and
 * the download.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Request deserialized from the single input line. max_bytes caps the download size, a positive
/// parent is a process id to watch, and douyin_only stops after resolving the source URL instead of
/// downloading.
/// </summary>
internal sealed class TVImportInput
{
    public string text { get; set; }
    public string directory { get; set; }
    public long max_bytes { get; set; }
    public int parent { get; set; }
    public bool douyin_only { get; set; }
}
/// <summary>
/// Written as the output line. On failure only error is set; after a download path, name and
/// duration are set; with douyin_only, source_url, video_id, name and duration are set instead.
/// </summary>
internal sealed class TVImportOutput
{
    public string path { get; set; }
    public string name { get; set; }
    public string error { get; set; }
    public double duration { get; set; }
    public string source_url { get; set; }
    public string video_id { get; set; }
}
/// <summary>
/// Shape of the object returned by the player-page script; duration is the video element's duration
/// in seconds.
/// </summary>
internal sealed class TVBrowserMedia
{
    public string src { get; set; }
    public string title { get; set; }
    public double duration { get; set; }
}
internal static class TVLinkImporter
{
    /// <summary>
    /// Windows Forms and the WebView2 control need a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    static int Main()
    {
        // UTF-8 without a byte-order mark on both streams, so the JSON lines and their Chinese
        // messages pass intact and no BOM precedes the output.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            string request = Console.ReadLine();
            // Only the first line is read; a missing line or one longer than 16384 characters is
            // rejected before deserializing.
            if (request == null || request.Length > 16384) throw new InvalidDataException("导入请求无效");
            TVImportInput input = new JavaScriptSerializer().Deserialize<TVImportInput>(request);
            // max_bytes must lie between 1 and 1073741824 (1 GiB). The directory must be an
            // existing absolute path because the WebView2 profile and the downloaded file are both
            // created inside it.
            if (input == null || input.max_bytes < 1 || input.max_bytes > 1073741824L ||
                !Path.IsPathRooted(input.directory) || !Directory.Exists(input.directory))
                throw new InvalidDataException("导入参数无效");
            using (var form = new ImportForm(input))
            {
                Application.Run(form);
                var serializer = new JavaScriptSerializer();
                // If the form closed without Import storing a result, a cancellation error is
                // reported instead.
                var result = form.Result ?? new TVImportOutput { error = "已取消导入" };
                Console.WriteLine(serializer.Serialize(result));
            }
            // Exit code 0 also covers failed imports, whose outcome travels in the JSON error
            // field; 1 means validation or setup threw before or around the form.
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine(new JavaScriptSerializer().Serialize(new TVImportOutput { error = e.Message }));
            return 1;
        }
    }

    /// <summary>
    /// Result is filled in by Import and read by Main after Application.Run returns.
    /// </summary>
    private sealed class ImportForm : Form
    {
        private readonly TVImportInput input;
        private readonly Label progress = new Label();
        private readonly WebView2 web = new WebView2();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly System.Windows.Forms.Timer parentTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// finishing is set only in Import's finally block; until then every close attempt becomes
        /// a cancellation request. cleaned stops Dispose from running its cleanup twice.
        /// </summary>
        private bool finishing;
        private bool cleaned;
        internal TVImportOutput Result;

        internal ImportForm(TVImportInput i)
        {
            input = i;
            Text = "导入电视视频 · 本地测试";
            ClientSize = new Size(860, 540);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 10);
            progress.Dock = DockStyle.Top;
            progress.Height = 54;
            progress.Padding = new Padding(12);
            progress.Text = "正在打开视频…";
            web.Dock = DockStyle.Fill;
            // The Fill control is added before the Top and Bottom ones so it takes the space they
            // leave.
            Controls.Add(web);
            Controls.Add(progress);
            var cancelButton = new Button { Text = "取消", Dock = DockStyle.Bottom, Height = 36 };
            Controls.Add(cancelButton);
            cancelButton.Click += delegate { Close(); };
            // Any close before Import finishes (button, title bar or watchdog) is vetoed and only
            // cancels the shared token. Import's finally block then closes the form again with
            // finishing set.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (!finishing)
                {
                    cancel.Cancel();
                    e.Cancel = true;
                    progress.Text = "正在取消导入…";
                }
            };
            // Import starts only once the window is visible, so the progress text and browser can
            // be displayed.
            Shown += async delegate { await Import(); };
            // Once a second, close (which means cancel) if the parent has exited. GetProcessById
            // throws ArgumentException when no process has that id, and that case is handled the
            // same way.
            if (input.parent > 0)
            {
                parentTimer.Interval = 1000;
                parentTimer.Tick += delegate
                {
                    try
                    {
                        using (var p = Process.GetProcessById(input.parent))
                            if (p.HasExited) Close();
                    }
                    catch (ArgumentException)
                    {
                        Close();
                    }
                };
                parentTimer.Start();
            }
        }

        private async Task Import()
        {
            string observedSource = null;
            string temp = null;
            try
            {
                // With douyin_only the link goes through DouyinShare, which repeats the Douyin
                // host check on top of Parse.
                var uri = input.douyin_only ? TVLinkPolicy.DouyinShare(input.text) : TVLinkPolicy.Parse(input.text);
                bool douyin = TVLinkPolicy.IsDouyin(uri);
                string name = Path.GetFileName(uri.AbsolutePath);
                double duration = 0;
                if (douyin)
                {
                    progress.Text = "正在加载抖音官方播放器；视频加载完成后自动导入…";
                    // A fixed user-data folder inside the import directory, so browser cookies and
                    // cache persist there between runs.
                    string profile = Path.Combine(input.directory, "tv-link-webview");
                    var env = await CoreWebView2Environment.CreateAsync(null, profile, new CoreWebView2EnvironmentOptions());
                    await web.EnsureCoreWebView2Async(env);
                    // The page runs muted with dev tools, context menus and autofill off.
                    // Permission requests are denied, new windows are suppressed and downloads are
                    // cancelled.
                    web.CoreWebView2.IsMuted = true;
                    web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                    web.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                    web.CoreWebView2.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e)
                    { e.State = CoreWebView2PermissionState.Deny; };
                    web.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                    web.CoreWebView2.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
                    // Top-level navigation stays on public HTTPS Douyin hosts and never enters
                    // live pages.
                    web.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                    {
                        Uri target;
                        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target) || !TVLinkPolicy.PublicUri(target) ||
                            !TVLinkPolicy.IsDouyin(target) || TVLinkPolicy.IsDouyinLive(target))
                            e.Cancel = true;
                    };
                    // While the official player page is loaded, remembers the URL of the latest
                    // 200/206 video/mp4 response from a media host. This is the fallback when the
                    // video element only exposes a blob: URL. Errors are swallowed because the
                    // handler runs for every response.
                    web.CoreWebView2.WebResourceResponseReceived += delegate(object s, CoreWebView2WebResourceResponseReceivedEventArgs e)
                    {
                        try
                        {
                            Uri page;
                            if (!Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out page) ||
                                page.Host != "open.douyin.com" || page.AbsolutePath != "/player/video")
                                return;
                            Uri media;
                            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out media) || !TVLinkPolicy.DouyinMedia(media))
                                return;
                            if (e.Response.StatusCode == 200 || e.Response.StatusCode == 206)
                                if (e.Response.Headers.Contains("Content-Type") &&
                                    e.Response.Headers.GetHeader("Content-Type")
                                    .StartsWith("video/mp4", StringComparison.OrdinalIgnoreCase))
                                    observedSource = media.AbsoluteUri;
                        }
                        catch { }
                    };
                    string id = TVLinkPolicy.VideoID(uri);
                    string player = id == null ? null : TVLinkPolicy.Player(id).AbsoluteUri;
                    web.CoreWebView2.Navigate(player ?? uri.AbsoluteUri);
                    // Polls every 300 ms for up to 120 s. Each pass checks cancellation, rejects
                    // live pages, switches to the player once an id appears and, on the player
                    // page, asks the script for the video.
                    var until = DateTime.UtcNow.AddSeconds(120);
                    TVBrowserMedia media = null;
                    while (DateTime.UtcNow < until)
                    {
                        cancel.Token.ThrowIfCancellationRequested();
                        Uri current;
                        if (Uri.TryCreate(web.Source == null ? "" : web.Source.AbsoluteUri, UriKind.Absolute, out current))
                        {
                            if (TVLinkPolicy.IsDouyinLive(current))
                                throw new InvalidOperationException("检测到抖音直播链接；电视只导入普通视频，不播放直播");
                            // Runs only while no player URL is known, so the switch to the player
                            // happens at most once.
                            if (player == null) { id = TVLinkPolicy.VideoID(current); if (id != null) { player = TVLinkPolicy.Player(id).AbsoluteUri; web.CoreWebView2.Navigate(player); } }
                            if (current.Host == "open.douyin.com" && current.AbsolutePath == "/player/video")
                            {
                                // If metadata has not loaded (readyState below 1), the script
                                // starts muted playback so it loads. It returns null until
                                // metadata is ready and the duration is finite.
                                var value = await web.CoreWebView2.ExecuteScriptAsync(
                                    "(()=>{const v=document.querySelector('video');if(!v)return null;if(v.readyState<1){v.muted=true;v.play().catch(()=>{});}" +
                                    "return v.readyState>=1&&Number.isFinite(v.duration)?{src:v.currentSrc||v.src,duration:v.duration,title:document.title}:null})()");
                                // ExecuteScriptAsync returns the result as JSON text, so a null
                                // result arrives as the string "null".
                                if (value != "null")
                                {
                                    media = new JavaScriptSerializer().Deserialize<TVBrowserMedia>(value);
                                    if (media != null)
                                    {
                                        Uri mediaUri;
                                        // A direct media-host URL ends the loop, and a blob:
                                        // source is replaced by the observed response URL.
                                        // Otherwise polling continues, keeping the last media
                                        // value for the checks after the loop.
                                        if (Uri.TryCreate(media.src, UriKind.Absolute, out mediaUri) && TVLinkPolicy.DouyinMedia(mediaUri)) break;
                                        if (!string.IsNullOrEmpty(media.src) && media.src.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) && observedSource != null)
                                        { media.src = observedSource; break; }
                                    }
                                }
                            }
                        }
                        await Task.Delay(300, cancel.Token);
                    }
                    // Here uri is replaced by the media source, so the download targets the media
                    // host rather than the share page. A timeout or an unusable source ends in
                    // this error.
                    if (media == null || !Uri.TryCreate(media.src, UriKind.Absolute, out uri) || !TVLinkPolicy.DouyinMedia(uri))
                        throw new InvalidOperationException("这条视频未提供可导入片源；请确认官方播放器可以播放，或更换链接");
                    // Zero, negative, NaN and infinite durations are rejected.
                    if (media.duration <= 0 || double.IsNaN(media.duration) || double.IsInfinity(media.duration))
                        throw new InvalidOperationException("请选择可读取完整时长的抖音视频，不支持直播");
                    duration = media.duration;
                    name = "抖音视频_" + id + ".mp4";
                    // douyin_only hands back the resolved source without downloading; the finally
                    // block still closes the form.
                    if (input.douyin_only)
                    {
                        Result = new TVImportOutput { source_url = uri.AbsoluteUri, video_id = id, name = name, duration = duration };
                        return;
                    }
                }
                else { web.Visible = false; Height = 170; }
                // A GUID-based name, and Download creates it with CreateNew, so an existing file
                // is never overwritten.
                temp = Path.Combine(input.directory, "tv-link-" + Guid.NewGuid().ToString("N") + ".mp4");
                await Download(uri, temp, douyin);
                Result = new TVImportOutput { path = temp, name = name, duration = duration };
                // Clearing temp hands the file over to the caller; the finally block deletes it
                // only when this line was not reached.
                temp = null;
            }
            // A cancel aborts a pending request, which surfaces as a WebException; it is still a
            // cancelled import.
            catch (Exception e) when (e is OperationCanceledException || cancel.IsCancellationRequested)
            {
                Result = new TVImportOutput { error = "已取消导入，当前播放不变" };
            }
            catch (Exception e)
            {
                // Any WebException gets one generic download message; other exceptions pass their
                // own message through.
                Result = new TVImportOutput { error = e is WebException ? "视频下载失败，请确认链接未过期且允许公开播放" : e.Message };
            }
            finally
            {
                // A partial file is removed after failure or cancellation; an IOException during
                // deletion is ignored so it cannot replace the result.
                if (temp != null && File.Exists(temp)) try { File.Delete(temp); } catch (IOException) { }
                // Set before Close so FormClosing lets this close through.
                finishing = true;
                if (!IsDisposed) Close();
            }
        }

        /// <summary>
        /// Fetches uri into path, following redirects by hand so each hop is rechecked. It runs
        /// under a 30-minute deadline linked to user cancellation, and each request has 20 s
        /// timeouts.
        /// </summary>
        private async Task Download(Uri uri, string path, bool douyin)
        {
            // Applies TLS 1.2 process-wide to HttpWebRequest connections.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token))
            {
                deadline.CancelAfter(TimeSpan.FromMinutes(30));
                // Six requests allow up to five followed redirects; if the sixth response is still
                // a 3xx, the loop ends and the method throws.
                for (int redirect = 0; redirect < 6; redirect++)
                {
                    deadline.Token.ThrowIfCancellationRequested();
                    // Every hop, including the first, must be a public HTTPS URI and, for Douyin,
                    // a media host.
                    if (!TVLinkPolicy.PublicUri(uri) || (douyin && !TVLinkPolicy.DouyinMedia(uri))) throw new InvalidDataException("视频重定向地址不受支持");
                    var addresses = await Dns.GetHostAddressesAsync(uri.DnsSafeHost);
                    // The host is resolved and every returned address must be public; one private
                    // or loopback address rejects the hop.
                    if (addresses.Length == 0 || addresses.Any(a => !TVLinkPolicy.PublicAddress(a))) throw new InvalidDataException("请使用公开的视频地址");
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Proxy = null;
                    // Auto-redirect is off so each Location goes through the checks above; the
                    // proxy is bypassed.
                    request.AllowAutoRedirect = false;
                    request.Timeout = 20000;
                    request.ReadWriteTimeout = 20000;
                    request.UserAgent = "Mozilla/5.0";
                    // Only server certificates with no policy errors are accepted.
                    request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert,
                        X509Chain chain, System.Net.Security.SslPolicyErrors errors) { return errors == System.Net.Security.SslPolicyErrors.None; };
                    if (douyin) request.Referer = "https://open.douyin.com/";
                    // Cancellation or the deadline aborts the request. The abort surfaces as a
                    // WebException, which Import's filter counts as a cancellation when the user
                    // cancelled.
                    using (deadline.Token.Register(request.Abort))
                    using (var response = (HttpWebResponse)await request.GetResponseAsync())
                    {
                        int code = (int)response.StatusCode;
                        if (code >= 300 && code < 400)
                        {
                            // A relative Location is resolved against the current uri; a missing
                            // one throws.
                            uri = new Uri(uri, response.Headers["Location"] ?? throw new InvalidDataException("重定向缺少目标"));
                            continue;
                        }
                        // Content-Length is checked up front; an absent length (-1) passes and the
                        // streaming check below applies.
                        if (response.ContentLength > input.max_bytes) throw new InvalidDataException("视频超过后台设置的容量上限");
                        if ((response.ContentType ?? "").StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("该链接返回网页，请使用视频分享链接或MP4直链");
                        using (var source = response.GetResponseStream())
                        using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                        {
                            byte[] buffer = new byte[65536];
                            long total = 0;
                            int read;
                            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, deadline.Token)) > 0)
                            {
                                total += read;
                                // The limit also holds without a declared length. With max_bytes
                                // 10485760, the read that pushes total past it throws before that
                                // chunk is written.
                                if (total > input.max_bytes) throw new InvalidDataException("视频超过后台设置的容量上限");
                                await target.WriteAsync(buffer, 0, read, deadline.Token);
                                // For example, 3145728 of 10485760 bytes shows "3.0 MB / 10.0 MB";
                                // without a length, only the first figure is shown.
                                progress.Text = "正在导入视频：" + (total / 1048576.0).ToString("F1") + " MB" +
                                    (response.ContentLength > 0 ? " / " + (response.ContentLength / 1048576.0).ToString("F1") + " MB" : "");
                            }
                            // An empty body, or a body that differs from the declared
                            // Content-Length, is rejected; with no declared length, only a
                            // non-empty body is required.
                            if (total == 0 || (response.ContentLength >= 0 && total != response.ContentLength))
                                throw new InvalidDataException("视频下载不完整，请重试");
                            // Flush(true) forces the data to disk before the path is handed back.
                            target.Flush(true);
                            return;
                        }
                    }
                }
                throw new InvalidDataException("视频链接重定向次数过多");
            }
        }
        /// <summary>
        /// Cancelling here stops any pending browser polling or download once the form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !cleaned)
            {
                cleaned = true;
                parentTimer.Dispose();
                cancel.Cancel();
                cancel.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
internal static class TVLinkPolicy
{
    internal static Uri Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > 8192) throw new ArgumentException("请粘贴抖音分享文案或抖音视频链接");
        var match = Regex.Match(text, "https?://[^\\s<>\"“”]+", RegexOptions.IgnoreCase);
        Uri value;
        if (!match.Success || !Uri.TryCreate(match.Value.TrimEnd('。', '，', ')', '）', ';', '；'), UriKind.Absolute, out value) || !PublicUri(value))
            throw new ArgumentException("请输入有效的HTTPS视频链接");
        if (IsDouyin(value))
        {
            if (IsDouyinLive(value)) throw new ArgumentException("仅支持抖音普通视频，不支持直播");
            return value;
        }
        throw new ArgumentException("仅支持抖音链接；其他平台链接和MP4直链均不可播放");
    }
    /// <summary>
    /// Matches the bare domains or any subdomain of them.
    /// </summary>
    internal static bool IsDouyin(Uri u) { return u != null && (u.Host == "douyin.com" || u.Host.EndsWith(".douyin.com", StringComparison.OrdinalIgnoreCase) ||
        u.Host == "iesdouyin.com" || u.Host.EndsWith(".iesdouyin.com", StringComparison.OrdinalIgnoreCase)); }
    /// <summary>
    /// Live if on the live host or if any path segment is exactly live or webcast, e.g. /live/123
    /// or /a/webcast/.
    /// </summary>
    internal static bool IsDouyinLive(Uri u) { return u != null && (u.Host.Equals("live.douyin.com", StringComparison.OrdinalIgnoreCase) ||
        Regex.IsMatch(u.AbsolutePath, "/(?:live|webcast)(?:/|$)", RegexOptions.IgnoreCase)); }
    internal static Uri DouyinShare(string text)
    {
        var u = Parse(text);
        if (!IsDouyin(u)) throw new ArgumentException("仅支持抖音分享链接，其他平台和视频直链均不可播放");
        return u;
    }
    /// <summary>
    /// Looks first for /video/&lt;id&gt; or /share/video/&lt;id&gt; in the path, then for a vid or
    /// modal_id query parameter, each with 10 to 24 digits. For example,
    /// ?modal_id=1234567890&amp;x=1 gives "1234567890".
    /// </summary>
    internal static string VideoID(Uri u)
    {
        if (!IsDouyin(u)) return null;
        var m = Regex.Match(u.AbsolutePath, "/(?:share/)?video/(\\d{10,24})(?:/|$)");
        if (!m.Success) m = Regex.Match(u.Query, "(?:[?&])(?:vid|modal_id)=(\\d{10,24})(?:&|$)");
        return m.Success ? m.Groups[1].Value : null;
    }
    /// <summary>
    /// Revalidates the id so that only digits are concatenated into the player URL.
    /// </summary>
    internal static Uri Player(string id)
    {
        if (!Regex.IsMatch(id ?? "", "^\\d{10,24}$")) throw new ArgumentException("抖音视频编号无效");
        return new Uri("https://open.douyin.com/player/video?vid=" + id + "&autoplay=0");
    }
    /// <summary>
    /// A purely textual check: HTTPS on the default port, no user info, not loopback, a dotted
    /// host, and not localhost or .local. Download resolves addresses separately.
    /// </summary>
    internal static bool PublicUri(Uri u)
    {
        return u != null && u.Scheme == "https" && u.IsDefaultPort && u.UserInfo == "" && !u.IsLoopback && u.Host.Contains(".") && u.Host != "localhost" &&
            !u.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
    }
    internal static bool PublicAddress(IPAddress a)
    {
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        var bytes = a.GetAddressBytes();
        if (bytes.Length != 4) return !IPAddress.IsLoopback(a) && !a.IsIPv6LinkLocal && !a.IsIPv6SiteLocal && (bytes[0] & 0xe0) == 0x20;
        return bytes[0] != 0 && bytes[0] != 10 && bytes[0] != 127 && bytes[0] < 224 &&
            !(bytes[0] == 169 && bytes[1] == 254) && !(bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) &&
            !(bytes[0] == 192 && bytes[1] == 168) && !(bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127) &&
            !(bytes[0] == 198 && (bytes[1] == 18 || bytes[1] == 19));
    }
    /// <summary>
    /// Requires a public HTTPS URI on a subdomain of douyinvod.com.
    /// </summary>
    internal static bool DouyinMedia(Uri u)
    {
        return PublicUri(u) && u.Host.EndsWith(".douyinvod.com", StringComparison.OrdinalIgnoreCase);
    }
}
