// A stand-in for the launcher's server, not the real one: the shared televisions (one state per
// scene, shared by every player there), the media library with uploads and ranged downloads, and a
// Douyin import that always fails (no internet here). What only the operator would do is a call of
// the stand-in's own: /standin/tv-inventory (a player's unused televisions) and /standin/tv-media
// (adds a video to the library).
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Net.Http.Headers;

/// <summary>Televisions per scene, the media library and its uploads and downloads.</summary>
static class Television {
    const int MaxUploadMb = 50, MaxPerMap = 8, MaxLibrary = 100;
    static readonly string[] Maps = { "level_001_lake", "level_012_north_sea" };
    static readonly Regex Scene = new Regex("^level_[a-zA-Z0-9_]{1,64}$");
    sealed class Row {
        public string Id, Name, Scene, Media; public long Owner; public float[] P; public float Yaw;
        public double Duration, Position; public long Since; public bool Playing; public float Volume = 1; public ulong Revision = 1; public DateTime Seen = DateTime.UtcNow;
    }
    sealed class Media { public string Id, Name; public long Bytes, Owner; public double Duration; public byte[] Data; }
    /// <summary>One player's state (Account.Extra["television"]).</summary>
    sealed class Player { public long Inventory; public readonly HashSet<string> Answered = new HashSet<string>(); }
    static readonly List<Row> rows = new List<Row>();
    static readonly List<Media> library = new List<Media>();

