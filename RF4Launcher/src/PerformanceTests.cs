/*
 * Runs self-checks of the digest cache, staged-file reuse and resumable downloads in a scratch
 * directory, throwing on the first failed expectation. results.json is written only when every
 * check passes. The cache is pointed at a file inside the scratch directory and Reset between
 * steps, so BytesHashed shows exactly how many bytes each step read. The download checks run only
 * when a loopback URL argument is present, and a timing pass over a real install runs only with
 * --measure-root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal static class PerformanceTests
{
    /// <summary>
    /// Throws with message when the condition fails, which ends Run before results.json is written.
    /// </summary>
    static void Check(bool value, string message)
    {
        if (!value)
            throw new Exception(message);
    }

    /// <summary>
    /// Expects the scratch directory to follow --performance-tests directly in args.
    /// </summary>
    public static void Run(string[] args)
    {
        int i = Array.IndexOf(args, "--performance-tests");
        string root = Path.GetFullPath(args[i + 1]);
        Directory.CreateDirectory(root);
        FileDigestCache.CachePathOverride = Path.Combine(root, "digests.bin");
        // Drops any table loaded from the normal location, so every count below starts at zero.
        FileDigestCache.Reset();
        List<string> messages = new List<string>();
        string file = Path.Combine(root, "digest.dat");
        File.WriteAllText(file, "aaaa", new UTF8Encoding(false));
        string first = FileDigestCache.Digest(file, true, force:false);
        // Four bytes are written without a BOM, so a fresh hash reads exactly 4.
        Check(FileDigestCache.BytesHashed == 4, "initial hash missing");
        FileDigestCache.Flush();
        FileDigestCache.Reset();
        // After Flush and Reset the table must come back from the file, so a matching digest must
        // cost 0 bytes.
        Check(FileDigestCache.Digest(file, true, force:false) == first
            && FileDigestCache.BytesHashed == 0, "persistent cache not used");
        messages.Add("persistent cache avoids rereading unchanged files");
        DateTime time = File.GetLastWriteTimeUtc(file);
        // Waits briefly so the rewrite lands at a later time than the first write before the write
        // time is set back.
        System.Threading.Thread.Sleep(25);
        File.WriteAllText(file, "bbbb", new UTF8Encoding(false));
        File.SetLastWriteTimeUtc(file, time);
        // Same length and same write time, so only the change time in the stamp differs.
        // BytesHashed, 0 since the last Reset, must become 4.
        Check(FileDigestCache.Digest(file, true, force:false) != first
            && FileDigestCache.BytesHashed == 4,
            "same-size edit with restored mtime escaped detection");
        messages.Add("same size and restored timestamp still detected through NTFS change time");
        long before = FileDigestCache.BytesHashed;
        FileDigestCache.Digest(file, true, force:true);
        // force skips the lookup even though the entry just stored is valid, so another 4 bytes
        // are read.
        Check(FileDigestCache.BytesHashed == before + 4, "full verification bypassed");
        messages.Add("explicit full check bypasses cache");
        string replacement = file + ".new";
        File.WriteAllText(replacement, "cccc", new UTF8Encoding(false));
        File.SetLastWriteTimeUtc(replacement, time);
        // Replace swaps in a different file with the same size and write time, which changes the
        // file index in the stamp.
        File.Replace(replacement, file, null);
        Check(FileDigestCache.Digest(file, true, force:false)
            == Program.Hash(Encoding.UTF8.GetBytes("cccc")), "replacement not detected");
        messages.Add("replacement file identity invalidates cache");
        // Plain text stands where encrypted data is expected. After Reset, Load must reject it and
        // the file must be hashed from zero, giving 4.
        File.WriteAllText(FileDigestCache.CachePathOverride, "broken cache");
        FileDigestCache.Reset();
        Check(FileDigestCache.Digest(file, true, force:false)
            == Program.Hash(Encoding.UTF8.GetBytes("cccc"))
            && FileDigestCache.BytesHashed == 4, "bad cache trusted");
        messages.Add("corrupt protected cache triggers full hash");

        // Opening for reading with FileShare.Read must make a second open for writing fail with an
        // IOException.
        using (FileStream source = new FileStream(file, FileMode.Open,
            FileAccess.Read, FileShare.Read))
        {
            bool locked = false;
            try
            {
                using (new FileStream(file, FileMode.Open, FileAccess.Write))
                {
                }
            }
            catch (IOException)
            {
                locked = true;
            }
            Check(locked, "source lock allows write");
        }
        messages.Add("held base file cannot be changed by a writer");

        // Lays out a 5-byte staged asset and a journal in the preparing state. TryReusePrepared is
        // expected to accept them and write reuseOut with the same content.
        string reuseRoot = Path.Combine(root, "reuse");
        string reuseWork = Path.Combine(reuseRoot, ".rf4friends-repair", "previous");
        Directory.CreateDirectory(Path.Combine(reuseWork, "stage"));
        File.WriteAllText(Path.Combine(reuseWork, "stage", "asset"), "ready",
            new UTF8Encoding(false));
        Program.Save(Path.Combine(reuseWork, "journal.json"), Program.Json.Serialize(
            new RepairJournal { state = "preparing" }));
        RepairFile reuse = new RepairFile { path = "asset", size = 5,
            sha256 = Program.Hash(Encoding.UTF8.GetBytes("ready")) };
        string reuseOut = Path.Combine(reuseRoot, "next");
        Check(ClientRepair.TryReusePrepared(reuseRoot, reuse, reuseOut, s => { })
            && File.ReadAllText(reuseOut) == "ready",
            "verified staging output was not reused");
        messages.Add("interrupted update reuses completed staged resource without synthesizing again");
        // Same length but different bytes: reuse must now be refused and must leave no output
        // file.
        File.WriteAllText(Path.Combine(reuseWork, "stage", "asset"), "wrong",
            new UTF8Encoding(false));
        Check(!ClientRepair.TryReusePrepared(reuseRoot, reuse, reuseOut + ".bad",
            s => { }) && !File.Exists(reuseOut + ".bad"), "corrupt staged output reused");
        messages.Add("corrupt interrupted staging file is rejected");

        // The download checks need a local test server; the fixture file in root gives the
        // expected size and hash.
        string baseUrl = args.FirstOrDefault(a => a.StartsWith("http://127.0.0.1:"));
        if (baseUrl != null)
        {
            var fixture = Program.Object(File.ReadAllText(Path.Combine(root, "fixture.json")));
            string hash = Program.Str(fixture, "hash");
            long size = Convert.ToInt64(fixture["size"]);
            string download = Path.Combine(root, "download.bin");
            List<string> statuses = new List<string>();
            // Locked because statuses may be reported from several download ranges at once.
            Action<string> report = s => { lock (statuses) statuses.Add(s); };
            bool failed = false;
            // The failing path must end in an IOException that keeps the .part file and leaves no
            // destination.
            try { ResumableDownload.Fetch(baseUrl + "/asset?fail", download, size, hash, "测试资源", report); }
            catch (IOException) { failed = true; }
            Check(failed && File.Exists(download + ".part") && !File.Exists(download),
                "interrupted download progress not preserved");
            ResumableDownload.State state = Program.Json.Deserialize<ResumableDownload.State>(
                File.ReadAllText(download + ".part.json"));
            // The saved state must show some but not all of the bytes, proving that progress was
            // written before the failure.
            Check(state.Done.Sum() > 0 && state.Done.Sum() < size, "partial ranges not saved");
            ResumableDownload.Fetch(baseUrl + "/asset", download, size, hash, "测试资源", report);
            Check(ClientRepair.Hash(download, true) == hash, "resumed output mismatch");
            messages.Add("four-range download survives connection failures and resumes existing bytes");
            // The destination now holds the verified file, so this Fetch must return from its
            // early check.
            ResumableDownload.Fetch(baseUrl + "/must-not-request", download, size, hash, "测试资源", report);
            messages.Add("complete cached download performs no HTTP request");
            // A server that ignores Range answers with 200, so Fetch must fall back to the
            // sequential download and still produce the right hash.
            ResumableDownload.Fetch(baseUrl + "/ignore", Path.Combine(root, "ignore.bin"), size, hash, "测试资源", report);
            Check(ClientRepair.Hash(Path.Combine(root, "ignore.bin"), true) == hash, "no-range fallback failed");
            messages.Add("server without Range support uses verified ordinary download");
            string bad = Path.Combine(root, "bad.bin");
            File.WriteAllText(bad, "original");
            failed = false;
            // A corrupt body must end in InvalidDataException, and the existing file must keep its
            // content.
            try { ResumableDownload.Fetch(baseUrl + "/corrupt", bad, size, hash, "测试资源", report); }
            catch (InvalidDataException) { failed = true; }
            Check(failed && File.ReadAllText(bad) == "original", "corrupt response replaced original");
            messages.Add("corrupt downloaded bytes rejected; original preserved");
            failed = false;
            // A bad Content-Range reaches the caller as an IOException, because the range error
            // inside the parallel loop is wrapped on the way out.
            try { ResumableDownload.Fetch(baseUrl + "/wrong-range", Path.Combine(root, "wrong.bin"), size, hash, "测试资源", report); }
            catch (IOException) { failed = true; }
            Check(failed, "wrong Content-Range accepted");
            messages.Add("incorrect Content-Range rejected");
            File.WriteAllLines(Path.Combine(root, "progress.txt"), statuses, Encoding.UTF8);
        }

        // Times FindMismatches twice over an existing install, using a separate cache file. The
        // second pass follows a Reset, so it succeeds only when every digest comes from the
        // reloaded file and BytesHashed stays 0.
        int m = Array.IndexOf(args, "--measure-root");
        if (m >= 0)
        {
            string measured = args[m + 1];
            FileDigestCache.CachePathOverride = Path.Combine(root, "measurement-cache.bin");
            FileDigestCache.Reset();
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            List<RepairFile> firstMismatches = ClientRepair.FindMismatches(measured, ClientRepair.Manifest(), false, s => { });
            double firstSeconds = clock.Elapsed.TotalSeconds;
            long firstHashed = FileDigestCache.BytesHashed;
            FileDigestCache.Reset();
            clock.Restart();
            List<RepairFile> secondMismatches = ClientRepair.FindMismatches(measured, ClientRepair.Manifest(), false, s => { });
            double secondSeconds = clock.Elapsed.TotalSeconds;
            // Timings are saved before the final Check, so they are kept even when the check
            // throws.
            Program.Save(Path.Combine(root, "startup-timing.json"), Program.Json.Serialize(new
            {
                firstSeconds,
                firstHashed,
                secondSeconds,
                reloadedFromCache = FileDigestCache.BytesHashed,
                cacheHits = FileDigestCache.Hits,
                result = firstMismatches.Select(x => x.path).ToArray(),
                secondCount = secondMismatches.Count,
                success = firstMismatches.Count == 0 && secondMismatches.Count == 0
                    && FileDigestCache.BytesHashed == 0
            }));
            Check(firstMismatches.Count == 0 && secondMismatches.Count == 0
                && FileDigestCache.BytesHashed == 0,
                "real startup cache verification failed");
            messages.Add("real installed resources verified; repeated process cache load reads zero resource bytes");
        }
        // Reached only when every Check has passed.
        Program.Save(Path.Combine(root, "results.json"), Program.Json.Serialize(new { success = true, tests = messages }));
    }
}
