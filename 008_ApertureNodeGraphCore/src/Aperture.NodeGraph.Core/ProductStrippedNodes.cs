using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core;

/// <summary>
/// Node types a given product flavor does not ship, and the pass that removes them from a graph.
///
/// <para/>
/// Why a dedicated registry rather than reusing <see cref="RetiredNodeTypes"/>: retirement means "this type
/// was deleted outright and every surviving graph must drop it", whereas the same nodes may legitimately drop
/// on one flavor and load on another, so these lists have to differ by flavor.
/// </summary>
public static class ProductStrippedNodes
{
    /// <summary>
    /// The set for the plugin being built right now.
    ///
    /// <para/>
    /// This is a property rather than a constructor parameter because the Core type registry and
    /// <see cref="GraphHygiene"/> run identically on every host, so a stripped product only changes behaviour
    /// by changing this value.
    /// </summary>
    public static IReadOnlyList<(string NodeId, string TypeId)> ForThisBuild =>
        RevitSheet;

    /// <summary>
    /// The Revit sheet half, by node id and declared type. This whole block has to go together - strip only
    /// the sheet run and the publish it gates stays armed over a sheet nobody is editing.
    /// </summary>
    public static readonly IReadOnlyList<(string NodeId, string TypeId)> RevitSheet = new[]
    {
        ("bim-sheet-view",    "core.form.text"),
        ("bim-sheet-run",     "core.form.button"),
        ("bim-sheet-publish", "bim.sheet.publish"),
        ("bim-sheet-result",  "core.form.output"),
        ("bim-stale",         "bim.sheet.stale"),
        ("bim-mark-revit",    "core.form.boolean"),
        ("bim-sheet-auto",    "core.form.boolean"),
    };

    /// <summary>
    /// Drops every top-level node whose id *and* declared type both match an entry, plus every edge on it.
    /// Returns the number of nodes removed, so a stripped plugin sheds its orphaned wiring in one place
    /// instead of leaving dangling control panels behind.
    /// </summary>
    /// <remarks>
    /// Both keys, not id alone: a user graph may legitimately have reused an id, and "the product removed
    /// this" must never reach across to unrelated user content. Top level only, like
    /// <see cref="RetiredNodeTypes.Prune"/> - a subnetwork's own inline graph is its own definition.
    /// </remarks>
    public static int Prune(GraphDefinition graph, IReadOnlyList<(string NodeId, string TypeId)> entries)
    {
        if (graph == null || entries.Count == 0) return 0;

        HashSet<string> doomed = graph.Nodes
            .Where(n => entries.Any(e => string.Equals(e.NodeId, n.Id, StringComparison.Ordinal)
                                         && string.Equals(e.TypeId, n.TypeId, StringComparison.OrdinalIgnoreCase)))
            .Select(n => n.Id)
            .ToHashSet(StringComparer.Ordinal);
        if (doomed.Count == 0) return 0;

        graph.Nodes.RemoveAll(n => doomed.Contains(n.Id));
        graph.Edges.RemoveAll(e => doomed.Contains(e.From.NodeId) || doomed.Contains(e.To.NodeId));
        return doomed.Count;
    }
}
