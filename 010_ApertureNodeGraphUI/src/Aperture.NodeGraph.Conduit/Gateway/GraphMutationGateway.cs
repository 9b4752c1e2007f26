using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime;

namespace Aperture.NodeGraph.Conduit;

/// <summary>
/// Headless graph mutation API — no panel code required.
/// Keeps the active runtime graph and the authoring graph in step.
/// </summary>
public static class GraphMutationGateway
{
    /// <summary>Row totals returned by <see cref="MoveNodes"/>.</summary>
    public sealed record MoveNodesResult(
        int Requested,
        int Moved,
        int MovedRuntime,
        int MovedAuthoring,
        IReadOnlyList<string> IgnoredNodeIds);

    /// <summary>
    /// Flips <see cref="NodeInstanceDef.Enabled"/> for a node.
    /// Updates both runtime and authoring graphs (when available).
    /// </summary>
    public static bool TrySetNodeEnabled(NodeGraphPlugin plugin, string nodeId, bool enabled, out string error, string eventOrigin = "shell", IReadOnlyList<string>? viewPath = null)
    {
        GraphRuntime? rt = plugin.ActiveRuntime;
        GraphDefinition? runtime = rt?.Graph;
        GraphDefinition? authoring = ResolveAuthoringView(plugin.GetAuthoringGraph?.Invoke(), viewPath);

        // Resolve prefixed node ID when in subnet context
        string prefix = viewPath is { Count: > 0 } ? string.Join("/", viewPath) + "/" : "";
        // The runtime graph is flat and namespaces subnet nodes by path. Example: viewPath
        // ["subnetA","subnetB"] with nodeId "Mix" gives "subnetA/subnetB/Mix". The authoring view
        // is searched with the bare "Mix".
        string runtimeId = string.IsNullOrEmpty(prefix) ? nodeId : prefix + nodeId;

        NodeInstanceDef? rtNode = runtime?.Nodes.FirstOrDefault(n => n.Id == runtimeId);
        NodeInstanceDef? authNode = authoring?.Nodes.FirstOrDefault(n => n.Id == nodeId);

        // Fall back to recursive search within subnets
        authNode ??= ResolveAuthoringNode(authoring, nodeId, prefix);

        // Success needs the node in at least one graph. A node found only in authoring is still
        // updated, without touching the runtime.
        if (rtNode is null && authNode is null)
        {
            error = $"Node '{nodeId}' not found.";
            return false;
        }

        // Re-execution happens only when the runtime actually held the node. A change made only in
        // authoring does not trigger ExecuteActive.
        if (rtNode is not null && rt is not null)
        {
            // Route through GraphRuntime, then re-execute the active graph.
            rt.SetNodeEnabled(runtimeId, enabled);
            plugin.ExecuteActive();
        }

        if (authNode is not null)
            authNode.Enabled = enabled;

        // The event carries the view-local ID, not the prefixed runtime ID.
        EventStreamHub.Publish(
            "nodeEnabledChanged",
            new { nodeId, enabled },
            origin: eventOrigin,
            category: "primary");

        plugin.RaiseGraphChanged(GraphChangeKind.Data);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Sets or clears the user-facing <see cref="NodeInstanceDef.DisplayName"/>.
    /// Updates both runtime and authoring graphs (when available).
    /// </summary>
    public static bool TryRenameNode(NodeGraphPlugin plugin, string nodeId, string? displayName, out string error, IReadOnlyList<string>? viewPath = null)
    {
        GraphDefinition? runtime = plugin.ActiveRuntime?.Graph;
        GraphDefinition? authoring = ResolveAuthoringView(plugin.GetAuthoringGraph?.Invoke(), viewPath);

        // Resolve prefixed node ID when in subnet context
        string prefix = viewPath is { Count: > 0 } ? string.Join("/", viewPath) + "/" : "";
        string runtimeId = string.IsNullOrEmpty(prefix) ? nodeId : prefix + nodeId;

        NodeInstanceDef? rtNode = runtime?.Nodes.FirstOrDefault(n => n.Id == runtimeId);
        NodeInstanceDef? authNode = authoring?.Nodes.FirstOrDefault(n => n.Id == nodeId);
        authNode ??= ResolveAuthoringNode(authoring, nodeId, prefix);

        if (rtNode is null && authNode is null)
        {
            error = $"Node '{nodeId}' not found.";
            return false;
        }

        // A null displayName is passed through as-is to both nodes.
        rtNode?.SetDisplayName(displayName);
        authNode?.SetDisplayName(displayName);

        // The event origin is fixed to "canvas" here, unlike the other mutators, which take it
        // from the caller.
        EventStreamHub.Publish(
            "nodeDisplayNameChanged",
            new { nodeId, displayName },
            origin: "canvas",
            category: "primary");

        plugin.RaiseGraphChanged(GraphChangeKind.Layout);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Replaces the entire authoring graph and recompiles the runtime.
    /// </summary>
    public static bool TryReplaceGraph(NodeGraphPlugin plugin, GraphDefinition graph, out string error)
    {
        return plugin.ReplaceGraph(graph, out error);
    }

    /// <summary>
    /// Adds a group in the parent graph (authoring when available, else runtime).
    /// </summary>
    public static bool TryAddGroup(
        NodeGraphPlugin plugin,
        string title,
        string? color,
        List<string> nodeIds,
        string? description,
        List<string> tags,
        out GroupDef? group,
        out string error,
        IReadOnlyList<string>? viewPath = null,
        string eventOrigin = "shell")
    {
        // Falls back to the runtime graph when no authoring view resolves, so groups and notes can
        // still be edited with only a runtime loaded.
        GraphDefinition? authoring = ResolveMutationGraph(plugin, viewPath);
        if (authoring is null)
        {
            group = null;
            error = "No graph loaded.";
            return false;
        }

        // The caller's tags list is stored as-is, not copied.
        group = authoring.AddGroup(title, color, nodeIds);
        group.Description = description;
        group.Tags = tags;
        EventStreamHub.Publish(
            "groupAdded",
            new { group = group },
            origin: eventOrigin,
            category: "primary");
        plugin.RaiseGraphChanged(GraphChangeKind.Layout);
        error = string.Empty;
        return true;
    }

    /// <summary>Removes a group by id from the parent graph.</summary>
    public static bool TryRemoveGroup(
        NodeGraphPlugin plugin,
        string groupId,
        out bool removed,
        out string error,
        IReadOnlyList<string>? viewPath = null,
        string eventOrigin = "shell")
    {
        GraphDefinition? authoring = ResolveMutationGraph(plugin, viewPath);
        if (authoring is null)
        {
            removed = false;
            error = "No graph loaded.";
            return false;
        }

        // Returns true even when no group had the ID; "removed" tells the two apart. The event and
        // the change notice are raised only on an actual removal.
        removed = authoring.RemoveGroup(groupId);
        if (removed)
        {
            EventStreamHub.Publish(
                "groupRemoved",
                new { groupId },
                origin: eventOrigin,
                category: "primary");
            plugin.RaiseGraphChanged(GraphChangeKind.Layout);
        }

        error = string.Empty;
        return true;
    }

    /// <summary>Adds a note in the parent graph.</summary>
    public static bool TryAddNote(
        NodeGraphPlugin plugin,
        string text,
        double x,
        double y,
        double width,
        string? color,
        string? category,
        bool collapsed,
        out NoteDef? note,
        out string error,
        IReadOnlyList<string>? viewPath = null,
        string eventOrigin = "shell")
    {
        GraphDefinition? authoring = ResolveMutationGraph(plugin, viewPath);
        if (authoring is null)
        {
            note = null;
            error = "No graph loaded.";
            return false;
        }

        note = authoring.AddNote(text, x, y, width, color);
        note.Category = category;
        note.Collapsed = collapsed;
        EventStreamHub.Publish(
            "noteAdded",
            new { note = note },
            origin: eventOrigin,
            category: "primary");
        plugin.RaiseGraphChanged(GraphChangeKind.Layout);
        error = string.Empty;
        return true;
    }

    /// <summary>Removes a note by id from the parent graph.</summary>
    public static bool TryRemoveNote(
        NodeGraphPlugin plugin,
        string noteId,
        out bool removed,
        out string error,
        IReadOnlyList<string>? viewPath = null,
        string eventOrigin = "shell")
    {
        GraphDefinition? authoring = ResolveMutationGraph(plugin, viewPath);
        if (authoring is null)
        {
            removed = false;
            error = "No graph loaded.";
            return false;
        }

        // As with groups, a missing note ID still returns true, with removed = false.
        removed = authoring.RemoveNote(noteId);
        if (removed)
        {
            EventStreamHub.Publish(
                "noteRemoved",
                new { noteId },
                origin: eventOrigin,
                category: "primary");
            plugin.RaiseGraphChanged(GraphChangeKind.Layout);
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Moves nodes to canvas positions: active runtime graph (for recompute / live canvas) plus the
    /// authoring document resolved via <see cref="NodeGraphPlugin.GetAuthoringGraph"/>.
    /// </summary>
    public static MoveNodesResult MoveNodes(
        NodeGraphPlugin plugin,
        IReadOnlyList<(string NodeId, double X, double Y)> moves,
        IReadOnlyList<string>? viewPath = null,
        string authoringEventOrigin = "shell")
    {
        // With no active runtime nothing moves, not even in authoring, and every request is
        // counted as not moved.
        GraphDefinition? runtime = plugin.ActiveRuntime?.Graph;
        if (runtime is null || moves.Count == 0)
            return new MoveNodesResult(moves.Count, 0, 0, 0, Array.Empty<string>());

        // Ordinal sets, so ID matching is case-sensitive, the same as the node lookups elsewhere
        // in this class.
        HashSet<string> runtimeIds = runtime.Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        GraphDefinition? authoringGraph = ResolveAuthoringView(plugin.GetAuthoringGraph?.Invoke(), viewPath);
        HashSet<string> authoringIds = authoringGraph?.Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal)
            ?? new HashSet<string>(StringComparer.Ordinal);

        // Build a namespace prefix so GUI view-local paths match flat runtime IDs.
        string prefix = viewPath is { Count: > 0 } ? string.Join("/", viewPath) + "/" : "";
        var runtimeMoves = new List<(string, double, double)>();
        var authoringMoves = new List<(string, double, double)>();
        var ignored = new List<string>();

        foreach ((string localId, double x, double y) in moves)
        {
            // One request can land in both graphs. Example: 3 requests, 2 found in both and 1 in
            // neither, give Moved = 4 and one ignored ID. Moved can therefore exceed Requested.
            string fullId = string.IsNullOrEmpty(prefix) ? localId : prefix + localId;
            bool inRuntime = runtimeIds.Contains(fullId);
            bool inAuthoring = authoringIds.Contains(localId);
            if (inRuntime)
                runtimeMoves.Add((fullId, x, y));
            if (inAuthoring)
                authoringMoves.Add((localId, x, y));
            if (!inRuntime && !inAuthoring)
                ignored.Add(localId);
        }

        if (runtimeMoves.Count > 0)
            plugin.LiveMoveNodes(runtimeMoves);

        if (authoringGraph is not null && authoringMoves.Count > 0)
        {
            authoringGraph.MoveNodes(authoringMoves);
            EventStreamHub.Publish(
                "nodeMoved",
                new { moves = authoringMoves.Select(m => new { nodeId = m.Item1, x = m.Item2, y = m.Item3 }).ToArray() },
                origin: authoringEventOrigin,
                category: "primary");
        }

        // The layout change is skipped only when runtime nodes moved and no authoring nodes did.
        if (runtimeMoves.Count == 0 || authoringMoves.Count > 0)
            plugin.RaiseGraphChanged(GraphChangeKind.Layout);

        return new MoveNodesResult(
            moves.Count,
            runtimeMoves.Count + authoringMoves.Count,
            runtimeMoves.Count,
            authoringMoves.Count,
            ignored);
    }

    /// <summary>
    /// Adds a node to the authoring graph and the active runtime graph.
    /// </summary>
    public static bool TryAddNode(NodeGraphPlugin plugin, NodeInstanceDef nodeDef, out string error, IReadOnlyList<string>? viewPath = null)
    {
        // When a nav-stack view path is provided, prepend it to inner node IDs so the new node
        // lands inside the proper subnet in the flat runtime graph.
        string prefix = ViewPathPrefix(viewPath);
        NodeInstanceDef liveDef = string.IsNullOrEmpty(prefix) ? nodeDef : nodeDef.WithId(prefix + nodeDef.Id);

        GraphDefinition? authoring = ResolveAuthoringView(plugin.GetAuthoringGraph?.Invoke(), viewPath);

        // The authoring view stores view-local IDs and the runtime stores prefixed ones, so each
        // duplicate check uses the matching form. Example: "Mix" in view ["A"] is checked as "Mix"
        // in the view and "A/Mix" in the runtime.
        NodeInstanceDef? existingInAuthoring = authoring?.Nodes.FirstOrDefault(n => string.Equals(n.Id, nodeDef.Id, StringComparison.Ordinal));
        if (existingInAuthoring is not null)
        {
            error = $"Node ID '{nodeDef.Id}' already exists in the graph. Omit nodeId to auto-generate a unique ID, or remove the existing node first.";
            return false;
        }

        bool existsInRuntime = plugin.ActiveRuntime?.Graph?.Nodes.Any(n => string.Equals(n.Id, liveDef.Id, StringComparison.Ordinal)) == true;
        if (existsInRuntime)
        {
            error = $"Node ID '{liveDef.Id}' already exists in the runtime graph. Omit nodeId to auto-generate a unique ID, or remove the existing node first.";
            return false;
        }

        // Rebuild path: the type is checked through the registry before the undo snapshot, so an
        // unknown type leaves neither an undo entry nor a partial authoring change.
        var rebuild = plugin.Session?.RebuildFromAuthoring;
        INode? probe = null;
        if (rebuild is not null && authoring is not null)
        {
            if (!plugin.Registry.TryCreate(nodeDef.TypeId, out probe))
            {
                error = $"Unknown node type '{nodeDef.TypeId}'.";
                return false;
            }

            plugin.Session!.PushUndo();
            // Always write the canonical flat ID — the nav-stack resolves views by path, so
            // prefixing here would create IDs like "subnetA/subnetA/NodeX" after a rebuild.
            authoring.AddNode(
                nodeDef.TypeId,
                nodeDef.DisplayName,
                nodeDef.Position.X,
                nodeDef.Position.Y,
                new Dictionary<string, object?>(nodeDef.Parameters),
                nodeDef.Id);
            // In this path the runtime is regenerated from authoring, so LiveAddNode is not called
            // and liveDef is unused.
            rebuild();
            error = string.Empty;
            return true;
        }

        if (!plugin.LiveAddNode(liveDef, out error))
            return false;

        // LiveAddNode may rebuild plugin.Graph (authoring) when the shell is bound to graph.Graph
        // (demo / executed graph reference), so the earlier authoring reference would be stale.
        GraphDefinition? authoringAfter = ResolveAuthoringView(plugin.GetAuthoringGraph?.Invoke(), viewPath);
        // LiveAddNode may already have placed the node in the authoring graph or swapped the graph
        // object. The authoring graph is written only when the reference is unchanged and the ID
        // is still absent, so the node is never added twice.
        if (authoring is not null
            && ReferenceEquals(authoring, authoringAfter)
            && !authoring.Nodes.Any(n => string.Equals(n.Id, nodeDef.Id, StringComparison.Ordinal)))
        {
            authoring.AddNode(
                nodeDef.TypeId,
                nodeDef.DisplayName,
                nodeDef.Position.X,
                nodeDef.Position.Y,
                new Dictionary<string, object?>(nodeDef.Parameters),
                nodeDef.Id);
        }

        return true;
    }

    /// <summary>
    /// Adds an edge to the authoring graph and the active runtime graph.
    /// </summary>
    public static bool TryAddEdge(
        NodeGraphPlugin plugin,
        string fromNodeId,
        string fromPort,
        string toNodeId,
        string toPort,
        out string? edgeId,
        out string error,
        IReadOnlyList<string>? viewPath = null)
    {
        edgeId = string.Empty;

        // Validate ports against known node descriptors before modifying anything.
        GraphDefinition? authoringForValidation = ResolveAuthoringView(plugin.GetAuthoringGraph?.Invoke(), viewPath);
        // Validation runs only when an authoring view resolves. Endpoints not found in the view
        // are not checked here and are left to the later add.
        if (authoringForValidation is not null)
        {
            string validationPrefix = ViewPathPrefix(viewPath);
            string localToV = StripPrefix(toNodeId, validationPrefix);
            string localFromV = StripPrefix(fromNodeId, validationPrefix);

            // Cross-boundary validation for to-node (input port)
            NodeInstanceDef? toNode = authoringForValidation.Nodes.FirstOrDefault(n => n.Id == localToV);
            // For a subnet endpoint, only the declared outer names of its exposures are valid
            // ports, matched case-sensitively. The inner node's real ports are not accepted across
            // the boundary.
            if (toNode?.IsSubnetwork == true && toNode.Subnetwork is not null)
            {
                var declaredInputs = toNode.Subnetwork.ExposedInputs;
                var declaredInputNames = declaredInputs.Select(p => p.OuterName).ToHashSet(StringComparer.Ordinal);
                if (!declaredInputNames.Contains(toPort))
                {
                    string availableNames = declaredInputs.Count > 0
                        ? " Declared inputs: " + string.Join(", ", declaredInputs.Select(p => p.OuterName).OrderBy(n => n)) + "."
                        : " This subnet has no declared inputs.";
                    error = $"Port '{toPort}' does not exist on subnet '{toNodeId}'.{availableNames} Use nodegraph_expose_port to add it first.";
                    return false;
                }
            }

            // Cross-boundary validation for from-node (output port)
            NodeInstanceDef? fromNode = authoringForValidation.Nodes.FirstOrDefault(n => n.Id == localFromV);
            if (fromNode?.IsSubnetwork == true && fromNode.Subnetwork is not null)
            {
                var declaredOutputs = fromNode.Subnetwork.ExposedOutputs;
                var declaredOutputNames = declaredOutputs.Select(p => p.OuterName).ToHashSet(StringComparer.Ordinal);
                if (!declaredOutputNames.Contains(fromPort))
                {
                    string availableNames = declaredOutputs.Count > 0
                        ? " Declared outputs: " + string.Join(", ", declaredOutputs.Select(p => p.OuterName).OrderBy(n => n)) + "."
                        : " This subnet has no declared outputs.";
                    error = $"Port '{fromPort}' does not exist on subnet '{fromNodeId}'.{availableNames} Use nodegraph_expose_port to add it first.";
                    return false;
                }
            }

            // Ordinary nodes are checked against their type descriptor, by port ID or by name.
            // Types unknown to the registry skip this check.
            if (fromNode is { IsSubnetwork: false } && plugin.Registry.TryGetDescriptor(fromNode.TypeId, out var fromDesc) && fromDesc is not null)
            {
                var resolvedOut = ResolvePortByToken(fromDesc.Outputs, fromPort);
                if (resolvedOut is null)
                {
                    string names = string.Join(", ", fromDesc.Outputs.Select(p => p.Id.Length > 0 ? p.Name + " (id: " + p.Id + ")" : p.Name).OrderBy(n => n));
                    error = $"Output port '{fromPort}' does not exist on '{fromNode.TypeId}'. Available: {names}.";
                    return false;
                }
            }

            if (toNode is { IsSubnetwork: false } && plugin.Registry.TryGetDescriptor(toNode.TypeId, out var toDesc) && toDesc is not null)
            {
                var resolvedIn = ResolvePortByToken(toDesc.Inputs, toPort);
                if (resolvedIn is null)
                {
                    string names = string.Join(", ", toDesc.Inputs.Select(p => p.Id.Length > 0 ? p.Name + " (id: " + p.Id + ")" : p.Name).OrderBy(n => n));
                    error = $"Input port '{toPort}' does not exist on '{toNode.TypeId}'. Available: {names}.";
                    return false;
                }
            }
        }

        string prefix = ViewPathPrefix(viewPath);
        GraphDefinition? authoring = ResolveAuthoringView(plugin.GetAuthoringGraph?.Invoke(), viewPath);
        // When the resolved view is the very object the active runtime compiles, the edge is
        // written only once, through LiveAddEdge; adding it to the authoring view as well would
        // put two edges into the same graph.
        bool authoringIsRuntimeRoot = authoring is not null
            && ReferenceEquals(authoring, plugin.ActiveRuntime?.Graph);

        var rebuild = plugin.Session?.RebuildFromAuthoring;
        // Rebuild path: the edge goes only into the authoring graph (or its inner subnet graph),
        // and the runtime is regenerated from it. The undo snapshot is taken after validation, so
        // a rejected edge leaves no undo entry.
        if (rebuild is not null && authoring is not null && !authoringIsRuntimeRoot)
        {
            string localFromR = StripPrefix(fromNodeId, prefix);
            string localToR = StripPrefix(toNodeId, prefix);
            var (edResolved, fromResolved, toResolved) = ResolveEdgeAuthoringContext(authoring, localFromR, localToR);
            plugin.Session!.PushUndo();
            var edge = edResolved.AddEdge(fromResolved, fromPort, toResolved, toPort);
            edgeId = edge.Id;
            rebuild();
            error = string.Empty;
            return true;
        }

        // Copy the edge into the authoring view first so parents and canvas subgraph views match;
        // it is removed again when LiveAddEdge fails.
        EdgeDef? appliedSubnetworkEdge = null;
        if (authoring is not null && !authoringIsRuntimeRoot)
        {
            string localFromA = StripPrefix(fromNodeId, prefix);
            string localToA = StripPrefix(toNodeId, prefix);
            var (ed, from, to) = ResolveEdgeAuthoringContext(authoring, localFromA, localToA);
            appliedSubnetworkEdge = ed.AddEdge(from, fromPort, to, toPort);
        }

        // LiveAddEdge works on the flat runtime graph, so pass the view-path-prefixed IDs.
        { string from = string.IsNullOrEmpty(prefix) ? fromNodeId : prefix + fromNodeId;
          string to = string.IsNullOrEmpty(prefix) ? toNodeId : prefix + toNodeId;
          // The authoring edge and the runtime edge share one ID, so a later TryRemoveEdge by that
          // ID finds the same connection in both graphs. Without an authoring copy, a fresh GUID
          // is used.
          string preAssignedEdgeId = appliedSubnetworkEdge?.Id ?? Guid.NewGuid().ToString();
          if (!plugin.LiveAddEdge(from, fromPort, to, toPort, out error, preAssignedEdgeId))
          {
              // Rollback: the same endpoints resolve to the same graph the edge was added to, so
              // the authoring copy is removed and the two graphs stay in step after a failed live
              // add.
              if (appliedSubnetworkEdge is not null && authoring is not null)
              {
                  string localFromRb = StripPrefix(fromNodeId, prefix);
                  string localToRb = StripPrefix(toNodeId, prefix);
                  var (edRb, _, _) = ResolveEdgeAuthoringContext(authoring, localFromRb, localToRb);
                  edRb.RemoveEdge(appliedSubnetworkEdge.Id);
              }
              return false;
          }
          edgeId = preAssignedEdgeId;
        }

        return true;
    }

    /// <summary>
    /// Removes an edge from the authoring graph and the active runtime graph.
    /// </summary>
    public static bool TryRemoveEdge(NodeGraphPlugin plugin, string edgeId, out string error, IReadOnlyList<string>? viewPath = null)
    {
        GraphDefinition? rootAuthoring = plugin.GetAuthoringGraph?.Invoke();
        GraphDefinition? view = ResolveAuthoringView(rootAuthoring, viewPath);
        // The edge may live in a nested inline graph below the current view, not only in the
        // view's own Edges list.
        GraphDefinition? owner = FindGraphContainingEdge(view, edgeId);
        EdgeDef? foundEdge = owner?.Edges.FirstOrDefault(e => e.Id == edgeId);
        if (foundEdge is null)
        {
            error = $"No edge with id '{edgeId}'.";
            return false;
        }
        var rebuild = plugin.Session?.RebuildFromAuthoring;
        if (rebuild is not null)
        {
            plugin.Session!.PushUndo();
            owner!.RemoveEdge(edgeId);
            // Exposure cleanup uses the endpoints of the deleted edge, so it must run after the
            // edge is found and removed. It only applies when the view is inside a subnet.
            if (viewPath is { Count: > 0 })
                CascadeRemoveBackingExposures(rootAuthoring!, viewPath, foundEdge);
            rebuild();
            error = string.Empty;
            return true;
        }
        owner!.RemoveEdge(edgeId);
        if (viewPath is { Count: > 0 })
            CascadeRemoveBackingExposures(rootAuthoring!, viewPath, foundEdge);
        plugin.LiveRemoveEdge(edgeId, out _);
        plugin.RaiseGraphChanged(GraphChangeKind.Topology);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Finds the graph that directly holds the edge with the given ID, recursing into subnets.
    /// </summary>
    private static GraphDefinition? FindGraphContainingEdge(GraphDefinition? view, string edgeId)
    {
        // Depth-first search: the first graph holding the ID wins, and the view's own edges are
        // checked before any nested graph.
        if (view is null) return null;
        if (view.Edges.Any(e => e.Id == edgeId)) return view;
        foreach (var n in view.Nodes)
        {
            var owner = FindGraphContainingEdge(n.Subnetwork?.InlineGraph, edgeId);
            if (owner is not null) return owner;
        }
        return null;
    }

    /// <summary>
    /// Removes backing subnet exposures when an edge inside a subnet is deleted.
    /// If the removed edge fed an exposed output or was fed by an exposed input, this removes
    /// the corresponding <see cref="PortExposure"/> entries from the subnet's ExposedOutputs /
    /// ExposedInputs, and also removes the bridge edges from the parent graph — so the
    /// connection across the boundary is fully dismantled.
    /// </summary>
    private static void CascadeRemoveBackingExposures(
        GraphDefinition authoringRoot,
        IReadOnlyList<string> viewPath,
        EdgeDef removedEdge)
    {
        // The parent graph is at viewPath[..^1]
        var parentPath = viewPath.Count > 1 ? viewPath.Take(viewPath.Count - 1).ToArray() : (IReadOnlyList<string>)Array.Empty<string>();
        // Example: viewPath ["A","B"] gives parentPath ["A"]: the parent is A's inline graph and
        // the subnet node is "B". With a single segment, the parent is the root itself.
        GraphDefinition? parentGraph = ResolveAuthoringView(authoringRoot, parentPath);
        if (parentGraph is null) return;

        // The subnet node is the last segment in viewPath
        string subnetNodeId = viewPath[^1];
        NodeInstanceDef? subnetNode = parentGraph.Nodes.FirstOrDefault(n => n.Id == subnetNodeId);
        if (subnetNode?.Subnetwork is null) return;

        var sub = subnetNode.Subnetwork;
        var removedBridgeEdges = new List<EdgeDef>();

        // Check exposed outputs: does any ExposedOutput on this subnet match the removed edge's source?
        // Source side: subnetNodeId:OutName -> consumer:port
        var backingOutput = sub.ExposedOutputs.FirstOrDefault(e =>
            e.InnerNodeId == removedEdge.From.NodeId &&
            e.InnerPort == removedEdge.From.Port);
        // Only the first exposure matching the removed edge's inner endpoint is dropped on each
        // side.
        if (backingOutput is not null)
        {
            sub.ExposedOutputs.Remove(backingOutput);
            // Bridge edges are copied into a list before removal, so the parent's edge collection
            // is not changed while it is being enumerated.
            var bridges = parentGraph.Edges
                .Where(e => e.From.NodeId == subnetNodeId && e.From.Port == backingOutput.OuterName)
                .ToList();
            foreach (var b in bridges)
            {
                parentGraph.RemoveEdge(b.Id);
                removedBridgeEdges.Add(b);
            }
        }

        // Check exposed inputs: does any ExposedInput on this subnet match the removed edge's target?
        // Sink side: producer:port -> subnetNodeId:InName
        var backingInput = sub.ExposedInputs.FirstOrDefault(e =>
            e.InnerNodeId == removedEdge.To.NodeId &&
            e.InnerPort == removedEdge.To.Port);
        if (backingInput is not null)
        {
            sub.ExposedInputs.Remove(backingInput);
            var bridges = parentGraph.Edges
                .Where(e => e.To.NodeId == subnetNodeId && e.To.Port == backingInput.OuterName)
                .ToList();
            foreach (var b in bridges)
            {
                parentGraph.RemoveEdge(b.Id);
                removedBridgeEdges.Add(b);
            }
        }

        // Recursively cascade to grandparent: if we removed bridge edges from the parent,
        // the grandparent might also have exposures for this subnet.
        if (removedBridgeEdges.Count > 0 && parentPath.Count > 0)
        {
            // Each removed bridge edge is treated as an edge deleted inside the grandparent's
            // subnet, so exposures are peeled back level by level. Recursion stops once the parent
            // is the root (empty parentPath).
            foreach (var be in removedBridgeEdges)
                CascadeRemoveBackingExposures(authoringRoot, parentPath, be);
        }
    }

    private static bool TryRemoveAuthoringEdge(
        GraphDefinition? root,
        string flatFromId,
        string fromPort,
        string flatToId,
        string toPort,
        IReadOnlyList<string>? viewPath)
    {
        if (root is null)
            return false;

        GraphDefinition? graph = ResolveAuthoringView(root, viewPath);
        if (graph is null)
            return false;

        string prefix = viewPath is { Count: > 0 } ? string.Join("/", viewPath) + "/" : "";
        string localFrom = prefix.Length > 0 && flatFromId.StartsWith(prefix, StringComparison.Ordinal)
            ? flatFromId[prefix.Length..]
            : flatFromId;
        string localTo = prefix.Length > 0 && flatToId.StartsWith(prefix, StringComparison.Ordinal)
            ? flatToId[prefix.Length..]
            : flatToId;

        // Matched by endpoints and ports, not by edge ID, after the view prefix has been stripped
        // from both endpoint IDs.
        EdgeDef? edge = graph.Edges.FirstOrDefault(e =>
            e.From.NodeId == localFrom
            && e.From.Port == fromPort
            && e.To.NodeId == localTo
            && e.To.Port == toPort);
        if (edge is not null)
        {
            graph.RemoveEdge(edge.Id);
            return true;
        }

        // Inner-subnet edges live inside a SubnetworkBody, not this graph's Edges list
        int slashFrom = localFrom.IndexOf('/', StringComparison.Ordinal);
        int slashTo = localTo.IndexOf('/', StringComparison.Ordinal);
        // Only one level deep: both endpoints must name the same direct child subnet of the view.
        if (slashFrom > 0 && slashTo > 0)
        {
            string fromSubnet = localFrom[..slashFrom];
            string toSubnet = localTo[..slashTo];
            if (fromSubnet == toSubnet)
            {
                NodeInstanceDef? subNode = graph.Nodes.FirstOrDefault(n => n.Id == fromSubnet);
                GraphDefinition? innerGraph = subNode?.Subnetwork?.InlineGraph;
                if (innerGraph is not null)
                {
                    string innerFrom = localFrom[(slashFrom + 1)..];
                    string innerTo = localTo[(slashTo + 1)..];
                    edge = innerGraph.Edges.FirstOrDefault(e =>
                        e.From.NodeId == innerFrom
                        && e.From.Port == fromPort
                        && e.To.NodeId == innerTo
                        && e.To.Port == toPort);
                    if (edge is not null)
                    {
                        innerGraph.RemoveEdge(edge.Id);
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Reorders Merge node inputs on the authoring graph.
    /// <paramref name="newOrder"/> maps new position → old input index (e.g. [2, 0, 1] means
    /// move input 2 to position 0, input 0 to position 1 and input 1 to position 2).
    /// </summary>
    public static bool TryReorderMergeInputs(
        NodeGraphPlugin plugin, string mergeNodeId, int[] newOrder, out string error,
        IReadOnlyList<string>? viewPath = null)
    {
        // Reordering is only done on the authoring graph followed by a rebuild. Without a rebuild
        // hook, the runtime would not see the change, so the call is refused.
        var rebuild = plugin.Session?.RebuildFromAuthoring;
        if (rebuild is null)
        {
            error = "Session rebuild is not available.";
            return false;
        }

        GraphDefinition? authoring = ResolveAuthoringView(plugin.GetAuthoringGraph?.Invoke(), viewPath);
        if (authoring is null)
        {
            error = "No authoring graph loaded.";
            return false;
        }

        // Resolve local ID in subnet context
        string prefix = ViewPathPrefix(viewPath);
        string localId = StripPrefix(mergeNodeId, prefix);

        if (!authoring.Nodes.Any(n => n.Id == localId))
        {
            error = $"Merge node '{mergeNodeId}' not found.";
            return false;
        }

        // Collect inbound edges keyed by old port index
        var oldEdges = new Dictionary<int, EdgeDef>();
        // Merge inputs are assumed to be the ports "Input0" through "Input7". Edges on any other
        // port of the node are left untouched.
        for (int i = 0; i < 8; i++)
        {
            string portName = $"Input{i}";
            EdgeDef? edge = authoring.Edges.FirstOrDefault(e =>
                e.To.NodeId == localId && e.To.Port == portName);
            if (edge is not null) oldEdges[i] = edge;
        }

        // Resolve source endpoints for each new position
        var resolvedSources = new Dictionary<int, (string sourceNodeId, string sourcePort)>();
        // Example: with edges on Input0..Input2 and newOrder [2, 0, 1], Input0 gets the old Input2
        // source, Input1 the old Input0 source, and Input2 the old Input1 source. Out-of-range or
        // unconnected old indices leave that slot empty. A repeated index wires one source to
        // several slots. Connected inputs past the end of newOrder are not rewired.
        for (int newIdx = 0; newIdx < newOrder.Length && newIdx < 8; newIdx++)
        {
            int oldIdx = newOrder[newIdx];
            if (oldIdx >= 0 && oldIdx < 8 &&
                oldEdges.TryGetValue(oldIdx, out EdgeDef? edge))
            {
                resolvedSources[newIdx] = (edge.From.NodeId, edge.From.Port);
            }
        }

        // Sources are resolved before anything is removed, because the old edges are the only
        // record of them. The undo snapshot is taken before the first change.
        plugin.Session!.PushUndo();

        // Remove all inbound merge-input edges.
        foreach (EdgeDef edge in oldEdges.Values)
            authoring.RemoveEdge(edge.Id);

        // Re-wire in new order.
        foreach ((int newIdx, (string srcNodeId, string srcPort)) in resolvedSources)
        {
            // New edges get fresh IDs from AddEdge. Only the endpoints carry over from the removed
            // edges.
            string portName = $"Input{newIdx}";
            authoring.AddEdge(srcNodeId, srcPort, localId, portName);
        }

        rebuild();
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Expose an inner port of a subnetwork as a new named input or output.
    /// </summary>
    public static bool TryExposePort(
        NodeGraphPlugin plugin,
        string innerNodeId,
        string innerPort,
        string outerName,
        string portType,
        bool isList,
        bool asInput,
        out string error,
        IReadOnlyList<string>? viewPath = null)
    {
        // Exposures live on the subnet node in the parent graph, so there must be at least one
        // path segment to name that node.
        if (viewPath is null || viewPath.Count == 0)
        {
            error = "Port exposure requires a subnet context (viewPath must be non-empty).";
            return false;
        }

        GraphDefinition? rootAuthoring = plugin.GetAuthoringGraph?.Invoke();
        IReadOnlyList<string> parentPath = viewPath.Count > 1
            ? viewPath.Take(viewPath.Count - 1).ToArray()
            : Array.Empty<string>();
        GraphDefinition? parentGraph = ResolveAuthoringView(rootAuthoring, parentPath);
        if (parentGraph is null)
        {
            error = "Could not resolve parent graph.";
            return false;
        }

        // The last viewPath element is the subnet node ID in the parent graph at the penultimate level.
        string subnetNodeId = viewPath[^1];
        NodeInstanceDef? subnetNode = parentGraph.Nodes.FirstOrDefault(n => n.Id == subnetNodeId);
        if (subnetNode?.Subnetwork is null)
        {
            error = $"Subnet node '{subnetNodeId}' not found.";
            return false;
        }

        var sub = subnetNode.Subnetwork;
        var innerGraph = sub.InlineGraph;
        if (innerGraph is null)
        {
            error = "Subnet has no inline graph.";
            return false;
        }

        // Validate that the inner node exists
        if (!innerGraph.Nodes.Any(n => n.Id == innerNodeId))
        {
            error = $"Inner node '{innerNodeId}' not found.";
            return false;
        }

        // Names differing only in case count as duplicates here, although edge validation matches
        // outer names case-sensitively.
        var targetList = asInput ? sub.ExposedInputs : sub.ExposedOutputs;

        // Check for duplicate name
        if (targetList.Any(e => string.Equals(e.OuterName, outerName, StringComparison.OrdinalIgnoreCase)))
        {
            error = $"An exposure named '{outerName}' already exists.";
            return false;
        }

        // Only the exposure record is added. No bridge edge is created, and no undo snapshot or
        // rebuild is taken.
        var exposure = new PortExposure(outerName, innerNodeId, innerPort, portType, isList);
        targetList.Add(exposure);

        // Notify settings panel to refresh its exposed ports section.
        plugin.RaiseGraphChanged(GraphChangeKind.Data);

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Remove a port exposure from a subnetwork.
    /// </summary>
    public static bool TryUnexposePort(
        NodeGraphPlugin plugin,
        string innerNodeId,
        string innerPort,
        bool asInput,
        out string error,
        IReadOnlyList<string>? viewPath = null)
    {
        if (viewPath is null || viewPath.Count == 0)
        {
            error = "Port unexposure requires a subnet context.";
            return false;
        }

        GraphDefinition? rootAuthoring = plugin.GetAuthoringGraph?.Invoke();
        IReadOnlyList<string> parentPath = viewPath.Count > 1
            ? viewPath.Take(viewPath.Count - 1).ToArray()
            : Array.Empty<string>();
        GraphDefinition? parentGraph = ResolveAuthoringView(rootAuthoring, parentPath);
        if (parentGraph is null)
        {
            error = "Could not resolve parent graph.";
            return false;
        }

        string subnetNodeId = viewPath[^1];
        NodeInstanceDef? subnetNode = parentGraph.Nodes.FirstOrDefault(n => n.Id == subnetNodeId);
        if (subnetNode?.Subnetwork is null)
        {
            error = $"Subnet node '{subnetNodeId}' not found.";
            return false;
        }

        var sub = subnetNode.Subnetwork;
        var targetList = asInput ? sub.ExposedInputs : sub.ExposedOutputs;
        var exposure = targetList.FirstOrDefault(e =>
            string.Equals(e.InnerNodeId, innerNodeId, StringComparison.Ordinal) &&
            string.Equals(e.InnerPort, innerPort, StringComparison.Ordinal));

        if (exposure is null)
        {
            error = $"Exposure for '{innerNodeId}.{innerPort}' not found.";
            return false;
        }

        // Removes the exposure record only. Bridge edges in the parent graph that use its outer
        // name are left in place, unlike in CascadeRemoveBackingExposures.
        targetList.Remove(exposure);

        // Notify settings panel to refresh its exposed ports section.
        plugin.RaiseGraphChanged(GraphChangeKind.Data);

        error = string.Empty;
        return true;
    }

    /// <summary>Resolve the graph to mutate: authoring when available, else runtime compile root.</summary>
    private static GraphDefinition? ResolveMutationGraph(NodeGraphPlugin plugin, IReadOnlyList<string>? viewPath)
    {
        // Authoring is preferred so the change survives a rebuild. The runtime graph is used only
        // when no authoring view resolves.
        GraphDefinition? authoring = ResolveAuthoringView(plugin.GetAuthoringGraph?.Invoke(), viewPath);
        if (authoring is not null)
            return authoring;
        return plugin.ActiveRuntime?.Graph;
    }

    /// <summary>
    /// Descends the authoring graph along a path of subnet-node IDs.
    /// When <paramref name="viewPath"/> is null or empty, returns <paramref name="root"/> unchanged.
    /// Returns null if any segment is not found or is not a subnetwork.
    /// </summary>
    private static GraphDefinition? ResolveAuthoringView(GraphDefinition? root, IReadOnlyList<string>? viewPath)
    {
        if (root is null)
            return null;

        if (viewPath is null || viewPath.Count == 0)
            return root;

        GraphDefinition current = root;

        // Each segment is looked up in the graph reached by the previous one, so the path must
        // list every subnet from the root down.
        foreach (string segment in viewPath)
        {
            NodeInstanceDef? subnetNode = current.Nodes.FirstOrDefault(n => n.Id == segment);
            if (subnetNode is null || !subnetNode.IsSubnetwork || subnetNode.Subnetwork?.InlineGraph is null)
                return null;
            current = subnetNode.Subnetwork.InlineGraph;
        }

        return current;
    }

    /// <summary>
    /// Looks up a port in a node descriptor's port list: by id when the token is a port id,
    /// otherwise by case-sensitive name.
    /// </summary>
    private static PortDefinition? ResolvePortByToken(IReadOnlyList<PortDefinition> ports, string token)
    {
        // Port-ID tokens match only by ID. Anything else matches only by exact-case name.
        if (!PortIdGenerator.IsPortId(token))
            return ports.FirstOrDefault(p => string.Equals(p.Name, token, StringComparison.Ordinal));
        return ports.FirstOrDefault(p => p.Id == token);
    }

    /// <summary>
    /// Builds the id-namespace prefix (e.g. <c>"subnetA/subnetB/"</c>) for a non-root view path.
    /// Returns an empty string when the view path is null or empty (i.e. root view).
    /// </summary>
    private static string ViewPathPrefix(IReadOnlyList<string>? viewPath) =>
        viewPath is { Count: > 0 } ? string.Join("/", viewPath) + "/" : "";

    /// <summary>
    /// IDs that lack the prefix come back unchanged, so callers may pass view-local or flat IDs.
    /// Example: prefix "A/" turns "A/Mix" into "Mix" and leaves "Mix" as "Mix".
    /// </summary>
    private static string StripPrefix(string id, string prefix) =>
        prefix.Length > 0 && id.StartsWith(prefix, StringComparison.Ordinal) ? id[prefix.Length..] : id;

    /// <summary>
    /// Resolves the effective authoring graph for an edge, accounting for the
    /// redirect-into-subnetwork case.
    ///
    /// When both endpoints share a common subnetwork prefix (e.g. both are under <c>"subnetA/"</c>)
    /// and that subnetwork has an inline graph, we redirect into the inner graph so the consumer
    /// only sees relative IDs and cannot produce a double-prefix bug like <c>"subnetA/subnetA/Merge1"</c>.
    ///
    /// Returns a tuple of (authoring graph to use, resolved fromNodeId, resolved toNodeId) where
    /// the IDs are relative to the returned graph.
    /// </summary>
    private static (GraphDefinition authoring, string localFrom, string localTo) ResolveEdgeAuthoringContext(
        GraphDefinition view, string localFrom, string localTo)
    {
        // For inner-to-inner edges the ids look like: (subnetId + "/" + innerNodeId).
        // Redirect only when both ids have a first segment and it names the same subnet.
        int fromSlash = localFrom.IndexOf('/', StringComparison.Ordinal);
        int toSlash = localTo.IndexOf('/', StringComparison.Ordinal);
        // A slash at index 0, or none at all, means there is no subnet segment to redirect into.
        if (fromSlash <= 0 || toSlash <= 0)
            return (view, localFrom, localTo);

        string fromSubnet = localFrom[..fromSlash];
        string toSubnet = localTo[..toSlash];
        if (fromSubnet != toSubnet)
            return (view, localFrom, localTo);

        // Redirects only one level. Example: "subnetA/Merge1" and "subnetA/Noise" become "Merge1"
        // and "Noise" in subnetA's inline graph.
        var node = view.Nodes.FirstOrDefault(n => n.Id == fromSubnet);
        var inner = node?.Subnetwork?.InlineGraph;
        if (inner is null)
            return (view, localFrom, localTo);

        // Strip the subnet-id prefix — the inner graph wants relative IDs.
        return (inner, localFrom[(fromSlash + 1)..], localTo[(toSlash + 1)..]);
    }

    // ------------------------------------------------------------------
    // Public node-mutation helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Removes the node with <paramref name="nodeId"/> in the given view.
    /// </summary>
    public static bool TryRemoveNode(NodeGraphPlugin plugin, string nodeId, out string error, IReadOnlyList<string>? viewPath = null)
    {
        string prefix = ViewPathPrefix(viewPath);
        string runtimeId = string.IsNullOrEmpty(prefix) ? nodeId : prefix + nodeId;

        var rebuild = plugin.Session?.RebuildFromAuthoring;
        if (rebuild is not null)
        {
            // The rebuild path needs a resolvable view. The node itself is not looked up first, so
            // a missing ID still pushes undo and rebuilds.
            var authForRemove = ResolveAuthoringView(plugin.GetAuthoringGraph?.Invoke(), viewPath);
            if (authForRemove is null) { error = $"Node '{nodeId}' not found."; return false; }
            plugin.Session!.PushUndo();
            if (viewPath is { Count: > 0 })
            {
                authForRemove.RemoveNode(nodeId);
            }
            else
            {
                // At the root, a "subnet/inner" ID reaches one level into that subnet's inline
                // graph. A missing subnet makes this a silent no-op that still returns true.
                int slash = nodeId.IndexOf('/');
                if (slash > 0)
                {
                    string subnetIdC = nodeId[..slash];
                    string innerIdC = nodeId[(slash + 1)..];
                    NodeInstanceDef? parentC = authForRemove.Nodes.FirstOrDefault(n => n.Id == subnetIdC);
                    parentC?.Subnetwork?.InlineGraph?.RemoveNode(innerIdC);
                }
                else
                {
                    authForRemove.RemoveNode(nodeId);
                }
            }
            rebuild();
            error = string.Empty;
            return true;
        }

        // Live path: the runtime removal must succeed first. On failure the authoring graph is
        // left untouched.
        if (!plugin.LiveRemoveNode(runtimeId, out error))
            return false;

        GraphDefinition? authoring = ResolveAuthoringView(plugin.GetAuthoringGraph?.Invoke(), viewPath);
        if (authoring is not null)
        {
            if (viewPath is { Count: > 0 })
            {
                authoring.RemoveNode(nodeId);
            }
            else
            {
                int slash = nodeId.IndexOf('/');
                if (slash > 0)
                {
                    string subnetId = nodeId[..slash];
                    string innerId = nodeId[(slash + 1)..];
                    NodeInstanceDef? parent = authoring.Nodes.FirstOrDefault(n => n.Id == subnetId);
                    parent?.Subnetwork?.InlineGraph?.RemoveNode(innerId);
                }
                else
                {
                    authoring.RemoveNode(nodeId);
                }
            }
        }

        plugin.RaiseGraphChanged(GraphChangeKind.Topology);
        return true;
    }

    // ------------------------------------------------------------------
    // Public parameter mutation helper
    // ------------------------------------------------------------------

    /// <summary>
    /// Sets a parameter value on a node in both the active runtime graph and the authoring graph.
    /// </summary>
    public static bool TrySetParameter(NodeGraphPlugin plugin, string nodeId, string paramName, object? value, out string error, IReadOnlyList<string>? viewPath = null)
    {
        GraphDefinition? runtime = plugin.ActiveRuntime?.Graph;
        GraphDefinition? authoring = ResolveAuthoringView(plugin.GetAuthoringGraph?.Invoke(), viewPath);

        string prefix = viewPath is { Count: > 0 } ? string.Join("/", viewPath) + "/" : "";
        string runtimeId = string.IsNullOrEmpty(prefix) ? nodeId : prefix + nodeId;

        NodeInstanceDef? rtNode = runtime?.Nodes.FirstOrDefault(n => n.Id == runtimeId);
        NodeInstanceDef? authNode = authoring?.Nodes.FirstOrDefault(n => n.Id == nodeId);
        authNode ??= ResolveAuthoringNode(authoring, nodeId, prefix);

        if (rtNode is null && authNode is null)
        {
            error = $"Node '{nodeId}' not found.";
            return false;
        }

        if (rtNode is not null)
            plugin.LiveSetParameter(runtimeId, paramName, value);

        // Throws InvalidCastException if the node's Parameters is not a Dictionary<string,
        // object?>.
        if (authNode is not null)
            ((Dictionary<string, object?>)authNode.Parameters)[paramName] = value;

        plugin.RaiseGraphChanged(GraphChangeKind.Data);
        error = string.Empty;
        return true;
    }

    /// <summary>Recursively searches a graph's nodes, diving into subnetworks, for a flat node ID.</summary>
    private static NodeInstanceDef? ResolveAuthoringNode(GraphDefinition? view, string flatNodeId, string strippedPrefix)
    {
        if (view is null) return null;
        // With an empty prefix StartsWith is always true, and slicing by length 0 leaves the ID
        // unchanged.
        string localId = flatNodeId.StartsWith(strippedPrefix, StringComparison.Ordinal)
            ? flatNodeId[strippedPrefix.Length..] : flatNodeId;
        int slash = localId.IndexOf('/');
        // IDs without an inner slash, or starting with one, are never searched here; the caller's
        // direct lookup already covered them.
        if (slash <= 0) return null;
        string subnetId = localId[..slash];
        string innerNodeId = localId[(slash + 1)..];
        var subnetNode = view.Nodes.FirstOrDefault(n => n.Id == subnetId);
        if (subnetNode?.Subnetwork?.InlineGraph is not { } innerGraph) return null;
        var found = innerGraph.Nodes.FirstOrDefault(n => n.Id == innerNodeId);
        // Example: "A/B/Noise" looks up "B/Noise" in A's inline graph, does not find it, then
        // recurses into B with an empty prefix and finds "Noise" there. Each nesting level
        // consumes one path segment.
        return found ?? ResolveAuthoringNode(innerGraph, innerNodeId, "");
    }

    /// <summary>
    /// Sets or clears the per-node <c>Preview</c> override on a single node in a view.
    /// Pass <see langword="true"/>/<see langword="false"/> for an explicit override or
    /// <see langword="null"/> to clear it (inherit the view-level toggle).
    /// </summary>
    public static bool TrySetPreview(NodeGraphPlugin plugin, string nodeId, bool? preview, out string error, IReadOnlyList<string>? viewPath = null)
    {
        GraphDefinition? runtime = plugin.ActiveRuntime?.Graph;
        GraphDefinition? authoring = ResolveAuthoringView(plugin.GetAuthoringGraph?.Invoke(), viewPath);

        string prefix = viewPath is { Count: > 0 } ? string.Join("/", viewPath) + "/" : "";
        string runtimeId = string.IsNullOrEmpty(prefix) ? nodeId : prefix + nodeId;

        NodeInstanceDef? rtNode = runtime?.Nodes.FirstOrDefault(n => n.Id == runtimeId);
        // The runtime node is updated before the not-found check, which is harmless because it is
        // only set when found.
        if (rtNode is not null) rtNode.Preview = preview;

        NodeInstanceDef? authNode = authoring?.Nodes.FirstOrDefault(n => n.Id == nodeId);
        authNode ??= ResolveAuthoringNode(authoring, nodeId, prefix);
        if (authNode is not null) authNode.Preview = preview;

        if (rtNode is null && authNode is null)
        {
            error = $"Node '{nodeId}' not found.";
            return false;
        }

        plugin.RaiseGraphChanged(GraphChangeKind.Layout);
        // Preview is drawn in the Rhino viewport, so a Layout notice alone would not refresh it.
        Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        error = string.Empty;
        return true;
    }
}
