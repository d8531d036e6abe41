/*
 * The index jobs through MainForm: sync in both modes, search, preview, and the two search
 * mistakes it checks.
 */
using MailSync;

/// <summary>
/// Each test starts from a fresh temporary folder and saved settings that name the second account
/// written by Mailbox. It also shows a MainForm, which it disposes at the end.
/// </summary>
public class IndexTests : IDisposable
{
    /// <summary>
    /// This is two hours before the run, which is well inside both the one-day window of a recent
    /// sync and the one-day search period.
    /// </summary>
    static readonly DateTime Recent = DateTime.Now.AddHours(-2);
    readonly MainForm form;

    public IndexTests()
    {
        TestEnv.Reset();
        // The account picker is skipped. Sync looks up this name, so the other account in the
        // mailbox file is never read.
        SettingsStore.Save(new MailSettings { AccountName = "taro@example.jp" });
        form = new MainForm();
        form.Show();
    }

    public void Dispose() => form.Dispose();

    static object Meeting(string subject = "会議資料の送付") =>
        TestEnv.Mail("a", new DateTime(2026, 11, 22, 9, 15, 0), "佐藤 花子", "sato@example.jp", subject, "定例会議の資料です。");
    static object Report(bool unreadable = false) =>
        TestEnv.Mail("b", new DateTime(2026, 11, 5, 12, 0, 0), "John Smith", "john@example.com", "Quarterly report", "Please read the report.", unreadable);
    static object Expenses(string subject = "経費精算のお願い") =>
        TestEnv.Mail("c", Recent, "経理部", "keiri@example.jp", subject, "期限までに提出してください。");
    static object Reply() =>
        TestEnv.Mail("d", new DateTime(2026, 10, 1, 8, 0, 0), "山田 太郎", "yamada@example.jp", "Re: 会議資料の送付", "ありがとうございます。");

    /// <summary>
    /// Only the second account has folders: an inbox and a sent folder. When a call gives no sent
    /// mail, the sent folder is empty, so a mail left out of a later call has gone from Outlook.
    /// </summary>
    static void Mailbox(object[] inbox, params object[] sent) => TestEnv.WriteMailbox(
        TestEnv.Account("hanako@example.com"),
        TestEnv.Account("taro@example.jp", TestEnv.Folder("受信トレイ", inbox), TestEnv.Folder("送信済みアイテム", sent)));

    /// <summary>Clicks the sync button and runs the dialog with the chosen range.</summary>
    string Sync(bool full)
    {
        // The handler is set up before the click because the dialog is modal. PerformClick returns
        // only after the dialog closes, and the timer acts on it in the meantime.
        TestEnv.OnDialog(d =>
        {
            // The last radio button is checked for a full run and unchecked otherwise.
            d.Controls.OfType<RadioButton>().Last().Checked = full;
            ((Button)d.AcceptButton).PerformClick();
        });
        TestEnv.Get<Button>(form, "syncButton").PerformClick();
        return TestEnv.Status(form);
    }

    /// <summary>Fills the term rows as (operator, field index, term) and clicks 検索.</summary>
    string Search(params (string Op, int Field, string Term)[] rows)
    {
        for (int i = 0; i < 3; i++)
        {
            // Rows past those given are blanked, so terms from an earlier search don't carry over.
            // The first row's operator is never set.
            TestEnv.Get<TextBox[]>(form, "termBoxes")[i].Text = i < rows.Length ? rows[i].Term : "";
            if (i >= rows.Length) continue;
            TestEnv.Get<ComboBox[]>(form, "fieldBoxes")[i].SelectedIndex = rows[i].Field;
            if (i > 0) TestEnv.Get<ComboBox[]>(form, "opBoxes")[i].SelectedItem = rows[i].Op;
        }
        TestEnv.Get<Button>(form, "searchButton").PerformClick();
        return TestEnv.Status(form);
    }

