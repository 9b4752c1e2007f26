using Aperture.Core;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Clipper2Lib;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Drops receiver faces that no analyzed caster can shade under the given sun before the solve.
/// The caster bounding box is swept along the sun onto the receiver's vertical extent. Only faces
/// whose plan bounds overlap that footprint are kept.
///
/// Culling produces a sub-<see cref="Mesh"/> plus a face map. Per-face polygons built against the
/// submesh are re-keyed to the original receiver through <see cref="RemapFacePolys"/>.
/// </summary>
public static class SsSunOccluderCull {
    /// <summary>
    /// Refuse to cull once fewer than this fraction of faces is excluded.
    /// </summary>
    private const double MinExcludedFraction = 0.34;

    /// <param name="receiver">Solve receiver (may be layer-merged).</param>
    /// <param name="analyzedCasters">Caster meshes that actually reach the upload.</param>
    /// <param name="sunDir">Unit sun vector (active frame).</param>
    /// <param name="profile">Optional profiler counters.</param>
    /// <param name="culled">The submesh to solve against; <paramref name="receiver"/> when nothing is worth cutting.</param>
    /// <param name="faceMap"><c>culled</c> face i ⇒ <paramref name="receiver"/> face <c>faceMap[i]</c>; <c>null</c> when uncut.</param>
    /// <returns><c>true</c> iff <paramref name="culled"/> is a genuine submesh.</returns>
    public static bool TryCull(
        Mesh receiver,
        IReadOnlyList<Mesh> analyzedCasters,
        Vector3d sunDir,
        INodeProfileReporter profile,
        out Mesh culled,
        out int[] faceMap) {

        // Both outputs are set before any early return, so a false result always leaves the
        // receiver and a null map.
        culled = receiver;
        faceMap = null;
        if (receiver == null || receiver.Faces.Count == 0) return false;
        if (analyzedCasters == null || analyzedCasters.Count == 0) return false;
        // SweptFootprintXY divides by sunDir.Z, so a zero or near-horizontal sun would give an
        // unbounded sweep.
        if (sunDir.IsZero || Math.Abs(sunDir.Z) < 1e-3) return false;     // near-horizontal sun: no sweep to bound

        var casterBox = BoundingBox.Empty;
        // Null or vertex-less casters are skipped; if every caster is skipped the box stays empty
        // and the cull is declined.
        foreach (var mesh in analyzedCasters) {
            if (mesh == null || mesh.Vertices.Count == 0) continue;
            casterBox.Union(mesh.GetBoundingBox(accurate: true));
        }
        if (!casterBox.IsValid) return false;

        var recBox = receiver.GetBoundingBox(accurate: true);
        if (!recBox.IsValid) return false;

        double grow = SsInteractionExtent.MaxExtentPad();
        // The hull is pushed out by the interaction pad on every edge and on its bounds.
        var hull = new PlanHull(SsInteractionExtent.SweptPlanFootprint(casterBox, sunDir, recBox.Min.Z, recBox.Max.Z, 1e6), grow);
        if (hull.IsValid && profile != null) profile.Add("cull.hull-grow-m", grow);

        LogCorridor(in casterBox, in recBox, sunDir, grow, in hull);

        // Computed even when the hull is valid; it is only read for faces when the hull is
        // invalid.
        var bXy = SweptFootprintXY(casterBox, recBox.Min.Z, recBox.Max.Z, sunDir);   // fallback when the hull is invalid

        int total = receiver.Faces.Count;
        var keep = new bool[total];
        int kept = 0;
        for (int fi = 0; fi < total; fi++) {
            bool overlaps = hull.IsValid
                ? FaceOverlapsHull(receiver, fi, in hull)
                : FaceOverlapsXY(receiver, fi, bXy);
            if (overlaps) { keep[fi] = true; kept++; }
        }
        if (profile != null) profile.Counter("cull.faces-total", total);
        if (profile != null) profile.Counter("cull.faces-kept", kept);
        if (profile != null) profile.Counter("cull.hull-used", hull.IsValid ? 1 : 0);

        // With 1000 faces the limit is 660: keeping 661 declines, keeping 660 or fewer cuts.
        // Keeping none passes, so an empty submesh with an empty map is returned with true.
        if (kept > total * (1d - MinExcludedFraction)) {
            if (profile != null) profile.Counter("cull.declined-not-worthwhile", 1);
            return false;
        }

        // The map is filled in ascending source-face order.
        culled = BuildSubMesh(receiver, keep, kept, out faceMap);
        return true;
    }

