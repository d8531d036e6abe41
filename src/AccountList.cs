/*
 * Lists the display names of the accounts in Outlook's profile, for the account picker at start.
 */
namespace MailSync;

public static class AccountList
{
    /// <summary>
    /// Gives an empty list when Outlook can't be reached, so Program shows its warning and exits.
    /// </summary>
    public static List<string> Load()
    {
        var names = new List<string>();
        try
        {
            foreach (dynamic account in OutlookConnection.OpenMapi().Accounts) names.Add((string)account.DisplayName);
        }
        catch (Exception) { names.Clear(); }
        return names;
    }
}
