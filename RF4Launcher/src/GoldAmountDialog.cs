/*
 * Shows a modal WinForms prompt for a whole number of gold on its own STA background thread and
 * returns the answer through a task. ShowAsync builds the form and wires live validation and a
 * silver cost preview to the text box, then blocks that thread in ShowDialog. A 200 ms timer on
 * the same thread polls shouldClose so the caller can dismiss the prompt. The task yields the
 * amount on confirm, null on cancel or external close, and an InvalidOperationException wrapping
 * any failure to build or show the form.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

static class GoldAmountDialog
{
    /// <summary>
    /// Upper bound for the amount. It has 13 digits, matching the text box MaxLength, and its cost
    /// of 92,233,720,368,540,000 silver at 10,000 per gold still fits in a long, so the preview
    /// multiplication cannot overflow.
    /// </summary>
    const long MaximumAmount = 9223372036854L;

    internal static Task<long?> ShowAsync(Func<bool> shouldClose)
    {
        // Continuations run asynchronously so an awaiting caller does not resume on the dialog
        // thread and hold up disposal of the form and its fonts.
        TaskCompletionSource<long?> completion = new TaskCompletionSource<long?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread thread = new Thread(delegate ()
        {
            try
            {
                using (Font font = new Font("Microsoft YaHei UI", 9F))
                using (Font hero = new Font(font, FontStyle.Bold))
                using (Font amount = new Font("Microsoft YaHei UI", 12F))
                using (Form form = new Form())
                using (Label title = new Label())
                using (Label detail = new Label())
                using (TextBox input = new TextBox())
                using (Label price = new Label())
                using (Label error = new Label())
                using (Button confirm = new Button())
                using (Button cancel = new Button())
                {
                    form.Text = "自选金币兑换"; form.ClientSize = new Size(410, 224);
                    form.FormBorderStyle = FormBorderStyle.FixedDialog; form.MaximizeBox = false; form.MinimizeBox = false;
                    form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.CenterScreen; form.TopMost = true;
                    form.BackColor = Color.FromArgb(20, 31, 39); form.ForeColor = Color.White; form.Font = font;
                    title.Text = "输入要兑换的金币数量"; title.Font = hero; title.Location = new Point(22, 18); title.Size = new Size(360, 28);
                    detail.Text = "按整数兑换；每 1 金币扣 10,000 银币。"; detail.Location = new Point(22, 53); detail.Size = new Size(360, 24);
                    detail.ForeColor = Color.FromArgb(190, 208, 215);
                    input.Location = new Point(22, 84); input.Size = new Size(366, 30); input.Font = amount;
                    input.MaxLength = 13; input.TextAlign = HorizontalAlignment.Right; input.ImeMode = ImeMode.Disable;
                    price.Text = "预计花费：—"; price.Location = new Point(22, 121); price.Size = new Size(365, 24);
                    price.ForeColor = Color.FromArgb(123, 225, 190);
                    error.Text = ""; error.Location = new Point(22, 148); error.Size = new Size(365, 22);
                    error.ForeColor = Color.FromArgb(255, 133, 125);
                    confirm.Text = "确认兑换"; confirm.Location = new Point(210, 180); confirm.Size = new Size(84, 30);
                    confirm.FlatStyle = FlatStyle.Flat; confirm.BackColor = Color.FromArgb(48, 145, 121);
                    cancel.Text = "取消"; cancel.Location = new Point(304, 180); cancel.Size = new Size(84, 30);
                    cancel.FlatStyle = FlatStyle.Flat; cancel.DialogResult = DialogResult.Cancel;
                    Action update = delegate
                    {
                        // NumberStyles.None accepts plain digits only, so signs, spaces and group
                        // separators make the preview fall back to a dash; for example 25 shows
                        // 250,000 silver.
                        long value; bool valid = long.TryParse(input.Text, NumberStyles.None, CultureInfo.InvariantCulture, out value) &&
                            value > 0 && value <= MaximumAmount;
                        price.Text = valid ? "预计花费：" + (value * 10000L).ToString("N0", CultureInfo.InvariantCulture) + " 银币" : "预计花费：—";
                    };
                    // Editing the text clears any earlier validation message, so the message only
                    // reflects the last confirm attempt.
                    input.TextChanged += delegate { update(); error.Text = ""; };
                    input.KeyPress += delegate(object sender, KeyPressEventArgs e)
                    {
                        // Blocks typed non-digits but lets control characters such as backspace
                        // through; text that does not arrive by typing is not filtered here, so
                        // confirm re-parses the whole string.
                        if (!char.IsControl(e.KeyChar) && (e.KeyChar < '0' || e.KeyChar > '9')) e.Handled = true;
                    };
                    confirm.Click += delegate
                    {
                        long value;
                        // Invalid input keeps the dialog open and shows the allowed range instead
                        // of closing.
                        if (!long.TryParse(input.Text, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value <= 0 || value > MaximumAmount)
                        {
                            error.Text = "请输入1至" + MaximumAmount.ToString("N0", CultureInfo.InvariantCulture) + "之间的整数。";
                            return;
                        }
                        form.DialogResult = DialogResult.OK; form.Close();
                    };
                    // Enter runs the confirm check and Escape presses cancel, whose Cancel
                    // DialogResult closes the form with no amount.
                    form.AcceptButton = confirm; form.CancelButton = cancel;
                    form.Controls.AddRange(new Control[] { title, detail, input, price, error, confirm, cancel });
                    form.Shown += delegate { input.Focus(); };
                    using (System.Windows.Forms.Timer watcher = new System.Windows.Forms.Timer())
                    {
                        watcher.Interval = 200;
                        // Ticks run on the dialog thread's message loop, so closing the form from
                        // here is allowed; a close this way leaves the result as Cancel and the
                        // task yields null.
                        watcher.Tick += delegate { if (shouldClose()) form.Close(); };
                        watcher.Start();
                        DialogResult result = form.ShowDialog();
                        // OK is only set by the confirm handler after its range check, so Parse
                        // applies the same rule to the same text.
                        completion.TrySetResult(result == DialogResult.OK ? Parse(input.Text) : (long?)null);
                    }
                }
            }
            catch (Exception ex)
            {
                // TrySetException does nothing if a result was already set, so a later failure
                // cannot change a completed task.
                completion.TrySetException(new InvalidOperationException("金币数量窗口无法打开", ex));
            }
        }) { IsBackground = true };
        // WinForms dialogs need a single-threaded apartment; IsBackground keeps an open dialog
        // from holding the process alive on exit.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    /// <summary>
    /// Same digits-only, 1 to MaximumAmount rule as the confirm handler, but it throws instead of
    /// returning a flag.
    /// </summary>
    static long Parse(string value)
    {
        long amount;
        if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount <= 0 || amount > MaximumAmount)
            throw new InvalidDataException("金币数量超出范围");
        return amount;
    }
}
