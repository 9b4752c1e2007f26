using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Rhino.Display;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Per-face-GROUP normals of a shadow mesh. Overlay members are superimposed CO-PLANAR,
/// so plane-level facing would hide an opening's exposed wall. Per-face-group normals give
/// the honest rule: every face group (core, wall inset, cap) is tested against the CAMERA,
/// never the drape plane.
/// </summary>
internal sealed class SsOverlayFacing
{
    /// <summary>
    /// The camera relation: parallel projection compares n.x*cd.x + n.y*cd.y + n.z*cd.z
    /// against zero; perspective compares n.x*(ax-cam.x) + n.y*(ay-cam.y) + n.z*(az-cam.z)
    /// for the group's anchor point.
    /// </summary>
    public static bool IsFacing(Vector3d n, Point3d anchor, RhinoViewport vp)
    {
        // Parallel views share one view direction, so the anchor plays no part. Perspective needs
        // the ray from the camera to the anchor.
        if (vp.IsParallelProjection)
        {
            var d = vp.CameraDirection;
            // Negative means the normal points back against the view direction. For example, view
            // (0,0,-1) and normal (0,0,1) give -1, which is facing. Exactly zero (edge-on) counts
            // as not facing.
            return n.X * d.X + n.Y * d.Y + n.Z * d.Z < 0;
        }

        var cam = vp.CameraLocation;
        return n.X * (anchor.X - cam.X) + n.Y * (anchor.Y - cam.Y) + n.Z * (anchor.Z - cam.Z) < 0;
    }

    private readonly Vector3d[] _normals;
    private readonly Point3d[] _anchors;
    private readonly int[] _faceGroup;
    private readonly Mesh _mesh;
    private readonly Dictionary<string, Mesh> _byMask = new();
    /// <summary>
    /// Keys round to 1e-3, so a normal X of 0.70712 becomes 707. Near-co-planar faces on either
    /// side of a rounding boundary land in separate groups.
    /// </summary>
    private const double NormalQuant = 1000.0;
    private const double OffsetQuant = 1000.0;
    /// <summary>
    /// Bounds the subset cache. The same figure only sizes the key dictionary in Build.
    /// </summary>
    private const int MaxCachedMasks = 64;
    /// <summary>
    /// A cosine of 0.9999 allows roughly 0.8 degrees between a loop normal and a group normal.
    /// </summary>
    private const double NormalMatchCos = 0.9999;
    private const double OffsetMatchTol = 0.0001;

    public int GroupCount => _normals.Length;

    private SsOverlayFacing(Mesh mesh, Vector3d[] normals, Point3d[] anchors, int[] faceGroup)
    {
        _mesh = mesh;
        _normals = normals;
        _anchors = anchors;
        _faceGroup = faceGroup;
    }

    /// <summary>
    /// One group per exactly-co-planar face: the unitized face normal and its plane offset
    /// d = n.p, both quantised at 1e-3. Each group keeps the first face's normal and first
    /// vertex as its anchor. Degenerate faces get group -1.
    /// </summary>
    public static SsOverlayFacing Build(Mesh mesh)
    {
        if (mesh is null) return null;
        var fc = mesh.Faces.Count;
        if (fc == 0) return null;
        var keyToGroup = new Dictionary<(long, long, long, long), int>(MaxCachedMasks);
        var normals = new List<Vector3d>(16);
        var anchors = new List<Point3d>(16);
        var faceGroup = new int[fc];
        var verts = mesh.Vertices;
        for (var i = 0; i < fc; i++)
        {
            var f = mesh.Faces[i];
            var pa = (Point3d)verts[f.A];
            var pb = (Point3d)verts[f.B];
            var pc = (Point3d)verts[f.C];
            // Only A, B and C set the normal, so a quad's fourth vertex is ignored and a warped
            // quad takes its first triangle's plane.
            var n = Vector3d.CrossProduct(pb - pa, pc - pa);
            if (!n.Unitize()) { faceGroup[i] = -1; continue; } // degenerate: read as "always show"
            var d = n.X * pa.X + n.Y * pa.Y + n.Z * pa.Z;
            // Opposite-facing faces on one plane flip the sign of both n and d, so they form
            // separate groups.
            var key = ((long)Math.Round(n.X * NormalQuant), (long)Math.Round(n.Y * NormalQuant), (long)Math.Round(n.Z * NormalQuant), (long)Math.Round(d * OffsetQuant));
            if (!keyToGroup.TryGetValue(key, out var g))
            {
                g = normals.Count;
                keyToGroup[key] = g;
                normals.Add(n);
                anchors.Add(pa);
            }
            faceGroup[i] = g;
        }
        // Null when every face is degenerate, since then no group exists.
        return normals.Count == 0 ? null : new SsOverlayFacing(mesh, normals.ToArray(), anchors.ToArray(), faceGroup);
    }

    private bool[] GroupFacing(RhinoViewport vp)
    {
        var f = new bool[_normals.Length];
        for (var g = 0; g < _normals.Length; g++) f[g] = IsFacing(_normals[g], _anchors[g], vp);
        return f;
    }

