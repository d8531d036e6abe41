/*
 * Stand-in for Outlook's MAPI namespace: the profile's accounts, and lookup of a mail by its ids.
 */
using System.Runtime.InteropServices;

namespace OutlookStub;

public class NameSpace
{
    public List<Account> Accounts { get; set; } = new();

    public MailItem GetItemFromID(string entryId, string storeId)
    {
        var folders = new Stack<Folder>(Accounts.Where(a => a.DeliveryStore.StoreID == storeId).Select(a => a.DeliveryStore.GetRootFolder()));
        while (folders.Count > 0)
        {
            var folder = folders.Pop();
            foreach (var item in folder.Items) if (!item.Unreadable && item.EntryID == entryId) return item;
            foreach (var sub in folder.Folders) folders.Push(sub);
        }
        throw new COMException("メールが見つかりません。");
    }
}
