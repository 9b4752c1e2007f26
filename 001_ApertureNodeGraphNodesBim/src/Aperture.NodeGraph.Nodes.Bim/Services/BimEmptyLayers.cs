using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.Bim;
using Aperture.NodeGraph.Core.Models;
using Rhino;

namespace Aperture.NodeGraph.Nodes.Bim;

/// <summary>
/// Removes the layers that stop being anything.
/// </summary>
/// <remarks>
/// A layer named by the previous attribution but not created by this cast is
/// deleted, but only while it holds no objects and no child layers.
/// </remarks>
internal static class BimEmptyLayers
{
    /// <summary>
    /// Deletes the old attribution layers that were just resolved away. Returns
    /// what it deleted, for the report.
    /// </summary>
    public static IReadOnlyList<string> Prune(
        RhinoDoc doc, BimAttribution previous, IReadOnlyCollection<string> created)
    {
        var removed = new List<string>();
        if (doc is null || previous is null || previous.Roles.Count == 0)
            return removed;

        foreach (var path in Candidates(previous, created))
        {
            try { if (Remove(doc, path)) removed.Add(path); }
            catch { /* a locked layer is noise, not a failure */ }
        }
        return removed;
    }

    /// <summary>
    /// What this cast leaves behind, by name — kept apart from the document
    /// walk below so the ordering can be checked without one.
    /// </summary>
    /// <remarks>
    /// The wildcard key "*" is never a layer and is always skipped.
    /// </remarks>
    internal static IReadOnlyList<string> Candidates(
        BimAttribution previous, IReadOnlyCollection<string> created)
    {
        // Normalised, because the attribution map is keyed exactly as the
        // source named the layer.
        var @new = new HashSet<string>(created.Select(BimLayerTable.Normalise), StringComparer.OrdinalIgnoreCase);
        var stale = previous.Roles.Keys
            .Where(path => !string.Equals(path, "*", StringComparison.Ordinal))
            .Where(path => !@new.Contains(BimLayerTable.Normalise(path)));
        // Deepest first, so a parent is reached only after its children.
        return stale.OrderByDescending(path => BimLayerTable.Split(path).Count).ToList();
    }

    private static bool Remove(RhinoDoc doc, string path)
    {
        var index = doc.Layers.FindByFullPath(path, RhinoMath.UnsetIntIndex);
        if (index == RhinoMath.UnsetIntIndex) return false;
        var layer = doc.Layers[index];
        if (layer is null || layer.IsDeleted) return false;

        if (doc.Objects.FindByLayer(layer) is { Length: > 0 })
            return false;

        if (layer.GetChildren() is { Length: > 0 })
            return false;

        return doc.Layers.Delete(index, quiet: true);
    }
}
