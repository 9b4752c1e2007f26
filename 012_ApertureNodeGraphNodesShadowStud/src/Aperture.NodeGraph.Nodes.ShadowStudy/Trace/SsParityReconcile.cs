using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// <c>--parity-on-failure</c> datum: a spatial fingerprint of one run of parity-failing receiver points.
/// It identifies the failing cluster (<c>kind</c>, <c>count</c>, centroid and bounds) and its keying triple
/// (trace layer, geo layer, plane). It also holds representative samples and adjacent occluder evidence
/// (world point, d_occ, barrier layer), so a later run that reaches these cells can be checked for the
/// same keying / occlusion story.
/// </summary>
public sealed record SsParityCluster(string Kind, int Count, Point3d Centroid, BoundingBox Bounds,
    short TraceLayer, short GeoLayer, short Plane,
    IReadOnlyList<Point3d> Reps, IReadOnlyList<(Point3d Sp, double DOcc, short BarrierLayer)> Occluders);
