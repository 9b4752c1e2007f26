using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Tessellation parameters for caster Brep->Mesh conversion.
///
/// Mode (env var, read per call):
///   Bounded (default) — default parameters with simple planes, grid bound 512, and the minimum
///     tolerance floored at a fraction of the bounding-box diagonal.
///   Default — plain default meshing.
///   Fast — the fast render mesh parameters. `APERTURE_CASTER_MESH=fast`.
/// </summary>
internal static class SsCasterMeshParams
{
    internal const string OverrideVar = "APERTURE_CASTER_MESH";

    private const double ToleranceFraction = 0.0001;
    private const int MaxGridCount = 512;

    /// <summary>
    /// Read on every access, so a changed variable applies to the next call. An unset or
    /// unrecognised value means Bounded.
    /// </summary>
    internal static string Mode =>
        Environment.GetEnvironmentVariable(OverrideVar)?.Trim().ToLowerInvariant() ?? "bounded";

    internal static MeshingParameters For(GeometryBase geometry) => Mode switch
    {
        "default" => MeshingParameters.Default,
        "fast" => MeshingParameters.FastRenderMesh,
        _ => Bounded(geometry),
    };

    private static MeshingParameters Bounded(GeometryBase geometry)
    {
        var p = MeshingParameters.Default;
        p.SimplePlanes = true;
        p.GridMaxCount = MaxGridCount;
        var bbox = geometry.GetBoundingBox(false);
        if (bbox.IsValid)
        {
            double diag = bbox.Diagonal.Length;
            // This only raises the tolerance. A 200-unit diagonal gives a 0.02 floor, and a larger
            // default tolerance is kept. Invalid or zero-size boxes keep the default.
            if (diag > 0) p.MinimumTolerance = Math.Max(p.MinimumTolerance, diag * ToleranceFraction);
        }
        return p;
    }
}
