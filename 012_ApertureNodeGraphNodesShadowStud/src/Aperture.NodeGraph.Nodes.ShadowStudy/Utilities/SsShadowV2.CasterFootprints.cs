using System.Collections.Concurrent;
using Aperture.NodeGraph.Core;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using Clipper2Lib;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// V2 shadow casting geometry: sun-facing caster faces are projected into the
/// UV frame of the receiver plane they lie on, unioned per plane, and the
/// receiver planes' sun-visible regions are carved where overhead roofs block them.
/// </summary>
public static partial class SsShadowV2
{
    /// <summary>
    /// Per caster mesh, identify faces that face the sun, match each to the
    /// receiver plane it lies on (within <paramref name="planeTol"/>) and project
    /// its vertices into that plane's UV frame. Returns the per-plane unioned
    /// caster footprint.
    /// </summary>
    private static Dictionary<int, PathsD> ExtractCasterFootprintsByPlane(
        Mesh casterMesh,
        IReadOnlyList<SsReceiverPlaneV2> planes,
        Vector3d sunDir,
        double planeTol = 0.5,
        SsInteractionExtent? extent = null)
    {
        var output = new Dictionary<int, PathsD>();
        if (casterMesh.Faces.Count == 0) return output;

        // Face normals are recomputed in place on the caster mesh, replacing any it carried.
        casterMesh.FaceNormals.ComputeFaceNormals();
        // A zero sun vector stays zero, so every dot product below is 0 and every face is skipped.
        var s = sunDir; s.Unitize();

        // Spatial index of receiver-plane world bboxes (inflated by planeTol),
        // used to find candidate planes for a face. The linear scan over all
        // planes is the fallback when no plane has a world bbox.
        var tree = new RTree();
        int indexedCount = 0;
        for (int pi = 0; pi < planes.Count; pi++)
        {
            var b = planes[pi].WorldBbox;
            if (b == null || !b.Value.IsValid) continue;
            var inflated = b.Value;
            inflated.Inflate(planeTol);
            tree.Insert(inflated, pi);
            indexedCount++;
        }
        // Once any plane is indexed, only indexed planes are candidates. A plane without a valid
        // WorldBbox is then never matched.
        bool usePlaneTree = indexedCount > 0;

        for (int fi = 0; fi < casterMesh.Faces.Count; fi++)
        {
            // Half-sphere gate: Dot(n, s) > 0 → face points toward the
            // sun (lit). Dot(n, s) ≤ 0 → face is skipped.
            var faceNormal = (Vector3d)casterMesh.FaceNormals[fi];
            // A degenerate face with a zero-length normal is skipped.
            if (!faceNormal.Unitize()) continue;
            // Edge-on faces (dot exactly 0) are skipped along with back faces.
            if (faceNormal.X * s.X + faceNormal.Y * s.Y + faceNormal.Z * s.Z <= 0) continue;

            var face = casterMesh.Faces[fi];

            // Sun-faced. Match to a receiver plane by 3D position (planar
            // coincidence), not by face normal sign.
            var pA = (Point3d)casterMesh.Vertices[face.A];
            var pB = (Point3d)casterMesh.Vertices[face.B];
            var pC = (Point3d)casterMesh.Vertices[face.C];
            // pD is read only when hasD is true.
            Point3d pD = face.IsQuad ? (Point3d)casterMesh.Vertices[face.D] : default;
            bool hasD = face.IsQuad;

            bool Matches(int pi)
            {
                var p = planes[pi].Frame;
                // Only receiver planes whose normal lies within 15° of world Z (|Z.Z| ≥ cos 15°)
                // can take a caster footprint. All three or four vertices must lie within planeTol
                // of the plane, measured unsigned on either side.
                if (Math.Abs(p.ZAxis.Z) < 0.9659258262890683) return false;
                if (DistFromPlane(pA, p) > planeTol) return false;
                if (DistFromPlane(pB, p) > planeTol) return false;
                if (DistFromPlane(pC, p) > planeTol) return false;
                if (hasD && DistFromPlane(pD, p) > planeTol) return false;
                return true;
            }

            int matchedPi = -1;
            if (usePlaneTree)
            {
                // Candidates from the plane bbox index, verified through the
                // same predicate. Ascending index keeps first-match order.
                var query = BoundingBox.Empty;
                // The face bbox is not inflated. The indexed plane boxes were inflated by
                // planeTol, so a face lying just off a plane still overlaps its box.
                query.Union(pA); query.Union(pB); query.Union(pC);
                if (hasD) query.Union(pD);
                var candidates = new List<int>(8);
                tree.Search(query, (_, args) => candidates.Add(args.Id));
                // Search callbacks arrive in tree order. Sorting makes the lowest matching plane
                // index win, the same plane the linear scan would pick.
                candidates.Sort();
                foreach (var ci in candidates) { if (Matches(ci)) { matchedPi = ci; break; } }
            }
            else
            {
                // No world bboxes: exact O(N) scan.
                for (int pi = 0; pi < planes.Count; pi++)
                    if (Matches(pi)) { matchedPi = pi; break; }
            }
            if (matchedPi < 0) continue;

            // Interaction-extent gate, applied after the plane match.
            if (extent?.IsPlaneActive(matchedPi) == false) continue;

            var frame = planes[matchedPi].Frame;
            var proj = new PathD(face.IsQuad ? 4 : 3);
            AddVertexUVPath(casterMesh, face.A, frame, proj);
            AddVertexUVPath(casterMesh, face.B, frame, proj);
            AddVertexUVPath(casterMesh, face.C, frame, proj);
            if (face.IsQuad)
                AddVertexUVPath(casterMesh, face.D, frame, proj);

            if (!output.TryGetValue(matchedPi, out var planePaths))
            {
                planePaths = [];
                output[matchedPi] = planePaths;
            }
            planePaths.Add(proj);
        }

        // Per-plane union so overlapping caster faces don't double-count area.
        var unioned = new Dictionary<int, PathsD>(output.Count);
        // Only planes that received at least one face have a key, so a missing key means no
        // footprint.
        foreach (var kv in output)
            unioned[kv.Key] = SsClipper2Ops.Union(kv.Value);

        return unioned;
    }

