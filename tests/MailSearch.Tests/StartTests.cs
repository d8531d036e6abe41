/*
 * The start job: the saved account name, the account list through the Outlook stand-in, and the
 * account picker.
 */
using MailSync;

public class StartTests
{
    public StartTests() => TestEnv.Reset();

    [Fact]
    public void SettingsStoreGivesBackTheSavedNameAndNoneFromAMissingOrUnreadableFile()
    {
        // Reset removed the file, so Load gives settings with no name.
        Assert.Null(SettingsStore.Load().AccountName);
        SettingsStore.Save(new MailSettings { AccountName = "taro@example.jp" });
        Assert.Equal("taro@example.jp", SettingsStore.Load().AccountName);
        // Invalid JSON raises no error for the caller; Load falls back to empty settings.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(MailIndex.DbPath)!, "settings.json"), "{ not json");
        Assert.Null(SettingsStore.Load().AccountName);
    }

    [Fact]
    public void AccountListGivesOutlooksAccountsAndNoneWithoutAMailbox()
    {
        Assert.Empty(AccountList.Load());
        TestEnv.WriteMailbox(TestEnv.Account("taro@example.jp"), TestEnv.Account("hanako@example.com"));
        // The names come back in the order of the mailbox file.
        Assert.Equal(new[] { "taro@example.jp", "hanako@example.com" }, AccountList.Load());
    }

    [Fact]
    public void PickerOkGivesTheSelectedAccount()
    {
        using var picker = new AccountPicker(new List<string> { "taro@example.jp", "hanako@example.com" });
        picker.Show();
        // Moving off the first account, which the picker selects by default, shows that OK returns
        // the account the user chose.
        picker.Controls.OfType<ListBox>().Single().SelectedIndex = 1;
        ((Button)picker.AcceptButton).PerformClick();
        Assert.Equal(DialogResult.OK, picker.DialogResult);
        Assert.Equal("hanako@example.com", picker.SelectedAccount);
    }
}
