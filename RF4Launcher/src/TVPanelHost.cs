/*
 * TVPanelHost runs the shared-television panel on its own background STA thread with a message
 * loop, and writes any exception to tv-panel-error.txt. TVPanel sends commands through
 * SharedTelevisionClient and writes placement offsets to it. A 100 ms timer polls two marker files
 * to toggle or show the window, refreshes labels and button states from client.Latest, and drives
 * the placement preview. While alive() is true, closing only hides the form; once it turns false
 * the timer ends the loop. The busy flag lets only one button action run at a time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class TVPanelHost {
    private readonly SharedTelevisionClient client;
    private readonly Func<bool> alive;
    private Thread thread;
    /// <summary>
    /// Set on the panel thread and read by Stop from another thread; it stays null until the panel
    /// has been constructed.
    /// </summary>
    private Form form;

    internal TVPanelHost(SharedTelevisionClient c, Func<bool> active) { client = c; alive = active; }

    internal void Start() {
        thread = new Thread(() => {
            try {
                using (TVPanel panel = new TVPanel(client, alive)) {
                    form = panel;
                    // The loop runs on a context with no main form, so the panel starts hidden and
                    // closing it does not end the loop; only an ExitThread call does.
                    Application.Run(panel.Context);
                }
            } catch (Exception ex) {
                // Write failures are swallowed so the background thread ends quietly.
                try { SharedTelevisionClient.Save(Path.Combine(client.DirectoryPath, "tv-panel-error.txt"), ex.Message); }
                catch { }
            }
        });
        thread.IsBackground = true;
        thread.Name = "Shared television controls";
        // WinForms controls and the file dialog used by the panel need a single-threaded
        // apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal void Stop() {
        Form current = form;
        // If the form is not yet created or has no handle, nothing is posted and the loop keeps
        // running until the timer sees alive() return false.
        if (current != null && current.IsHandleCreated) {
            // ExitThread acts on the calling thread's loop, so it is queued onto the panel thread;
            // a handle destroyed in the meantime raises InvalidOperationException, which is
            // ignored.
            try { current.BeginInvoke(new Action(() => Application.ExitThread())); }
            catch (InvalidOperationException) { }
        }
    }
}

internal sealed class TVPanel : Form {
    private readonly SharedTelevisionClient client;
    private readonly Func<bool> alive;
    /// <summary>
    /// Owns the panel's message loop; the timer ends it through ExitThread.
    /// </summary>
    internal readonly ApplicationContext Context = new ApplicationContext();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    private readonly Label status = new Label();
    private readonly Label playback = new Label();
    private readonly Label message = new Label();
    private readonly ComboBox videos = new ComboBox();
    private readonly NumericUpDown seek = new NumericUpDown();
    private readonly CheckBox preview = new CheckBox { Text = "显示摆放预览（绿色有效，红色超范围）", Checked = true, AutoSize = true };
    private readonly CheckBox mute = new CheckBox();
    private readonly Label linkLabel = new Label { AutoSize = true };
    private readonly FlowLayoutPanel placement = new FlowLayoutPanel();
    private readonly FlowLayoutPanel transport = new FlowLayoutPanel();
    private readonly Button place = new Button();
    private readonly Button move = new Button();
    private readonly Button left = new Button();
    private readonly Button right = new Button();
    private readonly Button remove = new Button();
    private readonly Button select = new Button();
    private readonly Button play = new Button();
    private readonly Button pause = new Button();
    private readonly Button jump = new Button();
    private readonly Button upload = new Button();
    private readonly Button import = new Button();
    private readonly TextBox share = new TextBox();
    /// <summary>
    /// openRequest and showRequest hold the last marker contents seen; only a new non-empty content
    /// triggers an action.
    /// </summary>
    private string openRequest = "";
    private string showRequest = "";
    /// <summary>
    /// Space-joined ids of the library last loaded into the combo box, so it is refilled only when
    /// the list changes.
    /// </summary>
    private string libraryKey = "";
    /// <summary>
    /// True while a button action runs; it disables the controls and suppresses the preview.
    /// </summary>
    private bool busy;

    internal TVPanel(SharedTelevisionClient c, Func<bool> active) {
        client = c;
        alive = active;
        Text = "共享电视";
        Size = new Size(690, 570);
        MinimumSize = new Size(670, 550);
        Font = new Font("Microsoft YaHei UI", 10);
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ShowInTaskbar = true;

        FlowLayoutPanel root = new FlowLayoutPanel {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12)
        };
        Controls.Add(root);
        // Labels wrap at 535 px and show at most 75 px of height.
        foreach (Label l in new[] { status, playback, message }) {
            l.AutoSize = true; l.MaximumSize = new Size(535, 75); l.Margin = new Padding(4, 6, 4, 6);
        }
        root.Controls.Add(status);
        root.Controls.Add(placement);
        placement.AutoSize = true;
        Add(placement, place, "确认摆放（耗1台）", () => ConfirmPlace());
        Add(placement, move, "移到前方", () => c.Send("move"));
        Add(placement, left, "左转15°", () => c.Rotate(-15));
        Add(placement, right, "右转15°", () => c.Rotate(15));
        Add(placement, remove, "结束本次摆放", () => ConfirmRemove());

        FlowLayoutPanel adjustments = new FlowLayoutPanel { AutoSize = true };
        root.Controls.Add(adjustments);
        // Defaults are not pushed to the client; only ValueChanged writes a value, for example 2.6
        // m forward until the user edits the field.
        Adjust(adjustments, "前方米", 0.5M, 5.5M, 2.6M, v => c.PlaceDistance = (float)v);
        Adjust(adjustments, "左右米", -3M, 3M, 0M, v => c.PlaceSide = (float)v);
        Adjust(adjustments, "离地米", 0M, 3M, 0M, v => c.PlaceHeight = (float)v);
        Adjust(adjustments, "朝向°", -180M, 180M, 0M, v => c.PlaceYaw = (float)v);
        root.Controls.Add(preview);
        // The timer updates the preview only while visible, so hiding must switch it off here.
        VisibleChanged += (s, e) => { if (!Visible) c.Preview(false); };
        root.Controls.Add(playback);
        FlowLayoutPanel playbackRow = new FlowLayoutPanel { AutoSize = true };
        videos.Width = 250;
        videos.DropDownStyle = ComboBoxStyle.DropDownList;
        playbackRow.Controls.Add(videos);
        Add(playbackRow, select, "使用此视频", () => {
            TVMedia selected = videos.SelectedItem as TVMedia;
            // The throw is caught by Add's handler and shown in the message label.
            if (selected == null) throw new InvalidOperationException("请选择一个视频");
            return c.Send("select", selected.id);
        });
        root.Controls.Add(playbackRow);
        linkLabel.Text = "抖音分享文案（导入完成后自动播放）";
        root.Controls.Add(linkLabel);
        FlowLayoutPanel linkRow = new FlowLayoutPanel { AutoSize = true };
        share.Width = 410; share.MaxLength = 8192; linkRow.Controls.Add(share);
        Add(linkRow, import, "导入链接并播放", ImportLink);
        root.Controls.Add(linkRow);

        root.Controls.Add(transport);
        transport.AutoSize = true;
        Add(transport, play, "播放", () => c.Send("play"));
        Add(transport, pause, "暂停", () => c.Send("pause"));
        // Maximum stays 0 until RefreshPanel sets it from the current media's duration.
        seek.Width = 65; seek.Maximum = 0; transport.Controls.Add(seek);
        Add(transport, jump, "跳至该秒", () => c.Send("seek", value: (double)seek.Value));
        mute.Text = "仅我静音"; mute.AutoSize = true; mute.Checked = c.Muted;
        mute.CheckedChanged += (s, e) => c.Muted = mute.Checked;
        root.Controls.Add(mute);

        root.Controls.Add(message);
        root.Controls.Add(new Label { Text = "使用背包中已有的电视；成功摆放消耗1台。\n仅支持抖音普通视频分享链接；不支持直播、其他平台或MP4直链，不限时长。\n调整距离、左右、离地高度、朝向后确认；移动和换片免费。\n结束摆放、切图或离线超90秒不返还；重新摆放消耗另一台。\n附近玩家可同步观看；F10打开面板。", AutoSize = true });
        // Once alive() returns false, a close request is allowed through.
        FormClosing += (s, e) => { if (alive()) { e.Cancel = true; Hide(); } };
        KeyPreview = true;
        string marker = Path.Combine(c.DirectoryPath, "tv-panel-open.txt");
        // Seeded with the current content so a request written before startup does not toggle the
        // window; the show marker is not seeded, so any non-empty content already in it shows the
        // panel on the first tick.
        openRequest = SharedTelevisionClient.Read(marker);
        string showMarker = Path.Combine(c.DirectoryPath, "tv-panel-show.txt");
        timer.Interval = 100;
        timer.Tick += (s, e) => {
            // Stops polling and ends the loop once the host reports it is no longer active.
            if (!alive()) { timer.Stop(); Context.ExitThread(); return; }
            string next = SharedTelevisionClient.Read(marker);
            if (next != "" && next != openRequest) {
                openRequest = next;
                // A new open request toggles visibility, while a new show request only shows the
                // panel.
                if (Visible) Hide(); else { Show(); Activate(); }
            }
            string request = SharedTelevisionClient.Read(showMarker);
            if (request != "" && request != showRequest) {
                showRequest = request;
                Show();
                Activate();
            }
            if (Visible) {
                RefreshPanel();
                // The preview is requested only while visible, enabled by the checkbox and no
                // action is running.
                c.Preview(preview.Checked && !busy);
            }
        };
        timer.Start();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        Keys key = keyData & Keys.KeyCode;
        // Bit 30 of lParam is set for auto-repeat, so holding F10 or Escape hides the panel once
        // instead of on each repeat.
        if ((key == Keys.F10 || key == Keys.Escape) && (msg.LParam.ToInt64() & (1L << 30)) == 0) Hide();
        // Both keys are reported as handled even on repeat, which keeps them from their default
        // handling, such as F10 menu activation.
        return key == Keys.F10 || key == Keys.Escape || base.ProcessCmdKey(ref msg, keyData);
    }

    private void Adjust(FlowLayoutPanel p, string label, decimal min, decimal max,
        decimal initial, Action<decimal> changed) {
        p.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(4, 9, 0, 0) });
        // The yaw field uses whole degrees in steps of 15; the others use one decimal in steps of
        // 0.1.
        NumericUpDown n = new NumericUpDown {
            Minimum = min, Maximum = max, Value = initial,
            DecimalPlaces = label == "朝向°" ? 0 : 1, Increment = label == "朝向°" ? 15 : 0.1M, Width = 62
        };
        n.ValueChanged += (s, e) => changed(n.Value);
        p.Controls.Add(n);
    }

    private Task ConfirmPlace() {
        DialogResult result = MessageBox.Show(this, "成功摆放将消耗1台电视；本次移动、导入抖音视频、换片和观看免费。" +
            "结束摆放不返还。确认摆放？", "摆放电视", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        // Cancel returns an already-cancelled task; awaiting it in Add throws
        // OperationCanceledException, shown as "cancelled, nothing charged".
        return result == DialogResult.OK ? client.Send("place") : Task.FromCanceled(new CancellationToken(true));
    }

    private Task ConfirmRemove() {
        DialogResult result = MessageBox.Show(this, "结束后不会返还电视，再次摆放需要另一台。确定结束？",
            "结束本次摆放", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        return result == DialogResult.OK ? client.Send("remove") : Task.FromCanceled(new CancellationToken(true));
    }

    /// <summary>
    /// Every button goes through here: a click while busy is ignored, and RefreshPanel runs before
    /// and after so the controls are disabled during the action.
    /// </summary>
    private void Add(FlowLayoutPanel panel, Button b, string title, Func<Task> action) {
        b.AutoSize = true; b.Text = title; panel.Controls.Add(b);
        b.Click += async (s, e) => {
            if (busy) return;
            busy = true; RefreshPanel();
            // action() is called inside the try, so both synchronous throws and faulted tasks end
            // up in the message label.
            try { await action(); message.Text = "操作完成"; }
            catch (OperationCanceledException) { message.Text = "已取消，未扣库存"; }
            catch (Exception ex) { message.Text = ex.Message; }
            finally { busy = false; RefreshPanel(); }
        };
    }

    private async Task Upload() {
        using (OpenFileDialog d = new OpenFileDialog {
            Title = "选择 H.264 / AAC 视频", Filter = "MP4 视频|*.mp4"
        }) {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            message.Text = "正在上传…";
            // Progress arrives off the UI thread and is marshalled with BeginInvoke, and skipped
            // once the form is disposed or has no handle.
            await client.Upload(d.FileName, n => {
                if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => message.Text = "上传 " + n + "%"));
            }, null);
        }
    }

    /// <summary>
    /// Needs a synchronized snapshot for the size limit. The share text is first passed to
    /// TVLinkPolicy.DouyinShare, then imported, registered with the server, selected and played.
    /// </summary>
    private async Task ImportLink() {
        TVReply snapshot = client.Latest;
        if (snapshot == null) throw new InvalidOperationException("请先恢复电视同步");
        TVLinkPolicy.DouyinShare(share.Text);
        TVLinkResult result = null;
        try {
            // TopMost is dropped so the import window can come in front, and it is restored in
            // finally whatever the outcome.
            TopMost = false;
            message.Text = "正在打开视频链接导入窗口…";
            result = await TVLinkClient.Import(share.Text, client.DirectoryPath,
                snapshot.config.max_upload_mb * 1048576L, true);
            message.Text = "服务器正在校验并导入抖音视频…";
            TVMedia media = await client.ImportDouyin(result.video_id, result.source_url);
            await client.Send("select", media.id); await client.Send("play");
        } finally {
            TopMost = true;
            if (!IsDisposed) Activate();
            // The local file from the import is deleted on success or failure; an IOException
            // during deletion is ignored.
            if (result != null && !string.IsNullOrEmpty(result.path) && File.Exists(result.path)) {
                try { File.Delete(result.path); } catch (IOException) { }
            }
        }
    }

    private void RefreshPanel() {
        TVReply snapshot = client.Latest;
        // The player's own television is the row whose owner equals the snapshot uid; at most the
        // first such row is used.
        TVRow own = snapshot == null ? null : snapshot.tvs.FirstOrDefault(x => x.owner == snapshot.uid);
        bool allowed = snapshot != null && snapshot.config.Allows(snapshot.scene);
        status.Text = client.Notice + (snapshot == null ? "" :
            "\n未使用电视：" + snapshot.inventory + " 台  |  定制商品已下架");
        TVMedia ownMedia = own == null || snapshot == null ? null : snapshot.library.FirstOrDefault(x => x.id == own.media);
        upload.Visible = false;
        linkLabel.Text = "仅支持抖音普通视频，不限时长；不支持直播、其他平台及MP4直链";
        if (snapshot != null && snapshot.config.placement_blocked)
            status.Text += "\n管理员已暂停新摆放电视；已有电视仍可使用。";
        playback.Text = own == null ? "你还没有摆放电视" :
            ownMedia == null ? "电视已摆放，请选择视频" :
            ownMedia.name + " · " + (own.playing ? "播放中" : "已暂停") + " · " +
            Math.Floor(own.position).ToString("0") + " / " + Math.Floor(own.duration).ToString("0") + "秒";
        if (!string.IsNullOrEmpty(client.DownloadNotice)) playback.Text += "   " + client.DownloadNotice;
        // tv-player-error.txt is shown only when the player has a television; two known prefixes
        // map to fixed texts and any other content is shown as is.
        string error = SharedTelevisionClient.Read(Path.Combine(client.DirectoryPath, "tv-player-error.txt")).Trim();
        if (own != null && error != "") playback.Text += "\n电视画面未就绪：" + (
            error.StartsWith("video-prepare-timeout") ? "视频解码超时，请重新选择视频" :
            error.StartsWith("tv-native-api:") ? "播放器接口不兼容，请更新本地测试客户端" : error);

        TVMedia[] full = snapshot == null ? new TVMedia[0] : snapshot.library;
        string key = string.Join(" ", full.Select(x => x.id));
        if (key != libraryKey) {
            TVMedia old = videos.SelectedItem as TVMedia;
            libraryKey = key;
            videos.Items.Clear();
            videos.Items.AddRange(full);
            // Reselects the previous item by id; if it is gone, FindIndex gives -1 and Max picks
            // the first item.
            if (videos.Items.Count > 0) videos.SelectedIndex = Math.Max(0, Array.FindIndex(full, x => old != null && x.id == old.id));
        }
        // allowed is false when snapshot is null, so the later snapshot accesses are not reached
        // in that case.
        place.Enabled = allowed && !snapshot.config.placement_blocked && own == null &&
            snapshot.inventory > 0 && !busy;
        move.Enabled = right.Enabled = left.Enabled = remove.Enabled = own != null && !busy;
        select.Enabled = own != null && videos.SelectedItem != null && !busy;
        play.Enabled = pause.Enabled = jump.Enabled = own != null && ownMedia != null && !busy;
        // Floored duration, capped at decimal's range before conversion, for example 120.9 s gives
        // a maximum of 120.
        seek.Maximum = ownMedia == null ? 0M : (decimal)Math.Min((double)decimal.MaxValue, Math.Floor(ownMedia.duration));
        // The upload button is kept hidden; import uses the same condition.
        upload.Enabled = allowed && own != null && snapshot.config.player_upload && !busy;
        import.Enabled = allowed && own != null && snapshot.config.player_upload && !busy;
        share.Enabled = !busy;
    }
    /// <summary>
    /// Disposes the timer along with the form.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
}
