using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.Subnetwork;

/// <summary>
/// Contract: extraction moves a selection out of a graph into a new SubnetworkBody whose
/// InlineGraph holds the selected nodes and the edges between them. The wrapping node is placed
/// at the selection's centroid unless a position is given.
///
/// What happens in the selection
///   1. Edges between two selected nodes stay inside the inner graph (embed intra).
///   2. Edges from a selected node to an unselected node become exposed OUTPUTS with
///      OuterName = InnerPort (simple-names rule); the outer edge is rewritten to
///      `From = (subnetId, OuterName)`. If an OuterName already exists on the subnet, the
///      inner node's display name is prefixed to disambiguate, then a numeric suffix.
///   3. Edges from an unselected node to a selected node become exposed INPUTS with
///      OuterName = InnerPort (same rule). The outer edge is rewritten to
///      `To = (subnetId, OuterName)`. Same disambiguation rule.
///   4. Edges between two unselected nodes are untouched.
///
/// Port types and IsList are inferred best-effort from the inner node type's declared
/// ports via the resolver callback; if unknown they default to empty string + false.
///
/// Warnings are surfaced (not thrown) for soft issues: a selection that splits into multiple
/// disconnected components inside the subnet, and crossing edges dropped when autoExpose is off.
/// </summary>
public static class SubnetworkExtractor
{
    /// <summary>
    /// Quick validation pass: reports issues without modifying the graph. The MCP tool calls
    /// this first so the LLM sees the warnings even in the stand-by case where Extract refuses.
    /// </summary>
    public static IReadOnlyList<string> Validate(
        GraphDefinition graph, IReadOnlyCollection<string> nodeIds)
    {
        var warnings = new List<string>();
        if (nodeIds.Count == 0)
        {
            warnings.Add("Selection is empty.");
            return warnings;
        }
        var graphIds = new HashSet<string>(graph.Nodes.Select(n => n.Id), StringComparer.Ordinal);
        foreach (var id in nodeIds)
        {
            if (!graphIds.Contains(id)) warnings.Add($"Node '{id}' not found in the graph.");
        }
        // The comparer-less HashSet uses ordinal string equality. A smaller set means some id
        // repeats.
        if (nodeIds.Count != new HashSet<string>(nodeIds).Count)
            warnings.Add("Selection contains duplicate node ids.");
        return warnings;
    }

