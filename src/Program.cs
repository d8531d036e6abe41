/*
 * Opens the mail search window, but only once an account is chosen: if no account name is saved,
 * it lists the client's accounts, lets the user pick one and saves it before the main window
 * starts.
 */
using MailSync;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // A null or empty saved name sends the user to the picker, so later starts skip it once a
        // choice is saved.
        if (string.IsNullOrEmpty(SettingsStore.Load().AccountName))
        {
            var accounts = AccountList.Load();
            if (accounts.Count == 0)
            {
                MessageBox.Show("Outlookのアカウントが見つかりません。Outlookを起動してから、もう一度お試しください。",
                    "メール検索", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // With no accounts, the app exits without opening the main window.
                return;
            }
            using (var picker = new AccountPicker(accounts))
            {
                if (picker.ShowDialog() != DialogResult.OK)
                {
                    // Cancelling saves nothing, so the picker returns on the next start.
                    return;
                }
                SettingsStore.Save(new MailSettings { AccountName = picker.SelectedAccount });
            }
        }

        Application.Run(new MainForm());
    }
}
