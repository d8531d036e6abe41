/*
 * What the tests share: a temporary folder for the index, settings and keywords in place of the
 * user's (Mono takes LocalApplicationData from XDG_DATA_HOME), a mailbox file for the Outlook
 * stand-in, and ways to drive MainForm's controls as a user does.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using MailSync;
using Microsoft.Data.Sqlite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestEnv
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "MailSearchTests-" + Guid.NewGuid().ToString("N"));

    /// <summary>Starts each test with no index, settings, keywords or mailbox.</summary>
    public static void Reset()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("OUTLOOK_STUB_MAILBOX", Path.Combine(Root, "mailbox.json"));
        Clear();
    }

    /// <summary>
    /// Kept apart from Reset because Mono may set MailIndex up when it compiles a method that
    /// names it, and that must come after XDG_DATA_HOME is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Clear()
    {
        // Refuses to go on rather than touch the data of the user who runs the tests.
        if (!MailIndex.DbPath.StartsWith(Root)) throw new InvalidOperationException("MailIndex.DbPath is outside the test folder");
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Root);
    }

    public static void WriteMailbox(params object[] accounts) =>
        File.WriteAllText(Path.Combine(Root, "mailbox.json"), JsonSerializer.Serialize(new { Accounts = accounts }));

    public static object Account(string name, params object[] folders) =>
        new { DisplayName = name, DeliveryStore = new { StoreID = "store-" + name, Folders = folders } };

    public static object Folder(string name, params object[] mails) => new { Name = name, Items = mails };

    public static object Mail(string id, DateTime received, string sender, string email, string subject, string body, bool unreadable = false) =>
        new { EntryID = id, ReceivedTime = received, SenderName = sender, SenderEmailAddress = email, Subject = subject, To = "山田 太郎", Body = body, Unreadable = unreadable };

    public static T Get<T>(Form form, string field) =>
        (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    public static string Status(Form form) => Get<Label>(form, "status").Text;

    public static void PressEnter(Control box) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });

    /// <summary>Acts on the next modal dialog (a message box or SyncDialog) once it is open.</summary>
    public static void OnDialog(Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (dialog == null) return;
            timer.Dispose();
            act(dialog);
        };
        timer.Start();
    }
}
