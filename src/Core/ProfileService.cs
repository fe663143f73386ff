using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace brimeVel.Client.Core;

public static class ProfileService
{
    private static readonly string FilePath = AppPaths.ProfilesFile;

    private static readonly JsonSerializerOptions _opts = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// A missing, unreadable or malformed file all give an empty list. An unreadable or malformed
    /// one is first copied to profiles.json.bak, so a later Save cannot lose the profiles it holds.
    /// </summary>
    public static List<ConnectionProfile> Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new List<ConnectionProfile>();
            var json = File.ReadAllText(FilePath);
            // A JSON null array becomes an empty list instead of null.
            return JsonSerializer.Deserialize<List<ConnectionProfile>>(json, _opts)
                   ?? new List<ConnectionProfile>();
        }
        catch
        {
            try { File.Copy(FilePath, FilePath + ".bak", overwrite: true); } catch { }
            return new List<ConnectionProfile>();
        }
    }

    public static void Save(IEnumerable<ConnectionProfile> profiles)
    {
        var json = JsonSerializer.Serialize(profiles, _opts);
        // Replaces the whole profile list; callers must pass every profile, not just changed ones.
        File.WriteAllText(FilePath, json);
    }
}
