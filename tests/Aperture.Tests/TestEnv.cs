using System.Reflection;
using System.Runtime.CompilerServices;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;
using LicenseServer;
using Xunit;

// Tests share process-wide state (environment, static hubs, servers): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aperture.Tests;

/// <summary>
/// Points the per-user folders (logs, licence cache, presets) at a fresh temporary home, and the licence and
/// telemetry clients at the licence stand-in on a free loopback port, before any product code runs.
/// </summary>
internal static class TestEnv
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "aperture-tests-" + Environment.ProcessId);
    public static readonly LicenseServerStub LicenseServer = new();

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("APERTURE_BASE_URL", LicenseServer.Start(0).TrimEnd('/'));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => LicenseServer.Stop();
    }

    public static string NewDir()
    {
        var dir = Path.Combine(Home, "t", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>The plug-in folder the build writes, and its node assemblies loaded by the registry as the plug-in loads them.</summary>
internal static class Plugin
{
    public static readonly string Dir = typeof(Plugin).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "PluginDir").Value!;

    private static readonly Lazy<NodeGraphPlugin> _ng = new(() =>
    {
        var ng = NodeGraphPlugin.Initialise();
        ng.Registry.LoadFromDirectory(Dir);
        return ng;
    });

    /// <summary>The node-graph host, its registry loaded from the plug-in folder.</summary>
    public static NodeGraphPlugin Ng => _ng.Value;

    public static NodeRegistry Registry => Ng.Registry;

    /// <summary>A runtime over <paramref name="g"/>, solved once.</summary>
    public static GraphRuntime Solve(GraphDefinition g, INodeRegistry? registry = null)
    {
        var rt = new GraphRuntime(g, registry ?? Registry);
        rt.Execute();
        return rt;
    }
}
