// Stand-in for RhinoCommon (Rhino 8): geometry value types, curves, breps, boxes, annotations. Not the real library.
// Arithmetic is done plainly. Every curve here is a polyline (degree 1, domain 0..segment count). A brep is a
// polyhedron of planar polygon faces (what Box.ToBrep gives), so lengths, areas, volumes and solidity are exact for
// what it holds. No surface kind is held: Surface is abstract and nothing here derives from it. Hatches and
// annotations hold no shape (their bounding box is empty).
namespace Rhino.Geometry;

public partial record struct Point3d(double X, double Y, double Z)
{
    public static Point3d Origin => default;
    public readonly double DistanceTo(Point3d other) => (this - other).Length;
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public static implicit operator Point3d(Point3f p) => new(p.X, p.Y, p.Z);
    public override readonly string ToString() => $"{X},{Y},{Z}";
}

public record struct Point3f(float X, float Y, float Z);

public record struct Vector3f(float X, float Y, float Z);

public partial record struct Vector3d(double X, double Y, double Z)
{
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public readonly double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>Scales to length 1; false (unchanged) when the length is zero or not finite.</summary>
    public bool Unitize()
    {
        var l = Length;
        if (l == 0 || !double.IsFinite(l)) return false;
        this = this * (1 / l);
        return true;
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double VectorAngle(Vector3d a, Vector3d b) =>
        Math.Acos(Math.Clamp(a * b / (a.Length * b.Length), -1, 1));
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator *(Vector3d v, double t) => new(v.X * t, v.Y * t, v.Z * t);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public override readonly string ToString() => $"{X},{Y},{Z}";
}

public record struct Interval(double T0, double T1)
{
    public readonly double Length => T1 - T0;
}

public partial record struct Line(Point3d From, Point3d To)
{
    public readonly double Length => From.DistanceTo(To);
    public readonly BoundingBox BoundingBox => new([From, To]);
}

/// <summary>An open or closed chain of points.</summary>
public partial class Polyline : Rhino.Collections.RhinoList<Point3d>
{
    public Polyline() { }
    public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
}

public partial struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

    /// <summary>The smallest box holding every point; Empty when there are none.</summary>
    public BoundingBox(IEnumerable<Point3d> points)
    {
        this = Empty;
        foreach (var p in points) Union(new BoundingBox(p, p));
    }

    /// <summary>An invalid box of negative width, which holds nothing.</summary>
    public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

    public Point3d Min { get; set; }
    public Point3d Max { get; set; }

    public readonly bool IsValid =>
        Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z &&
        double.IsFinite(Min.X + Min.Y + Min.Z) && double.IsFinite(Max.X + Max.Y + Max.Z);

    public readonly Vector3d Diagonal => Max - Min;

    /// <summary>Grows this box to hold <paramref name="other"/> as well; an invalid box adds nothing.</summary>
    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        if (!IsValid) { this = other; return; }
        Min = new(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
        Max = new(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }

    /// <summary>Moves every side outwards by <paramref name="amount"/>; an invalid box stays as it is.</summary>
    public void Inflate(double amount)
    {
        if (!IsValid) return;
        var d = new Vector3d(amount, amount, amount);
        Min -= d;
        Max += d;
    }
}

public partial struct Plane
{
    /// <summary>A right-handed frame: X along <paramref name="xDirection"/>, Y in the plane of both directions.</summary>
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        var x = xDirection;
        x.Unitize();
        var z = Vector3d.CrossProduct(x, yDirection);
        z.Unitize();
        Origin = origin;
        XAxis = x;
        YAxis = Vector3d.CrossProduct(z, x);
        ZAxis = z;
    }

    public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public readonly Vector3d Normal => ZAxis;
    public readonly double OriginX => Origin.X;
    public readonly double OriginY => Origin.Y;
    public readonly double OriginZ => Origin.Z;

    public readonly Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
}

/// <summary>A 4×4 transformation matrix, M[row][column], acting on column vectors.</summary>
public partial struct Transform
{
    public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

    public static Transform Identity => new() { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

    public static Transform Translation(Vector3d motion)
    {
        var t = Identity;
        t.M03 = motion.X; t.M13 = motion.Y; t.M23 = motion.Z;
        return t;
    }

    public static Point3d operator *(Transform t, Point3d p)
    {
        var w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
        return new((t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03) / w,
                   (t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13) / w,
                   (t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23) / w);
    }
}

public abstract partial class GeometryBase
{
    public virtual bool IsValid => true;
    public virtual BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
}

/// <summary>A curve, held as the polyline through its points.</summary>
public abstract partial class Curve : GeometryBase
{
    private protected readonly Point3d[] Points;

    private protected Curve(IEnumerable<Point3d> points) => Points = points.ToArray();

    public override bool IsValid => Points.Length >= 2 && GetLength() > 0;
    public int Degree => 1;
    public Interval Domain => new(0, Points.Length - 1);
    public Point3d PointAtStart => Points[0];
    public Point3d PointAtEnd => Points[^1];
    public bool IsClosed => Points.Length > 3 && Points[0] == Points[^1];

    public double GetLength()
    {
        double length = 0;
        for (int i = 1; i < Points.Length; i++) length += Points[i].DistanceTo(Points[i - 1]);
        return length;
    }

    public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);

    /// <summary>True when every point lies within <paramref name="tolerance"/> of one plane.</summary>
    public bool IsPlanar(double tolerance)
    {
        var p0 = Points[0];
        var along = Points.MaxBy(p => p.DistanceTo(p0)) - p0;
        var normal = Points.Select(p => Vector3d.CrossProduct(along, p - p0)).MaxBy(v => v.Length);
        if (!normal.Unitize()) return true; // all on one line
        return Points.All(p => Math.Abs((p - p0) * normal) <= tolerance);
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new(Points);
}

public class PolylineCurve : Curve
{
    public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
}

public abstract partial class Surface : GeometryBase
{
    public abstract Brep ToBrep();
    public abstract bool IsClosed(int direction);
}

public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }

