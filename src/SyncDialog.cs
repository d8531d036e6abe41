/*
 * Modal dialog that asks how much mail to sync: the caller shows it, checks for DialogResult.OK,
 * then reads Mode, which only the run button sets.
 */
using MailSync;

public class SyncDialog : Form
{
    /// <summary>
    /// Starts as RecentDays, so a cancelled dialog still reports this value; callers should check
    /// DialogResult first.
    /// </summary>
    public SyncMode Mode { get; private set; } = SyncMode.RecentDays;

    public SyncDialog()
    {
        Text = "Outlookと同期";
        ClientSize = new Size(400, 200);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        var info = new Label { Text = "同期の範囲を選んでください。", Left = 16, Top = 16, Width = 360 };
        var recent = new RadioButton { Text = "直近1日を更新（新着・移動を反映）", Left = 24, Top = 46, Width = 360, Checked = true };
        var full = new RadioButton { Text = "全件を同期（Outlookにない過去メールは削除）", Left = 24, Top = 74, Width = 360 };
        var note = new Label { Text = "メール件数が多い場合、数十分かかります。", Left = 44, Top = 98, Width = 340 };
        var run = new Button { Text = "実行", Left = 208, Top = 150, Width = 80 };
        var cancel = new Button { Text = "キャンセル", Left = 296, Top = 150, Width = 80 };

        run.Click += (s, e) =>
        {
            // The two radio buttons share one container, so only one is checked; anything but full
            // maps to RecentDays.
            Mode = full.Checked ? SyncMode.Full : SyncMode.RecentDays;
            DialogResult = DialogResult.OK;
            Close();
        };
        cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        // Enter and Esc act like clicking run and cancel.
        AcceptButton = run;
        CancelButton = cancel;

        Controls.AddRange(new Control[] { info, recent, full, note, run, cancel });
    }
}