    /// <summary>
    /// Lift 2D clipped paths back into the supplied frame's 3D plane.
    /// Each path becomes a closed Polyline.
    /// </summary>
    private static void LiftPathsToPolylines(PathsD paths, Plane frame, Vector3d sunDir, List<Polyline> output)
    {
        if (paths.Count == 0) return;

        // With magnitude 0 the lift is always zero, so polylines lie exactly on the frame plane.
        var offset = SignedNormalLift(frame.ZAxis, sunDir, 0);

        foreach (var path in paths)
        {
            if (path.Count < 3) continue;
            var poly = new Polyline(path.Count + 1);
            foreach (var pt in path)
                poly.Add(frame.Origin + frame.XAxis * pt.x + frame.YAxis * pt.y + offset);
            // The closing point repeats the first. RegionToPathsD strips it again.
            poly.Add(poly[0]);
            output.Add(poly);
        }
    }

    /// <summary>Convert Stopwatch ticks to milliseconds.</summary>
    private static double TicksToMs(long ticks) =>
        ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

    /// <summary>
    /// Absolute value of the sum of the signed ring areas in <paramref name="paths"/>.
    /// </summary>
    private static double NetArea(PathsD paths)
    {
        double sum = 0;
        foreach (var path in paths)
            sum += Clipper.Area(path);
        // Rings wound opposite to the outer ring subtract. For example, outer +100 with hole −20
        // gives 80.
        return Math.Abs(sum);
    }

