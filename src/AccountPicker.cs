/*
 * Modal dialog that asks which Outlook account to index: the caller shows it, checks for
 * DialogResult.OK, then reads SelectedAccount, which only the OK button sets.
 */
namespace MailSync;

public class AccountPicker : Form
{
    public string SelectedAccount { get; private set; } = "";

    public AccountPicker(List<string> accounts)
    {
        Text = "アカウントの選択";
        ClientSize = new Size(400, 200);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        var info = new Label { Text = "検索するOutlookのアカウントを選んでください。", Left = 16, Top = 16, Width = 360 };
        var box = new ListBox { Left = 16, Top = 42, Width = 368, Height = 96 };
        box.Items.AddRange(accounts.ToArray());
        // The first account is selected, so OK always has one to give.
        box.SelectedIndex = 0;
        var run = new Button { Text = "OK", Left = 208, Top = 150, Width = 80 };
        var cancel = new Button { Text = "キャンセル", Left = 296, Top = 150, Width = 80 };

        run.Click += (s, e) =>
        {
            SelectedAccount = (string)box.SelectedItem!;
            DialogResult = DialogResult.OK;
            Close();
        };
        cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        // Enter and Esc act like clicking OK and cancel.
        AcceptButton = run;
        CancelButton = cancel;

        Controls.AddRange(new Control[] { info, box, run, cancel });
    }
}
