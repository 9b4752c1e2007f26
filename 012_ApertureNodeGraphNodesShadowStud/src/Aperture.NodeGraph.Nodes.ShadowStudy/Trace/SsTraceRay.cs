namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// A ray with plain doubles, independent of any rendering stack.
/// </summary>
public readonly struct SsTraceRay
{
    /// <summary>
    /// The direction is not normalized; its length sets the unit of t returned by RayTriangle.
    /// </summary>
    public readonly double OX, OY, OZ;
    public readonly double DX, DY, DZ;

    public SsTraceRay(double ox, double oy, double oz,
        double dx, double dy, double dz)
    {
        OX = ox; OY = oy; OZ = oz;
        DX = dx; DY = dy; DZ = dz;
    }
}
