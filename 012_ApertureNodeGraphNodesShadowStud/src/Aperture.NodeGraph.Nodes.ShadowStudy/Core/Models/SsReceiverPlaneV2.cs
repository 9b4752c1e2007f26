using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>A receiver plane's tier by the tilt of its normal (the orientation classes of the solve).</summary>
public enum SsShadowTier { Horizontal, Vertical, Angled }

/// <summary>
/// One receiver plane of the V2 solve: its frame, the receiver faces clustered onto it and, once built, its
/// regions as closed loops in the frame's (u, v) coordinates (z = 0) with their boxes.
/// </summary>
public sealed record SsReceiverPlaneV2(Plane Frame, List<int> FaceIndices)
{
    /// <summary>The union of the plane's receiving faces.</summary>
    public IReadOnlyList<Polyline>? Region2D { get; init; }

    /// <summary>The part of <see cref="Region2D"/> the sun can reach; null until computed.</summary>
    public IReadOnlyList<Polyline>? Region2DSunVisible { get; init; }

    /// <summary>The union of every face of the plane, hidden receivers included, when it differs from the region.</summary>
    public IReadOnlyList<Polyline>? Region2DOccluding { get; init; }

    /// <summary>The (u, v) box of <see cref="Region2D"/>.</summary>
    public BoundingBox? Region2DBbox { get; init; }

    /// <summary>The world box of <see cref="Region2D"/>.</summary>
    public BoundingBox? WorldBbox { get; init; }

    /// <summary>The world box of <see cref="Region2DOccluding"/>.</summary>
    public BoundingBox? OccludingWorldBbox { get; init; }

    public SsShadowTier Tier => Utilities.OrientationClassifier.Classify(Frame.ZAxis) switch
    {
        "horizontal" => SsShadowTier.Horizontal,
        "vertical" => SsShadowTier.Vertical,
        _ => SsShadowTier.Angled,
    };

    public SsReceiverPlaneV2 WithRegion(IReadOnlyList<Polyline> region, BoundingBox uvBox, BoundingBox worldBox) =>
        this with
        {
            Region2D = region,
            Region2DBbox = uvBox.IsValid ? uvBox : null,
            WorldBbox = worldBox.IsValid ? worldBox : null,
        };

    public SsReceiverPlaneV2 WithSunVisible(IReadOnlyList<Polyline> region) => this with { Region2DSunVisible = region };

    public SsReceiverPlaneV2 WithOccluding(IReadOnlyList<Polyline> region, BoundingBox? worldBox) =>
        this with { Region2DOccluding = region, OccludingWorldBbox = worldBox };
}