/// <summary>A polyhedral brep: planar polygon faces, each a loop of vertex indices anticlockwise seen from outside.</summary>
public partial class Brep : GeometryBase
{
    internal Brep(IReadOnlyList<Point3d> vertices, IEnumerable<int[]> faces)
    {
        Vertices = vertices.Select(p => new BrepVertex(p)).ToList();
        Faces = faces.Select(f => new BrepFace(f) { Brep = this }).ToList();
        Edges = Faces
            .SelectMany((f, fi) => f.Loop.Select((v, i) => (v, w: f.Loop[(i + 1) % f.Loop.Length], fi)))
            .GroupBy(e => (Math.Min(e.v, e.w), Math.Max(e.v, e.w)))
            .Select((g, ei) => new BrepEdge(vertices[g.Key.Item1], vertices[g.Key.Item2], g.Count()) { EdgeIndex = ei, FaceIndices = g.Select(e => e.fi).ToArray() })
            .ToList();
    }

    public IReadOnlyList<BrepVertex> Vertices { get; }
    public IReadOnlyList<BrepFace> Faces { get; }
    public IReadOnlyList<BrepEdge> Edges { get; }

    /// <summary>Closed and manifold: every edge joins exactly two faces.</summary>
    public bool IsSolid => Edges.Count > 0 && Edges.All(e => e.Valence == EdgeAdjacency.Interior);
    public bool IsManifold => Edges.All(e => e.Valence != EdgeAdjacency.NonManifold);

    public override BoundingBox GetBoundingBox(bool accurate) => new(Vertices.Select(v => v.Location));

    /// <summary>Each face as its fan of triangles (first corner, i, i+1).</summary>
    internal IEnumerable<(Point3d A, Point3d B, Point3d C)> Triangles =>
        Faces.SelectMany(f => Enumerable.Range(1, f.Loop.Length - 2).Select(i =>
            (Vertices[f.Loop[0]].Location, Vertices[f.Loop[i]].Location, Vertices[f.Loop[i + 1]].Location)));
}

public sealed class BrepVertex
{
    internal BrepVertex(Point3d location) => Location = location;
    public Point3d Location { get; }
}

public sealed partial class BrepFace
{
    internal BrepFace(int[] loop) => Loop = loop;
    internal int[] Loop { get; }
}

public sealed partial class BrepEdge : Curve
{
    internal BrepEdge(Point3d from, Point3d to, int faceCount) : base([from, to]) =>
        Valence = faceCount switch { 1 => EdgeAdjacency.Naked, 2 => EdgeAdjacency.Interior, _ => EdgeAdjacency.NonManifold };

    public EdgeAdjacency Valence { get; }
}

public sealed class AreaMassProperties
{
    private AreaMassProperties(double area) => Area = area;
    public double Area { get; }

    public static AreaMassProperties? Compute(Brep brep) =>
        new(brep.Triangles.Sum(t => Vector3d.CrossProduct(t.B - t.A, t.C - t.A).Length / 2));
}

public sealed class VolumeMassProperties
{
    private VolumeMassProperties(double volume, Point3d centroid) { Volume = volume; Centroid = centroid; }
    public double Volume { get; }
    public Point3d Centroid { get; }

    /// <summary>Volume and centroid of a solid brep (null for an open one), summed over tetrahedra from the origin.</summary>
    public static VolumeMassProperties? Compute(Brep brep)
    {
        if (!brep.IsSolid) return null;
        double volume = 0;
        var moment = new Vector3d();
        foreach (var (a, b, c) in brep.Triangles)
        {
            Vector3d va = a - Point3d.Origin, vb = b - Point3d.Origin, vc = c - Point3d.Origin;
            var v = va * Vector3d.CrossProduct(vb, vc) / 6;
            volume += v;
            moment += (va + vb + vc) * (v / 4);
        }
        return new(Math.Abs(volume), Point3d.Origin + moment * (1 / volume));
    }
}

public struct Box
{
    public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
    {
        Plane = basePlane; X = xSize; Y = ySize; Z = zSize;
    }

    public Plane Plane { get; set; }
    public Interval X { get; set; }
    public Interval Y { get; set; }
    public Interval Z { get; set; }

    /// <summary>Bottom corners anticlockwise from (X.T0, Y.T0), then the top ones above them.</summary>
    private readonly Point3d[] Corners =>
    [
        Plane.PointAt(X.T0, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T1, Z.T0), Plane.PointAt(X.T0, Y.T1, Z.T0),
        Plane.PointAt(X.T0, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T1, Z.T1), Plane.PointAt(X.T0, Y.T1, Z.T1),
    ];

    public readonly BoundingBox BoundingBox => new(Corners);

    public readonly Brep ToBrep() =>
        new(Corners, [[0, 3, 2, 1], [4, 5, 6, 7], [0, 1, 5, 4], [1, 2, 6, 5], [2, 3, 7, 6], [3, 0, 4, 7]]);
}

public class TextDot : GeometryBase
{
    public TextDot(string text, Point3d location) { Text = text; Point = location; }
    public string Text { get; set; }
    public Point3d Point { get; set; }
    public override BoundingBox GetBoundingBox(bool accurate) => new(Point, Point);
}

public class Hatch : GeometryBase { }

public abstract class AnnotationBase : GeometryBase { }

public class TextEntity : AnnotationBase { }

public class Leader : AnnotationBase { }

public abstract class Dimension : AnnotationBase { }
