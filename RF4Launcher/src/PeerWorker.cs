/*
 * Runs a separate peer worker process beside the game and exchanges snapshots with it through
 * named shared memory. In the launcher, Supervise extracts the worker and its companion files from
 * embedded resources and sends a PeerBootstrap as one JSON line over the worker's stdin. It then
 * pumps the game while the worker lives and restarts the worker with growing delays until the game
 * exits. In the worker, Main reads that line, checks the parent and game processes by start time
 * and pins the server certificate. It then runs the presence client until the client finishes,
 * either process exits, or stdin yields another line or closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Two named memory-mapped regions, one for the local snapshot and one for peers. Each is a 64-byte
/// header followed by the payload: magic at 0, format 1 at 4, capacity at 8, game pid at 12,
/// 16-byte generation at 16, sequence at 32, heartbeat tick at 40 and payload length at 48.
/// </summary>
sealed class PeerMemory : IDisposable
{
    internal const int SelfCapacity = 64 * 1024;
    internal const int PeerCapacity = 2 * 1024 * 1024;
    /// <summary>
    /// The payload starts at offset Header, and each map is created Header bytes larger than its
    /// capacity.
    /// </summary>
    internal const int Header = 64;
    readonly MemoryMappedFile selfMap, peerMap;
    readonly MemoryMappedViewAccessor self, peers;
    /// <summary>
    /// Parsed from the first 32 hex characters of the id; an opener must find the same 16 bytes in
    /// both headers.
    /// </summary>
    readonly byte[] generation;
    readonly int pid;
    /// <summary>
    /// Milliseconds since system boot, on one clock shared by every process on the machine, so a
    /// heartbeat written by one process can be aged by another.
    /// </summary>
    [DllImport("kernel32.dll")] internal static extern ulong GetTickCount64();
    internal PeerMemory(string id, int gamePid, bool create)
    {
        // The id must begin with at least 32 hex digits, or Substring or Convert throws here,
        // before any map exists.
        generation = Enumerable.Range(0, 16).Select(i => Convert.ToByte(id.Substring(i * 2, 2), 16)).ToArray();
        pid = gamePid;
        try
        {
            selfMap = Open(id, "self", SelfCapacity, create);
            peerMap = Open(id, "peers", PeerCapacity, create);
            self = selfMap.CreateViewAccessor();
            peers = peerMap.CreateViewAccessor();
            // The creating side stamps both headers; an opener verifies them instead, so regions
            // from another game pid, format or generation are rejected.
            if (create)
            {
                Init(self, SelfCapacity);
                Init(peers, PeerCapacity);
            }
            else
            {
                Check(self, SelfCapacity);
                Check(peers, PeerCapacity);
            }
        }
        catch
        {
            // Dispose skips fields that are still null, so a failure after only some maps or views
            // were made releases just those before rethrowing.
            Dispose();
            throw;
        }
    }
    static MemoryMappedFile Open(string id, string kind, int capacity, bool create)
    {
        // The Local\ prefix scopes the name to the session. CreateNew throws if the name already
        // exists, and OpenExisting throws if it does not.
        var name = "Local\\RF4Peer-" + id + "-" + kind;
        return create ? MemoryMappedFile.CreateNew(name, capacity + Header) : MemoryMappedFile.OpenExisting(name);
    }
    /// <summary>
    /// Offsets 32 to 63 stay as created, so the sequence reads zero and Read reports nothing until
    /// the first Write.
    /// </summary>
    void Init(MemoryMappedViewAccessor view, int capacity)
    {
        view.Write(0, 827147858);
        view.Write(4, 1);
        view.Write(8, capacity);
        view.Write(12, pid);
        view.WriteArray(16, generation, 0, 16);
    }
    void Check(MemoryMappedViewAccessor view, int capacity)
    {
        var actual = new byte[16];
        view.ReadArray(16, actual, 0, 16);
        if (view.ReadInt32(0) != 827147858 || view.ReadInt32(4) != 1 || view.ReadInt32(8) != capacity || view.ReadInt32(12) != pid || !actual.SequenceEqual(generation))
            throw new InvalidDataException("联机共享内存版本或实例不匹配");
    }
    internal byte[] ReadSelf(ref long previous) => Read(self, SelfCapacity, ref previous);
    internal byte[] ReadPeers(ref long previous) => Read(peers, PeerCapacity, ref previous);
    /// <summary>
    /// Seqlock reader that returns null when there is nothing new or consistent. Nothing new means
    /// a zero sequence (never written), an odd one (write in progress), or one equal to previous
    /// (already read). It also rejects a length outside 1..capacity and a heartbeat in the future
    /// or more than 2000 ms old. Example: previous 4, sequence 6, length 100, heartbeat now-300
    /// returns 100 bytes and sets previous to 6.
    /// </summary>
    internal static byte[] Read(MemoryMappedViewAccessor view, int capacity, ref long previous)
    {
        var sequence = view.ReadInt64(32);
        if (sequence == 0 || (sequence & 1) != 0 || sequence == previous) return null;
        // Keeps the length, heartbeat and payload reads from moving ahead of the sequence read.
        Thread.MemoryBarrier();
        var length = view.ReadInt32(48);
        var heartbeat = view.ReadUInt64(40);
        var now = GetTickCount64();
        if (length < 1 || length > capacity || heartbeat > now || now - heartbeat > 2000) return null;
        var bytes = new byte[length];
        view.ReadArray(Header, bytes, 0, length);
        Thread.MemoryBarrier();
        // A changed sequence means a writer overlapped the copy; the bytes are dropped and
        // previous is left alone, so the next poll tries again.
        if (sequence != view.ReadInt64(32)) return null;
        previous = sequence;
        return bytes;
    }
    internal void WritePeers(byte[] data) { Write(peers, PeerCapacity, data); }
    internal void WriteSelf(byte[] data) { Write(self, SelfCapacity, data); }
    /// <summary>
    /// Makes the sequence odd before touching the payload and then advances it to the next even
    /// value, e.g. 4, then 5 during the copy, then 6. Data longer than capacity throws before the
    /// header changes. Empty data is written, but readers reject length 0.
    /// </summary>
    internal static void Write(MemoryMappedViewAccessor view, int capacity, byte[] data)
    {
        if (data.Length > capacity) throw new InvalidDataException("共享内存快照过大");
        var sequence = view.ReadInt64(32) | 1;
        view.Write(32, sequence);
        Thread.MemoryBarrier();
        view.WriteArray(Header, data, 0, data.Length);
        view.Write(48, data.Length);
        view.Write(40, GetTickCount64());
        Thread.MemoryBarrier();
        view.Write(32, sequence + 1);
    }
    /// <summary>
    /// Views are released before the maps that back them.
    /// </summary>
    public void Dispose()
    {
        if (self != null) self.Dispose();
        if (peers != null) peers.Dispose();
        if (selfMap != null) selfMap.Dispose();
        if (peerMap != null) peerMap.Dispose();
    }
}

sealed class PeerSettings
{
    public int send_hz { get; set; } = 10;
    public int send_detail { get; set; } = 2;
    public int receive_detail { get; set; } = 2;
    /// <summary>
    /// Applies to defaults and loaded values alike: frequency 3 to 10, both detail levels 0 to 2.
    /// </summary>
    internal void Validate()
    {
        if (send_hz < 3 || send_hz > 10 || send_detail < 0 || send_detail > 2 || receive_detail < 0 || receive_detail > 2)
            throw new InvalidDataException("联机配置：频率 3–10 Hz，细节 0–2");
    }
    internal static string Path => System.IO.Path.Combine(Program.Data, "peer-settings.json");
    /// <summary>
    /// Prefers the file under Program.Data, falls back to one beside the executable, and uses
    /// defaults when neither exists.
    /// </summary>
    internal static PeerSettings Load()
    {
        var path = Path;
        if (!File.Exists(path)) path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "peer-settings.json");
        var settings = File.Exists(path) ? Program.Json.Deserialize<PeerSettings>(File.ReadAllText(path)) : new PeerSettings();
        settings.Validate();
        return settings;
    }
}

/// <summary>
/// Sent to the worker as a single JSON line. The start fields hold UTC ticks of the parent and game
/// processes, which Main compares to catch reused pids.
/// </summary>
sealed class PeerBootstrap
{
    public int parent { get; set; }
    public long parent_start { get; set; }
    public int game { get; set; }
    public int avatar { get; set; }
    public long game_start { get; set; }
    public string directory { get; set; }
    public string bridge { get; set; }
    public string token { get; set; }
    public PeerSettings settings { get; set; }
}

static class PeerWorker
{
    internal static async Task Supervise(GameLaunch game, string token)
    {
        // The worker is rewritten from the embedded resource on every call, replacing any copy
        // already in the presence directory.
        var dest = System.IO.Path.Combine(game.PresenceDirectory, "RF4PeerClient.exe");
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RF4PeerClient.exe"))
        {
            if (stream == null) throw new InvalidDataException("独立联机组件缺失");
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                PresenceWire.SaveBytes(dest, ms.ToArray());
            }
        }
        // Companion files are extracted beside the worker under resource names prefixed with
        // "tv.link."; any one missing aborts supervision.
        foreach (var name in new[] { "TVLinkImporter.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("tv.link." + name))
            {
                if (stream == null) throw new InvalidDataException("视频链接组件缺失：" + name);
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    PresenceWire.SaveBytes(System.IO.Path.Combine(game.PresenceDirectory, name), ms.ToArray());
                }
            }
        }
        // Built once and resent unchanged to every restarted worker, so settings-file edits apply
        // only to the next Supervise call.
        var config = new PeerBootstrap
        {
            parent = Process.GetCurrentProcess().Id,
            parent_start = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks,
            avatar = game.AvatarId,
            game = game.Process.Id,
            game_start = game.Process.StartTime.ToUniversalTime().Ticks,
            directory = game.PresenceDirectory,
            bridge = game.BridgeId,
            token = token,
            settings = PeerSettings.Load()
        };
        // Counts consecutive short-lived worker runs to scale the restart delay.
        var failures = 0;
        while (!game.Process.HasExited)
        {
            using (Process worker = Process.Start(new ProcessStartInfo(dest)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardInput = true,
                WorkingDirectory = game.PresenceDirectory
            }))
            {
                // The configuration, including the token, goes over stdin rather than the command
                // line. A worker that has already died breaks the pipe; it is counted as a failure
                // below.
                try { worker.StandardInput.WriteLine(Program.Json.Serialize(config)); worker.StandardInput.Flush(); }
                catch (IOException) { }
                var started = Stopwatch.StartNew();
                try
                {
                    // Polls about every 16 ms, calling game.Pump on this caller's context between
                    // checks.
                    while (!game.Process.HasExited && !worker.HasExited)
                    {
                        game.Pump();
                        await Task.Delay(16);
                    }
                }
                finally
                {
                    // Closing the pipe completes the worker's pending Console.ReadLine, which Main
                    // treats as a request to stop. The worker then gets 5 s, waited on a pool
                    // thread, before it is killed.
                    worker.StandardInput.Close();
                    if (!worker.HasExited)
                    {
                        if (!await Task.Run(() => worker.WaitForExit(5000))) worker.Kill();
                    }
                }
                // Once the game has exited, supervision ends without writing a status file or
                // delaying.
                if (game.Process.HasExited) break;
                // A run longer than 30 s resets the count, so the status shows 1 and the next
                // delay is 500 ms.
                if (started.Elapsed.TotalSeconds > 30) failures = 0;
                Program.Save(System.IO.Path.Combine(game.PresenceDirectory, "worker-status.json"), Program.Json.Serialize(new
                {
                    state = "restarting",
                    exit = worker.ExitCode,
                    failures = ++failures
                }));
            }
            // Delay is 500 ms per consecutive failure, capped at 10 s; e.g. three quick crashes
            // wait 1500 ms, twenty or more wait 10000 ms.
            await Task.Delay(Math.Min(10000, 500 * failures));
        }
    }
    /// <summary>
    /// Exit codes: 2 for no input line or one over 16384 characters, 3 for a process identity
    /// mismatch, 1 for any exception (only its type name goes to stderr), and 0 otherwise.
    /// </summary>
    internal static int Main(string[] args)
    {
        try
        {
            var line = Console.ReadLine();
            if (line == null || line.Length > 16384) return 2;
            var config = Program.Json.Deserialize<PeerBootstrap>(line);
            config.settings.Validate();
            // GetProcessById throws when a pid is not running, which ends in exit code 1.
            using (Process parent = Process.GetProcessById(config.parent), process = Process.GetProcessById(config.game))
            {
                // Start times guard against pid reuse: a different process with the same id
                // returns 3. They are compared to within a second, since Mono derives them from
                // the clocks at each read and two reads differ by milliseconds.
                if (Math.Abs(parent.StartTime.ToUniversalTime().Ticks - config.parent_start) >= TimeSpan.TicksPerSecond || Math.Abs(process.StartTime.ToUniversalTime().Ticks - config.game_start) >= TimeSpan.TicksPerSecond) return 3;
                // These settings are process-wide. The callback accepts a server certificate only
                // when the hash of its raw data equals EndpointSettings.Current.api_pin, whatever
                // chain errors are reported.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.DefaultConnectionLimit = 16;
                ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => cert != null && Program.Hash(cert.GetRawCertData()) == EndpointSettings.Current.api_pin;
                using (var game = GameLaunch.AttachPeer(process, config.directory, config.bridge, config.avatar))
                {
                    // Completes when either the launcher or the game exits, checked every 500 ms.
                    var watchdog = Task.Run(async () =>
                    {
                        while (!parent.HasExited && !process.HasExited) await Task.Delay(500);
                    });
                    // Completes when the launcher sends another line or closes the pipe in
                    // Supervise's finally block.
                    var stdin = Task.Run(() => Console.ReadLine());
                    var peer = new PresenceClient(game, config.token, config.settings).RunWorker();
                    Task.WhenAny(peer, watchdog, stdin).GetAwaiter().GetResult();
                    // Only a finished client has its result observed, so its exception yields exit
                    // code 1. Otherwise the game is disposed and 0 returned without waiting on the
                    // client.
                    if (peer.IsCompleted) peer.GetAwaiter().GetResult();
                }
            }
            return 0;
        }
        catch (Exception e) { Console.Error.WriteLine("peer-worker: " + e.GetType().Name); return 1; }
    }
}
