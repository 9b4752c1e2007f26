using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.Subnetwork;

/// <summary>
/// Contract: inlining reverses extraction. Every node in the subnet's InlineGraph is cloned into
/// the parent (ids prefixed to avoid collisions, or kept verbatim if free), every edge inside the
/// inner graph is re-added with remapped endpoints and a fresh id, and every edge that crossed the
/// original boundary is rewritten to target/originate from the right inner node's inner port.
///
/// If the subnetwork has IsReferenced == true, the inline operation doubles as a fork;
/// this is reported through Result.ForkedFromModule.
///
/// This inliner reads inner node ids directly from the InlineGraph, so any id scheme works.
/// </summary>
public static class SubnetworkInliner
{
    /// <summary>
    /// IdRemap maps every inner node id to its id in the parent, including identity entries for ids
    /// that were kept verbatim.
    /// </summary>
    public sealed class Result
    {
        public required GraphDefinition NewGraph { get; init; }
        public IReadOnlyList<string> InlinedNodeIds { get; init; } = Array.Empty<string>();
        public IReadOnlyDictionary<string, string> IdRemap { get; init; } = new Dictionary<string, string>();
        public required int RewiredEdgeCount { get; init; }
        public required bool ForkedFromModule { get; init; }
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Inline the subnetwork identified by <paramref name="subnetworkId"/>. Inner ids that are
    /// free in the parent are kept; colliding ones get <paramref name="idPrefix"/> prepended,
    /// which defaults to the subnet's own node id with a trailing underscore. If the prefixed id
    /// still collides, a numeric suffix starting at 2 is appended.
    /// </summary>
    public static Result Inline(GraphDefinition graph, string subnetworkId, string? idPrefix = null)
    {
        // Works on a JSON round-trip copy, so every edit below lands in newGraph and the caller's
        // graph is left as it was.
        var newGraph = GraphDefinition.FromJson(graph.ToJson());
        var subnet = newGraph.Nodes.FirstOrDefault(n => n.Id == subnetworkId)
                     ?? throw new ArgumentException($"Node '{subnetworkId}' not found in graph.");
        if (!subnet.IsSubnetwork || subnet.Subnetwork is null)
            throw new ArgumentException($"Node '{subnetworkId}' is not a subnetwork.");

        var body = subnet.Subnetwork;
        if (body.InlineGraph is null)
            throw new ArgumentException(
                $"Subnetwork '{subnetworkId}' has no resolved InlineGraph — cannot inline an unresolved module reference.");

        var prefix = idPrefix ?? subnetworkId + "_";
        var warnings = new List<string>();
        // The subnet's own id is still in this set, so an inner node sharing it is renamed even
        // though the subnet node is removed at the end. This also means no cloned node or inner
        // edge can point at subnetworkId.
        var usedNames = new HashSet<string>(
            newGraph.Nodes.Select(n => n.Id),
            StringComparer.Ordinal);

        var idRemap = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var inner in body.InlineGraph.Nodes)
        {
            if (!usedNames.Contains(inner.Id))
            {
                idRemap[inner.Id] = inner.Id;
                usedNames.Add(inner.Id);
                continue;
            }
            var prefixed = prefix + inner.Id;
            if (!usedNames.Contains(prefixed))
            {
                idRemap[inner.Id] = prefixed;
                usedNames.Add(prefixed);
                continue;
            }
            // Both the bare and the prefixed id are taken. For example, inner "a" with "a" and
            // "sub_a" already present becomes "sub_a_2", or "sub_a_3" if that is taken too.
            var i = 2;
            while (usedNames.Contains($"{prefixed}_{i}")) i++;
            prefixed = $"{prefixed}_{i}";
            idRemap[inner.Id] = prefixed;
            usedNames.Add(prefixed);
            warnings.Add($"Inner node '{inner.Id}' collided; renamed to '{prefixed}'.");
        }

