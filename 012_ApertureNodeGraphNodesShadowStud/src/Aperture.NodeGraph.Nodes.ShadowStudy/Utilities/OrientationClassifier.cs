namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino.Geometry;

/// <summary>
/// Faces by orientation — a pure function of the face normal, so the same triangle classifies the same way
/// under any alignment or seam.
/// </summary>
internal static class OrientationClassifier
{
    /// <summary>|cos| at or above this is a horizontal face (within ~15 degrees of the datum plane).</summary>
    public const double HorizontalCos = 0.9659258262890683;    // cos 15 deg

    /// <summary>|cos| at or below this is a vertical face (within ~15 degrees of a wall plane).</summary>
    public const double VerticalCos = 0.25881904510252074;     // cos 75 deg

    public const string Horizontal = "horizontal";
    public const string Vertical = "vertical";
    public const string Angled = "angled";

    /// <summary>
    /// The answer depends only on the angle between the normal and Z, and the length is divided
    /// out. Example: normal (0, 0.5, 0.866) has |cos| 0.866, which lies between the two limits, so
    /// it is Angled.
    /// </summary>
    public static string Classify(Vector3d normal)
    {
        double len = normal.Length;
        // A zero normal has no direction, so it is sent to Angled rather than rejected.
        if (len <= 1e-12) return Angled;    // degenerate normal — keep the area rather than drop it
        double absZ = System.Math.Abs(normal.Z) / len;
        if (absZ >= HorizontalCos) return Horizontal;
        if (absZ <= VerticalCos) return Vertical;
        return Angled;
    }

    /// <summary>Whether a classified face counts under the row's enable mask.</summary>
    public static bool IsEnabled(Vector3d normal, bool includeHorizontal, bool includeVertical, bool includeAngled)
    {
        return Classify(normal) switch
        {
            Horizontal => includeHorizontal,
            Vertical => includeVertical,
            Angled => includeAngled,
            _ => true,
        };
    }
}
