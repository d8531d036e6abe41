/*
 * The one place that starts Outlook: AccountList and MailIndex.Sync both reach its MAPI namespace
 * through here, late bound as MainForm uses it.
 */
using Microsoft.VisualBasic;

namespace MailSync;

public static class OutlookConnection
{
    /// <summary>
    /// CreateObject does real COM activation on Windows; under Mono it creates the class of the
    /// program's folder marked with the same ProgId, which is how the stand-in in stubs/ plugs in.
    /// </summary>
    public static dynamic OpenMapi()
    {
        dynamic app = Interaction.CreateObject("Outlook.Application");
        return app.GetNamespace("MAPI");
    }
}
