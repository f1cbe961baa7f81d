/*
 * Keeps a per-player cache of presence snapshots and decodes the server's binary RF42 replies
 * against it. Each record in a reply is unchanged, full, or a delta that references the cached
 * version. Decode rebuilds the cache from one whole reply and clears it on any error, so later
 * deltas against dropped versions are rejected. Request posts JSON to the presence endpoint within
 * a 4-second bound and returns the raw bytes. DecodePeer applies a single-player packet received
 * separately, LocalPacket re-encodes a reply as RFP2, and SaveBytes writes files through a pending
 * copy.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

sealed class PresenceWire
{
    /// <summary>
    /// No BOM; invalid UTF-8 in received text throws rather than being replaced.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Keyed by uid; holds the latest decoded or merged snapshot for each player.
    /// </summary>
    readonly Dictionary<long, PresencePlayer> cache = new();
    public PresenceKnown[] Known()
    {
        return cache.Values.Select(p => new PresenceKnown { uid = p.uid, version = p.version }).ToArray();
    }
    public void Reset()
    {
        cache.Clear();
    }
    internal bool HasVersion(long uid, ulong version)
    {
        return cache.TryGetValue(uid, out var old) && old.version == version;
    }
    /// <summary>
    /// Adds uncached players, but replaces a cached one only if the scene is the same and the
    /// version not older. Example: cached v5 in scene A and incoming v7 in scene B keeps v5.
    /// </summary>
    internal void Merge(PresenceReply r)
    {
        foreach (var p in r.players)
        {
            if (!cache.TryGetValue(p.uid, out var old) || (p.scene == old.scene && p.version >= old.version))
            {
                cache[p.uid] = p;
            }
        }
    }
    internal void Forget(long uid)
    {
        cache.Remove(uid);
    }
    internal void Retain(IEnumerable<long> ids)
    {
        var keep = new HashSet<long>(ids);
        // Keys are copied to an array first, because removing from a dictionary while enumerating
        // it throws.
        foreach (var id in cache.Keys.Where(x => !keep.Contains(x)).ToArray())
        {
            cache.Remove(id);
        }
    }
    /// <summary>
    /// Results follow the order of ids; uids not in the cache are skipped.
    /// </summary>
    internal PresencePlayer[] Players(IEnumerable<long> ids)
    {
        return ids.Where(cache.ContainsKey).Select(x => cache[x]).ToArray();
    }
    /// <summary>
    /// Bytes 4 to 11 (the receiver uid) must arrive as zero and are overwritten in the caller's
    /// array with self, so Decode can check them. Decoding runs in a throwaway wire seeded with
    /// only this player's cached entry: deltas resolve against it while Decode's clear-and-rebuild
    /// leaves the main cache alone. The player is stored only if not older than the cached one.
    /// </summary>
    internal void DecodePeer(byte[] bytes, long uid, long self, string scene, ulong expected)
    {
        if (bytes.Length < 12 || BitConverter.ToInt64(bytes, 4) != 0)
            throw new System.IO.InvalidDataException("UDP 中性接收者标识错误");
        Buffer.BlockCopy(BitConverter.GetBytes(self), 0, bytes, 4, 8);
        var one = new PresenceWire();
        if (cache.TryGetValue(uid, out var known)) one.cache[uid] = known;
        var reply = one.Decode(bytes);
        // The result must be addressed to self, be in the given scene, hold exactly this one
        // player, and not exceed the expected version.
        if (reply.uid != self || reply.scene != scene || reply.players.Length != 1 || reply.players[0].uid != uid || reply.players[0].version > expected)
        {
            throw new System.IO.InvalidDataException("UDP 玩家快照不匹配");
        }
        var player = reply.players[0];
        if (known == null || player.version >= known.version) cache[uid] = player;
    }
    /// <summary>
    /// Reads a ushort byte-length prefix; max is in bytes and is checked before reading, e.g. a
    /// prefix of 81 with max 80 throws. A short read throws EndOfStreamException.
    /// </summary>
    static string Text(System.IO.BinaryReader r, int max)
    {
        var n = r.ReadUInt16();
        if (n > max) throw new System.IO.InvalidDataException("同步文本超长");
        var b = r.ReadBytes(n);
        if (b.Length != n) throw new System.IO.EndOfStreamException();
        return Utf8.GetString(b);
    }
    internal static void Text(System.IO.BinaryWriter w, string s)
    {
        // Null is written as empty text; encodings over 65535 bytes cannot fit the prefix and
        // throw.
        var b = Utf8.GetBytes(s ?? "");
        if (b.Length > ushort.MaxValue) throw new System.IO.InvalidDataException();
        w.Write((ushort)b.Length); w.Write(b);
    }
    static float[] Vector(System.IO.BinaryReader r, int n)
    {
        var v = new float[n];
        for (var i = 0; i < n; i++)
        {
            v[i] = r.ReadSingle();
            // Non-finite coordinates are rejected so they never reach the cache.
            if (float.IsNaN(v[i]) || float.IsInfinity(v[i])) throw new System.IO.InvalidDataException("同步坐标异常");
        }
        return v;
    }
    static PresenceBone Bone(System.IO.BinaryReader r)
    {
        var name = Text(r, 80);
        // Names must be non-empty and contain only ASCII letters and digits, '_', '.' or '-'.
        if (name.Length == 0 || name.Any(c => (!char.IsLetterOrDigit(c) || c >= 128) && c != '_' && c != '.' && c != '-'))
            throw new System.IO.InvalidDataException("骨骼标识错误");
        return new()
        {
            name = name,
            p = Vector(r, 3),
            q = Vector(r, 4)
        };
    }
    /// <summary>
    /// Layout: "RF42", receiver uid, scene text, map_count, player count, then per player uid,
    /// version and a kind byte. Kind 0 reuses the cached snapshot, 1 is a full record, 2 and 3
    /// carry a reference version, and 2 also lists removed bone names.
    /// </summary>
    public PresenceReply Decode(byte[] bytes)
    {
        try
        {
            using var stream = new System.IO.MemoryStream(bytes, false);
            using var r = new System.IO.BinaryReader(stream, Utf8);
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RF42") throw new System.IO.InvalidDataException("同步协议不匹配");
            var reply = new PresenceReply
            {
                uid = r.ReadInt64(),
                scene = Text(r, 80),
                map_count = r.ReadUInt16()
            };
            var n = r.ReadUInt16();
            // At most 64 players and 4096 maps, and the receiver uid must be positive.
            if (n > 64 || reply.uid <= 0 || reply.map_count > 4096) throw new System.IO.InvalidDataException("同步人数异常");
            var next = new Dictionary<long, PresencePlayer>();
            for (var i = 0; i < n; i++)
            {
                var uid = r.ReadInt64();
                var version = r.ReadUInt64();
                var kind = r.ReadByte();
                // Rejects non-positive uids, the receiver's own uid, version 0, and a uid repeated
                // within one reply.
                if (uid <= 0 || uid == reply.uid || version == 0 || next.ContainsKey(uid)) throw new System.IO.InvalidDataException("同步身份异常");
                cache.TryGetValue(uid, out var old);
                if (kind == 0)
                {
                    // Kind 0 carries no body; it holds only if the cache has exactly this version
                    // in the same scene.
                    if (old == null || old.version != version || old.scene != reply.scene) throw new System.IO.InvalidDataException("同步快照需要重建");
                    next[uid] = old;
                    continue;
                }
                if (kind != 1 && kind != 2 && kind != 3) throw new System.IO.InvalidDataException("同步记录类型错误");
                PresencePlayer p;
                if (kind >= 2)
                {
                    var reference = r.ReadUInt64();
                    // A delta applies only to the exact cached version it names; any mismatch
                    // throws, which clears the cache so full records follow.
                    if (old == null || old.version != reference || old.scene != reply.scene) throw new System.IO.InvalidDataException("同步增量需要重建");
                }
                p = new PresencePlayer
                {
                    uid = uid,
                    version = version,
                    scene = reply.scene,
                    name = Text(r, 128),
                    action = Text(r, 32),
                    avatar = r.ReadByte(),
                    p = Vector(r, 3),
                    q = Vector(r, 4)
                };
                // Avatar must be 0 to 7 and not 4.
                if (p.avatar > 7 || p.avatar == 4) throw new System.IO.InvalidDataException("人物外观异常");
                // Deltas start from the cached bone set, so bones that are not sent keep their
                // previous values.
                var bones = kind >= 2 ? old.bones.ToDictionary(b => b.name) : new Dictionary<string, PresenceBone>();
                if (kind == 2)
                {
                    var removed = r.ReadUInt16();
                    if (removed > 192) throw new System.IO.InvalidDataException();
                    for (var j = 0; j < removed; j++)
                    {
                        if (!bones.Remove(Text(r, 80))) throw new System.IO.InvalidDataException("不存在的骨骼删除");
                    }
                }
                var count = r.ReadUInt16();
                if (count > 192) throw new System.IO.InvalidDataException();
                var seen = new HashSet<string>();
                // Kind 3 addresses bones by a one-byte index into the cached bones in ordinal name
                // order, so sender and receiver must sort identically.
                var sortedBones = kind == 3 ? old.bones.OrderBy(b => b.name, StringComparer.Ordinal).ToArray() : null;
                for (var j = 0; j < count; j++)
                {
                    PresenceBone b;
                    if (kind == 3)
                    {
                        var index = r.ReadByte();
                        if (index >= sortedBones.Length) throw new System.IO.InvalidDataException("骨骼索引越界");
                        // Copies are edited so the cached snapshot's arrays, which earlier results
                        // may still reference, stay unchanged.
                        b = new()
                        {
                            name = sortedBones[index].name,
                            p = (float[])sortedBones[index].p.Clone(),
                            q = (float[])sortedBones[index].q.Clone()
                        };
                        // Seven bits select which of p[0..2] and q[0..3] follow; e.g. mask 9 (bits
                        // 0 and 3) reads two floats into p[0] and q[0].
                        var mask = r.ReadByte();
                        if (mask == 0 || mask > 127) throw new System.IO.InvalidDataException();
                        for (var bit = 0; bit < 7; bit++)
                        {
                            if ((mask & (1 << bit)) == 0) continue;
                            var x = r.ReadSingle();
                            if (float.IsNaN(x) || float.IsInfinity(x)) throw new System.IO.InvalidDataException();
                            if (bit < 3) b.p[bit] = x; else b.q[bit - 3] = x;
                        }
                    }
                    else
                    {
                        b = Bone(r);
                    }
                    if (!seen.Add(b.name)) throw new System.IO.InvalidDataException("重复骨骼");
                    bones[b.name] = b;
                }
                // Checked again after merging, since a delta can add bones beyond the cached set.
                if (bones.Count > 192) throw new System.IO.InvalidDataException();
                p.bones = bones.Values.ToArray();
                next[uid] = p;
            }
            // Trailing bytes make the whole reply invalid.
            if (stream.Position != stream.Length) throw new System.IO.InvalidDataException("同步尾部异常");
            reply.players = next.Values.ToArray();
            // The cache is replaced only after the whole reply decodes; players absent from it are
            // dropped.
            cache.Clear();
            foreach (var kv in next) cache.Add(kv.Key, kv.Value);
            return reply;
        }
        catch
        {
            // Any failure leaves an empty cache rather than a partly applied one.
            Reset();
            throw;
        }
    }
    public static async Task<byte[]> Request(string body, string token, string endpoint = "/launcher/api/presence-v2")
    {
        // Route resolution may substitute another address for the fixed base; the resolved one is
        // marked failed on network errors.
        var address = await EndpointRoutes.Resolve("https://203.0.113.5:8445" + endpoint, 8445);
        HttpWebRequest req;
        try
        {
            req = (HttpWebRequest)WebRequest.Create(address);
            req.Method = "POST";
            req.Proxy = null;
            req.AllowAutoRedirect = false;
            req.KeepAlive = true;
            req.AutomaticDecompression = DecompressionMethods.GZip;
            req.ServicePoint.Expect100Continue = false;
            req.ServicePoint.UseNagleAlgorithm = false;
            req.ServicePoint.ConnectionLimit = Math.Max(16, req.ServicePoint.ConnectionLimit);
            req.ContentType = "application/json";
            req.Headers["Authorization"] = "Bearer " + token;
            req.Timeout = 4000;
            req.ReadWriteTimeout = 4000;
            Func<Task<byte[]>> transact = async () =>
            {
                var data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (var send = await req.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    await send.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                }
                using (HttpWebResponse response = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false))
                using (var output = new System.IO.MemoryStream())
                using (var stream = response.GetResponseStream())
                {
                    // An unexpected content type throws, even on a successful status.
                    if (response.ContentType != "application/vnd.rf4.presence-v2") throw new System.IO.InvalidDataException("请同步更新网关程序");
                    var block = new byte[16 * 1024];
                    int read;
                    while ((read = await stream.ReadAsync(block, 0, block.Length).ConfigureAwait(false)) > 0)
                    {
                        // Checked before each append, so the body never grows past 2 MiB.
                        if (output.Length + read > 2 * 1024 * 1024) throw new System.IO.InvalidDataException("同步包过大");
                        output.Write(block, 0, read);
                    }
                    return output.ToArray();
                }
            };
            var pending = transact();
            // The whole exchange is also bounded by racing it against a 4-second delay. On timeout
            // the request is aborted and the pending task awaited, so its exception is observed
            // before the TimeoutException.
            if (await Task.WhenAny(pending, Task.Delay(4000)).ConfigureAwait(false) != pending)
            {
                req.Abort();
                try { await pending.ConfigureAwait(false); } catch { }
                throw new TimeoutException("人物同步超时");
            }
            return await pending.ConfigureAwait(false);
        }
        catch (Exception e) when (EndpointRoutes.NetworkFailure(e)) { EndpointRoutes.Failure(address, 8445); throw; }
    }
    /// <summary>
    /// Layout: "RFP2", seq, scene, player count, then per player uid, version, position and
    /// rotation floats, label, avatar byte and bones. labels must hold every player's uid or the
    /// lookup throws.
    /// </summary>
    internal static byte[] LocalPacket(PresenceReply reply, long seq, Dictionary<long, string> labels)
    {
        using (var stream = new System.IO.MemoryStream())
        using (var w = new System.IO.BinaryWriter(stream, Utf8))
        {
            w.Write(Encoding.ASCII.GetBytes("RFP2"));
            w.Write((ulong)seq);
            Text(w, reply.scene);
            w.Write((ushort)reply.players.Length);
            foreach (var p in reply.players)
            {
                w.Write(p.uid);
                w.Write(p.version);
                foreach (var x in p.p) w.Write(x);
                foreach (var x in p.q) w.Write(x);
                Text(w, labels[p.uid]);
                w.Write((byte)p.avatar);
                w.Write((ushort)p.bones.Length);
                foreach (var b in p.bones)
                {
                    Text(w, b.name);
                    foreach (var x in b.p) w.Write(x);
                    foreach (var x in b.q) w.Write(x);
                }
            }
            w.Flush();
            return stream.ToArray();
        }
    }
    /// <summary>
    /// The full content goes to a ".pending" file first and is then swapped in by Replace or Move,
    /// so path never holds a partly written file.
    /// </summary>
    internal static void SaveBytes(string path, byte[] bytes)
    {
        var next = path + ".pending";
        System.IO.File.WriteAllBytes(next, bytes);
        if (System.IO.File.Exists(path)) System.IO.File.Replace(next, path, null);
        else System.IO.File.Move(next, path);
    }
}
