/*
 * Stand-in for an Outlook mail. One that the mailbox file marks Unreadable throws on every read,
 * as a damaged item does in Outlook.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OutlookStub;

public class MailItem
{
    string entryId = "", senderName = "", senderEmailAddress = "", subject = "", to = "", body = "";
    DateTime receivedTime;

    public bool Unreadable { get; set; }
    public string EntryID { get => Read(entryId); set => entryId = value; }
    public DateTime ReceivedTime { get => Read(receivedTime); set => receivedTime = value; }
    public string SenderName { get => Read(senderName); set => senderName = value; }
    public string SenderEmailAddress { get => Read(senderEmailAddress); set => senderEmailAddress = value; }
    public string Subject { get => Read(subject); set => subject = value; }
    public string To { get => Read(to); set => to = value; }
    public string Body { get => Read(body); set => body = value; }

    /// <summary>Opens the mail the plainest way there is here: a message box with its text.</summary>
    public void Display() => MessageBox.Show(Body, Subject);

    T Read<T>(T value) => Unreadable ? throw new COMException("メールを読み取れません。") : value;
}
