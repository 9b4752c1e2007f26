using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using Aperture.Core;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Core.Registry;
using Aperture.NodeGraph.Core.Subnetwork;
using Aperture.NodeGraph.Runtime;
using Rhino;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Conduit;

/// <summary>
/// Process-wide Node Graph plugin singleton. Owns the single execution Session.
///
/// <para>Graph authoring state (authoring graph, undo/redo stacks) lives on the owned
/// <see cref="GraphSession"/>. This facade delegates to <see cref="Session"/> (the
/// singleton's open graph).</para>
/// </summary>
public sealed class NodeGraphPlugin
{
    public static NodeGraphPlugin? Instance { get; private set; }
    private string? _pluginDir;

    /// <summary>The process-wide execution session (owns runtime, conduit
    /// and authoring state).</summary>
    public GraphSession Session { get; private set; }

    public NodeRegistry Registry { get; } = new();

    // Resolver for form-controlled parameters, held on the Session and exposed (settable) on the
    // facade. Null before the session exists.
    public Func<HashSet<string>>? GetFormControlledParams
    {
        get => Session?.GetFormControlledParams;
        set { if (Session is not null) Session.GetFormControlledParams = value; }
    }

    private NodeGraphPlugin()
    {
    }

    public GraphRuntime? ActiveRuntime => Session?.ActiveRuntime;

    public NodeGraphConduit? ActiveConduit => Session?.ActiveConduit;

    public void ExecuteActive() => Session?.ExecuteActive();

    // --- Enriched data delegate pass-throughs ---

    public Func<Dictionary<string, SubnetworkCardInfo>>? GetSubnetworkCards
    {
        get => Session?.GetSubnetworkCards;
        set { if (Session is not null) Session.GetSubnetworkCards = value; }
    }

    public Func<IReadOnlyList<AvailableUpdate>>? GetAvailableUpdates
    {
        get => Session?.GetAvailableUpdates;
        set { if (Session is not null) Session.GetAvailableUpdates = value; }
    }

    public Func<string?>? GetActiveShellTitle
    {
        get => Session?.GetActiveShellTitle;
        set { if (Session is not null) Session.GetActiveShellTitle = value; }
    }

    public Action<string>? NotifyGraphFilePath
    {
        get => Session?.NotifyGraphFilePath;
        set { if (Session is not null) Session.NotifyGraphFilePath = value; }
    }

    public Func<string?>? GetCurrentGraphPath
    {
        get => Session?.GetCurrentGraphPath;
        set { if (Session is not null) Session.GetCurrentGraphPath = value; }
    }

    public Action<string>? NotifyShellPath
    {
        get => Session?.NotifyShellPath;
        set { if (Session is not null) Session.NotifyShellPath = value; }
    }

    public Func<string, (string, string)>? PromoteToShell
    {
        get => Session?.PromoteToShell;
        set { if (Session is not null) Session.PromoteToShell = value; }
    }

    public Func<string?>? GetActiveShellDir
    {
        get => Session?.GetActiveShellDir;
        set { if (Session is not null) Session.GetActiveShellDir = value; }
    }

