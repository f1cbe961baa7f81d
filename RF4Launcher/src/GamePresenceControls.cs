/*
 * Connects a launcher to a running game through files in a shared presence directory, plus a web
 * API for announcements and loot rewards. PresenceControls reads a small text file of toggles and
 * renders PNG status panels for every toggle combination ahead of time. AnnouncementClient polls
 * for announcements, writes each one to a file, waits for the game to echo its id in an
 * acknowledgement file, and then confirms it to the server. LootRewardsController polls loot state
 * on a timer and shows LootRewardsForm, where the user assigns a ticket to a skill. A failed claim
 * is retried with the identical request. LootRewardsTests drives the form through a fake API under
 * a real message pump.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;

sealed class PresenceControls
{
    /// <summary>
    /// Holds both the control text file and the rendered texture PNGs.
    /// </summary>
    readonly string directory;
    internal bool VoiceMic { get; private set; }
    internal long Revision { get; private set; }
    internal bool ShowPlayers { get; private set; } = true;
    internal bool SyncEnabled { get; private set; } = true;
    /// <summary>
    /// The constructor always calls Refresh, which resets this true initializer to false straight
    /// away, so voice stays off unless a recent v2 file turns it on.
    /// </summary>
    internal bool VoiceReceive { get; private set; } = true;

    /// <summary>
    /// Passing render as false skips asset and texture creation and only loads the current toggle
    /// state.
    /// </summary>
    internal PresenceControls(string path, bool render = true)
    {
        directory = path;
        if (render)
        {
            VoiceIconAssets.Ensure(directory);
            RenderTextures();
        }
        Refresh();
    }

    internal void Refresh()
    {
        // The voice flags are reset on every call, so a missing, oversized, malformed or stale
        // file leaves voice off. Revision, ShowPlayers and SyncEnabled keep their previous values
        // in those cases.
        VoiceReceive = false;
        VoiceMic = false;
        string file = Path.Combine(directory, "presence-controls.txt");
        if (!File.Exists(file)) return;
        try
        {
            string text;
            // ReadWrite and Delete sharing lets the writing process keep the file open, or replace
            // it, while it is being read here.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Files over 256 bytes are rejected without being read, which leaves every field
                // as it was.
                if (stream.Length > 256) return;
                using (StreamReader reader = new StreamReader(stream)) text = reader.ReadToEnd();
            }
            // Fields are separated by single spaces, so a doubled space produces an empty field
            // that fails validation. Example: "v2 7 1 0 1 1" gives revision 7, players on, sync
            // off, voice on and mic on.
            string[] fields = text.Trim().Split(' ');
            long revision;
            // v1 must have exactly 4 fields and v2 exactly 6. The revision must parse as a
            // non-negative long, and every flag must be exactly "0" or "1". Any violation returns
            // before anything is assigned.
            if (((fields.Length != 4 || fields[0] != "v1")
                && (fields.Length != 6 || fields[0] != "v2"))
                || !long.TryParse(fields[1], out revision)
                || revision < 0
                || (fields[2] != "0" && fields[2] != "1")
                || (fields[3] != "0" && fields[3] != "1")) return;
            if (fields.Length == 6)
            {
                if ((fields[4] != "0" && fields[4] != "1") || (fields[5] != "0" && fields[5] != "1")) return;
                // Voice flags count only if the file was written within the last 2 seconds; a
                // future timestamp gives a negative age and is ignored. A file written 1.5 s ago
                // turns voice on, while one written 2.5 s ago leaves voice off but still applies
                // players and sync.
                TimeSpan age = DateTime.UtcNow - File.GetLastWriteTimeUtc(file);
                if (age.TotalMilliseconds >= 0 && age.TotalMilliseconds < 2000)
                {
                    VoiceReceive = fields[4] == "1";
                    // The mic depends on receive, so "v2 3 1 1 0 1" yields VoiceMic false.
                    VoiceMic = VoiceReceive && fields[5] == "1";
                }
            }
            // Assigned only after full validation, so a rejected file never changes the public
            // state partway.
            Revision = revision;
            ShowPlayers = fields[2] == "1";
            SyncEnabled = fields[3] == "1";
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Draws 2×2×2×2×6 = 96 panels named by flags and status, for example
    /// presence-controls-1011-3.png. Files that already exist are skipped, so only missing ones are
    /// drawn.
    /// </summary>
    void RenderTextures()
    {
        for (int players = 0; players < 2; players++)
        for (int sync = 0; sync < 2; sync++)
        for (int voice = 0; voice < 2; voice++)
        for (int mic = 0; mic < 2; mic++)
        for (int voiceStatus = 0; voiceStatus < 6; voiceStatus++)
        {
            string path = Path.Combine(directory, "presence-controls-"
                + players + sync + voice + mic + "-" + voiceStatus + ".png");
            if (File.Exists(path)) continue;
            // The image is saved under a .pending name and moved into place only after the bitmap
            // is disposed. Readers therefore never see a half-written PNG at the final name.
            string pending = path + ".pending";
            // Four 80-pixel rows at an 88-pixel pitch: the last row starts at 264 and ends at 344,
            // which sets the image height.
            using (Bitmap bitmap = new Bitmap(480, 344, PixelFormat.Format32bppArgb))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font title = new Font("Microsoft YaHei UI", 25, FontStyle.Regular, GraphicsUnit.Pixel))
            using (Font key = new Font("Microsoft YaHei UI", 18, FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush white = new SolidBrush(Color.White))
            using (SolidBrush gray = new SolidBrush(Color.FromArgb(210, 224, 231)))
            using (SolidBrush panel = new SolidBrush(Color.FromArgb(225, 15, 30, 39)))
            {
                graphics.Clear(Color.Transparent);
                graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                for (int row = 0; row < 4; row++)
                {
                    int y = row * 88;
                    // Row 0 maps to players, 1 to sync, 2 to voice and 3 to mic.
                    bool enabled = row == 0 ? players == 1
                        : row == 1 ? sync == 1
                        : row == 2 ? voice == 1 : mic == 1;
                    graphics.FillRectangle(panel, 0, y, 480, 80);
                    // A 6-pixel accent strip is green when the row is on and orange when it is
                    // off.
                    using (SolidBrush accent = new SolidBrush(enabled
                        ? Color.FromArgb(111, 225, 181) : Color.FromArgb(247, 163, 104)))
                        graphics.FillRectangle(accent, 0, y, 6, 80);
                    string name = row == 0 ? "人物显示："
                        : row == 1 ? "联机同步："
                        : row == 2 ? "附近语音（15米）：" : "麦克风：";
                    string status = enabled ? "开" : "关";
                    // The mic row, when on, shows connection state instead of on/off. Statuses 2
                    // to 5 each get their own text; 0 and 1 both fall through to the last text.
                    if (row == 3 && mic == 1)
                        status = voiceStatus == 3 ? "已开启"
                            : voiceStatus == 2 ? "请重新开麦"
                            : voiceStatus == 4 ? "设备不可用"
                            : voiceStatus == 5 ? "连接中断" : "连接中";
                    // Status 5 also overrides the voice row's label when voice is on.
                    if (row == 2 && voice == 1 && voiceStatus == 5)
                        status = "断线";
                    graphics.DrawString(name + status, title, white, 18, y + 21);
                    // Key hints are drawn at the right edge; the voice row draws an empty string.
                    graphics.DrawString(row == 0 ? "F8" : row == 1 ? "F9"
                        : row == 2 ? "" : "~", key, gray, 425, y + 27);
                }
                bitmap.Save(pending, ImageFormat.Png);
            }
            // The move runs outside the using block so the PNG file handle is already released.
            File.Move(pending, path);
        }
    }
}

/// <summary>
/// Lower-case property names match the JSON keys deserialized by Program.Json.
/// </summary>
sealed class AnnouncementEvent
{
    public long id { get; set; }
    public string text { get; set; }
    public long expires_at { get; set; }
}
sealed class AnnouncementReply
{
    public long cursor { get; set; }
    public long server_time { get; set; }
    public AnnouncementEvent @event { get; set; }
}
sealed class AnnouncementClient
{
    readonly GameLaunch game;
    readonly string token;
    readonly Func<string> scene;
    public AnnouncementClient(GameLaunch g, string t, Func<string> current)
    { game = g; token = t; scene = current; }
    /// <summary>
    /// Builds the announcement file body as "&lt;id&gt;\n&lt;text&gt;", for example id 7 with text
    /// "hi" gives "7\nhi". Line breaks and NUL are banned from the text so the first newline is the
    /// only separator. Bad events throw, and Run catches them.
    /// </summary>
    internal static string Directive(AnnouncementEvent e)
    {
        if (e == null || e.id <= 0 || string.IsNullOrWhiteSpace(e.text) || e.text.Length > 512
            || e.text.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
            throw new InvalidDataException("公告内容无效");
        return e.id.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + e.text;
    }
    public async System.Threading.Tasks.Task Run()
    {
        string path = Path.Combine(game.PresenceDirectory, "announcement.txt");
        string ack = Path.Combine(game.PresenceDirectory, "announcement-queued.txt");
        string state = Path.Combine(game.PresenceDirectory, "announcement-cursor.txt");
        // Resumes from the saved cursor. A missing, unparseable or negative value starts at -1,
        // which is sent as after=-1.
        long cursor = File.Exists(state) && long.TryParse(File.ReadAllText(state), out long saved) && saved >= 0
            ? saved : -1;
        // Loops until the game process exits and waits 3 s after every iteration, including failed
        // ones.
        while (!game.Process.HasExited)
        {
            try
            {
                string url = "/launcher/api/announcements?after="
                    + cursor.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string response = await Api.Request(url, "GET", null, token, null, false);
                AnnouncementReply reply = Program.Json.Deserialize<AnnouncementReply>(response);
                // The cursor may stay the same (no new event) but must never move backwards.
                if (reply == null || reply.cursor < 0 || reply.cursor < cursor)
                    throw new InvalidDataException("公告游标无效");
                if (reply.@event != null)
                {
                    AnnouncementEvent e = reply.@event;
                    if (e.id != reply.cursor) throw new InvalidDataException("公告编号无效");
                    // Display time is expires_at minus server_time, clamped to 0..180 seconds, so
                    // only the server's clock decides the length. A difference of 60 gives 60 s,
                    // 400 gives 180, and -5 gives 0.
                    int visibleSeconds = (int)Math.Max(0, Math.Min(180,
                        e.expires_at - reply.server_time));
                    DateTime deadline = DateTime.UtcNow.AddSeconds(visibleSeconds);
                    // Expired events are never written for display, but the file is still cleared
                    // and the cursor still advances.
                    if (visibleSeconds > 0)
                    {
                        Program.Save(path, Directive(e));
                        bool queued = false;
                        while (!game.Process.HasExited && DateTime.UtcNow < deadline)
                        {
                            // The game acknowledges by writing the id to the ack file; it is
                            // polled every 250 ms until the deadline.
                            if (File.Exists(ack) && File.ReadAllText(ack).Trim()
                                == e.id.ToString(System.Globalization.CultureInfo.InvariantCulture))
                            { queued = true; break; }
                            await System.Threading.Tasks.Task.Delay(250);
                        }
                        // The server is told only when the game acknowledged in time. If this POST
                        // throws, the catch skips clearing the file and advancing the cursor, so
                        // the same event is fetched again.
                        if (queued) await Api.Request("/launcher/api/announcements",
                            "POST", Program.Json.Serialize(new { id = e.id }), token, null, false);
                    }
                    // Clears the display file so the game does not show the announcement again.
                    Program.Save(path, "");
                }
                cursor = reply.cursor;
                // Persisting the cursor lets a restarted launcher skip events it has already
                // handled.
                Program.Save(state, cursor.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                try
                {
                    // Any failure's message is written to the error file; only an IOException from
                    // that write itself is swallowed.
                    Program.Save(Path.Combine(game.PresenceDirectory, "announcement-error.txt"), e.Message);
                }
                catch (IOException) { }
            }
            await System.Threading.Tasks.Task.Delay(3000);
        }
    }
}

sealed class LootTicket
{
    public long id { get; set; }
    public double remaining { get; set; }
    /// <summary>
    /// This is the text shown in the ticket drop-down: the remaining percentage to one decimal
    /// place, plus the id.
    /// </summary>
    public override string ToString()
    { return "熟练度 +" + remaining.ToString("0.0") + "%  ·  奖励 " + id; }
}

sealed class LootSkill
{
    public long skill_id { get; set; }
    public string name { get; set; }
    public double points { get; set; }
    /// <summary>
    /// At 100 points a full marker is appended; UpdateEnabled and Claim refuse such skills.
    /// </summary>
    public override string ToString()
    {
        return name + "  " + points.ToString("0.0") + "%"
            + (points >= 100 ? "（已满）" : "");
    }
}

sealed class LootState
{
    public LootTicket[] tickets { get; set; }
    public LootSkill[] skills { get; set; }
}

sealed class LootClaim
{
    public double gain { get; set; }
    public double remaining { get; set; }
}

sealed class LootRewardsForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Takes (path, method, body); the controller supplies it with the auth token already bound.
    /// </summary>
    readonly System.Func<string, string, string, System.Threading.Tasks.Task<string>> request;
    /// <summary>
    /// Set true while a claim POST is in flight; Reload, SetState and Claim do nothing meanwhile.
    /// </summary>
    bool working;
    /// <summary>
    /// Non-null while a claim's outcome is unknown. The frozen ticket and skill ids below make a
    /// retry resend an identical body.
    /// </summary>
    string retryID;
    long retryTicket;
    long retrySkill;
    internal readonly System.Windows.Forms.ComboBox tickets = new System.Windows.Forms.ComboBox();
    internal readonly System.Windows.Forms.ComboBox skills = new System.Windows.Forms.ComboBox();
    internal readonly System.Windows.Forms.Button claim = new System.Windows.Forms.Button();
    internal readonly System.Windows.Forms.Button refresh = new System.Windows.Forms.Button();
    readonly System.Windows.Forms.Label status = new System.Windows.Forms.Label();

    public bool Working { get { return working; } }
    /// <summary>
    /// Lets the timer pop the window up without taking focus from the game.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }

    public LootRewardsForm(System.Func<string, string, string, System.Threading.Tasks.Task<string>> api)
    {
        request = api;
        Text = "福袋奖励 · 自选熟练度";
        ClientSize = new System.Drawing.Size(520, 340);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        TopMost = true;
        Font = new System.Drawing.Font("Microsoft YaHei UI", 10F);
        BackColor = System.Drawing.Color.FromArgb(22, 35, 42);
        ForeColor = System.Drawing.Color.White;

        Controls.Add(new System.Windows.Forms.Label { Text = "福袋已自动打开", Bounds = new System.Drawing.Rectangle(24, 20, 470, 35), Font = new System.Drawing.Font(Font.FontFamily, 18, System.Drawing.FontStyle.Bold) });
        Controls.Add(new System.Windows.Forms.Label { Text = "物品、技能点直接到账。熟练度由你选择，关闭后仍保留。", Bounds = new System.Drawing.Rectangle(24, 64, 475, 42) });
        // DropDownList allows only listed items, so SelectedItem is always a ticket or a skill
        // object.
        tickets.DropDownStyle = skills.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        tickets.SetBounds(24, 116, 472, 30);
        skills.SetBounds(24, 162, 472, 30);
        tickets.ForeColor = skills.ForeColor = System.Drawing.Color.Black;
        tickets.AccessibleName = "待领取奖励";
        skills.AccessibleName = "选择技能";
        claim.ForeColor = refresh.ForeColor = System.Drawing.Color.White;
        claim.BackColor = refresh.BackColor = System.Drawing.Color.FromArgb(43, 78, 90);
        Controls.Add(tickets); Controls.Add(skills);
        // Starts disabled; UpdateEnabled enables it once a valid choice exists.
        claim.Text = "领取到所选技能"; claim.SetBounds(24, 210, 205, 38); claim.Enabled = false; Controls.Add(claim);
        refresh.Text = "刷新奖励"; refresh.SetBounds(245, 210, 118, 38); Controls.Add(refresh);
        var later = new System.Windows.Forms.Button { Text = "稍后选择", ForeColor = System.Drawing.Color.White, BackColor = System.Drawing.Color.FromArgb(43, 78, 90), Bounds = new System.Drawing.Rectangle(379, 210, 117, 38) };
        Controls.Add(later);
        // Closing only hides the choice, and pending tickets stay on the server.
        later.Click += delegate { Close(); };
        status.SetBounds(24, 265, 472, 60); Controls.Add(status);

        tickets.SelectedIndexChanged += delegate { UpdateEnabled(); };
        skills.SelectedIndexChanged += delegate { UpdateEnabled(); };
        claim.Click += async delegate { await Claim(); };
        refresh.Click += async delegate { await Reload(); };
    }

    void UpdateEnabled()
    {
        LootSkill s = skills.SelectedItem as LootSkill;
        // Enabled when idle and either a retry is pending, in which case selections are ignored,
        // or a ticket and a skill under 100 % are selected.
        claim.Enabled = !working && (retryID != null
            || (tickets.SelectedItem != null && s != null && s.points < 100));
    }

    public void SetState(LootState state)
    {
        // Ignored during a request or pending retry so the lists cannot change under a frozen
        // choice.
        if (working || retryID != null || IsDisposed) return;
        LootTicket oldTicket = tickets.SelectedItem as LootTicket;
        LootSkill oldSkill = skills.SelectedItem as LootSkill;
        tickets.Items.Clear(); skills.Items.Clear();
        tickets.Items.AddRange(state.tickets ?? new LootTicket[0]);
        skills.Items.AddRange(state.skills ?? new LootSkill[0]);
        // Keeps the previous ticket by id and otherwise falls back to the first one.
        if (tickets.Items.Count > 0) tickets.SelectedItem =
            System.Linq.Enumerable.Cast<LootTicket>(tickets.Items)
                .FirstOrDefault(x => oldTicket != null && x.id == oldTicket.id) ?? tickets.Items[0];
        // A skill is reselected only if one was chosen before and still exists; otherwise none is
        // selected, so the user must pick one explicitly.
        if (oldSkill != null) skills.SelectedItem =
            System.Linq.Enumerable.Cast<LootSkill>(skills.Items).FirstOrDefault(x => x.skill_id == oldSkill.skill_id);
        status.Text = tickets.Items.Count == 0 ? "暂无待领取熟练度。" : "请选择技能后领取；达到 100% 后，剩余额度继续保留。";
        UpdateEnabled();
    }

    public async System.Threading.Tasks.Task Reload()
    {
        // Returns while a claim is in flight, so the claim path controls when the lists are
        // refreshed.
        if (working) return;
        try
        {
            string response = await request("/launcher/api/loot", "GET", null);
            LootState state = Program.Json.Deserialize<LootState>(response);
            SetState(state);
        }
        catch (Exception e) { if (!IsDisposed) status.Text = e.Message; }
    }

    internal async System.Threading.Tasks.Task Claim()
    {
        if (working) return;
        LootTicket ticket = tickets.SelectedItem as LootTicket;
        LootSkill skill = skills.SelectedItem as LootSkill;
        // A new request id is made only when no retry is pending; during a retry the current
        // selections are ignored.
        if (retryID == null)
        {
            if (ticket == null || skill == null || skill.points >= 100) return;
            // The id is a GUID in "N" format (32 hex digits) and is stored with the choice for
            // identical resends.
            retryID = Guid.NewGuid().ToString("N"); retryTicket = ticket.id; retrySkill = skill.skill_id;
        }
        working = true;
        claim.Enabled = tickets.Enabled = skills.Enabled = refresh.Enabled = false;
        try
        {
            string body = Program.Json.Serialize(new { loot_id = retryTicket, skill_id = retrySkill, request_id = retryID });
            string response = await request("/launcher/api/loot/claim", "POST", body);
            LootClaim result = Program.Json.Deserialize<LootClaim>(response);
            // Clears retry state before the IsDisposed check so a closed form does not keep a
            // stale retry.
            retryID = null; working = false;
            if (IsDisposed) return;
            claim.Text = "领取到所选技能";
            claim.Enabled = tickets.Enabled = skills.Enabled = refresh.Enabled = true;
            // Reload replaces the status text, so the success message is set afterwards to stay
            // visible.
            await Reload();
            if (!IsDisposed) status.Text = "领取已确认，本次新增 " + result.gain.ToString("0.0")
                + "%；此奖励剩余 " + result.remaining.ToString("0.0") + "%。";
        }
        catch (Exception e)
        {
            working = false;
            if (!IsDisposed)
            {
                // A LootChoiceException (HTTP 400 or 409) drops the retry and unlocks every
                // control. Any other error keeps retryID, so the lists stay locked and the button
                // resends the same request.
                if (e is LootChoiceException) { retryID = null; tickets.Enabled = skills.Enabled = refresh.Enabled = true; claim.Text = "领取到所选技能"; }
                else claim.Text = "重试本次领取";
                status.Text = e.Message; UpdateEnabled();
            }
        }
    }
}

/// <summary>Invalidated retry; the next Claim starts a fresh request.</summary>
sealed class LootChoiceException : Exception
{
    public LootChoiceException(string message) : base(message) { }
}

sealed class LootRewardsController : IDisposable
{
    /// <summary>
    /// Returns the current auth token, which is compared on every poll against active, the token
    /// used last time.
    /// </summary>
    readonly Func<string> token;
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so Poll and the form share state without locks.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 5000 };
    /// <summary>
    /// Ticket ids already shown, which are used to auto-open the window only for new tickets.
    /// </summary>
    readonly System.Collections.Generic.HashSet<long> seen = new System.Collections.Generic.HashSet<long>();
    string active;
    bool polling, disposed;
    LootRewardsForm window;

    public LootRewardsController(Func<string> current)
    {
        token = current;
        timer.Tick += async delegate { await Poll(false); };
        timer.Start();
    }

    /// <summary>
    /// Turns an HTTP error response into a typed exception. The message comes from the body's
    /// "error" key, or a fixed fallback text if parsing throws. HTTP 400 and 409 become
    /// LootChoiceException and other statuses InvalidOperationException.
    /// </summary>
    async System.Threading.Tasks.Task<string> Request(string auth, string path, string method, string body)
    {
        try { return await Api.Request(path, method, body, auth, null, true); }
        catch (System.Net.WebException e)
        {
            using (System.Net.HttpWebResponse response = e.Response as System.Net.HttpWebResponse)
            {
                if (response != null) using (System.IO.StreamReader reader =
                    new System.IO.StreamReader(response.GetResponseStream()))
                {
                    string text = await reader.ReadToEndAsync();
                    string message; try { message = Program.Str(Program.Object(text), "error"); }
                    catch { message = "奖励请求失败，请稍后重试。"; }
                    if (response.StatusCode == System.Net.HttpStatusCode.Conflict || response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                        throw new LootChoiceException(message);
                    throw new InvalidOperationException(message);
                }
            }
            // With no HTTP response, for example a timeout, the original exception is rethrown, so
            // the form keeps the retry.
            throw;
        }
    }

    public System.Threading.Tasks.Task Open()
    {
        return Poll(true);
    }

    async System.Threading.Tasks.Task Poll(bool manual)
    {
        // The polling flag stops a tick from overlapping a request that is still being awaited.
        if (disposed || polling) return;
        string auth = token();
        // A changed token clears seen ids and closes the window, because that window's requests
        // are bound to the old token.
        if (auth != active) { active = auth; seen.Clear(); if (window != null && !window.IsDisposed) window.Close(); window = null; }
        // Without a token, a manual open prompts for login and a timer tick returns silently.
        if (string.IsNullOrEmpty(auth)) { if (manual) System.Windows.Forms.MessageBox.Show("请先登录账号。", "福袋奖励"); return; }
        polling = true;
        try
        {
            string response = await Request(auth, "/launcher/api/loot", "GET", null);
            LootState state = Program.Json.Deserialize<LootState>(response);
            // Drops the result if the controller was disposed or the account changed during the
            // await.
            if (disposed || token() != auth) return;
            LootTicket[] tickets = state.tickets ?? new LootTicket[0];
            // With ticket 42 already seen, a poll returning only 42 opens nothing and just
            // refreshes an open, idle window.
            bool fresh = System.Linq.Enumerable.Any(tickets, x => !seen.Contains(x.id));
            if (manual || fresh)
            {
                if (window == null || window.IsDisposed) window = new LootRewardsForm((path, method, body) => Request(auth, path, method, body));
                // Only a manual open activates the window; timer pop-ups rely on
                // ShowWithoutActivation.
                window.SetState(state); window.Show(); if (manual) window.Activate();
                foreach (LootTicket ticket in tickets) seen.Add(ticket.id);
            }
            else if (window != null && !window.IsDisposed && !window.Working) window.SetState(state);
        }
        catch (Exception e) { if (manual && !disposed) System.Windows.Forms.MessageBox.Show(e.Message, "福袋奖励"); }
        finally { polling = false; }
    }

    public void Dispose()
    {
        // Sets disposed first so any poll still awaiting discards its result and shows no dialogs.
        disposed = true; timer.Stop(); timer.Dispose();
        if (window != null && !window.IsDisposed) window.Close();
    }
}

/// <summary>
/// Writes PASS or the exception text to loot-ui-tests.txt and sets exit code 1 on failure.
/// </summary>
static class LootRewardsTests
{
    [STAThread]
    static void Main()
    {
        // A real message pump gives awaits, focus and window activation their normal ordering.
        System.Windows.Forms.Application.EnableVisualStyles();
        // An invisible host form keeps the message loop alive until the tests close it.
        System.Windows.Forms.Form host = new System.Windows.Forms.Form
        {
            ShowInTaskbar = false,
            Opacity = 0
        };
        host.Shown += async delegate
        {
            try { await Run(); System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loot-ui-tests.txt"), "PASS explicit choice, full skill, same-request retry, close persistence, in-flight close\n"); }
            catch (Exception e) { System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loot-ui-tests.txt"), e.ToString()); Environment.ExitCode = 1; }
            finally { host.Close(); }
        };
        System.Windows.Forms.Application.Run(host);
    }

    static void Check(bool ok, string message) { if (!ok) throw new Exception(message); }

    static async System.Threading.Tasks.Task Run()
    {
        // Tracks the POST count, the first POST body and whether the ticket is still pending on
        // the fake server.
        int posts = 0; string firstBody = null; bool pending = true;
        LootState state = new LootState
        {
            tickets = new LootTicket[] { new LootTicket { id = 42, remaining = 1 } },
            skills = new LootSkill[]
            {
                new LootSkill { skill_id = 1, name = "浮子钓鱼", points = 28.5 },
                new LootSkill { skill_id = 11, name = "海钓", points = 100 }
            }
        };
        Func<string, string, string, System.Threading.Tasks.Task<string>> api = (path, method, body) =>
        {
            if (method == "GET") return System.Threading.Tasks.Task.FromResult(Program.Json.Serialize(new LootState
            {
                tickets = pending ? state.tickets : new LootTicket[0],
                skills = state.skills
            }));
            // The first POST fails with an error that is not a LootChoiceException, which forces
            // the retry path.
            if (++posts == 1) { firstBody = body; throw new TimeoutException("模拟响应丢失，请重试本次领取"); }
            // The retry must resend the exact first body, meaning the same request id, ticket and
            // skill, before the ticket is marked claimed.
            Check(body == firstBody, "retry changed id or selection"); pending = false;
            return System.Threading.Tasks.Task.FromResult("{\"gain\":1,\"remaining\":0}");
        };

        using (LootRewardsForm form = new LootRewardsForm(api))
        {
            form.SetState(state);
            Check(form.skills.SelectedIndex == -1 && !form.claim.Enabled, "skill selected automatically");
            await form.Claim(); Check(posts == 0, "no choice credited reward");
            // Index 1 is the 100-point skill, which must keep claiming disabled.
            form.skills.SelectedIndex = 1; Check(!form.claim.Enabled, "full skill enabled");
            await form.Claim(); Check(posts == 0, "full skill posted");
            form.skills.SelectedIndex = 0; Check(form.claim.Enabled, "valid selection disabled");
            form.Show(); System.Windows.Forms.Application.DoEvents();
            using (Bitmap image = new Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                image.Save(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loot-choice-preview.png"));
            }
            await form.Claim();
            // After the failure the claim button is enabled for retry while the lists stay locked.
            Check(posts == 1 && form.claim.Enabled && !form.skills.Enabled, "ambiguous retry controls wrong");
            // SetState is ignored during the retry, and the resent claim succeeds; the following
            // Reload then returns no tickets.
            form.SetState(state); await form.Claim();
            Check(posts == 2 && form.tickets.Items.Count == 0, "retry did not confirm state");
        }
        using (LootRewardsForm form = new LootRewardsForm(api))
        {
            // Closing without claiming must post nothing.
            form.SetState(state); form.Close(); Check(posts == 2, "closing claimed reward");
        }
        System.Threading.Tasks.TaskCompletionSource<string> completion = new System.Threading.Tasks.TaskCompletionSource<string>();
        // The request stays unfinished until the form is closed and disposed; completing it
        // afterwards must not touch disposed controls.
        LootRewardsForm inFlight = new LootRewardsForm((path, method, body) => completion.Task);
        inFlight.SetState(state); inFlight.skills.SelectedIndex = 0;
        System.Threading.Tasks.Task running = inFlight.Claim(); inFlight.Close(); inFlight.Dispose();
        completion.SetResult("{\"gain\":1,\"remaining\":0}"); await running;
    }
}
