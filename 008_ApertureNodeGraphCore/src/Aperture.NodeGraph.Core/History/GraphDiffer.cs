/*
 * Compares two graph definitions and collects every difference into one GraphDiff that each helper
 * appends to. Nodes and edges are matched by Id using ordinal comparison, and nodes are diffed
 * before edges. For each node present on both sides, its display fields, its parameters (compared
 * as serialized JSON) and any inline subnetwork body are checked, and subnetwork bodies are diffed
 * by recursion. An edge that keeps its Id but changes ports is reported as both removed and added.
 */
using System.Text.Json;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.History;

/// <summary>
/// Pure, stateless structural diff for two <see cref="GraphDefinition"/> instances.
/// Thread-safe: no shared state.
/// </summary>
public static class GraphDiffer
{
    /// <summary>
    /// Compute the structural diff between <paramref name="from"/> and <paramref name="to"/>.
    /// </summary>
    public static GraphDiff Compute(GraphDefinition from, GraphDefinition to)
    {
        if (from == null) throw new ArgumentNullException(nameof(from));
        if (to   == null) throw new ArgumentNullException(nameof(to));

        // This single GraphDiff is filled by DiffNodes and then DiffEdges, so node entries are
        // recorded before edge entries.
        var diff = new GraphDiff();
        DiffNodes(from, to, diff);
        DiffEdges(from, to, diff);
        return diff;
    }

    // ─── node diff ─────────────────────────────────────────────────────

    private static void DiffNodes(GraphDefinition from, GraphDefinition to, GraphDiff diff)
    {
        // ToDictionary throws ArgumentException if one graph holds two nodes with the same Id.
        var fromById = from.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        var toById   = to.Nodes.ToDictionary(n => n.Id,   StringComparer.Ordinal);

        // Added in to that aren't in from
        foreach (var n in to.Nodes)
            if (!fromById.ContainsKey(n.Id))
                diff.NodesAdded.Add(new NodeAdded { NodeId = n.Id, TypeId = n.TypeId, DisplayName = n.DisplayName });

        // Removed from from that aren't in to
        foreach (var n in from.Nodes)
            if (!toById.ContainsKey(n.Id))
                diff.NodesRemoved.Add(new NodeRemoved { NodeId = n.Id, TypeId = n.TypeId });

        // Changed (same Id present in both)
        foreach (var fromNode in from.Nodes)
        {
            // Nodes found only in from were already recorded as removed, so they are skipped here.
            if (!toById.TryGetValue(fromNode.Id, out var toNode)) continue;

            // The three checks run independently, so one node can appear in the aspect, parameter
            // and subnetwork lists at the same time.
            DiffNodeAspects(fromNode, toNode, diff);
            DiffParameters(fromNode, toNode, diff);
            DiffSubnetworkBody(fromNode, toNode, diff);
        }
    }

    /// <summary>
    /// Position is turned into "(x,y)" text: a move from (0,0) to (10,5) records Before "(0,0)" and
    /// After "(10,5)".
    /// </summary>
    private static void DiffNodeAspects(
        NodeInstanceDef from, NodeInstanceDef to, GraphDiff diff)
    {
        // DisplayName
        if (!string.Equals(from.DisplayName, to.DisplayName, StringComparison.Ordinal))
            diff.NodeAspectsChanged.Add(new NodeAspectChanged {
                NodeId = from.Id, Aspect = "DisplayName", BeforeValue = from.DisplayName, AfterValue = to.DisplayName });

        // Position
        if (from.Position.X != to.Position.X || from.Position.Y != to.Position.Y)
            diff.NodeAspectsChanged.Add(new NodeAspectChanged {
                NodeId = from.Id, Aspect = "Position",
                BeforeValue = $"({from.Position.X},{from.Position.Y})",
                AfterValue  = $"({to.Position.X},{to.Position.Y})" });

        // Enabled
        if (from.Enabled != to.Enabled)
            diff.NodeAspectsChanged.Add(new NodeAspectChanged {
                NodeId = from.Id, Aspect = "Enabled", BeforeValue = from.Enabled.ToString(), AfterValue = to.Enabled.ToString() });

        // Preview
        if (from.Preview != to.Preview)
            diff.NodeAspectsChanged.Add(new NodeAspectChanged {
                NodeId = from.Id, Aspect = "Preview",
                BeforeValue = from.Preview?.ToString(), AfterValue = to.Preview?.ToString() });
    }

