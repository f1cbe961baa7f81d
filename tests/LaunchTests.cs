/*
 * Starts the game executable, copied from the RF4_TEST_OUT build output, through GameLaunch.Start.
 * It then checks the session.json each launch records under Program.Data/launches. The test ends
 * the game by writing an exit code to game-exit.txt in the presence directory. WaitSession waits
 * for the process to exit, then for the session file with that pid to leave the running state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class LaunchTests {
    /// <summary>A game folder holding the game stand-in.</summary>
    internal static string GameFolder() {
        string folder = Path.Combine(Program.Data, "games", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Each call copies the executable into a new folder, so no two launches share a game
        // folder.
        File.Copy(Path.Combine(Environment.GetEnvironmentVariable("RF4_TEST_OUT"), "StandInGame", "rf4_x64.exe"), Path.Combine(folder, "rf4_x64.exe"));
        return Path.Combine(folder, "rf4_x64.exe");
    }
    [Fact]
    public void LaunchRunsTheWorkerAndRecordsACleanExit() {
        var user = StandInClient.Register("launch");
        using (var launch = GameLaunch.Start(GameFolder(), 7, Program.Str(user, "token"), Program.Str(user, "logon"))) {
            Task worker = new PresenceClient(launch, Program.Str(user, "token")).Run();
            string logon = File.ReadAllText(Path.Combine(launch.PresenceDirectory, "logon.xml"));
            Assert.Contains("<host>127.0.0.1</host>", logon);
            File.WriteAllText(Path.Combine(launch.PresenceDirectory, "self.txt"), "0 level_ban idle 1 2 3 0 0 0 1\n");
            // A network.json file shows the worker is running before the game is told to exit.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(launch.PresenceDirectory, "network.json")), 60000), "worker wrote no network.json");
            File.WriteAllText(Path.Combine(launch.PresenceDirectory, "game-exit.txt"), "0");
            // The worker task must end on its own once the game exits.
            Assert.True(worker.Wait(30000), "worker did not end with the game");
            var session = WaitSession(launch);
            Assert.Equal("exited", session["state"]);
            Assert.True((bool)session["map_ready"]);
            Assert.True((bool)session["player_log_exists"]);
        }
    }

    [Fact]
    public void CrashedGameIsRecorded() {
        using (var launch = GameLaunch.Start(GameFolder(), 0, null, null)) {
            File.WriteAllText(Path.Combine(launch.PresenceDirectory, "game-exit.txt"), "3");
            var session = WaitSession(launch);
            Assert.Equal("crashed", session["state"]);
            // A nonzero exit code is recorded as crashed, together with that code.
            Assert.Equal(3, session["exit_code"]);
            Assert.False((bool)session["map_ready"]);
        }
    }

    [Fact]
    public void AFailedStartIsRecordedWithoutItsMessage() {
        string missing = Path.Combine(Program.Data, "games", Guid.NewGuid().ToString("N"), "rf4_x64.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(missing));
        Exception error = Assert.ThrowsAny<Exception>(() => GameLaunch.Start(missing, 0, null, null));
        // Every session file is searched, since the failed launch's directory is not known to the
        // test.
        var failed = Directory.GetFiles(Path.Combine(Program.Data, "launches"), "session.json", SearchOption.AllDirectories)
            .Select(File.ReadAllText).Where(text => text.Contains("\"failed\"")).ToArray();
        Assert.NotEmpty(failed);
        Assert.DoesNotContain(failed, text => text.Contains(error.Message));
    }

    /// <summary>session.json of this launch once the game has exited.</summary>
    static System.Collections.Generic.Dictionary<string, object> WaitSession(GameLaunch launch) {
        Assert.True(launch.Process.WaitForExit(30000));
        int pid = launch.Process.Id;
        System.Collections.Generic.Dictionary<string, object> session = null;
        SpinWait.SpinUntil(() => Directory.GetFiles(Path.Combine(Program.Data, "launches"), "session.json", SearchOption.AllDirectories)
            .Select(f => Program.Object(File.ReadAllText(f))).Any(s => (session = s)["pid"].Equals(pid) && (string)s["state"] != "running"), 10000);
        Assert.Equal(pid, session["pid"]);
        return session;
    }
}
