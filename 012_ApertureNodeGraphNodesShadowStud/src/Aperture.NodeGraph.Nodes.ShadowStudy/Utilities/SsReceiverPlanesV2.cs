/*
 * Groups mesh faces into planar receivers by hashing each face's canonicalised unit normal and
 * plane offset into a four-dimensional grid, then checking nearby buckets for an existing cluster
 * whose normal and plane agree within tolerance. Cluster walks the faces once and starts a new
 * cluster whenever no candidate matches. _PromoteClustersToPlanes then turns each cluster into a
 * plane through its area-weighted centroid. Describe summarises the result for logs.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Groups a mesh's faces into receiver planes: faces whose normals agree within
/// the normal tolerance and that lie within the offset tolerance of one another
/// share one plane.
/// </summary>
public static class SsReceiverPlanesV2
{
    private const double DefaultNormalTol = 1e-5;
    internal const double DefaultOffsetTol = 0.1; // m — tolerance for plane-distance grouping

    // ================= PUBLIC ENTRY =================

    public static List<SsReceiverPlaneV2> Cluster(
        Mesh mesh,
        double normalTol = DefaultNormalTol,
        double offsetTol = DefaultOffsetTol)
    {
        // A null mesh or one without faces yields an empty list rather than throwing.
        if (mesh is null || mesh.Faces.Count == 0)
            return new List<SsReceiverPlaneV2>();

        // Face normals are recomputed when their count disagrees with the face count, so
        // FaceNormals[i] can be read for every face below.
        if (mesh.FaceNormals.Count != mesh.Faces.Count)
            mesh.FaceNormals.ComputeFaceNormals();

        var bb = mesh.GetBoundingBox(false);
        // Offsets are measured from the bounding-box centre so hp stays small for models far from
        // the origin; this shift only affects hashing and comparisons, while centroids are later
        // computed in world coordinates.
        var shift = bb.IsValid ? bb.Center : Point3d.Origin;

        var clusterNormals   = new List<Vector3d>();
        var clusterOffsets   = new List<double>();
        var clusterFirstVert = new List<Point3d>();
        var clusterFaceLists = new List<List<int>>();

        // For unit vectors |a−b|² = 2 − 2a·b, so two normals passing the dot test (a·b ≥ 1 −
        // normalTol) are at most sqrt(2·normalTol) apart; with the default 1e-5 that is about
        // 0.0045, one cell, which is why probing only neighbouring cells suffices.
        double gridCell   = Math.Sqrt(2.0 * normalTol);
        double offsetCell = offsetTol;

        // Spatial hash for normal-direction lookups. We also gate on
        // offset before declaring a hit (Fix C).
        var hash = new Dictionary<(int, int, int, int), List<int>>(512);

        double co = 1.0 - normalTol;

        for (int i = 0; i < mesh.Faces.Count; i++)
        {
            var fn = (Vector3d)mesh.FaceNormals[i];
            // A face whose normal cannot be unitised, because it has zero length, is skipped and
            // appears in no plane.
            if (!fn.Unitize()) continue;

            var fc = mesh.Faces[i];
            var p0 = (Point3d)mesh.Vertices[fc.A];
            var rel = new Point3d(p0.X - shift.X, p0.Y - shift.Y, p0.Z - shift.Z);
            // hp is the signed distance of the face's first vertex A along its normal from the
            // shifted origin; vertex A alone stands for the whole face here and in the offset
            // test.
            double hp = fn.X * rel.X + fn.Y * rel.Y + fn.Z * rel.Z;

            // Fix B1: canonicalize the normal BEFORE both the bucket key
            // and all comparisons. -0.0/+0.0 and antipodal faces stop
            // being able to disagree on which bucket to belong to.
            if (CanonicalIsNegative(fn)) { fn = -fn; hp = -hp; }

            // Find candidate cluster: normal within tol AND offset within tol.
            int hit = -1;
            int kx  = (int)Math.Floor(fn.X / gridCell);
            int ky  = (int)Math.Floor(fn.Y / gridCell);
            int kz  = (int)Math.Floor(fn.Z / gridCell);
            int kp  = (int)Math.Floor(hp / offsetCell);
            // Keys for the flipped normal are probed too, because the dot test below takes an
            // absolute value and so accepts anti-parallel clusters.
            int ax  = (int)Math.Floor(-fn.X / gridCell);
            int ay  = (int)Math.Floor(-fn.Y / gridCell);
            int az  = (int)Math.Floor(-fn.Z / gridCell);
            int ap  = (int)Math.Floor(-hp / offsetCell);

            // Three offsets in each of four dimensions, times two signs, give up to 162 bucket
            // lookups; the loops stop at the first accepted cluster, so a face joins the first
            // match found, not the nearest.
            for (int dx = -1; dx <= 1 && hit < 0; dx++)
            for (int dy = -1; dy <= 1 && hit < 0; dy++)
            for (int dz = -1; dz <= 1 && hit < 0; dz++)
            for (int dp = -1; dp <= 1 && hit < 0; dp++)
            for (int s = 0; s < 2 && hit < 0; s++)
            {
                var key = s == 0
                    ? (kx + dx, ky + dy, kz + dz, kp + dp)
                    : (ax + dx, ay + dy, az + dz, ap + dp);
                if (!hash.TryGetValue(key, out var bucket)) continue;

                for (int bi = 0; bi < bucket.Count; bi++)
                {
                    int ci = bucket[bi];
                    var nc = clusterNormals[ci];

                    // Normal closer than norm-tol?
                    if (Math.Abs((fn.X * nc.X + fn.Y * nc.Y + fn.Z * nc.Z)) < co)
                        continue;

                    // Fix C — offset also within tol.
                    var rel_pos = clusterFirstVert[ci];
                    // d is how far this face's vertex A lies from the plane through the cluster's
                    // first vertex, measured along the cluster normal; with offsetTol 0.1, a face
                    // 0.05 off joins, while one 0.15 off starts a new cluster.
                    double d =
                        nc.X * (rel.X - rel_pos.X) +
                        nc.Y * (rel.Y - rel_pos.Y) +
                        nc.Z * (rel.Z - rel_pos.Z);
                    if (Math.Abs(d) > offsetTol) continue;

                    hit = ci;
                    break;
                }
            }

            if (hit < 0)
            {
                int idx = clusterNormals.Count;
                clusterNormals.Add(fn);
                clusterOffsets.Add(hp);
                clusterFirstVert.Add(rel);
                clusterFaceLists.Add(new List<int> { i });

                // A new cluster is filed only under its first face's own key, and later members
                // add no keys, so matching always compares against the first face's normal and
                // position.
                if (!hash.TryGetValue((kx, ky, kz, kp), out var b))
                {
                    b = new List<int>();
                    hash[(kx, ky, kz, kp)] = b;
                }
                b.Add(idx);
            }
            else
            {
                clusterFaceLists[hit].Add(i);
            }
        }

        return _PromoteClustersToPlanes(mesh, clusterNormals, clusterFaceLists);
    }

    private static List<SsReceiverPlaneV2> _PromoteClustersToPlanes(
        Mesh mesh,
        List<Vector3d> clusterNormals,
        List<List<int>> clusterFaceLists)
    {
        var planes = new List<SsReceiverPlaneV2>(clusterNormals.Count);
        for (int c = 0; c < clusterNormals.Count; c++)
        {
            var n = clusterNormals[c];
            var faces = clusterFaceLists[c];

            // Area-weighted centroid; when the total area is degenerate,
            // the mean of the first face's vertices is used instead.
            double sx = 0, sy = 0, sz = 0, totArea = 0;

            foreach (var fi in faces)
            {
                var f = mesh.Faces[fi];
                var a = (Point3d)mesh.Vertices[f.A];
                var b = (Point3d)mesh.Vertices[f.B];
                var c2 = (Point3d)mesh.Vertices[f.C];

                double tri;
                Point3d tCenter;

                if (f.IsQuad)
                {
                    var d = (Point3d)mesh.Vertices[f.D];
                    // A quad's area is taken as triangles ABC plus ACD, and its centre is the
                    // plain mean of its four vertices.
                    tri = 0.5 * (Vector3d.CrossProduct(b - a, c2 - a).Length +
                                 Vector3d.CrossProduct(c2 - a, d - a).Length);
                    tCenter = new Point3d(
                        (a.X + b.X + c2.X + d.X) * 0.25,
                        (a.Y + b.Y + c2.Y + d.Y) * 0.25,
                        (a.Z + b.Z + c2.Z + d.Z) * 0.25);
                }
                else
                {
                    tri = 0.5 * Vector3d.CrossProduct(b - a, c2 - a).Length;
                    tCenter = new Point3d(
                        (a.X + b.X + c2.X) / 3.0,
                        (a.Y + b.Y + c2.Y) / 3.0,
                        (a.Z + b.Z + c2.Z) / 3.0);
                }

                sx += tCenter.X * tri;
                sy += tCenter.Y * tri;
                sz += tCenter.Z * tri;
                totArea += tri;
            }

            Point3d centroid;
            // Example: faces of area 0.5 and 1.5 with centres at x=0 and x=4 give a centroid at x
            // = (0·0.5 + 4·1.5)/2 = 3.
            if (totArea > 0)
            {
                // Area-weighted centroid.
                centroid = new Point3d(sx / totArea, sy / totArea, sz / totArea);
            }
            else
            {
                var a = mesh.Faces[faces[0]];
                var pa = (Point3d)mesh.Vertices[a.A];
                var pb = (Point3d)mesh.Vertices[a.B];
                var pc = (Point3d)mesh.Vertices[a.C];
                centroid = (pa + pb + pc) * (1.0 / 3.0);
            }

            // The plane normal is the canonicalised normal of the cluster's first face, so its
            // sign follows the canonical rule rather than the faces' winding.
            var plane = new Plane(centroid, n);
            // Face indices arrive in ascending order because faces were visited in index order.
            planes.Add(new SsReceiverPlaneV2(plane, clusterFaceLists[c]));
        }

        return planes;
    }

    // ---- canonical-negative predicate (Fix B1) ----
    //
    // Compare each component to a small epsilon instead of exact zero.
    // For unit normals, X=Y=Z can't all be 0; the first component that
    // clearly leaves zero decides the sign.
    private static bool CanonicalIsNegative(Vector3d n)
    {
        // Example: for (1e-12, -0.6, 0.8), X counts as zero, so the negative Y decides and the
        // normal is flipped to (-1e-12, 0.6, -0.8).
        if (n.X > 1e-9) return false;
        if (n.X < -1e-9) return true;
        if (n.Y > 1e-9) return false;
        if (n.Y < -1e-9) return true;
        return n.Z < 0;
    }

    // ---- diagnostic ----
    public static string Describe(IReadOnlyList<SsReceiverPlaneV2> planes)
    {
        // Example: planes with 2, 4 and 6 faces give "3 planes, 12 faces total, min=2 max=6
        // avg=4.0"; faces skipped for degenerate normals are not in the total.
        if (planes.Count == 0) return "0 planes";
        int total = 0, maxP = 0, minP;
        minP = int.MaxValue;
        foreach (var p in planes)
        {
            total += p.FaceIndices.Count;
            if (p.FaceIndices.Count > maxP) maxP = p.FaceIndices.Count;
            if (p.FaceIndices.Count < minP) minP = p.FaceIndices.Count;
        }
        return $"{planes.Count} planes, {total} faces total, " +
               $"min={minP} max={maxP} avg={(double)total / planes.Count:F1}";
    }
}
