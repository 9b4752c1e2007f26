// Stand-in for RhinoCommon (Rhino 8): what the shadow solve asks of a mesh, computed plainly: face and vertex
// normals, topology (vertices joined by position, edges with their faces), copies, appending and compacting, the
// closest point (brute force) and meshing a polyhedral brep. Not the real library.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public abstract partial class GeometryBase
    {
        /// <summary>False: geometry here is never owned by the document's undo machinery.</summary>
        public bool IsDocumentControlled => false;
    }

    public partial class Mesh
    {
        public Mesh()
        {
            FaceNormals = new MeshFaceNormalList(this);
            Normals.Owner = this;
            Faces.Owner = this;
        }

        public MeshFaceNormalList FaceNormals { get; }

        public MeshTopologyEdgeList TopologyEdges => new(this);

        public MeshTopologyVertexList TopologyVertices => new(this);

        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.Vertices.AddRange(Vertices);
            m.Faces.AddRange(Faces);
            m.Normals.AddRange(Normals);
            m.VertexColors.AddRange(VertexColors);
            m.FaceNormals.AddRange(FaceNormals);
            return m;
        }

        public Mesh Duplicate() => DuplicateMesh();

        /// <summary>The edges used by one face only, chained into polylines; null when there are none.</summary>
        public Polyline[]? GetNakedEdges()
        {
            var edges = TopologyEdges;
            var naked = Enumerable.Range(0, edges.Count).Where(e => edges.GetConnectedFaces(e).Length == 1)
                .Select(e => (Curve)new LineCurve(edges.EdgeLine(e))).ToList();
            return naked.Count == 0 ? null : Curve.JoinCurves(naked, 0).Select(c => new Polyline(c.PointsOf())).ToArray();
        }

        /// <summary>Adds the other mesh's vertices and faces (and its normals and colours when both have them).</summary>
        public void Append(Mesh other)
        {
            int offset = Vertices.Count;
            bool normals = Normals.Count == Vertices.Count && other.Normals.Count == other.Vertices.Count;
            bool colours = VertexColors.Count == Vertices.Count && other.VertexColors.Count == other.Vertices.Count;
            bool faceNormals = FaceNormals.Count == Faces.Count && other.FaceNormals.Count == other.Faces.Count;
            Vertices.AddRange(other.Vertices);
            if (normals) Normals.AddRange(other.Normals); else Normals.Clear();
            if (colours) VertexColors.AddRange(other.VertexColors); else VertexColors.Clear();
            if (faceNormals) FaceNormals.AddRange(other.FaceNormals); else FaceNormals.Clear();
            foreach (var f in other.Faces) Faces.Add(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
        }

        /// <summary>Drops vertices no face uses and faces with a bad index.</summary>
        public bool Compact()
        {
            var keep = Faces.Where(f => Corners(f).All(i => i >= 0 && i < Vertices.Count)).ToList();
            var map = new int[Vertices.Count];
            Array.Fill(map, -1);
            foreach (var f in keep) foreach (var i in Corners(f)) map[i] = 0;
            int n = 0;
            var vertices = new List<Point3f>(); var normals = new List<Vector3f>(); var colours = new List<System.Drawing.Color>();
            for (int i = 0; i < map.Length; i++)
            {
                if (map[i] < 0) continue;
                map[i] = n++;
                vertices.Add(Vertices[i]);
                if (Normals.Count == Vertices.Count) normals.Add(Normals[i]);
                if (VertexColors.Count == Vertices.Count) colours.Add(VertexColors[i]);
            }
            bool faceNormals = FaceNormals.Count == Faces.Count && keep.Count == Faces.Count;
            Vertices.Clear(); Vertices.AddRange(vertices);
            Normals.Clear(); Normals.AddRange(normals);
            VertexColors.Clear(); VertexColors.AddRange(colours);
            Faces.Clear();
            foreach (var f in keep) Faces.Add(new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]));
            if (!faceNormals) FaceNormals.Clear();
            return true;
        }

        /// <summary>Each face as triangles (a quad split along A-C).</summary>
        internal IEnumerable<(Point3d A, Point3d B, Point3d C)> Triangles()
        {
            foreach (var f in Faces)
            {
                yield return (Vertices[f.A], Vertices[f.B], Vertices[f.C]);
                if (f.IsQuad) yield return (Vertices[f.A], Vertices[f.C], Vertices[f.D]);
            }
        }

        /// <summary>The point of the mesh nearest <paramref name="testPoint"/> (brute force over the faces); null
        /// when none lies within <paramref name="maximumDistance"/> (0 = any distance).</summary>
        public MeshPoint? ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            MeshPoint? best = null;
            double bestD = maximumDistance > 0 ? maximumDistance : double.MaxValue;
            for (int fi = 0; fi < Faces.Count; fi++)
            {
                var f = Faces[fi];
                foreach (var (a, b, c) in f.IsQuad
                    ? new[] { ((Point3d)Vertices[f.A], (Point3d)Vertices[f.B], (Point3d)Vertices[f.C]), (Vertices[f.A], Vertices[f.C], Vertices[f.D]) }
                    : new[] { ((Point3d)Vertices[f.A], (Point3d)Vertices[f.B], (Point3d)Vertices[f.C]) })
                {
                    var p = ClosestOnTriangle(testPoint, a, b, c);
                    double d = p.DistanceTo(testPoint);
                    if (d <= bestD) { bestD = d; best = new MeshPoint(this, fi, p); }
                }
            }
            return best;
        }

        /// <summary>
        /// When the mesh has no faces this stub returns the origin, unlike RhinoCommon, which
        /// returns Point3d.Unset when no closest point is found.
        /// </summary>
        public Point3d ClosestPoint(Point3d testPoint) => ClosestMeshPoint(testPoint, 0)?.Point ?? Point3d.Origin;

        private static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3d bp = p - b;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3d cp = p - c;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            double denom = 1 / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        internal Vector3d NormalOfFace(int index) => FaceNormal(Faces[index]);

        internal static int[] CornersOf(MeshFace f) => Corners(f);

        /// <summary>One mesh per brep face, each face's polygon fanned from its first corner (the faces here are
        /// planar and convex, as a box's are).</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) =>
            brep.Faces.Select(face =>
            {
                // The meshing parameters are ignored in this stub, and each face's polygon is
                // fanned from its first corner; RhinoCommon meshes a brep according to those
                // settings.
                var m = new Mesh();
                foreach (var v in face.Loop) m.Vertices.Add(brep.Vertices[v].Location.X, brep.Vertices[v].Location.Y, brep.Vertices[v].Location.Z);
                for (int i = 1; i + 1 < face.Loop.Length; i++) m.Faces.AddFace(0, i, i + 1);
                m.FaceNormals.ComputeFaceNormals();
                return m;
            }).ToArray();
    }

    /// <summary>A point on a mesh face.</summary>
    public sealed class MeshPoint
    {
        internal MeshPoint(Mesh mesh, int faceIndex, Point3d point) { Mesh = mesh; FaceIndex = faceIndex; Point = point; }
        public Mesh Mesh { get; }
        public int FaceIndex { get; }
        public Point3d Point { get; }
    }

    /// <summary>Meshing settings; the polyhedral breps here mesh exactly whatever they say.</summary>
    public class MeshingParameters
    {
        public static MeshingParameters Default => new();
        /// <summary>
        /// In this stub this gives the same default-valued settings as Default, unlike RhinoCommon,
        /// where the two presets hold different values.
        /// </summary>
        public static MeshingParameters FastRenderMesh => new();
        public bool SimplePlanes { get; set; }
        public int GridMaxCount { get; set; }
        public double MinimumTolerance { get; set; }
        public double MaximumEdgeLength { get; set; }
    }

    public partial class MeshVertexNormalList
    {
        internal Mesh? Owner;

        /// <summary>Each vertex normal as the normalised sum of the normals of the faces using it.</summary>
        public bool ComputeNormals()
        {
            if (Owner is null) return false;
            var sums = new Vector3d[Owner.Vertices.Count];
            for (int f = 0; f < Owner.Faces.Count; f++)
                foreach (var v in Mesh.CornersOf(Owner.Faces[f])) sums[v] += Owner.NormalOfFace(f);
            Clear();
            foreach (var s in sums)
            {
                var n = s;
                n.Unitize();
                Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }
    }

    public partial class MeshVertexList
    {
        public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);
        public new int Add(Point3f vertex)
        {
            base.Add(vertex);
            return Count - 1;
        }
    }

    public partial class MeshFaceList
    {
        internal Mesh? Owner;

        public Point3d GetFaceCenter(int faceIndex)
        {
            var c = Mesh.CornersOf(this[faceIndex]);
            var sum = c.Aggregate(Point3d.Origin, (s, i) => s + (Point3d)Owner!.Vertices[i]);
            return sum / c.Length;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    /// <summary>Unit face normals, one per face once computed.</summary>
    public class MeshFaceNormalList : List<Vector3f>
    {
        private readonly Mesh _mesh;
        internal MeshFaceNormalList(Mesh mesh) => _mesh = mesh;

        public bool ComputeFaceNormals()
        {
            Clear();
            for (int f = 0; f < _mesh.Faces.Count; f++)
            {
                var n = _mesh.NormalOfFace(f);
                Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }
    }

    /// <summary>The mesh's vertices joined by position, in order of first use.</summary>
    public class MeshTopologyVertexList
    {
        internal readonly List<Point3f> Points = new();
        internal readonly int[] OfVertex;

        internal MeshTopologyVertexList(Mesh mesh)
        {
            var at = new Dictionary<Point3f, int>();
            OfVertex = new int[mesh.Vertices.Count];
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                if (!at.TryGetValue(mesh.Vertices[i], out var t)) { t = Points.Count; at[mesh.Vertices[i]] = t; Points.Add(mesh.Vertices[i]); }
                OfVertex[i] = t;
            }
        }

        public int Count => Points.Count;
        public Point3f this[int index] => Points[index];
        public int TopologyVertexIndex(int vertexIndex) => OfVertex[vertexIndex];
    }

    /// <summary>The edges between topology vertices, each with the faces on it, in order of first use.</summary>
    public class MeshTopologyEdgeList
    {
        private readonly MeshTopologyVertexList _vertices;
        private readonly List<IndexPair> _ends = new();
        private readonly List<List<int>> _faces = new();
        private readonly List<int[]> _ofFace = new();

        internal MeshTopologyEdgeList(Mesh mesh)
        {
            _vertices = new MeshTopologyVertexList(mesh);
            var at = new Dictionary<(int, int), int>();
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                var c = Mesh.CornersOf(mesh.Faces[f]).Select(v => _vertices.OfVertex[v]).ToArray();
                var edges = new List<int>();
                for (int i = 0; i < c.Length; i++)
                {
                    int a = c[i], b = c[(i + 1) % c.Length];
                    if (a == b) continue;
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!at.TryGetValue(key, out var e)) { e = _ends.Count; at[key] = e; _ends.Add(new IndexPair(key.Item1, key.Item2)); _faces.Add(new()); }
                    if (!_faces[e].Contains(f)) _faces[e].Add(f);
                    edges.Add(e);
                }
                _ofFace.Add(edges.ToArray());
            }
        }

        public int Count => _ends.Count;
        public int[] GetConnectedFaces(int topologyEdgeIndex) => _faces[topologyEdgeIndex].ToArray();
        public int[] GetEdgesForFace(int faceIndex) => _ofFace[faceIndex];
        public IndexPair GetTopologyVertices(int topologyEdgeIndex) => _ends[topologyEdgeIndex];
        public Line EdgeLine(int topologyEdgeIndex) =>
            new(_vertices[_ends[topologyEdgeIndex].I], _vertices[_ends[topologyEdgeIndex].J]);
    }
}
