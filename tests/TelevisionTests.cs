/*
 * Exercises the shared television feature against the test server and a local worker folder. In
 * the main test a "sleep" process plays the game, while Mod writes poses and answers placement
 * requests through files in a temp folder and SharedTelevisionClient runs, polls and sends
 * commands; killing that process ends both loops. The private Request and Download methods are
 * called by reflection. Other tests cover requests repeated under one id, resuming a pending
 * download, importer errors, pose parsing, reply validation, the wire text and link rules.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class TelevisionTests {
    [Fact]
    public async Task PlaceUploadSelectPlayAndRemoveThroughTheWorkerClient() {
        var user = StandInClient.Register("tv");
        string token = Program.Str(user, "token"), dir = Folder();
        // The operator call gives the new account one television to place.
        StandInClient.Operator("tv-inventory", new { username = Program.Str(user, "username"), count = 1 });
        // The process's lifetime drives both Mod's loop and the client's run, and it is killed in
        // the finally block.
        var game = Process.Start("sleep", "600");
        var client = new SharedTelevisionClient(GameLaunch.AttachPeer(game, dir, Guid.NewGuid().ToString("N"), 0), token);
        var mod = Mod(dir, "level_001_lake", game);
        var run = client.Run();
        try {
            await Until(() => client.Latest != null);
            // Placing uses up the only inventory item, and the position 1, 2, 3 comes from Mod's
            // placement answer.
            await client.Send("place");
            Assert.Equal(0, client.Latest.inventory);
            Assert.Equal(new[] { 1f, 2f, 3f }, client.Latest.tvs.Single().p);
            // The MP4's mvhd says 7 seconds, which the upload reports back as duration.
            byte[] bytes = Mp4(7, 100000);
            File.WriteAllBytes(Path.Combine(dir, "clip.mp4"), bytes);
            var media = await client.Upload(Path.Combine(dir, "clip.mp4"), _ => { });
            // The media id is the lowercase hex SHA-256 of the file's bytes.
            Assert.Equal(Hash(bytes), media.id);
            Assert.Equal(7, media.duration);
            await client.Send("select", media.id);
            await client.Send("play");
            // Playing makes the client fetch the video into tv-cache under its id.
            await Until(() => File.Exists(Path.Combine(dir, "tv-cache", media.id + ".mp4")));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, "tv-cache", media.id + ".mp4")));
            // The second line of tv-state.txt is the TV row; fields 6, 8 and 9 are media id,
            // duration and playing flag, in the same order as the Wire check below.
            var row = File.ReadAllLines(Path.Combine(dir, "tv-state.txt"))[1].Split(' ');
            Assert.Equal(new[] { media.id, "7", "1" }, new[] { row[6], row[8], row[9] });

            // Another change lands between a poll and the next command: the command's revision is
            // stale and the 409 fails it.
            string seen = SharedTelevisionClient.Read(Path.Combine(dir, "tv-state.txt"));
            await Until(() => SharedTelevisionClient.Read(Path.Combine(dir, "tv-state.txt")) != seen);
            var own = client.Latest.tvs.Single();
            // This pause, sent with the current revision, bumps the server's revision while
            // client.Latest still holds the old one.
            await Api.Request("/launcher/api/television", "POST", Program.Json.Serialize(new TVRequest {
                scene = "level_001_lake", op = "pause", request_id = Guid.NewGuid().ToString("N"), id = own.id, revision = own.revision }), token, null, false);
            var stale = await Assert.ThrowsAsync<TVHttpException>(() => client.Send("seek", value: 1));
            Assert.Equal(409, stale.Code);

            // After the next poll brings the new revision, remove succeeds and the list is empty.
            await Until(() => client.Latest.tvs.Single().revision != own.revision);
            await client.Send("remove");
            Assert.Empty(client.Latest.tvs);
        } finally { game.Kill(); }
        // Both loops end because the game process has exited.
        await run; await mod;
        // Once the game ends, tv-state.txt is left empty.
        Assert.Equal("", File.ReadAllText(Path.Combine(dir, "tv-state.txt")));
    }

    [Fact]
    public void RepeatedRequestIsAppliedOnceAndPlacementFollowsInventoryAndMaps() {
        var user = StandInClient.Register("tv");
        var client = new SharedTelevisionClient(Folder(), Guid.NewGuid().ToString("N"), Program.Str(user, "token"), () => true);
        StandInClient.Operator("tv-inventory", new { username = Program.Str(user, "username"), count = 1 });
        var place = new TVRequest { scene = "level_012_north_sea", op = "place", request_id = Guid.NewGuid().ToString("N"), p = new[] { 1f, 0f, 2f }, yaw = 90 };
        // Two sends with the same request_id return the same TV and use only one inventory item.
        var first = Ask(client, place);
        var again = Ask(client, place);
        Assert.Equal(0, again.inventory);
        Assert.Equal(first.tvs.Single().id, again.tvs.Single().id);
        place.request_id = Guid.NewGuid().ToString("N");
        // A new request_id with no inventory left is refused with 409.
        Assert.Equal(409, Assert.Throws<TVHttpException>(() => Ask(client, place)).Code);
        // Restocking means the next refusal comes from the map, not from inventory.
        StandInClient.Operator("tv-inventory", new { username = Program.Str(user, "username"), count = 1 });
        place.scene = "level_ban";
        // The level_ban scene refuses placement with 403.
        Assert.Equal(403, Assert.Throws<TVHttpException>(() => Ask(client, place)).Code);
    }

    [Fact]
    public void DownloadResumesAPendingFileAndRefusesAWrongContentRange() {
        byte[] bytes = Mp4(3, 300000);
        // The operator call stores the video on the server and returns its id.
        string id = Program.Str(Program.Object(StandInClient.Operator("tv-media", new { name = "resume.mp4", data = Convert.ToBase64String(bytes) })), "id");
        string dir = Folder(), pending = Path.Combine(dir, "tv-cache", id + ".mp4.pending");
        var client = new SharedTelevisionClient(dir, Guid.NewGuid().ToString("N"), Program.Str(StandInClient.Register("tv"), "token"), () => true);
        var media = new TVMedia { id = id, bytes = bytes.Length, duration = 3 };
        // A pending file holding the first 1000 good bytes makes Download fetch only the rest and
        // then rename it to .mp4.
        File.WriteAllBytes(pending, bytes.Take(1000).ToArray());
        Download(client, media);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, "tv-cache", id + ".mp4")));
        Assert.False(File.Exists(pending));
        // Only the tail is fetched, so a damaged head fails the hash check.
        File.WriteAllBytes(pending, new byte[1000]);
        Assert.Equal("视频完整性校验失败", Assert.Throws<InvalidDataException>(() => Download(client, media)).Message);
        Assert.False(File.Exists(pending));
        File.WriteAllBytes(pending, bytes.Take(1000).ToArray());
        // One more expected byte than the server holds makes the requested range disagree with the
        // reply's Content-Range, so resuming is refused and the pending file is removed.
        media.bytes++;
        Assert.Equal("视频续传范围无效", Assert.Throws<InvalidDataException>(() => Download(client, media)).Message);
        Assert.False(File.Exists(pending));
    }

    [Fact]
    public async Task ImporterErrorsComeBackAsOneJsonLine() {
        // A folder that does not exist fails before any network use, with the invalid-parameters
        // message.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => TVLinkClient.Import("https://v.douyin.com/iAbCdEf/", "/nonexistent-tv-folder", 1048576, true));
        Assert.Equal("导入参数无效", e.Message);
        // The importer reads one JSON line on stdin and writes its error back as one JSON line.
        Assert.Contains("\"error\":\"Invalid JSON string\"", Importer("not json"));
        // A direct MP4 link on another host is refused with the links-only message.
        Assert.Contains("\"error\":\"仅支持抖音链接；其他平台链接和MP4直链均不可播放\"",
            Importer(Program.Json.Serialize(new { text = "https://example.com/a.mp4", directory = Folder(), max_bytes = 1000 })));
    }

    [Fact]
    public void PoseReplyAndWireRules() {
        ulong now = 100000;
        // Fields are tick, scene, position x y z, rotation quaternion x y z w and sync flag; (0,
        // 0.7071068, 0, 0.7071068) is a 90° turn about the vertical axis, which gives yaw 90.
        var pose = SharedTelevisionClient.ParsePose("99000 level_001_lake 1 2 3 0 0.7071068 0 0.7071068 1", now);
        Assert.Equal(90, pose.yaw, 3);
        Assert.True(pose.sync);
        // Rejected: a tick 2001 ms old (1000 ms is accepted), a tick in the future, the scene
        // "lake", a quaternion with w 2, and a coordinate of 200000.
        foreach (var raw in new[] { "97999 level_001_lake 1 2 3 0 0 0 1 1", "100001 level_001_lake 1 2 3 0 0 0 1 1",
            "99000 lake 1 2 3 0 0 0 1 1", "99000 level_001_lake 1 2 3 0 0 0 2 1", "99000 level_001_lake 1 2 200000 0 0 0 1 1" })
            Assert.Null(SharedTelevisionClient.ParsePose(raw, now));

        // A factory gives each spoiled case its own fresh reply.
        Func<TVReply> good = () => new TVReply { uid = 5, scene = "level_001_lake", library = new[] { new TVMedia { id = new string('a', 64), bytes = 10, duration = 4 } },
            config = new TVConfig { max_upload_mb = 50 }, tvs = new[] { new TVRow { id = new string('b', 32), owner = 5, scene = "level_001_lake", revision = 2,
                p = new[] { 1.5f, 0f, -2f }, yaw = 90, media = new string('a', 64), duration = 4, position = 1.25, playing = true, volume = 0.5f } } };
        SharedTelevisionClient.Validate(good(), "level_001_lake");
        // A valid reply for another scene is refused.
        Assert.Throws<InvalidDataException>(() => SharedTelevisionClient.Validate(good(), "level_012_north_sea"));
        // Spoils: an upload limit of 1025 MB, the same TV twice, position 5 past a duration of 4,
        // an uppercase media id and a library item of duration 0.
        foreach (Action<TVReply> spoil in new Action<TVReply>[] { r => r.config.max_upload_mb = 1025, r => r.tvs = new[] { r.tvs[0], r.tvs[0] },
            r => r.tvs[0].position = 5, r => r.tvs[0].media = "A".PadRight(64, 'a'), r => r.library[0].duration = 0 }) {
            var r = good(); spoil(r);
            Assert.Throws<InvalidDataException>(() => SharedTelevisionClient.Validate(r, "level_001_lake"));
        }
        var wire = good(); wire.tvs[0].media = null;
        // The header is followed by one row per TV (id, owner, position, yaw, media, position in
        // seconds, duration, playing, volume, revision); a null media is written as "-", and \r\n
        // is folded so the check does not depend on line endings.
        Assert.Equal("RF4TV1 7 123 level_001_lake 1 1\n" + new string('b', 32) + " 5 1.5 0 -2 90 - 1.25 4 1 0.5 2\n",
            SharedTelevisionClient.Wire(wire, 7, 123, true).Replace("\r\n", "\n"));
    }

    [Fact]
    public void LinkPolicyTakesOnlyDouyinVideos() {
        // The link is picked out of surrounding share text and its trailing punctuation.
        Assert.Equal("/video/1234567890123", TVLinkPolicy.DouyinShare("看看 https://www.douyin.com/video/1234567890123。 复制打开").AbsolutePath);
        // A video id can also come from the modal_id query.
        Assert.Equal("1234567890123", TVLinkPolicy.VideoID(new Uri("https://www.douyin.com/jingxuan?modal_id=1234567890123")));
        Assert.Null(TVLinkPolicy.VideoID(new Uri("https://www.douyin.com/user/123")));
        // Refused: empty text, the live subdomain, another host, plain http and a non-default
        // port.
        foreach (var text in new[] { "", "https://live.douyin.com/12345", "https://example.com/a.mp4", "http://v.douyin.com/x", "https://v.douyin.com:8443/x" })
            Assert.Throws<ArgumentException>(() => TVLinkPolicy.DouyinShare(text));
        Assert.True(TVLinkPolicy.DouyinMedia(new Uri("https://v3-dy.douyinvod.com/a.mp4")));
        Assert.Equal(new[] { true, false, false, false, false, true, false },
            new[] { "8.8.8.8", "10.1.2.3", "172.20.0.1", "100.64.0.1", "::ffff:192.168.1.1", "2001:db8::1", "fe80::1" }
                .Select(a => TVLinkPolicy.PublicAddress(System.Net.IPAddress.Parse(a))).ToArray());
    }

    static string Folder() {
        string dir = Path.Combine(Path.GetTempPath(), "rf4-tv-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>What the game's mod does: a fresh pose every 300 ms and placements 2 m ahead answered at once.</summary>
    static Task Mod(string dir, string scene, Process game) {
        return Task.Run(async () => {
            string answered = "";
            while (!game.HasExited) {
                // A pose with the current tick every 300 ms stays within the age that ParsePose
                // accepts.
                SharedTelevisionClient.Save(Path.Combine(dir, "tv-self.txt"), PeerMemory.GetTickCount64() + " " + scene + " 1 0 3 0 0 0 1 1");
                string request = SharedTelevisionClient.Read(Path.Combine(dir, "tv-placement-request.txt"));
                // Each new request text is answered once; answered remembers the last one.
                if (request != "" && request != answered) {
                    answered = request;
                    // The answer places the TV at 1, 2, 3 with yaw 45.
                    SharedTelevisionClient.Save(Path.Combine(dir, "tv-placement.txt"), PeerMemory.GetTickCount64() + " " + scene + " 1 2 3 45 1");
                }
                await Task.Delay(300);
            }
        });
    }

    static async Task Until(Func<bool> condition) {
        // The condition is polled up to 200 times, 50 ms apart, which is about 10 s.
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        // Checking once more makes a timeout fail the test.
        Assert.True(condition());
    }

    static TVReply Ask(SharedTelevisionClient client, TVRequest request) {
        // Request is private, so it is invoked by reflection and its Task<TVReply> is awaited
        // synchronously.
        return ((Task<TVReply>)typeof(SharedTelevisionClient).GetMethod("Request", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, new object[] { request })).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Download is private and takes the media and a set of strings; an empty set is passed.
    /// </summary>
    static void Download(SharedTelevisionClient client, TVMedia media) {
        ((Task)typeof(SharedTelevisionClient).GetMethod("Download", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(client, new object[] { media, new System.Collections.Generic.HashSet<string>() })).GetAwaiter().GetResult();
    }

    static string Importer(string request) {
        // The importer executable is expected next to the test assemblies.
        var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TVLinkImporter.exe")) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        using (var p = Process.Start(start)) {
            // Closing stdin gives the importer end of input after its one line.
            p.StandardInput.WriteLine(request); p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    /// <summary>A small MP4: ftyp, a moov with an mvhd of the given length in seconds, and filler.</summary>
    static byte[] Mp4(int seconds, int filler) {
        // Each box is a 4-byte big-endian size that counts its 8-byte header, then the 4-character
        // type, then the content.
        Func<string, byte[], byte[]> box = (type, content) => BigEndian(8 + content.Length).Concat(Encoding.ASCII.GetBytes(type)).Concat(content).ToArray();
        // Twelve zero bytes come first, then timescale 1000 and duration seconds × 1000; for 7
        // seconds that is 7000.
        byte[] mvhd = new byte[12].Concat(BigEndian(1000)).Concat(BigEndian(seconds * 1000)).ToArray();
        // Seeding with filler makes the same size always give the same bytes.
        var random = new byte[filler]; new Random(filler).NextBytes(random);
        return box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\0\0")).Concat(box("moov", box("mvhd", mvhd))).Concat(box("mdat", random)).ToArray();
    }
    /// <summary>
    /// On a little-endian host, reversing BitConverter's bytes gives big-endian, e.g. 1000 becomes
    /// 00 00 03 E8.
    /// </summary>
    static byte[] BigEndian(int n) { return BitConverter.GetBytes(n).Reverse().ToArray(); }
    /// <summary>
    /// The hash is lowercase hex with no dashes, the form the test compares against media.id.
    /// </summary>
    static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
}
