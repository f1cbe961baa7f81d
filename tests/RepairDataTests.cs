/*
 * Drives the launcher's client repair end to end against generated assets in the folder named by
 * RF4_TEST_OUT. It covers a full repair of an empty and then damaged game folder, the delta patch
 * and its fallback on a bad base, rollback of an interrupted apply by Recover, the self-test
 * runners, and the progress a resumable download saves. Each test works in its own GUID-suffixed
 * folder under Program.Data. ClientRepair.DownloadCacheOverride is static, and tests set it before
 * each repair that may download. Downloads serves a seeded 16 MiB blob over loopback, and the
 * FirstSent and Stalled events pace its /stall reply against the test that reads the partial file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The repair data (res/repair.manifest, res/delta.catalog, the delta worker, repair.7zr) with the
/// launcher's repair, against the assets that stubs/assets/make_assets.py puts in $RF4_TEST_OUT.
/// </summary>
public class RepairDataTests {
    /// <summary>
    /// Read once when the type loads; if the variable is unset this is null, and Path.Combine in
    /// the first test that uses it throws.
    /// </summary>
    static readonly string Out = Environment.GetEnvironmentVariable("RF4_TEST_OUT");
    /// <summary>
    /// CallerFilePath supplies this source file's compile-time path; two GetDirectoryName calls
    /// strip the file name and then the tests folder, so /src/repo/tests/RepairDataTests.cs gives
    /// /src/repo.
    /// </summary>
    static string Repo([CallerFilePath] string file = "") { return Path.GetDirectoryName(Path.GetDirectoryName(file)); }
    /// <summary>
    /// The GUID suffix gives every call a new empty folder, so repeated runs never see each other's
    /// leftovers; Folder does not remove it afterwards.
    /// </summary>
    static string Folder(string name) { string path = Path.Combine(Program.Data, "repair-data-tests", name + "-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
    /// <summary>
    /// Single throws if the manifest has no entry, or more than one, for the path, so a changed
    /// manifest fails the test here.
    /// </summary>
    static RepairFile Entry(string path) { return ClientRepair.Manifest().files.Single(f => f.path == path); }
    /// <summary>The previous build of globalgamemanagers: the base of the catalog's patch.</summary>
    static void PutBase(string root) {
        // File.Copy does not create directories, so the data folder is made first.
        string target = Path.Combine(root, "rf4_x64_Data", "globalgamemanagers"); Directory.CreateDirectory(Path.GetDirectoryName(target));
        // The overwrite flag replaces whatever repaired copy is already there with the previous
        // build.
        File.Copy(Path.Combine(Repo(), "stubs", "assets", "base", "rf4_x64_Data", "globalgamemanagers"), target, true);
    }

    [Fact]
    public void RepairRestoresCorruptAndMissingFilesAndMovesForeignToBackup() {
        // The game root is the exe's folder; the archive is the installer that Ensure may unpack
        // files from.
        string root = Folder("game"), exe = Path.Combine(root, "rf4_x64.exe"), archive = Path.Combine(Out, "Update", "rf4_25034_win64.7z");
        File.WriteAllText(exe, "game");
        // The lock keeps List.Add consistent if Ensure reports status from more than one thread.
        var status = new List<string>(); Action<string> add = s => { lock (status) status.Add(s); };
        // An empty folder is filled from embedded resources, downloads and the installer archive.
        ClientRepair.DownloadCacheOverride = Folder("cache");
        ClientRepair.Ensure(exe, add, archive, true);
        // An empty mismatch list means every manifest file in root now matches.
        Assert.Empty(ClientRepair.FindMismatches(root, ClientRepair.Manifest(), true, s => { }));
        Assert.True(ClientRepair.AssemblyAlreadyChecked(exe));

        // Restoring the previous build forces the second Ensure to rebuild globalgamemanagers
        // through the delta patch, which the status checked below confirms.
        PutBase(root);
        // A missing bundle has to be downloaded again.
        File.Delete(Path.Combine(root, ".rf4fish", "mermaid-v1.bundle"));
        // A file that is not in the manifest has to be moved aside.
        File.WriteAllText(Path.Combine(root, "dxgi.dll"), "foreign hook");
        // A fresh cache folder makes the bundle really download instead of coming from the first
        // run's cache.
        ClientRepair.DownloadCacheOverride = Folder("cache"); status.Clear();
        ClientRepair.Ensure(exe, add, archive, true);
        Assert.Contains("差分校验通过 · 游戏资源索引包", status);
        Assert.Contains(status, s => s.StartsWith("下载七彩美人鱼独立模型"));
        // Two replaced files (globalgamemanagers and the bundle) and one removed item (dxgi.dll)
        // give the counts in this final status.
        Assert.Equal("修复完成：替换 2 个文件，移除 1 项旧补丁", status.Last());
        Assert.Empty(ClientRepair.FindMismatches(root, ClientRepair.Manifest(), true, s => { }));
        // last-repair.json in Program.Data records where this repair put its backup.
        string backup = Program.Str(Program.Object(File.ReadAllText(Path.Combine(Program.Data, "last-repair.json"))), "backup");
        Assert.False(File.Exists(Path.Combine(root, "dxgi.dll")));
        Assert.Equal("foreign hook", File.ReadAllText(Path.Combine(backup, "dxgi.dll")));

        status.Clear();
        // A third run with nothing changed ends on the full-check message, and no status mentions
        // a download.
        ClientRepair.Ensure(exe, add, archive, true);
        Assert.Equal("完整检查通过", status.Last());
        Assert.DoesNotContain(status, s => s.Contains("下载"));
    }

    [Fact]
    public void DeltaPatchRebuildsTheFileAndADamagedBaseFallsBack() {
        // The delta worker's job files appear under tx/delta-work, which the worker check below
        // reads.
        string root = Folder("delta"), stage = Path.Combine(root, "tx", "stage"), work = Path.Combine(root, "tx", "delta-work"), reason;
        // Safe maps the manifest's relative path under a root: target is the staged output, and
        // base_ is the game's current file that the patch is applied to.
        RepairFile file = Entry("rf4_x64_Data/globalgamemanagers"); string target = ClientRepair.Safe(stage, file.path), base_ = ClientRepair.Safe(root, file.path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)); PutBase(root);
        // A first use whose runtime download fails (its cache folder is a file) leaves no runtime
        // to reuse, so the next use unpacks it again.
        ClientRepair.DownloadCacheOverride = Path.Combine(root, "cache-file"); File.WriteAllText(ClientRepair.DownloadCacheOverride, "");
        // The cache path is a plain file, so preparing the runtime fails with an IOException.
        Assert.ThrowsAny<IOException>(() => DeltaRepair.TryPrepare(root, file, target, stage, s => { }, out reason));
        ClientRepair.DownloadCacheOverride = Folder("cache");
        // With a real cache folder the runtime is unpacked again and the patch rebuilds the file
        // into the stage, which Matches then checks against the manifest.
        Assert.True(DeltaRepair.TryPrepare(root, file, target, stage, s => { }, out reason));
        Assert.True(ClientRepair.Matches(stage, file));

        // Overwriting the base gives the patch input it was not made from.
        File.WriteAllText(base_, "damaged");
        // Writing to target + ".new" keeps the good staged file apart; TryPrepare returns false,
        // and the reason names the damaged base.
        Assert.False(DeltaRepair.TryPrepare(root, file, target + ".new", stage, s => { }, out reason));
        Assert.Contains("损坏", reason);
        // The fallback leaves the damaged base untouched.
        Assert.Equal("damaged", File.ReadAllText(base_));
        // The worker itself refuses a base that the patch was not made from, and writes nothing.
        string job = Directory.GetFiles(work, "*.job.json").Single(), runtime = Path.Combine(work, "runtime");
        // Pointing the job at a fresh output path means the absence of that file afterwards proves
        // the worker wrote nothing.
        var values = Program.Object(File.ReadAllText(job)); values["output"] = target + ".worker"; File.WriteAllText(job, Program.Json.Serialize(values));
        // The job is run with the runtime's own python.exe; -B stops .pyc files being written, and
        // -X utf8 turns on UTF-8 mode, so the error text reads back intact.
        using (var p = Process.Start(new ProcessStartInfo(Path.Combine(runtime, "python.exe"), "-B -X utf8 " + Program.Quote(Path.Combine(runtime, "delta_worker.py")) + " " + Program.Quote(job)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })) {
            // Reading stderr to the end before WaitForExit keeps a full pipe from blocking the
            // worker.
            string error = p.StandardError.ReadToEnd(); p.WaitForExit();
            Assert.NotEqual(0, p.ExitCode);
            Assert.Contains("基础文件与补丁不符", error);
        }
        Assert.False(File.Exists(target + ".worker"));
    }

    [Fact]
    public void InterruptedRepairIsRolledBackByRecover() {
        string root = Folder("interrupted"), crashed = Folder("crashed");
        // level0 exists with corrupt contents and level1 does not exist, so rollback has to
        // restore one file and delete the other.
        var files = new List<RepairFile> { Entry("rf4_x64_Data/level0"), Entry("rf4_x64_Data/level1") };
        Directory.CreateDirectory(Path.Combine(root, "rf4_x64_Data")); File.WriteAllText(Path.Combine(root, "rf4_x64_Data", "level0"), "corrupt");
        // A copy of the folder after both moves is what a crash at that moment leaves: the journal
        // still says "applying".
        ClientRepair.Apply(root, files, new string[0], stage => {
            // The stage callback fills the stage by decompressing each file's gzip resource to its
            // relative path.
            foreach (var f in files) {
                string target = ClientRepair.Safe(stage, f.path); Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var input = new GZipStream(ClientRepair.OpenResource(f, s => { }), CompressionMode.Decompress)) using (var output = File.Create(target)) input.CopyTo(output);
            }
        }, s => { }, moved => {
            // When the second move is reported, the whole root tree is copied with relative paths
            // kept, e.g. root/rf4_x64_Data/level0 to crashed/rf4_x64_Data/level0, freezing the
            // folder mid-apply.
            if (moved == 2) foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) { string t = crashed + f.Substring(root.Length); Directory.CreateDirectory(Path.GetDirectoryName(t)); File.Copy(f, t); }
        });
        // Recover runs on the frozen copy, not on root, which Apply finished normally.
        ClientRepair.Recover(crashed, s => { });
        // level0 gets its pre-repair contents back.
        Assert.Equal("corrupt", File.ReadAllText(Path.Combine(crashed, "rf4_x64_Data", "level0")));
        // level1 did not exist before the repair, so rollback removes it.
        Assert.False(File.Exists(Path.Combine(crashed, "rf4_x64_Data", "level1")));
        // Single also asserts that exactly one journal exists under the repair folder.
        string journal = Directory.GetFiles(Path.Combine(crashed, ".rf4friends-repair"), "journal.json", SearchOption.AllDirectories).Single();
        Assert.Equal("rolled-back", Program.Json.Deserialize<RepairJournal>(File.ReadAllText(journal)).state);
    }

    [Theory]
    [InlineData("--crash-repair-tests")]
    [InlineData("--independent-fish-tests")]
    [InlineData("--performance-tests")]
    [InlineData("--delta-tests")]
    public void FirstCommitSelfTestPasses(string flag) {
        // The folder is named after the flag without dashes, and each runner gets the flag and
        // folder as its arguments.
        string dir = Folder(flag.Trim('-')); string[] args = { flag, dir };
        if (flag == "--crash-repair-tests") CrashRepairTests.Run();
        if (flag == "--independent-fish-tests") IndependentFishTests.Run(args);
        // The performance runner is given the local server's base URL without its trailing slash;
        // disposing the listener at the end of the using block stops the server.
        if (flag == "--performance-tests") using (var server = Downloads(dir)) PerformanceTests.Run(new[] { flag, dir, server.Prefixes.Single().TrimEnd('/') });
        // The delta runner needs the previous build at dir/game before it starts.
        if (flag == "--delta-tests") { PutBase(Path.Combine(dir, "game")); DeltaRepairTests.Run(args); }
    }

    [Fact]
    public void SavedDownloadProgressCountsOnlyBytesAlreadyInThePartFile() {
        // meta is the JSON progress file kept next to destination + ".part".
        string dir = Folder("stalled"), destination = Path.Combine(dir, "asset"), meta = destination + ".part.json";
        using (var server = Downloads(dir)) {
            var fixture = Program.Object(File.ReadAllText(Path.Combine(dir, "fixture.json")));
            // Fetch runs in the background against /stall, with the fixture's size and hash as the
            // expected result.
            var fetch = Task.Run(() => ResumableDownload.Fetch(server.Prefixes.Single() + "stall", destination, Convert.ToInt64(fixture["size"]), Program.Str(fixture, "hash"), "asset", s => { }));
            // The other three ranges end and save progress while the first holds its first bytes.
            ResumableDownload.State saved = null; var clock = Stopwatch.StartNew();
            // Ranges 1 to 3 are 4 MiB each, so their saved Done values reach 12 MiB (12,582,912
            // bytes) only once all three have ended while range 0 is still held.
            while (saved == null || saved.Done.Skip(1).Sum() < (12 << 20)) {
                // The wait is capped at 15 s.
                Assert.True(clock.ElapsedMilliseconds < 15000, "no progress saved");
                // IOException also covers FileNotFoundException, so a meta file that is missing or
                // locked mid-write is simply retried.
                try { saved = Program.Json.Deserialize<ResumableDownload.State>(File.ReadAllText(meta)); } catch (IOException) { }
                System.Threading.Thread.Sleep(20);
            }
            // Done[0] is how many bytes range 0 claims to have written.
            byte[] written = new byte[saved.Done[0]];
            // FileShare.ReadWrite lets the test read while Fetch still has the part file open for
            // writing.
            using (var part = new FileStream(destination + ".part", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) part.Read(written, 0, written.Length);
            // Setting Stalled lets range 0 send its remainder, and Wait lets the download finish
            // and pass its hash check.
            Stalled.Set(); fetch.Wait();
            Assert.True(written.Length > 0);
            // The bytes already in the part file equal the start of the finished file, so saved
            // progress never counted bytes that were not written.
            Assert.Equal(File.ReadAllBytes(destination).Take(written.Length), written);
        }
    }

    /// <summary>
    /// FirstSent is set once range 0's first 4 KiB is flushed, and Stalled is set by the test to
    /// release range 0; nothing here resets them, so once set they stay set.
    /// </summary>
    static readonly System.Threading.ManualResetEventSlim FirstSent = new System.Threading.ManualResetEventSlim(), Stalled = new System.Threading.ManualResetEventSlim();

    /// <summary>
    /// The local server that PerformanceTests' download checks ask for (fixture.json in dir): /asset
    /// with ranges; /asset?fail ends each reply halfway; /stall holds the first range after 4 KiB
    /// until Stalled is set, and sends the others after those 4 KiB; /ignore ignores ranges; /corrupt flips a
    /// byte; /wrong-range names other bytes; anything else is 404.
    /// </summary>
    static HttpListener Downloads(string dir) {
        // 16 MiB: the size at which a download is split into four ranges.
        byte[] data = new byte[16 << 20]; new Random(7).NextBytes(data);
        // Random seed 7 makes data identical on every call, so the fixture's hash and size always
        // describe what the server sends.
        File.WriteAllText(Path.Combine(dir, "fixture.json"), Program.Json.Serialize(new { hash = Program.Hash(data), size = data.Length }));
        // Binding port 0 lets the OS pick a free loopback port, which is read and released before
        // HttpListener takes it.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
        // The accept loop runs in the background until the listener stops.
        Task.Run(() => {
            while (listener.IsListening) {
                // GetContext throws once the listener is stopped or disposed, which ends the loop.
                HttpListenerContext c; try { c = listener.GetContext(); } catch (Exception) { return; }
                string path = c.Request.Url.AbsolutePath, range = c.Request.Headers["Range"];
                // Each /stall request gets its own task, so the loop can keep serving the other
                // three ranges while range 0 is held.
                if (path == "/stall") { var stalled = c; Task.Run(() => Stall(stalled, data)); continue; }
                if (!new[] { "/asset", "/ignore", "/corrupt", "/wrong-range" }.Contains(path)) { c.Response.StatusCode = 404; c.Response.Close(); continue; }
                long from = 0, to = data.Length - 1;
                // "bytes=100-199" loses its "bytes=" prefix and gives from 100 and to 199;
                // /wrong-range reports from + 1, and /ignore sends the whole blob with status 200.
                if (range != null && path != "/ignore") { var r = range.Substring(6).Split('-'); from = long.Parse(r[0]); to = long.Parse(r[1]); c.Response.StatusCode = 206; c.Response.AddHeader("Content-Range", "bytes " + (path == "/wrong-range" ? from + 1 : from) + "-" + to + "/" + data.Length); }
                // /corrupt flips the lowest bit of the first byte sent.
                byte[] body = new byte[to - from + 1]; Array.Copy(data, from, body, 0, body.Length); if (path == "/corrupt") body[0] ^= 1;
                c.Response.ContentLength64 = body.Length;
                try {
                    // ?fail writes half the body (at least one byte) and aborts, so the client
                    // gets fewer bytes than ContentLength64 announced, e.g. 8 MiB of a 16 MiB
                    // reply.
                    if (c.Request.Url.Query == "?fail") { c.Response.OutputStream.Write(body, 0, Math.Max(1, body.Length / 2)); c.Response.OutputStream.Flush(); c.Response.Abort(); }
                    else { c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close(); }
                } catch (Exception) { }
            }
        });
        return listener;
    }
    static void Stall(HttpListenerContext c, byte[] data) {
        // Range bounds fit in int because the blob is 16 MiB.
        var r = c.Request.Headers["Range"].Substring(6).Split('-'); int from = int.Parse(r[0]), to = int.Parse(r[1]);
        c.Response.StatusCode = 206; c.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length); c.Response.ContentLength64 = to - from + 1;
        // Only the range starting at 0 sends an early 4096 bytes.
        int first = from == 0 ? 4096 : 0;
        try {
            // Range 0 flushes its first 4 KiB so the client can store them, signals FirstSent and
            // blocks; the other ranges wait for that signal plus 300 ms, so they end only after
            // range 0 has bytes on disk.
            if (from == 0) { c.Response.OutputStream.Write(data, 0, first); c.Response.OutputStream.Flush(); FirstSent.Set(); Stalled.Wait(); }
            else { FirstSent.Wait(); System.Threading.Thread.Sleep(300); }
            // The remainder starts after the early bytes: for range 0 that is from 4096, with to +
            // 1 - 4096 bytes.
            c.Response.OutputStream.Write(data, from + first, to - from + 1 - first); c.Response.Close();
        } catch (Exception) { }
    }
}