    /// <summary>
    /// Re-key the per-face polygons from <c>culled</c> indices back to <c>receiver</c>
    /// indices. Indices outside the map become -1.
    /// </summary>
    public static IReadOnlyList<List<(int FaceIdx, PathD Path)>> RemapFacePolys(
        IReadOnlyList<List<(int FaceIdx, PathD Path)>> facePolys, int[] faceMap) {

        // A null map means the solve ran uncut, so the input is handed back unchanged.
        if (facePolys == null || faceMap == null) return facePolys;
        var remapped = new List<List<(int FaceIdx, PathD Path)>>(facePolys.Count);
        foreach (var list in facePolys) {
            var dst = new List<(int FaceIdx, PathD Path)>(list.Count);
            foreach (var (fi, path) in list)
                dst.Add((fi >= 0 && fi < faceMap.Length ? faceMap[fi] : -1, path));
            remapped.Add(dst);
        }
        return remapped;
    }

    /// <summary>
    /// Axis-aligned plan bounds of the caster box corners swept along the sun direction onto the
    /// receiver's lowest and highest heights.
    /// </summary>
    /// <remarks>Fallback for the plan hull when the hull is invalid.</remarks>
    private static unsafe BoundsXY SweptFootprintXY(BoundingBox caster, double recMinZ, double recMaxZ, Vector3d sunDir) {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;

        // Two values per axis give the 8 caster corners, each projected onto both receiver
        // heights, for 16 plan points.
        double* xs = stackalloc double[2]; xs[0] = caster.Min.X; xs[1] = caster.Max.X;
        double* ys = stackalloc double[2]; ys[0] = caster.Min.Y; ys[1] = caster.Max.Y;
        double* zs = stackalloc double[2]; zs[0] = caster.Min.Z; zs[1] = caster.Max.Z;
        double* zr = stackalloc double[2]; zr[0] = recMinZ; zr[1] = recMaxZ;

        for (int ix = 0; ix < 2; ix++)
            for (int iy = 0; iy < 2; iy++)
                for (int iz = 0; iz < 2; iz++) {
                    double cx = xs[ix], cy = ys[iy], cz = zs[iz];
                    for (int k = 0; k < 2; k++) {
                        // With a corner at z 10, a receiver height of 0 and a unit sun of (0.866,
                        // 0, -0.5): s = (0 - 10) / -0.5 = 20, so px = cx + 17.3.
                        double s = (zr[k] - cz) / sunDir.Z;   // signed param from caster corner to receiver height
                        // A receiver height the sun would reach only by travelling backwards
                        // clamps to the corner itself.
                        if (s < 0) s = 0;
                        double px = cx + s * sunDir.X;
                        double py = cy + s * sunDir.Y;
                        if (px < minX) minX = px;
                        if (px > maxX) maxX = px;
                        if (py < minY) minY = py;
                        if (py > maxY) maxY = py;
                    }
                }

        return new BoundsXY(minX, minY, maxX, maxY);
    }

    /// <summary>Face XY AABB vs footprint; a tri/quad overlaps iff its own AABB does (superset test).</summary>
    private static bool FaceOverlapsXY(Mesh receiver, int fi, BoundsXY b) {
        // The test runs on the face's plan AABB, so it can keep faces that miss the footprint but
        // never drops one that touches it.
        var f = receiver.Faces[fi];
        var v0 = receiver.Vertices[f.A];
        var v1 = receiver.Vertices[f.B];
        var v2 = receiver.Vertices[f.C];
        float fx0 = v0.X, fx1 = v0.X, fy0 = v0.Y, fy1 = v0.Y;
        if (v1.X < fx0) fx0 = v1.X;
        if (v1.X > fx1) fx1 = v1.X;
        if (v2.X < fx0) fx0 = v2.X;
        if (v2.X > fx1) fx1 = v2.X;
        if (v1.Y < fy0) fy0 = v1.Y;
        if (v1.Y > fy1) fy1 = v1.Y;
        if (v2.Y < fy0) fy0 = v2.Y;
        if (v2.Y > fy1) fy1 = v2.Y;
        if (f.IsQuad) {
            var v3 = receiver.Vertices[f.D];
            if (v3.X < fx0) fx0 = v3.X;
            if (v3.X > fx1) fx1 = v3.X;
            if (v3.Y < fy0) fy0 = v3.Y;
            if (v3.Y > fy1) fy1 = v3.Y;
        }
        // The comparisons are strict, so a face exactly touching the footprint edge is kept.
        if (fx1 < b.MinX || fx0 > b.MaxX) return false;
        if (fy1 < b.MinY || fy0 > b.MaxY) return false;
        return true;
    }

