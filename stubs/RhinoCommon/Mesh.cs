// Stand-in for RhinoCommon (Rhino 8): the polygon mesh. Not the real library.
// Holds vertices, triangle and quad faces, vertex normals and vertex colours; what is asked of it is computed plainly.
// Topology (IsClosed) joins vertices at the same position, as Rhino's topology vertices do.
using System.Drawing;

namespace Rhino.Geometry;

/// <summary>A triangle (C == D) or a quad, by vertex index.</summary>
public struct MeshFace
{
    public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }
    public readonly bool IsQuad => C != D;
}

public partial class MeshVertexList : List<Point3f>
{
    public int Add(double x, double y, double z)
    {
        Add(new Point3f((float)x, (float)y, (float)z));
        return Count - 1;
    }
}

public partial class MeshFaceList : List<MeshFace>
{
    public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));

    public int AddFace(MeshFace face)
    {
        Add(face);
        return Count - 1;
    }
}

public partial class MeshVertexNormalList : List<Vector3f> { }

public class MeshVertexColorList : List<Color> { }

public partial class Mesh : GeometryBase
{
    public MeshVertexList Vertices { get; } = new();
    public MeshFaceList Faces { get; } = new();
    public MeshVertexNormalList Normals { get; } = new();
    public MeshVertexColorList VertexColors { get; } = new();

    public override bool IsValid =>
        Faces.Count > 0 &&
        Faces.All(f => Corners(f).All(i => i >= 0 && i < Vertices.Count)) &&
        Vertices.All(v => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z)) &&
        (Normals.Count == 0 || Normals.Count == Vertices.Count) &&
        (VertexColors.Count == 0 || VertexColors.Count == Vertices.Count);

    /// <summary>True when every edge, between vertices joined by position, borders exactly two faces.</summary>
    public bool IsClosed
    {
        get
        {
            var at = new Dictionary<Point3f, int>();
            int Top(int i) { at.TryAdd(Vertices[i], at.Count); return at[Vertices[i]]; }
            var edges = new Dictionary<(int, int), int>();
            foreach (var f in Faces)
            {
                var c = Corners(f);
                for (int i = 0; i < c.Length; i++)
                {
                    int a = Top(c[i]), b = Top(c[(i + 1) % c.Length]);
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    edges[key] = edges.GetValueOrDefault(key) + 1;
                }
            }
            return edges.Count > 0 && edges.Values.All(n => n == 2);
        }
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new(Vertices.Select(v => (Point3d)v));

    /// <summary>
    /// Gives faces that share an edge and whose normals differ by at least <paramref name="angleToleranceRadians"/>
    /// their own copies of that edge's vertices. With <paramref name="modifyNormals"/> every vertex normal is
    /// made again from the faces that now use it; otherwise a copy keeps the normal of the vertex it copies.
    /// </summary>
    public void Unweld(double angleToleranceRadians, bool modifyNormals)
    {
        var faceNormals = Faces.Select(FaceNormal).ToArray();
        var fans = new Dictionary<int, List<int>>();
        for (int f = 0; f < Faces.Count; f++)
            foreach (var v in Corners(Faces[f]).Distinct())
                (fans.TryGetValue(v, out var list) ? list : fans[v] = new()).Add(f);

        foreach (var (v, faces) in fans)
        {
            // Faces round v join when they share an edge through v and bend less than the tolerance.
            var parent = faces.ToDictionary(f => f, f => f);
            int Root(int f) => parent[f] == f ? f : parent[f] = Root(parent[f]);
            foreach (var f in faces)
                foreach (var g in faces)
                    if (f < g && Neighbours(Faces[f], v).Intersect(Neighbours(Faces[g], v)).Any() &&
                        Vector3d.VectorAngle(faceNormals[f], faceNormals[g]) < angleToleranceRadians)
                        parent[Root(f)] = Root(g);

            foreach (var root in faces.Select(Root).Distinct().Skip(1).ToList())
            {
                int copy = Vertices.Count;
                Vertices.Add(Vertices[v]);
                if (Normals.Count > v) Normals.Add(Normals[v]);
                if (VertexColors.Count > v) VertexColors.Add(VertexColors[v]);
                foreach (var f in faces.Where(f => Root(f) == root))
                {
                    var o = Faces[f];
                    Faces[f] = new MeshFace(o.A == v ? copy : o.A, o.B == v ? copy : o.B, o.C == v ? copy : o.C, o.D == v ? copy : o.D);
                }
            }
        }

        if (!modifyNormals) return;
        var sums = new Vector3d[Vertices.Count];
        for (int f = 0; f < Faces.Count; f++)
            foreach (var v in Corners(Faces[f]))
                sums[v] += faceNormals[f];
        Normals.Clear();
        foreach (var s in sums)
        {
            var n = s;
            n.Unitize();
            Normals.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
        }
    }

    private static int[] Corners(MeshFace f) => f.IsQuad ? [f.A, f.B, f.C, f.D] : [f.A, f.B, f.C];

    /// <summary>The corners next to <paramref name="v"/> round the face.</summary>
    private static IEnumerable<int> Neighbours(MeshFace f, int v)
    {
        var c = Corners(f);
        int i = Array.IndexOf(c, v);
        return i < 0 ? [] : [c[(i + 1) % c.Length], c[(i + c.Length - 1) % c.Length]];
    }

    private Vector3d FaceNormal(MeshFace f)
    {
        Point3d a = Vertices[f.A], b = Vertices[f.B], c = Vertices[f.C], d = Vertices[f.D];
        var n = Vector3d.CrossProduct(c - a, d - b); // for a triangle (d == c) this is (b - a) × (c - a)
        n.Unitize();
        return n;
    }
}
