// Stand-in for RhinoCommon (Rhino 8): the vector, box, plane and ray arithmetic the shadow solve uses, the planar
// point, a box tree searched by brute force and the mesh ray hit. Not the real library.
namespace Rhino
{
    /// <summary>A pair of indices.</summary>
    public record struct IndexPair(int I, int J);
}

namespace Rhino.Collections
{
    /// <summary>A list with Rhino's name.</summary>
    public class RhinoList<T> : List<T>
    {
        public RhinoList() { }
        public RhinoList(int capacity) : base(capacity) { }
        public RhinoList(IEnumerable<T> collection) : base(collection) { }
    }
}

namespace Rhino.Geometry
{
    public record struct Point2d(double X, double Y);

    public partial record struct Point3d
    {
        public static Point3d operator *(Point3d p, double t) => new(p.X * t, p.Y * t, p.Z * t);
        public static Point3d operator *(double t, Point3d p) => p * t;
        public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator /(Point3d p, double t) => new(p.X / t, p.Y / t, p.Z / t);
        public static explicit operator Vector3d(Point3d p) => new(p.X, p.Y, p.Z);
    }

    public partial record struct Vector3d
    {
        public readonly bool IsZero => X == 0 && Y == 0 && Z == 0;
        public readonly double SquareLength => X * X + Y * Y + Z * Z;
        public static double Multiply(Vector3d a, Vector3d b) => a * b;
        public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(double t, Vector3d v) => v * t;
        public static Vector3d operator /(Vector3d v, double t) => new(v.X / t, v.Y / t, v.Z / t);
        public static implicit operator Vector3d(Vector3f v) => new(v.X, v.Y, v.Z);
    }

    public partial class Polyline
    {
        public Polyline(int initialCapacity) : base(initialCapacity) { }
        public double Length => GetLengthOf(this);
        public bool IsValid => Count >= 2 && Length > 0;
        public bool IsClosed => Count > 3 && this[0] == this[^1];
        public PolylineCurve ToPolylineCurve() => new(this);
        public BoundingBox BoundingBox => new(this);
        internal static double GetLengthOf(IReadOnlyList<Point3d> points)
        {
            double length = 0;
            for (int i = 1; i < points.Count; i++) length += points[i].DistanceTo(points[i - 1]);
            return length;
        }
    }

    public partial struct BoundingBox
    {
        /// <summary>
        /// Here Unset's corners are NaN, whereas RhinoCommon builds Unset from Point3d.Unset
        /// (RhinoMath.UnsetValue). Either way IsValid is false, but code that compares against the
        /// unset value sees a difference.
        /// </summary>
        public static BoundingBox Unset => new(new Point3d(double.NaN, double.NaN, double.NaN), new Point3d(double.NaN, double.NaN, double.NaN));
        public readonly Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

        public void Union(Point3d point) => Union(new BoundingBox(point, point));

        /// <summary>The 8 corners: the bottom four anticlockwise from Min, then the top four the same way.</summary>
        public readonly Point3d[] GetCorners() =>
        [
            new(Min.X, Min.Y, Min.Z), new(Max.X, Min.Y, Min.Z), new(Max.X, Max.Y, Min.Z), new(Min.X, Max.Y, Min.Z),
            new(Min.X, Min.Y, Max.Z), new(Max.X, Min.Y, Max.Z), new(Max.X, Max.Y, Max.Z), new(Min.X, Max.Y, Max.Z),
        ];

        /// <summary>Moves the sides outwards by the amount on each axis; an invalid box stays as it is.</summary>
        public void Inflate(double xAmount, double yAmount, double zAmount)
        {
            if (!IsValid) return;
            var d = new Vector3d(xAmount, yAmount, zAmount);
            Min -= d;
            Max += d;
        }

        /// <summary>True when the point lies in the box, sides included unless <paramref name="strict"/>.</summary>
        public readonly bool Contains(Point3d p, bool strict = false) => IsValid && (strict
            ? p.X > Min.X && p.X < Max.X && p.Y > Min.Y && p.Y < Max.Y && p.Z > Min.Z && p.Z < Max.Z
            : p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z);

