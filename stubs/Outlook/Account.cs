/*
 * Stand-in for an Outlook account: its display name and the store that receives its mail.
 */
namespace OutlookStub;

public class Account
{
    public string DisplayName { get; set; } = "";
    public Store DeliveryStore { get; set; } = new();
}
