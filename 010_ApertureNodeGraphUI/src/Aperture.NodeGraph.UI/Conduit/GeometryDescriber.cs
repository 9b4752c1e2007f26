/*
 * Turns an arbitrary runtime value into nested anonymous objects tagged with a "kind" string,
 * ready for JSON serialization. Describe dispatches on type: primitives and strings pass through
 * with doubles and floats rounded to six decimals, Rhino geometry goes to per-type helpers that
 * report counts, flags and bounding boxes, lists recurse back into Describe, and anything else
 * falls back to its type name and string form. The computeVolume flag and itemLimit are passed
 * unchanged into list recursion, so nested lists are capped per level and every Brep at any depth
 * obeys the same mass-properties setting.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Conduit;

/// <summary>
/// Server-side geometry-tree introspection ported from ltgraph/geometryIntrospection.ts.
/// Keeps the UI Eto thread responsive — readable endpoints can ask for this payload to be built
/// off the UI thread instead of paying bounds + mass-props computation inside MarshalValue.
///
/// Volume + surface area are summary-tier (single round-trip path) but mass-properties computation
/// remains expensive enough to create real UI churn on every MarshalValue emission for heavy Breps —
/// so this is gated by a flag (defaults on for the MCP path, off-table for the UI marshal).
///
/// Pure port: same kind tags, same rounding (6 decimals), same list item cap.
/// </summary>
public static class GeometryDescriber {
    /// <summary>
    /// A null input yields null rather than a kind object, so a null list element appears as a bare
    /// null in the items array.
    /// </summary>
    public static object? Describe(object? value, bool computeVolume, int itemLimit) {
        if (value is null) return null;
        switch (value) {
            case bool b: return new { kind = "bool", value = b };
            case int i: return new { kind = "int", value = i };
            case long l: return new { kind = "long", value = l };
            case double d: return new { kind = "number", value = System.Math.Round(d, 6) };
            case float f: return new { kind = "number", value = System.Math.Round(f, 6) };
            case string s: return new { kind = "string", length = s.Length, value = s };
            case Point3d p: return DescribePoint(p);
            case Vector3d v: return DescribeVector(v);
            case Plane pl: return DescribePlane(pl);
            case BoundingBox bb: return DescribeBoundingBox(bb);
            case Brep br: return DescribeBrep(br, computeVolume);
            case Curve c: return DescribeCurve(c);
            case Surface su: return DescribeSurface(su);
            case Mesh m: return DescribeMesh(m);
            // Types not matched above, such as Line or Box, skip this case and fall to the
            // default; arrays and List<T> land here once the scalar and geometry cases have been
            // tried.
            case System.Collections.IList list: return DescribeList(list, computeVolume, itemLimit);
            default: return new { kind = value.GetType().Name, value = SafeToString(value) };
        }
    }

    private static object DescribePoint(Point3d p)
        => new { kind = "point", x = Round(p.X), y = Round(p.Y), z = Round(p.Z) };

    private static object DescribeVector(Vector3d v)
        => new { kind = "vector", x = Round(v.X), y = Round(v.Y), z = Round(v.Z), length = Round(v.Length) };

    private static object DescribePlane(Plane pl)
        => new {
            kind = "plane",
            origin = new { x = Round(pl.OriginX), y = Round(pl.OriginY), z = Round(pl.OriginZ) },
            normal = new { x = Round(pl.Normal.X), y = Round(pl.Normal.Y), z = Round(pl.Normal.Z) },
            xAxis = new { x = Round(pl.XAxis.X), y = Round(pl.XAxis.Y), z = Round(pl.XAxis.Z) },
            yAxis = new { x = Round(pl.YAxis.X), y = Round(pl.YAxis.Y), z = Round(pl.YAxis.Z) },
        };

    /// <summary>
    /// Size is Max minus Min per axis, so Min (0,0,0) and Max (2,3.5,1) give size (2,3.5,1).
    /// </summary>
    private static object DescribeBoundingBox(BoundingBox bb) => new {
        kind = "bbox",
        min = new { x = Round(bb.Min.X), y = Round(bb.Min.Y), z = Round(bb.Min.Z) },
        max = new { x = Round(bb.Max.X), y = Round(bb.Max.Y), z = Round(bb.Max.Z) },
        size = new {
            x = Round(bb.Max.X - bb.Min.X),
            y = Round(bb.Max.Y - bb.Min.Y),
            z = Round(bb.Max.Z - bb.Min.Z),
        },
    };

    /// <summary>
    /// The accurate bounding box is computed on every call; only the volume and area integration is
    /// gated by computeVolume.
    /// </summary>
    private static object DescribeBrep(Brep br, bool computeVolume) {
        var bb = br.GetBoundingBox(accurate: true);
        object? volume = null;
        if (computeVolume) {
            try {
                // Either compute call can return null, in which case only its own fields become
                // null, while an exception anywhere leaves the whole volume object null.
                var vmp = VolumeMassProperties.Compute(br);
                var amp = AreaMassProperties.Compute(br);
                volume = new {
                    volume = vmp is not null ? (double?)Round(vmp.Volume) : null,
                    area = amp is not null ? (double?)Round(amp.Area) : null,
                    centroid = vmp is not null ? new { x = Round(vmp.Centroid.X), y = Round(vmp.Centroid.Y), z = Round(vmp.Centroid.Z) } : (object?)null,
                };
            } catch { /* mass-props failure on bad geometry — leave volume null, MCP consumer sees missing field */ }
        }
        // isManifold is null, not false, when reading IsManifold throws.
        return new {
            kind = "brep",
            faceCount = br.Faces.Count,
            edgeCount = br.Edges.Count,
            vertexCount = br.Vertices.Count,
            isSolid = br.IsSolid,
            isManifold = TryIsManifold(br),
            bounds = DescribeBoundingBox(bb),
            volume,
        };
    }

    private static object DescribeCurve(Curve c) {
        double length = 0;
        // If GetLength throws, length stays 0, so a reported 0 can mean failure as well as a
        // degenerate curve.
        try { length = c.GetLength(); } catch { }
        return new {
            kind = "curve",
            isClosed = c.IsClosed,
            isPlanar = c.IsPlanar(),
            degree = c.Degree,
            length = Round(length),
            domain = new { min = Round(c.Domain.T0), max = Round(c.Domain.T1) },
            start = DescribePoint(c.PointAtStart),
            end = DescribePoint(c.PointAtEnd),
            bounds = DescribeBoundingBox(c.GetBoundingBox(accurate: true)),
        };
    }

    private static object DescribeSurface(Surface su) {
        var bb = su.GetBoundingBox(accurate: true);
        // IsClosed(0) tests the U direction and IsClosed(1) the V direction.
        return new {
            kind = "surface",
            surfaceType = su.GetType().Name,
            bounds = DescribeBoundingBox(bb),
            closedU = su.IsClosed(0),
            closedV = su.IsClosed(1),
        };
    }

    private static object DescribeMesh(Mesh m) {
        var bb = m.GetBoundingBox(accurate: true);
        return new {
            kind = "mesh",
            vertexCount = m.Vertices.Count,
            faceCount = m.Faces.Count,
            isClosed = m.IsClosed,
            bounds = DescribeBoundingBox(bb),
        };
    }

    /// <summary>
    /// totalCount is the full list size, while items stops at itemLimit entries; an itemLimit of
    /// zero or less yields an empty items list.
    /// </summary>
    private static object DescribeList(System.Collections.IList list, bool computeVolume, int itemLimit) {
        int total = list.Count;
        var items = new List<object?>();
        int i = 0;
        foreach (var item in list) {
            if (i >= itemLimit) break;
            items.Add(Describe(item, computeVolume, itemLimit));
            i++;
        }
        // itemsTruncated holds the number of items described, not the number dropped: 250 elements
        // with a limit of 100 give totalCount 250 and itemsTruncated 100. elementType comes from
        // the first element only and is null when that element is null or the list is empty.
        return new {
            kind = "list",
            totalCount = total,
            itemsTruncated = i,
            elementType = total > 0 ? list[0]?.GetType().Name : null,
            items,
        };
    }

    /// <summary>
    /// Shared six-decimal rounding, for example 1.23456789 becomes 1.234568.
    /// </summary>
    private static double Round(double d) => System.Math.Round(d, 6);
    private static bool? TryIsManifold(Brep br) { try { return br.IsManifold; } catch { return null; } }
    /// <summary>
    /// A null ToString result becomes an empty string and a throwing ToString becomes a fixed
    /// placeholder, so describing never fails on odd objects.
    /// </summary>
    private static string SafeToString(object value) { try { return value.ToString() ?? ""; } catch { return "<unstringifiable>"; } }
}
