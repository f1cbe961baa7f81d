/*
 * Exercises ClientRepair's download validation, transactional apply, crash recovery and path
 * checks against scratch folders under Program.Data, one folder per scenario. Each scenario
 * prepares files, calls Apply or Recover with a callback that writes the staged content, and
 * asserts the result on disk with Check, which throws at the first failure. One line per passed
 * scenario is collected and written, with the temporary root, to repair-test.json beside the
 * executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class RepairTests
{
    /// <summary>
    /// Win32 CreateHardLink gives one file a second name, so the test can see whether a repair
    /// writes through to it.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateHardLink(string name, string existing, IntPtr security);
    private static void Check(bool value, string message) { if (!value) throw new Exception(message); }
    /// <summary>
    /// Builds the expected entry for a text: size is the UTF-8 byte count and sha256 is
    /// Program.Hash of those bytes, so "good" gives size 4.
    /// </summary>
    private static RepairFile Item(string path, string text)
    {
        return new RepairFile { path = path, size = Encoding.UTF8.GetByteCount(text), sha256 = Program.Hash(Encoding.UTF8.GetBytes(text)) };
    }
    /// <summary>
    /// Writes without a byte-order mark so the bytes on disk match Item's size and hash; parent
    /// folders are created first.
    /// </summary>
    private static void Put(string root, string path, string text)
    {
        string file = ClientRepair.Safe(root, path); Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, text, new UTF8Encoding(false));
    }
    public static void Run()
    {
        // The manifest entry ending in /props must download more than 512 MB, so ValidateDownload
        // is seen accepting a package above that size.
        RepairFile large = ClientRepair.Manifest().files.Single(f => f.path.EndsWith("/props", StringComparison.Ordinal));
        Check(large.downloadSize > 512L * 1024 * 1024, "expected large American net asset package");
        ClientRepair.ValidateDownload(large);
        // Sizes 0, -1 and one byte over 8 GB must each be rejected with InvalidDataException.
        foreach (long size in new long[] { 0, -1, 8L * 1024 * 1024 * 1024 + 1 }) { bool rejected = false; try { ClientRepair.ValidateDownload(new RepairFile { downloadSize = size, downloadHash = large.downloadHash, resource = large.resource }); } catch (InvalidDataException) { rejected = true; }; Check(rejected, "invalid package size accepted"); }
        // A hash that is not a digest must be rejected as well.
        bool badHash = false; try { ClientRepair.ValidateDownload(new RepairFile { downloadSize = large.downloadSize, downloadHash = "bad", resource = large.resource }); } catch (InvalidDataException) { badHash = true; };
        Check(badHash, "invalid package hash accepted");
        var lines = new List<string>();
        // A fresh GUID folder keeps runs apart; it is left in place and its path is reported at
        // the end.
        var tests = Path.Combine(Program.Data, "repair-tests", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(tests);
        Action<string> status = _ => { };
        // core.dll holds wrong content, missing.dll is absent, and old-hook.dll is listed for
        // removal.
        var root = Path.Combine(tests, "replace"); Directory.CreateDirectory(root); Put(root, "core.dll", "old"); Put(root, "old-hook.dll", "foreign");
        var files = new List<RepairFile>{ Item("core.dll", "good"), Item("missing.dll", "new") };
        ClientRepair.Apply(root, files, new[] { "old-hook.dll" }, s => { Put(s, "core.dll", "good"); Put(s, "missing.dll", "new"); }, status);
        Check(files.All(f => ClientRepair.Matches(root, f)) && !File.Exists(Path.Combine(root, "old-hook.dll")), "repair replacement failed");
        // The single transaction folder under .rf4friends-repair must hold backups of both the
        // replaced file and the removed one.
        string transaction = Directory.GetDirectories(Path.Combine(root, ".rf4friends-repair")).Single();
        Check(File.ReadAllText(Path.Combine(transaction, "backup", "core.dll")) == "old" && File.ReadAllText(Path.Combine(transaction, "backup", "old-hook.dll")) == "foreign", "backup failed");
        lines.Add("missing/corrupt files replaced; foreign hook quarantined; originals backed up");

        root = Path.Combine(tests, "rollback"); Directory.CreateDirectory(root); Put(root, "core.dll", "old");
        bool failed = false;
        // The last argument is called with an index and throws at 2 to simulate failure partway
        // through; the old content must return and the new file must vanish.
        try { ClientRepair.Apply(root, files, new string[0], s => { Put(s, "core.dll", "good"); Put(s, "missing.dll", "new"); }, status, i => { if (i == 2) throw new IOException("simulated failure"); }); }
        catch (IOException) { failed = true; }
        Check(failed && File.ReadAllText(Path.Combine(root, "core.dll")) == "old" && !File.Exists(Path.Combine(root, "missing.dll")), "transaction rollback failed");
        lines.Add("failure after replacement rolls back existing and new files");

        root = Path.Combine(tests, "tamper"); Directory.CreateDirectory(root); Put(root, "core.dll", "old");
        failed = false;
        // Staged content that doesn't match the expected hash must throw InvalidDataException and
        // leave the original.
        try { ClientRepair.Apply(root, new List<RepairFile>{ files[0] }, new string[0], s => Put(s, "core.dll", "evil"), status); }
        catch (InvalidDataException) { failed = true; }
        Check(failed && File.ReadAllText(Path.Combine(root, "core.dll")) == "old", "tamper accepted");
        lines.Add("invalid repair content rejected before any change");

        root = Path.Combine(tests, "locked"); Directory.CreateDirectory(root); Put(root, "core.dll", "old"); failed = false;
        // FileShare.None holds core.dll exclusively, so Apply must fail with IOException without
        // changing it.
        using (new FileStream(Path.Combine(root, "core.dll"), FileMode.Open, FileAccess.Read, FileShare.None))
        {
            try { ClientRepair.Apply(root, new List<RepairFile>{ files[0] }, new string[0], s => Put(s, "core.dll", "good"), status); }
            catch (IOException) { failed = true; }
        }
        Check(failed && File.ReadAllText(Path.Combine(root, "core.dll")) == "old", "locked file mutated");
        lines.Add("locked files rejected before mutation");

        root = Path.Combine(tests, "hardlink"); Directory.CreateDirectory(root); Put(tests, "source.dll", "original");
        // core.dll in root is a hard link to source.dll outside it; after repair source.dll must
        // still read "original".
        Check(CreateHardLink(Path.Combine(root, "core.dll"), Path.Combine(tests, "source.dll"), IntPtr.Zero), "test hardlink creation failed");
        ClientRepair.Apply(root, new List<RepairFile>{ files[0] }, new string[0], s => Put(s, "core.dll", "good"), status);
        Check(File.ReadAllText(Path.Combine(tests, "source.dll")) == "original", "hardlink source mutated");
        lines.Add("hardlink sibling preserved");

        root = Path.Combine(tests, "junction"); Directory.CreateDirectory(root);
        string outside = Path.Combine(tests, "shared"); Directory.CreateDirectory(outside); Put(outside, "asset", "original");
        // Single quotes are doubled for PowerShell, and the command travels as Base64 UTF-16LE
        // through -EncodedCommand, so it needs no further quoting.
        string command = "New-Item -ItemType Junction -Path '" + Path.Combine(root, "data").Replace("'", "''") + "' -Target '" + outside.Replace("'", "''") + "' | Out-Null";
        var start = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command))) { UseShellExecute = false, CreateNoWindow = true };
        using (var p = Process.Start(start)) { p.WaitForExit(); Check(p.ExitCode == 0, "junction fixture failed"); }
        var shared = Item("data/asset", "fixed");
        ClientRepair.Apply(root, new List<RepairFile> { shared }, new string[0], s => Put(s, "data/asset", "fixed"), status);
        // data must end up as a real folder rather than a reparse point, and the file behind the
        // junction must be unchanged.
        Check(File.ReadAllText(Path.Combine(outside, "asset")) == "original" && ClientRepair.Matches(root, shared) && (File.GetAttributes(Path.Combine(root, "data")) & FileAttributes.ReparsePoint) == 0, "shared junction modified");
        lines.Add("junction detached; source assets unchanged");

        root = Path.Combine(tests, "recovery"); Directory.CreateDirectory(root);
        // Simulates a crash: the journal says applying, with a move of a core.dll that existed,
        // and the backup holds the old content. Recover must restore it, and a second Recover must
        // not throw.
        string interrupted = Path.Combine(root, ".rf4friends-repair", "interrupted"); Directory.CreateDirectory(interrupted);
        Put(root, "core.dll", "good"); Put(interrupted, "backup/core.dll", "old");
        Program.Save(Path.Combine(interrupted, "journal.json"), Program.Json.Serialize(new RepairJournal { state = "applying", moves = new List<RepairMove> { new RepairMove { path = "core.dll", existed = true } } }));
        ClientRepair.Recover(root, status);
        Check(File.ReadAllText(Path.Combine(root, "core.dll")) == "old", "interrupted repair not recovered");
        ClientRepair.Recover(root, status);
        lines.Add("interrupted transaction recovered; repeat recovery is idempotent");

        // Parent traversal, an absolute drive path, a colon stream name and a path climbing past
        // the root must each throw from Safe.
        foreach (string path in new[] { "../outside", "C:\\outside", "file:stream", "a/../../b" })
        {
            failed = false; try { ClientRepair.Safe(root, path); } catch (InvalidDataException) { failed = true; }
            Check(failed, "unsafe path accepted");
        }
        lines.Add("path traversal and alternate streams rejected");
        Program.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "repair-test.json"), Program.Json.Serialize(new { checks = true, lines = lines, temporaryRoot = tests }));
    }
}