    /// <summary>Compact mesh of kept faces with only referenced vertices; <paramref name="faceMap"/>[subFace] = source face.</summary>
    private static Mesh BuildSubMesh(Mesh receiver, bool[] keep, int keptFaces, out int[] faceMap) {
        var sub = new Mesh();
        // Only vertices used by kept faces are copied, in first-use order; positions are copied,
        // while normals and other vertex data are not.
        var remap = new Dictionary<int, int>(keptFaces * 2);
        faceMap = new int[keptFaces];

        int Map(int old) {
            if (remap.TryGetValue(old, out int idx)) return idx;
            idx = sub.Vertices.Add(receiver.Vertices[old]);
            remap[old] = idx;
            return idx;
        }

        int write = 0;
        for (int fi = 0; fi < keep.Length; fi++) {
            if (!keep[fi]) continue;
            var f = receiver.Faces[fi];
            if (f.IsQuad) sub.Faces.AddFace(Map(f.A), Map(f.B), Map(f.C), Map(f.D));
            else sub.Faces.AddFace(Map(f.A), Map(f.B), Map(f.C));
            // faceMap is ascending because faces are visited in source order.
            faceMap[write++] = fi;
        }
        return sub;
    }

    /// <summary>Logs the caster box, receiver extent, sweep length and plan hull used by the cull.</summary>
    private static void LogCorridor(in BoundingBox casterBox, in BoundingBox recBox, Vector3d sunDir, double grow, in PlanHull hull) {
        // Diagnostic only; the sweep length is recomputed here and does not affect the cull.
        double sweepLen = SsInteractionExtent.SweepLen(in casterBox, sunDir, recBox.Min.Z, recBox.Max.Z, 1e6);
        DiagLog.Info(
            $"[SS-V2.CullCorridor] casterBox=[{casterBox.Min.X:F1},{casterBox.Min.Y:F1},{casterBox.Min.Z:F1}..{casterBox.Max.X:F1},{casterBox.Max.Y:F1},{casterBox.Max.Z:F1}] " +
            $"recZ=[{recBox.Min.Z:F1}..{recBox.Max.Z:F1}] " +
            $"sweepLen={sweepLen:F1} " +
            $"grow={grow:F1} hullValid={hull.IsValid} " +
            $"hullPlan=[{hull.MinX:F1},{hull.MinY:F1}..{hull.MaxX:F1},{hull.MaxY:F1}] " +
            $"recPlan=[{recBox.Min.X:F1},{recBox.Min.Y:F1}..{recBox.Max.X:F1},{recBox.Max.Y:F1}]");
    }

    /// <summary>Face XY AABB vs the plan hull (conservative test).</summary>
    private static bool FaceOverlapsHull(Mesh receiver, int fi, in PlanHull hull) {
        var f = receiver.Faces[fi];
        var v0 = receiver.Vertices[f.A];
        var v1 = receiver.Vertices[f.B];
        var v2 = receiver.Vertices[f.C];
        double fx0 = v0.X, fx1 = v0.X, fy0 = v0.Y, fy1 = v0.Y;
        if (v1.X < fx0) fx0 = v1.X;
        if (v1.X > fx1) fx1 = v1.X;
        if (v2.X < fx0) fx0 = v2.X;
        if (v2.X > fx1) fx1 = v2.X;
        if (v1.Y < fy0) fy0 = v1.Y;
        if (v1.Y > fy1) fy1 = v1.Y;
        if (v2.Y < fy0) fy0 = v2.Y;
        if (v2.Y > fy1) fy1 = v2.Y;
        if (f.IsQuad) {
            var v3 = receiver.Vertices[f.D];
            if (v3.X < fx0) fx0 = v3.X;
            if (v3.X > fx1) fx1 = v3.X;
            if (v3.Y < fy0) fy0 = v3.Y;
            if (v3.Y > fy1) fy1 = v3.Y;
        }
        // Like the XY fallback, this uses the face's plan AABB, so it can only keep extra faces.
        return hull.MayOverlap(fx0, fy0, fx1, fy1);
    }