    internal static void Map(WebApplication app, StandIn state) {
        app.MapPost("/launcher/api/television", async (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            var body = await StandIn.Body(context);
            string scene = Accounts.Text(body, "scene"), op = Accounts.Text(body, "op"), requestId = Accounts.Text(body, "request_id");
            if (!Scene.IsMatch(scene) || (op != "poll" && requestId == "")) return StandIn.Error(400, "电视请求无效");
            lock (state.Gate) {
                var player = Of(account);
                // Televisions are lost when their owner changes maps or stays away over 90 seconds.
                foreach (var row in rows.Where(r => r.Owner == account.Uid)) row.Seen = DateTime.UtcNow;
                rows.RemoveAll(r => r.Owner == account.Uid && r.Scene != scene || DateTime.UtcNow - r.Seen > TimeSpan.FromSeconds(90));
                // A command whose request_id was already answered is not applied again.
                if (op != "poll" && !player.Answered.Contains(requestId)) {
                    string error = Apply(body, op, scene, account, player, out int status);
                    if (error != null) return StandIn.Error(status, error);
                    player.Answered.Add(requestId);
                }
                return Results.Json(Reply(account, player, scene));
            }
        });
        app.MapPost("/launcher/api/television/upload", async (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            if (context.Request.ContentLength > MaxUploadMb * 1048576L) return StandIn.Error(413, "视频超过后台设置的容量上限");
            var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer);
            if (buffer.Length < 1 || buffer.Length > MaxUploadMb * 1048576L) return StandIn.Error(413, "视频超过后台设置的容量上限");
            double duration = Duration(buffer.ToArray());
            if (duration <= 0) return StandIn.Error(400, "无法读取视频时长，请上传 MP4 视频");
            lock (state.Gate) {
                var media = Add(context.Request.Query["name"].ToString(), buffer.ToArray(), duration, account.Uid);
                return media == null ? StandIn.Error(409, "视频库已满") : Results.Json(Item(media));
            }
        });
        app.MapGet("/launcher/api/television/media", (HttpContext context) => {
            if (state.Auth(context) == null) return StandIn.Unauthorized();
            Media media;
            lock (state.Gate) media = library.FirstOrDefault(m => m.Id == context.Request.Query["id"].ToString());
            return media == null ? StandIn.Error(404, "视频不存在")
                : Results.Bytes(media.Data, "video/mp4", enableRangeProcessing: true, entityTag: new EntityTagHeaderValue("\"" + media.Id + "\""));
        });
        app.MapPost("/launcher/api/television/import-douyin", async (HttpContext context) => {
            if (state.Auth(context) == null) return StandIn.Unauthorized();
            var body = await StandIn.Body(context);
            if (!Regex.IsMatch(Accounts.Text(body, "video_id"), "^[0-9]{10,24}$") || !Uri.TryCreate(Accounts.Text(body, "url"), UriKind.Absolute, out _))
                return StandIn.Error(400, "抖音导入参数无效");
            return StandIn.Error(502, "服务器无法访问抖音，导入失败");
        });
        app.MapPost("/standin/tv-inventory", async (HttpContext context) => {
            if (!StandIn.Operator(context)) return StandIn.Error(403, "仅限本机");
            var body = await StandIn.Body(context);
            var account = state.Find(Accounts.Text(body, "username"));
            if (account == null) return StandIn.Error(404, "账号不存在");
            lock (state.Gate) { Of(account).Inventory = body.GetProperty("count").GetInt64(); return Results.Json(new { inventory = Of(account).Inventory }); }
        });
        app.MapPost("/standin/tv-media", async (HttpContext context) => {
            if (!StandIn.Operator(context)) return StandIn.Error(403, "仅限本机");
            var body = await StandIn.Body(context);
            byte[] data = Convert.FromBase64String(Accounts.Text(body, "data"));
            double duration = body.TryGetProperty("duration", out var given) ? given.GetDouble() : Duration(data);
            if (data.Length < 1 || duration <= 0) return StandIn.Error(400, "视频无效");
            lock (state.Gate) {
                var media = Add(Accounts.Text(body, "name"), data, duration, 0);
                return media == null ? StandIn.Error(409, "视频库已满") : Results.Json(Item(media));
            }
        });
    }

    /// <summary>Carries out one command; returns the error text (and its status) or null. Callers hold state.Gate.</summary>
    static string Apply(JsonElement body, string op, string scene, Account account, Player player, out int status) {
        status = 400;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        float[] p = body.TryGetProperty("p", out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().Select(x => x.GetSingle()).ToArray() : null;
        float yaw = body.TryGetProperty("yaw", out var y) ? y.GetSingle() : 0;
        if ((op == "place" || op == "move") && (p == null || p.Length != 3 || p.Any(x => !float.IsFinite(x) || Math.Abs(x) > 100000) || !float.IsFinite(yaw) || Math.Abs(yaw) > 360))
            return "摆放位置无效";
        if (op == "place") {
            status = 403;
            if (!Config().Allows(scene)) return "当前地图暂未开放电视";
            status = 409;
            if (player.Inventory < 1) return "没有未使用的电视";
            if (rows.Any(r => r.Owner == account.Uid)) return "你已摆放电视";
            if (rows.Count(r => r.Scene == scene) >= MaxPerMap) return "本地图电视已满";
            player.Inventory--;
            rows.Add(new Row { Id = Guid.NewGuid().ToString("N"), Owner = account.Uid, Name = account.Username, Scene = scene, P = p, Yaw = yaw, Since = now });
            return null;
        }
        if (op != "move" && op != "remove" && op != "select" && op != "play" && op != "pause" && op != "seek" && op != "volume") return "未知电视操作";
        var row = rows.FirstOrDefault(r => r.Scene == scene && r.Id == Accounts.Text(body, "id"));
        status = 404;
        if (row == null) return "电视不存在";
        status = 403;
        if (row.Owner != account.Uid) return "只能操作自己的电视";
        status = 409;
        if (!body.TryGetProperty("revision", out var revision) || revision.GetUInt64() != row.Revision) return "电视状态已变化，请重试";
        status = 400;
        row.Position = Position(row, now); row.Since = now;
        if (op == "move") { row.P = p; row.Yaw = yaw; }
        else if (op == "remove") { rows.Remove(row); return null; }
        else if (op == "select") {
            var media = library.FirstOrDefault(m => m.Id == Accounts.Text(body, "media"));
            status = 404;
            if (media == null) return "视频不存在";
            row.Media = media.Id; row.Duration = media.Duration; row.Position = 0; row.Playing = false;
        } else if (row.Media == null) return "请先选择视频";
        else if (op == "play") row.Playing = true;
        else if (op == "pause") row.Playing = false;
        else if (op == "seek") {
            double position = body.GetProperty("position").GetDouble();
            if (!double.IsFinite(position) || position < 0) return "播放位置无效";
            row.Position = Math.Min(row.Duration, position);
        } else {
            float volume = body.GetProperty("volume").GetSingle();
            if (!float.IsFinite(volume) || volume < 0 || volume > 1) return "音量无效";
            row.Volume = volume;
        }
        row.Revision++;
        return null;
    }

    static object Reply(Account account, Player player, string scene) {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return new {
            inventory = player.Inventory, uid = account.Uid, scene, server_ms = now,
            tvs = rows.Where(r => r.Scene == scene).Select(r => new {
                id = r.Id, owner = r.Owner, name = r.Name, scene = r.Scene, p = r.P, yaw = r.Yaw, media = r.Media ?? "",
                duration = r.Duration, position = Position(r, now), playing = r.Playing && Position(r, now) < r.Duration, volume = r.Volume, revision = r.Revision
            }).ToArray(),
            library = library.Select(Item).ToArray(),
            config = Config()
        };
    }
    sealed record TVConfig(bool enabled, bool all_maps, string[] maps, bool player_upload, int max_upload_mb, int max_per_map, bool placement_blocked, bool douyin_only) {
        public bool Allows(string scene) { return enabled && (all_maps || maps.Contains(scene)); }
    }
    static TVConfig Config() { return new TVConfig(true, false, Maps, true, MaxUploadMb, MaxPerMap, false, true); }
    static double Position(Row row, long now) { return Math.Min(row.Duration, row.Position + (row.Playing ? (now - row.Since) / 1000.0 : 0)); }
    static object Item(Media m) { return new { id = m.Id, name = m.Name, bytes = m.Bytes, duration = m.Duration, owner = m.Owner }; }

    /// <summary>Adds a video (its id is the SHA-256 of its bytes), or returns the one already there; null when the library is full. Callers hold state.Gate.</summary>
    static Media Add(string name, byte[] data, double duration, long owner) {
        string id = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        var media = library.FirstOrDefault(m => m.Id == id);
        if (media != null || library.Count >= MaxLibrary) return media;
        library.Add(media = new Media { Id = id, Name = name == "" ? id.Substring(0, 8) + ".mp4" : name, Bytes = data.Length, Owner = owner, Duration = duration, Data = data });
        return media;
    }

    /// <summary>The length in seconds from the MP4's moov/mvhd box, or 0 when there is none.</summary>
    static double Duration(byte[] data) {
        for (int at = 0, end = data.Length; at + 8 <= end;) {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
            string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
            if (size < 8 || at + size > end) return 0;
            if (type == "moov") { end = at + (int)size; at += 8; continue; }
            bool wide = type == "mvhd" && size > 8 && data[at + 8] == 1;
            if (type == "mvhd" && size >= (wide ? 40 : 28)) {
                uint scale = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at + (wide ? 28 : 20)));
                ulong length = wide ? BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(at + 32)) : BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at + 24));
                return scale == 0 ? 0 : (double)length / scale;
            }
            at += (int)size;
        }
        return 0;
    }

    /// <summary>The player's state; callers hold state.Gate.</summary>
    static Player Of(Account account) {
        if (!account.Extra.TryGetValue("television", out var player)) account.Extra["television"] = player = new Player();
        return (Player)player;
    }
}