        /// <summary>The common part of two boxes; an invalid box when they do not meet.</summary>
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var box = new BoundingBox(
                new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
                new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
            return box.IsValid ? box : Empty;
        }

        internal readonly bool Overlaps(BoundingBox o) =>
            IsValid && o.IsValid && Min.X <= o.Max.X && o.Min.X <= Max.X && Min.Y <= o.Max.Y && o.Min.Y <= Max.Y &&
            Min.Z <= o.Max.Z && o.Min.Z <= Max.Z;
    }

    public partial struct Plane
    {
        /// <summary>A frame through <paramref name="origin"/> whose Z is <paramref name="normal"/>.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            var z = normal;
            z.Unitize();
            var x = Math.Abs(z.Z) < 0.9 ? Vector3d.CrossProduct(Vector3d.ZAxis, z) : Vector3d.CrossProduct(Vector3d.YAxis, z);
            this = new Plane(origin, x, Vector3d.CrossProduct(z, x));
        }

        public readonly bool IsValid => ZAxis.Length > 0.5 && double.IsFinite(Origin.X + Origin.Y + Origin.Z);

        /// <summary>Signed distance of the point above the plane, along Z.</summary>
        public readonly double DistanceTo(Point3d p) => (p - Origin) * ZAxis;

        public readonly Point3d ClosestPoint(Point3d p) => p - ZAxis * DistanceTo(p);

        public readonly bool ClosestParameter(Point3d p, out double u, out double v)
        {
            u = (p - Origin) * XAxis;
            v = (p - Origin) * YAxis;
            return true;
        }

        public readonly Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

