namespace brimeVel.Client.Core;

/// <summary>
/// Where the client keeps its files. The data directory is the user's application-data folder
/// (brimeVel under it), or the folder named by the BRIMEVEL_DATA_DIR environment variable, so tests
/// and tries can leave the real one alone. It is created when missing.
/// </summary>
public static class AppPaths
{
    public static string DataDir
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("BRIMEVEL_DATA_DIR");
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "brimeVel");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string ProfilesFile => Path.Combine(DataDir, "profiles.json");
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string ScriptsDir   => Path.Combine(DataDir, "scripts");

    /// <summary>Resolves a relative path against the data directory; a rooted path is kept.</summary>
    public static string Resolve(string relativePath) =>
        Path.GetFullPath(Path.Combine(DataDir, relativePath));
}
