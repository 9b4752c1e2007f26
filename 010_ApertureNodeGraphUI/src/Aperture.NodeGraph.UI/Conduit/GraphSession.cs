using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;

namespace Aperture.NodeGraph.Conduit;

/// <summary>
/// Manages the lifecycle of a running graph instance bound to the active RhinoDoc.
/// </summary>
public sealed class GraphSession
{
    private readonly NodeRegistry _registry;
    /// <summary>
    /// This caps the undo history; older snapshots are dropped first.
    /// </summary>
    private const int MaxUndoSnapshots = 30;

    /// <summary>The currently active graph runtime, or null if no graph is loaded.</summary>
    public GraphRuntime? ActiveRuntime { get; internal set; }

    /// <summary>The active conduit that draws the overlay, or null.</summary>
    public NodeGraphConduit? ActiveConduit { get; internal set; }

    /// <summary>Fires after any live mutation to the active graph (add/remove node/edge, set param, move, or graph replace).</summary>
    public event EventHandler? GraphChanged;

    /// <summary>Detailed-change event carrying the <see cref="GraphChangeKind"/>.
    /// Fires alongside <see cref="GraphChanged"/>; subscribers using either event are fine.</summary>
    public event Action<GraphChangeKind>? GraphChangedDetailed;

    /// <summary>Raise <see cref="GraphChanged"/> and <see cref="GraphChangedDetailed"/>.</summary>
    public void RaiseGraphChanged(GraphChangeKind kind = GraphChangeKind.Unknown)
    {
        // The detailed event always fires before GraphChanged.
        GraphChangedDetailed?.Invoke(kind);
        GraphChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Notify subscribers that the active graph object has been replaced without structural mutations.</summary>
    public void RaiseGraphReplaced() => GraphReplaced?.Invoke();

    // Live-mutation events — let subscribers sync changes without reload
    public event Action<NodeInstanceDef>? NodeAdded;
    public event Action<string>? NodeRemoved;
    public event Action<EdgeDef>? EdgeAdded;
    public event Action<string>? EdgeRemoved;
    public event Action<string, string, object?>? NodeParameterChanged;
    public event Action<IReadOnlyList<(string id, double x, double y)>>? NodesMoved;
    public event Action? GraphReplaced;

    /// <summary>When true, the popout hands graph ownership to the active shell and should not
    /// self-close when the conduit stops.</summary>
    public bool IsShellManaged
    {
        get;
        set;
    }

    // ── Delegate hooks (set by the plugin after shell is live) ─────────────
    /// <summary>Returns node ids that belong to Form widget controls.</summary>
    public Func<System.Collections.Generic.HashSet<string>>? GetFormControlledParams { get; set; }

    /// <summary>Returns the subnetwork card dictionary keyed by node id; null if no graph is loaded
    /// or no subnetwork cards are configured.</summary>
    public Func<System.Collections.Generic.Dictionary<string, SubnetworkCardInfo>?>? GetSubnetworkCards { get; set; }

    /// <summary>Returns the current set of available version updates for vendored subnet nodes.</summary>
    public Func<System.Collections.Generic.IReadOnlyList<Core.Subnetwork.AvailableUpdate>>? GetAvailableUpdates { get; set; }

    public Func<GraphDefinition?>? GetAuthoringGraph { get; set; }
    public Func<string?>? GetActiveShellTitle { get; set; }

    /// <summary>Callback that tells the plugin which file is now the active shell.
    /// Null if not registered.</summary>
    public Action<string>? NotifyShellPath { get; set; }

    public Action<string>? NotifyGraphFilePath { get; set; }

    public Func<string?>? GetCurrentGraphPath { get; set; }

    public Func<string?>? GetActiveShellDir { get; set; }

    /// <summary>Hand a bare subnet graph-def path to the UI plugin, which turns it into a fresh
    /// unsaved shell and returns the shell's <c>(rhiPath, folderPath)</c>. Null if not registered.</summary>
    public Func<string, (string rhiPath, string folderPath)>? PromoteToShell { get; set; }

    public Func<string, string, string>? HistoryAction { get; set; }

    public Func<string?>? GetUndoSnapshot { get; set; }

    public Action<GraphDefinition>? RestoreFromUndoSnapshot { get; set; }

    // ── Rebuild + execute helpers ─────────────────────────────────────────
    public Action? RebuildFromAuthoring { get; set; }

    /// <summary>Coalesced execution queue. When null, <see cref="ExecuteActive"/> falls back to a
    /// direct synchronous <see cref="GraphRuntime.Execute"/>.</summary>
    public GraphExecutionQueue? ExecutionQueue { get; set; }

    internal void ExecuteActive()
    {
        // With a queue attached, execution is only enqueued and may run after the events below
        // have fired. Without one, the graph runs synchronously before this method returns.
        if (ExecutionQueue is not null) { ExecutionQueue.Enqueue(); return; }
        ActiveRuntime?.Execute();
    }
    /// <summary>
    /// The stacks hold serialized graphs; the last element is the top.
    /// </summary>
    private readonly List<string> _undoStack = new();
    private readonly List<string> _redoStack = new();
    private bool _paramUndoCaptured;

    // ── Loading ──────────────────────────────────────────────────────────

    public GraphSession(NodeRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// Loads and executes a graph definition. Fails if a graph is already running.
    /// </summary>
    public bool StartGraph(GraphDefinition graph, out string error)
    {
        // A second graph is refused here; use ReplaceGraph to swap the graph in place.
        if (ActiveRuntime is not null)
        {
            error = "A graph is already running. Use StopGraph first.";
            return false;
        }

        try
        {
            var errs = graph.Validate();
            if (errs.Count > 0)
                throw new InvalidOperationException($"Graph validation failed: {string.Join("; ", errs)}");

            // Runtime and conduit are set before execution so that the overlay has a runtime to
            // draw.
            ActiveRuntime = new GraphRuntime(graph, _registry);
            ActiveConduit = new NodeGraphConduit(ActiveRuntime) { Enabled = true };
            ExecuteActive();
            error = string.Empty;
            // GraphReplaced fires before GraphChanged so that subscribers reinitialise before they
            // react to the change.
            GraphReplaced?.Invoke();
            RaiseGraphChanged(GraphChangeKind.Topology);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            // On any failure, both references are cleared so the session reads as having no graph
            // loaded.
            ActiveRuntime = null;
            ActiveConduit = null;
            return false;
        }
    }

    /// <summary>Validates and constructs a GraphRuntime without executing it.
    /// Throws <see cref="InvalidOperationException"/> for validation failures, so the caller can decide
    /// whether to keep the old graph or install the new runtime.</summary>
    public GraphRuntime PrepareRuntime(GraphDefinition graph)
    {
        // Validation errors are joined into a single exception message, separated by "; ".
        var errs = graph.Validate();
        if (errs.Count > 0)
            throw new InvalidOperationException($"Graph validation failed: {string.Join("; ", errs)}");
        return new GraphRuntime(graph, _registry);
    }

    /// <summary>Installs a previously-prepared runtime, enables its conduit and executes it,
    /// then fires <see cref="GraphReplaced"/>.
    /// Call only after a successful <see cref="PrepareRuntime"/>.</summary>
    public bool AdoptRuntime(GraphRuntime runtime, out string error)
    {
        // The same single-graph rule as StartGraph applies. The runtime passed in is expected to
        // have come from PrepareRuntime.
        if (ActiveRuntime is not null)
        {
            error = "A graph is already running.";
            return false;
        }
        try
        {
            ActiveRuntime = runtime;
            ActiveConduit = new NodeGraphConduit(ActiveRuntime) { Enabled = true };
            ExecuteActive();
            error = string.Empty;
            GraphReplaced?.Invoke();
            RaiseGraphChanged(GraphChangeKind.Topology);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            ActiveRuntime = null;
            ActiveConduit = null;
            return false;
        }
    }

    /// <summary>
    /// Replaces the active graph runtime in place. Disposes the old conduit,
    /// constructs the new runtime and executes it,
    /// then fires <see cref="GraphReplaced"/> so UI subscribers can reinit.
    /// </summary>
    public bool ReplaceGraph(GraphDefinition graph, out string error)
    {
        GraphRuntime newRuntime;
        // Unlike StartGraph, this does not require ActiveRuntime to be null, so Undo and Redo can
        // swap graphs through it.
        try { newRuntime = PrepareRuntime(graph); }
        catch (Exception ex) { error = ex.Message; return false; }

        // The new runtime is built and validated first. A validation failure returns before
        // anything is disposed, so the old graph stays active.
        ActiveConduit?.Dispose();
        ActiveRuntime = newRuntime;
        ActiveConduit = new NodeGraphConduit(ActiveRuntime) { Enabled = true };
        ExecuteActive();

        error = string.Empty;
        GraphReplaced?.Invoke();
        RaiseGraphChanged(GraphChangeKind.Topology);
        return true;
    }

    /// <summary>
    /// Stops and unloads the active graph.
    /// </summary>
    public void StopGraph()
    {
        ActiveConduit?.Dispose();
        ActiveConduit = null;

        ActiveRuntime = null;

        // A redraw is needed so the disposed conduit's overlay disappears from the views.
        Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        RaiseGraphChanged(GraphChangeKind.Topology);
    }

    /// <summary>Returns the active runtime, lazily creating an empty "Untitled" graph if none is loaded yet.</summary>
    public Runtime.GraphRuntime EnsureRuntime()
    {
        if (ActiveRuntime is not null) return ActiveRuntime;
        // The start error is discarded; the result is whatever ActiveRuntime holds after the
        // attempt.
        StartGraph(new GraphDefinition("Untitled", "1.0.0"), out _);
        return ActiveRuntime!;
    }


    // ── Live graph mutation ───────────────────────────────────────────────

    /// <summary>
    /// Add a node to the live RuntimeGraph and register it for execution without a reload.
    /// </summary>
    public bool LiveAddNode(NodeInstanceDef nodeDef, out string? error)
    {
        var rt = EnsureRuntime();
        // The snapshot is taken before the change so that undo returns to the state without this
        // node.
        PushUndo();
        rt.Graph.AddNode(nodeDef.TypeId, nodeDef.DisplayName,
            nodeDef.Position.X, nodeDef.Position.Y,
            new Dictionary<string, object?>(nodeDef.Parameters), nodeDef.Id);

        // If the runtime rejects the node, it is taken back out of the definition so the
        // definition and the runtime hold the same nodes.
        if (!rt.MutateAddNode(nodeDef, out error))
        {
            rt.Graph.RemoveNode(nodeDef.Id);
            return false;
        }

        ExecuteActive();
        NodeAdded?.Invoke(nodeDef);
        EventStreamHub.Publish("nodeAdded", new { node = nodeDef }, "primary", "graphSession");
        RaiseGraphChanged(GraphChangeKind.Topology);
        return true;
    }

    /// <summary>Remove a node (and any attached edges) from the live runtime without reload.</summary>
    public bool LiveRemoveNode(string nodeId, out string error)
    {
        if (ActiveRuntime is null) { error = "No graph loaded."; return false; }

        // An id with no direct match is treated as a subnet container whose children are stored
        // with the id "<nodeId>/…". For example, removing "S1" removes "S1/a" and "S1/b".
        bool isBuiltIn = ActiveRuntime.Graph.Nodes.All(n => n.Id != nodeId);
        // The undo snapshot is taken only once it is known that there are children to remove.
        if (isBuiltIn)
        {
            // The trailing slash keeps "S1" from matching children of "S10".
            string subnetPrefix = nodeId + "/";
            var childNodeIds = ActiveRuntime.Graph.Nodes
                .Where(n => n.Id.StartsWith(subnetPrefix, StringComparison.Ordinal))
                .Select(n => n.Id)
                .ToList();
            if (childNodeIds.Count == 0)
            {
                error = $"Node '{nodeId}' not found in graph.";
                return false;
            }

            PushUndo();
            foreach (var childId in childNodeIds)
            {
                ActiveRuntime.Graph.RemoveNode(childId);
                ActiveRuntime.MutateRemoveNode(childId);
                NodeRemoved?.Invoke(childId);
            }

            // Edges that still name the container id are removed from the definition only. The
            // children were already dropped from the runtime above. ToList is needed because
            // RemoveEdge changes the collection being filtered.
            var orphanEdgeIds = ActiveRuntime.Graph.Edges
                .Where(e => e.From.NodeId == nodeId || e.To.NodeId == nodeId)
                .Select(e => e.Id)
                .ToList();
            foreach (var edgeId in orphanEdgeIds)
                ActiveRuntime.Graph.RemoveEdge(edgeId);

            ExecuteActive();
            // Subscribers see one NodeRemoved per child, then one for the container id itself.
            NodeRemoved?.Invoke(nodeId);
            EventStreamHub.Publish("nodeRemoved", new { nodeId }, "primary", "graphSession");
            RaiseGraphChanged(GraphChangeKind.Topology);
            error = string.Empty;
            return true;
        }

        PushUndo();
        ActiveRuntime.Graph.RemoveNode(nodeId);
        ActiveRuntime.MutateRemoveNode(nodeId);
        ExecuteActive();
        NodeRemoved?.Invoke(nodeId);
        EventStreamHub.Publish("nodeRemoved", new { nodeId }, "primary", "graphSession");
        RaiseGraphChanged(GraphChangeKind.Topology);
        error = string.Empty;
        return true;
    }

    /// <summary>Add an edge to the live runtime.</summary>
    public bool LiveAddEdge(string fromNodeId, string fromPort, string toNodeId, string toPort,
        out string error, string? edgeId = null)
    {
        var rt = EnsureRuntime();
        PushUndo();
        // With no explicit id, the graph assigns one. Pass an id to recreate a known edge.
        var edge = edgeId is null
            ? rt.Graph.AddEdge(fromNodeId, fromPort, toNodeId, toPort)
            : rt.Graph.AddEdge(edgeId, fromNodeId, fromPort, toNodeId, toPort);

        // The same rollback applies to edges: a rejected edge is removed from the definition
        // again.
        if (!rt.MutateAddEdge(edge, out error))
        {
            rt.Graph.RemoveEdge(edge.Id);
            return false;
        }

        ExecuteActive();
        EdgeAdded?.Invoke(edge);
        EventStreamHub.Publish("edgeAdded", new { edge = new { id = edge.Id, from = edge.From, to = edge.To } }, "primary", "graphSession");
        RaiseGraphChanged(GraphChangeKind.Topology);
        return true;
    }

    /// <summary>Remove an edge from the live runtime by edge ID.</summary>
    public bool LiveRemoveEdge(string edgeId, out string? error)
    {
        if (ActiveRuntime is null) { error = "No graph loaded."; return false; }

        var edge = ActiveRuntime.Graph.Edges.FirstOrDefault(e => e.Id == edgeId);
        if (edge is null) { error = $"No edge with id '{edgeId}'."; return false; }

        PushUndo();
        // The target id is read before removal because the runtime is told which node lost an
        // input, and the edge is gone afterwards.
        string toNodeId = edge.To.NodeId;

        ActiveRuntime.Graph.RemoveEdge(edgeId);
        ActiveRuntime.MutateRemoveEdge(toNodeId);
        ExecuteActive();
        EdgeRemoved?.Invoke(edgeId);
        EventStreamHub.Publish("edgeRemoved", new { edgeId }, "primary", "graphSession");
        RaiseGraphChanged(GraphChangeKind.Topology);
        error = string.Empty;
        return true;
    }

    /// <summary>Update a node parameter value without reloading.</summary>
    public void LiveSetParameter(string nodeId, string paramName, object? value)
    {
        if (ActiveRuntime is null) return;
        // Only the first change after a reset takes a snapshot, so a slider drag that sets many
        // values leaves one undo entry. PushUndo, Undo and Redo clear the flag so the next edit
        // starts a new group.
        PushUndoForParameter();
        ActiveRuntime.Graph.SetNodeParameter(nodeId, paramName, value);
        ActiveRuntime.SetNodeParameter(nodeId, paramName, value);
        ExecuteActive();
        NodeParameterChanged?.Invoke(nodeId, paramName, value);
        EventStreamHub.Publish("nodeParamChanged", new { nodeId, paramName, value }, "primary", "graphSession");
        RaiseGraphChanged(GraphChangeKind.Data);
    }

    /// <summary>Repositions one or more nodes in the live runtime without reloading.</summary>
    public void LiveMoveNodes(IReadOnlyList<(string id, double x, double y)> moves)
    {
        // Moves are layout only. They push no undo snapshot and do not re-execute the graph.
        if (ActiveRuntime is null || moves.Count == 0) return;
        ActiveRuntime.Graph.MoveNodes(moves);
        NodesMoved?.Invoke(moves);
        EventStreamHub.Publish("nodeMoved", new { moves = moves.Select(m => new { m.id, m.x, m.y }).ToArray() }, "primary", "graphSession");
        RaiseGraphChanged(GraphChangeKind.Layout);
    }

    // ── Undo / Redo ──────────────────────────────────────────────────────

    /// <summary>Snapshot the current graph onto the undo stack and clear redo.</summary>
    public void PushUndo()
    {
        // The plugin's snapshot takes precedence over the runtime graph's JSON. If neither is
        // available, nothing is recorded and redo is left as it was.
        var json = GetUndoSnapshot?.Invoke() ?? ActiveRuntime?.Graph?.ToJson();
        if (json is null) return;

        _undoStack.Add(json);
        // The stack keeps at most 30 entries. The 31st push drops the oldest, which is at index 0.
        if (_undoStack.Count > MaxUndoSnapshots) _undoStack.RemoveAt(0);
        // Any new edit invalidates the redo history.
        _redoStack.Clear();
        _paramUndoCaptured = false;
    }

    /// <summary>Grouped undo capture for continuous parameter controls.</summary>
    public void PushUndoForParameter()
    {
        if (_paramUndoCaptured) return;

        var json = GetUndoSnapshot?.Invoke() ?? ActiveRuntime?.Graph?.ToJson();
        if (json is null) return;

        _undoStack.Add(json);
        if (_undoStack.Count > MaxUndoSnapshots) _undoStack.RemoveAt(0);
        _redoStack.Clear();
        _paramUndoCaptured = true;
    }

    /// <summary>Restore the previous graph state from the undo stack. Returns false if empty.</summary>
    public bool Undo(out string error)
    {
        if (_undoStack.Count == 0) { error = "Nothing to undo."; return false; }
        // The grouping flag is cleared so that a parameter edit after undo records its own
        // snapshot.
        _paramUndoCaptured = false;

        // The state being left is saved on the other stack so it can be reached again. The redo
        // stack has no size cap.
        var current = GetUndoSnapshot?.Invoke() ?? ActiveRuntime?.Graph?.ToJson();
        if (current is not null) _redoStack.Add(current);

        var json = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);

        var def = GraphDefinition.FromJson(json);

        // A registered plugin restore takes precedence. Otherwise the graph is swapped through
        // ReplaceGraph, which pushes no snapshot of its own, so the stacks stay as set here.
        if (RestoreFromUndoSnapshot is not null)
        {
            RestoreFromUndoSnapshot(def);
            error = string.Empty;
            return true;
        }

        return ReplaceGraph(def, out error);
    }

    /// <summary>Replay the next redo snapshot. Returns false if redo is empty.</summary>
    public bool Redo(out string error)
    {
        if (_redoStack.Count == 0) { error = "Nothing to redo."; return false; }
        _paramUndoCaptured = false;

        var current = GetUndoSnapshot?.Invoke() ?? ActiveRuntime?.Graph?.ToJson();
        // Redo mirrors Undo, except that additions here do not apply the 30-entry cap.
        if (current is not null) _undoStack.Add(current);

        var json = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);

        var def = GraphDefinition.FromJson(json);

        if (RestoreFromUndoSnapshot is not null)
        {
            RestoreFromUndoSnapshot(def);
            error = string.Empty;
            return true;
        }

        return ReplaceGraph(def, out error);
    }

    /// <summary>Number of entries on the undo stack.</summary>
    public int UndoCount => _undoStack.Count;
    /// <summary>Number of entries on the redo stack.</summary>
    public int RedoCount => _redoStack.Count;
}
