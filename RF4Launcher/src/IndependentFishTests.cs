/*
 * Self-checks the client repair path for one bundled fish asset and throws on any failed
 * expectation. It requires that no manifest entry ends in Data/fishes, then narrows the manifest
 * to that bundle. Against an empty fixture folder it expects exactly one mismatch and applies it
 * by gunzipping the resource into the staged path. It then requires the file to match and a rescan
 * to find nothing, and only then writes result.json.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

internal static class IndependentFishTests {
    internal static void Run(string[] args) {
        // The root is the argument after the flag; if the flag is absent, IndexOf gives -1 and
        // args[0] is used.
        string root = Path.GetFullPath(args[Array.IndexOf(args, "--independent-fish-tests") + 1]);
        Directory.CreateDirectory(root);
        RepairManifest server = ClientRepair.Manifest();
        if (server.files.Any(f => f.path.Replace('\\', '/').EndsWith("Data/fishes",
            StringComparison.OrdinalIgnoreCase))) throw new Exception("native fish managed again");
        RepairFile asset = server.files.Single(f => f.path == ".rf4fish/mermaid-v1.bundle");
        RepairManifest limited = new RepairManifest { files = new[] { asset } };
        string fixture = Path.Combine(root, "fixture"); Directory.CreateDirectory(fixture);
        // Redirects ClientRepair's static download cache into a folder under the test root.
        ClientRepair.DownloadCacheOverride = Path.Combine(root, "download-cache");
        Action<string> log = s => File.AppendAllText(Path.Combine(root, "progress.log"), s + Environment.NewLine);
        var mismatches = ClientRepair.FindMismatches(fixture, limited, false, log);
        if (mismatches.Count != 1) throw new Exception("new asset not requested");
        ClientRepair.Apply(fixture, mismatches, new string[0], stage => {
            string target = ClientRepair.Safe(stage, asset.path); Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var source = ClientRepair.OpenResource(asset, log))
            using (var gzip = new GZipStream(source, CompressionMode.Decompress))
            using (var output = File.Create(target)) gzip.CopyTo(output);
        }, log);
        // The second scan shows that an applied file is not requested again.
        if (!ClientRepair.Matches(fixture, asset) || ClientRepair.FindMismatches(fixture, limited, false, log).Count != 0)
            throw new Exception("repeat downloads or wrong hash");
        File.WriteAllText(Path.Combine(root, "result.json"),
            Program.Json.Serialize(new { ok = true, asset = asset.path, size = asset.downloadSize, repeated = false, verified = true }));
    }
}