    private static void DiffParameters(
        NodeInstanceDef from, NodeInstanceDef to, GraphDiff diff)
    {
        // Union of parameter names
        var names = new HashSet<string>(from.Parameters.Keys, StringComparer.Ordinal);
        // The union of names from both sides catches parameters that exist on only one side.
        foreach (var k in to.Parameters.Keys)
            names.Add(k);

        foreach (var name in names)
        {
            // A missing key leaves the value null, which serializes to "null", so an absent
            // parameter and one explicitly set to null compare equal.
            from.Parameters.TryGetValue(name, out var fromVal);
            to.Parameters.TryGetValue(name, out var toVal);

            var fromJson = ValueToCanonicalJson(fromVal);
            var toJson   = ValueToCanonicalJson(toVal);

            // For example, from {gain: 2} to {} records Before "2" and After null, because the key
            // is missing on the to side.
            if (!string.Equals(fromJson, toJson, StringComparison.Ordinal))
                diff.ParametersChanged.Add(new ParameterChanged {
                    NodeId = from.Id, ParamName = name,
                    BeforeValue = from.Parameters.ContainsKey(name) ? fromJson : null,
                    AfterValue  = to.Parameters.ContainsKey(name)   ? toJson   : null });
        }
    }

    private static void DiffSubnetworkBody(
        NodeInstanceDef from, NodeInstanceDef to, GraphDiff diff)
    {
        // A node with no subnetwork, and one whose subnetwork has no inline graph, both count as
        // having no body.
        var fromGraph = from.Subnetwork?.InlineGraph;
        var toGraph   = to.Subnetwork?.InlineGraph;

        // Both null → nothing
        if (fromGraph == null && toGraph == null) return;

        // One null, other not → body presence changed
        if (fromGraph == null || toGraph == null)
        {
            // When a body appears or disappears, the change carries an empty inner diff instead of
            // a diff against nothing.
            diff.SubnetworksChanged.Add(new SubnetworkChanged {
                NodeId = from.Id, BodyPresenceChanged = true,
                InnerDiff = new GraphDiff() });
            return;
        }

        // Both present — recurse
        var inner = Compute(fromGraph, toGraph);
        // Dropping empty results means only nested bodies that really changed are listed, at any
        // nesting depth.
        if (inner.IsEmpty) return; // identical bodies — no change

        diff.SubnetworksChanged.Add(new SubnetworkChanged {
            NodeId = from.Id, BodyPresenceChanged = false,
            InnerDiff = inner });
    }

    // ─── edge diff ─────────────────────────────────────────────────────

    private static void DiffEdges(GraphDefinition from, GraphDefinition to, GraphDiff diff)
    {
        // As with nodes, a duplicate edge Id makes ToDictionary throw.
        var fromById = from.Edges.ToDictionary(e => e.Id, StringComparer.Ordinal);
        var toById   = to.Edges.ToDictionary(e => e.Id,   StringComparer.Ordinal);

        // Rewiring edge e1 from A.out→B.in to A.out→C.in adds e1 here with its new ends.
        foreach (var e in to.Edges)
            if (!fromById.TryGetValue(e.Id, out var prev) || !SameEnds(prev, e))
                diff.EdgesAdded.Add(new EdgeAdded {
                    EdgeId = e.Id, FromNodeId = e.From.NodeId, FromPort = e.From.Port, ToNodeId = e.To.NodeId, ToPort = e.To.Port });

        // The same rewired e1 is also removed here with its old ends (A.out→B.in).
        foreach (var e in from.Edges)
            if (!toById.TryGetValue(e.Id, out var next) || !SameEnds(next, e))
                diff.EdgesRemoved.Add(new EdgeRemoved {
                    EdgeId = e.Id, FromNodeId = e.From.NodeId, FromPort = e.From.Port, ToNodeId = e.To.NodeId, ToPort = e.To.Port });
    }

    // ─── helpers ───────────────────────────────────────────────────────

    /// <summary>Whether two edges join the same ports; an edge kept under its id but rewired is a change.</summary>
    private static bool SameEnds(EdgeDef a, EdgeDef b) =>
        a.From.NodeId == b.From.NodeId && a.From.Port == b.From.Port
        && a.To.NodeId == b.To.NodeId && a.To.Port == b.To.Port;

    private static string ValueToCanonicalJson(object? v)
    {
        // Both sides go through this same function, so the text fallback after a serialization
        // failure is still compared consistently.
        try { return System.Text.Json.JsonSerializer.Serialize(v, GraphDefinition.JsonOpts); }
        catch { return v?.ToString() ?? "null"; }
    }
}
