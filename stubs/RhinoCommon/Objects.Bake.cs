// Stand-in for RhinoCommon (Rhino 8): what the shadow bake reads of the document (object serial numbers, enumerating
// objects by layer and visibility) and the geometry kinds it meshes. Not the real library. Extrusions and SubDs are
// never held here (both are abstract), so no SubD is ever converted to a brep.
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        private static uint _serials;

        /// <summary>A number unique to this object instance in the session.</summary>
        public uint RuntimeSerialNumber { get; } = Interlocked.Increment(ref _serials);
    }

    /// <summary>Which objects an enumeration yields.</summary>
    public class ObjectEnumeratorSettings
    {
        public int LayerIndexFilter { get; set; } = -1;
        public bool HiddenObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed partial class ObjectTable
    {
        /// <summary>The objects on the filter layer (any layer for -1), hidden ones only when asked for.</summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            _objects.Where(o => (settings.LayerIndexFilter < 0 || o.Attributes.LayerIndex == settings.LayerIndexFilter)
                && (settings.HiddenObjects || !o.IsHidden)).ToList();
    }
}

namespace Rhino.Geometry
{
    public class LineCurve : Curve
    {
        public LineCurve(Line line) : base([line.From, line.To]) { }
    }

    public abstract partial class Curve
    {
        internal IReadOnlyList<Point3d> PointsOf() => Points;

        /// <summary>Chains the curves end to end where their ends lie within <paramref name="joinTolerance"/>.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            var open = inputCurves.Select(c => c.Points.ToList()).ToList();
            var joined = new List<Curve>();
            while (open.Count > 0)
            {
                var chain = open[0];
                open.RemoveAt(0);
                for (bool grew = true; grew && open.Count > 0;)
                {
                    grew = false;
                    for (int i = 0; i < open.Count && !grew; i++)
                    {
                        var c = open[i];
                        if (c[0].DistanceTo(chain[^1]) <= joinTolerance) chain.AddRange(c.Skip(1));
                        else if (c[^1].DistanceTo(chain[^1]) <= joinTolerance) chain.AddRange(Enumerable.Reverse(c).Skip(1));
                        else if (c[^1].DistanceTo(chain[0]) <= joinTolerance) chain.InsertRange(0, c.Take(c.Count - 1));
                        else if (c[0].DistanceTo(chain[0]) <= joinTolerance) chain.InsertRange(0, Enumerable.Reverse(c).Take(c.Count - 1));
                        else continue;
                        open.RemoveAt(i);
                        grew = true;
                    }
                }
                if (chain.Count > 2 && chain[0].DistanceTo(chain[^1]) <= joinTolerance) chain[^1] = chain[0];
                // Every result is a PolylineCurve made from the chained points, even when only one
                // curve was given. Rhino keeps the input curve types and joins several curves into
                // a PolyCurve.
                joined.Add(new PolylineCurve(chain));
            }
            return joined.ToArray();
        }
    }

    public partial class Brep
    {
        public Brep DuplicateBrep() => new(Vertices.Select(v => v.Location).ToList(), Faces.Select(f => f.Loop.ToArray()));
    }

    public abstract partial class Extrusion : Surface { }

    public abstract class SubD : GeometryBase
    {
        public abstract GeometryBase Duplicate();
        public abstract Brep ToBrep(SubDToBrepOptions options);
    }

    public sealed class SubDToBrepOptions
    {
        public static SubDToBrepOptions Default { get; } = new();
    }

    public partial class Brep
    {
        /// <summary>The brep form of a brep, surface or SubD; null for other geometry.</summary>
        public static Brep? TryConvertBrep(GeometryBase geometry) => geometry switch
        {
            Brep brep => brep,
            Surface surface => surface.ToBrep(),
            SubD subD => subD.ToBrep(SubDToBrepOptions.Default),
            _ => null,
        };
    }
}

namespace Rhino
{
    public sealed partial class RhinoDoc
    {
        /// <summary>The model's absolute tolerance, in model units.</summary>
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
    }
}

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        /// <summary>
        /// This always gives a PolylineCurve. Rhino's duplicate keeps the curve's own type.
        /// </summary>
        public Curve DuplicateCurve() => new PolylineCurve(Points);

        public bool Transform(Transform xform)
        {
            for (int i = 0; i < Points.Length; i++) Points[i] = xform * Points[i];
            return true;
        }

        /// <summary>Every curve here is a polyline: true, with its points.</summary>
        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(Points);
            return true;
        }

        /// <summary>
        /// Every argument is ignored here and the curve's own points are returned. Rhino divides
        /// the curve according to these arguments.
        /// </summary>
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio,
            double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint) => new(Points);

        /// <summary>The point at that fraction of the curve's length.</summary>
        public Point3d PointAtNormalizedLength(double length)
        {
            double target = Math.Clamp(length, 0, 1) * GetLength();
            for (int i = 1; i < Points.Length; i++)
            {
                double d = Points[i].DistanceTo(Points[i - 1]);
                if (target <= d && d > 0) return Points[i - 1] + (Points[i] - Points[i - 1]) * (target / d);
                target -= d;
            }
            return Points[^1];
        }
    }

    public partial record struct Line
    {
        public bool Transform(Transform xform)
        {
            From = xform * From;
            To = xform * To;
            return true;
        }
    }

    public partial record struct Vector3d
    {
        public bool Reverse()
        {
            this = -this;
            return true;
        }
    }

    public sealed partial class BrepEdge
    {
        public int EdgeIndex { get; internal init; }
        internal int[] FaceIndices { get; init; } = [];
        public int[] AdjacentFaces() => FaceIndices.ToArray();
    }

    public sealed partial class BrepFace
    {
        internal Brep? Brep { get; init; }

        /// <summary>Faces are stored anticlockwise seen from outside, so never reversed.</summary>
        public bool OrientationIsReversed => false;

        /// <summary>The face's plane (normal by Newell's method over its loop); false when it is not planar.</summary>
        public bool TryGetPlane(out Plane plane)
        {
            plane = Plane.WorldXY;
            var pts = Loop.Select(i => Brep!.Vertices[i].Location).ToList();
            var n = new Vector3d();
            for (int i = 0; i < pts.Count; i++)
            {
                Point3d a = pts[i], b = pts[(i + 1) % pts.Count];
                n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            if (!n.Unitize()) return false;
            plane = new Plane(pts[0], n);
            var p = plane;
            return pts.All(q => Math.Abs(p.DistanceTo(q)) <= RhinoMath.ZeroTolerance * 1e6);
        }
    }

    public abstract partial class Surface
    {
        public abstract Interval Domain(int direction);
    }

    public abstract partial class Extrusion
    {
        public abstract int ProfileCount { get; }
    }
}

namespace Rhino.Display
{
    public partial class DisplayMaterial
    {
        public System.Drawing.Color Emission { get; set; }
        public System.Drawing.Color BackEmission { get; set; }
    }
}

namespace Rhino.DocObjects
{
    public partial class Layer
    {
        /// <summary>The layer's visibility bulb.</summary>
        public bool IsVisible { get; set; } = true;
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed partial class LayerTable
    {
        public Layer? FindId(Guid layerId) => this.FirstOrDefault(l => l.Id == layerId && !l.IsDeleted);
    }
}
