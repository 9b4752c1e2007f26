using Rhino.Geometry;

namespace Aperture.Bim;

/// <summary>
/// Sharpens smooth-shaded mesh facets at real edges without fragmenting faces.
/// </summary>
public static class BimMeshShading
{
    private const double SharpEdgeRadians = Math.PI / 6.0; // 30°

    /// <summary>
    /// Unwelds normals at edges above the angle threshold so each face reads flat-shaded.
    /// Falls back to welded-smooth on failure — a shading nicety is never fatal.
    /// </summary>
    public static void Sharpen(Mesh mesh)
    {
        if (mesh == null || mesh.Faces.Count == 0) return;
        try
        {
            // Normals are split only along edges sharper than 30 degrees, so facets read flat
            // while gentler curves stay smooth-shaded.
            mesh.Unweld(SharpEdgeRadians, modifyNormals: true);
        }
        catch
        {
            // Pre-existing welded-smooth output is acceptable on any failure.
        }
    }
}
