/*
 * Drives LauncherForm on a UI thread by clicking its buttons and waiting for the status labels it
 * shows. One test checks that a login survives a new window. The other checks that the game button
 * starts the game, refuses while it runs, and starts it again after it exits. Find and Until look
 * up controls by their visible text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class LauncherFormTests {
    static Control Find(Form form, string text) { return form.Controls.Cast<Control>().First(c => c.Text == text); }
    /// <summary>
    /// Polls every 20 ms for up to 20 s with Task.Delay, so the UI thread keeps handling messages
    /// while it waits.
    /// </summary>
    static async Task Until(Form form, string label) {
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 20000; await Task.Delay(20))
            if (form.Controls.OfType<Label>().Any(l => l.Text == label)) return;
        throw new TimeoutException("no label " + label);
    }

    [Fact]
    public void RegisteredLoginSurvivesARestartOfTheWindow() {
        // A name built from the clock ticks gives each run a new account.
        string name = "form" + DateTime.UtcNow.Ticks % 100000000;
        UiThread.Run(async () => {
            using (var form = new LauncherForm(false)) {
                form.Show();
                var boxes = form.Controls.OfType<TextBox>().ToArray();
                // The empty password must be refused with a prompt before the second click
                // registers.
                boxes[0].Text = name; boxes[1].Text = "";
                ((Button)Find(form, "注册")).PerformClick();
                await Until(form, "请输入账号和密码");
                boxes[1].Text = "password-" + name;
                ((Button)Find(form, "注册")).PerformClick();
                await Until(form, "已登录：" + name);
            }
            // A new window must restore the saved login. Logging out there clears the token
            // checked after the UI run.
            using (var form = new LauncherForm(false)) {
                form.Show();
                await Until(form, "已登录：" + name);
                ((Button)Find(form, "退出登录")).PerformClick();
                await Until(form, "未登录");
            }
        });
        Assert.Null(LauncherState.Load().token);
    }

    [Fact]
    public void TheWindowStaysFreeWhileTheGameRunsAndStartsItAgainAfterItExits() {
        var user = StandInClient.Register("window");
        // A saved state makes the form start already logged in.
        new LauncherState { token = Program.Str(user, "token"), username = Program.Str(user, "username"), logon = Program.Str(user, "logon") }.Save();
        string exe = LaunchTests.GameFolder();
        // Prepares the copied game folder from the update archive before the form launches it.
        ClientRepair.Ensure(exe, s => { }, Path.Combine(Environment.GetEnvironmentVariable("RF4_TEST_OUT"), "Update", "rf4_25034_win64.7z"), false);
        var running = typeof(LauncherForm).GetField("running", BindingFlags.NonPublic | BindingFlags.Instance);
        UiThread.Run(async () => {
            using (var form = new LauncherForm(false)) {
                form.Show();
                form.Controls.OfType<TextBox>().ToArray()[2].Text = exe;
                string first = null;
                for (int start = 0; start < 2; start++) {
                    ((Button)Find(form, "启动游戏")).PerformClick();
                    await Until(form, "游戏已启动");
                    var launch = (GameLaunch)running.GetValue(form);
                    // Each start must create a new presence directory.
                    Assert.NotEqual(first, launch.PresenceDirectory);
                    first = launch.PresenceDirectory;
                    ((Button)Find(form, "启动游戏")).PerformClick();
                    await Until(form, "游戏已在运行");
                    ((Button)Find(form, "路径检查")).PerformClick();
                    await Until(form, "路径检查通过：" + Program.Data);
                    // Writing game-exit.txt ends the game, so the loop can start it a second time.
                    File.WriteAllText(Path.Combine(launch.PresenceDirectory, "game-exit.txt"), "0");
                    await Until(form, "游戏已退出");
                }
            }
        });
    }
}
