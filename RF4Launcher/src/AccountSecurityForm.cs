/*
 * Shows a dialog where a user can change their password, set or replace a security question, or
 * reset a forgotten password with the security answer. Each request is posted to a launcher
 * security endpoint through Api.Request. The mode combo box decides which boxes are enabled, and
 * each switch clears the secret boxes. Both buttons run through Work, which holds a busy flag,
 * turns any exception into status text, and closes the form once a password change succeeds.
 * Callers read PasswordChanged and ChangedUsername after the dialog closes to learn whether saved
 * credentials for that account are now stale.
 */
using System; using System.Drawing; using System.Text; using System.Text.RegularExpressions; using System.Threading.Tasks; using System.Windows.Forms;

sealed class AccountSecurityForm : Form {
    /// <summary>
    /// Set only while Work runs an action; it blocks a second click from starting another request
    /// and stops the form from closing mid-request.
    /// </summary>
    bool busy;
    internal bool PasswordChanged { get; private set; }
    internal string ChangedUsername { get; private set; }
    /// <summary>
    /// Trimmed, so leading or trailing spaces never reach the account check in Submit or any
    /// request body.
    /// </summary>
    internal string Username { get { return user.Text.Trim(); } }
    readonly ComboBox mode = new ComboBox();
    readonly TextBox user = new TextBox(), current = new TextBox(), question = new TextBox(), answer = new TextBox(), next = new TextBox(), confirm = new TextBox();
    readonly Label status = new Label();
    readonly Button submit = new Button(), fetch = new Button();

    public AccountSecurityForm(string username) {
        Text = "账号安全"; ClientSize = new Size(500, 655); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        BackColor = Palette.Surface; ForeColor = Palette.Ink; Font = new Font("Microsoft YaHei UI", 10f);
        mode.DropDownStyle = ComboBoxStyle.DropDownList;
        mode.Items.AddRange(new object[] { "修改密码（验证当前密码）", "设置 / 更换密保（验证当前密码）", "忘记密码（验证密保答案）" });
        mode.SetBounds(25, 20, 450, 30); Controls.Add(mode);
        Field("账号", user, 65, false); user.Text = username;
        Field("当前密码", current, 135, true);
        Field("密保问题（不要填写答案）", question, 205, false);
        Field("密保答案（区分大小写）", answer, 275, true);
        Field("新密码（8–72字节）", next, 345, true);
        Field("再次输入新密码", confirm, 415, true);
        fetch.Text = "读取密保问题"; fetch.SetBounds(25, 490, 180, 35); Controls.Add(fetch);
        // Only enabled in recover mode (index 2); the server's question fills the question box,
        // which is read-only in that mode.
        fetch.Click += async (s, e) => await Work(async () => {
            var reply = Program.Object(await Api.Request("/launcher/api/security/question", "POST", Program.Json.Serialize(new { username = Username }), null, null, false));
            question.Text = Program.Str(reply, "question"); status.Text = "请输入密保答案及新密码";
        });
        submit.Text = "提交"; submit.SetBounds(295, 490, 180, 35); Controls.Add(submit);
        submit.Click += async (s, e) => await Work(Submit);
        AcceptButton = submit;
        status.SetBounds(25, 540, 450, 95); status.Text = "设置密保后可使用答案找回密码。答案仅用于校验，不保存明文。"; Controls.Add(status);
        FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        mode.SelectedIndexChanged += (s, e) => RefreshMode();
        // In recover mode a question fetched for one account must not stay visible after the
        // account name is edited.
        user.TextChanged += (s, e) => { if (mode.SelectedIndex == 2) question.Clear(); };
        // Setting the index fires SelectedIndexChanged, whose handler is attached just above, so
        // RefreshMode applies the starting enable states.
        mode.SelectedIndex = 0;
    }

    void Field(string label, TextBox box, int y, bool secret) {
        Controls.Add(new Label { Text = label, Bounds = new Rectangle(25, y, 450, 22), ForeColor = Palette.Muted });
        // MaxLength counts characters, while Submit separately enforces byte limits on the new
        // password and the answer.
        box.SetBounds(25, y + 25, 450, 28); box.UseSystemPasswordChar = secret; box.MaxLength = 128; box.BackColor = Palette.Field; box.ForeColor = Palette.Ink;
        Controls.Add(box);
    }

    void RefreshMode() {
        int selected = mode.SelectedIndex;
        // Index 0 (change) uses current and new password; 1 (setup) uses current password,
        // question and answer but no new password; 2 (recover) uses the fetched question, the
        // answer and a new password.
        current.Enabled = selected != 2; question.Enabled = selected != 0; question.ReadOnly = selected == 2; answer.Enabled = selected != 0;
        next.Enabled = confirm.Enabled = selected != 1; fetch.Enabled = selected == 2;
        current.Clear(); answer.Clear(); question.Clear(); next.Clear(); confirm.Clear();
    }

    async Task Work(Func<Task> action) {
        if (busy) return;
        // Every input that could start or alter a request is disabled for the duration of the
        // action.
        busy = true; mode.Enabled = user.Enabled = fetch.Enabled = submit.Enabled = false;
        try { await action(); }
        catch (Exception error) { status.Text = error.Message; }
        finally {
            // Fetch is re-enabled only in recover mode, matching RefreshMode.
            busy = false; submit.Enabled = mode.Enabled = user.Enabled = true; fetch.Enabled = mode.SelectedIndex == 2;
            // Close runs after busy is cleared, because the FormClosing handler cancels any close
            // while busy is true.
            if (PasswordChanged) Close();
        }
    }

    async Task Submit() {
        if (!Regex.IsMatch(Username, "^[a-zA-Z0-9_]{3,24}$")) throw new Exception("请输入有效账号");
        int selected = mode.SelectedIndex;
        // Length is counted in UTF-8 bytes, not characters: four CJK characters are 12 bytes and
        // pass, seven ASCII letters are 7 bytes and fail.
        if (selected != 1) { int length = Encoding.UTF8.GetByteCount(next.Text); if (length < 8 || length > 72 || next.Text != confirm.Text) throw new Exception("新密码需8–72字节，且两次输入一致"); }
        // Only the trimmed answer is measured against the 4–72 byte range.
        if (selected != 0) { int length = Encoding.UTF8.GetByteCount(answer.Text.Trim()); if (length < 4 || length > 72) throw new Exception("密保答案需4–72字节"); }
        string action = selected == 0 ? "change" : selected == 1 ? "setup" : "recover";
        // Every field is sent in every mode, and the path segment picks the server action. Any
        // exception thrown here reaches Work's catch and becomes the status text.
        await Api.Request("/launcher/api/security/" + action, "POST", Program.Json.Serialize(new { username = Username, current_password = current.Text, new_password = next.Text, question = question.Text, answer = answer.Text }), null, null, false);
        // Setup leaves PasswordChanged false, so the dialog stays open and no message box appears.
        if (selected == 1) status.Text = "密保已保存，请记住问题与答案。";
        else { PasswordChanged = true; ChangedUsername = Username; status.Text = "密码已修改，旧登录凭据失效。关闭本窗口后使用新密码登录。"; }
        current.Clear(); answer.Clear(); next.Clear(); confirm.Clear();
        // The message box is shown before Work's finally closes the form, so the user sees the
        // result first.
        if (selected != 1) MessageBox.Show(this, status.Text, "账号安全");
    }
}
