using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Rhino.Collections;
using Clipper2Lib;
using Rhino.Geometry;
using Aperture.Bim;
using Aperture.Core;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Point2d = Rhino.Geometry.Point2d;
using Point3d = Rhino.Geometry.Point3d;
using Vector3d = Rhino.Geometry.Vector3d;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Shell.Threading;
using Mesh = Rhino.Geometry.Mesh;
using ComputeSharp;
using Polyline = Rhino.Geometry.Polyline;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>Canonical occlusion &amp; sun shadow pipeline.</summary>
public static partial class SsShadowV2
{
    /// <summary>
    /// Shared resolve prefix: v2 cache probe, then
    /// cluster -> orientation filter -> <c>_BuildRegions</c>. Returns false
    /// when no receiver plane survives the orientation filter. When a bake
    /// key is given, the resolved planes and per-plane face polygons
    /// (including empty results) are written back to the cache.
    /// </summary>
    private static bool _ResolvePlanesAndRegions(
        Mesh receiver,
        SsBakedStack bakedKey,
        bool includeHorizontal,
        bool includeVertical,
        bool includeAngled,
        Func<int, bool> receiverFaceContributes,
        SsWallClock wall,
        INodeProfileReporter profile,
        out IReadOnlyList<SsReceiverPlaneV2> planesWithRegions,
        out IReadOnlyList<List<(int faceIdx, PathD f)>> perPlaneFacePolys,
        out int orientationDropped)
    {
        orientationDropped = 0;
        if (bakedKey != null &&
            SsShadowV2Cache.TryGet(
                bakedKey,
                includeHorizontal,
                includeVertical,
                includeAngled,
                out planesWithRegions,
                out perPlaneFacePolys) &&
            planesWithRegions != null && perPlaneFacePolys != null)
        {
            profile.Counter("v2.cache-hit", 1);
            // On a cache hit, an empty cached plane list means the orientation filter dropped
            // every plane earlier. Returning false keeps the hit consistent with the miss path.
            // orientationDropped stays 0 on a hit.
            return planesWithRegions.Count != 0;
        }
        profile.Counter("v2.cache-miss", 1);

        IReadOnlyList<SsReceiverPlaneV2> fullPlanes;
        using (wall.Phase("core.cluster-ms"))
        using (DiagLog.Time("[SS-V2.Cluster]"))
            fullPlanes = SsReceiverPlanesV2.Cluster(receiver);

        var kept = new List<SsReceiverPlaneV2>(fullPlanes.Count);
        foreach (var p in fullPlanes)
            if (OrientationClassifier.IsEnabled(
                    p.Frame.ZAxis, includeHorizontal, includeVertical, includeAngled))
                kept.Add(p);
        // This counts the clustered planes the orientation flags removed. For example, 12
        // clustered and 9 kept gives 3.
        orientationDropped = fullPlanes.Count - kept.Count;

        if (kept.Count == 0)
        {
            // The empty outcome is cached as well, so a repeated call with the same key and flags
            // skips clustering.
            if (bakedKey != null)
            {
                SsShadowV2Cache.Set(
                    bakedKey,
                    includeHorizontal,
                    includeVertical,
                    includeAngled,
                    new List<SsReceiverPlaneV2>(0),
                    new List<List<(int faceIdx, PathD f)>>(0));
            }
            // Empty arrays rather than null let callers read Count without a null check.
            planesWithRegions = Array.Empty<SsReceiverPlaneV2>();
            perPlaneFacePolys = Array.Empty<List<(int faceIdx, PathD f)>>();
            return false;
        }

        List<List<(int faceIdx, PathD f)>> builtFacePolys;
        using (wall.Phase("core.build-regions-ms"))
        using (DiagLog.Time($"[SS-V2.BuildRegions] {kept.Count} planes"))
            planesWithRegions = _BuildRegions(
                kept,
                receiver,
                out builtFacePolys,
                receiverFaceContributes,
                profile);
        perPlaneFacePolys = builtFacePolys;
        if (bakedKey != null)
        {
            SsShadowV2Cache.Set(
                bakedKey,
                includeHorizontal,
                includeVertical,
                includeAngled,
                planesWithRegions,
                perPlaneFacePolys);
        }
        return true;
    }
    
