/*
 * Reads and writes MailSettings as JSON in settings.json, in the folder of the index database as
 * keywords.json is.
 */
using System.Text.Json;

namespace MailSync;

public static class SettingsStore
{
    static readonly string SettingsPath = Path.Combine(Path.GetDirectoryName(MailIndex.DbPath)!, "settings.json");

    /// <summary>
    /// A missing or unreadable file gives empty settings, so Program shows the account picker
    /// again rather than failing to start.
    /// </summary>
    public static MailSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<MailSettings>(File.ReadAllText(SettingsPath)) ?? new MailSettings();
        }
        catch (Exception) { return new MailSettings(); }
    }

    public static void Save(MailSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
