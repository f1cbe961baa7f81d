/*
 * Checks launcher support code: the update record and the downloaded update, the cached-update
 * path, which URLs are routed to the configured host, confinement of repair paths to the game
 * folder, and command-line quoting; each test calls the static methods directly.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class SupportTests {
    [Fact]
    public void UpdateRecordAndDownloadAreCheckedFieldByField() {
        // The SHA-256 of the 8 UTF-8 bytes of "launcher" is used as both the record's hash and the
        // downloaded file's expected hash.
        string hash = Program.Hash(Encoding.UTF8.GetBytes("launcher"));
        Assert.Equal(115, Convert.ToInt32(Updater.Verify("{\"build\":115,\"size\":8,\"sha256\":\"" + hash + "\"}")["build"]));
        // The record is refused if build is missing, if size is 0 or if the hash is in uppercase.
        foreach (string bad in new[] { "{\"size\":8,\"sha256\":\"" + hash + "\"}", "{\"build\":115,\"size\":0,\"sha256\":\"" + hash + "\"}", "{\"build\":115,\"size\":8,\"sha256\":\"" + hash.ToUpperInvariant() + "\"}" })
            Assert.Throws<InvalidDataException>(() => Updater.Verify(bad));
        string file = Path.Combine(Program.Data, "update-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(file, "launcher");
        Updater.VerifyDownload(file, 8, hash);
        // Both a wrong size and a wrong hash are refused.
        Assert.Throws<InvalidDataException>(() => Updater.VerifyDownload(file, 9, hash));
        Assert.Throws<InvalidDataException>(() => Updater.VerifyDownload(file, 8, Program.Hash(new byte[1])));
        // A cached record of this build or older is ignored without an error.
        Program.Save(Path.Combine(Program.Data, "verified-update.json"), "{\"build\":114,\"size\":8,\"sha256\":\"" + hash + "\"}");
        // A cached record for build 114 is not applied, and no error file is written.
        Assert.False(UpdateInstaller.ApplyCachedBeforeUi());
        Assert.False(File.Exists(Path.Combine(Program.Data, "cached-update-error.txt")));
        // Deleting the record keeps it from affecting other tests that read Program.Data.
        File.Delete(Path.Combine(Program.Data, "verified-update.json"));
    }

    [Fact]
    public void OnlyTheLiveServerIsRoutedToTheConfiguredHost() {
        string host = EndpointSettings.Current.hosts[0];
        // Only the https form of this address on port 8445 is rewritten to the first configured
        // host.
        Assert.Equal("https://" + host + ":8445/launcher/api/login", EndpointRoutes.Resolve("https://203.0.113.5:8445/launcher/api/login", 8445).GetAwaiter().GetResult());
        // Another host, plain http or another port leaves the URL unchanged.
        foreach (string other in new[] { "https://example.com:8445/a", "http://203.0.113.5:8445/a", "https://203.0.113.5:9000/a" })
            Assert.Equal(other, EndpointRoutes.Resolve(other, 8445).GetAwaiter().GetResult());
    }

    [Fact]
    public void RepairPathsStayInsideTheGameFolder() {
        string root = Path.Combine(Program.Data, "safe-root");
        // Forward slashes become the platform's separators under root.
        Assert.Equal(Path.Combine(root, "rf4_x64_Data", "level0"), ClientRepair.Safe(root, "rf4_x64_Data/level0"));
        // Refused: an empty path, a rooted path, one that climbs out with "..", an empty segment,
        // a trailing slash and a drive-relative path.
        foreach (string bad in new[] { "", "/etc/passwd", "a/../../b", "a//b", "a/", "c:x" })
            Assert.Throws<InvalidDataException>(() => ClientRepair.Safe(root, bad));
    }

    [Fact]
    public void CommandLineArgumentsQuoteBackslashesAndQuotes() {
        // A trailing backslash is doubled so it cannot escape the closing quote.
        Assert.Equal("\"C:\\dir\\\\\"", Program.Quote("C:\\dir\\"));
        // Embedded quotes are escaped with a backslash.
        Assert.Equal("\"a \\\"b\\\" c\"", Program.Quote("a \"b\" c"));
        // A backslash that is not before a quote is left single.
        Assert.Equal("\"x\\y\"", Program.Quote("x\\y"));
    }
}
