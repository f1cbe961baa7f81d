using System;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>
/// One started game (launcher side) or the game the worker attached to (worker side), with the
/// presence directory and bridge id that the game's mod shares with the worker.
/// </summary>
internal sealed class GameLaunch : IDisposable {
    internal Process Process { get; private set; }
    internal string PresenceDirectory { get; private set; }
    internal PeerMemory PeerMemory { get; private set; }
    internal string BridgeId { get; private set; }
    internal int AvatarId { get; private set; }
    private LaunchDiagnostics diagnostics;
    private GameRoute route;
    private bool mapReady, exitRecorded;
    private long selfSequence;
    private readonly object exitGate = new object();

    /// <summary>
    /// Named mappings shared across processes exist only on Windows; elsewhere the presence files
    /// carry the same data.
    /// </summary>
    private static bool SharedMemory { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

    internal static GameLaunch AttachPeer(Process process, string directory, string bridge, int avatar) {
        return new GameLaunch {
            Process = process, PresenceDirectory = directory, BridgeId = bridge, AvatarId = avatar,
            PeerMemory = SharedMemory ? new PeerMemory(bridge, process.Id, false) : null
        };
    }

    /// <summary>
    /// Starts the game in its folder with the launch arguments. The logon document from the login
    /// reply is advertised through a game route and left in the presence directory for the mod.
    /// </summary>
    internal static GameLaunch Start(string executable, int avatar, string token, string logon) {
        var launch = new GameLaunch { BridgeId = Guid.NewGuid().ToString("N"), AvatarId = CharacterChoices.Normalize(avatar) };
        launch.PresenceDirectory = Path.Combine(Program.Data, "presence", launch.BridgeId);
        Directory.CreateDirectory(launch.PresenceDirectory);
        launch.diagnostics = new LaunchDiagnostics(Path.Combine(Program.Data, "launches"));
        try {
            if (!string.IsNullOrEmpty(logon)) {
                launch.route = new GameRoute(EndpointRoutes.ApiRing, 8445, token, EndpointSettings.Current.api_pin);
                Program.Save(Path.Combine(launch.PresenceDirectory, "logon.xml"), launch.route.Advertise(logon));
            }
            var start = new ProcessStartInfo(executable, launch.diagnostics.Arguments) {
                UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(executable))
            };
            start.EnvironmentVariables["RF4_PRESENCE_DIR"] = launch.PresenceDirectory;
            start.EnvironmentVariables["RF4_BRIDGE_ID"] = launch.BridgeId;
            launch.Process = new Process { StartInfo = start, EnableRaisingEvents = true };
            launch.Process.Exited += delegate { launch.RecordExit(); };
            launch.Process.Start();
            if (SharedMemory) launch.PeerMemory = new PeerMemory(launch.BridgeId, launch.Process.Id, true);
            return launch;
        } catch (Exception e) {
            int pid = 0;
            try { if (launch.Process != null) pid = launch.Process.Id; } catch (InvalidOperationException) { }
            launch.diagnostics.Failed(e, pid);
            launch.Dispose();
            throw;
        }
    }

    /// <summary>The launcher's tick: notes the moment the game first reports a level scene.</summary>
    internal void Pump() {
        if (mapReady || diagnostics == null) return;
        string scene = null;
        try {
            if (PeerMemory != null) {
                byte[] self = PeerMemory.ReadSelf(ref selfSequence);
                if (self != null) scene = PresenceClient.Parse(Encoding.UTF8.GetString(self)).scene;
            } else {
                string path = Path.Combine(PresenceDirectory, "self.txt");
                if (File.Exists(path)) scene = PresenceClient.Parse(File.ReadAllText(path)).scene;
            }
        } catch (Exception e) when (e is IOException || e is FormatException) { }
        if (scene != null && scene.StartsWith("level_", StringComparison.Ordinal)) { mapReady = true; diagnostics.Ready(Process.Id); }
    }

    /// <summary>
    /// Records the exit once, from the Exited event or from Dispose, whichever comes first, so the
    /// event never reads a process that Dispose has released.
    /// </summary>
    private void RecordExit() { lock (exitGate) { if (exitRecorded) return; exitRecorded = true; diagnostics.Exited(Process.Id, Process.ExitCode); } }

    public void Dispose() {
        if (route != null) route.Dispose();
        if (PeerMemory != null) PeerMemory.Dispose();
        if (Process == null) return;
        try { if (diagnostics != null && Process.HasExited) RecordExit(); } catch (InvalidOperationException) { }
        lock (exitGate) { exitRecorded = true; Process.Dispose(); }
    }
}

/// <summary>
/// Per-attempt launch records: the game's player log and session.json with how the attempt
/// ended. Writing them never fails the launch.
/// </summary>
internal sealed class LaunchDiagnostics {
    internal string Folder { get; private set; }
    internal string PlayerLog { get { return Path.Combine(Folder, "Player.log"); } }
    internal string Arguments { get { return "-region CN -locale zh-CN -logFile " + Program.Quote(PlayerLog); } }
    private bool mapReady;
    private string failure;

    internal LaunchDiagnostics(string root) {
        Folder = Path.Combine(root, "launch-diagnostics", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(Folder);
    }
    internal void Failed(Exception error, int pid) { failure = error.GetType().Name; Write("failed", pid, null); }
    internal void Ready(int pid) { mapReady = true; Write("running", pid, null); }
    internal void Exited(int pid, int exitCode) { Write(exitCode != 0 ? "crashed" : "exited", pid, exitCode); }
    private void Write(string state, int pid, int? exitCode) {
        try {
            Program.Save(Path.Combine(Folder, "session.json"), Program.Json.Serialize(new {
                state, pid, exit_code = exitCode, map_ready = mapReady, failure,
                player_log_exists = File.Exists(PlayerLog), updated_at = DateTime.UtcNow.ToString("o")
            }));
        } catch (Exception e) { Diagnostics.Record("launch-diagnostics", e); }
    }
}