    /// <summary>Creates the singleton. Call once from NodeGraphPlugin.OnLoad.</summary>
    public static NodeGraphPlugin Initialise()
    {
        if (Instance is not null) return Instance;

        Instance = new NodeGraphPlugin();
        Instance.Session = new GraphSession(Instance.Registry);

        // Register Rhino geometry port types
        // Core nodes never hard-reference Rhino.Geometry — the conduit registers these.
        PortTypeRegistry.Register("Point3d", typeof(Point3d));
        PortTypeRegistry.Register("Vector3d", typeof(Vector3d));
        PortTypeRegistry.Register("Plane", typeof(Plane));
        PortTypeRegistry.Register("Line", typeof(Line));
        PortTypeRegistry.Register("Curve", typeof(Curve));
        PortTypeRegistry.Register("Surface", typeof(Surface));
        PortTypeRegistry.Register("Brep", typeof(Brep));
        PortTypeRegistry.Register("Mesh", typeof(Mesh));
        PortTypeRegistry.Register("GeometryBase", typeof(GeometryBase));
        PortTypeRegistry.Register("Box", typeof(Box));
        PortTypeRegistry.Register("Colour", typeof(Color));
        PortTypeRegistry.Register("Interval", typeof(Interval));
        PortTypeRegistry.Register("Transform", typeof(Transform));
        // Annotation wire types. AnnotationBase covers the abstract base.
        PortTypeRegistry.Register("TextEntity", typeof(TextEntity));
        PortTypeRegistry.Register("TextDot", typeof(TextDot));
        PortTypeRegistry.Register("Leader", typeof(Leader));
        PortTypeRegistry.Register("Dimension", typeof(Dimension));
        PortTypeRegistry.Register("Hatch", typeof(Hatch));
        PortTypeRegistry.Register("AnnotationBase", typeof(AnnotationBase));

        // Register JSON converters for vector and point values
        NodeExecutionContext.JsonConverters[typeof(Vector3d)] = el => new Vector3d(
            fp(el, "X", "x"), fp(el, "Y", "y"), fp(el, "Z", "z"));
        NodeExecutionContext.JsonConverters[typeof(Point3d)] = el => new Point3d(
            fp(el, "X", "x"), fp(el, "Y", "y"), fp(el, "Z", "z"));

        Instance.Registry.LogHandler = msg => DiagLog.Info(msg);
        Instance._pluginDir = Path.GetDirectoryName(
            Assembly.GetCallingAssembly().Location);

        // MCP consent snapshot. The gate singleton is re-resolved at call time.
        McpConsentProvider.GetSnapshot = () =>
        {
            var gate = McpChangeGate.Instance;
            return new McpConsentSnapshot(
                gate.Pending is not null,
                gate.Pending?.ToolName ?? "",
                gate.Pending?.Summary ?? "",
                gate.QueueDepth);
        };

        // Rhino document dirty flag — drives the in-canvas title's dirty asterisk.
        DocumentDirtyProvider.GetIsDirty = () => RhinoDoc.ActiveDoc?.Modified == true;

        DiagLog.Info("[NodeGraph] Initialise (lightweight) complete — heavy load deferred.");
        return Instance;
    }

    /// <summary>
    /// Stage 2 heavy load. Loads the NodeRegistry and, unless skipped,
    /// starts the background Grasshopper node pre-warm.
    /// </summary>
    public void LoadHeavy()
    {
        if (_pluginDir is null)
        {
            DiagLog.Warn("[NodeGraph] LoadHeavy called before Initialise — skipping.");
            return;
        }
        using (DiagLog.Time("NodeRegistry.LoadFromDirectory"))
            Registry.LoadFromDirectory(_pluginDir);

        var sw = Stopwatch.StartNew();
        bool gateOpen = ShouldSkipGhPrewarm();
        bool ran = false;
        if (!gateOpen)
        {
            // Fire-and-forget so plugin load isn't blocked on GH.
            _ = Task.Run(PreWarmGHNodes);
        }
        // No joinable work remains; keep the stage-1 barrier for API shape but it is trivial.
        var stage1 = new List<Task>();
        if (stage1.Count > 0) Task.WaitAll(stage1.ToArray());
        sw.Stop();

        DiagLog.Timing(ran ? "Stage1 prewarm (Scripts)" : "Stage1 prewarm (none — lazy)", sw.ElapsedMilliseconds);
        DiagLog.Info($"[NodeGraph] Heavy load complete — {Registry.RegisteredTypeIds.Count} node type(s) registered.");
    }

    // Retry GH node loading in the background until GH is up.
    private void PreWarmGHNodes()
    {
        var cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     "Aperture", "gh-descriptor-cache.json");
        if (!File.Exists(cachePath))
        {
            DiagLog.Info("[NodeGraph] GH descriptor cache missing — opening Grasshopper for initial scan...");
            try { RhinoApp.RunScript("-_Grasshopper", false); }
            catch (Exception ex) { DiagLog.Warn("[NodeGraph] Could not open Grasshopper: " + ex.Message); }
        }

