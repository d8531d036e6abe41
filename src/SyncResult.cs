/*
 * What one MailIndex.Sync run did; MainForm.DoSync puts it in the status line.
 */
namespace MailSync;

public class SyncResult
{
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Deleted { get; set; }
    /// <summary>The row count after the run.</summary>
    public long TotalInDb { get; set; }
    public TimeSpan Elapsed { get; set; }
    /// <summary>True when a full sync deleted nothing because a mail or folder failed to read.</summary>
    public bool DeleteSkipped { get; set; }
}