    /// <summary>
    /// Build 3D debug polyline loops from the receiver-parameterized 2D regions:
    /// existence and sun-visible, each mapped through the plane frame and
    /// lifted with <c>SignedNormalLift(planeN, sun, 0)</c>.
    /// </summary>
    private static (List<Polyline>
        Existence,
        List<Polyline>
        Occ) _BuildRegionDebugCurves(
        IReadOnlyList<SsReceiverPlaneV2> planesWithRegions,
        Vector3d sunDir)
    {
        var existence = new List<Polyline>();
        foreach (var pl in planesWithRegions)
        {
            if (pl.Region2D == null || pl.Region2D.Count == 0) continue;
            var f = pl.Frame;
            Vector3d lift = SignedNormalLift(f.ZAxis, sunDir, 0);
            foreach (var loop in pl.Region2D)
            {
                if (loop.Count < 3) continue;
                // The capacity is one extra for the repeated closing point.
                var pts = new Polyline(loop.Count + 1);
                foreach (var q in loop)
                    pts.Add(f.Origin + f.XAxis * q.X + f.YAxis * q.Y + lift);
                // Repeating the first point closes the polyline.
                pts.Add(pts[0]);
                existence.Add(pts);
            }
        }

        var occ = new List<Polyline>();
        foreach (var pl in planesWithRegions)
        {
            var regionSunVisible = pl.Region2DSunVisible;
            if (regionSunVisible == null || regionSunVisible.Count == 0) continue;
            var f = pl.Frame;
            Vector3d lift = SignedNormalLift(f.ZAxis, sunDir, 0);
            foreach (var poly in regionSunVisible)
            {
                if (poly.Count < 3) continue;
                var pts = new Polyline(poly.Count + 1);
                foreach (var pt in poly)
                    pts.Add(f.Origin + f.XAxis * pt.X + f.YAxis * pt.Y + lift);
                pts.Add(pts[0]);
                occ.Add(pts);
            }
        }

        return (existence, occ);
    }

    /// <summary>
    /// Per-plane ring filtering (despike, opening, minimum-area gate) with
    /// census reporting, then per-layer triangulate + lift emission and the
    /// lifted 3D outline loops. The per-layer clipped lists are updated in place.
    /// </summary>
    internal static void FilterRingsAndBuildGeometry(
        IReadOnlyList<SsReceiverPlaneV2> planes,
        List<List<SsClippedShadow2D>> perLayerNetClipped,
        List<Mesh> meshes,
        List<List<Polyline>> perLayerLoops3D,
        Vector3d sunDir,
        SsFaceSnapIndex faceSnap,
        double minRingAreaSceneUnits,
        INodeProfileReporter profile,
        SsShadowTraceContext? trace = null)
    {
        var census = default(RingFilterCensus);
        for (int layerIdx = 0; layerIdx < perLayerNetClipped.Count; layerIdx++)
        {
            var netClipped = perLayerNetClipped[layerIdx];
            for (int gi = 0; gi < netClipped.Count; gi++)
            {
                var s = netClipped[gi];
                // Empty ring sets are left unchanged and add nothing to the census.
                if (s.Rings.Count == 0) continue;               // empty-plane guard
                var filtered = _FilterPlaneRings(
                    s.Rings,
                    minRingAreaSceneUnits,
                    out var planeCensus);
                _AddCensus(ref census, in planeCensus);
                _SampleRingLoss(profile, layerIdx, s.PlaneIndex, in planeCensus,
                    minRingAreaSceneUnits);
                // The entry is replaced in place, keeping its plane index, so callers see the
                // filtered rings.
                netClipped[gi] = new SsClippedShadow2D(s.PlaneIndex, filtered);
            }
        }
        // Totals are reported once, after every layer and plane has been filtered.
        _ReportCensus(profile, in census, minRingAreaSceneUnits);

        // Per-layer triangulate + lift, then the 3D signed-normal outline loops.
        for (int layerIdx = 0; layerIdx < perLayerNetClipped.Count; layerIdx++)
        {
             // meshes and perLayerLoops3D are indexed in parallel with perLayerNetClipped. Each
             // needs at least as many entries.
             TriangulateAndLift(
                 planes, perLayerNetClipped[layerIdx], meshes[layerIdx], 0, sunDir,
                 profile, $"lift.layer-{layerIdx}", faceSnap, trace);
             // Normals and compaction run only when triangulation produced vertices for this
             // layer.
             if (meshes[layerIdx].Vertices.Count > 0)
             {
                meshes[layerIdx].Normals.ComputeNormals();
                meshes[layerIdx].Compact();
             }            

            LiftOutlineLoops(perLayerNetClipped[layerIdx], planes, sunDir, faceSnap, perLayerLoops3D[layerIdx]);
        }
    }

