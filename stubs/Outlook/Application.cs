/*
 * Stand-in for Outlook's application object, not Outlook itself: these machines have no Outlook
 * and no COM. Under Mono, Interaction.CreateObject("Outlook.Application") creates this class when
 * its DLL lies in the program's folder. It serves only the members the program calls, from a
 * mailbox file (JSON) whose path is in OUTLOOK_STUB_MAILBOX; with no such file it has no accounts.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace OutlookStub;

[ProgId("Outlook.Application")]
public class Application
{
    /// <summary>Reads the mailbox file anew on each call, so an edited file shows at the next sync.</summary>
    public NameSpace GetNamespace(string type)
    {
        string? path = Environment.GetEnvironmentVariable("OUTLOOK_STUB_MAILBOX");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new NameSpace();
        return JsonSerializer.Deserialize<NameSpace>(File.ReadAllText(path)) ?? new NameSpace();
    }
}
