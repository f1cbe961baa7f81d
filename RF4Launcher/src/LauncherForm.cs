/*
 * Holds the launcher window and the login and choices it keeps in launcher.json. Every button goes
 * through Run, which drops a click while another action is in progress, and through Report, which
 * logs any failure and shows it in the status line. The saved state is written back after each
 * change. A launch checks the token and the running game, checks the folder if it has not been
 * checked yet, starts the game, then follows the session in the background until it ends, disposes
 * it and clears running. The update check fetches and verifies a newer build, then schedules its
 * installation.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>The launcher's saved state: the login and the chosen game.</summary>
internal sealed class LauncherState {
    /// <summary>
    /// token, username and logon come together from a login reply; sign-out clears all three, but a
    /// password change keeps username.
    /// </summary>
    public string token { get; set; }
    public string username { get; set; }
    public string logon { get; set; }
    public string game { get; set; }
    /// <summary>
    /// Stored as a character id, not a list position; CharacterChoices.Index and Id convert between
    /// the two.
    /// </summary>
    public int avatar { get; set; }
    internal static string Path { get { return System.IO.Path.Combine(Program.Data, "launcher.json"); } }
    internal static LauncherState Load() {
        // A missing file, a document that deserializes to null, or a read error all give a default
        // state; errors are recorded, not shown.
        try { if (File.Exists(Path)) return Program.Json.Deserialize<LauncherState>(File.ReadAllText(Path)) ?? new LauncherState(); }
        catch (Exception e) { Diagnostics.Record("读取登录器设置", e); }
        return new LauncherState();
    }
    internal void Save() { Program.Save(Path, Program.Json.Serialize(this)); }
}

/// <summary>
/// The main window: account, character, game folder check and repair, launch, the dialogs and
/// the update check.
/// </summary>
internal sealed class LauncherForm : Form {
    /// <summary>
    /// Field initializers run before the constructor body, so the controls below can already read
    /// saved.
    /// </summary>
    readonly LauncherState saved = LauncherState.Load();
    readonly TextBox user = new TextBox(), password = new TextBox(), game = new TextBox();
    readonly ComboBox avatar = new ComboBox();
    readonly Label account = new Label(), status = new Label();
    /// <summary>
    /// Assigned later in the constructor; the loot button's lambda reads it only when clicked,
    /// after that assignment.
    /// </summary>
    readonly LootRewardsController loot;
    /// <summary>
    /// The one game this window started, or null; it blocks a second launch until that session
    /// ends.
    /// </summary>
    GameLaunch running;
    /// <summary>
    /// Touched only on the UI thread, where click handlers and await continuations run, so no lock
    /// is needed.
    /// </summary>
    bool busy;

    internal LauncherForm(bool launchSaved) {
        Text = "RF4 登录器"; ClientSize = new Size(560, 470); StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        BackColor = Palette.Surface; ForeColor = Palette.Ink; Font = new Font("Microsoft YaHei UI", 10f);
        Field("账号", user, 20, 20, 250); Field("密码", password, 290, 20, 250); password.UseSystemPasswordChar = true;
        Button(20, 75, "注册", () => SignIn("register")); Button(150, 75, "登录", () => SignIn("login"));
        // The user box keeps its text, because ShowAccount fills it only when a username is saved.
        Button(280, 75, "退出登录", () => { saved.token = saved.username = saved.logon = null; saved.Save(); ShowAccount(); return Task.CompletedTask; });
        account.SetBounds(20, 118, 520, 24); account.ForeColor = Palette.Muted; Controls.Add(account);
        Controls.Add(new Label { Text = "角色", Bounds = new Rectangle(20, 150, 60, 24), ForeColor = Palette.Muted });
        avatar.DropDownStyle = ComboBoxStyle.DropDownList; avatar.SetBounds(80, 147, 190, 28);
        foreach (int id in CharacterChoices.Ids) avatar.Items.Add("角色 " + id);
        avatar.SelectedIndex = CharacterChoices.Index(saved.avatar);
        avatar.SelectedIndexChanged += (s, e) => { saved.avatar = CharacterChoices.Id(avatar.SelectedIndex); saved.Save(); };
        Controls.Add(avatar);
        Field("游戏程序 rf4_x64.exe", game, 20, 185, 390); game.ReadOnly = true; game.Text = saved.game ?? "";
        Button(420, 208, "选择", Choose);
        Button(20, 250, "快速检查", () => Check(false)); Button(150, 250, "完整检查", () => Check(true)); Button(280, 250, "路径检查", PathCheck);
        Button(20, 295, "账号安全", Security); Button(150, 295, "联机设置", () => { using (var f = new PeerSettingsForm()) f.ShowDialog(this); return Task.CompletedTask; });
        Button(280, 295, "福袋奖励", () => loot.Open()); Button(410, 295, "检查更新", CheckUpdate);
        var launch = Button(20, 340, "启动游戏", Launch); launch.SetBounds(20, 340, 520, 45); launch.BackColor = Color.FromArgb(52, 136, 122);
        status.SetBounds(20, 395, 520, 65); status.ForeColor = Palette.Muted; Controls.Add(status);
        // The token is read through the lambda at each use, so the controller sees later sign-ins
        // and sign-outs.
        loot = new LootRewardsController(() => saved.token);
        FormClosed += (s, e) => loot.Dispose();
        ShowAccount();
        // The saved launch goes through Run as well, so busy also guards it.
        if (launchSaved) Shown += async (s, e) => await Run(Launch);
    }

    void Field(string label, TextBox box, int x, int y, int width) {
        Controls.Add(new Label { Text = label, Bounds = new Rectangle(x, y, width, 22), ForeColor = Palette.Muted });
        box.SetBounds(x, y + 23, width, 28); box.BackColor = Palette.Field; box.ForeColor = Palette.Ink; box.MaxLength = 128;
        Controls.Add(box);
    }
    Button Button(int x, int y, string text, Func<Task> action) {
        var button = new Button { Text = text, Bounds = new Rectangle(x, y, 120, 34), FlatStyle = FlatStyle.Flat };
        // The handler cannot throw, because Report catches every exception from the action.
        button.Click += async (s, e) => await Run(action);
        Controls.Add(button); return button;
    }
    /// <summary>One action at a time.</summary>
    async Task Run(Func<Task> action) {
        // A click during another action is dropped, not queued.
        if (busy) return;
        busy = true;
        try { await Report(action); }
        finally { busy = false; }
    }
    /// <summary>A failure is shown in the status line and recorded.</summary>
    async Task Report(Func<Task> action) {
        try { await action(); }
        catch (Exception e) { Diagnostics.Record("登录器操作", e); status.Text = PathAccess.UserMessage(e, "登录器操作"); }
    }
    /// <summary>
    /// Repair and download progress arrive from other threads; BeginInvoke posts the update without
    /// waiting for the UI.
    /// </summary>
    void Status(string text) { if (InvokeRequired) BeginInvoke((Action)(() => status.Text = text)); else status.Text = text; }
    void ShowAccount() { account.Text = string.IsNullOrEmpty(saved.token) ? "未登录" : "已登录：" + saved.username; if (saved.username != null) user.Text = saved.username; }

    async Task SignIn(string action) {
        // The username is trimmed and the password is not, both here and in the request.
        if (user.Text.Trim().Length == 0 || password.Text.Length == 0) { status.Text = "请输入账号和密码"; return; }
        // With raw false, a server refusal becomes an exception with the server's text, which
        // Report shows; no token is sent.
        var reply = Program.Object(await Api.Request("/launcher/api/" + action, "POST", Program.Json.Serialize(new { username = user.Text.Trim(), password = password.Text }), null, null, false));
        saved.token = Program.Str(reply, "token"); saved.username = Program.Str(reply, "username"); saved.logon = Program.Str(reply, "logon");
        // A failed request throws before this line, so the password box keeps its text.
        saved.Save(); password.Clear(); ShowAccount(); status.Text = action == "register" ? "注册成功，已登录" : "登录成功";
    }

    Task Choose() {
        using (var dialog = new OpenFileDialog { Filter = "rf4_x64.exe|rf4_x64.exe", Title = "选择游戏目录中的 rf4_x64.exe" })
            if (dialog.ShowDialog(this) == DialogResult.OK) { game.Text = saved.game = dialog.FileName; saved.Save(); }
        return Task.CompletedTask;
    }

    /// <summary>Checks the game folder; when the repair needs the full installer, asks for it and repairs with it.</summary>
    async Task Check(bool full) {
        // The first pass has no installer. RepairSourceNeeded asks for the full archive; if the
        // user cancels, the method returns without the completion message, and a failure of the
        // second pass reaches Report.
        try { await ClientRepair.EnsureAsync(game.Text, Status, null, full); }
        catch (RepairSourceNeeded e) {
            status.Text = e.Message;
            using (var dialog = new OpenFileDialog { Filter = "rf4_25034_win64.7z|*.7z", Title = "选择完整安装包" }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                await ClientRepair.EnsureAsync(game.Text, Status, dialog.FileName, full);
            }
        }
        status.Text = "游戏目录检查完成";
    }

    Task PathCheck() {
        // On success the status line shows the data directory that was checked.
        try { PathAccess.CheckEnvironment(game.Text); status.Text = "路径检查通过：" + Program.Data; }
        catch (Exception e) { Diagnostics.Record("路径检查", e); status.Text = PathAccess.UserMessage(e, "路径检查"); }
        return Task.CompletedTask;
    }

    Task Security() {
        // The saved username is used when there is one, otherwise the typed name, trimmed.
        using (var form = new AccountSecurityForm(saved.username ?? user.Text.Trim())) {
            form.ShowDialog(this);
            // A changed password ends the saved login.
            if (form.PasswordChanged) { saved.token = saved.logon = null; saved.Save(); ShowAccount(); }
        }
        return Task.CompletedTask;
    }

    async Task Launch() {
        if (string.IsNullOrEmpty(saved.token)) { status.Text = "请先登录账号"; return; }
        if (running != null) { status.Text = "游戏已在运行"; return; }
        // A thrown check stops the launch, but a cancelled archive choice returns normally, so the
        // game is still started.
        if (!ClientRepair.AssemblyAlreadyChecked(game.Text)) await Check(false);
        // running is assigned only if Start returns; a failed start leaves it null.
        var launch = running = GameLaunch.Start(game.Text, CharacterChoices.Id(avatar.SelectedIndex), saved.token, saved.logon);
        status.Text = "游戏已启动";
        // The session is followed to its end without holding the window's other actions.
        _ = Report(async () => {
            try { await new PresenceClient(launch, saved.token).Run(); }
            finally { launch.Dispose(); running = null; }
            status.Text = "游戏已退出";
        });
    }

    /// <summary>
    /// A build newer than this one is downloaded, checked and recorded, then handed to the
    /// installer, which replaces the launcher after it exits.
    /// </summary>
    async Task CheckUpdate() {
        // Verify rejects a malformed record before any field is converted below.
        var update = Updater.Verify(await Api.Request("/launcher/latest.json", "GET", null, null, null, false));
        int build = Convert.ToInt32(update["build"]);
        // For example, a record with build 114 against Build 114 stops here, while 115 goes on to
        // download.
        if (build <= Updater.Build) { status.Text = "已是最新版本"; return; }
        long size = Convert.ToInt64(update["size"]); string hash = Program.Str(update, "sha256");
        string target = Path.Combine(Program.Data, "versions", build.ToString(), "RF4Launcher.exe");
        // The download runs on a pool thread and reports progress through Status, which marshals
        // to the UI.
        await Task.Run(() => ResumableDownload.Fetch(Api.Origin + "/launcher/releases/" + build + "/RF4Launcher.exe", target, size, hash, "登录器更新", Status));
        // Checked again after the download: the record is saved and the installer scheduled only
        // after the file on disk matches the size and hash.
        Updater.VerifyDownload(target, size, hash);
        Program.Save(Path.Combine(Program.Data, "verified-update.json"), Program.Json.Serialize(update));
        UpdateInstaller.Schedule(target, size, hash);
        status.Text = "更新已下载，将在登录器退出后安装";
    }
}