    private static void _AddCensus(ref RingFilterCensus total, in RingFilterCensus plane)
    {
        total.RingsIn += plane.RingsIn;
        total.SpikeVerts += plane.SpikeVerts;
        total.DespikeDropped += plane.DespikeDropped;
        total.OpeningLost += plane.OpeningLost;
        total.BelowThreshold += plane.BelowThreshold;
        total.Kept += plane.Kept;
        total.OpeningRejected += plane.OpeningRejected;
        total.AreaIn += plane.AreaIn;
        total.AreaOpened += plane.AreaOpened;
        total.AreaKept += plane.AreaKept;
    }

    private static void _ReportCensus(
        INodeProfileReporter profile,
        in RingFilterCensus total,
        double minRingAreaSceneUnits)
    {
        profile.Add("rings.min-area-scene", minRingAreaSceneUnits);
        profile.Counter("rings.in", total.RingsIn);
        profile.Counter("rings.kept", total.Kept);
        profile.Counter("rings.despike-dropped", total.DespikeDropped);
        profile.Counter("rings.opening-lost", total.OpeningLost);
        profile.Counter("rings.opening-rejected", total.OpeningRejected);
        profile.Counter("rings.dropped-below-threshold", total.BelowThreshold);
        profile.Counter("rings.spike-verts-removed", total.SpikeVerts);
        profile.Add("rings.area-in", total.AreaIn);
        profile.Add("rings.area-kept", total.AreaKept);
        // Clamped at zero because the mitered outset can leave slightly more area than went in.
        profile.Add("rings.opening-area-lost", Math.Max(0d, total.AreaIn - total.AreaOpened));
    }

    /// <summary>Lossy ring gates produce counters and diagnostics only.</summary>
    private static void _SampleRingLoss(
        INodeProfileReporter profile,
        int layerIndex,
        int planeIndex,
        in RingFilterCensus census,
        double minRingAreaSceneUnits)
    {
        // A sample is emitted only if the opening was rejected or lost more than max(minRing,
        // 1e-9). For example, with minRing 0.05, an area change from 10 to 9.97 is a loss of 0.03,
        // so nothing is sampled.
        double loss = census.AreaIn - census.AreaOpened;
        if (census.OpeningRejected == 0 &&
            loss <= Math.Max(minRingAreaSceneUnits, 1e-9))
        {
            return;
        }

        // `in` parameters cannot be captured by a lambda, so the census is copied to a local
        // first.
        var snapshot = census;
        profile.Sample("rings.opening-loss", () => new
        {
            layerIndex,
            planeIndex,
            ringsIn = snapshot.RingsIn,
            kept = snapshot.Kept,
            areaIn = snapshot.AreaIn,
            areaOpened = snapshot.AreaOpened,
            areaKept = snapshot.AreaKept,
            openingRejected = snapshot.OpeningRejected != 0
        });
    }

