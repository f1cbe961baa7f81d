/*
 * Tests the presence code. PeerTransport exchanges two players' states through the server, over
 * UDP and then over HTTPS once UDP stops answering. PresenceWire decodes binary RF42 replies
 * against a cache of players. PeerDatagram packs and authenticates datagrams that PeerAssembly
 * joins, and EndpointRing picks hosts. The title, boat and peer-net clients are checked through
 * files in presence directories. Game attaches a sleeping process, and End kills it, after which
 * the client loops must stop. Packet, Record and Bone write reply bytes by hand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class PresenceTests {
    static GameLaunch Game() {
        string dir = Path.Combine(Path.GetTempPath(), "presence-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return GameLaunch.AttachPeer(Process.Start("sleep", "600"), dir, Guid.NewGuid().ToString("N"), 7);
    }
    static void End(GameLaunch game, params Task[] clients) {
        game.Process.Kill();
        Assert.True(Task.WaitAll(clients, 10000), "client loops did not end with the game");
    }
    static PresenceState State(string scene, float x, float bone) {
        // Only bone 7's x depends on the bone argument, so changing it alters exactly one of the
        // 150 bones.
        return new PresenceState { scene = scene, action = "fishing", avatar = 7, p = new[] { x, 0f, 0f }, q = new[] { 0f, 0f, 0f, 1f },
            bones = Enumerable.Range(0, 150).Select(i => new PresenceBone { name = "bone_" + i, p = new[] { i == 7 ? bone : i * 0.37f, i * 1.1f, 0.5f }, q = new[] { 0.1f * i, 0f, 0f, 1f } }).ToArray() };
    }
    /// <summary>Both players keep submitting until done holds (or 15 s pass); returns A's last reply.</summary>
    static PresenceReply Pump(PeerTransport a, PresenceState sa, PeerTransport b, PresenceState sb, Func<PresenceReply, bool> done) {
        // A TimeoutException from either exchange is ignored and the pair tried again after 100
        // ms. If done never holds, the last reply is returned and the caller's asserts fail.
        PresenceReply reply = null; var timer = Stopwatch.StartNew();
        while (timer.ElapsedMilliseconds < 15000) {
            try {
                // B submits first, so its latest state is on the server before A asks.
                if (sb != null) b.Exchange(sb).GetAwaiter().GetResult();
                reply = a.Exchange(sa).GetAwaiter().GetResult();
                if (done(reply)) return reply;
            } catch (TimeoutException) { }
            Thread.Sleep(100);
        }
        return reply;
    }

    [Fact]
    public void PlayersOfOneSceneSeeEachOtherOverUdpThenHttpsAndALeaveRemovesOne() {
        var a = StandInClient.Register("pa"); var b = StandInClient.Register("pb");
        long uidB = Convert.ToInt64(b["uid"]);
        string scene = "level_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var ta = new PeerTransport(new PresenceWire(), Program.Str(a, "token"), Guid.NewGuid().ToString("N"), new PeerSettings());
        var tb = new PeerTransport(new PresenceWire(), Program.Str(b, "token"), Guid.NewGuid().ToString("N"), new PeerSettings());
        try {
            var sa = State(scene, 1, 0); var sb = State(scene, 5, 3);
            var reply = Pump(ta, sa, tb, sb, r => ta.Mode == "udp" && r.players.Length == 1);
            Assert.Equal("udp", ta.Mode);
            var peer = Assert.Single(reply.players);
            // map_count is 2 with both players in the scene, and 1 after B leaves.
            Assert.Equal(uidB, peer.uid); Assert.Equal(Program.Str(b, "username"), peer.name); Assert.Equal(2, reply.map_count);
            Assert.Equal(150, peer.bones.Length); Assert.Equal(5f, peer.p[0]);
            // A changed bone reaches A as a record built on the version it holds.
            sb = State(scene, 5, 42);
            reply = Pump(ta, sa, tb, sb, r => r.players.Length == 1 && r.players[0].bones.Single(x => x.name == "bone_7").p[0] == 42f);
            Assert.Equal(42f, reply.players[0].bones.Single(x => x.name == "bone_7").p[0]);
            Assert.Equal(150, reply.players[0].bones.Length);
            // The operator stops the server answering UDP, so the transport must switch to
            // https-fallback.
            StandInClient.Operator("udp", new { answer = false });
            sb = State(scene, 6, 43);
            reply = Pump(ta, sa, tb, sb, r => ta.Mode == "https-fallback" && r.players.Length == 1 && r.players[0].p[0] == 6f);
            Assert.Equal("https-fallback", ta.Mode);
            Assert.Equal(43f, reply.players[0].bones.Single(x => x.name == "bone_7").p[0]);
            tb.SuspendAndDrain().GetAwaiter().GetResult();
            // The leave uses the sequence right after B's last, and is sent once B's transport is
            // suspended. Afterwards only A is pumped, since sb is null.
            PresenceWire.Request(Program.Json.Serialize(new PresenceDeltaRequest { instance = "", seq = tb.LastSequence + 1, leave = true, known = new PresenceKnown[0] }), Program.Str(b, "token")).GetAwaiter().GetResult();
            reply = Pump(ta, sa, tb, null, r => r.players.Length == 0);
            Assert.Empty(reply.players); Assert.Equal(1, reply.map_count);
        } finally { StandInClient.Operator("udp", new { answer = true }); ta.Dispose(); tb.Dispose(); }
    }

    /// <summary>An RF42 reply to uid 1 in level_a with map count 3.</summary>
    static byte[] Packet(int players, Action<BinaryWriter> records) {
        var stream = new MemoryStream(); var w = new BinaryWriter(stream);
        // Header: the RF42 magic, a long uid, the scene text, a ushort map count and a ushort
        // player count, then the records.
        w.Write(Encoding.ASCII.GetBytes("RF42")); w.Write(1L); PresenceWire.Text(w, "level_a"); w.Write((ushort)3); w.Write((ushort)players);
        records(w); w.Flush();
        return stream.ToArray();
    }
    /// <summary>
    /// Kind 0 carries only uid, version and kind. Kinds 2 and up add the version they build on.
    /// Every kind except 0 adds name, action, a byte and seven floats.
    /// </summary>
    static void Record(BinaryWriter w, long uid, ulong version, byte kind, ulong reference = 0) {
        w.Write(uid); w.Write(version); w.Write(kind);
        if (kind >= 2) w.Write(reference);
        if (kind == 0) return;
        PresenceWire.Text(w, "p" + uid); PresenceWire.Text(w, "fishing"); w.Write((byte)0);
        for (int i = 0; i < 7; i++) w.Write(1f);
    }
    /// <summary>
    /// A bone is its name and seven floats; x is the first and the rest are 0.
    /// </summary>
    static void Bone(BinaryWriter w, string name, float x) { PresenceWire.Text(w, name); w.Write(x); for (int i = 0; i < 6; i++) w.Write(0f); }

    [Fact]
    public void DecodeReadsFullUnchangedDeltaAndPatchRecordsAndABadPacketClearsTheCache() {
        var wire = new PresenceWire();
        var reply = wire.Decode(Packet(2, w => {
            // Two full records: uid 2 with bones a, b and c, and uid 3 with none.
            Record(w, 2, 1, 1); w.Write((ushort)3); Bone(w, "a", 1); Bone(w, "b", 2); Bone(w, "c", 3);
            Record(w, 3, 1, 1); w.Write((ushort)0);
        }));
        Assert.Equal(3, reply.map_count); Assert.Equal(3, reply.players.Single(p => p.uid == 2).bones.Length);
        var three = reply.players.Single(p => p.uid == 3);
        // Patch: index 2 of the ordinal-sorted bones (c), mask 0x09 carries p[0] and q[0]; uid 3 unchanged.
        reply = wire.Decode(Packet(2, w => {
            // Kind 3 on version 1 makes version 2. It carries one entry: bone index 2, the mask,
            // then one float per set bit. Here 0x09 sets bits 0 and 3, the first p and the first q
            // float.
            Record(w, 2, 2, 3, 1); w.Write((ushort)1); w.Write((byte)2); w.Write((byte)0x09); w.Write(9f); w.Write(0.5f);
            Record(w, 3, 1, 0);
        }));
        var c = reply.players.Single(p => p.uid == 2).bones.Single(x => x.name == "c");
        Assert.Equal(new[] { 9f, 0f, 0f }, c.p); Assert.Equal(new[] { 0.5f, 0f, 0f, 0f }, c.q);
        // An unchanged record keeps the very same cached player object.
        Assert.Same(three, reply.players.Single(p => p.uid == 3));
        // Delta: removes a, adds d; uid 3 is absent and leaves the cache.
        reply = wire.Decode(Packet(1, w => { Record(w, 2, 3, 2, 2); w.Write((ushort)1); PresenceWire.Text(w, "a"); w.Write((ushort)1); Bone(w, "d", 4); }));
        Assert.Equal(new[] { "b", "c", "d" }, reply.players.Single().bones.Select(x => x.name).OrderBy(x => x));
        // Bone c keeps the 9 patched in by the previous reply.
        Assert.Equal(9f, reply.players.Single().bones.Single(x => x.name == "c").p[0]);
        // Known holds only players from the last reply, so uid 3 is gone.
        Assert.Equal(new long[] { 2 }, wire.Known().Select(k => k.uid));
        // A delta against a version the cache does not hold fails and clears everything.
        Assert.Throws<InvalidDataException>(() => wire.Decode(Packet(1, w => { Record(w, 2, 4, 3, 2); w.Write((ushort)0); })));
        Assert.Empty(wire.Known());
        // With the cache cleared, even an unchanged record for version 3 is refused.
        Assert.Throws<InvalidDataException>(() => wire.Decode(Packet(1, w => Record(w, 2, 3, 0))));
    }

    [Fact]
    public void DatagramsVerifyAndReassembleInAnyOrder() {
        byte[] id = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(), key = Enumerable.Range(0, 32).Select(i => (byte)(i * 7)).ToArray();
        byte[] raw = Enumerable.Range(0, 2500).Select(i => (byte)(i * 31)).ToArray();
        var parts = PeerDatagram.Pack(3, id, key, 7, 42, raw);
        // The lengths add up to 2692, which is 64 bytes more per datagram than the 2500 payload
        // bytes (1136 + 1136 + 228).
        Assert.Equal(new[] { 1200, 1200, 292 }, parts.Select(p => p.Length));
        Assert.All(parts, p => Assert.True(PeerDatagram.Verify(p, id, key)));
        // Flipping one bit fails Verify, as do a reversed id and a different key.
        var bad = (byte[])parts[1].Clone(); bad[100] ^= 1;
        Assert.False(PeerDatagram.Verify(bad, id, key));
        Assert.False(PeerDatagram.Verify(parts[0], id.Reverse().ToArray(), key));
        Assert.False(PeerDatagram.Verify(parts[0], id, new byte[32]));
        var assembly = new PeerAssembly();
        // Parts may come in any order and a duplicate is ignored. Add returns null until the last
        // missing part arrives.
        Assert.Null(assembly.Add(parts[2])); Assert.Null(assembly.Add(parts[0])); Assert.Null(assembly.Add(parts[0]));
        // A part with the same sequence but from a different payload, here 10 bytes, is refused.
        Assert.Throws<InvalidDataException>(() => assembly.Add(PeerDatagram.Pack(3, id, key, 7, 42, new byte[10])[0]));
        Assert.Equal(raw, assembly.Add(parts[1]));
        // A newer sequence starts over; parts of an older one are dropped.
        var newer = PeerDatagram.Pack(3, id, key, 8, 42, raw);
        Assert.Null(assembly.Add(newer[0])); Assert.Null(assembly.Add(parts[1])); Assert.Null(assembly.Add(newer[1]));
        Assert.Equal(raw, assembly.Add(newer[2]));
    }

    [Fact]
    public void EndpointRingOpensInRingOrderFromThePreferredHost() {
        // Preferring h1 makes the ring start at h1 and wrap around to h0.
        var ring = new EndpointRing("h0", "h1", "h2"); ring.Prefer("h1");
        var order = new List<string>();
        // When every host fails, Open throws an IOException after trying all three. The list is
        // locked because the attempts may overlap.
        Assert.Throws<IOException>(() => ring.Open<StringReader>((host, stop) => { lock (order) order.Add(host); return Task.FromException<StringReader>(new IOException()); }, CancellationToken.None).GetAwaiter().GetResult());
        Assert.Equal(new[] { "h1", "h2", "h0" }, order);
        var won = ring.Open<StringReader>((host, stop) => host == "h0" ? Task.FromResult(new StringReader(host)) : Task.FromException<StringReader>(new IOException()), CancellationToken.None).GetAwaiter().GetResult();
        // The host that opened becomes Current.
        Assert.Equal("h0", won.ReadToEnd()); Assert.Equal("h0", ring.Current);
    }

    [Fact]
    public void NearbyTitlesNameOnlyTitledPlayersThatWereSent() {
        var a = StandInClient.Register("ta"); var b = StandInClient.Register("tb"); var c = StandInClient.Register("tc");
        StandInClient.Operator("title", new { username = Program.Str(b, "username"), title = true });
        long uidB = Convert.ToInt64(b["uid"]), uidC = Convert.ToInt64(c["uid"]);
        var titles = new NearbyTitles(Program.Str(a, "token"), "i");
        var players = new[] { new PresencePlayer { uid = uidB }, new PresencePlayer { uid = uidC } };
        // Update is called on each poll until B's title is known.
        Assert.True(SpinWait.SpinUntil(() => { titles.Update("level_t", players); return titles.Contains(uidB); }, 10000));
        Assert.False(titles.Contains(uidC));
        // Updating with no players drops B's title, so only players in the latest update are
        // named.
        titles.Update("level_t", new PresencePlayer[0]);
        Assert.False(titles.Contains(uidB));
    }

    [Fact]
    public void NearbyBoatsListTheOtherPlayersBoatInTheSea() {
        var a = StandInClient.Register("ba"); var b = StandInClient.Register("bb");
        GameLaunch ga = Game(), gb = Game();
        var ca = new NearbyBoatClient(ga, Program.Str(a, "token")); var cb = new NearbyBoatClient(gb, Program.Str(b, "token"));
        ca.SetScene("level_012_north_sea"); cb.SetScene("level_012_north_sea");
        Task ra = ca.Run("ia"), rb = cb.Run("ib");
        // A's list should carry B's uid followed by the fields B's mod wrote after the scene.
        string boats = Path.Combine(ga.PresenceDirectory, "peer-boats.txt"), line = b["uid"] + " boat_b 1.5 2 3 0 0 0 1";
        // The mod rewrites self-boat.txt while on the boat (older than 2 s counts as no boat).
        Assert.True(SpinWait.SpinUntil(() => {
            File.WriteAllText(Path.Combine(gb.PresenceDirectory, "self-boat.txt"), "level_012_north_sea boat_b 1.5 2 3 0 0 0 1");
            Thread.Sleep(100);
            return File.Exists(boats) && File.ReadAllText(boats).Contains(line);
        }, 10000));
        // A's own uid must not appear among the listed boats.
        Assert.DoesNotContain(a["uid"] + " ", File.ReadAllText(boats));
        End(ga, ra); End(gb, rb);
    }

    [Fact]
    public void PeerNetTakesAFishOnceAndKeepsAFailedTakePending() {
        var s = StandInClient.Register("fs"); var t = StandInClient.Register("ft");
        string scene = "level_" + Guid.NewGuid().ToString("N").Substring(0, 8), rod = new string('1', 32), guid = Guid.NewGuid().ToString("N");
        long uidS = Convert.ToInt64(s["uid"]);
        StandInClient.Operator("fish", new { username = Program.Str(s, "username"), rod, guid, name = "鲤鱼", weight_g = 1200 });
        GameLaunch game = Game(), behind = Game();
        string dir = game.PresenceDirectory;
        // A missing file reads as an empty string, so the waits below can poll before the client
        // writes.
        Func<string, string> file = name => { string path = Path.Combine(dir, "peer-net-" + name + ".txt"); return File.Exists(path) ? File.ReadAllText(path) : ""; };
        File.WriteAllText(Path.Combine(dir, "peer-net-active.txt"), "1");
        // The second game starts with a cursor far past the server's, so that it gets refused.
        File.WriteAllText(Path.Combine(behind.PresenceDirectory, "peer-net-cursor.txt"), "999999999");
        var stop = new CancellationTokenSource();
        // As the mod and the other player would: status proof (written whole), presence in one scene, sharing.
        Task mod = Task.Run(async () => {
            while (!stop.IsCancellationRequested) {
                foreach (var d in new[] { dir, behind.PresenceDirectory }) PresenceWire.SaveBytes(Path.Combine(d, "presence-controls-status.txt"), Encoding.ASCII.GetBytes("hud_enabled=1 sync=1"));
                foreach (var u in new[] { s, t })
                    await PresenceWire.Request(Program.Json.Serialize(new PresenceDeltaRequest { instance = "i", seq = DateTime.UtcNow.Ticks, scene = scene, p = new[] { 0f, 0f, 0f }, q = new[] { 0f, 0f, 0f, 1f }, action = "fishing", bones = new PresenceBone[0], known = new PresenceKnown[0] }), Program.Str(u, "token"));
                await Api.Request("/launcher/api/peer-net?after=0&active=0", "PUT", Program.Json.Serialize(new { sharing = true, at = DateTime.UtcNow.Ticks }), Program.Str(s, "token"), null, false);
                await Task.Delay(300);
            }
        });
        // Both clients use T's token: run works in dir, and late in the directory with the bad
        // cursor.
        Task run = new PeerNetClient(game, Program.Str(t, "token")).Run(), late = new PeerNetClient(behind, Program.Str(t, "token")).Run();
        try {
            Assert.True(SpinWait.SpinUntil(() => file("targets").Contains(uidS + " " + rod + " " + guid), 10000), "target not listed");
            // A cursor ahead of the server's is refused and kept.
            string error = Path.Combine(behind.PresenceDirectory, "peer-net-error.txt");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(error) && File.ReadAllText(error) == "抄鱼状态游标无效", 10000));
            Assert.Equal("999999999", File.ReadAllText(Path.Combine(behind.PresenceDirectory, "peer-net-cursor.txt")));
            // A 5xx leaves the request pending; it is sent again and succeeds.
            StandInClient.Operator("peer-net-fault", new { status = 503 });
            File.WriteAllText(Path.Combine(dir, "peer-net-request.txt"), "1 " + uidS + " " + rod + " " + guid);
            Assert.True(SpinWait.SpinUntil(() => file("error").Contains("503"), 10000), "no 503 error");
            // The 503 leaves no result, so the request stays pending and is sent again.
            Assert.Equal("", file("result"));
            StandInClient.Operator("peer-net-fault", new { status = 0 });
            Assert.True(SpinWait.SpinUntil(() => file("result") == "1\n抄鱼成功，已进入你的鱼护。", 10000), "take not completed");
            Assert.Contains(guid, file("removed"));
            // A fish another player took first is gone: the take is final with the server's error.
            string other = Guid.NewGuid().ToString("N");
            StandInClient.Operator("fish", new { username = Program.Str(s, "username"), rod, guid = other, name = "草鱼", weight_g = 900 });
            // A third user takes the fish first, so T's request for it later finds it gone.
            Api.Request("/launcher/api/peer-net", "POST", Program.Json.Serialize(new { source = uidS, rod, guid = other }), Program.Str(StandInClient.Register("fu"), "token"), null, false).GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(dir, "peer-net-request.txt"), "2 " + uidS + " " + rod + " " + other);
            Assert.True(SpinWait.SpinUntil(() => file("result") == "2\n这条鱼已经不在了", 10000), "409 not final");
        } finally {
            // Cancels the loop and clears the fault before the games end, so later tests see a
            // normal server.
            stop.Cancel(); mod.Wait(10000);
            StandInClient.Operator("peer-net-fault", new { status = 0 });
            End(game, run); End(behind, late);
        }
    }
}
