using System.Runtime.CompilerServices;

namespace SoundFactory.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Keeps &lt;AppData&gt; and &lt;LocalAppData&gt; (settings, labels, database, caches) out of the
    /// real profile. GetFolderPath gives "" for a folder that does not exist, so both are created.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Directory.CreateTempSubdirectory("sf-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
    }
}