    /// <summary>
    /// Per-ring despike (in face-plane 2D): removes one vertex per pass — a
    /// vertex coincident with its successor, or the tip of a near-antiparallel
    /// fold-back spike — and rescans from the start after each removal, so
    /// vertices made adjacent by a removal are examined again. Returns null
    /// when fewer than 3 vertices survive. <paramref name="removed"/> =
    /// vertices dropped (diagnostic).
    /// </summary>
    internal static IReadOnlyList<Point2d>? _Despike(
        IReadOnlyList<Point2d> ring, out long removed)
    {
        removed = 0;
        if (ring.Count < 3) return null;
        var cur = new List<Point2d>(ring);
        bool changed = true;
        // The loop stops when a full pass removes nothing or the ring falls below 3 vertices. Each
        // removal costs a rescan, so work can grow quadratically with spikes.
        while (changed && cur.Count >= 3)
        {
            changed = false;
            for (int i = 0; i < cur.Count; i++)
            {
                // Modular indices make the first and last vertices neighbours of each other.
                var prev = cur[(i - 1 + cur.Count) % cur.Count];
                var ci = cur[i];
                var nxt = cur[(i + 1) % cur.Count];
                double e0x = ci.X - prev.X, e0y = ci.Y - prev.Y;
                double e1x = nxt.X - ci.X, e1y = nxt.Y - ci.Y;
                double l0 = e0x * e0x + e0y * e0y, l1 = e1x * e1x + e1y * e1y;
                // Coincident next vertex (zero-length e1), or a fold-back
                // spike tip: dot(e0,e1) < 0 and cross(e0,e1)^2 below
                // 1e-4 * max(|e0|^2, |e1|^2).
                double cross2 = e0x * e1y - e0y * e1x;
                double dot = e0x * e1x + e0y * e1y;
                // The squared-length threshold 1e-10 means a next edge shorter than 1e-5 counts as
                // coincident.
                bool zeroArea = l1 < 1e-10;
                // With e0=(1,0) and e1=(-1,0.005): dot=-1 and the squared cross is 2.5e-5, which
                // is below 1e-4·1.000025, so this vertex is a spike tip.
                bool spikeTip = dot < 0 &&
                                cross2 * cross2 < 1e-4 * Math.Max(l0, l1);
                if (zeroArea || spikeTip)
                {
                    // Coincident: drop the next vertex. Spike: drop the tip i.
                    cur.RemoveAt(zeroArea ? (i + 1) % cur.Count : i);
                    removed++;
                    changed = true;
                    break;
                }
            }
        }
        return cur.Count < 3 ? null : cur;
    }

    /// <summary>Absolute area of one ring after a non-zero self-union.</summary>
    internal static double ResolvedRingArea(IReadOnlyList<Point2d> ring)
    {
        if (ring.Count < 3)
            return 0;
        var paths = new PathsD();
        paths.Add(SsClipper2Ops.ToPathD(ring));
        // The NonZero self-union resolves self-crossings. Oppositely wound lobes of a figure-eight
        // become separate positive areas instead of cancelling to near zero.
        paths = Clipper.Union(paths, FillRule.NonZero);
        double area = 0;
        foreach (var path in paths) area += Clipper.Area(path);
        // The sum nets hole paths against their outers. Abs removes the orientation sign.
        return Math.Abs(area);
    }

    /// <summary>
    /// Build the 3D lifted outline loops from the net 2D footprints: each
    /// ring is mapped through its plane frame, lifted by
    /// <c>SignedNormalLift(planeN, sunDir, 0)</c>, snapped through the face
    /// index when one is given, and emitted as a closed Polyline.
    /// </summary>
    internal static void LiftOutlineLoops(
        IReadOnlyList<SsClippedShadow2D> netClipped,
        IReadOnlyList<SsReceiverPlaneV2> planes,
        Vector3d sunDir,
        SsFaceSnapIndex? snap,
        List<Polyline> outLoops)
    {
        foreach (var s in netClipped)
        {
            // Footprints whose plane index is out of range are skipped without output.
            if (s.PlaneIndex < 0 || s.PlaneIndex >= planes.Count) continue;
            var f = planes[s.PlaneIndex].Frame;
            Vector3d lift = SignedNormalLift(f.ZAxis, sunDir, 0);
            foreach (var ring in s.Rings)
            {
                if (ring.Count < 3) continue;
                var pl = new Polyline(ring.Count + 1);
                foreach (var q in ring)
                {
                    var p = f.Origin + f.XAxis * q.X + f.YAxis * q.Y + lift;
                    // Without a snap index, the lifted point is used unchanged.
                    pl.Add(snap?.Snap(s.PlaneIndex, f, q.X, q.Y, p) ?? p);
                }
                pl.Add(pl[0]);       // close
                outLoops.Add(pl);
            }
        }
    }

