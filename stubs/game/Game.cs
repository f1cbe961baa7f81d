// A plain stand-in for the game (rf4_x64.exe), not the game: it starts, writes a line to the
// player log named by -logFile, shows a window and stays up until the window is closed (exit code
// 0) or until a file game-exit.txt with an exit code appears in the presence directory the
// launcher hands it (RF4_PRESENCE_DIR). The game's mod is not rebuilt: runs and tests write the
// files it would write.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

static class Game {
    [STAThread]
    static int Main(string[] args) {
        int log = Array.IndexOf(args, "-logFile");
        if (log >= 0 && log + 1 < args.Length) File.AppendAllText(args[log + 1], "stand-in game started: " + string.Join(" ", args) + Environment.NewLine);
        string presence = Environment.GetEnvironmentVariable("RF4_PRESENCE_DIR") ?? "";
        int code = 0;
        var form = new Form { Text = "rf4_x64 (stand-in)", ClientSize = new Size(420, 120) };
        form.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "presence: " + presence + "\r\nbridge: " + Environment.GetEnvironmentVariable("RF4_BRIDGE_ID") });
        var timer = new Timer { Interval = 200, Enabled = true };
        timer.Tick += delegate {
            string exit = Path.Combine(presence, "game-exit.txt");
            if (presence.Length > 0 && File.Exists(exit) && int.TryParse(File.ReadAllText(exit).Trim(), out code)) form.Close();
        };
        Application.Run(form);
        return code;
    }
}
