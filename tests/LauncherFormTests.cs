using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class LauncherFormTests {
    // Mono posts WinForms continuations to the thread that made the first control; the test
    // thread makes it, so a window thread that has ended never owns them.
    static LauncherFormTests() { WindowsFormsSynchronizationContext.AutoInstall.GetHashCode(); }
    static Control Find(Form form, string text) { return form.Controls.Cast<Control>().First(c => c.Text == text); }
    static void Pump(Func<bool> done) {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < 20000) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
    }

    [Fact]
    public void RegisteredLoginSurvivesARestartOfTheWindow() {
        string name = "form" + DateTime.UtcNow.Ticks % 100000000;
        using (var form = new LauncherForm(false)) {
            form.Show();
            var boxes = form.Controls.OfType<TextBox>().ToArray();
            boxes[0].Text = name; boxes[1].Text = "";
            ((Button)Find(form, "注册")).PerformClick();
            Assert.True(form.Controls.OfType<Label>().Any(l => l.Text == "请输入账号和密码"));
            boxes[1].Text = "password-" + name;
            ((Button)Find(form, "注册")).PerformClick();
            Pump(() => form.Controls.OfType<Label>().Any(l => l.Text == "已登录：" + name));
            Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "注册成功，已登录");
        }
        using (var form = new LauncherForm(false)) {
            form.Show();
            Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "已登录：" + name);
            ((Button)Find(form, "退出登录")).PerformClick();
            Pump(() => form.Controls.OfType<Label>().Any(l => l.Text == "未登录"));
        }
        Assert.Null(LauncherState.Load().token);
    }
}
