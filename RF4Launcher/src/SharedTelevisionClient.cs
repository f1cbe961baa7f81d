/*
 * Keeps a running game in step with a server-side shared television service, using files in a
 * presence directory and authenticated HTTPS calls. Run loops while the game is alive. On each
 * pass it reads the player's pose from tv-self.txt, sends either the one pending command or a
 * poll, validates the reply against the current scene and writes it to tv-state.txt as a
 * line-based snapshot. Send, Rotate and the placement path fill a single pending slot that Run
 * consumes and completes through Finish. DownloadLoop runs alongside and reads the shared latest
 * reply to fetch, SHA-256 check and cache the media shown on nearby TVs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

sealed class SharedTelevisionClient
{
    /// <summary>
    /// One queued operation. Created is the tick count at queue time, which Run uses to expire it
    /// after 15000. Finish completes Result while holding commandLock, so
    /// RunContinuationsAsynchronously keeps awaiting code from running on that thread inside the
    /// lock.
    /// </summary>
    sealed class Command
    {
        internal TVRequest Request;
        internal ulong Created;
        internal TaskCompletionSource<bool> Result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly GameLaunch game;
    private readonly string token;
    private readonly string instance;
    private readonly Func<bool> alive;
    internal readonly string DirectoryPath;
    private readonly object commandLock = new object();
    private readonly CancellationTokenSource stop = new CancellationTokenSource();

    /// <summary>
    /// Last validated reply, or null after Clear. Readers copy it into a local once, so a single
    /// snapshot is used for all checks in one call.
    /// </summary>
    private volatile TVReply latest;
    private volatile string notice = "进入地图后按 F10 打开共享电视";
    private volatile bool muted;
    /// <summary>
    /// Tick count at which the last reply was stored. It becomes the stamp in the state header.
    /// </summary>
    private ulong received;
    /// <summary>
    /// Seeded from UTC ticks and pre-incremented on every state write, so sequence numbers rise
    /// within a run and a later client normally starts above an earlier one's.
    /// </summary>
    private long sequence = DateTime.UtcNow.Ticks;
    /// <summary>
    /// Scene that Run is currently syncing, reset to null while the pose is missing or sync is off.
    /// </summary>
    private string scene;
    /// <summary>
    /// At most one command at a time. It is read and replaced only under commandLock.
    /// </summary>
    private Command pending;

    internal TVReply Latest { get { return latest; } }
    internal string Notice { get { return notice; } }
    /// <summary>
    /// The setter persists 1 or 0 to tv-muted.txt, which the constructor reads back. The flag is
    /// also written into every state header by Wire.
    /// </summary>
    internal bool Muted
    {
        get { return muted; }
        set
        {
            muted = value;
            Save(Path.Combine(DirectoryPath, "tv-muted.txt"), value ? "1" : "0");
        }
    }
    /// <summary>
    /// Placement offsets that Preview and PlaceAfterSample write out with a tick stamp. Distance
    /// starts at 2.6 and the others at zero.
    /// </summary>
    internal float PlaceDistance = 2.6f;
    internal float PlaceSide;
    internal float PlaceHeight;
    internal float PlaceYaw;
    /// <summary>
    /// Progress or error text set by DownloadLoop and Download.
    /// </summary>
    internal string DownloadNotice = "";
    private TVPanelHost panel;

    /// <summary>
    /// A new serializer on every call. Its 262144 limit matches the response size cap in Request.
    /// </summary>
    private static JavaScriptSerializer Json()
    {
        return new JavaScriptSerializer { MaxJsonLength = 262144 };
    }

    internal static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
    /// <summary>
    /// True only for exactly n lowercase hex digits. Hex("ab12", 4) is true but Hex("AB12", 4) is
    /// false, which is why HashFile lowercases its output.
    /// </summary>
    internal static bool Hex(string s, int n)
    {
        return s != null && s.Length == n && s.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
    }

    /// <summary>
    /// Liveness is tied to the game process not having exited, and the launch's bridge id is sent
    /// as the instance.
    /// </summary>
    public SharedTelevisionClient(GameLaunch g, string t)
        : this(g.PresenceDirectory, g.BridgeId, t, () => !g.Process.HasExited)
    {
        game = g;
    }

    /// <summary>
    /// Creates tv-cache up front. The muted flag is read with an 8-byte cap, and a missing file
    /// yields "" and so unmuted.
    /// </summary>
    internal SharedTelevisionClient(string directory, string bridge, string t, Func<bool> isAlive)
    {
        DirectoryPath = directory;
        instance = bridge;
        token = t;
        alive = isAlive;
        Directory.CreateDirectory(Path.Combine(directory, "tv-cache"));
        muted = Read(Path.Combine(directory, "tv-muted.txt"), 8).Trim() == "1";
    }

    /// <summary>
    /// Returns the whole text, or "" when the file is missing, longer than max, locked or
    /// inaccessible. Sharing ReadWrite and Delete lets the writer keep replacing the file while it
    /// is read.
    /// </summary>
    internal static string Read(string path, int max = 16 * 1024)
    {
        try
        {
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (f.Length > max) return "";
                using (var r = new StreamReader(f)) return r.ReadToEnd();
            }
        }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// Writes to a uniquely named .pending sibling and then replaces or moves it over the target,
    /// so a reader sees the old or the new full content, never a half-written file. The finally
    /// removes the temp file if the swap failed, and exceptions still propagate.
    /// </summary>
    internal static void Save(string path, string text)
    {
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        try
        {
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>
    /// Expects ten space-separated fields: tick stamp, scene, three position numbers, four
    /// quaternion numbers with the scalar last, and a sync flag. Yaw is the rotation about the
    /// vertical axis in degrees. For the quaternion 0 0.7071 0 0.7071 it is atan2(1, 0), which is
    /// 90; for 0 0 0 1 it is 0.
    /// </summary>
    internal static TVPose ParsePose(string raw, ulong now)
    {
        var p = raw.Trim().Split(' ');
        if (p.Length != 10) return null;
        ulong stamp;
        // Rejects future stamps and stamps more than 2000 behind now. With now at 10000, a stamp
        // of 7999 fails.
        if (!ulong.TryParse(p[0], out stamp) || stamp > now || now - stamp > 2000) return null;
        if (!Regex.IsMatch(p[1], @"^level_[a-zA-Z0-9_]{1,64}$")) return null;
        var nums = new float[7];
        for (int i = 0; i < 7; i++)
        {
            if (!float.TryParse(p[i + 2], NumberStyles.Float, Inv, out nums[i]) || !Finite(nums[i]))
                return null;
        }
        // Any position component above 100000 in magnitude rejects the pose.
        if (nums.Take(3).Any(x => Math.Abs(x) > 100000)) return null;
        // len is the squared quaternion norm, and only 0.8 to 1.2 passes, which keeps clearly
        // unnormalized rotations out.
        double len = nums.Skip(3).Sum(x => (double)x * x);
        if (len < .8 || len > 1.2) return null;
        return new TVPose
        {
            scene = p[1],
            p = nums.Take(3).ToArray(),
            yaw = (float)(Math.Atan2(2 * (nums[6] * nums[4] + nums[3] * nums[5]), 1 - 2 * (nums[4] * nums[4] + nums[5] * nums[5])) * 180 / Math.PI),
            sync = p[9] == "1"
        };
    }

    /// <summary>
    /// Returns null whenever tv-self.txt is stale, malformed or missing.
    /// </summary>
    internal TVPose Pose()
    {
        return ParsePose(Read(Path.Combine(DirectoryPath, "tv-self.txt")), PeerMemory.GetTickCount64());
    }

    /// <summary>
    /// Throws InvalidDataException on the first bad field. The reply must belong to map and hold at
    /// most 8 TVs and 100 library items, with an upload cap of 1 to 1024 MB. Each TV needs a unique
    /// 32-hex id, a nonzero revision, a bounded position, 0 ≤ position ≤ duration, volume in [0, 1]
    /// and empty or 64-hex media.
    /// </summary>
    internal static void Validate(TVReply r, string map)
    {
        if (r == null || r.inventory < 0 || r.uid <= 0 || r.scene != map || r.tvs == null || r.tvs.Length > 8 ||
            r.library == null || r.library.Length > 100 || r.config == null ||
            r.config.max_upload_mb < 1 || r.config.max_upload_mb > 1024)
            throw new InvalidDataException("电视同步数据无效");
        var seen = new HashSet<string>();
        foreach (var v in r.tvs)
        {
            if (v == null || !Hex(v.id, 32) || !seen.Add(v.id) || v.owner <= 0 || v.scene != map ||
                v.revision == 0 || v.p == null || v.p.Length != 3 || v.p.Any(x => !Finite(x) || Math.Abs(x) > 100000) ||
                !Finite(v.yaw) || Math.Abs(v.yaw) > 360 || !Finite(v.duration) || !Finite(v.position) ||
                v.duration < 0 || v.position < 0 || v.position > v.duration || !Finite(v.volume) ||
                v.volume < 0 || v.volume > 1 || (!string.IsNullOrEmpty(v.media) && !Hex(v.media, 64)))
                throw new InvalidDataException("电视对象数据无效");
        }
        // The set is reused and cleared so TV ids and library ids are checked for duplicates
        // separately. Library items need a unique 64-hex id, 1 byte to 1 GiB, and a positive
        // duration.
        seen.Clear();
        foreach (var m in r.library)
        {
            if (m == null || !Hex(m.id, 64) || !seen.Add(m.id) || m.bytes < 1 || m.bytes > 1073741824 || !Finite(m.duration) || m.duration <= 0)
                throw new InvalidDataException("视频目录数据无效");
        }
    }

    /// <summary>
    /// Advances only playing TVs by elapsed seconds and clamps to [0, duration]. For position 10
    /// and duration 12, elapsed 0.3 gives 10.3 and elapsed 5 gives 12.
    /// </summary>
    internal static double Position(TVRow v, double elapsed)
    {
        return Math.Min(v.duration, Math.Max(0, v.position + (v.playing ? Math.Max(0, elapsed) : 0)));
    }

    /// <summary>
    /// Header is magic, sequence, stamp, scene, mute flag and TV count, followed by one line per
    /// TV. Floats use round-trip "R" with the invariant culture, and a missing media id is written
    /// as "-" so every TV line keeps the same field count.
    /// </summary>
    internal static string Wire(TVReply r, long seq, ulong stamp, bool mute)
    {
        var sb = new StringBuilder("RF4TV1 ");
        sb.Append(seq).Append(' ').Append(stamp).Append(' ').Append(r.scene).Append(mute ? " 1 " : " 0 ").Append(r.tvs.Length).AppendLine();
        foreach (var v in r.tvs)
        {
            sb.Append(v.id).Append(' ').Append(v.owner).Append(' ')
                .Append(string.Join(" ", v.p.Select(x => x.ToString("R", Inv)))).Append(' ')
                .Append(v.yaw.ToString("R", Inv)).Append(' ').Append(string.IsNullOrEmpty(v.media) ? "-" : v.media).Append(' ')
                .Append(v.position.ToString("R", Inv)).Append(' ').Append(v.duration.ToString("R", Inv))
                .Append(v.playing ? " 1 " : " 0 ").Append(v.volume.ToString("R", Inv)).Append(' ').Append(v.revision).AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// The base URL goes through EndpointRoutes.Resolve. Proxy and redirects are off and the bearer
    /// token is attached. Expect100Continue is off so bodies are sent without waiting for an
    /// interim reply.
    /// </summary>
    private async Task<HttpWebRequest> NewRequest(string suffix, string method, int timeout)
    {
        var req = (HttpWebRequest)WebRequest.Create(await EndpointRoutes.Resolve("https://203.0.113.5:8445/launcher/api/television" + suffix, 8445));
        req.Method = method;
        req.Proxy = null; req.AllowAutoRedirect = false; req.Timeout = timeout; req.ReadWriteTimeout = timeout;
        req.Headers["Authorization"] = "Bearer " + token;
        req.ServicePoint.Expect100Continue = false; req.KeepAlive = true;
        return req;
    }

    /// <summary>
    /// The linked token fires after ms or when cancel does, and either way it aborts the request,
    /// so pending async calls fail. Network failures that happen while cancel is not set are
    /// reported to EndpointRoutes.Failure before being rethrown.
    /// </summary>
    private static async Task<T> Deadline<T>(HttpWebRequest req, Func<Task<T>> action, int ms, CancellationToken cancel)
    {
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        {
            linked.CancelAfter(ms);
            using (linked.Token.Register(req.Abort))
            {
                try { return await action().ConfigureAwait(false); }
                catch (Exception ex) when (!cancel.IsCancellationRequested && EndpointRoutes.NetworkFailure(ex))
                { EndpointRoutes.Failure(req.RequestUri.AbsoluteUri, 8445); throw; }
            }
        }
    }

    /// <summary>
    /// Without a response it returns a message built from the status. With one it reads the body,
    /// prefers a JSON "error" field, and throws TVHttpException carrying the status code. Callers'
    /// IOException wrapping therefore applies only to the no-response case.
    /// </summary>
    private static async Task<string> Error(WebException e)
    {
        var res = e.Response as HttpWebResponse;
        if (res == null)
            return e.Status == WebExceptionStatus.RequestCanceled ? "电视请求超时或已取消" : "电视连接失败：" + e.Status.ToString();
        using (res) using (var r = new StreamReader(res.GetResponseStream()))
        {
            string body = await r.ReadToEndAsync().ConfigureAwait(false);
            try { var err = Json().Deserialize<Dictionary<string, object>>(body); if (err.ContainsKey("error")) body = Convert.ToString(err["error"]); } catch { }
            throw new TVHttpException((int)res.StatusCode, body);
        }
    }

    /// <summary>
    /// Synchronous POST of q as JSON with a 5000 deadline. Bodies longer than 262144 characters are
    /// rejected before deserializing.
    /// </summary>
    private async Task<TVReply> Request(TVRequest q)
    {
        var req = await NewRequest("", "POST", 5000).ConfigureAwait(false);
        req.ContentType = "application/json";
        byte[] body = Encoding.UTF8.GetBytes(Json().Serialize(q));
        req.ContentLength = body.Length;
        try
        {
            return await Deadline(req, async () =>
            {
                using (var s = await req.GetRequestStreamAsync().ConfigureAwait(false)) await s.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                using (var r = await req.GetResponseAsync().ConfigureAwait(false))
                using (var sr = new StreamReader(r.GetResponseStream()))
                {
                    string t = await sr.ReadToEndAsync().ConfigureAwait(false);
                    if (t.Length > 262144) throw new InvalidDataException("电视同步响应过大");
                    return Json().Deserialize<TVReply>(t);
                }
            }, 5000, stop.Token).ConfigureAwait(false);
        }
        catch (WebException e) { throw new IOException(await Error(e).ConfigureAwait(false)); }
    }

    /// <summary>
    /// Writes the tick and the current offsets to tv-preview.txt, or empties the file when
    /// disabled.
    /// </summary>
    internal void Preview(bool enabled)
    {
        Save(Path.Combine(DirectoryPath, "tv-preview.txt"),
            enabled
                ? PeerMemory.GetTickCount64().ToString(Inv) + " " + PlaceDistance.ToString(Inv) + " " +
                  PlaceSide.ToString(Inv) + " " + PlaceHeight.ToString(Inv) + " " + PlaceYaw.ToString(Inv)
                : "");
    }

    /// <summary>
    /// Needs a fresh synced pose and a latest reply for the same scene, and place also needs
    /// inventory of at least 1. Place and move go through PlaceAfterSample. Other ops target the TV
    /// owned by map.uid, using its id and revision from latest, and copy value into both position
    /// and volume.
    /// </summary>
    internal Task Send(string op, string media = null, double value = 0, float yawOffset = 0)
    {
        var pose = Pose(); var map = latest;
        if (pose == null || !pose.sync || map == null || map.scene != pose.scene)
            return Task.FromException(new InvalidOperationException("请先进入地图并开启多人同步"));
        if (op == "place" && map.inventory < 1)
            return Task.FromException(new InvalidOperationException("没有未使用的电视；定制商品已下架"));
        // Every call gets a new request_id.
        var q = new TVRequest { instance = instance, scene = pose.scene, op = op, request_id = Guid.NewGuid().ToString("N") };
        if (op == "place" || op == "move") return PlaceAfterSample(q, yawOffset);
        var row = map.tvs.FirstOrDefault(v => v.owner == map.uid);
        if (row == null) return Task.FromException(new InvalidOperationException("你还没有摆放电视"));
        q.id = row.id; q.revision = row.revision;
        q.media = media; q.position = value; q.volume = (float)value;
        return Queue(q);
    }

    /// <summary>
    /// Posts a placement request stamped with began, then polls tv-placement.txt every 60 until a
    /// result stamped at or after began for the same scene appears, giving up after 2500. The
    /// result has seven fields: stamp, scene, x, y, z, yaw and a ground flag. Bad numbers make
    /// float.Parse throw out of this task.
    /// </summary>
    private async Task PlaceAfterSample(TVRequest q, float yawOffset)
    {
        ulong began = PeerMemory.GetTickCount64();
        Save(Path.Combine(DirectoryPath, "tv-placement-request.txt"),
            began.ToString(Inv) + " " + PlaceDistance.ToString(Inv) + " " + PlaceSide.ToString(Inv) + " " +
            PlaceHeight.ToString(Inv) + " " + PlaceYaw.ToString(Inv));
        while (PeerMemory.GetTickCount64() - began < 2500)
        {
            var raw = Read(Path.Combine(DirectoryPath, "tv-placement.txt")).Trim().Split(' ');
            ulong stamp;
            if (raw.Length == 7 && ulong.TryParse(raw[0], out stamp) && stamp >= began && raw[1] == q.scene)
            {
                if (raw[6] != "1") throw new InvalidOperationException("前方没有可摆放地面，请换个位置再试");
                q.p = new[] { float.Parse(raw[2], Inv), float.Parse(raw[3], Inv), float.Parse(raw[4], Inv) };
                q.yaw = float.Parse(raw[5], Inv) + yawOffset;
                while (q.yaw > 180) q.yaw -= 360;
                while (q.yaw < -180) q.yaw += 360;
                // For move, id and revision are read from latest at this point, after sampling,
                // not from when Send ran.
                var map = latest; var row = map == null ? null : map.tvs.FirstOrDefault(v => v.owner == map.uid);
                if (q.op == "move")
                {
                    if (row == null) throw new InvalidOperationException("电视已收回");
                    q.id = row.id; q.revision = row.revision;
                }
                await Queue(q).ConfigureAwait(false);
                return;
            }
            await Task.Delay(60).ConfigureAwait(false);
        }
        throw new TimeoutException("游戏尚未返回摆放位置，请关闭面板后重新按F10");
    }

    /// <summary>
    /// Turns the player's own TV in place and reuses its stored position. Yaw -170 with -20 degrees
    /// gives -190, which wraps to 170.
    /// </summary>
    internal Task Rotate(float degrees)
    {
        var map = latest; var pose = Pose(); var row = map == null ? null : map.tvs.FirstOrDefault(v => v.owner == map.uid);
        if (row == null || pose == null || map.scene != pose.scene)
            return Task.FromException(new InvalidOperationException("没有可旋转的电视"));
        float yaw = row.yaw + degrees;
        while (yaw > 180) yaw -= 360;
        while (yaw < -180) yaw += 360;
        return Queue(new TVRequest
        {
            instance = instance,
            scene = pose.scene,
            op = "move",
            request_id = Guid.NewGuid().ToString("N"),
            id = row.id,
            revision = row.revision,
            p = row.p,
            yaw = yaw
        });
    }

    /// <summary>
    /// Single slot with no queue: a second command fails at once while one is pending. The returned
    /// task completes through Finish, Clear or the expiry in Run.
    /// </summary>
    private Task Queue(TVRequest q)
    {
        lock (commandLock)
        {
            if (pending != null) return Task.FromException(new InvalidOperationException("上一操作正在处理，请稍候"));
            var c = new Command { Request = q, Created = PeerMemory.GetTickCount64() };
            pending = c;
            return c.Result.Task;
        }
    }

    /// <summary>
    /// Ignores a cmd that is no longer the pending one, so a late Finish for a command that already
    /// expired or was cleared does nothing.
    /// </summary>
    private void Finish(Command cmd, Exception e = null)
    {
        lock (commandLock)
        {
            if (cmd == null || !ReferenceEquals(pending, cmd)) return;
            pending = null;
            if (e == null) cmd.Result.TrySetResult(true);
            else cmd.Result.TrySetException(e);
        }
    }

    /// <summary>
    /// Drops latest, empties tv-state.txt and fails any pending command with reason. Finish
    /// rechecks identity under the lock, so a command swapped in after the read is not touched.
    /// </summary>
    private void Clear(string reason)
    {
        latest = null;
        Save(Path.Combine(DirectoryPath, "tv-state.txt"), "");
        Command c;
        lock (commandLock) { c = pending; }
        Finish(c, new InvalidOperationException(reason));
    }

    public async Task Run()
    {
        // The panel and the download loop start before syncing. The finally block stops the panel
        // and awaits the download loop.
        panel = new TVPanelHost(this, alive); panel.Start();
        var downloads = DownloadLoop();
        Exception fatal = null;
        try
        {
            while (alive())
            {
                var loop = Stopwatch.StartNew();
                Command cmd = null;
                try
                {
                    var pose = Pose();
                    // With no usable pose, the loop waits 500 and continues, which skips the
                    // pacing delay at the end of the pass.
                    if (pose == null || !pose.sync)
                    {
                        Clear("切图或多人同步已暂停"); scene = null; notice = "请进入地图并开启多人同步";
                        await Task.Delay(500).ConfigureAwait(false); continue;
                    }
                    if (scene != pose.scene) { Clear("地图已切换"); scene = pose.scene; }
                    lock (commandLock) cmd = pending;
                    // A pending command fails when it was made for another scene or is older than
                    // 15000 ticks. The pass then polls instead.
                    if (cmd != null && (cmd.Request.scene != scene || PeerMemory.GetTickCount64() - cmd.Created > 15000))
                    {
                        Finish(cmd, new TimeoutException("操作超时，请刷新后重试")); cmd = null;
                    }
                    var q = cmd == null ? new TVRequest { instance = instance, scene = scene, op = "poll" } : cmd.Request;
                    var sent = Stopwatch.StartNew();
                    var map = await Request(q).ConfigureAwait(false);
                    // An invalid reply throws into the general catch below, which leaves latest
                    // unchanged and keeps the command pending for the next pass.
                    Validate(map, scene);
                    // The pose is read again after the round trip. If the scene changed or sync
                    // stopped, the reply is discarded and the next pass starts immediately.
                    var poseAfter = Pose();
                    if (poseAfter == null || !poseAfter.sync || poseAfter.scene != q.scene) { Clear("地图已切换"); continue; }
                    // Half the round trip, capped at 0.5 s, estimates the server-to-client delay.
                    // A 400 ms trip adds 0.2 s to every playing TV.
                    double halfTrip = Math.Min(.5, sent.Elapsed.TotalSeconds * .5);
                    foreach (var v in map.tvs) v.position = Position(v, halfTrip);
                    received = PeerMemory.GetTickCount64();
                    // The state file and latest are both updated before Finish, so an awaiting
                    // caller resumes after the reply is visible.
                    Save(Path.Combine(DirectoryPath, "tv-state.txt"),
                        Wire(map, ++sequence, received, muted));
                    latest = map; Finish(cmd);
                    notice = map.config.Allows(scene) ? "同步正常 · 视频播完自动删除 · F10 打开/关闭面板" : "当前地图暂未开放电视";
                }
                catch (TVHttpException e)
                {
                    notice = e.Message;
                    if (e.Code >= 400 && e.Code < 500 && e.Code != 429)
                    {
                        Finish(cmd, e);
                        if (e.Code == 401 || e.Code == 403) Clear(e.Message);
                    }
                }
                catch (Exception e)
                {
                    notice = e.Message;
                    // The message is also saved to tv-network-error.txt, and a failure of that
                    // write is ignored.
                    try { Save(Path.Combine(DirectoryPath, "tv-network-error.txt"), e.Message); } catch { }
                }
                // Passes start about 750 apart with at least 200 of rest. A 600 pass waits 200,
                // and a 100 pass waits 650.
                await Task.Delay((int)Math.Max(200, 750 - loop.ElapsedMilliseconds)).ConfigureAwait(false);
            }
        }
        catch (Exception e) { fatal = e; }
        finally
        {
            // Cancelling stop aborts in-flight requests through Deadline before state is cleared
            // and the download loop is awaited. A fatal error is rethrown afterwards with its
            // original stack.
            stop.Cancel(); Clear("游戏已退出"); panel.Stop();
            try { await downloads.ConfigureAwait(false); } catch { }
        }
        if (fatal != null) ExceptionDispatchInfo.Capture(fatal).Throw();
    }


    /// <summary>
    /// Needs a latest reply that allows player uploads, and a file from 1 byte up to max_upload_mb
    /// × 1048576. The file is streamed without buffering against an exact ContentLength, with
    /// integer progress per 64 KiB chunk. The reply must echo a 64-hex id and the same byte count.
    /// </summary>
    internal async Task<TVMedia> Upload(string path, Action<int> progress, string name = null)
    {
        var map = latest;
        if (map == null || !map.config.player_upload) throw new InvalidOperationException("后台未开放玩家上传");
        var fi = new FileInfo(path);
        if (fi.Length < 1 || fi.Length > map.config.max_upload_mb * 1048576L) throw new InvalidOperationException("视频超过后台设置的容量上限");
        var req = await NewRequest("/upload?name=" + Uri.EscapeDataString(name ?? fi.Name), "POST", 1860000).ConfigureAwait(false);
        req.AllowWriteStreamBuffering = false; req.ContentType = "video/mp4"; req.ContentLength = fi.Length;
        try
        {
            string body = await Deadline(req, async () =>
            {
                using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var dest = await req.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    byte[] b = new byte[65536]; long done = 0; int n;
                    while ((n = await src.ReadAsync(b, 0, b.Length).ConfigureAwait(false)) > 0)
                    {
                        await dest.WriteAsync(b, 0, n).ConfigureAwait(false);
                        done += n; progress((int)(done * 100 / fi.Length));
                    }
                }
                using (var r = await req.GetResponseAsync().ConfigureAwait(false)) using (var sr = new StreamReader(r.GetResponseStream())) return await sr.ReadToEndAsync().ConfigureAwait(false);
            }, 1860000, stop.Token).ConfigureAwait(false);
            var item = Json().Deserialize<TVMedia>(body);
            if (item == null || !Hex(item.id, 64) || item.bytes != fi.Length || !Finite(item.duration) || item.duration <= 0)
                throw new InvalidDataException("上传响应无效");
            return item;
        }
        catch (WebException e) { throw new IOException(await Error(e).ConfigureAwait(false)); }
    }

    /// <summary>
    /// Posts a video id and source URL to the import endpoint with the long deadline. Only the
    /// returned id is checked.
    /// </summary>
    internal async Task<TVMedia> ImportDouyin(string videoID, string sourceURL)
    {
        var req = await NewRequest("/import-douyin", "POST", 1860000).ConfigureAwait(false);
        req.ContentType = "application/json";
        byte[] body = Encoding.UTF8.GetBytes(Json().Serialize(new { video_id = videoID, url = sourceURL }));
        req.ContentLength = body.Length;
        try
        {
            return await Deadline(req, async () =>
            {
                using (var s = await req.GetRequestStreamAsync().ConfigureAwait(false)) await s.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                using (var r = await req.GetResponseAsync().ConfigureAwait(false))
                using (var sr = new StreamReader(r.GetResponseStream()))
                {
                    var item = Json().Deserialize<TVMedia>(await sr.ReadToEndAsync().ConfigureAwait(false));
                    if (item == null || !Hex(item.id, 64)) throw new InvalidDataException("抖音导入响应无效");
                    return item;
                }
            }, 1860000, stop.Token).ConfigureAwait(false);
        }
        catch (WebException e) { throw new IOException(await Error(e).ConfigureAwait(false)); }
    }

    /// <summary>
    /// Keeps every library id and TV media id. Only .mp4 or .mp4.pending files whose stem is a
    /// 64-hex id outside that set are deleted and dropped from verified. Other files, and deletes
    /// that fail, are left alone.
    /// </summary>
    internal static void CleanupCache(string folder, TVReply r, HashSet<string> verified)
    {
        var keep = new HashSet<string>(r.library.Select(x => x.id).Concat(r.tvs.Select(x => x.media)));
        foreach (var f in new DirectoryInfo(folder).GetFiles())
        {
            string suffix = f.Name.EndsWith(".mp4.pending", StringComparison.Ordinal) ? ".mp4.pending" :
                f.Name.EndsWith(".mp4", StringComparison.Ordinal) ? ".mp4" : null;
            if (suffix == null) continue;
            string id = f.Name.Substring(0, f.Name.Length - suffix.Length);
            if (!Hex(id, 64) || keep.Contains(id)) continue;
            try { f.Delete(); verified.Remove(id); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Every 500, while latest matches the pose scene, it prunes the cache and makes sure each
    /// library item shown on a TV is cached. A file that is the right size and in verified skips
    /// rehashing. Failed ids back off for 15000 ticks before another try.
    /// </summary>
    private async Task DownloadLoop()
    {
        var failures = new Dictionary<string, ulong>();
        var verified = new HashSet<string>();
        while (!stop.IsCancellationRequested && alive())
        {
            try
            {
                var map = latest; var pose = Pose();
                if (map != null && pose != null && pose.scene == map.scene)
                {
                    CleanupCache(Path.Combine(DirectoryPath, "tv-cache"), map, verified);
                    // Only well-formed media ids count, and this set also shields those files from
                    // eviction in Download.
                    var ids = new HashSet<string>(map.tvs.Select(x => x.media).Where(x => Hex(x, 64)));
                    foreach (var m in map.library.Where(x => ids.Contains(x.id)))
                    {
                        string dest = Path.Combine(DirectoryPath, "tv-cache", m.id + ".mp4");
                        if (verified.Contains(m.id) && File.Exists(dest) && new FileInfo(dest).Length == m.bytes) continue;
                        // An unverified existing file is hashed only if its size matches. On
                        // mismatch it is deleted and downloaded again.
                        if (File.Exists(dest))
                        {
                            bool ok = new FileInfo(dest).Length == m.bytes;
                            if (ok) ok = await HashFile(dest).ConfigureAwait(false) == m.id;
                            if (ok) { verified.Add(m.id); continue; }
                            File.Delete(dest); verified.Remove(m.id);
                        }
                        ulong wait;
                        if (!failures.TryGetValue(m.id, out wait) || PeerMemory.GetTickCount64() >= wait)
                        {
                            try
                            {
                                await Download(m, ids).ConfigureAwait(false);
                                verified.Add(m.id); failures.Remove(m.id); DownloadNotice = "视频就绪";
                            }
                            catch (Exception e) { verified.Remove(m.id); failures[m.id] = PeerMemory.GetTickCount64() + 15000; DownloadNotice = e.Message; }
                        }
                    }
                }
            }
            catch (Exception e) { DownloadNotice = e.Message; }
            await Task.Delay(500).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Lowercase hex SHA-256 so the result compares directly with 64-hex media ids. Hashing runs on
    /// the thread pool.
    /// </summary>
    private static async Task<string> HashFile(string path)
    {
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
        using (var sha = SHA256.Create()) return BitConverter.ToString(await Task.Run(() => sha.ComputeHash(f)).ConfigureAwait(false)).Replace("-", "").ToLowerInvariant();
    }

    private async Task Download(TVMedia m, HashSet<string> active)
    {
        string folder = Path.Combine(DirectoryPath, "tv-cache"), dest = Path.Combine(folder, m.id + ".mp4");
        string tmp = dest + ".pending";
        // Partial downloads untouched for over an hour are removed, whatever their id.
        foreach (var f in new DirectoryInfo(folder).GetFiles("*.pending"))
            if (DateTime.UtcNow - f.LastWriteTimeUtc > TimeSpan.FromHours(1))
            {
                try { f.Delete(); } catch (IOException) { }
            }
        // Evicts the oldest non-active .mp4 files by write time until the new item fits in 2 GiB.
        // With 1.9 GiB cached and 300 MiB incoming, it deletes until the total is at most 2 GiB,
        // or throws below if only active files remain.
        var files = new DirectoryInfo(folder).GetFiles("*.mp4").OrderBy(x => x.LastWriteTimeUtc).ToList();
        long cacheSize = files.Sum(x => x.Length);
        foreach (var f in files)
        {
            if (cacheSize + m.bytes <= 2147483648L) break;
            string id = Path.GetFileNameWithoutExtension(f.Name);
            if (!active.Contains(id)) { cacheSize -= f.Length; f.Delete(); }
        }
        if (cacheSize + m.bytes > 2147483648L) throw new IOException("附近视频总容量超过本地2GB缓存上限");
        // An existing .pending file is the resume point. A file longer than expected restarts from
        // zero, and one of exactly the right length is hashed and moved into place without a
        // request.
        long offset = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
        if (offset > m.bytes) { File.Delete(tmp); offset = 0; }
        if (offset == m.bytes)
        {
            if (await HashFile(tmp).ConfigureAwait(false) == m.id) { File.Move(tmp, dest); return; }
            File.Delete(tmp); offset = 0;
        }
        var req = await NewRequest("/media?id=" + m.id, "GET", 60000).ConfigureAwait(false);
        // Asks for bytes from offset to the end. If-Range carries the quoted id as the validator.
        if (offset > 0) { req.AddRange(offset); req.Headers["If-Range"] = "\"" + m.id + "\""; }
        try
        {
            await Deadline(req, async () =>
            {
                // The timer aborts the request if no response or chunk arrives within 90000 ms.
                // Each chunk pushes it back.
                TimerCallback abortStalled = _ => req.Abort();
                using (var idle = new Timer(abortStalled, null, 90000, Timeout.Infinite))
                using (var res = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false))
                {
                    // A 200 means the whole file is coming, so offset resets and the temp file is
                    // recreated. A 206 must name exactly the missing range: offset 1000 of 5000
                    // bytes needs "bytes 1000-4999/5000".
                    if (res.StatusCode == HttpStatusCode.OK) offset = 0;
                    else if (res.StatusCode != HttpStatusCode.PartialContent || res.Headers["Content-Range"] != "bytes " + offset + "-" + (m.bytes - 1) + "/" + m.bytes)
                        throw new InvalidDataException("视频续传范围无效");
                    if (res.ContentLength != m.bytes - offset) throw new InvalidDataException("视频长度与目录不符");
                    using (var input = res.GetResponseStream())
                    using (var file = new FileStream(tmp, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] b = new byte[65536]; long total = offset; int n;
                        while ((n = await input.ReadAsync(b, 0, b.Length).ConfigureAwait(false)) > 0)
                        {
                            idle.Change(90000, Timeout.Infinite);
                            total += n;
                            // Stops as soon as the data would exceed the catalogue size.
                            if (total > m.bytes) throw new InvalidDataException("视频过大");
                            await file.WriteAsync(b, 0, n).ConfigureAwait(false);
                            DownloadNotice = "视频下载 " + (total * 100 / m.bytes) + "%";
                        }
                        // A short stream throws IOException, which leaves the partial temp file in
                        // place for a later resume.
                        if (total != m.bytes) throw new IOException("视频下载中断，将自动续传");
                        file.Flush(true); // only verify/replace data known to the platter
                    }
                }
                return true;
            }, 1860000, stop.Token).ConfigureAwait(false);
            // A hash mismatch throws InvalidDataException, which the catch below turns into
            // deleting the temp file.
            if (await HashFile(tmp).ConfigureAwait(false) != m.id) throw new InvalidDataException("视频完整性校验失败");
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        }
        catch (InvalidDataException) { if (File.Exists(tmp)) File.Delete(tmp); throw; }
        catch (WebException e) { throw new IOException(await Error(e).ConfigureAwait(false)); }
    }
}
