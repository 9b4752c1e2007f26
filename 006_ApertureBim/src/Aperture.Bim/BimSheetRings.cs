using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Aperture.Bim;

public static class BimSheetRings
{
    /// <summary>
    /// Drops vertices closer than <paramref name="minEdge"/> to the previous kept one and returns a
    /// closed ring, or null when fewer than three vertices survive.
    /// </summary>
    public static Polyline? DropShortEdges(Polyline ring, double minEdge)
    {
        if (ring is null) return null;
        int count = ring.Count;
        if (count > 1 && ring[0] == ring[count - 1]) count--;

        var kept = new List<Point3d>(count + 1);
        for (int i = 0; i < count; i++)
        {
            Point3d p = ring[i];
            if (kept.Count == 0 || Dist(kept[kept.Count - 1], p) >= minEdge)
                kept.Add(p);
        }
        // The closing edge back to the first vertex is checked too. Trailing vertices that sit too
        // close to the start are dropped.
        while (kept.Count > 1 && Dist(kept[kept.Count - 1], kept[0]) < minEdge)
            kept.RemoveAt(kept.Count - 1);

        // Fewer than three distinct vertices cannot bound an area.
        if (kept.Count < 3) return null;
        kept.Add(kept[0]);
        return new Polyline(kept);
    }

    /// <summary>
    /// Distance is measured in 3D, so a Z difference alone keeps a vertex.
    /// </summary>
    private static double Dist(Point3d a, Point3d b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        double dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}