        /// <summary>The least-squares plane of the points: through their mean, normal along the smallest spread.</summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            var pts = points.ToList();
            plane = WorldXY;
            if (pts.Count < 3) return PlaneFitResult.Failure;
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            foreach (var p in pts)
            {
                var d = p - c;
                xx += d.X * d.X; xy += d.X * d.Y; xz += d.X * d.Z; yy += d.Y * d.Y; yz += d.Y * d.Z; zz += d.Z * d.Z;
            }
            // The normal is the covariance's null direction: the largest of the three cross products of its rows.
            var r0 = new Vector3d(xx, xy, xz); var r1 = new Vector3d(xy, yy, yz); var r2 = new Vector3d(xz, yz, zz);
            var n = new[] { Vector3d.CrossProduct(r0, r1), Vector3d.CrossProduct(r0, r2), Vector3d.CrossProduct(r1, r2) }
                .MaxBy(v => v.SquareLength);
            if (!n.Unitize()) return PlaneFitResult.Failure;
            plane = new Plane(c, n);
            return PlaneFitResult.Success;
        }
    }

    public enum PlaneFitResult { Failure = -1, Success = 0, Inconclusive = 1 }

    public partial struct Transform
    {
        public static Transform Scale(Point3d anchor, double factor)
        {
            var t = Identity;
            t.M00 = t.M11 = t.M22 = factor;
            t.M03 = anchor.X * (1 - factor); t.M13 = anchor.Y * (1 - factor); t.M23 = anchor.Z * (1 - factor);
            return t;
        }

        /// <summary>Parallel projection onto the plane along the direction.</summary>
        public static Transform ProjectAlong(Plane plane, Vector3d direction)
        {
            var n = plane.ZAxis;
            double dn = direction * n;
            var t = Identity;
            if (Math.Abs(dn) < 1e-12) return t;
            // p' = p - d (n·(p - o)) / (d·n)
            double[] d = [direction.X, direction.Y, direction.Z], nn = [n.X, n.Y, n.Z];
            double no = n * (plane.Origin - Point3d.Origin);
            var m = new double[3, 4];
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++) m[r, c] = (r == c ? 1 : 0) - d[r] * nn[c] / dn;
                m[r, 3] = d[r] * no / dn;
            }
            t.M00 = m[0, 0]; t.M01 = m[0, 1]; t.M02 = m[0, 2]; t.M03 = m[0, 3];
            t.M10 = m[1, 0]; t.M11 = m[1, 1]; t.M12 = m[1, 2]; t.M13 = m[1, 3];
            t.M20 = m[2, 0]; t.M21 = m[2, 1]; t.M22 = m[2, 2]; t.M23 = m[2, 3];
            return t;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            double[,] x = a.ToArray(), y = b.ToArray(), r = new double[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i, j] += x[i, k] * y[k, j];
            return new Transform
            {
                M00 = r[0, 0], M01 = r[0, 1], M02 = r[0, 2], M03 = r[0, 3], M10 = r[1, 0], M11 = r[1, 1], M12 = r[1, 2], M13 = r[1, 3],
                M20 = r[2, 0], M21 = r[2, 1], M22 = r[2, 2], M23 = r[2, 3], M30 = r[3, 0], M31 = r[3, 1], M32 = r[3, 2], M33 = r[3, 3],
            };
        }

        public static Vector3d operator *(Transform t, Vector3d v) =>
            new(t.M00 * v.X + t.M01 * v.Y + t.M02 * v.Z, t.M10 * v.X + t.M11 * v.Y + t.M12 * v.Z, t.M20 * v.X + t.M21 * v.Y + t.M22 * v.Z);

        private readonly double[,] ToArray() => new[,]
        {
            { M00, M01, M02, M03 }, { M10, M11, M12, M13 }, { M20, M21, M22, M23 }, { M30, M31, M32, M33 },
        };
    }

    /// <summary>A ray: a start point and a direction.</summary>
    public record struct Ray3d(Point3d Position, Vector3d Direction);

    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs(int id) => Id = id;
        public int Id { get; }
        public bool Cancel { get; set; }
    }

    /// <summary>Boxes with ids; a search visits every box that meets the query box, sides included.</summary>
    public class RTree
    {
        private readonly List<(BoundingBox Box, int Id)> _items = new();

        public int Count => _items.Count;

        public bool Insert(BoundingBox box, int elementId)
        {
            if (!box.IsValid) return false;
            _items.Add((box, elementId));
            return true;
        }

        public bool Insert(Point3d point, int elementId) => Insert(new BoundingBox(point, point), elementId);

        /// <summary>
        /// RhinoCommon's RTree is a real tree that skips whole nodes. This one scans every stored
        /// box in insertion order, so a search costs time in proportion to Count. Hits also come in
        /// the order they were inserted, not the tree's order. Setting Cancel stops the scan at
        /// once.
        /// </summary>
        public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
        {
            bool found = false;
            foreach (var (b, id) in _items)
            {
                if (!b.Overlaps(box)) continue;
                found = true;
                var e = new RTreeEventArgs(id);
                callback(this, e);
                if (e.Cancel) break;
            }
            return found;
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>The ray parameter (in direction lengths) of the first face the ray hits; negative for none.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            double best = double.MaxValue;
            foreach (var (a, b, c) in mesh.Triangles())
            {
                var t = RayTriangle(ray, a, b, c);
                if (t >= 0 && t < best) best = t;
            }
            return best == double.MaxValue ? -1 : best;
        }

        internal static double RayTriangle(Ray3d ray, Point3d a, Point3d b, Point3d c)
        {
            Vector3d e1 = b - a, e2 = c - a, p = Vector3d.CrossProduct(ray.Direction, e2);
            double det = e1 * p;
            if (Math.Abs(det) < 1e-15) return -1;
            var s = ray.Position - a;
            double u = s * p / det;
            if (u < 0 || u > 1) return -1;
            var q = Vector3d.CrossProduct(s, e1);
            double v = ray.Direction * q / det;
            if (v < 0 || u + v > 1) return -1;
            return e2 * q / det;
        }
    }
}