    /// <summary>
    /// The per-plane ring gate chain: per-ring despike, opening of the
    /// despiked ring set, then the minimum-area gate.
    /// <paramref name="census"/> records the counts and areas.
    /// </summary>
    internal static List<IReadOnlyList<Point2d>> _FilterPlaneRings(
        IReadOnlyList<IReadOnlyList<Point2d>> rings,
        double minRingAreaSceneUnits,
        out RingFilterCensus census)
    {
        census = default;
        census.RingsIn = rings.Count;
        var despiked = new PathsD(rings.Count);
        foreach (var ring in rings)
        {
            var d = _Despike(ring, out long removed);
            census.SpikeVerts += removed;
            if (d is null) { census.DespikeDropped++; continue; } // degenerate (<3 verts)
            despiked.Add(SsClipper2Ops.ToPathD(d));
        }

        var opened = _OpenThinFeatures(despiked, ref census);

        var kept = new List<IReadOnlyList<Point2d>>(opened.Count);
        foreach (var path in opened)
        {
            // A path the opening reduced below 3 points counts as lost.
            if (path.Count < 3) { census.OpeningLost++; continue; }
            var pts = new Point2d[path.Count];
            for (int k = 0; k < path.Count; k++)
                pts[k] = new Point2d(path[k].x, path[k].y);
            // A non-positive minimum disables the area gate, so every opened ring is kept.
            if (minRingAreaSceneUnits > 0)
            {
                double area = Math.Abs(SignedArea(pts));
                // Signed shoelace can cancel or under-report thin opened
                // caps. The expensive resolved area audit runs only for
                // geometry already proven minor.
                if (area < minRingAreaSceneUnits)
                    area = ResolvedRingArea(pts);
                if (area < minRingAreaSceneUnits)
                { census.BelowThreshold++; continue; }
            }
            kept.Add(pts);
        }
        census.Kept = kept.Count;
        // Signed areas are summed, so hole rings wound opposite to their outer ring subtract.
        census.AreaKept = _RingSetArea(kept);
        return kept;
    }

    /// <summary>
    /// Morphological opening (inset then outset by 0.01) of the whole unioned
    /// ring SET (never per ring), so a thin arm shared by several loops opens
    /// continuously along its spine. When the opening loses more than half of
    /// the net area, the unioned surface is returned instead.
    /// </summary>
    private static PathsD _OpenThinFeatures(
        PathsD despiked,
        ref RingFilterCensus census)
    {
        if (despiked.Count == 0)
            return despiked;

        var surface = SsClipper2Ops.Union(despiked);
        census.AreaIn = NetArea(surface);
        // An empty union counts every despiked ring as lost and returns nothing.
        if (surface.Count == 0) { census.OpeningLost += despiked.Count; return surface; }

        // Insetting by 0.01 and then outsetting by 0.01 removes any strip narrower than 0.02 scene
        // units and restores the rest. Miter limit 2.0 bounds how far corners grow on the way back
        // out.
        var opened = Clipper.InflatePaths(
            Clipper.InflatePaths(surface, -0.01, JoinType.Miter, EndType.Polygon, miterLimit: 2.0),
                                  0.01, JoinType.Miter, EndType.Polygon, miterLimit: 2.0);
        census.AreaOpened = NetArea(opened);

        // A loss ratio >0.5 is treated as degenerate input: return the
        // unioned surface unchanged.
        if (census.AreaIn > 0 && census.AreaOpened < census.AreaIn * 0.5)
        {
            census.OpeningRejected = 1;
            // AreaOpened is reset to AreaIn so that a rejected opening reports zero
            // opening-area-lost for this plane.
            census.AreaOpened = census.AreaIn;
            // Loops merged or dropped by the union still count as lost.
            if (despiked.Count > surface.Count)
                census.OpeningLost += despiked.Count - surface.Count;
            return surface;
        }
        // Only the net drop in path count is recorded. Rings split by the opening can hide losses
        // elsewhere.
        if (despiked.Count > opened.Count) census.OpeningLost += despiked.Count - opened.Count;
        return opened;
    }

