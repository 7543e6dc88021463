using System.Runtime.CompilerServices;

namespace AionDropTracker.Tests;

static class TestSetup
{
    /// <summary>Points the user's local app-data folder (XDG_DATA_HOME on Linux) at a fresh temp folder,
    /// so the stores and logs the tests reach never touch the real one.</summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("tracker-tests-").FullName);
}
