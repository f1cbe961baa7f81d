// A stand-in for the launcher's server, not the real one: player presence (HTTPS replies and the
// UDP relay, both in the RF42 wire format the worker decodes), nearby titles and boats, and
// peer-net fish taking, all computed from the players' own requests. What only the operator or the
// game server would know is set by calls of the stand-in's own: /standin/title (a player's title),
// /standin/fish (a fish on a player's rod), /standin/udp (the relay stops or resumes answering) and
// /standin/peer-net-fault (takes answer an HTTP status, 0 to end).
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

static class Presence {
    const string WireType = "application/vnd.rf4.presence-v2";
    const int UdpPort = 8445, TicketSeconds = 60;
    static readonly Regex Name = new Regex("^[a-zA-Z0-9_.-]{1,80}$");
    /// <summary>One version of a player's state; bones by name in ordinal order (7 numbers: p then q).</summary>
    sealed class Snapshot {
        public ulong Version; public string Scene, Name, Action; public int Avatar; public float[] P, Q;
        public SortedDictionary<string, float[]> Bones = new SortedDictionary<string, float[]>(StringComparer.Ordinal);
    }
    sealed class Fish { public string Rod, Guid, Name; public long Weight; }
    sealed class Player {
        public string Instance; public long Seq; public Snapshot Now; public DateTime At;
        public readonly List<Snapshot> History = new List<Snapshot>();
        public string BoatModel, BoatScene; public float[] BoatP, BoatQ; public DateTime BoatAt;
        public bool Sharing; public DateTime SharingAt; public readonly List<Fish> Fish = new List<Fish>();
        public bool Title;
    }
    sealed class Ticket { public Account Account; public byte[] Key; public DateTime Expires; public ulong Seq; public byte[][] Parts; }
    sealed class Receipt { public long id { get; set; } public long source { get; set; } public long target { get; set; } public object fish { get; set; } }
    static ulong versions;
    static bool udpAnswers = true;
    static int takeFault;
    static readonly Dictionary<string, Ticket> tickets = new Dictionary<string, Ticket>();
    static readonly List<Receipt> events = new List<Receipt>();

