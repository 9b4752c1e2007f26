using System.Linq;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core;

/// <summary>
/// Node types that no longer exist in this codebase, and the graph-load pass that reaps them.
///
/// "The type is gone" is a different fact than "the type's fields changed": a save schema bump migrates a
/// surviving graph up, which is the wrong operation for a node that has been deleted outright. A user's
/// working copy saved before the deletion can still hold such nodes; pruning removes them on load.
/// </summary>
public static class RetiredNodeTypes
{
    /// <summary>
    /// Type id → why it is gone. The reason is logged once per pruned type so a support log explains the
    /// drop instead of showing it happening silently.
    /// </summary>
    private static readonly Dictionary<string, string> _retired =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["shadow.model.layer"] =
                "Retired 2026-08-07 with FormRepeatableNode. Layers stopped being one node each and became rows in the layer section (LayerRecord), which mirrors the Rhino layer table instead of storing a node per layer.",
        };

    public static bool IsRetired(string? typeId) => typeId != null && _retired.ContainsKey(typeId);

    /// <summary>The reason recorded for a retired type, or <c>null</c> if it is not one.</summary>
    public static string? ReasonFor(string typeId) => _retired.TryGetValue(typeId, out string? reason) ? reason : null;

    /// <summary>
    /// Removes every top-level node whose declared type is retired, together with every edge that touches
    /// it, and returns the distinct type ids that were dropped (empty when the graph was already clean).
    /// </summary>
    /// <remarks>
    /// Top level only, consistent with <see cref="GraphHygiene.PruneOrphanEdges"/>: a retired type nested
    /// inside a subnetwork's inline graph belongs to that subnetwork's own definition.
    /// </remarks>
    public static IReadOnlyList<string> Prune(GraphDefinition? graph)
    {
        if (graph == null) return Array.Empty<string>();

        List<NodeInstanceDef> doomed = graph.Nodes.Where(n => IsRetired(n.TypeId)).ToList();
        if (doomed.Count == 0) return Array.Empty<string>();

        HashSet<string> doomedIds = new(doomed.Select(n => n.Id), StringComparer.Ordinal);
        graph.Nodes.RemoveAll(n => doomedIds.Contains(n.Id));
        graph.Edges.RemoveAll(e => doomedIds.Contains(e.From.NodeId) || doomedIds.Contains(e.To.NodeId));

        return doomed.Select(n => n.TypeId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