    private readonly struct BoundsXY {
        public readonly double MinX;
        public readonly double MinY;
        public readonly double MaxX;
        public readonly double MaxY;

        public BoundsXY(double minX, double minY, double maxX, double maxY) {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }
    }

    /// <summary>
    /// Convex plan polygon stored as outward half-planes, each pushed out by <c>grow</c>, plus its
    /// grown bounding rectangle.
    /// </summary>
    internal readonly struct PlanHull {
        private readonly double[] _nx;
        private readonly double[] _ny;
        private readonly double[] _d;
        public readonly double MinX;
        public readonly double MinY;
        public readonly double MaxX;
        public readonly double MaxY;
        public readonly bool IsValid;
        private readonly int _count;

        public PlanHull(Point2d[] hull, double grow = 0d) {
            // A readonly struct constructor must assign every field before the early returns, so
            // the invalid state is written first.
            _count = 0;
            _nx = _ny = _d = Array.Empty<double>();
            MinX = MinY = MaxX = MaxY = 0d;
            IsValid = false;
            if (hull == null || hull.Length < 3) return;

            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            // The vertex average lies inside a convex polygon, so it can orient the edge normals
            // whatever the winding.
            double cx = 0d, cy = 0d;
            foreach (var p in hull) {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
                cx += p.X;
                cy += p.Y;
            }
            cx /= hull.Length;
            cy /= hull.Length;

            int n = hull.Length;
            var nx = new double[n];
            var ny = new double[n];
            var d = new double[n];
            int count = 0;
            for (int i = 0; i < n; i++) {
                var p0 = hull[i];
                var p1 = hull[(i + 1) % n];
                double ex = p1.X - p0.X;
                double ey = p1.Y - p0.Y;
                double len = Math.Sqrt(ex * ex + ey * ey);
                // Zero-length edges from repeated points have no normal and are dropped.
                if (len < 1e-9) continue;
                double ux = ey / len;
                double uy = -ex / len;
                // The half-plane is n·p ≤ off, with n the unit edge normal.
                double off = ux * p0.X + uy * p0.Y;
                if (ux * cx + uy * cy > off) {     // orient the normal away from the centroid
                    ux = -ux;
                    uy = -uy;
                    off = -off;
                }
                nx[count] = ux;
                ny[count] = uy;
                // Adding grow moves each edge outward by grow along its unit normal.
                d[count] = off + grow;
                count++;
            }
            // Fewer than three usable edges cannot enclose an area, so the hull stays invalid.
            if (count < 3) return;

            _nx = nx;
            _ny = ny;
            _d = d;
            MinX = minX - grow;
            MinY = minY - grow;
            MaxX = maxX + grow;
            MaxY = maxY + grow;
            IsValid = true;
            _count = count;
        }

        /// <summary>False only when the rectangle lies wholly outside the bounds or outside one half-plane.</summary>
        public bool MayOverlap(double bMinX, double bMinY, double bMaxX, double bMaxY) {
            // The bounds check covers the x and y axes; the loop covers the hull's edge normals.
            if (bMaxX < MinX || bMinX > MaxX || bMaxY < MinY || bMinY > MaxY) return false;
            for (int i = 0; i < _count; i++) {
                double nx = _nx[i];
                double ny = _ny[i];
                // This picks the rectangle corner with the smallest n·p; if even that exceeds d,
                // the whole rectangle is outside that edge.
                double x = nx > 0d ? bMinX : bMaxX;
                double y = ny > 0d ? bMinY : bMaxY;
                if (nx * x + ny * y > _d[i]) return false;
            }
            return true;
        }
    }
}
