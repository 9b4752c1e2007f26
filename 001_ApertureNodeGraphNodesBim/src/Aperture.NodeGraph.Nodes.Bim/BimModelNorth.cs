using System;
using Rhino;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.Bim;

/// <summary>
/// Converts between the host's true-north angle and the direction vector that
/// Rhino's earth anchor carries as model north, and words a disagreement
/// between the two.
/// </summary>
internal static class BimModelNorth
{
    /// <summary>
    /// At or below this difference the host's north and the document's are
    /// treated as agreeing.
    /// </summary>
    public const double ToleranceDegrees = 0.05;

    /// <summary>
    /// The model-plane north for an angle in degrees from model +Y; positive
    /// angles turn toward -X. <see cref="FromDocument"/> is its inverse.
    /// </summary>
    public static Vector3d ToVector(double degrees)
    {
        // Unit length for any angle: 0° gives (0, 1, 0) and 90° gives (-1, 0, 0), so positive
        // angles turn west of model +Y.
        double radians = degrees * Math.PI / 180.0;
        return new Vector3d(-Math.Sin(radians), Math.Cos(radians), 0.0);
    }

    /// <summary>
    /// The document's east, sharing north's length. Rhino's anchor carries east
    /// explicitly, so it is set alongside north to keep the pair consistent.
    /// </summary>
    public static Vector3d EastFor(Vector3d north) => new(north.Y, -north.X, 0.0);

    /// <summary>
    /// The document's north as an angle from model +Y, or null when there is no
    /// document, no valid north, or the anchor cannot be read.
    /// </summary>
    public static double? FromDocument(RhinoDoc doc)
    {
        if (doc == null) return null;
        try
        {
            // A missing anchor reads as null here, and any exception while reading it falls to the
            // catch, which also yields null.
            var north = doc.EarthAnchorPoint?.ModelNorth;
            if (north == null || !north.Value.IsValid) return null;
            // A vector with no horizontal component is treated as unknown, not as
            // a bearing: atan2(0, 0) = 0 would read as a confident, wrong "north".
            double rx = north.Value.X, ry = north.Value.Y;
            if (rx * rx + ry * ry <= 0.0) return null;
            // -0.0 is folded to 0.0 so the two zeros do not format apart.
            double deg = Math.Atan2(-rx, ry) * 180.0 / Math.PI;
            return deg == 0.0 ? 0.0 : deg;
        }
        catch { return null; }
    }

    /// <summary>
    /// The visible statement a mismatch produces, worded by the case. Null when
    /// there is nothing to say (they agree).
    /// </summary>
    public static string? Disagreement(double hostDegrees, double? documentDegrees)
    {
        if (documentDegrees == null)
            return $"The host reports {hostDegrees:0.##}° true north, and this document " +
                   $"carries none. Shadows will use world +Y. Ingest the model to apply it.";
        // The difference is normalised before the test, and the tolerance is inclusive: host
        // 359.97° against document 0° gives -0.03°, which agrees.
        if (Math.Abs(Normalise(hostDegrees - documentDegrees.Value)) <= ToleranceDegrees) return null;
        return $"North disagrees: the host reports {hostDegrees:0.##}°, this document " +
               $"carries {documentDegrees.Value:0.##}°. Shadows follow the DOCUMENT. " +
               $"Re-ingest to adopt the host's north.";
    }

    // Into (-180, 180], so "359.95° vs 0°" is 0.05° and not 359.9°.
    private static double Normalise(double degrees)
    {
        // C#'s % keeps the dividend's sign, so d lies in (-360, 360). For example, -540 gives
        // -180, which the last step turns into 180.
        double d = degrees % 360.0;
        if (d > 180.0) d -= 360.0;
        // -180 maps to 180, so the boundary has a single value.
        if (d <= -180.0) d += 360.0;
        return d;
    }
}
