/*
 * The local index of one Outlook account's mail: where its SQLite database lies, its schema, and
 * Sync, which reads every folder of the saved account and brings the table mails in step with it.
 * The full-text table mails_fts follows mails through triggers.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace MailSync;

public static class MailIndex
{
    /// <summary>keywords.json and settings.json sit beside it.</summary>
    public static readonly string DbPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MailSearch", "mail.db");

    /// <summary>Only this much of a body is kept, as the preview tells the user.</summary>
    const int BodyLength = 2000;

    /// <summary>
    /// received is local time as 'yyyy-MM-dd HH:mm:ss', so MainForm can compare it as text. The
    /// trigram tokenizer lets MainForm match any 3 or more characters, Japanese included.
    /// </summary>
    const string Schema = @"
        CREATE TABLE IF NOT EXISTS mails (
            id INTEGER PRIMARY KEY, entry_id TEXT NOT NULL UNIQUE, store_id TEXT, received TEXT,
            sender TEXT, sender_email TEXT, subject TEXT, recipient TEXT, body TEXT);
        CREATE VIRTUAL TABLE IF NOT EXISTS mails_fts USING fts5(
            subject, sender, sender_email, body, content='mails', content_rowid='id', tokenize='trigram');
        CREATE TRIGGER IF NOT EXISTS mails_ai AFTER INSERT ON mails BEGIN
            INSERT INTO mails_fts(rowid, subject, sender, sender_email, body)
            VALUES (new.id, new.subject, new.sender, new.sender_email, new.body);
        END;
        CREATE TRIGGER IF NOT EXISTS mails_ad AFTER DELETE ON mails BEGIN
            INSERT INTO mails_fts(mails_fts, rowid, subject, sender, sender_email, body)
            VALUES ('delete', old.id, old.subject, old.sender, old.sender_email, old.body);
        END;
        CREATE TRIGGER IF NOT EXISTS mails_au AFTER UPDATE ON mails BEGIN
            INSERT INTO mails_fts(mails_fts, rowid, subject, sender, sender_email, body)
            VALUES ('delete', old.id, old.subject, old.sender, old.sender_email, old.body);
            INSERT INTO mails_fts(rowid, subject, sender, sender_email, body)
            VALUES (new.id, new.subject, new.sender, new.sender_email, new.body);
        END;";

    /// <summary>
    /// Reads the saved account's mail into the index: RecentDays the last day's, Full all of it,
    /// then Full deletes the rows whose mail Outlook no longer has. One transaction holds the run,
    /// so a failure leaves the index as it was.
    /// </summary>
    public static SyncResult Sync(SyncMode mode, Action<string> progress)
    {
        var clock = Stopwatch.StartNew();
        string account = SettingsStore.Load().AccountName ?? "";
        dynamic? store = null;
        foreach (dynamic a in OutlookConnection.OpenMapi().Accounts)
            if ((string)a.DisplayName == account) store = a.DeliveryStore;
        if (store == null) throw new InvalidOperationException($"Outlookにアカウント「{account}」が見つかりません。");
        string storeId = store.StoreID;
        DateTime since = mode == SyncMode.Full ? DateTime.MinValue : DateTime.Now.AddDays(-1);

        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        using var conn = new SqliteConnection("Data Source=" + DbPath);
        conn.Open();
        using (var cmd = conn.CreateCommand()) { cmd.CommandText = Schema; cmd.ExecuteNonQuery(); }
        using var tx = conn.BeginTransaction();

        var result = new SyncResult();
        var seen = new HashSet<string>();
        // A mail or folder that fails to read may still be in Outlook, so deleting after such a
        // run could drop mail that exists.
        bool failed = false;
        var folders = new Stack<dynamic>();
        folders.Push(store.GetRootFolder());
        while (folders.Count > 0)
        {
            dynamic folder = folders.Pop();
            try
            {
                progress($"「{folder.Name}」を読み込んでいます…（新規 {result.Added} / 更新 {result.Updated}）");
                foreach (dynamic sub in folder.Folders) folders.Push(sub);
                foreach (dynamic item in folder.Items)
                {
                    string[] mail;
                    try
                    {
                        DateTime received = item.ReceivedTime;
                        if (received < since) continue;
                        string body = item.Body ?? "";
                        mail = new string[]
                        {
                            item.EntryID, storeId, received.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                            item.SenderName ?? "", item.SenderEmailAddress ?? "", item.Subject ?? "", item.To ?? "",
                            body.Length > BodyLength ? body.Substring(0, BodyLength) : body,
                        };
                    }
                    catch (Exception) { failed = true; continue; }
                    seen.Add(mail[0]);
                    Store(conn, mail, result);
                }
            }
            catch (Exception) { failed = true; }
        }

        if (mode == SyncMode.Full && !failed)
        {
            progress("Outlookにないメールを削除しています…");
            var gone = new List<string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT entry_id FROM mails";
                using var r = cmd.ExecuteReader();
                while (r.Read()) if (!seen.Contains(r.GetString(0))) gone.Add(r.GetString(0));
            }
            foreach (var entryId in gone)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM mails WHERE entry_id = $entry_id";
                cmd.Parameters.AddWithValue("$entry_id", entryId);
                result.Deleted += cmd.ExecuteNonQuery();
            }
        }
        result.DeleteSkipped = mode == SyncMode.Full && failed;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM mails";
            result.TotalInDb = (long)cmd.ExecuteScalar()!;
        }
        tx.Commit();
        result.Elapsed = clock.Elapsed;
        return result;
    }

    /// <summary>
    /// Updates the row of the mail's entry id only where a value differs, else adds it when the
    /// index lacks it; a mail that is already the same counts as neither.
    /// </summary>
    static void Store(SqliteConnection conn, string[] mail, SyncResult result)
    {
        using var cmd = conn.CreateCommand();
        string[] names = { "$entry_id", "$store_id", "$received", "$sender", "$sender_email", "$subject", "$recipient", "$body" };
        for (int i = 0; i < names.Length; i++) cmd.Parameters.AddWithValue(names[i], mail[i]);
        cmd.CommandText = @"UPDATE mails SET store_id = $store_id, received = $received, sender = $sender,
                sender_email = $sender_email, subject = $subject, recipient = $recipient, body = $body
            WHERE entry_id = $entry_id AND (store_id, received, sender, sender_email, subject, recipient, body)
                IS NOT ($store_id, $received, $sender, $sender_email, $subject, $recipient, $body)";
        if (cmd.ExecuteNonQuery() > 0) { result.Updated++; return; }
        cmd.CommandText = @"INSERT OR IGNORE INTO mails (entry_id, store_id, received, sender, sender_email, subject, recipient, body)
            VALUES ($entry_id, $store_id, $received, $sender, $sender_email, $subject, $recipient, $body)";
        result.Added += cmd.ExecuteNonQuery();
    }
}
