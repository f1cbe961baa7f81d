/*
 * Keeps a running game's view of nearby boats in sync with a server while the player is in the
 * north sea scene. Run loops about ten times a second. Each pass reads the local boat pose from a
 * file, posts it through Request, validates the reply, and writes the other boats to
 * peer-boats.txt with a rising sequence number. SetScene may be called from another thread and
 * gates both the post and the write.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>
/// JSON reply holding the caller's own uid and the other boats.
/// </summary>
sealed class NearbyBoatReply { public long uid { get; set; } public PresenceBoatPeer[] boats { get; set; } }
internal sealed class NearbyBoatClient {
	const string Sea = "level_012_north_sea";
	/// <summary>
	/// activeScene is volatile because SetScene and Run can run on different threads. seq starts at
	/// the current UTC tick count and only increases.
	/// </summary>
	readonly GameLaunch game; readonly string token; volatile string activeScene; long seq = DateTime.UtcNow.Ticks;
	public NearbyBoatClient(GameLaunch game, string token) { this.game = game; this.token = token; }
	public void SetScene(string scene) { activeScene = scene; }
	public async Task Run(string instance) {
		while (!game.Process.HasExited) {
			Stopwatch timer = Stopwatch.StartNew();
			// Outside the sea scene the loop idles for 250 ms and sends no request.
			if (activeScene != Sea) { await Task.Delay(250); continue; }
			try {
				var payload = new { instance, scene = Sea, boat = ReadLocalBoat(game.PresenceDirectory, Sea) };
				NearbyBoatReply reply = Program.Json.Deserialize<NearbyBoatReply>(await Request(Program.Json.Serialize(payload)));
				if (reply == null || reply.uid <= 0) throw new InvalidDataException("小船同步身份无效");
				// The scene is checked again after the await, so a reply that arrives after
				// leaving the sea is dropped.
				if (activeScene == Sea) { seq++; SaveNearbyBoats(reply, Sea); }
			} catch (Exception error) { Program.Save(Path.Combine(game.PresenceDirectory, "peer-boats-network-error.txt"), error.Message); await Task.Delay(500); }
			// Pads each pass to about 100 ms, and waits at least 1 ms even when the pass took
			// longer.
			await Task.Delay(Math.Max(1, 100 - (int)timer.ElapsedMilliseconds));
		}
	}
	/// <summary>
	/// Posts the body with the bearer token to the resolved endpoint. Network failures are reported
	/// to EndpointRoutes and then rethrown.
	/// </summary>
	async Task<string> Request(string body) {
		string address = await EndpointRoutes.Resolve("https://203.0.113.5:8445/launcher/api/nearby-boats", 8445);
		try {
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(address); req.Method = "POST"; req.Proxy = null; req.AllowAutoRedirect = false; req.KeepAlive = true; req.Timeout = 1500; req.ReadWriteTimeout = 1500; req.ServicePoint.Expect100Continue = false; req.ServicePoint.UseNagleAlgorithm = false; req.ServicePoint.ConnectionLimit = Math.Max(16, req.ServicePoint.ConnectionLimit); req.Headers["Authorization"] = "Bearer " + token; req.ContentType = "application/json"; byte[] bytes = Encoding.UTF8.GetBytes(body); req.ContentLength = bytes.Length;
			Func<Task<string>> exchange = async delegate {
				using (Stream stream = await req.GetRequestStreamAsync()) await stream.WriteAsync(bytes, 0, bytes.Length);
				using (WebResponse response = await req.GetResponseAsync()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) return await reader.ReadToEndAsync();
			};
			Task<string> pending = exchange();
			// HttpWebRequest.Timeout does not apply to the async calls, so a separate 1500 ms race
			// aborts the request. The aborted task is still awaited and its error swallowed, so it
			// is not left unobserved.
			if (await Task.WhenAny(pending, Task.Delay(1500)) != pending) { req.Abort(); try { await pending; } catch { } throw new TimeoutException("船只同步超时"); }
			return await pending;
		} catch (Exception error) when (EndpointRoutes.NetworkFailure(error)) { EndpointRoutes.Failure(address, 8445); throw; }
	}
	/// <summary>
	/// The share flags let other processes keep writing, replacing or deleting the file while it is
	/// being read.
	/// </summary>
	static string ReadInput(string path) { using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd(); }
	internal static PresenceBoat ReadLocalBoat(string directory, string scene) {
		// Returns null when the file is missing or more than 2 seconds old, so a stale pose is
		// never sent.
		string path = Path.Combine(directory, "self-boat.txt"); if (!File.Exists(path) || DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TimeSpan.FromSeconds(2)) return null;
		// Expects nine space-separated fields: the scene, the model, three position values and
		// four quaternion values.
		string[] parts = ReadInput(path).Trim().Split(' '); if (parts.Length != 9 || parts[0] != scene || !Regex.IsMatch(parts[1], @"^[a-zA-Z0-9_.-]{1,80}$")) return null;
		float[] values = new float[7]; for (int i = 0; i < values.Length; i++) if (!float.TryParse(parts[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) || float.IsNaN(values[i]) || float.IsInfinity(values[i])) return null;
		float[] p = values.Take(3).ToArray(), q = values.Skip(3).ToArray(); float lengthSquared = q.Sum(x => x * x);
		// Each position axis must be within ±100000. Each quaternion component must be within
		// 1.01, and the squared length must lie strictly between .8 and 1.2, close to a unit
		// quaternion.
		if (p.Any(x => Math.Abs(x) > 100000) || q.Any(x => Math.Abs(x) > 1.01f) || lengthSquared <= .8f || lengthSquared >= 1.2f) return null;
		return new PresenceBoat { model = parts[1], p = p, q = q };
	}
	internal void SaveNearbyBoats(NearbyBoatReply reply, string scene) {
		PresenceBoatPeer[] boats = reply.boats; if (boats == null) throw new InvalidDataException("缺少小船列表");
		// Rejects the whole list if it holds more than 128 boats, or if any entry is invalid,
		// repeats a uid or uses the caller's own uid. The pose bounds match ReadLocalBoat, but the
		// length limits here are inclusive.
		if (boats.Length > 128 || boats.Any(x => x == null || x.uid <= 0 || x.uid == reply.uid || !Regex.IsMatch(x.model ?? "", @"^[a-zA-Z0-9_.-]{1,80}$") || x.p == null || x.p.Length != 3 || x.q == null || x.q.Length != 4 || x.p.Any(v => float.IsNaN(v) || float.IsInfinity(v) || Math.Abs(v) > 100000) || x.q.Any(v => float.IsNaN(v) || float.IsInfinity(v) || Math.Abs(v) > 1.01) || x.q.Sum(v => v * v) < .8 || x.q.Sum(v => v * v) > 1.2) || boats.Select(x => x.uid).Distinct().Count() != boats.Length) throw new InvalidDataException("附近船只状态无效");
		// Output is a header line "seq scene", then one line per boat with its uid, model and
		// seven floats in round-trip format.
		StringBuilder text = new StringBuilder(); text.Append(seq.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(scene).AppendLine();
		foreach (PresenceBoatPeer x in boats) text.Append(x.uid.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(x.model).Append(' ').Append(string.Join(" ", x.p.Concat(x.q).Select(v => v.ToString("R", CultureInfo.InvariantCulture)))).AppendLine();
		Program.Save(Path.Combine(game.PresenceDirectory, "peer-boats.txt"), text.ToString());
	}
}
