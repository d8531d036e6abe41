/*
 * The saved settings: the name of the Outlook account whose mail is indexed.
 */
namespace MailSync;

public class MailSettings
{
    /// <summary>Null or empty until the account picker has saved a choice.</summary>
    public string? AccountName { get; set; }
}