        var inlinedIds = new List<string>(body.InlineGraph.Nodes.Count);
        foreach (var src in body.InlineGraph.Nodes)
        {
            var newId = idRemap[src.Id];
            var clone = new NodeInstanceDef(
                id: newId,
                typeId: src.TypeId,
                displayName: src.DisplayName);

            clone.SetPosition(src.Position.X, src.Position.Y);
            foreach (var (k, v) in src.Parameters)
            {
                clone.Parameters[k] = v;
            }
            clone.Preview = src.Preview;
            clone.Enabled = src.Enabled;
            // Preserve nested subnetwork bodies intact.
            clone.Subnetwork = src.Subnetwork;

            newGraph.Nodes.Add(clone);
            inlinedIds.Add(newId);
        }

        // Every inner edge endpoint must name a node of InlineGraph, or the idRemap lookup throws.
        // Inner edges get fresh ids because their old ids are never checked against the parent's
        // edges.
        foreach (var e in body.InlineGraph.Edges)
        {
            newGraph.Edges.Add(new EdgeDef(
                id: Guid.NewGuid().ToString(),
                fromNode: idRemap[e.From.NodeId],
                fromPort: e.From.Port,
                toNode: idRemap[e.To.NodeId],
                toPort: e.To.Port));
        }

        // Rewire edges that targeted the subnet's exposure ports. Map each to the
        // matching inner (cloned) node + port so the graph stays wired end-to-end.
        var exposedIn = body.ExposedInputs.ToDictionary(p => p.OuterName, p => p, StringComparer.Ordinal);
        // Exposures are keyed by outer port name with ordinal comparison, and a duplicate
        // OuterName makes ToDictionary throw.
        var exposedOut = body.ExposedOutputs.ToDictionary(p => p.OuterName, p => p, StringComparer.Ordinal);

        var rewired = 0;
        var outgoing = new List<EdgeDef>();
        // Iterates a snapshot because edges are removed inside the loop. The inner edges added
        // above are in it but are skipped, since none touches subnetworkId.
        foreach (var e in newGraph.Edges.ToList())
        {
            var fromIsSubnet = e.From.NodeId == subnetworkId;
            var toIsSubnet = e.To.NodeId == subnetworkId;
            if (!fromIsSubnet && !toIsSubnet) continue;

            // When an edge both starts and ends on the subnet, the output exposure is tried first.
            if (fromIsSubnet && exposedOut.TryGetValue(e.From.Port, out var outExp))
            {
                newGraph.Edges.Remove(e);
                // The boundary edge keeps its original id, unlike the inner edges, which get fresh
                // ones.
                outgoing.Add(new EdgeDef(
                    id: e.Id,
                    fromNode: idRemap[outExp.InnerNodeId],
                    fromPort: outExp.InnerPort,
                    toNode: e.To.NodeId,
                    toPort: e.To.Port));
                rewired++;
            }
            else if (toIsSubnet && exposedIn.TryGetValue(e.To.Port, out var inExp))
            {
                newGraph.Edges.Remove(e);
                outgoing.Add(new EdgeDef(
                    id: e.Id,
                    fromNode: e.From.NodeId,
                    fromPort: e.From.Port,
                    toNode: idRemap[inExp.InnerNodeId],
                    toPort: inExp.InnerPort));
                rewired++;
            }
            else
            {
                // Edge touches the subnet but no matching exposure — surface as warning and drop.
                newGraph.Edges.Remove(e);
                warnings.Add($"Dropped edge {e.Id} — port '{(fromIsSubnet ? e.From.Port : e.To.Port)}' " +
                    $"has no matching exposure on the subnet.");
            }
        }

        // Rewired edges are appended after all removals, so they follow the inner edges in the
        // list.
        foreach (var e in outgoing) newGraph.Edges.Add(e);

        // Remove the subnet node itself.
        newGraph.Nodes.RemoveAll(n => n.Id == subnetworkId);

        // RewiredEdgeCount counts only rewritten boundary edges; dropped edges appear only in
        // Warnings.
        return new Result
        {
            NewGraph = newGraph,
            InlinedNodeIds = inlinedIds,
            IdRemap = idRemap,
            RewiredEdgeCount = rewired,
            ForkedFromModule = body.IsReferenced,
            Warnings = warnings,
        };
    }
}
