/*
 * Wraps file operations so that access-denied and sharing failures become PathAccessError values
 * naming the operation and the exact path. It also provides the launcher's atomic text save,
 * repair-lock opening and directory write probes. At is the common wrapper: it rethrows an
 * existing PathAccessError unchanged and converts only failures IsAccessFailure recognises.
 * Read-only is cleared only on files OwnedOrdinaryFile accepts: files under the owner root with no
 * reparse point on the way, judged single-link. PathAccessTests exercise these rules against real
 * files, locks, hard links and ACLs, then write a report.
 */
using System; using System.IO; using System.Linq;

static class PathAccess {
    /// <summary>
    /// The low 16 bits of HResult carry the Win32 code, and a Win32Exception's NativeErrorCode
    /// takes precedence. Codes 5, 32 and 33 are the standard access-denied, sharing-violation and
    /// lock-violation errors.
    /// </summary>
    internal static bool IsAccessFailure(Exception error) { int code = error.HResult & 0xffff; var win = error as System.ComponentModel.Win32Exception; if (win != null) code = win.NativeErrorCode; return error is UnauthorizedAccessException || ((error is IOException || win != null) && (code == 5 || code == 32 || code == 33)); }
    /// <summary>
    /// Only 32 and 33 read as file in use; every other code, including 5, is reported as a denial.
    /// </summary>
    internal static PathAccessError Describe(string operation, string path, Exception error) { int code = error.HResult & 0xffff; var win = error as System.ComponentModel.Win32Exception; if (win != null) code = win.NativeErrorCode; return new PathAccessError(operation, path, code == 32 || code == 33 ? "文件正在被占用" : "系统拒绝访问", error); }
    /// <summary>
    /// An existing PathAccessError is rethrown first so nested At calls keep the innermost path.
    /// Exceptions that are not access failures pass through untouched.
    /// </summary>
    internal static T At<T>(string operation, string path, Func<T> action) { try { return action(); } catch (PathAccessError) { throw; } catch (Exception error) when (IsAccessFailure(error)) { throw Describe(operation, path, error); } }
    internal static void At(string operation, string path, Action action) { At(operation, path, () => { action(); return 0; }); }
    /// <summary>
    /// A folder sitting at the file's path would otherwise surface as a generic denial; this names
    /// the collision.
    /// </summary>
    internal static void RequireFile(string path) { if (Directory.Exists(path)) throw new PathAccessError("访问文件", path, "文件位置被同名文件夹占用", new UnauthorizedAccessException()); }
    internal static bool OwnedOrdinaryFile(string path, string ownerRoot) {
        // The trailing separator keeps a sibling such as root-other from counting as inside root.
        string root = Path.GetFullPath(ownerRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, target = Path.GetFullPath(path);
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
        // Walks up from the target to the root itself (root.Length - 1 is the root without its
        // separator), rejecting any existing component that is a reparse point; missing components
        // are skipped.
        for (string seen = target; seen != null && seen.Length >= root.Length - 1; seen = Path.GetDirectoryName(seen)) { try { if ((File.GetAttributes(seen) & FileAttributes.ReparsePoint) != 0) return false; } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } }
        // A file that does not exist yet counts as owned.
        if (!File.Exists(target)) return true;
        // Shared read-write-delete access lets this check open files other handles already use;
        // the answer comes from FileDigestCache.SingleLink, and the tests expect a hard-linked
        // file to be refused.
        using (var file = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) return FileDigestCache.SingleLink(file);
    }
    /// <summary>
    /// One gate for the whole process serialises every SaveText call, which the 32-writer test
    /// depends on.
    /// </summary>
    static readonly object SaveGate = new object();
    internal static void SaveText(string path, string text, string ownerRoot) {
        lock (SaveGate) At("保存文件", path, () => {
        RequireFile(path);
        // A unique name per save means a leftover, locked or read-only .tmp from earlier never
        // blocks a new save.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        FileAttributes original = 0;
        bool changed = false, done = false;
        try {
            // CreateNew fails rather than reuse an existing file.
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // UTF-8 without a byte order mark.
                byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(text); file.Write(bytes, 0, bytes.Length);
            }
            if (File.Exists(path)) {
                original = File.GetAttributes(path);
                // Read-only is cleared only on owned ordinary files; changed records that so a
                // failed replace can put the attribute back.
                if ((original & FileAttributes.ReadOnly) != 0 && OwnedOrdinaryFile(path, ownerRoot)) { File.SetAttributes(path, original & ~FileAttributes.ReadOnly); changed = true; }
                File.Replace(temp, path, null);
            } else File.Move(temp, path);
            done = true;
        } finally {
            // Attributes are restored only when the save did not complete.
            if (!done && changed) { try { File.SetAttributes(path, original); } catch { } }
            // The temp file is removed whether or not the save finished; cleanup errors are
            // swallowed so they never hide the real exception.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
        });
    }
    /// <summary>
    /// The caller owns the returned stream. FileShare.None makes it an exclusive lock, so a second
    /// open fails with a sharing violation that At turns into a PathAccessError.
    /// </summary>
    internal static FileStream OpenRepairLock(string path) {
        return At("打开游戏修复锁", path, () => {
        RequireFile(path);
        if (File.Exists(path)) {
            FileAttributes attributes = File.GetAttributes(path);
            // A linked lock file is refused outright instead of being modified.
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("修复锁文件是链接：" + path);
            // The owner root is the lock's own folder.
            if ((attributes & FileAttributes.ReadOnly) != 0 && OwnedOrdinaryFile(path, Path.GetDirectoryName(path))) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        });
    }
    /// <summary>
    /// Proves the folder allows creating, writing with a flush to disk, and renaming. The finally
    /// removes whichever name still exists if a step fails.
    /// </summary>
    internal static void ProbeDirectory(string directory) { At("检查目录写入与重命名", directory, () => { string file = Path.Combine(directory, ".rf4-access-" + Guid.NewGuid().ToString("N")), renamed = file + ".renamed"; bool created = false, moved = false; try { using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { created = true; stream.WriteByte(1); stream.Flush(true); } File.Move(file, renamed); moved = true; File.Delete(renamed); } finally { try { if (created && File.Exists(file)) File.Delete(file); if (moved && File.Exists(renamed)) File.Delete(renamed); } catch { } } }); }
    /// <summary>
    /// Order: probe the data folder, require a file named rf4_x64.exe in an existing folder, probe
    /// that folder, then take and immediately release the repair lock to prove it can be acquired.
    /// </summary>
    internal static void CheckEnvironment(string executable) { ProbeDirectory(Program.Data); string parent = Path.GetDirectoryName(Path.GetFullPath(executable)); if (!string.Equals(Path.GetFileName(executable), "rf4_x64.exe", StringComparison.OrdinalIgnoreCase) || !Directory.Exists(parent)) throw new IOException("请先选择游戏目录中的 rf4_x64.exe。"); RequireFile(executable); ProbeDirectory(parent); using (OpenRepairLock(Path.Combine(parent, ".rf4friends-repair.lock"))) { } }
    internal static string UserMessage(Exception error, string stage) {
        // Walks the inner-exception chain so a PathAccessError wrapped by another layer still
        // yields its exact path.
        for (Exception item = error; item != null; item = item.InnerException) if (item is PathAccessError) return item.Message;
        // Without a path, the message names the stage and points to the diagnostics log.
        if (IsAccessFailure(error)) return "在“" + stage + "”时系统拒绝访问或文件被占用。请打开“游戏与更新 → 路径检查”，查看具体路径。\r\n诊断日志：" + Path.Combine(Program.Data, "launcher-diagnostics.log");
        return error.Message;
    }
}

static class PathAccessTests {
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)] static extern bool CreateHardLink(string path, string existing, IntPtr security);
    static void Check(bool ok, string message) { if (!ok) throw new Exception(message); }
    /// <summary>
    /// Returns the PathAccessError an action throws; any other exception escapes, and success is
    /// itself a failure.
    /// </summary>
    static PathAccessError Failure(Action action) { try { action(); } catch (PathAccessError error) { return error; } throw new Exception("Expected a path access failure"); }
    internal static void Run() {
        string root = Path.Combine(Program.Data, "path-access-tests", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        var report = new System.Collections.Generic.List<string>();
        string settings = Path.Combine(root, "settings.json"), stale = settings + ".tmp";
        File.WriteAllText(settings, "old"); File.WriteAllText(stale, "preserve stale evidence"); File.SetAttributes(stale, FileAttributes.ReadOnly);
        // The stale temp is read-only and held open with no sharing, yet the save succeeds because
        // it writes its own uniquely named temp.
        using (new FileStream(stale, FileMode.Open, FileAccess.Read, FileShare.None)) Program.Save(settings, "new");
        Check(File.ReadAllText(settings) == "new" && File.ReadAllText(stale) == "preserve stale evidence", "Stale temp interfered with atomic save");
        report.Add("read-only and locked legacy .tmp does not block saving; old temp preserved");
        File.SetAttributes(settings, FileAttributes.ReadOnly); Program.Save(settings, "repaired");
        Check(File.ReadAllText(settings) == "repaired" && (File.GetAttributes(settings) & FileAttributes.ReadOnly) == 0, "Owned readonly file not repaired");
        report.Add("launcher-owned readonly file saved successfully");
        using (new FileStream(settings, FileMode.Open, FileAccess.Read, FileShare.None)) {
            // The exclusive handle makes the replace fail; the error must carry this path and the
            // in-use reason.
            var locked = Failure(() => Program.Save(settings, "must not commit")); Check(locked.Target == settings && locked.Reason == "文件正在被占用", "Locked file not identified");
        }
        Check(File.ReadAllText(settings) == "repaired", "Locked original was changed");
        Check(Directory.GetFiles(root, "settings.json.*.tmp").Length == 0, "Failed save leaked unique temporary file");
        report.Add("locked target reports exact path, preserves original and cleans temporary file");
        string collision = Path.Combine(root, "collision.json"); Directory.CreateDirectory(collision); File.WriteAllText(Path.Combine(collision, "keep.txt"), "keep");
        Check(Failure(() => Program.Save(collision, "bad")).Reason == "文件位置被同名文件夹占用", "Directory collision not diagnosed");
        Check(File.ReadAllText(Path.Combine(collision, "keep.txt")) == "keep", "Collision folder changed"); report.Add("directory collision preserved and diagnosed");
        string external = Path.Combine(root, "not-owned.txt"); File.WriteAllText(external, "external"); File.SetAttributes(external, FileAttributes.ReadOnly);
        // The owner root does not contain the file, so its read-only flag must survive and the
        // save must fail.
        Failure(() => PathAccess.SaveText(external, "bad", Path.Combine(root, "different-owner")));
        Check(File.ReadAllText(external) == "external" && (File.GetAttributes(external) & FileAttributes.ReadOnly) != 0, "Unowned readonly file changed");
        report.Add("readonly files outside the allowed owner root remain unchanged");
        string sibling = Path.Combine(root, "sibling.txt");
        // The hard link makes sibling and external one file with two names, so clearing read-only
        // on either would change both.
        Check(CreateHardLink(sibling, external, IntPtr.Zero), "Hardlink fixture failed");
        Failure(() => Program.Save(sibling, "bad"));
        Check(File.ReadAllText(external) == "external" && (File.GetAttributes(external) & FileAttributes.ReadOnly) != 0, "Readonly hardlink sibling changed");
        report.Add("read-only hardlinked files are not changed by automatic recovery");
        // 32 parallel saves of the same file; the lock and the unique temp names must leave one
        // complete payload and no stray temps.
        System.Threading.Tasks.Parallel.For(0, 32, i => Program.Save(settings, "writer-" + i + "-" + new string('x', 4096)));
        Check(File.ReadAllText(settings).EndsWith(new string('x', 4096)) && Directory.GetFiles(root, "settings.json.*.tmp").Length == 0, "Concurrent save tore file or leaked temp");
        report.Add("32 simultaneous writes produce one complete file");
        string game = Path.Combine(root, "game"); Directory.CreateDirectory(game); File.WriteAllText(Path.Combine(game, "rf4_x64.exe"), "fixture");
        string repairLock = Path.Combine(game, ".rf4friends-repair.lock");
        File.WriteAllText(repairLock, ""); File.SetAttributes(repairLock, FileAttributes.ReadOnly);
        PathAccess.CheckEnvironment(Path.Combine(game, "rf4_x64.exe"));
        // Opening the lock again while the first handle is held must fail and report the lock
        // path.
        using (PathAccess.OpenRepairLock(repairLock)) { Check(Failure(() => { using (PathAccess.OpenRepairLock(repairLock)) { } }).Target == repairLock, "Lock contention not diagnosed"); }
        Check(Directory.GetFiles(game, ".rf4-access-*").Length == 0, "Probe leaked files");
        report.Add("read-only repair lock recovered; real exclusive lock remains enforced");
        string denied = Path.Combine(root, "denied"); Directory.CreateDirectory(denied);
        // Two separate copies are read: before restores the folder, after gains the deny rule.
        var before = Directory.GetAccessControl(denied); var after = Directory.GetAccessControl(denied);
        // Denies WriteData on the folder to the current user, making creation inside it fail with
        // a real ACL denial.
        after.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, System.Security.AccessControl.FileSystemRights.WriteData, System.Security.AccessControl.AccessControlType.Deny));
        try {
            Directory.SetAccessControl(denied, after);
            Check(Failure(() => PathAccess.ProbeDirectory(denied)).Target == denied, "Denied directory missing exact path");
            Check(Failure(() => Program.Save(Path.Combine(denied, "settings.json"), "bad")).Target == Path.Combine(denied, "settings.json"), "Denied save missing exact path");
        } finally { Directory.SetAccessControl(denied, before); }
        Check(Directory.GetFiles(denied).Length == 0, "Denied probe created data");
        report.Add("actual ACL access denial identified; no ACL auto-reset and no files changed");
        // Records a collision failure and checks that both the log and the user message contain
        // its path, and that the fallback message names its stage.
        var fixture = Failure(() => Program.Save(collision, "bad")); Diagnostics.Record("path-test", fixture); Check(File.ReadAllText(Path.Combine(Program.Data, "launcher-diagnostics.log")).Contains(collision), "Diagnostic missing path"); Check(PathAccess.UserMessage(fixture, "step").Contains(collision), "UI missing path"); Check(PathAccess.UserMessage(new UnauthorizedAccessException(), "连接初始化").Contains("连接初始化"), "Fallback missing operation"); report.Add("UI and diagnostic log identify path or failing stage");
        // The repair manifest must list no entry ending in Data/fishes.
        Check(!ClientRepair.Manifest().files.Any(f => f.path.Replace('\\', '/').EndsWith("/Data/fishes", StringComparison.OrdinalIgnoreCase)), "Fish management restored"); report.Add("Data/fishes remains excluded");
        Program.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "path-access-tests.json"), Program.Json.Serialize(new { ok = true, checks = report, root }));
    }
}
