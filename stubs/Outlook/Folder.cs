/*
 * Stand-in for an Outlook folder: its mail and its subfolders.
 */
namespace OutlookStub;

public class Folder
{
    public string Name { get; set; } = "";
    public List<Folder> Folders { get; set; } = new();
    public List<MailItem> Items { get; set; } = new();
}
