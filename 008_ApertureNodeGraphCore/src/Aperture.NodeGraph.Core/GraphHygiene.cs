using Aperture.Core;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core;

/// <summary>
/// Keeps a working copy of a graph loadable and self-consistent.
///
/// The passes are idempotent and cheap on a current graph, so they are safe to run on every load.
/// Lives in Core rather than a host so the rule is unit-testable and cannot drift between hosts.
/// </summary>
public static class GraphHygiene
{
    /// <summary>
    /// Removes edges whose endpoint names a node that is not in the graph.
    /// Returns the count removed.
    /// </summary>
    public static int PruneOrphanEdges(GraphDefinition graph)
    {
        HashSet<string> nodeIds = new(graph.Nodes.Select(n => n.Id), StringComparer.Ordinal);
        return graph.Edges.RemoveAll(e =>
            !nodeIds.Contains(e.From.NodeId) || !nodeIds.Contains(e.To.NodeId));
    }

    /// <summary>
    /// Removes top-level nodes of <see cref="RetiredNodeTypes"/> and every edge on them, logging a line
    /// per retired type that was actually found. Returns the count of nodes removed.
    ///
    /// Top level only by design: a retired type inside a subnetwork's inline graph belongs to that
    /// subnetwork's own definition and is not ours to edit here.
    /// </summary>
    public static int PruneRetiredNodes(GraphDefinition graph, string? context = null)
    {
        int before = graph.Nodes.Count;
        IReadOnlyList<string> retired = RetiredNodeTypes.Prune(graph);
        int removed = before - graph.Nodes.Count;
        if (removed == 0)
            return 0;

        string where = string.IsNullOrEmpty(context) ? "" : $" in '{context}'";
        foreach (string typeId in retired)
            DiagLog.Info($"[Graph] Dropped {removed} node(s){where} of retired type '{typeId}'. {RetiredNodeTypes.ReasonFor(typeId)}");
        return removed;
    }

    /// <summary>
    /// Drops the <see cref="ProductStrippedNodes.ForThisBuild"/> nodes of this flavor, logging once when any
    /// were removed. Top level only, like <see cref="PruneRetiredNodes"/>.
    /// </summary>
    public static int PruneProductStripped(GraphDefinition graph, string? context = null)
    {
        int removed = ProductStrippedNodes.Prune(graph, ProductStrippedNodes.ForThisBuild);
        if (removed > 0)
            DiagLog.Info($"[Graph] Stripped {removed} node(s){(string.IsNullOrEmpty(context) ? "" : $" from '{context}'")} "
                         + "that this flavor does not ship (the Revit sheet half of the BIM section).");
        return removed;
    }
}
