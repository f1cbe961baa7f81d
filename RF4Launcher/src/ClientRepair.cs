/*
 * Checks a game directory against a manifest embedded in the assembly and replaces any mismatched
 * files in a journaled transaction. EnsureCore validates the directory, takes a lock file,
 * recovers interrupted runs, and collects mismatched manifest files plus leftover foreign entries.
 * Apply then fills a stage folder with replacements, verifies them, backs up and swaps each
 * target, and re-verifies the result. The journal is saved before every move, so Rollback (also
 * run by Recover on the next start) can restore backups after a failure. Two static fields
 * remember the last verified GameAssembly.dll so AssemblyAlreadyChecked can skip re-hashing later
 * in the same process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

static class ClientRepair {
  /// <summary>
  /// CloneDirectory calls this first and falls back to File.Copy when it returns false, for example
  /// when the two paths are on different volumes.
  /// </summary>
  [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool CreateHardLink(string name, string existing, IntPtr security);
  /// <summary>
  /// When non-null, OpenResource uses this directory as the download cache instead of the one under
  /// Program.Data.
  /// </summary>
  internal static string DownloadCacheOverride;
  /// <summary>
  /// These are set only by RememberAssembly after a passing check or a finished repair, and are
  /// read only by AssemblyAlreadyChecked.
  /// </summary>
  static string checkedAssemblyRoot;
  static string checkedAssemblyStamp;
  /// <summary>
  /// Each name is resolved under the game root. Any entry that exists, whether a file or a
  /// directory, is moved out into the backup as an extra during repair.
  /// </summary>
  static readonly string[] Foreign = {"ClientCore.dll","ClientCore.ini","rf4hook.dll","rf4hook2.dll","testdll.dll","il2cpp_retrieve.dll","il2cpp_retrieve2.dll","il2cpp_retrieve3.dll","il2cpp_retrieve4.dll","Gameil2cpp_retrieve.dll","dxgi.dll","dinput8.dll","winhttp.dll","version.dll","doorstop_config.ini",".rf4-local","BepInEx","MelonLoader"};
  internal static RepairManifest Manifest() {
    // The manifest is read and parsed again on every call, so callers get a fresh object each
    // time.
    using (var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("repair.manifest"))
    using (var r=new StreamReader(s)) return Program.Json.Deserialize<RepairManifest>(r.ReadToEnd());
  }
  internal static string Hash(string path, bool sha256) {
    return FileDigestCache.Digest(path, sha256, true, null);
  }
  internal static bool Matches(string root, RepairFile f) {
    // The size check comes first, so a file with the wrong length is rejected without being
    // hashed.
    string p=Safe(root,f.path); if (!File.Exists(p) || new FileInfo(p).Length!=f.size) return false;
    // The SHA-256 digest is compared when the manifest supplies one; otherwise the SHA-1 digest is
    // used.
    return FileDigestCache.Digest(p, !string.IsNullOrEmpty(f.sha256), false, null)==(string.IsNullOrEmpty(f.sha256)?f.sha1:f.sha256);
  }
  internal static string Safe(string root, string relative) {
    // Empty segments are rejected, so "a//b" or a trailing slash fails. A colon is refused to
    // block drive-relative paths such as "C:x" and NTFS stream names.
    if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":") || relative.Split(new[]{'/','\\'}).Any(x=>x==".." || x=="")) throw new InvalidDataException("修复文件路径无效");
    // The trailing separator stops a sibling like "C:\Game2" from passing the prefix check for
    // "C:\Game".
    var baseRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; var path=Path.GetFullPath(Path.Combine(baseRoot,relative));
    // Example: root "C:\Game" becomes "C:\Game\", so "C:\Game\a.dll" passes. A relative path that
    // resolves to "C:\Game2\a.dll" is rejected.
    if (!path.StartsWith(baseRoot,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("修复文件超出游戏目录");
    return path;
  }
  static bool Exists(string p){return File.Exists(p)||Directory.Exists(p);}
  /// <summary>
  /// ReparsePoint covers symbolic links and junctions alike, for both files and directories.
  /// </summary>
  static bool Link(string p){return Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0;}
  /// <summary>
  /// Every ancestor is checked up to the drive root, so a junction anywhere above the game
  /// directory is refused.
  /// </summary>
  static void OrdinaryRoot(string root){for(var d=new DirectoryInfo(root);d!=null;d=d.Parent)if((d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("游戏根目录是目录链接，请选择实际游戏目录："+root);}
  /// <summary>
  /// Only a game process whose executable sits directly in this root blocks the repair. The same
  /// game running from another directory is ignored.
  /// </summary>
  static void NotRunning(string root){foreach(var p in Process.GetProcessesByName("rf4_x64"))using(p)if(!p.HasExited&&string.Equals(Path.GetDirectoryName(p.MainModule.FileName),root,StringComparison.OrdinalIgnoreCase))throw new IOException("请先退出此目录中的 RF4 游戏，再执行修复。");}
  public static Task EnsureAsync(string executable, Action<string> status, string archive=null, bool full=false) {
    // Any exception from Ensure surfaces when the returned task is awaited.
    return Task.Run(()=>Ensure(executable,status,archive,full));
  }
  internal static void Ensure(string executable, Action<string> status, string archive=null, bool full=false) {
    var root=Path.GetDirectoryName(Path.GetFullPath(executable));
    PathAccess.At("校验和修复游戏目录", root, ()=>EnsureCore(executable,status,archive,full));
  }
  static void EnsureCore(string executable, Action<string> status, string archive, bool full) {
    var root=Path.GetDirectoryName(Path.GetFullPath(executable));
    // The executable must be named rf4_x64.exe, compared case-insensitively, and its directory
    // must exist.
    if (!Directory.Exists(root) || !string.Equals(Path.GetFileName(executable),"rf4_x64.exe",StringComparison.OrdinalIgnoreCase)) throw new IOException("请选择 rf4_x64.exe");
    OrdinaryRoot(root); NotRunning(root);
    // The lock path is checked for being a link before it is opened, so opening it cannot follow a
    // link elsewhere.
    var lock_=Path.Combine(root,".rf4friends-repair.lock"); if(Link(lock_))throw new IOException("修复锁文件是链接");
    using(PathAccess.OpenRepairLock(lock_)){
      PathAccess.ProbeDirectory(root);
      // Interrupted transactions are rolled back before the scan runs. Otherwise the scan would
      // judge a half-applied directory.
      Recover(root,status);
      var manifest=Manifest(); var bad=FindMismatches(root,manifest,full,status);
      var extras=Foreign.Where(x=>Exists(Safe(root,x))).ToArray();
      // When nothing is wrong, the assembly stamp is still recorded, so later
      // AssemblyAlreadyChecked calls can succeed.
      if(bad.Count==0 && extras.Length==0){RememberAssembly(root,manifest);status(full?"完整检查通过":"启动文件已就绪");return;}
      // Files with no resource can only come from the installer archive, so an archive is required
      // only when such a file is broken.
      if(bad.Any(f=>string.IsNullOrEmpty(f.resource))) {
        if(archive==null){
          var parent=Directory.GetParent(root).FullName;
          // The first existing candidate wins: an Update folder beside the game directory, then
          // the game directory, then the launcher's own directory.
          archive=new[]{Path.Combine(parent,"Update","rf4_25034_win64.7z"),Path.Combine(root,"rf4_25034_win64.7z"),Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"rf4_25034_win64.7z")}.FirstOrDefault(File.Exists);
        }
        if(archive==null||!File.Exists(archive)) throw new RepairSourceNeeded();
      }
      Apply(root,bad,extras,stage=>{
        // Only download items are counted. The third of five downloads shows " · 3/5", while
        // embedded resources get no counter suffix.
        int done=0; int downloads=bad.Count(x=>!string.IsNullOrEmpty(x.resource)&&x.resource.StartsWith("download:",StringComparison.Ordinal));
        foreach(var item in bad.Where(x=>!string.IsNullOrEmpty(x.resource))) {
          bool isDownload=item.resource.StartsWith("download:",StringComparison.Ordinal);
          var suffix=isDownload?" · "+ ++done + "/" + downloads:"";
          var target=Safe(stage,item.path); Directory.CreateDirectory(Path.GetDirectoryName(target));
          if(isDownload) {
            string deltaFailure;
            // Sources are tried in order: a verified file left staged by an earlier run, then a
            // delta patch, then the full download. When both earlier options fail, the delta
            // failure reason is appended to the progress text.
            if(TryReusePrepared(root,item,target,status) || DeltaRepair.TryPrepare(root,item,target,stage,status,out deltaFailure)) continue;
            suffix=suffix+" · 完整包（"+deltaFailure+"）";
          }
          using(var input=OpenResource(item,status,suffix)) {
            status("解压"+ResourceName(item)+suffix);
            // Resources are gzip streams. CopyBounded enforces that the decompressed length equals
            // the manifest size exactly.
            using(var gz=new GZipStream(input,CompressionMode.Decompress)) using(var output=File.Create(target)) CopyBounded(gz,output,item.size);
          }
        }
        var shared=bad.Where(x=>string.IsNullOrEmpty(x.resource)).ToArray();
        // Archive files are extracted into the same stage after the resource loop, so Apply's
        // verification covers both sources.
        if(shared.Length>0) Extract(archive,stage,shared,status);
      },status);
      // This runs only after Apply returns without throwing.
      RememberAssembly(root,manifest);
      status("修复完成：替换 "+bad.Count+" 个文件，移除 "+extras.Length+" 项旧补丁");
    }
  }
  /// <summary>
  /// Builds a display label for progress messages. Known paths get a fixed description, and
  /// anything else falls back to its file name.
  /// </summary>
  internal static string ResourceName(RepairFile f) {
    if(f.path.StartsWith(".rf4neon/",StringComparison.Ordinal)) return "霓虹脉冲贴图 · "+Path.GetFileName(f.path);
    if(f.path==".rf4fish/tom_cat_01.bundle") return "汤姆猫动画资源";
    if(f.path==".rf4fish/jerry_mouse_01.bundle") return "杰瑞鼠动画资源";
    if(f.path==".rf4fish/godzilla_01.bundle") return "哥斯拉独立动画资源";
    if(f.path==".rf4fish/spongebob_01.bundle") return "海绵宝宝独立动画资源";
    if(f.path==".rf4fish/mermaid-v1.bundle") return "七彩美人鱼独立模型";
    if(f.path.StartsWith(".rf4characters/ultrazetton-v1/",StringComparison.Ordinal)) {
      var name = Path.GetFileName(f.path); if(name.StartsWith("5-texture-",StringComparison.Ordinal)||name=="model-5.rfuc"||name=="model-15.rfuc"||name=="model-5.rig") return "可莉人物资源 · "+name;
      if(name.StartsWith("6-texture-",StringComparison.Ordinal)||name=="model-6.rfuc"||name=="model-16.rfuc"||name=="model-6.rig") return "Alicia 黑袜人物资源 · "+name;
      if(name.StartsWith("7-",StringComparison.Ordinal)||name=="model-7.rfuc"||name=="model-17.rfuc") return "节日服装资源 · "+name;
      return "人物资源 · "+name;
    }
    switch(Path.GetFileName(f.path)) {
      case "GameAssembly.dll": return "角色改名组件";
      case "rods_kingfisher": return "苍穹鎏金鱼竿模型包";
      case "reels_beluga": return "手摇轮模型包（含苍穹鎏金）";
      case "rods_wta": return "定制鱼竿模型包";
      case "reels_reef": return "电绞轮模型包";
      case "lines": return "鱼线模型包";
      case "props": return "抄网与场景道具模型包";
      case "resources.assets": return "装备图标与公共资源包";
      case "globalgamemanagers": return "游戏资源索引包";
      default: return Path.GetFileName(f.path);
    }
  }
  internal static void ValidateDownload(RepairFile f){
    // The download size must lie between 1 byte and 8 GiB, and the hash must be 64 lowercase hex
    // characters. The resource must equal "download:" plus that hash, so the cache file name comes
    // only from a validated hash.
    if(f.downloadSize<1 || f.downloadSize>8L*1024*1024*1024 || !Regex.IsMatch(f.downloadHash??"","^[a-f0-9]{64}$") || f.resource!="download:"+f.downloadHash)
      throw new InvalidDataException("资源下载配置无效");
  }
  internal static Stream OpenResource(RepairFile f,Action<string> status,string progress="") {
    // Non-download resources are opened straight from the assembly's embedded resources.
    if(!f.resource.StartsWith("download:",StringComparison.Ordinal)) return Assembly.GetExecutingAssembly().GetManifestResourceStream(f.resource);
    ValidateDownload(f);
    string dir=DownloadCacheOverride??Path.Combine(Program.Data,"asset-cache"); Directory.CreateDirectory(dir);
    // Cache files are named by content hash, so the same asset is reused across repairs and game
    // directories.
    string path=Path.Combine(dir,f.downloadHash+".gz"); string name=ResourceName(f)+progress;
    string url="https://203.0.113.5:8445/launcher/assets/"+f.downloadHash+".gz";
    // Fetch is given the expected size and hash; the cached file is opened only after Fetch
    // returns.
    ResumableDownload.Fetch(url,path,f.downloadSize,f.downloadHash,name,status);
    return File.OpenRead(path);
  }
  internal static bool TryReusePrepared(string root,RepairFile file,string target,Action<string> status) {
    var results=Path.Combine(root,".rf4friends-repair");
    if(!Directory.Exists(results))return false;
    // Transaction folders begin with a UTC timestamp, so a descending ordinal sort puts the newest
    // first. Only the twelve newest are checked.
    foreach(var tx in Directory.GetDirectories(results).OrderByDescending(x=>x,StringComparer.Ordinal).Take(12)){
      var candidate=Safe(Path.Combine(tx,"stage"),file.path);
      // The current transaction's own stage is skipped, as is any stage that lacks this file.
      if(string.Equals(candidate,target,StringComparison.OrdinalIgnoreCase)||!File.Exists(candidate))continue;
      try{
        NoLinks(root,".rf4friends-repair/"+Path.GetFileName(tx)+"/stage/"+file.path);
        var journal=Path.Combine(tx,"journal.json");
        if(!File.Exists(journal))continue;
        var state=Program.Json.Deserialize<RepairJournal>(File.ReadAllText(journal));
        // Only transactions still in "preparing" are used. Their staged files were never moved
        // into the game, while applied or rolled-back ones no longer hold usable stage output.
        if(state==null||state.state!="preparing")continue;
        // FileShare.Delete lets File.Move relocate the file while this handle stays open, so
        // RecordVerified is tied to the exact bytes that were hashed.
        using(var source=new FileStream(candidate,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete)){
        if(source.Length!=file.size)continue;
        var expected=string.IsNullOrEmpty(file.sha256)?file.sha1:file.sha256;
        status("检查上次合成结果 · "+ResourceName(file));
        if(FileDigestCache.Digest(source,candidate,!string.IsNullOrEmpty(file.sha256),false,s=>status("检查上次合成结果 · "+ResourceName(file)+" · "+s))!=expected)continue;
        File.Move(candidate,target);FileDigestCache.RecordVerified(source,target,!string.IsNullOrEmpty(file.sha256),expected);
        status("复用上次已合成的"+ResourceName(file));return true;}
      }catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}catch(InvalidOperationException){}
    }
    return false;
  }
  internal static RepairFile[] SelectFiles(RepairManifest manifest,bool full) {
    // A quick check covers only files that have a repair resource and files directly in the game
    // root. A full check covers the whole manifest.
    if(!full)return manifest.files.Where(f=>!string.IsNullOrEmpty(f.resource)||(f.path.IndexOf('/')<0&&f.path.IndexOf('\\')<0)).ToArray();
    return manifest.files;
  }
  internal static List<RepairFile> FindMismatches(string root,RepairManifest manifest,bool full,Action<string> status) {
    RepairFile[] selected=SelectFiles(manifest,full);var bad=new List<RepairFile>();int n=0;
    // Each label carries a running count, such as "2/40", plus the resource name.
    foreach(var f in selected){var label=(full?"完整检查 ":"检查启动资源 ")+(++n)+"/"+selected.Length+" · "+ResourceName(f);var path=Safe(root,f.path);status(label);PathAccess.RequireFile(path);
      if(!File.Exists(path)||new FileInfo(path).Length!=f.size){bad.Add(f);continue;}
      var expected=string.IsNullOrEmpty(f.sha256)?f.sha1:f.sha256;
      if(PathAccess.At("读取游戏资源",path,()=>FileDigestCache.Digest(path,!string.IsNullOrEmpty(f.sha256),full,t=>status(label+" · "+t)))!=expected)bad.Add(f);}
    // The digest cache is flushed once after the whole scan rather than after each file.
    FileDigestCache.Flush();return bad;
  }
  static void RememberAssembly(string root, RepairManifest manifest) {
    var f=manifest.files.FirstOrDefault(x=>x.path=="GameAssembly.dll");
    // The stamp is empty if the file is missing or has the wrong size, and AssemblyAlreadyChecked
    // treats empty as unchecked.
    if(f!=null){checkedAssemblyRoot=root;checkedAssemblyStamp=Stamp(root,f);}
  }
  internal static bool AssemblyAlreadyChecked(string executable) {
    var root=Path.GetDirectoryName(Path.GetFullPath(executable));
    // A different root, or no stamp recorded yet, always means the assembly must be checked again.
    if(!string.Equals(root,checkedAssemblyRoot,StringComparison.OrdinalIgnoreCase)||string.IsNullOrEmpty(checkedAssemblyStamp))return false;
    var manifest=Manifest(); var f=manifest.files.First(x=>x.path=="GameAssembly.dll");
    return Stamp(root,f)==checkedAssemblyStamp;
  }
  static string Stamp(string root,RepairFile f) {
    var fi=new FileInfo(Safe(root,f.path)); if(!fi.Exists||fi.Length!=f.size)return "";
    // A stamp joins the manifest SHA-1, the length and the creation and write times in ticks.
    // Touching the file changes the stamp without any hashing.
    return f.sha1+":"+fi.Length+":"+fi.CreationTimeUtc.Ticks+":"+fi.LastWriteTimeUtc.Ticks;
  }
  static void CopyBounded(Stream input, Stream output, long expected) {
    var buffer=new byte[64*1024]; long total=0; int read;
    // The size is checked before each write, so an oversized stream fails as soon as it passes the
    // expected length.
    while((read=input.Read(buffer,0,buffer.Length))>0){total+=read;if(total>expected)throw new InvalidDataException("修复包大小异常");output.Write(buffer,0,read);}
    // A stream that ends early is rejected as well.
    if(total!=expected)throw new InvalidDataException("修复包不完整");
  }
  static void Extract(string archive, string stage, RepairFile[] files, Action<string> status) {
    var exe=Path.Combine(stage,"extractor.exe"); var list=Path.Combine(stage,"extract-list.txt");
    // The embedded extractor is written into the stage, so it stays inside this transaction's
    // folder.
    using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("repair.7zr")) using(var o=File.Create(exe)) s.CopyTo(o);
    // Paths are written with backslashes in UTF-8 without a BOM, matching the -scsUTF-8 list
    // switch below.
    File.WriteAllLines(list,files.Select(f=>f.path.Replace('/','\\')),new UTF8Encoding(false));
    // These are 7-Zip switches: extract with full paths, answer yes, overwrite all, disable
    // wildcard matching in list names, silence output and progress, and extract into the stage.
    var psi=new ProcessStartInfo(exe,"x -y -aoa -spd -scsUTF-8 -bso0 -bsp0 -o"+Program.Quote(stage)+" "+Program.Quote(Path.GetFullPath(archive))+" @"+Program.Quote(list));
    psi.UseShellExecute=false;psi.CreateNoWindow=true;psi.RedirectStandardError=true;
    // Standard error is read asynchronously so a full pipe cannot stall the extractor. Status is
    // refreshed once per second until it exits, and a nonzero exit code raises the captured error
    // text.
    using(var p=Process.Start(psi)){var err=p.StandardError.ReadToEndAsync();while(!p.WaitForExit(1000))status("正在从安装包恢复游戏资源，请稍候…");if(p.ExitCode!=0)throw new IOException("安装包解压失败："+err.GetAwaiter().GetResult());}
  }
  static void NoLinks(string root,string relative){
    // This walks from the target up to, but not including, the root. The root and its ancestors
    // are covered separately by OrdinaryRoot.
    for(var p=Safe(root,relative);!string.Equals(p,Path.GetFullPath(root),StringComparison.OrdinalIgnoreCase);p=Path.GetDirectoryName(p))if(Link(p))throw new IOException("修复内容包含链接："+relative);
  }
  static void CloneDirectory(string source,string dest){
    Directory.CreateDirectory(dest);
    foreach(var path in Directory.GetFileSystemEntries(source)){
      // Only the top-level link is cloned. A link nested inside it is refused.
      if(Link(path))throw new IOException("资源目录中存在嵌套链接，请使用普通客户端目录："+path);
      var target=Path.Combine(dest,Path.GetFileName(path));
      // A hard link shares data with the original file, so cloning large directories costs little
      // space when both are on the same volume.
      if(Directory.Exists(path))CloneDirectory(path,target);
      else if(!CreateHardLink(target,path,IntPtr.Zero))File.Copy(path,target);
    }
  }
  internal static void Apply(string root, List<RepairFile> files, string[] extras, Action<string> prepare, Action<string> status, Action<int> afterMove=null) {
    var work=Path.Combine(root,".rf4friends-repair"); if(Link(work)) throw new IOException("修复目录是链接"); Directory.CreateDirectory(work);
    // The UTC timestamp prefix orders transactions by time for TryReusePrepared, and the GUID
    // keeps concurrent names unique.
    var tx=Path.Combine(work,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(tx);
    var stage=Path.Combine(tx,"stage"); var backup=Path.Combine(tx,"backup");var journalPath=Path.Combine(tx,"journal.json");
    // The journal says "preparing" before staging starts. A failure at this stage leaves the root
    // untouched, and the stage can later be reused.
    Directory.CreateDirectory(stage);Directory.CreateDirectory(backup);var journal=new RepairJournal{state="preparing"};Program.Save(journalPath,Program.Json.Serialize(journal));
    var guards=new Dictionary<string,FileStream>();
    try{
      prepare(stage);
      // Each staged file must have the exact size and digest before anything under root moves. Its
      // handle stays open with FileShare.Delete, so the file can still be moved, and the identity
      // check after the moves can prove the installed file is this same verified file.
      foreach(var f in files){NoLinks(stage,f.path);var guard=new FileStream(Safe(stage,f.path),FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete);guards.Add(f.path,guard);var expected=string.IsNullOrEmpty(f.sha256)?f.sha1:f.sha256;if(guard.Length!=f.size||FileDigestCache.Digest(guard,Safe(stage,f.path),!string.IsNullOrEmpty(f.sha256),false,t=>status("校验合成文件 · "+ResourceName(f)+" · "+t))!=expected)throw new InvalidDataException("修复文件校验失败："+f.path);}
      // Collects the first ancestor directory of each file that is a link. For "Data/Sub/x.bin"
      // where "Data" is a junction, "Data" is added and later replaced by a real copy.
      var detach=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach(var f in files){
        var parts=f.path.Replace('\\','/').Split('/');var rel="";
        for(int i=0;i<parts.Length-1;i++){rel=rel==""?parts[i]:rel+"/"+parts[i];if(Link(Safe(root,rel))){detach.Add(rel);break;}}
      }
      foreach(var dir in detach){
        status("正在独立恢复共享资源目录…");
        // The linked directory's contents are cloned under the transaction's "detached" folder,
        // and the staged files are then placed inside that clone.
        var clone=Safe(Path.Combine(tx,"detached"),dir);CloneDirectory(Safe(root,dir),clone);
        foreach(var f in files.Where(f=>f.path.StartsWith(dir+"/",StringComparison.OrdinalIgnoreCase))){
          var dst=Safe(clone,f.path.Substring(dir.Length+1));Directory.CreateDirectory(Path.GetDirectoryName(dst));
          // The staged file leaves the stage here, so its guard is dropped. After the moves it is
          // verified by hashing instead of by identity.
          if(File.Exists(dst))File.Delete(dst);File.Move(Safe(stage,f.path),dst);guards[f.path].Dispose();guards.Remove(f.path);
        }
      }
      // The targets are detached directories, files not under a detached directory, and the
      // extras. Duplicates are removed case-insensitively.
      var targets=detach.Concat(files.Where(f=>!detach.Any(d=>f.path.StartsWith(d+"/",StringComparison.OrdinalIgnoreCase))).Select(f=>f.path)).Concat(extras).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
      // Each existing target is opened exclusively and closed at once. A file held open elsewhere
      // fails here, before the journal switches to "applying".
      foreach(var t in targets){var abs=Safe(root,t);if(File.Exists(abs)&&!Link(abs)){using(new FileStream(abs,FileMode.Open,FileAccess.Read,FileShare.None)){}}}
      // The running-game check is repeated just before the moves. "applying" is saved first, so a
      // crash after this point triggers rollback on the next run.
      NotRunning(root);journal.state="applying";Program.Save(journalPath,Program.Json.Serialize(journal));
      int applied=0;
      foreach(var rel in targets){
        var dst=Safe(root,rel);var save=Safe(backup,rel);bool existed=Exists(dst),isDirectory=Directory.Exists(dst);
        // Each move is journaled before it happens, so Rollback also knows about a move that was
        // interrupted.
        journal.moves.Add(new RepairMove{path=rel,existed=existed,directory=isDirectory});Program.Save(journalPath,Program.Json.Serialize(journal));
        if(existed){Directory.CreateDirectory(Path.GetDirectoryName(save));Move(dst,save,isDirectory);}
        // Extras are only moved into the backup. Everything else is filled from the detached clone
        // or the stage.
        if(!extras.Contains(rel,StringComparer.OrdinalIgnoreCase)){var source=detach.Contains(rel)?Safe(Path.Combine(tx,"detached"),rel):Safe(stage,rel);Directory.CreateDirectory(Path.GetDirectoryName(dst));Move(source,dst,Directory.Exists(source));}
        if(afterMove!=null)afterMove(++applied);
      }
      foreach(var f in files){
        if(!guards.ContainsKey(f.path)){
          // Files moved into a detached clone lost their guard, so they are checked by rehashing
          // the installed copy.
          if(Hash(Safe(root,f.path),!string.IsNullOrEmpty(f.sha256))!=(string.IsNullOrEmpty(f.sha256)?f.sha1:f.sha256))throw new IOException("共享资源替换校验失败："+f.path);
          continue;
        }
        using(var final=new FileStream(Safe(root,f.path),FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete)){
          // Matching identity proves the installed file is the same file that was verified in the
          // stage.
          var identity=FileDigestCache.Identity(final);if(identity==null||identity!=FileDigestCache.Identity(guards[f.path]))throw new IOException("替换后文件身份校验失败："+f.path);
          FileDigestCache.RecordVerified(final,Safe(root,f.path),!string.IsNullOrEmpty(f.sha256),string.IsNullOrEmpty(f.sha256)?f.sha1:f.sha256);
        }
      }
      FileDigestCache.Flush();
      journal.state="complete";Program.Save(journalPath,Program.Json.Serialize(journal));
      // A summary of the repair, including the backup location, is written under the program data
      // directory.
      Program.Save(Path.Combine(Program.Data,"last-repair.json"),Program.Json.Serialize(new{checked_at=DateTime.UtcNow.ToString("o"),root=root,backup=backup,installed=files.Select(x=>x.path).ToArray(),removed=extras,verified=true}));
    }catch{
      // Rollback runs only once moves may have started. A failure while preparing leaves the stage
      // in place, where TryReusePrepared can find it.
      if(journal.state=="applying")Rollback(root,tx,journal);
      throw;
    }finally{foreach(var g in guards.Values)g.Dispose();}
  }
  static void Move(string from,string to,bool directory){PathAccess.At("移动游戏文件至 "+to,from,()=>{if(directory)Directory.Move(from,to);else File.Move(from,to);});}
  static void Rollback(string root,string tx,RepairJournal journal){
    foreach(var m in journal.moves.AsEnumerable().Reverse()){
      var dst=Safe(root,m.path);var save=Safe(Path.Combine(tx,"backup"),m.path);
      // The move to backup is journaled before it runs, so an existing entry with no backup was
      // never moved. The original is still in place and is skipped.
      if(m.existed&&!Exists(save))continue;
      // Whatever now occupies the target is moved into "discarded" rather than deleted.
      if(Exists(dst)){var discarded=Safe(Path.Combine(tx,"discarded"),m.path);Directory.CreateDirectory(Path.GetDirectoryName(discarded));Move(dst,discarded,Directory.Exists(dst));}
      if(m.existed){Directory.CreateDirectory(Path.GetDirectoryName(dst));Move(save,dst,m.directory);}
    }
    // The "rolled-back" state stops Recover from replaying this transaction and stops
    // TryReusePrepared from using its stage.
    journal.state="rolled-back";Program.Save(Path.Combine(tx,"journal.json"),Program.Json.Serialize(journal));
  }
  internal static void Recover(string root,Action<string> status) {
    var work=Path.Combine(root,".rf4friends-repair");if(Link(work))throw new IOException("修复目录是链接"); if(!Directory.Exists(work)) return;
    foreach(var tx in Directory.GetDirectories(work)){
      if(Link(tx))throw new IOException("修复记录是链接");
      var journal=Path.Combine(tx,"journal.json");if(!File.Exists(journal))continue;
      var state=Program.Json.Deserialize<RepairJournal>(File.ReadAllText(journal));
      // Only "applying" transactions are rolled back. Those left in "preparing" or "complete"
      // never touched the root or finished cleanly.
      if(state.state=="applying"){status("正在恢复上次中断的修复…");Rollback(root,tx,state);}
    }
  }
}
