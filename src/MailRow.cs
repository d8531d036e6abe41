/*
 * One search result as MainForm reads it from the index; the list item keeps it in its Tag for the
 * preview and for opening the mail in Outlook.
 */
namespace MailSync;

public class MailRow
{
    public string Received { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Email { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Recipient { get; set; } = "";
    public string EntryId { get; set; } = "";
    public string StoreId { get; set; } = "";
    public string Body { get; set; } = "";
}
