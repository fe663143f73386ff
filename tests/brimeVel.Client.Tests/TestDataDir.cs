using System.Runtime.CompilerServices;

namespace brimeVel.Client.Tests;

internal static class TestDataDir
{
    /// <summary>Points the client's data directory at a fresh temporary folder before any test runs.</summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("BRIMEVEL_DATA_DIR",
            Path.Combine(Path.GetTempPath(), "brimevel-tests-" + Guid.NewGuid().ToString("N")));
}
