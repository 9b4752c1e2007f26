using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// The Layers tab's top-to-bottom draw order: root layers first, with every
/// parent's children directly underneath it, recursively.
///
/// Rhino's <c>doc.Layers</c> enumeration is neither of those: it is the flat
/// creation index (<c>ModelComponent.Index</c>), and a child layer created
/// after its parent gets a HIGHER index even though it sorts above it in the
/// Layers panel. Any consumer that needs panel order must therefore resolve
/// it explicitly instead of trusting enumeration order.
/// </summary>
internal static class SsLayerOrder
{
    /// <summary>
    /// Non-deleted layers in panel order: roots first; after a layer its
    /// children (Depth += 1, in their own panel order, recursively);
    /// same-level tie → SortIndex asc/Index asc. A layer whose parent is
    /// missing or deleted is treated as a root.
    /// </summary>
    public static List<Entry> InPanelOrder(RhinoDoc doc)
    {
        var all = new List<Layer>();
        var ids = new HashSet<Guid>();
        foreach (var layer in doc.Layers)
        {
            if (layer.IsDeleted)
            {
                continue;
            }
            all.Add(layer);
            ids.Add(layer.Id);
        }

        var children = new Dictionary<Guid, List<Layer>>();
        var roots = new List<Layer>();
        foreach (var layer in all)
        {
            var parent = layer.ParentLayerId;
            // A parent that is deleted or absent from the document leaves no id in the set, so its
            // children become roots and are never dropped from the result.
            if (parent == Guid.Empty || !ids.Contains(parent))
            {
                roots.Add(layer);
            }
            else
            {
                if (!children.TryGetValue(parent, out var list))
                {
                    // A child list is created only for a parent that has children. Walk treats a
                    // missing key as a leaf.
                    children[parent] = list = new List<Layer>();
                }
                list.Add(layer);
            }
        }

        // Every sibling group is sorted before the walk, so the depth-first walk emits each group
        // in panel order.
        roots.Sort(ComparePanel);
        foreach (var list in children.Values)
        {
            list.Sort(ComparePanel);
        }

        var result = new List<Entry>(all.Count);
        void Walk(Layer layer, int depth)
        {
            // A parent is added before its children, giving the top-to-bottom panel order.
            result.Add(new Entry(layer, depth));
            if (!children.TryGetValue(layer.Id, out var kids))
            {
                return;
            }
            foreach (var child in kids)
            {
                Walk(child, depth + 1);
            }
        }
        foreach (var root in roots)
        {
            Walk(root, 0);
        }
        return result;
    }

    private static int ComparePanel(Layer a, Layer b)
    {
        var bySort = a.SortIndex.CompareTo(b.SortIndex);
        // Index breaks SortIndex ties, so layers with equal SortIndex still come out in a fixed
        // order.
        return bySort != 0 ? bySort : a.Index.CompareTo(b.Index);
    }

    /// <summary>One row of the panel-order walk: the layer plus its 0-based nesting depth.</summary>
    internal readonly record struct Entry(Layer Layer, int Depth);
}
