/*
 * The saved keyword job through MainForm: save, refuse, apply, delete, and read back on a new start.
 */
public class KeywordTests
{
    /// <summary>
    /// Reset clears keywords.json, so each test starts with an empty keyword list.
    /// </summary>
    public KeywordTests() => TestEnv.Reset();

    [Fact]
    public void KeywordsAreSavedAppliedDeletedAndKeptAcrossStarts()
    {
        using (var form = new MainForm())
        {
            form.Show();
            var input = TestEnv.Get<TextBox>(form, "keywordInput");
            var list = TestEnv.Get<ListBox>(form, "keywordList");
            input.Text = "会議";
            // Enter in the input saves the keyword just as the save button does.
            TestEnv.PressEnter(input);
            // The surrounding spaces are trimmed, so the list shows the bare word.
            input.Text = " report ";
            TestEnv.Get<Button>(form, "keywordSave").PerformClick();
            Assert.Equal(new object[] { "会議", "report" }, list.Items.Cast<object>());

            list.SetSelected(0, true);
            list.SetSelected(1, true);
            // The two selected keywords fill the first two term boxes in list order, and the third
            // box is left empty.
            TestEnv.Get<Button>(form, "keywordApply").PerformClick();
            var terms = TestEnv.Get<TextBox[]>(form, "termBoxes");
            Assert.Equal(new[] { "会議", "report", "" }, terms.Select(t => t.Text));

            list.ClearSelected();
            list.SetSelected(0, true);
            // Deleting asks for confirmation first, and OK lets it go ahead.
            TestEnv.OnDialog(d => d.DialogResult = DialogResult.OK);
            TestEnv.Get<Button>(form, "keywordDelete").PerformClick();
            Assert.Equal("1 件のキーワードを削除しました。", TestEnv.Status(form));
        }
        // A new form reads the saved file back, and it holds only the keyword that was not
        // deleted.
        using (var again = new MainForm())
            Assert.Equal(new object[] { "report" }, TestEnv.Get<ListBox>(again, "keywordList").Items.Cast<object>());
    }

    [Fact]
    public void EmptyAndRepeatedKeywordsAreRefused()
    {
        using var form = new MainForm();
        form.Show();
        var input = TestEnv.Get<TextBox>(form, "keywordInput");
        var save = TestEnv.Get<Button>(form, "keywordSave");
        // Blank input is refused with a prompt. A repeated keyword is refused with its own
        // message, leaving a single item.
        input.Text = "  ";
        save.PerformClick();
        Assert.Equal("キーワードを入力してください。", TestEnv.Status(form));
        input.Text = "report";
        save.PerformClick();
        input.Text = "report";
        save.PerformClick();
        Assert.Equal("同じキーワードが既に登録されています。", TestEnv.Status(form));
        Assert.Single(TestEnv.Get<ListBox>(form, "keywordList").Items);
    }
}
