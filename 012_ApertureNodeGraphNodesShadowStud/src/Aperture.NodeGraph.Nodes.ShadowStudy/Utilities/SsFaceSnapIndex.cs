using System;
using System.Collections.Generic;
using Clipper2Lib;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Snaps lifted receiver points onto the planes of the receiver mesh's own
/// faces, using per-plane 2D face polygons to find the face that contains
/// each point.
/// </summary>
public sealed class SsFaceSnapIndex
{
    /// <summary>The receiver mesh being snapped onto. Face normals are computed on it.</summary>
    private readonly Mesh _mesh;
    /// <summary>Per receiver plane, the (face index, 2D polygon) pairs in that plane's frame.</summary>
    private readonly IReadOnlyList<List<(int, PathD)>> _facePolys;
    /// <summary>Lazily-built bbox per face polygon, (umin, vmin, umax, vmax)
    /// in the receiver plane's own frame. Built on first query.</summary>
    private readonly (double, double, double, double)[][] _bboxes;
    /// <summary>Sun direction, assumed unit length.</summary>
    private readonly Vector3d _sunDir;

    private const double MaxSnap = 0.25; // a face farther than this belongs to a different part

    public SsFaceSnapIndex(Mesh receiver, IReadOnlyList<List<(int, PathD)>> perPlaneFacePolys, Vector3d sunDir)
    {
        _mesh = receiver;
        _facePolys = perPlaneFacePolys;
        _sunDir = sunDir;
        _bboxes = new (double, double, double, double)[perPlaneFacePolys.Count][];
        // _FaceOffset reads FaceNormals by face index, so they must cover every face. This
        // computes them on the caller's mesh, which changes the receiver.
        if (_mesh.FaceNormals.Count != _mesh.Faces.Count)
            _mesh.FaceNormals.ComputeFaceNormals();
    }

    /// <summary>
    /// Snaps <paramref name="lifted" /> along the plane normal onto the plane
    /// of a face whose 2D polygon contains (u, v). Returns
    /// <paramref name="lifted" /> unchanged when no face qualifies, or when
    /// the face is more than <see cref="MaxSnap" /> away.
    /// </summary>
    public Point3d Snap(int planeIdx, Plane frame, double u, double v, Point3d lifted)
    {
        // An unknown plane index, or a plane with no polygons, leaves the point unchanged instead
        // of throwing.
        if (planeIdx < 0 || planeIdx >= _facePolys.Count)
            return lifted;
        var polys = _facePolys[planeIdx];
        if (polys.Count == 0)
            return lifted;

        // Boxes are built once per plane on first use and reused by later calls.
        var boxes = _bboxes[planeIdx] ?? (_bboxes[planeIdx] = _BuildBboxes(polys));

        Vector3d np = frame.ZAxis;
        // grow below is the offset signed so that positive means moving against _sunDir along the
        // plane normal. Among containing faces, the largest grow wins.
        double sunSign = _sunDir.X * np.X + _sunDir.Y * np.Y + _sunDir.Z * np.Z > 0 ? -1.0 : 1.0;

        // NegativeInfinity means no face has been chosen yet.
        double bestOut = double.NegativeInfinity;
        double bestOffset = 0.0;
        double bestDist = double.MaxValue;
        int nearest = -1;

        for (int i = 0; i < polys.Count; i++)
        {
            var box = boxes[i];
            // Per-axis gap from (u, v) to the box, zero when the point is inside on that axis.
            double dx = u < box.Item1 ? box.Item1 - u : u > box.Item3 ? u - box.Item3 : 0.0;
            double dy = v < box.Item2 ? box.Item2 - v : v > box.Item4 ? v - box.Item4 : 0.0;
            if (dx == 0.0 && dy == 0.0)
            {
                var res = Clipper2Lib.Clipper.PointInPolygon(new PointD(u, v), polys[i].Item2);
                if (res != PointInPolygonResult.IsOutside)
                {
                    double off = _FaceOffset(polys[i].Item1, np, lifted);
                    // Oblique or too-distant containing faces are skipped outright and never
                    // become the fallback.
                    if (double.IsNaN(off) || Math.Abs(off) > MaxSnap)
                        continue;
                    double grow = sunSign * off;
                    if (grow > bestOut)
                    {
                        bestOut = grow;
                        bestOffset = off;
                    }
                }
                else if (bestDist > 0.0)
                {
                    // A point inside the box but outside the polygon counts as distance zero. Only
                    // the first such face is kept.
                    bestDist = 0.0;
                    nearest = i;
                }
            }
            else
            {
                // Sum of the per-axis gaps: 0.02 past umax and 0.01 below vmin gives 0.03.
                double d = dx + dy;
                if (d < bestDist)
                {
                    bestDist = d;
                    nearest = i;
                }
            }
        }

        // The fallback runs only when no containing face qualified and the nearest box is closer
        // than 0.05 in UV, so 0.03 passes.
        if (double.IsNegativeInfinity(bestOut) && nearest >= 0 && bestDist < 0.05)
        {
            double off = _FaceOffset(polys[nearest].Item1, np, lifted);
            if (!double.IsNaN(off) && Math.Abs(off) <= MaxSnap)
            {
                // Zero only marks that a face was found; it is not compared again.
                bestOut = 0.0;
                bestOffset = off;
            }
        }

        if (double.IsNegativeInfinity(bestOut))
            return lifted;
        return new Point3d(lifted.X + np.X * bestOffset,
                           lifted.Y + np.Y * bestOffset,
                           lifted.Z + np.Z * bestOffset);
    }

    /// <summary>
    /// Signed distance along <paramref name="np" /> from
    /// <paramref name="lifted" /> to the mesh face's plane; NaN when the face
    /// is too oblique to the receiver plane.
    /// </summary>
    private double _FaceOffset(int faceIdx, Vector3d np, Point3d lifted)
    {
        var face = _mesh.Faces[faceIdx];
        var n = (Vector3d)_mesh.FaceNormals[faceIdx];
        var p0 = (Point3d)_mesh.Vertices[face.A];
        // With unit normals den is the cosine between them, so the test below rejects faces tilted
        // more than 60 degrees.
        double den = np.X * n.X + np.Y * n.Y + np.Z * n.Z;
        // Face nearly perpendicular to the receiver plane: no well-posed offset.
        if (Math.Abs(den) < 0.5)
            return double.NaN;
        // Moving lifted by this amount along np lands on the face plane: for plane z = 1, np =
        // (0,0,1) and lifted z = 0.8, it gives 0.2.
        return ((p0.X - lifted.X) * n.X + (p0.Y - lifted.Y) * n.Y + (p0.Z - lifted.Z) * n.Z) / den;
    }

    private (double, double, double, double)[] _BuildBboxes(List<(int, PathD)> polys)
    {
        var boxes = new (double, double, double, double)[polys.Count];
        for (int i = 0; i < polys.Count; i++)
        {
            // An empty path leaves an inverted box, so it never contains a point and its gap is
            // too large to be nearest.
            double umin = double.MaxValue, vmin = double.MaxValue;
            double umax = double.MinValue, vmax = double.MinValue;
            foreach (var p in polys[i].Item2)
            {
                if (p.x < umin) umin = p.x;
                if (p.x > umax) umax = p.x;
                if (p.y < vmin) vmin = p.y;
                if (p.y > vmax) vmax = p.y;
            }
            boxes[i] = (umin, vmin, umax, vmax);
        }
        return boxes;
    }
}
