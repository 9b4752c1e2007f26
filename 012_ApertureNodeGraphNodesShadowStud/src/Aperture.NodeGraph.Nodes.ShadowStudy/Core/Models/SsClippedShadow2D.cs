using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// The 2D projection of one plane's clipped shadow: the plane index and the shadow's rings as
/// lists of 2D points.
/// </summary>
public sealed class SsClippedShadow2D
{
    public SsClippedShadow2D(int planeIndex, IReadOnlyList<IReadOnlyList<Point2d>> rings)
    {
        PlaneIndex = planeIndex;
        Rings = rings;
    }

    public int PlaneIndex { get; }

    /// <summary>Each ring's vertices in 2D.</summary>
    public IReadOnlyList<IReadOnlyList<Point2d>> Rings { get; }
}