    private static void AddVertexUV(Mesh mesh, int vi, Plane frame, List<Point2d> ring)
    {
        var p = (Point3d)mesh.Vertices[vi];
        var rel = p - frame.Origin;
        // These are projections onto the frame axes; the normal component is dropped. With origin
        // (0,0,2) and world X/Y axes, vertex (3,4,2.3) maps to (3,4).
        var u = rel.X * frame.XAxis.X + rel.Y * frame.XAxis.Y + rel.Z * frame.XAxis.Z;
        var v = rel.X * frame.YAxis.X + rel.Y * frame.YAxis.Y + rel.Z * frame.YAxis.Z;
        ring.Add(new Point2d(u, v));
    }

    private static List<Polyline> PathsDToPolylines(PathsD paths)
    {
        var polys = new List<Polyline>(paths.Count);
        foreach (var path in paths)
        {
            if (path.Count < 3) continue;
            var poly = new Polyline(path.Count + 1);
            // Points stay in UV space at z = 0; they are not lifted to world.
            foreach (var pt in path) poly.Add(new Point3d(pt.x, pt.y, 0));
            poly.Add(poly[0]);
            polys.Add(poly);
        }
        return polys;
    }

    private static double DistFromPlane(Point3d p, Plane plane)
    {
        var d = p - plane.Origin;
        double dist = d.X * plane.ZAxis.X + d.Y * plane.ZAxis.Y + d.Z * plane.ZAxis.Z;
        return dist < 0 ? -dist : dist;
    }

    private static void AddVertexUVPath(Mesh mesh, int vi, Plane frame, PathD ring)
    {
        var p = (Point3d)mesh.Vertices[vi];
        var rel = p - frame.Origin;
        var u = rel.X * frame.XAxis.X + rel.Y * frame.XAxis.Y + rel.Z * frame.XAxis.Z;
        var v = rel.X * frame.YAxis.X + rel.Y * frame.YAxis.Y + rel.Z * frame.YAxis.Z;
        ring.Add(new PointD(u, v));
    }

    private static PathsD RegionToPathsD(IReadOnlyList<Polyline> rings)
    {
        var paths = new PathsD(rings.Count);
        foreach (var r in rings)
        {
            var path = new PathD(r.Count);
            int n = r.Count;
            // A duplicated closing point is removed so Clipper sees each vertex once.
            if (n > 1 && r[0] == r[n - 1]) n--;
            for (int i = 0; i < n; i++) path.Add(new PointD(r[i].X, r[i].Y));
            paths.Add(path);
        }
        return paths;
    }

    /// <summary>
    /// Lift offset for shadow polylines. Zero when <paramref name="magnitude"/>
    /// is zero; horizontal receivers (|planeZ.Z| ≥ cos 15°) get a world-Z lift of
    /// <paramref name="magnitude"/>; all other receivers get no offset.
    /// </summary>
    private static Vector3d SignedNormalLift(Vector3d planeZ, Vector3d sunDir, double magnitude)
    {
        if (magnitude == 0) return Vector3d.Zero;
        // Floor / ceiling (planeZ ≈ ±Z) — Z-axis lift.
        if (Math.Abs(planeZ.Z) >= 0.9659258262890683)
            return new Vector3d(0, 0, magnitude);
        // Vertical wall or tilted receiver — no offset.
        return Vector3d.Zero;
    }