    internal static void Map(WebApplication app, StandIn state) {
        app.MapPost("/launcher/api/presence-v2", async (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            var body = await StandIn.Body(context);
            lock (state.Gate) {
                try { Update(account, body); } catch (Exception e) when (e is InvalidDataException || e is InvalidOperationException || e is FormatException || e is KeyNotFoundException) { return StandIn.Error(400, "人物数据无效"); }
                return Results.Bytes(Reply(state, account, Known(body), false), WireType);
            }
        });
        app.MapPost("/launcher/api/peer-snapshot", (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            lock (state.Gate) return Results.Bytes(Reply(state, account, new Dictionary<long, ulong>(), false), WireType);
        });
        app.MapPost("/launcher/api/peer-ticket", (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            byte[] id = RandomNumberGenerator.GetBytes(16), key = RandomNumberGenerator.GetBytes(32);
            lock (state.Gate) {
                foreach (var old in tickets.Where(t => t.Value.Expires < DateTime.UtcNow).Select(t => t.Key).ToList()) tickets.Remove(old);
                tickets[Convert.ToHexString(id)] = new Ticket { Account = account, Key = key, Expires = DateTime.UtcNow.AddSeconds(TicketSeconds + 15) };
            }
            return Results.Json(new { ticket = Convert.ToBase64String(id), key = Convert.ToBase64String(key), port = UdpPort, expires_in = TicketSeconds });
        });
        app.MapPost("/launcher/api/nearby-titles", async (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            var body = await StandIn.Body(context);
            var uids = body.TryGetProperty("uids", out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().Select(x => x.GetInt64()).Distinct().ToArray() : new long[0];
            lock (state.Gate) {
                var owners = uids.Where(uid => state.Users.Values.Any(a => a.Uid == uid && Get(a).Title)).ToArray();
                return Results.Json(new { scene = Accounts.Text(body, "scene"), owners });
            }
        });
        app.MapPost("/launcher/api/nearby-boats", async (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            var body = await StandIn.Body(context);
            string scene = Accounts.Text(body, "scene");
            lock (state.Gate) {
                var me = Get(account);
                me.BoatScene = scene; me.BoatAt = DateTime.UtcNow;
                bool has = body.TryGetProperty("boat", out var boat) && boat.ValueKind == JsonValueKind.Object;
                me.BoatModel = has ? Accounts.Text(boat, "model") : null;
                if (has) { me.BoatP = Floats(boat, "p", 3); me.BoatQ = Floats(boat, "q", 4); }
                // Other players who sent a boat for this scene in the last two seconds.
                var boats = state.Users.Values.Where(a => a != account && Get(a).BoatModel != null && Get(a).BoatScene == scene && DateTime.UtcNow - Get(a).BoatAt < TimeSpan.FromSeconds(2))
                    .Select(a => new { uid = a.Uid, model = Get(a).BoatModel, p = Get(a).BoatP, q = Get(a).BoatQ }).ToArray();
                return Results.Json(new { uid = account.Uid, boats });
            }
        });
        app.MapPut("/launcher/api/peer-net", async (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            var body = await StandIn.Body(context);
            long.TryParse(context.Request.Query["after"], out long after);
            lock (state.Gate) {
                var me = Get(account);
                me.Sharing = body.TryGetProperty("sharing", out var sharing) && sharing.ValueKind == JsonValueKind.True; me.SharingAt = DateTime.UtcNow;
                // Fish of the other sharing players in the same scene; own fish while sharing.
                var targets = state.Users.Values.Where(a => a != account && Sharing(Get(a)) && me.Now != null && Get(a).Now?.Scene == me.Now.Scene)
                    .SelectMany(a => Get(a).Fish.Select(f => new { source = a.Uid, rod = f.Rod, guid = f.Guid, name = f.Name, weight_g = f.Weight })).ToArray();
                var own = me.Fish.Where(f => me.Sharing).Select(f => new { source = account.Uid, rod = f.Rod, guid = f.Guid, name = f.Name, weight_g = f.Weight }).ToArray();
                var mine = events.Where(e => e.id > after && (e.source == account.Uid || e.target == account.Uid)).ToArray();
                return Results.Json(new { uid = account.Uid, cursor = events.Count == 0 ? 0 : events[^1].id, events = mine, targets, own });
            }
        });
        app.MapPost("/launcher/api/peer-net", async (HttpContext context) => {
            var account = state.Auth(context);
            if (account == null) return StandIn.Unauthorized();
            var body = await StandIn.Body(context);
            long source = body.TryGetProperty("source", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0;
            string rod = Accounts.Text(body, "rod"), guid = Accounts.Text(body, "guid");
            lock (state.Gate) {
                if (takeFault != 0) return StandIn.Error(takeFault, "抄鱼服务暂不可用");
                if (source == account.Uid) return StandIn.Error(400, "不能抄自己的鱼");
                var owner = state.Users.Values.FirstOrDefault(a => a.Uid == source);
                var fish = owner == null ? null : Get(owner).Fish.FirstOrDefault(f => f.Rod == rod && f.Guid == guid);
                if (fish == null || !Sharing(Get(owner))) return StandIn.Error(409, "这条鱼已经不在了");
                Get(owner).Fish.Remove(fish);
                var receipt = new Receipt { id = events.Count + 1, source = source, target = account.Uid, fish = new { echo_guid = fish.Guid, name_zh = fish.Name } };
                events.Add(receipt);
                return Results.Json(receipt);
            }
        });
        app.MapPost("/standin/title", async (HttpContext context) => {
            if (!StandIn.Operator(context)) return StandIn.Error(403, "仅限本机");
            var body = await StandIn.Body(context);
            var account = state.Find(Accounts.Text(body, "username"));
            if (account == null) return StandIn.Error(404, "账号不存在");
            lock (state.Gate) Get(account).Title = body.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.True;
            return Results.Json(new { ok = true });
        });
        app.MapPost("/standin/fish", async (HttpContext context) => {
            if (!StandIn.Operator(context)) return StandIn.Error(403, "仅限本机");
            var body = await StandIn.Body(context);
            var account = state.Find(Accounts.Text(body, "username"));
            if (account == null) return StandIn.Error(404, "账号不存在");
            long weight = body.TryGetProperty("weight_g", out var w) && w.ValueKind == JsonValueKind.Number ? w.GetInt64() : 0;
            lock (state.Gate) Get(account).Fish.Add(new Fish { Rod = Accounts.Text(body, "rod"), Guid = Accounts.Text(body, "guid"), Name = Accounts.Text(body, "name"), Weight = weight });
            return Results.Json(new { ok = true });
        });
        app.MapPost("/standin/udp", async (HttpContext context) => {
            if (!StandIn.Operator(context)) return StandIn.Error(403, "仅限本机");
            var body = await StandIn.Body(context);
            udpAnswers = body.TryGetProperty("answer", out var answer) && answer.ValueKind == JsonValueKind.True;
            return Results.Json(new { ok = true });
        });
        app.MapPost("/standin/peer-net-fault", async (HttpContext context) => {
            if (!StandIn.Operator(context)) return StandIn.Error(403, "仅限本机");
            var body = await StandIn.Body(context);
            takeFault = body.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.Number ? status.GetInt32() : 0;
            return Results.Json(new { ok = true });
        });
        var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(state.Options.GetValueOrDefault("host", "127.0.0.1")), UdpPort));
        Task.Run(() => Relay(state, udp));
    }

