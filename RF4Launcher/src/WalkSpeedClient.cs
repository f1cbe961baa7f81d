/*
 * While the game process runs, polls the walk-speed status every two seconds and writes a one-line
 * directive, "end tick and multiplier", to walk-speed.txt in the presence directory. A failed
 * request or a bad reply writes "0 1" and the error text. When the loop ends, "0 1" is written
 * again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class WalkSpeedReply {
    public int multiplier { get; set; }
    public long remaining_ms { get; set; }
}

internal sealed class WalkSpeedClient {
    private readonly GameLaunch game;
    private readonly string token;
    [DllImport("kernel32.dll")] internal static extern ulong GetTickCount64();
    public WalkSpeedClient(GameLaunch g, string t) { game = g; token = t; }

    /// <summary>
    /// Validates the reply (multiplier 1 or 10, remaining 0 to 1800000 ms, clock not going
    /// backwards) and converts the remaining time into an end tick on the GetTickCount64 clock, at
    /// most 10 s ahead. Example: sent 1000, now 1300, remaining 5000 gives 4700 ms left and "6000
    /// 10"; remaining 60000 is capped to "11300 10".
    /// </summary>
    internal static string Directive(WalkSpeedReply r, ulong sent, ulong now) {
        if (r == null || r.remaining_ms < 0 || r.remaining_ms > 1800000 ||
            (r.multiplier != 1 && r.multiplier != 10) || now < sent) throw new InvalidDataException("饮品状态格式错误");
        if (r.multiplier == 1 || r.remaining_ms == 0) return "0 1\n";
        long remaining = r.remaining_ms - (long)(now - sent);
        if (remaining <= 0) return "0 1\n";
        return (now + (ulong)Math.Min(remaining, 10000L)).ToString(CultureInfo.InvariantCulture) + " 10\n";
    }

    public async Task Run() {
        string path = Path.Combine(game.PresenceDirectory, "walk-speed.txt");
        try {
            while (!game.Process.HasExited) {
                try {
                    // The tick is taken before the request so the request's round-trip time is
                    // subtracted from the remaining time.
                    ulong sent = GetTickCount64();
                    WalkSpeedReply status = Program.Json.Deserialize<WalkSpeedReply>(
                        await Api.Request("/launcher/api/walk-speed", "GET", null, token, null, false));
                    Program.Save(path, Directive(status, sent, GetTickCount64()));
                } catch (Exception ex) {
                    try {
                        Program.Save(path, "0 1\n");
                        Program.Save(Path.Combine(game.PresenceDirectory, "walk-speed-error.txt"), ex.Message);
                    } catch (IOException) { }
                }
                // The 10 s cap keeps the written end tick ahead of the next poll.
                await Task.Delay(2000);
            }
        } finally { try { Program.Save(path, "0 1\n"); } catch (IOException) { } }
    }
}
