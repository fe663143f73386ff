/*
 * Reads and writes client settings as JSON at one fixed path; Load returns default settings when
 * the file is absent or cannot be read or parsed.
 */
using System.Text.Json;

namespace brimeVel.Client.Core;

public static class SettingsService
{
    private static readonly string FilePath = AppPaths.SettingsFile;

    public static ClientSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new ClientSettings();

            string json = File.ReadAllText(FilePath);
            // A file holding only JSON null deserializes to null, which also yields defaults.
            return JsonSerializer.Deserialize<ClientSettings>(json) ?? new ClientSettings();
        }
        catch
        {
            return new ClientSettings();
        }
    }

    public static void Save(ClientSettings settings)
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        string json = JsonSerializer.Serialize(settings, options);
        // Unlike Load, errors while writing are not caught here and reach the caller.
        File.WriteAllText(FilePath, json);
    }
}