    private static double _RingSetArea(List<IReadOnlyList<Point2d>> rings)
    {
        double sum = 0;
        foreach (var ring in rings) sum += SignedArea(ring);
        return Math.Abs(sum);
    }

    /// <summary>
    /// Single entry point: occlusion + receiver mesh + sun-matched shadow cutter.
    /// Returns null when inputs are unusable.
    /// Straight-through linear pipeline; each phase is its own named step.
    /// </summary>
    /// <param name="profile">Diagnostics reporter; may be null.</param>
    public static SsShadowV2Solve? RunCore(
        SsBakedStack baked,
        Mesh receiver,
        Vector3d sunDir,
        bool includeHorizontal,
        bool includeVertical,
        bool includeAngled,
        double minRingAreaSceneUnits,
        string pathTag,
        // Viewport footprint for the solve mesh; invoked once after the
        // sun cull.
        Func<Mesh?, SsViewportFootprint?>? viewportProvider = null,
        INodeProfileReporter? profile = null,
        INodeProgressReporter? progress = null,
        SsShadowTraceContext? trace = null,
        // Sun-silhouette minimum-length gate.
        double silhouetteMinLengthSceneUnits = 0d)
    {
        // A null or empty receiver, or a zero sun direction, yields null before any work starts.
        if (receiver == null || receiver.Faces.Count == 0 || sunDir.IsZero)
            return null;

        CancelSignal.ThrowIfRequested();
        progress?.SetStatus("preparing surfaces");
        // Non-receiving faces are removed from the receiver mesh.
        Mesh scene;
        SsBakedStack pipelineStack;
        int[]? receiverFaceMap;
        using (ProfileTimer.Start(profile, "core.filter-receiver-ms"))
            scene = FilterNonReceivingFaces(
                receiver,
                baked,
                out pipelineStack,
                out receiverFaceMap);
        // A different instance means the filter removed faces. Such a mesh no longer matches the
        // bake, so the bake key is withheld from the solve below.
        bool receiverSubsetChanged = !ReferenceEquals(scene, receiver);

        // Scope the bake to its caster layers.
        if (!SsCasterScope.TryScopeToCasters(
            baked,
            out var casterView,
            out var casterMasses,
            out int casterStart,
            out var localToGlobal))
            return null;

        // The analyzed caster meshes, in localToGlobal order.
        var casterEntities =
            new List<Mesh>(localToGlobal.Count);
        foreach (int gi in localToGlobal)
            casterEntities.Add(casterView[gi]);

        // Sun-occluder cull of the solve mesh against the analyzed casters.
        var solveMesh = scene;
        bool culled;
        Mesh? cullSolveMesh;
        int[]? cullSolveFaceMap;
        using (ProfileTimer.Start(profile, "core.sun-cull-ms"))
            culled = SsSunOccluderCull.TryCull(
                scene,
                casterEntities,
                sunDir,
                profile,
                out cullSolveMesh,
                out cullSolveFaceMap);
        // cullSolveMesh is used only when TryCull succeeded. Otherwise the filtered scene is
        // solved as is.
        if (culled)
            solveMesh = cullSolveMesh;

        // Public solve face -> original occlusion-receiver face.
        var pipelineReceiverFaceMap = ComposeReceiverFaceMap(
            receiverFaceMap,
            culled ? cullSolveFaceMap : null);

        CancelSignal.ThrowIfRequested();
        // The provider runs after the cull so the viewport footprint is computed from the mesh
        // actually solved.
        var tightViewport = viewportProvider?.Invoke(solveMesh);
        DiagLog.Info(
            $"[SS-V2.SolveInputs] path={pathTag} sun=({sunDir.X:F9},{sunDir.Y:F9},{sunDir.Z:F9}) " +
            $"bake={RuntimeHelpers.GetHashCode(baked):X8} " +
            $"scene={receiver.Faces.Count} filtered={scene.Faces.Count} " +
            $"culled={culled} solve={solveMesh.Faces.Count} " +
            $"casters={casterView.Count} casterStart={casterStart} " +
            $"analyzed=[{string.Join(",", localToGlobal)}] " +
            $"viewport={(tightViewport is SsViewportFootprint viewport ? $"[{viewport.MinX:F1},{viewport.MinY:F1}..{viewport.MaxX:F1},{viewport.MaxY:F1}]" : "null")}");

        progress?.SetStatus("projecting");
        SsShadowV2Result both;
        using (ProfileTimer.Start(profile, "core.solve-ms"))
            both = BuildShadowMeshesPerLayer(
                solveMesh,
                casterView,
                sunDir,
                includeHorizontal,
                includeVertical,
                includeAngled,
                profile,
                tightViewport,
                // A culled or filtered solve mesh cannot reuse the bake.
                bakedKey: culled || receiverSubsetChanged ? null : baked,
                silhouetteMinLengthSceneUnits: silhouetteMinLengthSceneUnits,
                minRingAreaSceneUnits: minRingAreaSceneUnits,
                trace: trace,
                carveMesh: receiver,
                casterStart: casterStart,
                analyzedIndices: localToGlobal,
                receiverFaceContributes: ReceiverFaceContributes(
                    pipelineStack,
                    culled ? cullSolveFaceMap : null,
                    scene.Faces.Count),
                receiverToCarveFaceMap: pipelineReceiverFaceMap);

        CancelSignal.ThrowIfRequested();

            // Select the analyzed layers from the full build.
            var selected = both.SelectLayers(localToGlobal);
           
            // Masses of the analyzed casters.
            var selectedMasses = new List<SsMassLayer>(localToGlobal.Count);
            foreach (int gi in localToGlobal)
                selectedMasses.Add(casterMasses[gi]);

            // Per-plane face polys, remapped through the cull face map.
            var selectedPerPlaneFacePolys =
                culled
                    ? SsSunOccluderCull.RemapFacePolys(
                        selected.PerPlaneFacePolys, cullSolveFaceMap)
                    : selected.PerPlaneFacePolys;

            progress?.SetStatus("measuring areas");

            // PerPlaneAreas.
            SsShadowAreas areas;
            using (ProfileTimer.Start(profile, "core.areas-ms"))
                areas = SsShadowAreasCompute.Build(
                    selected.Planes,
                    selected.PerLayerNetClipped,
                    pipelineStack,
                    selectedMasses,
                    solveMesh,
                    profile,
                    tightViewport,
                    selectedPerPlaneFacePolys,
                    0d);

        CancelSignal.ThrowIfRequested();

            // With no face polys, the mask is all false and sized to the plane count.
            var hiddenReceiverPlaneMask = selectedPerPlaneFacePolys == null
                ? new bool[selected.Planes.Count]
                : HiddenReceiverPlaneMask(selectedPerPlaneFacePolys, pipelineStack);
        
        return new SsShadowV2Solve(
            both,
            selected,
            casterMasses,
            selectedMasses,
            pipelineStack,
            scene,
            solveMesh,
            selectedPerPlaneFacePolys,
            hiddenReceiverPlaneMask,
            areas,
            localToGlobal,
            culled,
            tightViewport);
    }
    
    /// <summary>
    /// Applies the sun for the given location and local time on the UI thread,
    /// for callers whose current state came from a worker thread.
    /// </summary>
    /// <param name="location">Model location.</param>
    public static void ApplySunForTime(SsLocation location, DateTime localTime)
        => RhinoUi.Invoke(
            () => SsSunControl.ApplySunForLocation(location, localTime),
            $"ShadowV2 sun apply {localTime:yyyy-MM-dd HH:mm}");
}
