/*
 * Renders an animated arrival banner for a named player, and checks and imports shared Douyin
 * video links. GildedArrival builds its glyph outlines once in the constructor, sized from the
 * viewport, and Draw repaints them each frame from an elapsed-seconds value. DrawSeaLord reuses
 * the same insignia and gold-letter helpers at a fixed scale. TVLinkPolicy holds the URL and
 * address rules. TVLinkClient validates input with those rules, sends the request to a helper
 * executable as one JSON line on standard input, and checks the JSON the helper prints before
 * returning it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Owns two GraphicsPath objects, so callers must dispose it once the banner is no longer drawn.
/// </summary>
internal sealed class GildedArrival : IDisposable {
	/// <summary>
	/// Bounds of the positioned name outline, cached for the gradient fill and the sweeping
	/// highlight.
	/// </summary>
	readonly RectangleF ink;
	/// <summary>
	/// Scale factor applied to every layout size; set once in the constructor.
	/// </summary>
	readonly float unit;
	readonly GraphicsPath name = new GraphicsPath();
	readonly GraphicsPath caption = new GraphicsPath();
	public readonly Size Size;
	static Color Gold(int r, int g, int b) { return Color.FromArgb(r, g, b); }
	/// <summary>
	/// Builds a text outline at the origin with the typographic format, so the bounds hug the
	/// glyphs without default padding. The FontFamily and format are released before returning; the
	/// caller owns the returned path.
	/// </summary>
	static GraphicsPath Glyphs(string value, string face, FontStyle style, float em) {
		GraphicsPath p = new GraphicsPath();
		using (FontFamily family = new FontFamily(face))
		using (StringFormat f = (StringFormat)StringFormat.GenericTypographic.Clone()) p.AddString(value, family, (int)style, em, PointF.Empty, f);
		return p;
	}
	/// <summary>
	/// Applies a uniform scale s and then the offset (x, y) to the path in place.
	/// </summary>
	static void Transform(GraphicsPath path, float s, float x, float y) {
		using (Matrix m = new Matrix(s, 0, 0, s, x, y)) path.Transform(m);
	}
	public GildedArrival(string player, int viewportWidth, int viewportHeight) {
		// A height of 825 maps to 1. For example, 1080 gives about 1.31, while 600 gives .73 and
		// is raised to the .8 floor.
		unit = Math.Max(0.8f, Math.Min(1.6f, viewportHeight / 825f));
		using (GraphicsPath glyphs = Glyphs(player, "SimSun", FontStyle.Bold, 40 * unit)) name.AddPath(glyphs, false);
		// Shrinks the name but never enlarges it, so it fits 85% of the viewport width minus 80
		// units. Math.Max guards a name of zero width. Example: width 1000, unit 1 and a name 900
		// wide give fit = (850 - 80) / 900 ≈ .86.
		RectangleF b = name.GetBounds(); float fit = Math.Min(1f, (viewportWidth * 0.85f - 80 * unit) / Math.Max(1f, b.Width));
		// Scaling and then shifting by the scaled left and top edges moves the outline's top-left
		// corner to the origin.
		Transform(name, fit, -b.Left * fit, -b.Top * fit);
		// The banner is at least 252 units wide; otherwise it is the name's width plus 46 units on
		// each side.
		b = name.GetBounds(); int width = (int)Math.Ceiling(Math.Max(252 * unit, b.Width + 92 * unit));
		Size = new Size(width, (int)Math.Ceiling(95 * unit));
		// Centers the name horizontally and places it 24 units from the top, which leaves room for
		// the insignia drawn at 13 units.
		Transform(name, 1f, (width - b.Width) / 2f, 24 * unit);
		ink = name.GetBounds();
		using (GraphicsPath glyphs = Glyphs("已 进 入 游 戏", "Microsoft YaHei UI", FontStyle.Regular, 12 * unit)) caption.AddPath(glyphs, false);
		// Centers the caption and puts its top at 75 units, inside the 95-unit height.
		RectangleF c = caption.GetBounds(); Transform(caption, 1f, (width - c.Width) / 2f - c.Left, 75 * unit - c.Top);
	}
	static void Stroke(Graphics g, GraphicsPath path, Color color, float width) {
		using (Pen pen = new Pen(color, width)) { pen.LineJoin = LineJoin.Round; g.DrawPath(pen, path); }
	}
	/// <summary>
	/// Fills a four-pointed sparkle with eight vertices. The tips are at radius r vertically and
	/// .76r horizontally, with narrow waist points between them.
	/// </summary>
	static void Star(Graphics g, float x, float y, float r, Color color) {
		PointF[] p = { new PointF(x, y-r), new PointF(x+r*.19f, y-r*.2f), new PointF(x+r*.76f, y), new PointF(x+r*.19f, y+r*.2f), new PointF(x, y+r), new PointF(x-r*.19f, y+r*.2f), new PointF(x-r*.76f, y), new PointF(x-r*.19f, y-r*.2f) };
		using (SolidBrush b = new SolidBrush(color)) g.FillPolygon(b, p);
	}
	/// <summary>
	/// Draws the crown emblem centered at (c, y) with a gold line and a star on each side. Each
	/// line is drawn first with the thicker translucent dark pen, so it shows a dark edge. All
	/// widths and offsets scale with u.
	/// </summary>
	static void DrawInsignia(Graphics g, float c, float y, float u) {
		using (Pen gold = new Pen(Gold(242, 207, 127), 1.2f * u), shadow = new Pen(Color.FromArgb(148, 24, 17, 18), 3f * u)) {
			foreach (int side in new[] {-1,1}) { PointF a = new PointF(c + side * 16 * u, y), b = new PointF(c + side * 54 * u, y); g.DrawLine(shadow, a, b); g.DrawLine(gold, a, b); Star(g, c + side * 59 * u, y, 2.5f * u, gold.Color); }
			PointF[] crown = { new PointF(c-10*u,y-4*u), new PointF(c-5*u,y-u), new PointF(c,y-7*u), new PointF(c+5*u,y-u), new PointF(c+10*u,y-4*u), new PointF(c+7*u,y+3*u), new PointF(c-7*u,y+3*u) };
			g.DrawPolygon(shadow, crown);
			using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(c-10*u,y-8*u,21*u,12*u), Color.Ivory, Gold(199,139,55), 90)) g.FillPolygon(b, crown);
			g.DrawLine(gold, c-6*u, y+5*u, c+6*u, y+5*u);
		}
	}
	/// <summary>
	/// Paints text in three layers: a translucent shadow stroke shifted 2.2 units down, a dark
	/// brown outline, and then a vertical multi-stop gold gradient over the ink bounds. The
	/// gradient rectangle is padded by one pixel and kept at least 1 wide, because the brush needs
	/// a non-empty rectangle.
	/// </summary>
	static void DrawGoldLetters(Graphics g, GraphicsPath letters, RectangleF ink, float u) {
		GraphicsState state = g.Save(); g.TranslateTransform(0f, 2.2f * u); Stroke(g, letters, Color.FromArgb(182, 29, 16, 15), 4f * u); g.Restore(state);
		Stroke(g, letters, Gold(77, 44, 27), 3f * u);
		using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(ink.X, ink.Y - 1, Math.Max(1f, ink.Width), ink.Height + 2), Color.White, Color.Gold, 90f)) { b.InterpolationColors = new ColorBlend { Positions = new[] { 0f, .27f, .48f, .53f, .76f, 1f }, Colors = new[] { Gold(255,250,216), Gold(255,229,149), Gold(246,196,99), Gold(195,125,49), Gold(249,204,113), Gold(255,239,180) } }; g.FillPath(b, letters); }
	}
	/// <summary>
	/// Draws a fixed-size title with the insignia, mirrored curved flourishes and stars, centered
	/// horizontally on center. Its scales are constants, not the viewport unit.
	/// </summary>
	internal static void DrawSeaLord(Graphics g, float center) {
		DrawInsignia(g, center, 7.5f, .82f);
		using (GraphicsPath path = Glyphs("万海之主", "SimSun", FontStyle.Bold, 38)) {
			// Moves the title so its horizontal center sits at center and its top sits at 16.
			RectangleF b = path.GetBounds(); Transform(path, 1f, center - b.Left - b.Width / 2f, 16 - b.Top);
			RectangleF ink = path.GetBounds(); DrawGoldLetters(g, path, ink, .95f);
			// The flourishes start 10 pixels outside the ink on each side, at 57% of its height.
			// side flips the x offsets to make the mirrored copy.
			float y = ink.Top + ink.Height * .57f;
			foreach (int side in new[] {-1, 1}) {
				float x = center + side * (ink.Width / 2 + 10);
				using (GraphicsPath flourish = new GraphicsPath()) {
					flourish.AddBezier(x, y, x + side * 8, y - 6, x + side * 14, y + 6, x + side * 26, y);
					flourish.AddBezier(x + side * 26, y, x + side * 30, y - 2, x + side * 33, y - 2, x + side * 37, y - 2);
					Stroke(g, flourish, Gold(77,44,27), 3.2f); Stroke(g, flourish, Gold(242,207,127), 1.45f);
				}
				Star(g, x + side * 43, y - 2, 4.7f, Gold(77,44,27)); Star(g, x + side * 43, y - 2, 3.5f, Gold(255,235,192));
			}
		}
	}
	/// <summary>
	/// Paints one frame, reading the banner's fields without changing them, so the frame depends
	/// only on seconds. The drawing order is a soft elliptical shadow, the insignia, the gold name,
	/// the periodic highlight, and then the caption with its twinkling stars.
	/// </summary>
	public void Draw(Graphics g, double seconds) {
		g.SmoothingMode = SmoothingMode.AntiAlias;
		float u = unit; RectangleF aura = new RectangleF(2 * u, 5 * u, Size.Width - 4 * u, Size.Height - 7 * u);
		// A radial fill that is darkest at the center and fades to transparent at the ellipse
		// edge. FocusScales keeps the middle solid before the fade begins.
		using (GraphicsPath path = new GraphicsPath()) { path.AddEllipse(aura); using (PathGradientBrush b = new PathGradientBrush(path)) { b.CenterColor = Color.FromArgb(135, 36, 22, 30); b.SurroundColors = new[] { Color.Transparent }; b.FocusScales = new PointF(.44f, .45f); g.FillPath(b, path); } }
		DrawInsignia(g, Size.Width / 2f, 13 * u, u); DrawGoldLetters(g, name, ink, u);
		// The highlight repeats every 7 seconds, starting .35 s in. C# % keeps the sign of the
		// dividend, so times before .35 give a negative cycle and no sweep.
		double cycle = (seconds - .35) % 7.0;
		if (cycle >= 0 && cycle < 1.65) {
			// The band travels from fully left of the ink to fully right of it over 1.65 s. For
			// example, a cycle of .825 gives a fraction of .5 and puts x at the ink's horizontal
			// center.
			float band = 42 * u, x = ink.Left - band + (ink.Width + band * 2) * (float)(cycle / 1.65);
			// Clipping to the name outline keeps the sweep on the letters. Restore removes the
			// clip before the later drawing.
			GraphicsState st = g.Save(); g.SetClip(name, CombineMode.Intersect);
			RectangleF sweep = new RectangleF(x - band / 2, ink.Top - 2 * u, band, ink.Height + 4 * u);
			using (LinearGradientBrush b = new LinearGradientBrush(sweep, Color.Transparent, Color.White, 10)) { b.InterpolationColors = new ColorBlend { Positions = new[] { 0f, .5f, 1f }, Colors = new[] { Color.Transparent, Color.FromArgb(200, 255, 255, 235), Color.Transparent } }; g.FillRectangle(b, sweep); }
			g.Restore(st);
		}
		Stroke(g, caption, Color.FromArgb(220, 46, 29, 26), 2.6f * u); using (SolidBrush b = new SolidBrush(Gold(255, 235, 192))) g.FillPath(b, caption);
		// twinkle swings between 0 and 1. The left star uses 2.6 + twinkle and the right uses 3.6
		// - twinkle, so their radii always sum to 6.2 units and pulse opposite each other.
		RectangleF capBounds = caption.GetBounds(); float twinkle = (float)(.5 + .5 * Math.Cos(seconds * 1.5));
		Star(g, capBounds.Left - 12 * u, capBounds.Top + capBounds.Height / 2, (2.6f + twinkle) * u, Gold(255, 218, 134));
		Star(g, capBounds.Right + 12 * u, capBounds.Top + capBounds.Height / 2, (3.6f - twinkle) * u, Gold(255, 218, 134));
	}
	public void Dispose() { name.Dispose(); caption.Dispose(); }
}

/// <summary>
/// Static rules for which links are accepted and which network addresses count as public.
/// </summary>
internal static class TVLinkPolicy {
	/// <summary>
	/// Returns the first http(s) URL in pasted share text when it is a public HTTPS Douyin link
	/// that is not live. Every rejection throws ArgumentException with a user-facing message.
	/// </summary>
	internal static Uri Parse(string text) {
		if (string.IsNullOrWhiteSpace(text) || text.Length > 8192) throw new ArgumentException("请粘贴抖音分享文案或抖音视频链接");
		Match m = Regex.Match(text, @"https?://[^\s<>""“”]+", RegexOptions.IgnoreCase);
		// Trailing ASCII and full-width punctuation is trimmed, because share text can end the
		// link with a sentence mark. Plain http matches still fail PublicUri.
		if (!m.Success || !Uri.TryCreate(m.Value.TrimEnd('。', '，', ')', '）', ';', '；'), UriKind.Absolute, out Uri u) || !PublicUri(u)) throw new ArgumentException("请输入有效的HTTPS视频链接");
		if (IsDouyin(u)) { if (IsDouyinLive(u)) throw new ArgumentException("仅支持抖音普通视频，不支持直播"); return u; }
		throw new ArgumentException("仅支持抖音链接；其他平台链接和MP4直链均不可播放");
	}
	/// <summary>
	/// Accepts the bare domains and any of their subdomains. The bare names are compared
	/// case-sensitively, which works because Uri lower-cases http(s) hosts.
	/// </summary>
	internal static bool IsDouyin(Uri u) { return u != null && (u.Host == "douyin.com" || u.Host.EndsWith(".douyin.com", StringComparison.OrdinalIgnoreCase) || u.Host == "iesdouyin.com" || u.Host.EndsWith(".iesdouyin.com", StringComparison.OrdinalIgnoreCase)); }
	/// <summary>
	/// Live links are recognised by the live host or by a /live or /webcast path segment.
	/// </summary>
	internal static bool IsDouyinLive(Uri u) { return u != null && (u.Host.Equals("live.douyin.com", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(u.AbsolutePath, @"/(?:live|webcast)(?:/|$)", RegexOptions.IgnoreCase)); }
	internal static Uri DouyinShare(string text) { Uri u = Parse(text); if (!IsDouyin(u)) throw new ArgumentException("仅支持抖音分享链接，其他平台和视频直链均不可播放"); return u; }
	/// <summary>
	/// Looks for a 10–24 digit id in a /video/ or /share/video/ path first, then in a vid or
	/// modal_id query parameter. Returns null for non-Douyin links or when neither pattern matches.
	/// </summary>
	internal static string VideoID(Uri u) {
		if (!IsDouyin(u)) return null;
		Match m = Regex.Match(u.AbsolutePath, @"/(?:share/)?video/(\d{10,24})(?:/|$)");
		if (!m.Success) m = Regex.Match(u.Query, @"(?:[?&])(?:vid|modal_id)=(\d{10,24})(?:&|$)");
		return m.Success ? m.Groups[1].Value : null;
	}
	/// <summary>
	/// Checks the id again so that only digits reach the query string.
	/// </summary>
	internal static Uri Player(string id) {
		if (!Regex.IsMatch(id ?? "", @"^\d{10,24}$")) throw new ArgumentException("抖音视频编号无效");
		return new Uri("https://open.douyin.com/player/video?vid=" + id + "&autoplay=0");
	}
	/// <summary>
	/// Requires HTTPS on the default port, no user info, and a dotted, non-loopback host other than
	/// localhost or a .local name.
	/// </summary>
	internal static bool PublicUri(Uri u) { return u != null && u.Scheme == "https" && u.IsDefaultPort && u.UserInfo == "" && !u.IsLoopback && u.Host.Contains(".") && u.Host != "localhost" && !u.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase); }
	internal static bool PublicAddress(IPAddress a) {
		// IPv4-mapped IPv6 addresses are unwrapped first so that the IPv4 rules apply to them.
		if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
		byte[] b = a.GetAddressBytes();
		// An IPv6 address passes only if it is in the 2000::/3 global unicast range and is not
		// loopback, link-local or site-local.
		if (b.Length != 4) return !IPAddress.IsLoopback(a) && !a.IsIPv6LinkLocal && !a.IsIPv6SiteLocal && (b[0] & 0xe0) == 0x20;
		// Rejects 0/8, 10/8, 127/8, everything from 224 upward, 169.254/16, 172.16/12, 192.168/16,
		// 100.64/10 and 198.18/15.
		return b[0] != 0 && b[0] != 10 && b[0] != 127 && b[0] < 224 && !(b[0] == 169 && b[1] == 254) && !(b[0] == 172 && b[1] >= 16 && b[1] <= 31) && !(b[0] == 192 && b[1] == 168) && !(b[0] == 100 && b[1] >= 64 && b[1] <= 127) && !(b[0] == 198 && (b[1] == 18 || b[1] == 19));
	}
	/// <summary>
	/// A media source must be a public HTTPS URL on a douyinvod.com subdomain.
	/// </summary>
	internal static bool DouyinMedia(Uri u) { return PublicUri(u) && u.Host.EndsWith(".douyinvod.com", StringComparison.OrdinalIgnoreCase); }
}
/// <summary>
/// The property names match the snake_case JSON keys the importer prints.
/// </summary>
sealed class TVLinkResult { public string path { get; set; } public string name { get; set; } public string error { get; set; } public string source_url { get; set; } public string video_id { get; set; } }
internal static class TVLinkClient {
	/// <summary>
	/// Runs the importer process for one link. In douyinOnly mode it returns the checked source URL
	/// and video id; otherwise it returns a downloaded file inside directory.
	/// </summary>
	internal static async Task<TVLinkResult> Import(string text, string directory, long maxBytes, bool douyinOnly = false) {
		// Called only for its exceptions; the returned Uri is discarded.
		if (douyinOnly) TVLinkPolicy.DouyinShare(text); else TVLinkPolicy.Parse(text);
		string executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TVLinkImporter.exe");
		if (!File.Exists(executable)) throw new InvalidOperationException("视频链接组件缺失，请重新打开新版测试器");
		JavaScriptSerializer json = new JavaScriptSerializer();
		using (Process p = Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory })) {
			byte[] request = Encoding.UTF8.GetBytes(json.Serialize(new { text, directory, max_bytes = maxBytes, parent = Process.GetCurrentProcess().Id, douyin_only = douyinOnly }) + "\n");
			// Closing standard input marks the end of the request for the child.
			await p.StandardInput.BaseStream.WriteAsync(request, 0, request.Length); p.StandardInput.Close();
			// Both pipes are read concurrently before waiting, so a full pipe buffer cannot stall
			// the child.
			Task<string> stdout = p.StandardOutput.ReadToEndAsync(), stderr = p.StandardError.ReadToEndAsync();
			// Waits up to 1,950,000 ms (32.5 minutes) on a pool thread. On timeout the child is
			// killed if it is still running.
			if (!await Task.Run(() => p.WaitForExit(1950000))) { if (!p.HasExited) p.Kill(); throw new TimeoutException("视频导入超时，请重试"); }
			string result = await stdout; await stderr;
			// Empty output, or output longer than 16384 characters, counts as no result.
			if (string.IsNullOrWhiteSpace(result) || result.Length > 16384) throw new InvalidDataException("视频导入组件未返回结果");
			TVLinkResult value = json.Deserialize<TVLinkResult>(result.Trim()); if (!string.IsNullOrEmpty(value.error)) throw new InvalidOperationException(value.error);
			// The Player call only checks the id's format and throws if it is invalid.
			if (douyinOnly) { if (!Uri.TryCreate(value.source_url, UriKind.Absolute, out Uri media) || !TVLinkPolicy.DouyinMedia(media)) throw new InvalidDataException("未识别到抖音片源"); TVLinkPolicy.Player(value.video_id); return value; }
			// The root ends with exactly one separator, so the prefix test cannot accept a sibling
			// folder whose name begins with the same text.
			string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			// The file must exist directly in directory, not in a subfolder, and must be named
			// tv-link-*.mp4.
			if (string.IsNullOrEmpty(value.path) || !Path.GetFullPath(value.path).StartsWith(root, StringComparison.OrdinalIgnoreCase) || Path.GetDirectoryName(Path.GetFullPath(value.path)) != Path.GetDirectoryName(root) || !Path.GetFileName(value.path).StartsWith("tv-link-") || Path.GetExtension(value.path) != ".mp4" || !File.Exists(value.path)) throw new InvalidDataException("视频导入文件无效");
			return value;
		}
	}
}
