using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Resolves the model's north from the document's earth anchor point, falling back to world Y,
/// and turns a sun azimuth and altitude into a shadow ray relative to that north.
/// </summary>
public static class SsModelNorth
{
    public const string SourceAnchor = "earth-anchor";
    public const string SourceWorldY = "world-y";

    private static bool TryUnit(Vector3d v, out Vector3d unit)
    {
        // The squared length is checked before the root, so zero, NaN and infinite vectors are
        // rejected instead of divided.
        double la = v.X * v.X + v.Y * v.Y + v.Z * v.Z;
        if (la <= 0.0 || double.IsNaN(la) || double.IsInfinity(la)) { unit = Vector3d.Zero; return false; }
        double l = Math.Sqrt(la);
        unit = new Vector3d(v.X / l, v.Y / l, v.Z / l);
        return true;
    }

    /// <summary>The full 3-D model north, unit length. <c>source</c> reports what supplied it, so a
    /// reading against a fake fallback can never pass for a reading against a real north.</summary>
    public static Vector3d Direction(RhinoDoc doc, out string source)
    {
        // Labelled as the fallback up front, so a missing document, an unset location, an invalid
        // north or a caught exception all report world-y.
        source = SourceWorldY;
        var fallback = Vector3d.YAxis;
        if (doc == null) return fallback;
        try
        {
            var ep = doc.EarthAnchorPoint;
            if (ep != null && ep.ModelLocationIsSet())
            {
                var mn = ep.ModelNorth;
                if (mn.IsValid && TryUnit(mn, out var u))
                {
                    fallback = u;
                    source = SourceAnchor;
                }
            }
        }
        catch { }
        return fallback;
    }

    public static Vector3d Direction(RhinoDoc doc) => Direction(doc, out _);

    /// <summary>
    /// The plan component of the model north, a horizontal unit vector, with the same <c>source</c>
    /// the 3-D direction reports.
    /// </summary>
    public static Vector3d PlanarDirection(RhinoDoc doc, out string source)
    {
        var n = Direction(doc, out source);
        if (!TryUnit(new Vector3d(n.X, n.Y, 0d), out var p))
        {
            // A vertical north has no ground direction - fall back in full, label included.
            source = SourceWorldY;
            return Vector3d.YAxis;
        }
        return p;
    }

    public static Vector3d PlanarDirection(RhinoDoc doc) => PlanarDirection(doc, out _);

    /// <summary>
    /// Runs <paramref name="write"/> and afterwards puts the anchor's north and east back if the
    /// write changed the plan north of an anchor whose north was not world Y.
    /// </summary>
    public static void Preserve(RhinoDoc doc, Action write)
    {
        // Without a document the write still runs, only without the north check.
        if (doc == null) { write(); return; }
        Vector3d north, east;
        try
        {
            var ep = doc.EarthAnchorPoint;
            north = ep.ModelNorth;
            east = ep.ModelEast;
        }
        catch
        {
            // If the anchor can't be read, the write still runs exactly once, with nothing to
            // restore against.
            write();
            return;
        }
        write();
        // North and east are captured before the write, because the write may replace them.
        if (!TryUnit(new Vector3d(north.X, north.Y, 0d), out var n)) return;
        // An anchor whose plan north is already +Y is left as the write leaves it.
        if (Math.Abs(n.X) < 1e-9 && n.Y > 0d) return;
        try
        {
            var ep = doc.EarthAnchorPoint;
            if (!TryUnit(new Vector3d(ep.ModelNorth.X, ep.ModelNorth.Y, 0d), out var now)) return;
            // Restores only when the write moved the plan north by 1e-9 or more in X or Y.
            if (Math.Abs(now.X - n.X) < 1e-9 && Math.Abs(now.Y - n.Y) < 1e-9) return;
            // The pre-write north and east are put back as a pair.
            ep.ModelNorth = north;
            ep.ModelEast = east;
            doc.EarthAnchorPoint = ep;
        }
        catch { }
    }

    /// <summary>The world vector for horizontal east, given a plan north. (0,1) -> (1,0).</summary>
    public static Vector3d EastFor(Vector3d planarNorth) => new(planarNorth.Y, -planarNorth.X, 0.0);

    /// <summary>The sun-to-sample ray for a Solar position in model space.</summary>
    public static Vector3d ShadowDirection(double azimuthDeg, double altitudeDeg, Vector3d planarNorth)
    {
        // Azimuth runs from north toward east. For example, az 90 and alt 0 give se=1, sn=0, su=0,
        // so the sun lies due east. With north +Y the ray is (-1,0,0).
        double alt = altitudeDeg * Math.PI / 180.0;
        double az = azimuthDeg * Math.PI / 180.0;
        double se = Math.Sin(az) * Math.Cos(alt);
        double sn = Math.Cos(az) * Math.Cos(alt);
        double su = Math.Sin(alt);
        // A zero plan north falls back to +Y. A non-unit one is normalized first.
        if (!TryUnit(planarNorth, out var n)) n = Vector3d.YAxis;
        var e = EastFor(n);
        var s = new Vector3d(e.X * se + n.X * sn, e.Y * se + n.Y * sn, su);
        // Negated to point from the sun toward the sample. Zero comes back only when the sun
        // vector can't be normalized, for example with NaN angles.
        return TryUnit(new Vector3d(-s.X, -s.Y, -s.Z), out var r) ? r : Vector3d.Zero;
    }
}