    [Fact]
    public void SyncAddsUpdatesAndDeletesAndKeepsAllRowsAfterAReadError()
    {
        Mailbox(new[] { Meeting(), Report(), Expenses() }, Reply());
        // All four mails are new, the sent one included.
        Assert.StartsWith("同期完了：新規 4 / 更新 0 / 削除 0 件（DB総数 4 件", Sync(full: true));

        var added = TestEnv.Mail("e", Recent, "Bob", "bob@example.com", "New deployment", "Deployed.");
        // The older mail's change waits for a full sync, which also deletes the reply.
        Mailbox(new[] { Meeting("会議資料の送付（訂正）"), Report(), Expenses("経費精算のお願い（再送）"), added });
        // In the recent run, the new mail is the 1 added and the resent expenses mail is the 1
        // updated, so the 4 earlier rows plus 1 make 5.
        Assert.StartsWith("同期完了：新規 1 / 更新 1 / 削除 0 件（DB総数 5 件", Sync(full: false));
        // In the full run, the meeting mail's new subject is the 1 update and the reply is the 1
        // deletion, so 5 rows drop to 4. The other mails are already the same and count as
        // neither.
        Assert.StartsWith("同期完了：新規 0 / 更新 1 / 削除 1 件（DB総数 4 件", Sync(full: true));

        // Reading the unreadable report throws, so nothing is deleted. The meeting mail and the
        // new mail stay although they are absent, and the unchanged expenses mail counts as
        // neither new nor updated.
        Mailbox(new[] { Report(unreadable: true), Expenses("経費精算のお願い（再送）") });
        string status = Sync(full: true);
        Assert.StartsWith("同期完了：新規 0 / 更新 0 / 削除 0 件（DB総数 4 件", status);
        Assert.EndsWith("※読み取りエラーのため削除は未反映", status);
    }

    [Fact]
    public void SyncOfAnAccountOutlookLacksShowsTheSyncError()
    {
        // Only the other account exists, so Sync finds no account of the saved name and throws.
        TestEnv.WriteMailbox(TestEnv.Account("hanako@example.com"));
        string? boxTitle = null;
        TestEnv.OnDialog(d =>
        {
            // This handler is registered only once the sync dialog is open, so it acts on the
            // message box that follows the OK click.
            TestEnv.OnDialog(box => { boxTitle = box.Text; box.DialogResult = DialogResult.OK; });
            ((Button)d.AcceptButton).PerformClick();
        });
        TestEnv.Get<Button>(form, "syncButton").PerformClick();
        Assert.Equal("同期エラー", boxTitle);
        Assert.Equal("同期に失敗しました", TestEnv.Status(form));
    }

    [Fact]
    public void SearchMatchesByIndexAndLikeByFieldJoinsRowsAndKeepsToThePeriod()
    {
        Mailbox(new[] { Meeting(), Report(), Expenses() }, Reply());
        Sync(full: true);
        var list = TestEnv.Get<ListView>(form, "list");

        // One of the four mails matches, and the fourth column of its list row holds its subject.
        Assert.Equal("該当 1 件中、新しい順に 1 件を表示", Search(("", 0, "report")));
        Assert.Equal("Quarterly report", list.Items[0].SubItems[3].Text);
        // Field 3 matches the subjects of both the meeting mail and its reply.
        Assert.StartsWith("該当 2 件中", Search(("", 3, "会議資料")));
        // This two-character term is shorter than a trigram, yet it is still expected to match;
        // field 4 finds it only in the meeting mail's body.
        Assert.StartsWith("該当 1 件中", Search(("", 4, "会議")));
        // Field 2 matches the sender address of the expenses mail.
        Assert.StartsWith("該当 1 件中", Search(("", 2, "keiri")));
        // Field 1 matches the stored received text, which starts with the year and month of two
        // mails.
        Assert.StartsWith("該当 2 件中", Search(("", 1, "2026-11")));
        // Only the reply holds both terms.
        Assert.StartsWith("該当 1 件中", Search(("", 0, "会議"), ("AND", 0, "Re:")));
        Assert.StartsWith("該当 2 件中", Search(("", 0, "report"), ("OR", 0, "経費")));

        // Every address contains the term, but the second period keeps only the expenses mail,
        // which was received two hours ago.
        TestEnv.Get<ComboBox>(form, "periodBox").SelectedIndex = 1;
        Assert.StartsWith("該当 1 件中", Search(("", 0, "example")));
        Assert.Equal("経費精算のお願い", list.Items[0].SubItems[3].Text);
    }

    [Fact]
    public void SelectingARowShowsItsPreview()
    {
        Mailbox(new[] { Report() });
        Sync(full: true);
        Search(("", 0, "report"));
        TestEnv.Get<ListView>(form, "list").Items[0].Selected = true;
        // The preview gives the received time, the sender with their address, the recipient, the
        // subject, a blank line, and then the body, with the lines split by CRLF.
        Assert.StartsWith("2026-11-05 12:00:00　John Smith <john@example.com>\r\n宛先：山田 太郎\r\nQuarterly report\r\n\r\nPlease read the report.",
            TestEnv.Get<TextBox>(form, "preview").Text);
    }

    [Fact]
    public void SearchAsksForASyncFirstAndThenForATerm()
    {
        // A term is given, but with no sync yet the search stops at this message.
        Assert.StartsWith("まだ同期されていません。", Search(("", 0, "report")));
        Mailbox(new[] { Report() });
        Sync(full: true);
        // Called with no rows, every term box is blanked.
        Assert.Equal("検索語を入力してください。", Search());
    }
}