    static Player Get(Account account) {
        if (!account.Extra.TryGetValue("presence", out var value)) account.Extra["presence"] = value = new Player();
        return (Player)value;
    }
    static bool Sharing(Player p) { return p.Sharing && DateTime.UtcNow - p.SharingAt < TimeSpan.FromSeconds(5); }
    static bool Live(Player p) { return p.Now != null && DateTime.UtcNow - p.At < TimeSpan.FromSeconds(5); }
    static float[] Floats(JsonElement body, string name, int count) {
        var values = body.GetProperty(name).EnumerateArray().Select(x => x.GetSingle()).ToArray();
        if (values.Length != count || values.Any(x => float.IsNaN(x) || float.IsInfinity(x))) throw new InvalidDataException();
        return values;
    }
    static Dictionary<long, ulong> Known(JsonElement body) {
        var known = new Dictionary<long, ulong>();
        if (body.TryGetProperty("known", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var k in list.EnumerateArray()) known[k.GetProperty("uid").GetInt64()] = k.GetProperty("version").GetUInt64();
        return known;
    }

    /// <summary>Takes a player's state (called under Gate). Older seqs of the same instance are ignored; a leave removes the player.</summary>
    static void Update(Account account, JsonElement body) {
        var me = Get(account);
        string instance = Accounts.Text(body, "instance");
        long seq = body.GetProperty("seq").GetInt64();
        if (instance == me.Instance && seq <= me.Seq) return;
        me.Instance = instance; me.Seq = seq;
        if (body.TryGetProperty("leave", out var leave) && leave.ValueKind == JsonValueKind.True) { me.Now = null; me.History.Clear(); return; }
        var next = new Snapshot {
            Scene = Accounts.Text(body, "scene"), Name = account.Username, Action = Accounts.Text(body, "action"),
            Avatar = body.GetProperty("avatar").GetInt32(), P = Floats(body, "p", 3), Q = Floats(body, "q", 4)
        };
        if (next.Scene.Length == 0 || Encoding.UTF8.GetByteCount(next.Scene) > 80 || Encoding.UTF8.GetByteCount(next.Action) > 32 || next.Avatar < 0 || next.Avatar > 7 || next.Avatar == 4) throw new InvalidDataException();
        if (body.TryGetProperty("bones", out var bones) && bones.ValueKind == JsonValueKind.Array)
            foreach (var b in bones.EnumerateArray()) {
                string name = Accounts.Text(b, "name");
                if (!Name.IsMatch(name) || next.Bones.Count >= 192) throw new InvalidDataException();
                next.Bones.Add(name, Floats(b, "p", 3).Concat(Floats(b, "q", 4)).ToArray());
            }
        me.At = DateTime.UtcNow;
        var now = me.Now;
        // Same state keeps its version, so peers that hold it get an unchanged record.
        if (now != null && now.Scene == next.Scene && now.Action == next.Action && now.Avatar == next.Avatar && now.P.SequenceEqual(next.P) && now.Q.SequenceEqual(next.Q)
            && now.Bones.Count == next.Bones.Count && now.Bones.All(b => next.Bones.TryGetValue(b.Key, out var v) && v.SequenceEqual(b.Value))) return;
        next.Version = ++versions;
        me.Now = next; me.History.Add(next);
        if (me.History.Count > 16) me.History.RemoveAt(0);
    }

    /// <summary>The other live players in the player's scene, nearest first (at most 64), and the scene's head count.</summary>
    static (List<(long uid, Player player)> peers, int count) Scene(StandIn state, Account account) {
        var me = Get(account);
        if (me.Now == null) return (new List<(long, Player)>(), 0);
        var all = state.Users.Values.Where(a => a != account && Live(Get(a)) && Get(a).Now.Scene == me.Now.Scene).Select(a => (a.Uid, Get(a))).ToList();
        var peers = all.OrderBy(x => Math.Pow(x.Item2.Now.P[0] - me.Now.P[0], 2) + Math.Pow(x.Item2.Now.P[2] - me.Now.P[2], 2)).Take(64).ToList();
        return (peers, Math.Min(4096, all.Count + 1));
    }

    /// <summary>An RF42 reply for the player (called under Gate); with neutral set, the receiver uid is left zero for the UDP peer packets.</summary>
    static byte[] Reply(StandIn state, Account account, Dictionary<long, ulong> known, bool neutral) {
        var (peers, count) = Scene(state, account);
        return Packet(neutral ? 0 : account.Uid, Get(account).Now?.Scene ?? "", count, peers, known);
    }
    static byte[] Packet(long receiver, string scene, int count, List<(long uid, Player player)> peers, Dictionary<long, ulong> known) {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(Encoding.ASCII.GetBytes("RF42")); w.Write(receiver); Text(w, scene); w.Write((ushort)count); w.Write((ushort)peers.Count);
        foreach (var (uid, player) in peers) {
            var now = player.Now;
            w.Write(uid); w.Write(now.Version);
            // Records build on the version the client holds when the server still has it.
            var old = known.TryGetValue(uid, out ulong held) ? player.History.FirstOrDefault(h => h.Version == held && h.Scene == now.Scene) : null;
            if (old == now) { w.Write((byte)0); continue; }
            byte kind = old == null ? (byte)1 : old.Bones.Keys.SequenceEqual(now.Bones.Keys) ? (byte)3 : (byte)2;
            w.Write(kind);
            if (kind >= 2) w.Write(old.Version);
            Text(w, now.Name); Text(w, now.Action); w.Write((byte)now.Avatar);
            foreach (var x in now.P.Concat(now.Q)) w.Write(x);
            if (kind == 3) {
                // Changed bones by index into the held bones, with a mask of the changed numbers.
                var names = old.Bones.Keys.ToList();
                var changed = names.Select((name, index) => (index, old: old.Bones[name], value: now.Bones[name])).Where(b => !b.old.SequenceEqual(b.value)).ToList();
                w.Write((ushort)changed.Count);
                foreach (var b in changed) {
                    int mask = 0;
                    for (int bit = 0; bit < 7; bit++) if (b.old[bit] != b.value[bit]) mask |= 1 << bit;
                    w.Write((byte)b.index); w.Write((byte)mask);
                    for (int bit = 0; bit < 7; bit++) if ((mask & (1 << bit)) != 0) w.Write(b.value[bit]);
                }
                continue;
            }
            if (kind == 2) {
                var removed = old.Bones.Keys.Where(name => !now.Bones.ContainsKey(name)).ToList();
                w.Write((ushort)removed.Count);
                foreach (var name in removed) Text(w, name);
            }
            var bones = now.Bones.Where(b => old == null || !old.Bones.TryGetValue(b.Key, out var v) || !v.SequenceEqual(b.Value)).ToList();
            w.Write((ushort)bones.Count);
            foreach (var b in bones) { Text(w, b.Key); foreach (var x in b.Value) w.Write(x); }
        }
        w.Flush();
        return stream.ToArray();
    }
    static void Text(BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s ?? ""); w.Write((ushort)b.Length); w.Write(b); }

