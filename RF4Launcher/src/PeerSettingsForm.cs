/*
 * Dialog for editing the peer sync settings: a rate cap and the send and receive detail levels. It
 * fills its controls from PeerSettings.Load, and Save builds a new PeerSettings from them. That
 * object is validated, serialized through Program.Json and written to PeerSettings.Path, and the
 * dialog then closes with OK.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;

internal sealed class PeerSettingsForm : Form {
    private readonly NumericUpDown hz = new NumericUpDown();
    private readonly ComboBox send = new ComboBox();
    private readonly ComboBox receive = new ComboBox();

    internal PeerSettingsForm() {
        Text = "联机同步设置"; ClientSize = new Size(430, 270);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; Font = new Font("Microsoft YaHei UI", 10F);
        BackColor = Color.FromArgb(22, 34, 39); ForeColor = Color.White;

        PeerSettings current = PeerSettings.Load();
        AddLabel("同步频率上限（次 / 秒）", 24, 24);
        // Values run from 3 to 10, and the loaded send_hz must lie in this range to be assigned.
        hz.Minimum = 3; hz.Maximum = 10; hz.Value = current.send_hz;
        hz.SetBounds(274, 20, 125, 30); Controls.Add(hz);
        AddLabel("发送动作细节", 24, 71);
        AddLabel("接收动作细节", 24, 118);
        // Each detail setting is stored as the combo box index, 0 to 2.
        Configure(send, 68, current.send_detail); Configure(receive, 115, current.receive_detail);

        Label note = new Label {
            Text = "人数越多，自动降低同步频率，优先保持流畅。\n竿、轮、线、饵和鱼保留。下次启动游戏生效。",
            Location = new Point(24, 164), Size = new Size(385, 45), ForeColor = Color.Silver
        }; Controls.Add(note);
        Button save = new Button {
            Text = "保存设置", Bounds = new Rectangle(274, 218, 125, 34),
            BackColor = Color.FromArgb(52, 136, 122), FlatStyle = FlatStyle.Flat
        };
        save.Click += delegate {
            PeerSettings next = new PeerSettings {
                send_hz = (int)hz.Value, send_detail = send.SelectedIndex,
                receive_detail = receive.SelectedIndex
            }; next.Validate(); Directory.CreateDirectory(Program.Data);
            Program.Save(PeerSettings.Path, Program.Json.Serialize(next));
            DialogResult = DialogResult.OK; Close();
        };
        Controls.Add(save); AcceptButton = save;
    }
    private void AddLabel(string text, int x, int y) {
        Controls.Add(new Label { Text = text, Location = new Point(x, y), AutoSize = true });
    }
    private void Configure(ComboBox box, int y, int selected) {
        box.DropDownStyle = ComboBoxStyle.DropDownList;
        // The list order defines the stored values, so reordering these entries changes what saved
        // indices mean.
        box.Items.AddRange(new object[] { "基础", "标准", "完整（默认）" });
        // selected must be 0, 1 or 2, because the list holds only three entries.
        box.SelectedIndex = selected; box.SetBounds(274, y, 125, 30); Controls.Add(box);
    }
}
