/*
 * Stand-in for an Outlook store: its id and its top-level folders under one root.
 */
namespace OutlookStub;

public class Store
{
    public string StoreID { get; set; } = "";
    public List<Folder> Folders { get; set; } = new();

    public Folder GetRootFolder() => new() { Name = StoreID, Folders = Folders };
}
