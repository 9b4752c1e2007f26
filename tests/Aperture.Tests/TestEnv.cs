using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Shell;
using Rhino.PlugIns;
using Aperture.Core;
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
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, "local")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, "config")).FullName);
        Environment.SetEnvironmentVariable("APERTURE_BASE_URL", LicenseServer.Start(0).TrimEnd('/'));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => LicenseServer.Stop();
        // The plug-in starts before any test runs, as Rhino loads it before anything else happens.
        _ = Plugin.Loaded;
    }

    public static string NewDir()
    {
        var dir = Path.Combine(Home, "t", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>
/// The plug-in, started once as Rhino starts it: Aperture.dll loaded from a copy of the build's plug-in folder (with
/// a test shell beside the shipped ones), created and loaded through the host entry, its MCP server on a free port.
/// </summary>
internal static class Plugin
{
    public static readonly string BuildDir = typeof(Plugin).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "PluginDir").Value!;
    public static readonly string Dir = Path.Combine(TestEnv.Home, "plugin");
    public static readonly int Port = FreePort();
    public static string Url(string path) { _ = Loaded; return $"http://localhost:{Port}/{path}"; }

    public const string StartupShellSchema = """
        { "formId": "startup-shell", "title": "Startup",
          "tool": { "name": "startup_greet", "description": "Sets the name of the startup shell",
                    "parameters": [ { "name": "who", "type": "string", "nodeId": "name", "parameter": "Value" } ],
                    "outputs": [ { "name": "name", "nodeId": "name", "port": "Value" } ] } }
        """;

    /// <summary>The scene file the Revit adapter reads, as if it were the model open in Revit.</summary>
    public static readonly string RevitScene = Path.Combine(TestEnv.Home, "revit-model.json");

    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    private static readonly Lazy<PlugIn> _plugin = new(Start);
    public static PlugIn Loaded => _plugin.Value;

    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        try { return ((System.Net.IPEndPoint)l.LocalEndpoint).Port; }
        finally { l.Stop(); }
    }

    private static PlugIn Start()
    {
        foreach (var file in Directory.GetFiles(BuildDir, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Dir, Path.GetRelativePath(BuildDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        ShellTests.WriteShell(Path.Combine(Dir, "shells"), "Startup", StartupShellSchema);
        Environment.SetEnvironmentVariable("APERTURE_MCP_PORT", Port.ToString());
        File.Copy(Data("bim-scene.json"), RevitScene, true);
        Environment.SetEnvironmentVariable("APERTURE_REVIT_SCENE", RevitScene);
        Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RevitAPI.dll"));
        AssemblyLoadContext.Default.Resolving += (ctx, name) =>
            File.Exists(Path.Combine(Dir, name.Name + ".dll")) ? ctx.LoadFromAssemblyPath(Path.Combine(Dir, name.Name + ".dll")) : null;

        var assembly = Assembly.LoadFrom(Path.Combine(Dir, "Aperture.dll"));
        var plugin = (PlugIn)Activator.CreateInstance(assembly.GetExportedTypes().Single(t => t.IsSubclassOf(typeof(PlugIn))))!;
        // The window the start opens re-checks the licence, and the licence gate then shows the product surface again.
        // Heard after the gate (which subscribes just before the surface opens), that re-check ends the start.
        using var rechecked = new ManualResetEventSlim();
        void Rechecked() => rechecked.Set();
        int subscribed = 0;
        void Watch(string level, string message)
        {
            if (message.StartsWith("[Shell] RunAfterLoad immediate") && Interlocked.Exchange(ref subscribed, 1) == 0)
                LicenseManager.StateChanged += Rechecked;
        }
        DiagLog.LineWritten += Watch;
        try
        {
            Load(plugin);
            Assert.True(rechecked.Wait(TimeSpan.FromSeconds(10)), "the opened window re-checks the licence");
        }
        finally { DiagLog.LineWritten -= Watch; LicenseManager.StateChanged -= Rechecked; }
        return plugin;
    }

    /// <summary>Loads the unloaded plug-in again, returning once its third start stage has run.</summary>
    public static void Reload() => Load(Loaded);

    private static void Load(PlugIn plugin)
    {
        using var stage3 = new ManualResetEventSlim();
        void Watch(string level, string message) { if (message.StartsWith("Stage3: Finalize total")) stage3.Set(); }
        DiagLog.LineWritten += Watch;
        try
        {
            Assert.Equal(LoadReturnCode.Success, plugin.LoadPlugIn(out _));
            Assert.True(stage3.Wait(TimeSpan.FromSeconds(60)), "the start runs its three stages");
        }
        finally { DiagLog.LineWritten -= Watch; }
    }

    /// <summary>The node-graph host of the started plug-in, its registry loaded from the plug-in folder.</summary>
    public static NodeGraphPlugin Ng { get { _ = Loaded; return NodeGraphPlugin.Instance!; } }

    public static NodeRegistry Registry => Ng.Registry;

    /// <summary>A node of <paramref name="typeId"/>, created by the registry from the plug-in folder.</summary>
    public static INode Node(string typeId)
    {
        Assert.True(Registry.TryCreate(typeId, out var node));
        return node!;
    }

    /// <summary>A type of the ShadowStudy node assembly, as the registry loaded it.</summary>
    public static Type ShadowType(string name) => Node("shadow.model.stack").GetType().Assembly.GetTypes().Single(t => t.Name == name);

    /// <summary>A closed box mesh between two corners, quad faces outward.</summary>
    public static Rhino.Geometry.Mesh Box(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        var m = new Rhino.Geometry.Mesh();
        foreach (var z in new[] { z0, z1 })
        {
            m.Vertices.Add(x0, y0, z); m.Vertices.Add(x1, y0, z); m.Vertices.Add(x1, y1, z); m.Vertices.Add(x0, y1, z);
        }
        m.Faces.AddFace(0, 3, 2, 1); m.Faces.AddFace(4, 5, 6, 7);
        m.Faces.AddFace(0, 1, 5, 4); m.Faces.AddFace(1, 2, 6, 5); m.Faces.AddFace(2, 3, 7, 6); m.Faces.AddFace(3, 0, 4, 7);
        return m;
    }
    /// <summary>A runtime over <paramref name="g"/>, solved once.</summary>
    public static GraphRuntime Solve(GraphDefinition g, INodeRegistry? registry = null)
    {
        var rt = new GraphRuntime(g, registry ?? Registry);
        rt.Execute();
        return rt;
    }
}
