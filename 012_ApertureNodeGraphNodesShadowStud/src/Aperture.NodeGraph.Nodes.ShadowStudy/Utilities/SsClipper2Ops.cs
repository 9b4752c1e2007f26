using Clipper2Lib;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Thin wrapper over Clipper2Lib for the shadow-study booleans: conversions between Rhino
/// <c>Point2d</c> rings and Clipper2 paths, unions (default and precision 8), intersection,
/// difference, translation, stable ordering, area and even-odd point membership.
/// </summary>
public static class SsClipper2Ops
{
    // Shadow domain is the XY plane, so winding/parity on signed area is authoritative: NonZero
    // keeps holes and overlapping closed outlines unambiguous.
    private const FillRule Fill = FillRule.NonZero;

    // ── IN: Rhino Point2d → PathD (vertices carried verbatim, no snap) ─────────────────────────
    /// <summary>Copies each vertex into a <c>PathD</c> unchanged: no snap, no rounding, no
    /// filtering.</summary>
    public static PathD ToPathD(IReadOnlyList<Rhino.Geometry.Point2d> ring)
    {
        var p = new PathD(ring.Count);
        foreach (var v in ring)
            p.Add(new PointD(v.X, v.Y));
        return p;
    }

    /// <summary>
    /// Produces one path per ring, in input order; empty rings stay as empty paths.
    /// </summary>
    public static PathsD ToPathsD(IEnumerable<IReadOnlyList<Rhino.Geometry.Point2d>> rings)
    {
        var paths = new PathsD();
        foreach (var r in rings) paths.Add(ToPathD(r));
        return paths;
    }

    // ── OUT: PathD → Rhino Point2d (carried through unchanged) ─────────────────────────────────
    public static System.Collections.Generic.List<Rhino.Geometry.Point2d> ToPoint2d(PathD path)
    {
        // There is no rounding on the way out, so ToPathD followed by ToPoint2d returns the same
        // coordinates.
        var pts = new System.Collections.Generic.List<Rhino.Geometry.Point2d>(path.Count);
        foreach (var p in path)
            pts.Add(new Rhino.Geometry.Point2d(p.x, p.y));
        return pts;
    }

    public static System.Collections.Generic.List<System.Collections.Generic.List<Rhino.Geometry.Point2d>> ToPoint2d(PathsD paths)
    {
        var rings = new System.Collections.Generic.List<System.Collections.Generic.List<Rhino.Geometry.Point2d>>(paths.Count);
        foreach (var p in paths)
            rings.Add(ToPoint2d(p));
        return rings;
    }

    // ── UNION ──────────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Default-precision union.
    /// </summary>
    public static PathsD Union(PathsD rings) => Clipper.Union(rings, Fill);

    /// <summary>
    /// Union at precision 8, with no clip paths.
    /// </summary>
    public static PathsD UnionPrecise(PathsD rings) => Clipper.Union(rings, null!, FillRule.NonZero, 8);

    /// <summary>
    /// Deterministic lexicographic (x, y, vertex count) ordering of paths, each path's vertices
    /// taken AS GIVEN. Clipper2 emits its result paths in internal order, so order its output
    /// before indexing it.
    /// </summary>
    public static void SortStable(PathsD paths)
    {
        // Compares the shared vertex prefix, x before y at each vertex, and only then the vertex
        // count. So [(0,0),(5,0)] sorts before [(0,0),(5,0),(5,5)], and any path starting at x 0
        // sorts before one starting at x 1.
        paths.Sort((a, b) =>
        {
            int n = Math.Min(a.Count, b.Count);
            for (int i = 0; i < n; i++)
            {
                var p = a[i];
                int c = p.x.CompareTo(b[i].x);
                if (c != 0) return c;
                p = a[i];
                c = p.y.CompareTo(b[i].y);
                if (c != 0) return c;
            }
            return a.Count.CompareTo(b.Count);
        });
    }

    /// <summary>Default-precision union of two path sets: both sets are copied into one set and
    /// unioned together.</summary>
    public static PathsD Union(PathsD a, PathsD b)
    {
        // Unioning both sets in one call also merges overlaps inside a or inside b, not only
        // between them.
        var rings = new PathsD(a.Count + b.Count);
        foreach (var p in a) rings.Add(p);
        foreach (var p in b) rings.Add(p);
        return Clipper.Union(rings, Fill);
    }

    /// <summary>Boolean intersection at default precision.</summary>
    public static PathsD Intersect(PathsD subject, PathsD clip)
        => Clipper.Intersect(subject, clip, Fill);

    /// <summary>Translates a set of rings by (<paramref name="du"/>, <paramref name="dv"/>).</summary>
    public static PathsD Translate(PathsD paths, double du, double dv)
    {
        // Builds new paths, so the input set is left unchanged.
        var result = new PathsD(paths.Count);
        foreach (var path in paths)
        {
            var translated = new PathD(path.Count);
            foreach (var p in path)
                translated.Add(new PointD(p.x + du, p.y + dv));
            result.Add(translated);
        }
        return result;
    }

    /// <summary>Boolean difference <c>subject − clip</c> at default precision.</summary>
    public static PathsD Difference(PathsD subject, PathsD clip)
        => Clipper.Difference(subject, clip, Fill);

    // ── AREA ──────────────────────────────────────────────────────────────────────────────────
    /// <summary>Sum of the signed areas of every path in the set.</summary>
    public static double TotalArea(PathsD paths)
    {
        // Areas are signed per path, so a hole wound opposite its outer ring subtracts. A 10×10
        // square with a 2×2 hole totals 96 in magnitude, and an empty set gives 0.
        double sum = 0.0;
        foreach (var p in paths) sum += Clipper.Area(p);
        return sum;
    }

    /// <summary>
    /// Reports whether <paramref name="rings"/> contains the point by the even-odd rule: a point is
    /// inside when it lies within an ODD number of rings. A point on any ring's boundary counts as
    /// inside.
    /// </summary>
    public static bool ContainsEvenOdd(PathsD rings, double u, double v)
    {
        // Even-odd here differs from the NonZero fill the booleans use: where two same-direction
        // rings overlap, NonZero fills the overlap but this reports outside.
        var pt = new PointD(u, v);
        int inside = 0;
        foreach (var ring in rings)
        {
            var r = Clipper.PointInPolygon(pt, ring);
            // A boundary hit returns at once, whatever the other rings say.
            if (r == PointInPolygonResult.IsOn) return true;
            if (r == PointInPolygonResult.IsInside) inside++;
        }
        // A point inside an outer ring and its hole counts 2, so it is outside. A point inside
        // three nested rings counts 3, so it is inside.
        return (inside & 1) == 1;
    }
}