    /// <summary>The visible targets: the same mesh while every group faces the camera, a
    /// vertex-color-consistent subset when only some do, null when none do.</summary>
    public Mesh VisibleMesh(RhinoViewport vp)
    {
        var facing = GroupFacing(vp);
        var all = true;
        var none = true;
        for (var i = 0; i < facing.Length; i++) { if (facing[i]) none = false; else all = false; }
        if (all) return _mesh;
        if (none) return null;
        // One character per group in group order. For example, "101" means three groups with the
        // middle one turned away.
        var key = new string(Array.ConvertAll(facing, b => b ? '1' : '0'));
        lock (_byMask)
        {
            if (_byMask.TryGetValue(key, out var sub)) return sub;
            var built = _BuildSubset(facing);
            // The cache is cleared wholesale rather than evicted entry by entry. A null subset is
            // cached like any other.
            if (_byMask.Count >= MaxCachedMasks) _byMask.Clear();
            _byMask[key] = built;
            return built;
        }
    }

    private Mesh _BuildSubset(bool[] facing)
    {
        var m = new Mesh();
        var remap = new Dictionary<int, int>(_mesh.Vertices.Count);
        var src = _mesh.Vertices;
        // Colors are copied only when they pair one-to-one with vertices, which keeps color index
        // equal to vertex index in the subset.
        var hasColor = _mesh.VertexColors.Count == _mesh.Vertices.Count;
        int Map(int v)
        {
            // Reusing the remapped index keeps shared vertices shared, so colors and smooth
            // normals stay continuous across faces.
            if (remap.TryGetValue(v, out var nv)) return nv;
            nv = m.Vertices.Add(src[v]);
            if (hasColor) m.VertexColors.Add(_mesh.VertexColors[v]);
            remap[v] = nv;
            return nv;
        }
        for (var i = 0; i < _faceGroup.Length; i++)
        {
            var g = _faceGroup[i];
            // Degenerate faces (group -1) are always kept.
            if (g >= 0 && !facing[g]) continue;
            var f = _mesh.Faces[i];
            if (f.IsQuad) m.Faces.AddFace(Map(f.A), Map(f.B), Map(f.C), Map(f.D));
            else m.Faces.AddFace(Map(f.A), Map(f.B), Map(f.C));
        }
        if (m.Faces.Count == 0) return null;
        // The new mesh starts without normals, so they must be recomputed for shading.
        m.Normals.ComputeNormals();
        return m;
    }

    /// <summary>
    /// Each loop adopts the normal AND anchor of the co-planar face group it lies in,
    /// identified by its Newell normal (parallel or anti-parallel within NormalMatchCos) plus
    /// offset d = n.p matching within 1e-4. A loop with fewer than three points, a
    /// degenerate normal or no matching group keeps the default (zero) entry.
    /// </summary>
    public (Vector3d Normal, Point3d Anchor)[] OrientLoops(IReadOnlyList<Polyline> loops)
    {
        var result = new (Vector3d Normal, Point3d Anchor)[loops.Count];
        for (var l = 0; l < loops.Count; l++)
        {
            var pl = loops[l];
            if (pl is null || pl.Count < 3) continue;
            var n = _LoopNormal(pl, out var origin);
            if (n.IsZero) continue;
            for (var g = 0; g < _normals.Length; g++)
            {
                var gn = _normals[g];
                // The absolute value lets a loop wound the other way match too. The group's own
                // normal is what gets stored.
                if (Math.Abs(gn.X * n.X + gn.Y * n.Y + gn.Z * n.Z) < NormalMatchCos) continue;
                var gd = gn.X * _anchors[g].X + gn.Y * _anchors[g].Y + gn.Z * _anchors[g].Z;
                // Both offsets use the group normal, so a reversed loop normal cannot flip the
                // sign of d.
                var ld = gn.X * origin.X + gn.Y * origin.Y + gn.Z * origin.Z;
                if (Math.Abs(gd - ld) > OffsetMatchTol) continue;
                result[l] = (gn, _anchors[g]);
                // The first matching group wins.
                break;
            }
        }
        return result;
    }

    /// <summary>Newell normal of a polyline (no area threshold) plus its first vertex as the
    /// offset reference point.</summary>
    private static Vector3d _LoopNormal(Polyline pl, out Point3d anchor)
    {
        anchor = pl[0];
        double nx = 0, ny = 0, nz = 0;
        // j trails i and starts at the last point, so the closing edge is included. A repeated
        // closing point only adds a zero-length edge.
        for (int i = 0, j = pl.Count - 1; i < pl.Count; j = i++)
        {
            var p = pl[i];
            var q = pl[j];
            nx += (p.Y - q.Y) * (p.Z + q.Z);
            ny += (p.Z - q.Z) * (p.X + q.X);
            nz += (p.X - q.X) * (p.Y + q.Y);
        }
        var n = new Vector3d(nx, ny, nz);
        // Collinear or zero-area loops fail to unitize and return zero, which OrientLoops skips.
        if (!n.Unitize()) return Vector3d.Zero;
        return n;
    }
}
