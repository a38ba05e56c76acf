using System.Runtime.CompilerServices;

// Some tests take ffmpeg off PATH for a while: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeTro.Core.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// The settings, queue and logs folder (ApplicationData) and the tools folder (LocalApplicationData)
    /// go to a temporary folder, before any test touches them.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Directory.CreateTempSubdirectory("ixdetro-home-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
    }
}
