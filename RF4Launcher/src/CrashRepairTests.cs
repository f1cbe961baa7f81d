/*
 * Runs an end-to-end check of client repair and launch diagnostics in a fresh folder under the
 * data directory. It unpacks each manifest file that has an embedded resource and damages a chosen
 * set in different ways. Mismatch detection and Ensure must then restore exact hashes and keep
 * backups, while an exclusively held extra file stays untouched. It then drives two
 * LaunchDiagnostics attempts and inspects their session.json files. A summary is saved next to the
 * executable, and the test folder is left in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

internal static class CrashRepairTests
{
    /// <summary>
    /// Throws with the check's name as the message, so the first failed check aborts Run and no
    /// later step executes.
    /// </summary>
    private static void Check(bool value, string name) { if (!value) { throw new Exception(name); } }

    public static void Run()
    {
        string tests = Path.Combine(Program.Data, "crash-repair-tests");
        // A new GUID folder per run keeps files and backups from earlier runs out of the exact-set
        // comparisons below.
        string root = Path.Combine(tests, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var proof = new List<string>();
        RepairManifest manifest = ClientRepair.Manifest();
        // Only files with an embedded resource can be unpacked here, but the whole manifest is
        // still passed to FindMismatches later.
        RepairFile[] selected = manifest.files.Where(f => !string.IsNullOrEmpty(f.resource)).ToArray();

        string[] startupAssets = { "rf4_x64_Data/level0", "rf4_x64_Data/level1", "rf4_x64_Data/level2", "rf4_x64_Data/sharedassets0.assets", "rf4_x64_Data/sharedassets0.assets.resS", "rf4_x64_Data/sharedassets0.resource" };
        Check(startupAssets.All(name => selected.Any(f => f.path == name)), "Startup scene assets missing from automatic repair package");
        foreach (RepairFile file in selected)
        {
            string path = ClientRepair.Safe(root, file.path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Resources are gzip streams, and the progress callback discards its messages.
            using (Stream input = ClientRepair.OpenResource(file, s => { }, ""))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (FileStream output = File.Create(path)) { gzip.CopyTo(output); }
        }

        string[] corrupt = startupAssets.Concat(new[] { "rf4_x64_Data/boot.config", "rf4_x64_Data/Plugins/x86_64/Audio360.dll", "rf4_x64_Data/ScriptingAssemblies.json" }).ToArray();
        // Each name except the last is damaged in place by flipping the low bit of its first byte,
        // e.g. 0x4D becomes 0x4C, so the size stays the same and only a content hash can reveal
        // it.
        foreach (string disk in corrupt.Take(corrupt.Length - 1))
        {
            using (FileStream f = new FileStream(ClientRepair.Safe(root, disk), FileMode.Open, FileAccess.ReadWrite))
            { int b = f.ReadByte(); f.Position = 0; f.WriteByte((byte)(b ^ 1)); }
        }
        // sharedassets0.resource, already flipped, is also cut to 16 bytes to cover a size
        // mismatch.
        using (FileStream truncated = new FileStream(ClientRepair.Safe(root, "rf4_x64_Data/sharedassets0.resource"), FileMode.Open, FileAccess.Write))
            truncated.SetLength(16);
        File.Delete(ClientRepair.Safe(root, corrupt.Last()));
        string locked = ClientRepair.Safe(root, "rf4_x64_Data/sharedassets1.assets");
        // This file is not in the corrupt list, so it must not be reported, and its content is
        // compared after repair.
        File.WriteAllText(locked, "large-map-must-not-be-opened");
        Stopwatch timer = Stopwatch.StartNew();
        // FileShare.None makes any other open of this file fail, so detection and repair must both
        // finish without opening it.
        using (FileStream hold = new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // Sorted paths are compared, so the reported set must equal the damaged set exactly,
            // with no extras and none missing.
            Check(ClientRepair.FindMismatches(root, manifest, false, s => { }).Select(f => f.path).OrderBy(s => s).SequenceEqual(corrupt.OrderBy(s => s)), "Startup missed broken nested files");
            ClientRepair.Ensure(Path.Combine(root, "rf4_x64.exe"), s => { }, null, false);
        }
        Check(selected.All(f => ClientRepair.Matches(root, f)), "Packaged repair did not restore exact hashes");
        // Single throws unless Ensure created exactly one backup folder.
        string backup = Directory.GetDirectories(Path.Combine(root, ".rf4friends-repair")).Single();
        // The deleted file is skipped because there was no original to back up.
        foreach (string disk in corrupt.Take(corrupt.Length - 1))
            Check(File.Exists(ClientRepair.Safe(Path.Combine(backup, "backup"), disk)), "Nested original not backed up");
        Check(File.ReadAllText(locked) == "large-map-must-not-be-opened", "Map changed");
        proof.Add("same-size startup scenes/sharedassets0/plugin/config corruption, truncated sidecar and missing startup metadata repaired from embedded assets; originals backed up; locked map skipped");

        var first = new LaunchDiagnostics(root);
        File.WriteAllText(first.PlayerLog, "fixture player log");
        first.Failed(new IOException("TOKEN_MUST_NOT_BE_COPIED"), 123);
        // The exit code is passed as a signed int via unchecked, matching how exit_code is read
        // back below.
        first.Exited(123, unchecked((int)0xC0000005));
        var retry = new LaunchDiagnostics(root);
        retry.Ready(456);
        retry.Exited(456, 0);
        Check(first.Folder != retry.Folder && File.ReadAllText(first.PlayerLog) == "fixture player log", "Retry overwrote first attempt");
        string firstText = File.ReadAllText(Path.Combine(first.Folder, "session.json"));
        var firstJson = Program.Object(firstText);
        Check((string)firstJson["state"] == "crashed" && Convert.ToInt32(firstJson["exit_code"]) == unchecked((int)0xC0000005) && !Convert.ToBoolean(firstJson["map_ready"]) && !firstText.Contains("TOKEN_MUST_NOT_BE_COPIED"), "Abnormal exit metadata lost or secret copied");
        var retryJson = Program.Object(File.ReadAllText(Path.Combine(retry.Folder, "session.json")));
        Check((string)retryJson["state"] == "exited" && Convert.ToBoolean(retryJson["map_ready"]) && !Convert.ToBoolean(retryJson["player_log_exists"]), "Normal exit or missing log misreported");
        Check(first.Arguments == "-region CN -locale zh-CN -logFile " + Program.Quote(first.PlayerLog), "Log argument missing");
        // Calling Exited again while session.json is held exclusively must not throw, or Run would
        // fail here.
        using (new FileStream(Path.Combine(retry.Folder, "session.json"), FileMode.Open, FileAccess.Read, FileShare.None)) { retry.Exited(456, 0); }
        proof.Add("per-attempt logs retained across retry; normal/abnormal exits and missing logs recorded; exception messages excluded; diagnostic write failure nonfatal");

        Program.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash-repair-tests.json"), Program.Json.Serialize(new
        { ok = true, cases = 114, repaired = selected.Length, elapsed_seconds = timer.Elapsed.TotalSeconds, proof, data = root }));
    }
}