    /// <summary>
    /// The UDP relay: RFU1 datagrams (kind 1) carry a gzip JSON state under a ticket; each complete
    /// one is answered with a kind 2 RFR1 roster and one kind 3 RF42 packet per peer (subject = its
    /// uid), all under the request's seq.
    /// </summary>
    static async Task Relay(StandIn state, UdpClient udp) {
        while (true) {
            var received = await udp.ReceiveAsync();
            byte[] d = received.Buffer;
            try {
                if (!udpAnswers || d.Length < 64 || d.Length > 1200 || Encoding.ASCII.GetString(d, 0, 4) != "RFU1" || d[4] != 1 || BitConverter.ToUInt16(d, 44) != d.Length - 64) continue;
                Ticket ticket; byte[] id = d.Skip(8).Take(16).ToArray();
                lock (state.Gate) if (!tickets.TryGetValue(Convert.ToHexString(id), out ticket) || ticket.Expires < DateTime.UtcNow) continue;
                if (!CryptographicOperations.FixedTimeEquals(Mac(d, ticket.Key).AsSpan(0, 16), d.AsSpan(48, 16))) continue;
                ulong seq = BitConverter.ToUInt64(d, 24); int at = BitConverter.ToUInt16(d, 40), total = BitConverter.ToUInt16(d, 42);
                if (total < 1 || total > 64 || at >= total || seq < ticket.Seq) continue;
                if (seq > ticket.Seq || ticket.Parts == null || ticket.Parts.Length != total) { ticket.Seq = seq; ticket.Parts = new byte[total][]; }
                ticket.Parts[at] = d.Skip(64).ToArray();
                if (ticket.Parts.Any(p => p == null)) continue;
                byte[] raw = ticket.Parts.SelectMany(p => p).ToArray(); ticket.Parts = null;
                using var gzip = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress);
                using var json = new MemoryStream();
                gzip.CopyTo(json);
                var body = JsonDocument.Parse(json.ToArray()).RootElement;
                var replies = new List<byte[]>();
                lock (state.Gate) {
                    var account = ticket.Account;
                    Update(account, body);
                    var (peers, count) = Scene(state, account);
                    var known = Known(body);
                    string scene = Get(account).Now?.Scene ?? "";
                    using (var stream = new MemoryStream()) using (var w = new BinaryWriter(stream)) {
                        w.Write(Encoding.ASCII.GetBytes("RFR1")); w.Write(account.Uid); Text(w, scene); w.Write((ushort)count); w.Write((ushort)peers.Count);
                        foreach (var (uid, player) in peers) { w.Write(uid); w.Write(player.Now.Version); }
                        w.Flush();
                        replies.AddRange(Pack(2, id, ticket.Key, seq, 0, stream.ToArray()));
                    }
                    foreach (var peer in peers)
                        replies.AddRange(Pack(3, id, ticket.Key, seq, peer.uid, Gzip(Packet(0, scene, count, new List<(long, Player)> { peer }, known))));
                }
                foreach (var reply in replies) await udp.SendAsync(reply, reply.Length, received.RemoteEndPoint);
            } catch (Exception e) when (e is InvalidDataException || e is JsonException || e is InvalidOperationException || e is KeyNotFoundException || e is FormatException || e is SocketException) { }
        }
    }
    static byte[] Gzip(byte[] raw) {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionMode.Compress, true)) gzip.Write(raw, 0, raw.Length);
        return output.ToArray();
    }
    static byte[] Mac(byte[] p, byte[] key) {
        using var hmac = new HMACSHA256(key);
        hmac.TransformBlock(p, 0, 48, null, 0);
        hmac.TransformFinalBlock(p, 64, p.Length - 64);
        return hmac.Hash;
    }
    /// <summary>RFU1 parts of at most 1136 payload bytes: magic, kind, id, seq, subject, index, count, length, MAC.</summary>
    static IEnumerable<byte[]> Pack(byte kind, byte[] id, byte[] key, ulong seq, long subject, byte[] raw) {
        int total = Math.Max(1, (raw.Length + 1135) / 1136);
        for (int i = 0; i < total; i++) {
            int length = Math.Min(1136, raw.Length - i * 1136);
            var p = new byte[64 + length];
            Encoding.ASCII.GetBytes("RFU1").CopyTo(p, 0); p[4] = kind; id.CopyTo(p, 8);
            BitConverter.GetBytes(seq).CopyTo(p, 24); BitConverter.GetBytes(subject).CopyTo(p, 32);
            BitConverter.GetBytes((ushort)i).CopyTo(p, 40); BitConverter.GetBytes((ushort)total).CopyTo(p, 42); BitConverter.GetBytes((ushort)length).CopyTo(p, 44);
            Buffer.BlockCopy(raw, i * 1136, p, 64, length);
            Buffer.BlockCopy(Mac(p, key), 0, p, 48, 16);
            yield return p;
        }
    }
}