    /// <summary>
    /// Run the extraction. Returns the new graph plus the id of the created subnetwork node.
    /// Throws if the selection is empty or contains unknown node ids (the MCP tool catches
    /// this and returns an error string per module-library convention).
    /// </summary>
    public static Result Extract(
        GraphDefinition graph,
        IReadOnlyCollection<string> nodeIds,
        string? subnetworkId = null,
        string? displayName = null,
        (double X, double Y)? position = null,
        bool autoExpose = true,
        PortTypeResolver? portTypeResolver = null)
    {
        // Any Validate message is fatal here. All messages are joined with "; " into one
        // exception.
        var problems = Validate(graph, nodeIds);
        if (problems.Count > 0)
        {
            throw new ArgumentException(string.Join("; ", problems));
        }

        var warnings = new List<string>();
        var selected = new HashSet<string>(nodeIds, StringComparer.Ordinal);
        var newSubnetId = subnetworkId ?? Guid.NewGuid().ToString();
        // Reusing the id of a selected node is allowed, since that node leaves the outer graph.
        if (graph.Nodes.Any(n => n.Id == newSubnetId && !selected.Contains(n.Id)))
        {
            throw new ArgumentException(
                $"Subnetwork id '{newSubnetId}' collides with an existing kept node. " +
                "Pass a different subnetworkId.");
        }

        // The JSON round trip gives a separate copy, so the passed graph is not modified and the
        // moved nodes are copies.
        var newGraph = GraphDefinition.FromJson(graph.ToJson());
        var innerNodes = newGraph.Nodes.Where(n => selected.Contains(n.Id)).ToList();
        var keptNodes = newGraph.Nodes.Where(n => !selected.Contains(n.Id)).ToList();

        var innerEdges = new List<EdgeDef>();
        var outwardEdges = new List<EdgeDef>();
        var inwardEdges = new List<EdgeDef>();
        var untouched = new List<EdgeDef>();
        // Every edge lands in exactly one bucket, decided by which ends are selected. A self-loop
        // on a selected node counts as inner.
        foreach (var e in newGraph.Edges)
        {
            var fromIn = selected.Contains(e.From.NodeId);
            var toIn = selected.Contains(e.To.NodeId);
            if (fromIn && toIn) innerEdges.Add(e);
            else if (!fromIn && !toIn) untouched.Add(e);
            else if (fromIn) outwardEdges.Add(e);
            else inwardEdges.Add(e);
        }

        // v1 probe: disconnected components inside the selection.
        var components = CountWeakComponents(innerNodes, innerEdges);
        if (components > 1)
        {
            warnings.Add(
                $"Selection splits into {components} disconnected components; " +
                "consider adjusting the selection if this is unintentional.");
        }

        // The selected nodes and the edges between them become the subnetwork's inline graph.
        var inline = new GraphDefinition { FormatSplit = true };
        foreach (var n in innerNodes) inline.Nodes.Add(n);
        foreach (var e in innerEdges) inline.Edges.Add(e);

        // Pick exposures.
        var exposedInputs = new List<PortExposure>();
        var exposedOutputs = new List<PortExposure>();
        var rewired = new List<EdgeDef>();
        if (autoExpose)
        {
            // Inputs: one per unique (innerNode, inputPort) seen on any boundary-crossing→input edge.
            // Multiple outer nodes feeding the same inner input share a single port on the subnet.
            var inputMap = new Dictionary<(string Node, string Port), string>();
            // Input and output names are tracked separately, so an input and an output may share a
            // name.
            var usedInputNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in inwardEdges)
            {
                var key = (e.To.NodeId, e.To.Port);
                // Several outer sources feeding one inner input share one exposure. Each still
                // gets its own rewired edge with its original id.
                if (!inputMap.TryGetValue(key, out var outer))
                {
                    // Example: input "in" first exposes as "in". The same port on a node labelled
                    // "Blur #1" becomes "Blur1_in". A further node with that label becomes
                    // "Blur1_in_2".
                    outer = GenerateExposureName(innerNodes, e.To.NodeId, e.To.Port, usedInputNames);
                    inputMap[key] = outer;
                    usedInputNames.Add(outer);
                    var (t, l) = ResolvePortType(innerNodes, e.To.NodeId, e.To.Port, PortDirection.Input, portTypeResolver);
                    exposedInputs.Add(new PortExposure(
                        outerName: outer,
                        innerNodeId: e.To.NodeId,
                        innerPort: e.To.Port,
                        portType: t,
                        isList: l));
                }
                // Rewrite the outer edge: To = (subnetId, outerName).
                rewired.Add(new EdgeDef(
                    id: e.Id,
                    fromNode: e.From.NodeId,
                    fromPort: e.From.Port,
                    toNode: newSubnetId,
                    toPort: outer));
            }

            // Outputs: one per unique (innerNode, outputPort) seen on any boundary-crossing→output edge.
            var outputMap = new Dictionary<(string Node, string Port), string>();
            var usedOutputNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in outwardEdges)
            {
                var key = (e.From.NodeId, e.From.Port);
                // One inner output fanning out to many outer nodes yields a single exposure.
                if (!outputMap.TryGetValue(key, out var outer))
                {
                    outer = GenerateExposureName(innerNodes, e.From.NodeId, e.From.Port, usedOutputNames);
                    outputMap[key] = outer;
                    usedOutputNames.Add(outer);
                    var (t, l) = ResolvePortType(innerNodes, e.From.NodeId, e.From.Port, PortDirection.Output, portTypeResolver);
                    exposedOutputs.Add(new PortExposure(
                        outerName: outer,
                        innerNodeId: e.From.NodeId,
                        innerPort: e.From.Port,
                        portType: t,
                        isList: l));
                }
                rewired.Add(new EdgeDef(
                    id: e.Id,
                    fromNode: newSubnetId,
                    fromPort: outer,
                    toNode: e.To.NodeId,
                    toPort: e.To.Port));
            }
        }
        else if (inwardEdges.Count + outwardEdges.Count > 0)
        {
            // Without autoExpose, crossing edges end up neither inside the body nor in the outer
            // graph.
            warnings.Add(
                $"autoExpose=false dropped {inwardEdges.Count + outwardEdges.Count} " +
                "crossing edge(s); declare exposures then re-wire with nodegraph_add_edge.");
        }

        // Validate guarantees at least one inner node, so the centroid here is a real average.
        var (cx, cy) = position ?? ComputeCentroid(innerNodes);

        // Rebuild main graph: keep non-selected nodes + edges, append subnet node + rewired edges.
        var kept = newGraph;
        // The copy is reused so its graph-level fields carry over. Only nodes and edges are
        // rebuilt.
        kept.Nodes.Clear();
        kept.Edges.Clear();
        foreach (var n in keptNodes) kept.Nodes.Add(n);

        var subnetNode = new NodeInstanceDef(newSubnetId, typeId: "core.subnetwork",
            displayName: displayName ?? "Subnetwork");
        subnetNode.SetPosition(cx, cy);
        subnetNode.Subnetwork = new SubnetworkBody
        {
            InlineGraph = inline,
            ExposedInputs = exposedInputs,
            ExposedOutputs = exposedOutputs,
            PromotedParameters = new List<ParameterPromotion>(),
        };
        kept.Nodes.Add(subnetNode);

        foreach (var e in untouched) kept.Edges.Add(e);
        // Rewired edges follow the untouched ones. RewiredEdgeCount counts them and is zero when
        // autoExpose is off.
        foreach (var e in rewired) kept.Edges.Add(e);

        return new Result
        {
            NewGraph = kept,
            SubnetworkNode = subnetNode,
            ExtractedNodeCount = innerNodes.Count,
            RewiredEdgeCount = rewired.Count,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Weak-connectedness count over the selected nodes using only inner edges.
    /// Returns 1 when fully connected, &gt;1 when the selection splits.
    /// </summary>
    private static int CountWeakComponents(
        IReadOnlyList<NodeInstanceDef> innerNodes,
        IReadOnlyList<EdgeDef> innerEdges)
    {
        // Zero or one node returns its count directly, so an empty selection reports 0 components.
        if (innerNodes.Count <= 1) return innerNodes.Count;
        var parent = Enumerable.Range(0, innerNodes.Count).ToArray();
        var index = new Dictionary<string, int>(innerNodes.Count, StringComparer.Ordinal);
        for (var i = 0; i < innerNodes.Count; i++) index[innerNodes[i].Id] = i;
        int Find(int x)
        {
            // Path halving: each step points a node at its grandparent, which shortens later
            // finds.
            while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
            return x;
        }
        void Union(int a, int b)
        {
            var ra = Find(a); var rb = Find(b);
            if (ra != rb) parent[ra] = rb;
        }
        foreach (var e in innerEdges)
        {
            if (index.TryGetValue(e.From.NodeId, out var a)
                && index.TryGetValue(e.To.NodeId, out var b))
            {
                Union(a, b);
            }
        }
        var roots = new HashSet<int>();
        // Roots are counted after a final Find on every element, so stale parent links don't
        // inflate the count.
        for (var i = 0; i < parent.Length; i++) roots.Add(Find(i));
        return roots.Count;
    }

    private static (double X, double Y) ComputeCentroid(IReadOnlyList<NodeInstanceDef> nodes)
    {
        if (nodes.Count == 0) return (0, 0);
        double sx = 0, sy = 0;
        foreach (var n in nodes) { sx += n.Position.X; sy += n.Position.Y; }
        // Arithmetic mean: nodes at (0,0) and (100,50) give (50,25).
        return (sx / nodes.Count, sy / nodes.Count);
    }

    /// <summary>
    /// Generates an exposure name that's unique against <paramref name="used"/>. Core rule:
    /// prefer the plain port name; fall back to "&lt;nodeDisplayName&gt;_&lt;port&gt;" when
    /// the plain name collides; finally add a numeric suffix if even that collides.
    /// </summary>
    private static string GenerateExposureName(
        IReadOnlyList<NodeInstanceDef> innerNodes,
        string innerNodeId,
        string innerPort,
        HashSet<string> used)
    {
        if (!used.Contains(innerPort)) return innerPort;

        // Falls back to the node id when the display name is null or the node isn't found.
        var nodeLabel = innerNodes.FirstOrDefault(n => n.Id == innerNodeId)?.DisplayName ?? innerNodeId;
        var rich = $"{Sanitize(nodeLabel)}_{innerPort}";
        if (!used.Contains(rich)) return rich;

        // Suffixes start at 2, treating the unsuffixed name as the first.
        var i = 2;
        while (used.Contains($"{rich}_{i}")) i++;
        return $"{rich}_{i}";
    }

    private static string Sanitize(string s)
    {
        // Keeps Unicode letters, digits and underscores and drops the rest, so "Blur #1" becomes
        // "Blur1". A label with none of these becomes "port".
        var sb = new char[s.Length].Select(_ => ' ').ToArray();
        var count = 0;
        foreach (var c in s)
        {
            if (char.IsLetterOrDigit(c) || c == '_') sb[count++] = c;
        }
        return count == 0 ? "port" : new string(sb, 0, count);
    }

    private static (string PortType, bool IsList) ResolvePortType(
        IReadOnlyList<NodeInstanceDef> innerNodes,
        string innerNodeId,
        string portName,
        PortDirection direction,
        PortTypeResolver? resolver)
    {
        // Without a resolver every port gets ("", false), nested subnetworks included.
        if (resolver is null) return ("", false);
        var node = innerNodes.FirstOrDefault(n => n.Id == innerNodeId);
        if (node is null) return ("", false);
        // Nested subnetworks: look up the exposure directly.
        if (node.IsSubnetwork && node.Subnetwork is not null)
        {
            // Nested subnetworks take the type from their own declared exposure rather than from
            // the resolver.
            var exposures = direction == PortDirection.Input ? node.Subnetwork.ExposedInputs : node.Subnetwork.ExposedOutputs;
            var match = exposures.FirstOrDefault(p => p.OuterName == portName);
            return match is not null ? (match.PortType, match.IsList) : ("", false);
        }
        return resolver(node.TypeId, portName, direction) ?? ("", false);
    }

    public sealed class Result
    {
        public required GraphDefinition NewGraph { get; init; }
        public required NodeInstanceDef SubnetworkNode { get; init; }
        public required int ExtractedNodeCount { get; init; }
        public required int RewiredEdgeCount { get; init; }
        /// <summary>
        /// Defaults to empty so callers can enumerate without a null check.
        /// </summary>
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    }
}

/// <summary>Which side of a node a port is on.</summary>
public enum PortDirection
{
    Input,
    Output,
}

/// <summary>Resolves a node type's port to its type and list-ness; null when unknown.</summary>
public delegate (string PortType, bool IsList)? PortTypeResolver(string typeId, string port, PortDirection direction);
