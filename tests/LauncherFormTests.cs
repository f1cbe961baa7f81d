using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class LauncherFormTests {
    static Control Find(Form form, string text) { return form.Controls.Cast<Control>().First(c => c.Text == text); }
    static async Task Until(Form form, string label) {
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 20000; await Task.Delay(20))
            if (form.Controls.OfType<Label>().Any(l => l.Text == label)) return;
        throw new TimeoutException("no label " + label);
    }

    [Fact]
    public void RegisteredLoginSurvivesARestartOfTheWindow() {
        string name = "form" + DateTime.UtcNow.Ticks % 100000000;
        UiThread.Run(async () => {
            using (var form = new LauncherForm(false)) {
                form.Show();
                var boxes = form.Controls.OfType<TextBox>().ToArray();
                boxes[0].Text = name; boxes[1].Text = "";
                ((Button)Find(form, "注册")).PerformClick();
                await Until(form, "请输入账号和密码");
                boxes[1].Text = "password-" + name;
                ((Button)Find(form, "注册")).PerformClick();
                await Until(form, "已登录：" + name);
            }
            using (var form = new LauncherForm(false)) {
                form.Show();
                await Until(form, "已登录：" + name);
                ((Button)Find(form, "退出登录")).PerformClick();
                await Until(form, "未登录");
            }
        });
        Assert.Null(LauncherState.Load().token);
    }
}
