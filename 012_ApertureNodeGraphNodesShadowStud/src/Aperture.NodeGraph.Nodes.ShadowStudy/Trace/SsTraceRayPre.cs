namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Per-ray invariants hoisted out of the BVH slab loop.
///
/// A trace runs the slab test on the same ray against many nodes, so the origin and
/// the inverse direction are computed once here rather than at every box test.
/// Float32, for <see cref="SsTraceIntersect.RayAabbF"/>.
/// </summary>
public readonly struct SsTraceRayPre
{
    public readonly float OX, OY, OZ;
    public readonly float IX, IY, IZ;

    public SsTraceRayPre(in SsTraceRay ray)
    {
        // Narrowing to float keeps about 7 significant digits; near 1e6 the step between floats is
        // 0.0625.
        OX = (float)ray.OX; OY = (float)ray.OY; OZ = (float)ray.OZ;
        // Components within ±1e-30 map to +1e30 whatever their sign.
        IX = Inv((float)ray.DX); IY = Inv((float)ray.DY); IZ = Inv((float)ray.DZ);
    }

    /// <summary>
    /// Near-zero components saturate to a huge finite inverse instead of infinity.
    /// </summary>
    private static float Inv(float d) => (d > -1e-30f && d < 1e-30f) ? 1e30f : 1f / d;
}