        const int MaxWaitMs = 60_000;
        var timer = Stopwatch.StartNew();
        int attempt = 0;
        while (timer.ElapsedMilliseconds < MaxWaitMs)
        {
            attempt++;
            try
            {
                using (DiagLog.Time($"PreWarm GHNodes (attempt {attempt})"))
                    Registry.LoadGHNodes();
                DiagLog.Info("[NodeGraph] PreWarm GHNodes succeeded.");
                return;
            }
            catch (Exception ex)
            {
                if (attempt == 1)
                    DiagLog.Info("[NodeGraph] PreWarm GHNodes waiting for Grasshopper (" + ex.Message + ")");
                Thread.Sleep(1_000);
            }
        }
        DiagLog.Warn("[NodeGraph] PreWarm GHNodes gave up — GH nodes will be available after opening Grasshopper.");
    }

    // Gate for the background Grasshopper pre-warm. Skips when the GH nodes assembly is absent;
    // otherwise APERTURE_SKIP_GH_PREWARM decides, and without it the pre-warm is skipped.
    private static bool ShouldSkipGhPrewarm()
    {
        // Skip when the GH nodes assembly isn't present
        try
        {
            var dir = Path.GetDirectoryName(typeof(NodeGraphPlugin).Assembly.Location);
            if (dir is not null && !File.Exists(Path.Combine(dir, "Aperture.NodeGraph.GHNodes.dll")))
                return true;
        }
        catch { }
        bool defaultSkip = true;
        string? v = Environment.GetEnvironmentVariable("APERTURE_SKIP_GH_PREWARM");
        if (string.IsNullOrEmpty(v)) return defaultSkip;
        return v.Equals("1", StringComparison.Ordinal)
            || v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsGrasshopperAssemblyLoaded()
        => AppDomain.CurrentDomain.GetAssemblies()
            .Any(a => string.Equals(a.GetName().Name, "Grasshopper", StringComparison.Ordinal));

    // --- Authoring state delegate pass-throughs (process-wide singleton == session) ---

    public Func<FormFragment?>? GetLastFormTree { get; set; }

    public Func<string, string, string?>? HistoryAction
    {
        get => Session?.HistoryAction;
        set { if (Session is not null) Session.HistoryAction = value; }
    }

    public Func<string?>? GetUndoSnapshot
    {
        get => Session?.GetUndoSnapshot;
        set { if (Session is not null) Session.GetUndoSnapshot = value; }
    }

    public Action<GraphDefinition>? RestoreFromUndoSnapshot
    {
        get => Session?.RestoreFromUndoSnapshot;
        set { if (Session is not null) Session.RestoreFromUndoSnapshot = value; }
    }

    public Action? RebuildFromAuthoring
    {
        get => Session?.RebuildFromAuthoring;
        set { if (Session is not null) Session.RebuildFromAuthoring = value; }
    }

    public Func<string, Task<string?>>? EvalJs { get; set; }
    /// <summary>Injected by the host — returns the path of the canvas the slot holds.</summary>
    public Func<string[]>? GetCanvasPath { get; set; }
    /// <summary>Injected by the host — sets the slot to the given canvas path.</summary>
    public Action<string[]>? NavigateToPath { get; set; }
    /// <summary>After path-only MCP navigation, ask the active Control Panel to reload from mirror.</summary>
    public Action? RequestCanvasRefresh { get; set; }
    /// <summary>Injected by the host — per-node enable query for the form snapshot.</summary>
    public Func<string, bool>? IsFormNodeEnabled { get; set; }

    // Form seam delegates. Settable by the host; null until assigned.
    public Func<string, string, int, Task<string?>>? SnapshotForm { get; set; }
    public Func<string, Task<string?>>? EvalForm { get; set; }
    public Func<string, Task<string?>>? FormCursor { get; set; }
    public Func<double, bool>? SetFormZoom { get; set; }
    /// <summary>(action, path) — host-side shell action handler.</summary>
    public Action<string, string>? ShellAction { get; set; }
    public Func<IReadOnlyList<(string fileName, string folder)>>? GetRecentShells { get; set; }

    /// <summary>Raised when graph state changes. Subscribe to refresh.</summary>
    public event EventHandler? GraphChanged
    {
        add { if (Session is not null) Session.GraphChanged += value; }
        remove { if (Session is not null) Session.GraphChanged -= value; }
    }

    // Detailed structural events. Raised alongside GraphChanged with context.
    public event Action<GraphChangeKind>? GraphChangedDetailed
    {
        add { if (Session is not null) Session.GraphChangedDetailed += value; }
        remove { if (Session is not null) Session.GraphChangedDetailed -= value; }
    }

    public void RaiseGraphChanged(GraphChangeKind kind = GraphChangeKind.Unknown)
        => Session?.RaiseGraphChanged(kind);

    // Whole-graph replace event — separate from Unknown-kind GraphChanged so panel
    // consumers can distinguish user-driven edits from wholesale loads.
    public void RaiseGraphReplaced() => Session?.RaiseGraphReplaced();

    // Granular event mirrors of Session (process-wide singleton == canvas UI).
    public event Action<NodeInstanceDef>? NodeAdded
    { add { if (Session is not null) Session.NodeAdded += value; } remove { if (Session is not null) Session.NodeAdded -= value; } }
    public event Action<string>? NodeRemoved
    { add { if (Session is not null) Session.NodeRemoved += value; } remove { if (Session is not null) Session.NodeRemoved -= value; } }
    public event Action<EdgeDef>? EdgeAdded
    { add { if (Session is not null) Session.EdgeAdded += value; } remove { if (Session is not null) Session.EdgeAdded -= value; } }
    public event Action<string>? EdgeRemoved
    { add { if (Session is not null) Session.EdgeRemoved += value; } remove { if (Session is not null) Session.EdgeRemoved -= value; } }
    public event Action<string, string, object?>? NodeParameterChanged
    { add { if (Session is not null) Session.NodeParameterChanged += value; } remove { if (Session is not null) Session.NodeParameterChanged -= value; } }
    public event Action<IReadOnlyList<(string nodeId, double x, double y)>>? NodesMoved
    { add { if (Session is not null) Session.NodesMoved += value; } remove { if (Session is not null) Session.NodesMoved -= value; } }
    // Whole-graph replacement boundary (session surface mirror).
    public event Action? GraphReplaced
    { add { if (Session is not null) Session.GraphReplaced += value; } remove { if (Session is not null) Session.GraphReplaced -= value; } }

    /// <summary>Live node move — see Session.LiveMoveNodes.</summary>
    public void LiveMoveNodes(IReadOnlyList<(string nodeId, double x, double y)> moves)
        => Session?.LiveMoveNodes(moves);

    // --- Undo / Redo (authoring stack is per-session; delegates to the singleton Session) ---

    public void PushUndo() => Session?.PushUndo();

    public void PushUndoForParameter() => Session?.PushUndoForParameter();

    public bool Undo(out string? error) => (Session as GraphSession)?.Undo(out error) ?? Fail(out error);
    public bool Redo(out string? error) => (Session as GraphSession)?.Redo(out error) ?? Fail(out error);
    private static bool Fail(out string? error) { error = "No session."; return false; }
    public int UndoCount => Session?.UndoCount ?? 0;
    public int RedoCount => Session?.RedoCount ?? 0;


    // --- Graph replacement and lifecycle delegate pass-throughs ---

    /// <summary>Returns the session's authoring graph — session pass-through.</summary>
    public Func<GraphDefinition>? GetAuthoringGraph
    {
        get => Session?.GetAuthoringGraph;
        set { if (Session is not null) Session.GetAuthoringGraph = value; }
    }

    /// <summary>Starts the given graph in the session.</summary>
    public bool StartGraph(GraphDefinition graph, out string? error)
        => Session.StartGraph(graph, out error);

    /// <summary>Builds a runtime without adopting it. Thin
    /// facade pass-through to GraphSession.PrepareRuntime.</summary>
    public GraphRuntime? PrepareRuntime(GraphDefinition graph)
        => Session.PrepareRuntime(graph);

    /// <summary>Adopt a previously-prepared runtime. Facade pass-through to
    /// GraphSession.AdoptRuntime.</summary>
    public bool AdoptRuntime(GraphRuntime runtime, out string? error)
        => Session.AdoptRuntime(runtime, out error);

    /// <summary>Replaces the active graph. Delegates to the session.</summary>
    public bool ReplaceGraph(GraphDefinition? graph, out string? error)
        => Session.ReplaceGraph(graph, out error);

    public void StopGraph() => Session.StopGraph();

    /// <summary>Returns the session's live runtime, building a minimal one if needed (so live
    /// mutations have a target).</summary>
    public GraphRuntime EnsureRuntime() => Session.EnsureRuntime();

    // --- Live graph operations (session pass-throughs) ---

    public bool LiveAddNode(NodeInstanceDef nodeDef, out string? error) => Session.LiveAddNode(nodeDef, out error);
    public bool LiveRemoveNode(string nodeId, out string? error) => Session.LiveRemoveNode(nodeId, out error);
    public bool LiveAddEdge(string fromNodeId, string fromPort, string toNodeId,
        string toPort, out string? error, string? edgeId = null)
        => Session.LiveAddEdge(fromNodeId, fromPort, toNodeId, toPort, out error, edgeId);
    public bool LiveRemoveEdge(string edgeId, out string? error) => Session.LiveRemoveEdge(edgeId, out error);
    public void LiveSetParameter(string nodeId, string paramName, object? value) => Session.LiveSetParameter(nodeId, paramName, value);

    // --- JSON conversion helpers ---

    /// <summary>Read a float from a JsonElement, handling both PascalCase and camelCase keys.</summary>
    internal static double fp(JsonElement el, string upper, string lower)
    {
        if (el.TryGetProperty(upper, out var pv)) return pv.GetDouble();
        if (el.TryGetProperty(lower, out pv)) return pv.GetDouble();
        return 0;
    }
}
