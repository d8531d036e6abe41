/*
 * Builds the main search window over the local mail index. Up to three term rows become one SQL
 * WHERE clause through BuildWhere and BuildCond, which also fill a shared parameter dictionary.
 * DoSearch adds an optional lower date bound and runs two read-only queries on MailIndex.DbPath:
 * one for the newest rows and one for the total count. Each result row keeps its data in the list
 * item's Tag, so preview and open need no further query. Saved keywords sit in a JSON file beside
 * the database and can be copied into the term boxes. Sync runs on the UI thread between SetBusy
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using MailSync;

/// <summary>検索メインウィンドウ。行ごとの AND/OR で検索語を組み合わせて結果を表示する。</summary>
public class MainForm : Form
{
    /// <summary>
    /// BuildCond matches these exact strings, so renaming an entry here also changes which branch
    /// it takes there; index 0 is every row's default.
    /// </summary>
    static readonly string[] Fields = { "全体", "日付", "送信者", "件名", "内容" };
    static readonly string[] Ops = { "AND", "OR" };
    /// <summary>
    /// Interpolated into the LIMIT of the row query; the status line reports the COUNT total
    /// separately, so 250 matches show as 100 of 250.
    /// </summary>
    const int MaxRows = 100;
    /// <summary>
    /// Keeps the keyword file in the same directory as the index database.
    /// </summary>
    static readonly string KeywordPath = Path.Combine(Path.GetDirectoryName(MailIndex.DbPath)!, "keywords.json");

    /// <summary>
    /// Kept across calls to OpenSelected and reset to null after any failure, so the next call
    /// creates a new instance.
    /// </summary>
    dynamic? outlookApp;
    /// <summary>
    /// Element 0 is never created because the first row has no operator; BuildWhere never reads it.
    /// </summary>
    readonly ComboBox[] opBoxes = new ComboBox[3];
    readonly ComboBox[] fieldBoxes = new ComboBox[3];
    readonly TextBox[] termBoxes = new TextBox[3];
    readonly Button[] clearButtons = new Button[3];
    readonly Button searchButton = new();
    readonly Button syncButton = new();
    readonly ListView list = new();
    readonly TextBox preview = new();
    readonly Label status = new();
    readonly ComboBox periodBox = new();
    readonly ToolTip tip = new() { AutoPopDelay = 8000, InitialDelay = 400, ReshowDelay = 200 };

    readonly Label keywordLabel = new();
    readonly TextBox keywordInput = new();
    readonly Button keywordSave = new();
    readonly ListBox keywordList = new();
    readonly Button keywordApply = new();
    readonly Button keywordDelete = new();
    List<string> keywords = new();
    // Set when the keyword file exists but could not be read, so SaveKeyword does not write the
    // empty list over it.
    bool keywordFileUnreadable;

    public MainForm()
    {
        Text = "メール検索";
        ClientSize = new System.Drawing.Size(1134, 660);
        StartPosition = FormStartPosition.CenterScreen;

        // Lays out three rows 34 px apart, at Top 12, 46 and 80.
        for (int i = 0; i < 3; i++)
        {
            int row = 12 + i * 34;
            if (i > 0)
            {
                opBoxes[i] = new ComboBox { Left = 12, Top = row, Width = 70, DropDownStyle = ComboBoxStyle.DropDownList };
                opBoxes[i].Items.AddRange(Ops);
                opBoxes[i].SelectedIndex = 0;
                Controls.Add(opBoxes[i]);
            }
            fieldBoxes[i] = new ComboBox { Left = 92, Top = row, Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
            fieldBoxes[i].Items.AddRange(Fields);
            fieldBoxes[i].SelectedIndex = 0;
            Controls.Add(fieldBoxes[i]);

            termBoxes[i] = new TextBox { Left = 200, Top = row, Width = 290 };
            // SuppressKeyPress stops Enter from reaching the text box, then runs the same search
            // as the button.
            termBoxes[i].KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoSearch(); }
            };
            Controls.Add(termBoxes[i]);

            // Copies the loop variable, because a for loop shares one variable across iterations
            // and every lambda would otherwise see 3.
            int r = i;
            clearButtons[i] = new Button { Text = "消去", Left = 493, Top = row, Width = 44, Height = 23 };
            clearButtons[i].Click += (s, e) => { termBoxes[r].Clear(); termBoxes[r].Focus(); };
            Controls.Add(clearButtons[i]);
        }

        searchButton.Text = "検索";
        searchButton.Left = 652; searchButton.Top = 12; searchButton.Width = 100; searchButton.Height = 25;
        searchButton.Click += (s, e) => DoSearch();
        Controls.Add(searchButton);

        syncButton.Text = "Outlookと同期";
        syncButton.Left = 760; syncButton.Top = 12; syncButton.Width = 112; syncButton.Height = 25;
        syncButton.Click += (s, e) => DoSync();
        Controls.Add(syncButton);

        periodBox.Left = 540; periodBox.Top = 12; periodBox.Width = 105;
        periodBox.DropDownStyle = ComboBoxStyle.DropDownList;
        periodBox.Items.AddRange(new object[] { "指定なし", "最近1日", "最近1週間", "最近1か月" });
        periodBox.SelectedIndex = 0;
        Controls.Add(periodBox);

        list.Left = 12; list.Top = 118; list.Width = 860; list.Height = 300;
        list.View = View.Details; list.FullRowSelect = true; list.MultiSelect = false;
        list.GridLines = true; list.HideSelection = false;
        list.Columns.Add("日付", 130);
        list.Columns.Add("送信者", 150);
        list.Columns.Add("送信者アドレス", 150);
        list.Columns.Add("件名", 260);
        list.Columns.Add("受信者", 160);
        // The preview and open handlers both read the MailRow stored in the selected item's Tag by
        // DoSearch.
        list.SelectedIndexChanged += (s, e) => ShowPreview();
        list.DoubleClick += (s, e) => OpenSelected();
        Controls.Add(list);

        preview.Left = 12; preview.Top = 430; preview.Width = 1108; preview.Height = 180;
        preview.Multiline = true; preview.ReadOnly = true; preview.ScrollBars = ScrollBars.Vertical;
        Controls.Add(preview);

        status.Left = 12; status.Top = 620; status.Width = 1108; status.Height = 20;
        status.Text = "日付は 2026-11-22 や 2026-11 の形式で入力してください。";
        Controls.Add(status);

        keywordLabel.Text = "検索キーワード";
        keywordLabel.Left = 900; keywordLabel.Top = 62; keywordLabel.Width = 220; keywordLabel.Height = 20;
        Controls.Add(keywordLabel);

        keywordInput.Left = 900; keywordInput.Top = 84; keywordInput.Width = 150;
        keywordInput.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; SaveKeyword(); }
        };
        Controls.Add(keywordInput);

        keywordInput.MouseHover += (s, e) =>
        {
            var pos = keywordInput.PointToClient(Cursor.Position);
            // Shows the hint 20 px below the pointer for four seconds; MouseLeave hides it early.
            tip.Show("よく使うキーワードを保存できます。", keywordInput, pos.X, pos.Y + 20, 4000);
        };
        keywordInput.MouseLeave += (s, e) => tip.Hide(keywordInput);

        keywordSave.Text = "保存";
        keywordSave.Left = 1056; keywordSave.Top = 83; keywordSave.Width = 64; keywordSave.Height = 25;
        keywordSave.Click += (s, e) => SaveKeyword();
        Controls.Add(keywordSave);

        keywordList.Left = 900; keywordList.Top = 118; keywordList.Width = 220; keywordList.Height = 265;
        keywordList.SelectionMode = SelectionMode.MultiExtended;
        Controls.Add(keywordList);

        keywordApply.Text = "選択を反映";
        keywordApply.Left = 900; keywordApply.Top = 393; keywordApply.Width = 108; keywordApply.Height = 25;
        keywordApply.Click += (s, e) => ApplyKeywords();
        Controls.Add(keywordApply);

        keywordDelete.Text = "選択を削除";
        keywordDelete.Left = 1012; keywordDelete.Top = 393; keywordDelete.Width = 108; keywordDelete.Height = 25;
        keywordDelete.Click += (s, e) => DeleteKeywords();
        Controls.Add(keywordDelete);

        keywordApply.BringToFront();
        keywordDelete.BringToFront();

        tip.SetToolTip(searchButton, "検索語は3文字以上を推奨します（インデックス検索で速くなります）。");
        tip.SetToolTip(syncButton, "1日に1度、「全件を同期」（フル更新）を実行してください。");

        termBoxes[0].MouseHover += (s, e) =>
        {
            var pos = termBoxes[0].PointToClient(Cursor.Position);
            tip.Show("3文字以上で入力すると、インデックス検索が働き、検索が速くなります。", termBoxes[0], pos.X, pos.Y + 20, 4000);
        };
        termBoxes[0].MouseLeave += (s, e) => tip.Hide(termBoxes[0]);

        // Runs last, because a load error is reported through the status label set up above.
        LoadKeywords();
    }

    void SetStatus(string text, bool isError = false)
    {
        status.ForeColor = isError ? System.Drawing.Color.Red : System.Drawing.SystemColors.ControlText;
        status.Text = text;
    }

    /// <summary>期間指定のコンボから検索の下限日時を得る（指定なしなら null）。</summary>
    string? GetSince()
    {
        var now = DateTime.Now;
        // Index 1 goes back one day, 2 seven days and 3 one calendar month. DateTime.MinValue
        // marks "no period".
        DateTime since = periodBox.SelectedIndex switch
        {
            1 => now.AddDays(-1),
            2 => now.AddDays(-7),
            3 => now.AddMonths(-1),
            _ => DateTime.MinValue,
        };
        // DoSearch compares this text against received with >=, and this fixed-width format sorts
        // the same as the times it encodes.
        return since == DateTime.MinValue ? null : since.ToString("yyyy-MM-dd HH:mm:ss");
    }

    void LoadKeywords()
    {
        // Resets first, so a missing or unreadable file leaves an empty list rather than stale
        // entries.
        keywords = new List<string>();
        try
        {
            if (File.Exists(KeywordPath))
            {
                var data = JsonSerializer.Deserialize<KeywordFile>(File.ReadAllText(KeywordPath));
                // A file that parses but has no Keywords property leaves the list empty.
                if (data?.Keywords != null) keywords = data.Keywords;
            }
        }
        catch (System.Exception ex) { keywordFileUnreadable = true; SetStatus("キーワードの読み込みに失敗しました: " + ex.Message, true); }
        RefreshKeywordList();
    }

    void SaveKeywordFile()
    {
        // Creates the folder if needed, then rewrites the whole file from the in-memory list each
        // time.
        Directory.CreateDirectory(Path.GetDirectoryName(KeywordPath)!);
        var data = new KeywordFile { Keywords = keywords };
        string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(KeywordPath, json);
    }

    void RefreshKeywordList()
    {
        keywordList.BeginUpdate();
        keywordList.Items.Clear();
        foreach (var k in keywords) keywordList.Items.Add(k);
        keywordList.EndUpdate();
    }

    void SaveKeyword()
    {
        string k = keywordInput.Text.Trim();
        if (k.Length == 0) { SetStatus("キーワードを入力してください。", true); return; }
        if (keywordFileUnreadable) { SetStatus("キーワードファイルを読み込めなかったため、上書きせずに保存を中止しました。", true); return; }
        // List.Contains uses ordinal string equality, so keywords that differ only in case are
        // both kept; this check means each stored text appears once.
        if (keywords.Contains(k)) { SetStatus("同じキーワードが既に登録されています。", true); return; }
        keywords.Add(k);
        SaveKeywordFile();
        RefreshKeywordList();
        keywordInput.Clear();
        SetStatus($"キーワード「{k}」を保存しました。", false);
    }

    void DeleteKeywords()
    {
        if (keywordList.SelectedItems.Count == 0) { SetStatus("削除するキーワードを選んでください。", true); return; }
        var selected = new List<string>();
        // Copies the selection before any change, because RefreshKeywordList clears the ListBox
        // items it comes from.
        foreach (var item in keywordList.SelectedItems) selected.Add((string)item);
        var res = MessageBox.Show(this, $"{selected.Count} 件のキーワードを削除しますか？", "確認",
            MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        if (res != DialogResult.OK) return;
        // Remove takes the first match, which is enough because SaveKeyword rejects duplicates.
        foreach (var k in selected) keywords.Remove(k);
        SaveKeywordFile();
        RefreshKeywordList();
        SetStatus($"{selected.Count} 件のキーワードを削除しました。", false);
    }

    void ApplyKeywords()
    {
        var selected = new List<string>();
        for (int i = 0; i < keywordList.Items.Count; i++)
            if (keywordList.GetSelected(i)) selected.Add((string)keywordList.Items[i]);
        if (selected.Count == 0) { SetStatus("反映するキーワードを選んでください。", true); return; }
        if (selected.Count > 3) { SetStatus("一度に選べるのは3つまでです。", true); return; }
        // Fills term rows from the top in list order; rows past the selection count keep their
        // current text, and field and operator choices are left as they are.
        for (int i = 0; i < selected.Count; i++) termBoxes[i].Text = selected[i];
        SetStatus($"{selected.Count} 件のキーワードを検索窓に反映しました。「検索」を押してください。", false);
    }

    void DoSearch()
    {
        if (!File.Exists(MailIndex.DbPath))
        {
            SetStatus("まだ同期されていません。「Outlookと同期」→「全件を同期」を実行してください。", true);
            return;
        }

        var pars = new Dictionary<string, string>();
        // BuildWhere runs before $since is added, so its generated keys $p0, $p1 … follow
        // pars.Count without a gap.
        string? where = BuildWhere(pars);
        string? since = GetSince();
        if (since != null)
        {
            pars["$since"] = since;
            where = where == null ? "received >= $since" : "(" + where + ") AND received >= $since";
        }
        if (where == null)
        {
            SetStatus("検索語を入力してください。", true);
            return;
        }

        // Opens the index read-only; the whole search needs only SELECT.
        using var conn = new SqliteConnection("Data Source=" + MailIndex.DbPath + ";Mode=ReadOnly");
        conn.Open();

        list.BeginUpdate();
        list.Items.Clear();
        preview.Clear();
        int shown = 0;
        long total;
        // A busy or damaged index makes a query throw; the error goes to the status label and
        // EndUpdate always runs, so the list keeps redrawing.
        try
        {
            using (var cmd = conn.CreateCommand())
            {
                // The WHERE text holds only fixed column names, operators and $-keys; every typed
                // value reaches SQLite through the parameters.
                cmd.CommandText = $@"
                    SELECT received, sender, sender_email, subject, recipient, entry_id, store_id, body
                    FROM mails WHERE {where}
                    ORDER BY received DESC LIMIT {MaxRows};";
                // Parameters belong to a command, so the same dictionary is added again to the COUNT
                // command below.
                AddParams(cmd, pars);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var row = new MailRow
                    {
                        Received = r.GetString(0), Sender = TextOrEmpty(r, 1), Email = TextOrEmpty(r, 2), Subject = TextOrEmpty(r, 3),
                        Recipient = TextOrEmpty(r, 4), EntryId = TextOrEmpty(r, 5), StoreId = TextOrEmpty(r, 6), Body = TextOrEmpty(r, 7),
                    };
                    var item = new ListViewItem(new[] { row.Received, row.Sender, row.Email, row.Subject, row.Recipient });
                    // The full MailRow, body included, travels with the item for ShowPreview and
                    // OpenSelected.
                    item.Tag = row;
                    list.Items.Add(item);
                    shown++;
                }
            }
            using (var cmd = conn.CreateCommand())
            {
                // Uses the same WHERE and parameters without LIMIT, so total counts every match, not
                // just the rows shown.
                cmd.CommandText = "SELECT COUNT(*) FROM mails WHERE " + where + ";";
                AddParams(cmd, pars);
                total = (long)cmd.ExecuteScalar()!;
            }
        }
        catch (SqliteException ex)
        {
            SetStatus("検索に失敗しました: " + ex.Message, true);
            return;
        }
        finally { list.EndUpdate(); }
        SetStatus($"該当 {total} 件中、新しい順に {shown} 件を表示", false);
    }

    /// <summary>行ごとの AND/OR を括弧でつないで WHERE 句を作る。</summary>
    string? BuildWhere(Dictionary<string, string> pars)
    {
        // Joins rows strictly left to right with no AND-over-OR precedence. Rows A OR B AND C
        // become ((A) OR B) AND C, and an empty row is skipped.
        string? where = null;
        for (int i = 0; i < 3; i++)
        {
            string term = termBoxes[i].Text.Trim();
            if (term.Length == 0) continue;
            string cond = BuildCond((string)fieldBoxes[i].SelectedItem!, term, pars);
            where = where == null ? cond : "(" + where + ") " + opBoxes[i].SelectedItem + " " + cond;
        }
        return where;
    }

    string BuildCond(string field, string term, Dictionary<string, string> pars)
    {
        // Each call adds a new key named after the dictionary's current size, so keys never
        // collide within one search.
        string param(string value)
        {
            string key = "$p" + pars.Count;
            pars[key] = value;
            return key;
        }
        // 全文検索は3文字以上で使う。2文字以下は部分一致検索にする。
        string like = "%" + term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

        // 日付 falls to the default list here but never uses it, because the column branch below
        // skips that field.
        string[] onCols = field switch
        {
            "送信者" => new[] { "sender", "sender_email" },
            "件名" => new[] { "subject" },
            "内容" => new[] { "body" },
            _ => new[] { "subject", "sender", "sender_email", "body" },
        };

        var parts = new List<string>();
        if (field != "日付")
        {
            if (term.Length >= 3)
            {
                // For a single field this adds a column-filter prefix such as {sender
                // sender_email} :, which limits an FTS5 phrase to those columns. The term is
                // quoted as one phrase, with inner quotes doubled.
                string match = (field == "全体" ? "" : "{" + string.Join(" ", onCols) + "} : ")
                             + "\"" + term.Replace("\"", "\"\"") + "\"";
                parts.Add("id IN (SELECT rowid FROM mails_fts WHERE mails_fts MATCH " + param(match) + ")");
            }
            else
            {
                // One parameter serves every column; 送信者 with ab gives sender LIKE $p0 ESCAPE '\'
                // OR sender_email LIKE $p0 ESCAPE '\', where $p0 is %ab%.
                string p = param(like);
                foreach (var col in onCols)
                    parts.Add(col + " LIKE " + p + " ESCAPE '\\'");
            }
        }
        // Dates are matched only as text in received, so 2-character and month-style inputs match
        // by substring; 全体 ORs this check with the text match.
        if (field == "日付" || field == "全体")
            parts.Add("received LIKE " + param(like) + " ESCAPE '\\'");
        return "(" + string.Join(" OR ", parts) + ")";
    }

    void ShowPreview()
    {
        // Clears the preview when the selection is removed, and also when it moves, because the
        // ListView reports the deselection too.
        if (list.SelectedItems.Count == 0)
        {
            preview.Clear();
            return;
        }
        var row = (MailRow)list.SelectedItems[0].Tag!;
        preview.Text = $"{row.Received}　{row.Sender} <{row.Email}>\r\n宛先：{row.Recipient}\r\n{row.Subject}\r\n\r\n{row.Body}\r\n\r\n（本文の検索対象：先頭2,000文字まで）";
    }

    void OpenSelected()
    {
        if (list.SelectedItems.Count == 0) return;
        var row = (MailRow)list.SelectedItems[0].Tag!;
        try
        {
            // Looks up the COM ProgID and creates the application once, then reuses it.
            if (outlookApp == null) outlookApp = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application")!);
            dynamic ns = outlookApp!.GetNamespace("MAPI");
            dynamic item = ns.GetItemFromID(row.EntryId, row.StoreId);
            item.Display();
            // Releases the item and namespace after each open; the application object is kept for
            // later calls.
            Marshal.ReleaseComObject(item);
            Marshal.ReleaseComObject(ns);
        }
        catch (System.Exception)
        {
            outlookApp = null;
            SetStatus("メールを開けませんでした。Outlookを起動してから、もう一度お試しください。それでも開けない場合は、メールが移動・削除されている可能性があります。", true);
        }
    }

    void DoSync()
    {
        using var dlg = new SyncDialog();
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // Disables input before Sync, because the DoEvents in the progress callback lets clicks
        // through while Sync still holds the UI thread.
        SetBusy(true);
        try
        {
            // Each progress message is shown, and DoEvents lets the label repaint before Sync
            // continues.
            var res = MailIndex.Sync(dlg.Mode, msg => { SetStatus(msg); System.Windows.Forms.Application.DoEvents(); });
            string text = $"同期完了：新規 {res.Added} / 更新 {res.Updated} / 削除 {res.Deleted} 件（DB総数 {res.TotalInDb} 件、{res.Elapsed.TotalSeconds:F1} 秒）";
            if (res.DeleteSkipped) text += "　※読み取りエラーのため削除は未反映";
            if (HasSearchTerm()) DoSearch();  // 結果表示を直すが、この下で上書きする（後勝ち）
            SetStatus(text);  // 最後に置き、表示を自分の値で確定する（DoSearch の値で上書きされないための順番）
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(this, ex.Message, "同期エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetStatus("同期に失敗しました", true);
        }
        finally { SetBusy(false); }
    }

    void SetBusy(bool busy)
    {
        // The status label stays enabled so progress text is not greyed out; the finally block
        // above always calls this again with false.
        foreach (Control c in Controls) if (c != status) c.Enabled = !busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }

    bool HasSearchTerm()
    {
        // Checks only the text boxes, so a search that uses just a period is not re-run after a
        // sync.
        foreach (var t in termBoxes) if (t.Text.Trim().Length > 0) return true;
        return false;
    }

    static void AddParams(SqliteCommand cmd, Dictionary<string, string> pars)
    {
        foreach (var kv in pars) cmd.Parameters.AddWithValue(kv.Key, kv.Value);
    }

    /// <summary>
    /// Turns SQL NULL into an empty string for the text columns; column 0 is read directly.
    /// </summary>
    static string TextOrEmpty(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetString(i);
}
