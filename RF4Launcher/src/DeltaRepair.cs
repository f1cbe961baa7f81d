/*
 * Rebuilds a game file from the local older copy plus a downloaded binary patch, so the whole file
 * need not be downloaded. The embedded catalog lists patches keyed by path, base hash and target
 * hash. TryPrepare hashes the current file and picks the smallest matching patch. It then extracts
 * a bundled Python runtime and the patch package, both delivered as gzip-wrapped zips, runs a
 * worker script on a JSON job file, and rehashes the output. A missing base or an unmatched hash
 * returns false with a reason for a full-download fallback, while bad catalog data or a failed
 * rebuild throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Describes the downloadable runtime package: its hex SHA-256, used to fetch it, and its download
/// size, which TryPrepare caps at 64 MB.
/// </summary>
internal sealed class DeltaBlob
{
    public string downloadHash { get; set; }
    public long downloadSize { get; set; }
}

internal sealed class DeltaFile : DeltaBlobBase
{
}

/// <summary>
/// Fields of one patch entry. Select matches path, baseHash, targetHash and targetSize against the
/// wanted file, and Validate bounds the hashes and sizes.
/// </summary>
internal class DeltaBlobBase
{
    public string downloadHash { get; set; }
    public long downloadSize { get; set; }
    public string path { get; set; }
    public string baseHash { get; set; }
    public string targetHash { get; set; }
    public long targetSize { get; set; }
    /// <summary>
    /// Only range-checked here, by Validate, to between 1 byte and 8 GB.
    /// </summary>
    public long rawSize { get; set; }
}

/// <summary>
/// Root of the embedded catalog; Select rejects it unless format is 1 and both runtime and files
/// are present.
/// </summary>
internal sealed class DeltaCatalog
{
    public int format { get; set; }
    public DeltaBlob runtime { get; set; }
    public DeltaFile[] files { get; set; }
}

internal static class DeltaRepair
{
    /// <summary>
    /// Reads the manifest resource delta.catalog as text and deserializes it again on each call, so
    /// TryPrepare re-reads it once per file.
    /// </summary>
    internal static DeltaCatalog Catalog()
    {
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("delta.catalog"))
        using (var r = new StreamReader(s)) return Program.Json.Deserialize<DeltaCatalog>(r.ReadToEnd());
    }
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the text form of a SHA-256 digest; null is
    /// treated as empty and rejected, and uppercase hex also fails.
    /// </summary>
    private static bool IsDigest(string s) { return System.Text.RegularExpressions.Regex.IsMatch(s ?? "", "^[a-f0-9]{64}$"); }
    /// <summary>
    /// Chooses a patch that turns exactly this current file into exactly the wanted target: path,
    /// target hash, target size and the measured base hash must all match. Among several candidates
    /// the smallest download wins, so entries of 40 MB and 12 MB give the 12 MB one. No match
    /// yields null, which TryPrepare turns into a fallback rather than an error.
    /// </summary>
    internal static DeltaFile Select(DeltaCatalog c, RepairFile f, string currentHash)
    {
        // A wrong format or a missing section is a catalog fault, so it throws instead of
        // returning null.
        if (c.format != 1 || c.files == null || c.runtime == null) throw new InvalidDataException("差分清单格式无效");
        return c.files.Where(x => x.path == f.path && x.targetHash == f.sha256 && x.targetSize == f.size && x.baseHash == currentHash).OrderBy(x => x.downloadSize).FirstOrDefault();
    }
    /// <summary>
    /// Bounds a chosen entry before anything is fetched: all three hashes must be digests, the
    /// download 1 byte to 512 MB, the raw size 1 byte to 8 GB, and the target size positive.
    /// </summary>
    private static void Validate(DeltaFile d)
    {
        if (!IsDigest(d.baseHash) || !IsDigest(d.targetHash) || !IsDigest(d.downloadHash) || d.downloadSize <= 0 || d.downloadSize > 512L * 1024 * 1024
            || d.rawSize <= 0 || d.rawSize > 8L * 1024 * 1024 * 1024 || d.targetSize <= 0) throw new InvalidDataException("差分参数无效");
    }
    /// <summary>
    /// Fetches a gzip stream through ClientRepair.OpenResource, inflates it to dir/package.zip,
    /// then unpacks that zip into dir and deletes it. The caps keep a small download from expanding
    /// without bound: the inflated zip may not pass 1 GB, and neither may the declared total of its
    /// entries.
    /// </summary>
    private static void Extract(string hash, long size, string label, string dir, Action<string> status)
    {
        // A minimal RepairFile is built only to reuse the download call; the label goes in path
        // and the resource name is formed from the hash.
        var package = new RepairFile { path = label, downloadHash = hash, downloadSize = size, resource = "download:" + hash };
        Directory.CreateDirectory(dir);
        using (var raw = ClientRepair.OpenResource(package, status))
        using (var gzip = new GZipStream(raw, CompressionMode.Decompress)) {
            var zip = Path.Combine(dir, "package.zip");
            // Bytes are counted while copying, so an oversized stream stops at the first chunk
            // past 1 GB instead of filling the disk first.
            using (var o = File.Create(zip)) { var b = new byte[64 * 1024]; long n = 0; int r; while ((r = gzip.Read(b, 0, b.Length)) > 0) { n += r; if (n > 1024 * 1024 * 1024) throw new InvalidDataException("差分压缩包过大"); o.Write(b, 0, r); } }
            using (var stream = File.OpenRead(zip))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // names catches two entries that resolve to the same file, compared
                // case-insensitively as Windows paths are; total sums the declared lengths.
                long total = 0; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ZipArchiveEntry e in archive.Entries)
                {
                    // Maps the entry name under dir; RepairTests expects Safe to throw
                    // InvalidDataException for names that climb out of the root.
                    string target = ClientRepair.Safe(dir, e.FullName);
                    // An entry named package.zip would overwrite the zip being read, so it is
                    // refused. The running total is checked before each entry is written: entries
                    // of 700 MB and 400 MB reach 1100 MB on the second one, which throws before it
                    // is unpacked.
                    if (!names.Add(target) || e.FullName == "package.zip" || e.Length < 0 || (total += e.Length) > 1024L * 1024 * 1024) throw new InvalidDataException("差分解压内容无效");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Entry lengths come from the zip header, so the copy holds them both ways:
                    // more bytes than declared stops at once, and fewer throws after the loop.
                    using (var input = e.Open())
                    using (var output = File.Create(target)) { var b = new byte[64 * 1024]; long n = 0; int r; while ((r = input.Read(b, 0, b.Length)) > 0) { n += r; if (n > e.Length) throw new InvalidDataException("差分解压长度超出限制"); output.Write(b, 0, r); } if (n != e.Length) throw new InvalidDataException("差分解压长度不符"); }
                }
            }
            // Reached only when every entry unpacked; an exception leaves the zip and any partial
            // files in dir.
            File.Delete(zip);
        }
    }
    /// <summary>
    /// Writes the rebuilt file to target and returns true only after its size and hash match f.
    /// Returns false with a reason in fallback when the local base is absent or no patch fits its
    /// hash. Throws on bad catalog data, low disk space, a worker failure or a failed final check.
    /// The base file is only opened for reading here.
    /// </summary>
    internal static bool TryPrepare(string root, RepairFile f, string target, string stage, Action<string> status, out string fallback)
    {
        fallback = "";
        var catalog = Catalog();
        string basePath = ClientRepair.Safe(root, f.path), label = ClientRepair.ResourceName(f);
        if (!File.Exists(basePath)) { fallback = "本地文件缺失"; status("完整下载 · " + label + "：" + fallback); return false; }
        // The base stays open with FileShare.Read through the whole rebuild, so no other process
        // can write it between hashing and patching.
        using (var verifiedBase = new FileStream(basePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The hash is taken from the open handle, so it describes the content the patch will
            // be applied to.
            string actual = FileDigestCache.Digest(verifiedBase, basePath, true, false, s => status("校验补丁基础 · " + label + " · " + s));
            var d = Select(catalog, f, actual);
            if (d == null) { fallback = "旧资源损坏或没有匹配此版本的补丁"; status("完整下载 · " + label + "：" + fallback); return false; }
            Validate(d);
            // The runtime entry is checked before any download, with a 64 MB cap.
            if (!IsDigest(catalog.runtime.downloadHash) || catalog.runtime.downloadSize <= 0 || catalog.runtime.downloadSize > 64L * 1024 * 1024) throw new InvalidDataException("补丁运行组件无效");
            // delta-work sits in the parent of stage and persists across calls, which is what lets
            // the runtime be reused.
            string work = Path.Combine(Path.GetDirectoryName(stage), "delta-work"); Directory.CreateDirectory(work);
            // Space needed is the target size plus 512 MB of headroom, and checked arithmetic
            // throws on overflow instead of wrapping; a 2 GB target needs 2560 MB free on stage's
            // drive.
            long required = checked(f.size + 512L * 1024 * 1024);
            if (new DriveInfo(Path.GetPathRoot(stage)).AvailableFreeSpace < required) throw new IOException("应用差分补丁需要约 " + required / 1024 / 1024 + " MB 临时磁盘空间");
            string runtime = Path.Combine(work, "runtime");
            // The runtime is extracted only on first use and reused after that. It is unpacked
            // beside its place and moved in whole, so a failed first use leaves no runtime to
            // reuse. The worker scripts are rewritten from resources on every call.
            if (!Directory.Exists(runtime)) { string partial = runtime + ".partial"; if (Directory.Exists(partial)) Directory.Delete(partial, true); Extract(catalog.runtime.downloadHash, catalog.runtime.downloadSize, "差分更新组件（首次使用）", partial, status); Directory.Move(partial, runtime); }
            foreach (string resource in new[] { "delta_worker.py", "bundle_codec.py", "fast_delta.py" }) using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("delta.worker." + resource))
            using (var output = File.Create(Path.Combine(runtime, resource))) input.CopyTo(output);
            // Each patch unpacks into a folder named by its download hash, so different patches
            // never share files.
            var delta = Path.Combine(work, d.downloadHash); Extract(d.downloadHash, d.downloadSize, label + " · 差分补丁", delta, status);
            string job = Path.Combine(work, d.downloadHash + ".job.json");
            // The job file carries everything the worker is given: base file, output path, patch
            // folder, a scratch folder named from the hash, and verifyEach.
            Program.Save(job, Program.Json.Serialize(new { baseFile = basePath, output = target, package = delta, work = Path.Combine(work, d.downloadHash + "-work"), verifyEach = true }));
            // -B stops Python writing bytecode caches and -X utf8 enables its UTF-8 mode, which
            // matches the UTF-8 decoding of the redirected pipes.
            var start = new ProcessStartInfo(Path.Combine(runtime, "python.exe"), "-B -X utf8 " + Program.Quote(Path.Combine(runtime, "delta_worker.py")) + " " + Program.Quote(job)) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = runtime
            };
            status("应用差分 · " + label);
            using (var process = Process.Start(start))
            {
                long lastReport = DateTime.UtcNow.Ticks;
                string lastPhase = "准备合成";
                // Standard output is read on a pool thread; each line becomes the current phase
                // and refreshes lastReport, which the wait loop reads through Interlocked.
                var reader = Task.Run(() =>
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        lastPhase = line;
                        Interlocked.Exchange(ref lastReport, DateTime.UtcNow.Ticks);
                        status("应用差分 · " + label + " · " + line);
                    }
                });
                // Standard error drains at the same time, so neither pipe can fill up and stall
                // the child.
                var error = process.StandardError.ReadToEndAsync();
                var watch = Stopwatch.StartNew();
                // Polls once a second. After more than 15 s without output, the last phase is
                // repeated with a still-working suffix. Restarting the stopwatch every 15 s limits
                // that message to about once per 15 s rather than once per second.
                while (!process.WaitForExit(1000))
                {
                    if (watch.ElapsedMilliseconds > 15000 && DateTime.UtcNow.Ticks - Interlocked.Read(ref lastReport) > TimeSpan.FromSeconds(15).Ticks)
                        status("应用差分 · " + label + " · " + lastPhase + "（处理中）");
                    if (watch.ElapsedMilliseconds > 15000) watch.Restart();
                }
                // Both readers are awaited after exit, so all output and error text is in hand
                // before the exit code is judged.
                reader.GetAwaiter().GetResult(); string diagnostics = error.GetAwaiter().GetResult();
                // The exit code is shown as 8 hex digits, followed by the captured stderr.
                if (process.ExitCode != 0) throw new IOException("差分合成失败，原资源保留。退出码 " + process.ExitCode.ToString("X8") + " " + diagnostics);
            }
            // Success is not accepted without an independent final-file verification.
            if (!File.Exists(target) || new FileInfo(target).Length != f.size || FileDigestCache.Digest(target, true, true, s => status("校验完整新文件 · " + label + " · " + s)) != f.sha256) throw new InvalidDataException("差分合成完整性校验失败，原文件保留");
            status("差分校验通过 · " + label);
            return true;
        }
    }
}

/// <summary>
/// Runs with --delta-tests followed by an output directory that must already hold a game fixture
/// folder. Progress goes to delta-progress.log and the results to delta-tests.json.
/// </summary>
internal static class DeltaRepairTests
{
    private static void Check(bool value, string message) { if (!value) throw new Exception(message); }
    public static void Run(string[] args)
    {
        int index = Array.IndexOf(args, "--delta-tests");
        string output = Path.GetFullPath(args[index + 1]); Directory.CreateDirectory(output);
        string log = Path.Combine(output, "delta-progress.log");
        Action<string> status = x => File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + x + Environment.NewLine, Encoding.UTF8);
        // Points ClientRepair's download cache override at a folder inside the output directory.
        ClientRepair.DownloadCacheOverride = Path.Combine(output, "isolated-download-cache");
        var catalog = DeltaRepair.Catalog(); var manifest = ClientRepair.Manifest();
        // The three extra paths have no patch, so TryPrepare must fail for them and they are
        // fetched in full.
        var paths = catalog.files.Select(x => x.path).Concat(new[] { ".rf4characters/ultrazetton-v1/3-Belial.png", ".rf4characters/ultrazetton-v1/model-13.rfuc", ".rf4characters/ultrazetton-v1/model-3.rfuc" }).ToArray();
        var files = manifest.files.Where(f => paths.Contains(f.path)).ToList();
        // Distinct catalog paths are counted, so several patches for one path still expect a
        // single manifest entry, plus the 3 new assets.
        Check(files.Count == catalog.files.Select(x => x.path).Distinct().Count() + 3, "updated assets missing");
        foreach (var d in catalog.files)
        {
            var f = files.Single(x => x.path == d.path);
            // Each entry's own base must select a patch, while a made-up base hash or a made-up
            // target hash must select none.
            Check(DeltaRepair.Select(catalog, f, d.baseHash) != null, "base missing");
            Check(DeltaRepair.Select(catalog, f, new string('0', 64)) == null, "wrong base accepted");
            Check(DeltaRepair.Select(catalog, new RepairFile { path = f.path, sha256 = new string('0', 64), size = f.size }, d.baseHash) == null, "wrong target accepted");
        }
        string fixture = Path.Combine(output, "game"); Check(Directory.Exists(fixture), "fixture missing");
        // The callback fills the stage: every existing file must be rebuilt by patch, and only
        // paths under .rf4characters/ may fall back to a full download.
        ClientRepair.Apply(fixture, files, new string[0], stage =>
        {
            foreach (var f in files)
            {
                string target = ClientRepair.Safe(stage, f.path); Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (!DeltaRepair.TryPrepare(fixture, f, target, stage, status, out var reason))
                {
                    Check(f.path.StartsWith(".rf4characters/"), "existing resource fell back to full download: " + f.path);
                    using (var raw = ClientRepair.OpenResource(f, status, " · 新增资源")) using (var gzip = new GZipStream(raw, CompressionMode.Decompress)) using (var o = File.Create(target)) gzip.CopyTo(o);
                }
            }
        }, status);
        // After applying, every file must match, and a repeat mismatch scan must find nothing left
        // to download.
        Check(files.All(f => ClientRepair.Matches(fixture, f)), "final files mismatch");
        Check(ClientRepair.FindMismatches(fixture, new RepairManifest { files = files.ToArray() }, false, status).Count == 0, "repeat repair requests downloads");
        string fallbackRoot = Path.Combine(output, "fallback"); Directory.CreateDirectory(fallbackRoot);
        // Fallback cases use an empty root: first the base is missing, then it holds the text
        // "broken", whose hash fits no patch.
        var large = files.Single(f => f.path.EndsWith("/globalgamemanagers")); string t = ClientRepair.Safe(fallbackRoot, large.path);
        Directory.CreateDirectory(Path.GetDirectoryName(t));
        Check(!DeltaRepair.TryPrepare(fallbackRoot, large, t + ".new", fallbackRoot, status, out var missing) && missing.Contains("缺失"), "missing fallback reason");
        File.WriteAllText(t, "broken");
        Check(!DeltaRepair.TryPrepare(fallbackRoot, large, t + ".new", fallbackRoot, status, out var corrupt) && corrupt.Contains("损坏"), "corrupt fallback reason");
        // The failed attempts must leave the broken base untouched.
        Check(File.ReadAllText(t) == "broken", "fallback modified baseline");
        // The full package is then fetched directly and its hash compared with the manifest.
        using (var raw = ClientRepair.OpenResource(large, status, " · 完整包（损坏回退测试）")) using (var gzip = new GZipStream(raw, CompressionMode.Decompress)) using (var o = File.Create(t + ".new")) gzip.CopyTo(o);
        Check(ClientRepair.Hash(t + ".new", true) == large.sha256, "full fallback hash mismatch");
        // The flags are constants; reaching this line means every Check above passed.
        File.WriteAllText(Path.Combine(output, "delta-tests.json"), Program.Json.Serialize(new { isolated = true, selection = true, rebuild = true, deltaFiles = catalog.files.Length, newResources = 3, fallbackTriggered = false, idempotent = true, fallbackBaseline = true, fallbackComplete = true, progress = log }));
    }
}