    private static double SignedArea(IReadOnlyList<Point2d> ring)
    {
        double area = 0.0;
        int n = ring.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            // Shoelace sum. A counter-clockwise unit square gives +1, and an empty ring gives 0.
            area += (ring[j].X + ring[i].X) * (ring[j].Y - ring[i].Y);
        }
        return -area * 0.5;
    }

    private static bool PointInRing(Point2d p, IReadOnlyList<Point2d> ring)
    {
        var inside = false;
        int n = ring.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            // Even-odd crossing test along +X.
            if (((ring[i].Y > p.Y) != (ring[j].Y > p.Y)) &&
                (p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y + 1e-30) + ring[i].X))
            {
                inside = !inside;
            }
        }
        return inside;
    }

    // ----- Hidden-receiver layer helpers -----

    /// <summary>
    /// True when <paramref name="lay"/> is a hidden-receiver layer: it occludes
    /// the sun but does not receive shadow.
    /// </summary>
    public static bool IsHiddenReceiverLayer(SsMassLayer? lay)
        => lay is { Occludes: true, ReceivesShadow: false };

    /// <summary>
    /// Per-plane mask: <c>true</c> iff every subject face of the plane belongs
    /// to a hidden-receiver layer (resolved via
    /// <see cref="SsShadowAreasCompute.ReceiverLayerIndexForFace"/>). A plane
    /// that also has a face from a visible layer is never flagged.
    /// </summary>
    public static bool[] HiddenReceiverPlaneMask(
        IReadOnlyList<List<(int faceIndex, PathD tri)>> perPlaneFacePolys,
        SsBakedStack baked)
    {
        // A null input yields an empty mask.
        var mask = new bool[perPlaneFacePolys?.Count ?? 0];
        if (perPlaneFacePolys is null) return mask;

        // Only relevant when the scene has hidden-receiver layers at all.
        bool anyHidden = false;
        foreach (var (lay, _) in baked.CasterMeshes)
            if (IsHiddenReceiverLayer(lay)) { anyHidden = true; break; }
        if (!anyHidden) return mask;

        for (int pi = 0; pi < perPlaneFacePolys.Count; pi++)
        {
            var subjectFaces = perPlaneFacePolys[pi];
            if (subjectFaces is null || subjectFaces.Count == 0) continue; // 0 subjects: not flagged

            bool allHidden = true;
            foreach (var (faceIndex, _) in subjectFaces)
            {
                int li = SsShadowAreasCompute.ReceiverLayerIndexForFace(baked, faceIndex);
                // A face whose layer index is out of range counts as visible and clears the
                // plane's flag.
                if (li < 0 || li >= baked.CasterMeshes.Count
                    || !IsHiddenReceiverLayer(baked.CasterMeshes[li].Item1))
                {
                    allHidden = false;
                    break;
                }
            }
            mask[pi] = allHidden;
        }
        return mask;
    }

    /// <summary>
    /// Excludes hidden-receiver planes (see <see cref="HiddenReceiverPlaneMask"/>)
    /// from the per-layer shadow geometry. For every layer whose clipped shadows
    /// include an entry owned by a hidden plane, the mesh and outline loops are
    /// rebuilt from the remaining entries. The input lists are never written:
    /// when any layer changes, <paramref name="meshes"/> and
    /// <paramref name="loops3D"/> are rebound to copies holding the rebuilt layers.
    /// </summary>
    public static void ExcludeHiddenReceiverPlanes(
        SsShadowV2Result result,
        bool[] hiddenPlanes,
        Vector3d sunDir,
        INodeProfileReporter? profile,
        ref IReadOnlyList<Mesh> meshes,
        ref IReadOnlyList<List<Polyline>> loops3D)
    {
        bool any = false;
        foreach (var h in hiddenPlanes) if (h) { any = true; break; }
        if (!any)
            return;

        // Layers beyond the shorter of the two counts are left unchanged.
        int n = Math.Min(result.PerLayerNetClipped.Count, meshes.Count);

        // Copy-on-first-drop per layer; layers without hidden-plane entries
        // stay as they are.
        Mesh[]? newMeshes = null;
        List<Polyline>[]? newLoops = null;
        for (int g = 0; g < n; g++)
        {
            var annuli = result.PerLayerNetClipped[g];
            List<SsClippedShadow2D>? kept = null;
            for (int ai = 0; ai < annuli.Count; ai++)
            {
                int pi = annuli[ai].PlaneIndex;
                // Plane indices outside the mask are kept.
                bool drop = pi >= 0 && pi < hiddenPlanes.Length && hiddenPlanes[pi];
                if (drop)
                {
                    // On the first dropped entry, the entries before it are copied. Later
                    // surviving entries are then appended.
                    kept ??= [.. annuli.GetRange(0, ai)];
                    continue;
                }
                kept?.Add(annuli[ai]);
            }
            if (kept is null) continue;

            // Both lists are copied once, on the first changed layer, so layer indices stay
            // aligned between meshes and loops.
            newMeshes ??= _CopyOfList(meshes);
            newLoops ??= _CopyOfList(loops3D);
            var mesh = new Mesh();
            var loops = new List<Polyline>();
            // A layer whose entries were all dropped gets an empty mesh and no loops.
            if (kept.Count > 0)
            {
                TriangulateAndLift(
                    result.Planes, kept, mesh, 0.0, sunDir,
                    profile ?? NodeProfileReporter.Null, $"geo.hidden-lift-{g}",
                    result.FaceSnap, null);
                if (mesh.Vertices.Count > 0) { mesh.Normals.ComputeNormals(); mesh.Compact(); }
                LiftOutlineLoops(kept, result.Planes, sunDir, result.FaceSnap, loops);
            }
            newMeshes[g] = mesh;
            newLoops[g] = loops;
        }

        if (newMeshes != null && newLoops != null)
        {
            meshes = newMeshes;
            loops3D = newLoops;
        }
    }

    private static T[] _CopyOfList<T>(IReadOnlyList<T> src)
    {
        var dst = new T[src.Count];
        for (int i = 0; i < src.Count; i++) dst[i] = src[i];
        return dst;
    }

    /// <summary>
    /// Expand a per-LAYER hidden mask to a per-FACE mask using the layers'
    /// contiguous face ranges starting at <paramref name="faceOffsets"/>; the
    /// last layer's range ends at <paramref name="buildingFaceCount"/>.
    /// Returns null when no layer is hidden or <paramref name="totalFaces"/> is
    /// not positive.
    /// </summary>
    internal static bool[]? BuildHiddenFaceMask(
        IReadOnlyList<bool> layerHidden,
        IReadOnlyList<int> faceOffsets,
        int buildingFaceCount,
        int totalFaces)
    {
        bool any = false;
        foreach (var b in layerHidden) { if (b) { any = true; break; } }
        if (!any || totalFaces <= 0) return null;

        var mask = new bool[totalFaces];
        int n = Math.Min(layerHidden.Count, faceOffsets.Count);
        for (int li = 0; li < n; li++)
        {
            if (!layerHidden[li]) continue;
            int start = faceOffsets[li];
            // The last layer ends at buildingFaceCount, so faces at or past it are never flagged.
            // For example, offsets [0,10,25], building count 40 and hidden [F,T,F] flag faces
            // 10–24.
            int end = (li + 1 < n) ? faceOffsets[li + 1] : buildingFaceCount;
            // Negative indices and indices at or past totalFaces are skipped.
            for (int fi = start; fi < end && fi < totalFaces; fi++)
                if (fi >= 0) mask[fi] = true;
        }
        return mask;
    }

    /// <summary>
    /// Build the receiver-face filter: a face contributes as a receiver unless
    /// it belongs to a hidden-receiver layer. Returns null when the scene has
    /// no hidden-receiver layers.
    /// </summary>
    public static Func<int, bool>? ReceiverFaceContributes(
        SsBakedStack baked, int[]? cullFaceMap, int preCullFaceCount)
    {
        var layerHidden = new bool[baked.CasterMeshes.Count];
        for (int li = 0; li < layerHidden.Length; li++)
            layerHidden[li] = IsHiddenReceiverLayer(baked.CasterMeshes[li].Item1);
        // Per-layer hidden mask expanded to face space via the contiguous
        // build-order ranges.
        var layerHiddenFaces = BuildHiddenFaceMask(
            layerHidden, baked.CasterFaceOffsets, baked.BuildingFaceCount, preCullFaceCount);

        // No hidden-receiver layers → nothing to exclude.
        if (layerHiddenFaces is null) return null;

        // Face is a receiver ⇔ its owning face is not hidden; with a cull map
        // the face index is first mapped back to the pre-cull index.
        return cullFaceMap is null
            ? fi => fi < 0 || fi >= layerHiddenFaces.Length || !layerHiddenFaces[fi]
            : fi =>
            {
                // The uint cast also sends negative indices to -1. An unmapped face counts as a
                // receiver.
                int owner = (uint)fi < (uint)cullFaceMap.Length ? cullFaceMap[fi] : -1;
                return owner < 0 || owner >= layerHiddenFaces.Length || !layerHiddenFaces[owner];
            };
    }

    /// <summary>
    /// Carves each vertical receiver plane's sun-visible region where an
    /// upward-facing roof plane lies above it. Horizontal roof planes at or
    /// above <c>MinRoofElevation</c> supply world-XY plan footprints; for every
    /// ring of a vertical plane, the along-wall intervals covered by a roof on
    /// both sides of the wall are cut out between just below the ring and the
    /// roof elevation. Non-vertical planes are passed through uncarved.
    /// </summary>
    public static IReadOnlyList<SsReceiverPlaneV2> CarveInteriorRegions(
        IReadOnlyList<SsReceiverPlaneV2> planes,
        Mesh receiver,
        INodeProfileReporter? profile = null,
        SsShadowTraceContext? trace = null,
        SsFilterLedger? ledger = null)
    {
        profile ??= NodeProfileReporter.Null;
        int count = planes.Count;
        var output = new SsReceiverPlaneV2[count];
        if (count == 0) return output;
        // Notes are collected only when tracing is requested. The bag is concurrent because the
        // carve loop runs in parallel.
        var traceNotes = trace is { Planes.Count: > 0 } ? new ConcurrentBag<string>() : null;

        // Horizontal planes at or above MinRoofElevation, each with its plane
        // index, elevation, world-XY footprint and footprint bbox.
        var roofs = new List<(int planeId, double elevation, PathsD footprint, BoundingBox bbox)>();

        for (int pi = 0; pi < count; pi++)
        {
            var plane = planes[pi];
            if (Math.Abs(plane.Frame.ZAxis.Z) < 0.9659258262890683) continue;
            // The occluding region is preferred when present. Elevation is the frame origin's Z,
            // even for planes tilted up to 15°.
            var occluding = plane.Region2DOccluding ?? plane.Region2D;
            if (occluding == null || occluding.Count == 0) continue;
            double elevation = plane.Frame.Origin.Z;
            if (elevation < MinRoofElevation) continue;

            // World-XY footprint of the plane's region.
            var frame = plane.Frame;
            var footprint = new PathsD();
            var uvBbox = BoundingBox.Empty;
            foreach (var poly in occluding)
            {
                int n = poly.Count;
                if (n > 1 && poly[0] == poly[n - 1]) n--;
                if (n < 3) continue;
                var p = new PathD(n);
                for (int i = 0; i < n; i++)
                {
                    // These are world X and Y of the UV point. Dropping world Z gives the plan
                    // footprint.
                    double u = frame.Origin.X + frame.XAxis.X * poly[i].X + frame.YAxis.X * poly[i].Y;
                    double v = frame.Origin.Y + frame.XAxis.Y * poly[i].X + frame.YAxis.Y * poly[i].Y;
                    p.Add(new PointD(u, v));
                    uvBbox.Union(new Point3d(u, v, 0));
                }
                footprint.Add(p);
            }
            if (footprint.Count > 0)
                roofs.Add((pi, elevation, footprint, uvBbox));
        }

        int carvedPlanes = 0;
        long roofPairs = 0, intervals = 0;
        using var carveTimer = ProfileTimer.Start(profile, "interior-carve.ms");
        // Each iteration writes only output[pi]. Shared counters go through Interlocked, and the
        // roofs list is only read here. Trace-note order is therefore not deterministic.
        Parallel.For(0, count, pi =>
        {
            var plane = planes[pi];
            var ring = plane.Region2DSunVisible ?? plane.Region2D;
            // A plane with no ring is passed through as-is, without WithSunVisible.
            if (ring == null || ring.Count == 0) { output[pi] = plane; ledger?.Record(SsFilterLedger.Stage.InteriorCarve, pi, SsFilterLedger.Verdict.Skipped); return; }

            var frame = plane.Frame;
            if (OrientationClassifier.Classify(frame.ZAxis) != "vertical")
            {
                // Non-vertical receivers are never carved.
                output[pi] = plane.WithSunVisible(ring);
                ledger?.Record(SsFilterLedger.Stage.InteriorCarve, pi, SsFilterLedger.Verdict.Kept);
                return;
            }

            // Horizontal along-wall direction t2 (perpendicular to the wall
            // normal n2 in plan).
            var n2 = frame.ZAxis;
            // t2 is the wall normal rotated 90° in plan. A normal with no horizontal part gives a
            // zero t2, and the plane is kept uncarved.
            var t2 = new Vector3d(-n2.Y, n2.X, 0);
            if (!t2.Unitize()) { output[pi] = plane.WithSunVisible(ring); ledger?.Record(SsFilterLedger.Stage.InteriorCarve, pi, SsFilterLedger.Verdict.Kept); return; }

            double ox = frame.Origin.X, oy = frame.Origin.Y;
            var cut = new PathsD();

            bool tn = traceNotes != null && trace!.Planes.Contains(pi);
            long localPairs = 0;
            long localIntervals = 0;
            foreach (var loop in ring)
            {
                // Along-wall (t) and vertical (z) extent of this ring.
                double refT = double.MaxValue, refTmax = double.MinValue;
                double rMinZ = double.MaxValue, rMaxZ = double.MinValue;
                foreach (var pt in loop)
                {
                    double wx = frame.Origin.X + frame.XAxis.X * pt.X + frame.YAxis.X * pt.Y;
                    double wy = frame.Origin.Y + frame.XAxis.Y * pt.X + frame.YAxis.Y * pt.Y;
                    double wz = frame.Origin.Z + frame.XAxis.Z * pt.X + frame.YAxis.Z * pt.Y;
                    double t = (wx - ox) * t2.X + (wy - oy) * t2.Y;
                    if (t < refT) refT = t;
                    if (t > refTmax) refTmax = t;
                    if (wz < rMinZ) rMinZ = wz;
                    if (wz > rMaxZ) rMaxZ = wz;
                }
                // Rings with no along-wall width or no height cannot be carved and are skipped.
                if (refTmax <= refT || rMaxZ <= rMinZ) continue;

                double midX = ox + t2.X * (refT + refTmax) * 0.5;
                double midY = oy + t2.Y * (refT + refTmax) * 0.5;
                if (tn) traceNotes!.Add($"plane {pi}: ring t=[{refT:F2},{refTmax:F2}] z=[{rMinZ:F2},{rMaxZ:F2}] n=({n2.X:F2},{n2.Y:F2}) mid=({midX:F1},{midY:F1})");
                foreach (var (roofId, elevation, footprint, u) in roofs)
                {
                    // The roof must sit more than MinRoofElevation above the ring's lowest point.
                    // This constant also serves as a clearance here.
                    if (elevation <= rMinZ + MinRoofElevation) continue; // too close above the ring base
                    if (elevation >= rMaxZ - 0.05) continue;             // at/above the ring top
                    // Cheap reject: the ring's plan segment is tested against the roof footprint
                    // bbox grown by PassThroughMargin.
                    var a = new Point3d(ox + t2.X * refT, oy + t2.Y * refT, 0);
                    var b = new Point3d(ox + t2.X * refTmax, oy + t2.Y * refTmax, 0);
                    if (Math.Max(a.X, b.X) < u.Min.X - PassThroughMargin) continue;
                    if (Math.Min(a.X, b.X) > u.Max.X + PassThroughMargin) continue;
                    if (Math.Max(a.Y, b.Y) < u.Min.Y - PassThroughMargin) continue;
                    if (Math.Min(a.Y, b.Y) > u.Max.Y + PassThroughMargin) continue;
                    localPairs++;
                    // Coverage is taken on side +1 and side -1 of the wall. A carve needs both, so
                    // a roof reaching only one side of the wall cuts nothing.
                    var front = _CoverageIntervals(footprint, ox, oy, t2, n2, refT, refTmax, 1);
                    if (front.Count == 0) continue;
                    var back = _CoverageIntervals(footprint, ox, oy, t2, n2, refT, refTmax, -1);
                    if (back.Count == 0) continue;

                    long before = localIntervals;
                    foreach (var (f0, f1) in front)
                    {
                        foreach (var (b0, b1) in back)
                        {
                            // A carve interval is the overlap of a front and a back interval. For
                            // example, front [0,4] and back [1,6] give [1,4]. Overlaps shorter
                            // than 0.05 are dropped.
                            double lo = Math.Max(f0, b0);
                            double hi = Math.Min(f1, b1);
                            if (hi - lo < 0.05) continue;
                            localIntervals++;
                            if (tn) traceNotes!.Add($"plane {pi}: roof q{roofId} z={elevation:F2} CARVES t=[{lo:F2},{hi:F2}] (ring t=[{refT:F2},{refTmax:F2}] z=[{rMinZ:F2},{rMaxZ:F2}])");
                            // The rectangle starts 1.0 below the ring base so the difference
                            // removes the base edge completely. It stops at the roof elevation, so
                            // wall above the roof stays sun-visible.
                            cut.Add(_RectUV(frame, ox, oy, t2, lo, hi, rMinZ - 1.0, elevation));
                        }
                    }
                    if (tn && localIntervals > before)
                        _DumpRoofPolysNear(traceNotes!, pi, roofId, footprint, midX, midY);
                }
            }

            if (cut.Count == 0) { output[pi] = plane.WithSunVisible(ring); ledger?.Record(SsFilterLedger.Stage.InteriorCarve, pi, SsFilterLedger.Verdict.Kept); return; }
            // NonZero union merges overlapping rectangles from several roofs and rings into one
            // cut region.
            var cutUnion = Clipper.Union(cut, FillRule.NonZero);
            var carvedPaths = SsClipper2Ops.Difference(RegionToPathsD(ring), cutUnion);
            var carved = PathsDToPolylines(carvedPaths);
            output[pi] = plane.WithSunVisible(carved);
            Interlocked.Increment(ref carvedPlanes);
            // A plane is Dropped when the difference leaves no ring, and Reduced otherwise.
            ledger?.Record(SsFilterLedger.Stage.InteriorCarve, pi, carved.Count == 0 ? SsFilterLedger.Verdict.Dropped : SsFilterLedger.Verdict.Reduced);
            // Pair and interval counts are added only for planes that produced a cut. Work on
            // planes that cut nothing is not counted.
            Interlocked.Add(ref roofPairs, localPairs);
            Interlocked.Add(ref intervals, localIntervals);
        });

        // A failed write is ignored, and each traced call overwrites the same file.
        try
        {
            // Best-effort trace dump to the temp directory.
            if (traceNotes is { IsEmpty: false })
                System.IO.File.WriteAllLines(System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(), "shadow-carve-trace.txt"), traceNotes);
        }
        catch { }
        profile.Counter("interior-carve.roofs", (long)roofs.Count);
        profile.Counter("interior-carve.planes-carved", (long)carvedPlanes);
        profile.Counter("interior-carve.roof-pairs", roofPairs);
        profile.Counter("interior-carve.intervals", intervals);
        return output;
    }
}
