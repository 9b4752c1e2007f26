using System.Runtime.CompilerServices;
using Xunit;

// Tests share process-wide state (environment, static hubs, servers): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aperture.Tests;

/// <summary>Points the per-user folders (logs, licence cache, presets) at a fresh temporary home.</summary>
internal static class TestEnv
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "aperture-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
    }

    public static string NewDir()
    {
        var dir = Path.Combine(Home, "t", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
