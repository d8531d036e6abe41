/*
 * How much mail a sync reads: SyncDialog sets it and MailIndex.Sync acts on it.
 */
namespace MailSync;

public enum SyncMode
{
    /// <summary>Only the mail received within the last day; nothing is deleted.</summary>
    RecentDays,
    /// <summary>All mail, and rows whose mail Outlook no longer has are deleted.</summary>
    Full,
}
