using System;
using System.Collections.Generic;
using System.Linq;

namespace Aperture.Bim;

/// <summary>
/// The layer model as a pure value: what would become a Rhino layer, without a Rhino doc.
///
/// The decision of which layers a scene burns is split from the step that turns it into
/// Rhino objects, so the count arithmetic can be checked on its own.
/// </summary>
public sealed record BimScenePlan(
    IReadOnlyList<BimLayerPlan> Layers,
    BimSiteInfo Site,
    BimStamp Stamp,
    IReadOnlyList<string> Warnings)
{
    public static BimScenePlan Empty(string reason) =>
        new(Array.Empty<BimLayerPlan>(), null, BimStamp.None, new[] { reason });

    public int ObjectCount => Layers.Sum(l => l.Count);
    public bool IsEmpty => ObjectCount == 0;

    /// <summary>A one-line description of the plan, e.g. "1438 objects on 17 layers."</summary>
    public string Summary => IsEmpty
        ? "Nothing to bring in."
        : $"{ObjectCount} object{(ObjectCount == 1 ? "" : "s")} on {Layers.Count} layer{(Layers.Count == 1 ? "" : "s")}.";
}

/// <summary>One Rhino layer's share of a burn, as counts: boxes, meshes, polylines.</summary>
public sealed record BimLayerPlan(string Name, string SourceKey, int Boxes, int Meshes, int Polylines)
{
    public int Count => Boxes + Meshes + Polylines;
    public bool IsEmpty => Count == 0;
}
