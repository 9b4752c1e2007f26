/*
 * Turns shadow polygons from caster layers into per-plane net shadow rings on receiver planes, and
 * prepares the caster and receiver data that step uses. _ClipLayerPlane works on one plane index.
 * It normalizes the projected face loops and unions them, subtracts the host footprint, and
 * intersects the result with the receiver region, or with several translated group regions. It
 * then trims to the interaction rectangle and subtracts what earlier layers already left on that
 * plane, folding the new shadow into the per-plane accumulator. Each call writes only slot pi of
 * the caller's arrays, apart from the shared counter ppNonEmpty[0]. _CullComponentsOutsideExtent
 * and _BuildComponentData derive per-component gating, base heights and coplanar-face data from a
 * caster mesh, and BuildPlaneRegions builds each receiver plane's UV outline from its mesh faces.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Clipper2Lib;
using Rhino.Geometry;
using Rhino.Collections;
using Aperture.NodeGraph.Core.Diagnostics;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>Clipper2 union shadow path.</summary>
public static partial class SsShadowV2
{
    /// <summary>
    /// Default lift (world units) for shadow polylines to keep them off the receiver
    /// plane and avoid z-fighting.
    /// </summary>
    public const double DefaultLift = 0.0;
    public const double SilhouetteExtraLift = 0.0;

    /// <summary>
    /// Default minimum region area in m². Regions smaller than this are dropped.
    /// </summary>
    public const double DefaultMinRegionAreaM2 = 0.1;

    public static int LastEarcutFailureCount;

    public static int LastTrianglesEmitted;

    private const double PassThroughMargin = 0.15;
    private const double MinRoofElevation = 0.3;
    private const double MinIntervalLength = 0.05;

    /// <summary>UV cluster radius for offset groups (m).</summary>
    internal const double OffsetGroupEpsUV = 0.05;

    /// <summary>Max distinct offset groups per plane.</summary>
    internal const int OffsetGroupMaxCount = 8;

    private const double OffsetGroupParallelEps = 0.01;
    private const double SpikeWidth = 0.01;
    private const double ThinFeatureWidth = 0.01;
    private const double OpeningMaxAreaLoss = 0.5;

    /// <summary>Per-plane union, footprint subtraction, region clip and accumulation.</summary>
    private static void _ClipLayerPlane(
        int pi,
        IReadOnlyList<SsReceiverPlaneV2> planesWithRegions,
        List<List<IReadOnlyList<Point2d>>> byPlane,
        SsShadowTraceContext? trace,
        Dictionary<int, PathsD> footprintByPlane,
        PathsD[] accumulated,
        INodeProfileReporter profile,
        int liCapture,
        Vector3d sunDir,
        int[] ppNonEmpty,
        SsClippedShadow2D[] netClippedArr,
        List<Polyline>[] rawUnionArr,
        List<Polyline>[] afterFootprintArr,
        List<Polyline>[] afterRegionArr,
        // Interaction-extent cull + offset-group intersect + filter ledger; all optional.
        SsInteractionExtent? extent = null,
        SsShadowV2.SsOffsetGroup[][]? offsetGroups = null,
        SsFilterLedger? ledger = null)
    {
        // pi indexes planesWithRegions, byPlane and every per-plane output array in parallel, so
        // all of them must have the same ordering and at least pi + 1 entries.
        SsReceiverPlaneV2 plane = planesWithRegions[pi];
        List<IReadOnlyList<Point2d>> facePolys = byPlane[pi];
        // Tracing is limited to planes listed in trace.Planes. The stage areas further down are
        // measured only when tracing is on and are 0 otherwise.
        bool tracing = trace != null && trace.Planes.Contains(pi);

        // Extent cull: the plane hosts no caster shadow.
        if (extent is not null && !extent.IsPlaneActive(pi))
        {
            if (tracing)
                trace!.Pairs.Enqueue(new ShadowTracePair(
                    liCapture, pi, -1, -1, 0, 0, plane.Frame.Origin.Z, false, false,
                    "culled-extent-plane no analyzed shadow on this plane"));
            // A culled plane still gets an empty SsClippedShadow2D in its slot, while the three
            // polyline snapshot arrays and accumulated[pi] are left untouched.
            netClippedArr[pi] = new SsClippedShadow2D(pi, new List<List<Point2d>>());
            return;
        }

        // With no projected faces or no receiver region there is nothing to clip, so the plane
        // gets the same empty result and is not counted as non-empty.
        if (facePolys.Count == 0 || plane.Region2D == null || plane.Region2D.Count == 0)
        {
            netClippedArr[pi] = new SsClippedShadow2D(pi, new List<List<Point2d>>());
            return;
        }

        // The counter lives in a shared array slot, and Interlocked keeps increments from
        // concurrent per-plane calls from being lost.
        Interlocked.Increment(ref ppNonEmpty[0]);

        long orientStart = Stopwatch.GetTimestamp();
        List<PathD> pathsOfPlane = (List<PathD>)SsClipper2Ops.ToPathsD(facePolys);
        var oriented = new PathsD(pathsOfPlane.Count);
        int ccw = 0, cw = 0, selfCross = 0;
        // Each loop is normalized on its own: a NonZero union of the single loop rewinds it and
        // splits self-crossings into simple pieces. Only positive-area pieces are kept, so every
        // ring in oriented has the same winding whatever its input direction.
        foreach (PathD p in pathsOfPlane)
        {
            // Loops with fewer than 3 points have no area; they are skipped and not counted as
            // CCW, CW or self-crossing.
            if (p.Count < 3)
                continue;
            // A zero-area loop counts as neither CCW nor CW, but it still goes through the union
            // below.
            double singleArea = Clipper2Lib.Clipper.Area(p);
            // Positive area counts as CCW, negative as CW.
            if (singleArea < 0) cw++;
            else if (singleArea > 0) ccw++;
            var normalized = new PathsD();
            normalized.Add(p);
            PathsD decomposed = Clipper2Lib.Clipper.Union(normalized, FillRule.NonZero);
            int simpleCount = 0;
            int multiPolys = 0;
            foreach (PathD piece in (List<PathD>)decomposed)
            {
                double area = Clipper2Lib.Clipper.Area(piece);
                if (area > 0) { oriented.Add(piece); simpleCount++; }
                else multiPolys++;
            }
            // For example, a figure-eight loop unions into two positive pieces, so simpleCount is
            // 2 and the loop counts as self-crossing. Any piece with zero or negative area also
            // marks it.
            if (simpleCount > 1 || multiPolys > 0)
                selfCross++;
        }
        profile.Counter($"pp.layer-{liCapture}.raw-ccw", ccw);
        profile.Counter($"pp.layer-{liCapture}.raw-cw", cw);
        profile.Counter($"pp.layer-{liCapture}.loops-self-crossing", selfCross);
        profile.Add($"pp.layer-{liCapture}.orient-ms", TicksToMs(Stopwatch.GetTimestamp() - orientStart));

        long unionStart = Stopwatch.GetTimestamp();
        SsClipper2Ops.SortStable(oriented);
        PathsD unionRaw = SsClipper2Ops.Union(oriented);
        profile.Add($"pp.layer-{liCapture}.union-raw-ms", TicksToMs(Stopwatch.GetTimestamp() - unionStart));
        // Ledger outcomes are raised only when a stage result is non-empty, and a null ledger
        // skips all of them.
        if ((unionRaw as List<PathD>)!.Count > 0)
            ledger?.RaiseOutcome(pi, SsFilterLedger.Outcome.Raw);

        double rawArea = tracing ? NetArea(unionRaw) : 0;

        // Capture UNION RAW before the footprint difference.
        var unionRawPolys = new List<Polyline>();
        // Snapshot of the union before any subtraction, lifted back to world polylines along the
        // plane frame and sunDir.
        LiftPathsToPolylines(unionRaw, plane.Frame, sunDir, unionRawPolys);
        rawUnionArr[pi] = unionRawPolys;

        // Subtract host footprint FIRST: bare opaque host top is not a shadow receiver.
        if (footprintByPlane.TryGetValue(pi, out PathsD? footprint) && (footprint as List<PathD>)!.Count > 0)
        {
            long footStart = Stopwatch.GetTimestamp();
            // The footprint difference is applied only when this plane has a non-empty footprint
            // entry, so the remaining stages run on the difference.
            unionRaw = SsClipper2Ops.Difference(unionRaw, footprint);
            profile.Add($"pp.layer-{liCapture}.diff-footprint-ms", TicksToMs(Stopwatch.GetTimestamp() - footStart));
        }

        var afterFootprintPolys = new List<Polyline>();
        LiftPathsToPolylines(unionRaw, plane.Frame, sunDir, afterFootprintPolys);
        afterFootprintArr[pi] = afterFootprintPolys;
        if ((unionRaw as List<PathD>)!.Count > 0)
            ledger?.RaiseOutcome(pi, SsFilterLedger.Outcome.AfterFootprint);

        double afterFootprintArea = tracing ? NetArea(unionRaw) : 0;

        long intStart = Stopwatch.GetTimestamp();
        // The sun-visible part of the region is used when present; otherwise the whole receiver
        // region is used.
        PathsD r2Paths = RegionToPathsD(plane.Region2DSunVisible ?? plane.Region2D);
        if (tracing)
            _NoteClipBboxes(liCapture, pi, unionRaw, r2Paths);
        PathsD afterIntersect;
        SsShadowV2.SsOffsetGroup[]? groupsOfPlane = offsetGroups != null ? offsetGroups[pi] : null;
        // With no groups or exactly one group, the group's offset and region are ignored and the
        // plain intersect with r2Paths below applies.
        if (groupsOfPlane is not null && groupsOfPlane.Length > 1)
        {
            // Multi-group: each shade component only exists where its own slab / zone is.
            // Per-group translated intersect + union — disjoint courtyard footprints no
            // longer empty the shade.
            PathsD grouped = new PathsD();
            foreach (SsShadowV2.SsOffsetGroup g in groupsOfPlane)
            {
                // For example, with groups offset (0,0) and (0.5,0), a second copy of the shadow
                // moved 0.5 in U is clipped to the second group's region. The pieces from all
                // groups are collected and then unioned, so overlaps between groups merge.
                PathsD shifted = SsClipper2Ops.Translate(unionRaw, g.Du, g.Dv);
                grouped.AddRange((List<PathD>)SsClipper2Ops.Intersect(shifted, g.Region));
            }
            afterIntersect = SsClipper2Ops.Union(grouped);
        }
        else
        {
            afterIntersect = SsClipper2Ops.Intersect(unionRaw, r2Paths);
        }
        profile.Add($"pp.layer-{liCapture}.intersect-region-ms", TicksToMs(Stopwatch.GetTimestamp() - intStart));

        // AFTER REGION: field that enters accumulation.
        var afterRegionPolys = new List<Polyline>();
        // Snapshot of the region-clipped shadow, taken before the extent trim and the accumulation
        // difference.
        LiftPathsToPolylines(afterIntersect, plane.Frame, sunDir, afterRegionPolys);
        afterRegionArr[pi] = afterRegionPolys;
        if ((afterIntersect as List<PathD>)!.Count > 0)
            ledger?.RaiseOutcome(pi, SsFilterLedger.Outcome.AfterRegion);

        double afterRegionArea = tracing ? NetArea(afterIntersect) : 0;

        // Extent trim: clip the shadow to the plane's interaction rectangle.
        if (extent is not null)
        {
            // UvRect can return null for a plane, and then no trim is applied.
            PathsD? rect = extent.UvRect(pi);
            if (rect is not null)
            {
                long rStart = Stopwatch.GetTimestamp();
                // Recording whether input existed lets the trace note fire only when the rectangle
                // removed a shadow that was there, not when it was already empty.
                bool rHadInputs = (afterIntersect as List<PathD>)!.Count > 0;
                afterIntersect = SsClipper2Ops.Intersect(afterIntersect, rect);
                profile.Add($"pp.layer-{liCapture}.intersect-extent-ms", TicksToMs(Stopwatch.GetTimestamp() - rStart));
                if (tracing && rHadInputs && (afterIntersect as List<PathD>)!.Count == 0)
                    trace!.Pairs.Enqueue(new ShadowTracePair(
                        liCapture, pi, -1, -1, 0, 0, plane.Frame.Origin.Z, false, false,
                        "culled-extent-clipper shadow on plane but outside interaction rect"));
            }
        }
        // This outcome is raised whenever the shadow is non-empty, even when no extent was given.
        if ((afterIntersect as List<PathD>)!.Count > 0)
            ledger?.RaiseOutcome(pi, SsFilterLedger.Outcome.AfterExtentRect);

        PathsD contribution;
        // The difference must run before the accumulator union below, or it would subtract this
        // layer's own shadow and come out empty. For example, if an earlier layer shaded square A
        // and this layer shades A∪B, the contribution is B only.
        if ((accumulated[pi] as List<PathD>)!.Count > 0)
        {
            long diffStart = Stopwatch.GetTimestamp();
            contribution = SsClipper2Ops.Difference(afterIntersect, accumulated[pi]);
            profile.Add($"pp.layer-{liCapture}.diff-accumulated-ms", TicksToMs(Stopwatch.GetTimestamp() - diffStart));
        }
        else contribution = afterIntersect;

        long accumStart = Stopwatch.GetTimestamp();
        // The accumulator takes the full afterIntersect rather than the contribution; both give
        // the same union because the contribution is afterIntersect minus the old accumulator.
        accumulated[pi] = SsClipper2Ops.Union(accumulated[pi], afterIntersect);
        profile.Add($"pp.layer-{liCapture}.union-accumulated-ms", TicksToMs(Stopwatch.GetTimestamp() - accumStart));
        if ((contribution as List<PathD>)!.Count > 0)
            ledger?.RaiseOutcome(pi, SsFilterLedger.Outcome.NetAdded);

        if (tracing)
            _NoteNetRings(liCapture, pi, contribution);

        // Rings are copied in Clipper's output order and winding, so hole rings keep their
        // orientation in the Point2d lists.
        var netRings = new List<List<Point2d>>(contribution.Count);
        foreach (PathD poly in (List<PathD>)contribution)
        {
            List<PointD> pts = (List<PointD>)poly;
            var ring = new List<Point2d>(pts.Count);
            foreach (PointD p in pts)
                ring.Add(new Point2d(p.x, p.y));
            netRings.Add(ring);
        }

        netClippedArr[pi] = new SsClippedShadow2D(pi, netRings);

        // One StageArea per traced plane records net area after union, footprint, region and
        // accumulation, in that order.
        if (tracing)
            trace!.StageAreas.Enqueue(new SsShadowTraceContext.StageArea(liCapture, pi, rawArea, afterFootprintArea, afterRegionArea, NetArea(contribution)));
    }


    /// <summary>
    /// Returns the caster itself when every component is kept or when it has no component labels,
    /// and null when none is kept. Otherwise it returns a new mesh holding only the kept faces.
    /// </summary>
    private static Mesh? _CullComponentsOutsideExtent(
        Mesh caster, SsInteractionExtent extent, Vector3d sunDir,
        INodeProfileReporter profile, int li)
    {
        using var _ = ProfileTimer.Start(profile, $"ctx.baseline.layer-{li}.component-gate-ms");

        // The labels come from a cache shared with _BuildComponentData; this method only reads
        // them.
        int[] comp = GetFaceComponentLabelsCached(caster, out int nComp);
        if (nComp == 0) return caster;

        BoundingBox[] boxes = GetComponentBoxesCached(caster);

        var keep = new bool[nComp];
        int beyond = 0;
        for (int c = 0; c < nComp; c++)
        {
            // The world box and the plan footprint are swept with the same direction, Z bounds and
            // limit, so the zone test and the tight overlap test see the same extent.
            var world = SsInteractionExtent.SweptBbox(
                boxes[c], sunDir, extent.WorldMinZ, extent.WorldMaxZ, 1e6);
            var footprint = SsInteractionExtent.SweptPlanFootprint(
                boxes[c], sunDir, extent.WorldMinZ, extent.WorldMaxZ, 1e6);
            bool inZone = extent.ZoneOverlaps(footprint);
            keep[c] = extent.AnyWorldOverlapTight(world, inZone, footprint);
            // Despite its name, beyond counts kept components, so nComp - beyond is the number
            // gated away.
            if (keep[c]) beyond++;
        }
        profile.Counter($"ctx.baseline.layer-{li}.components-total", nComp);
        profile.Counter($"ctx.baseline.layer-{li}.components-gated", nComp - beyond);
        profile.Counter("ctx.baseline.components-gated", nComp - beyond);

        // All components kept: whole mesh acceptable.
        if (beyond == nComp) return caster;
        if (beyond == 0) return null;

        // A value of -1 marks an unused vertex. The first pass marks vertices of kept faces with
        // 0, and the second assigns compacted indices in original order: if vertices 1 and 3 are
        // unused among 0..4, then 0→0, 2→1, 4→2.
        var remap = new int[caster.Vertices.Count];
        for (int i = 0; i < remap.Length; i++) remap[i] = -1;
        int keptFaces = 0;
        for (int fi = 0; fi < caster.Faces.Count; fi++)
        {
            int c = comp[fi];
            // Faces with a negative label belong to no component and are always kept.
            if (c >= 0 && !keep[c]) continue; // dropped face
            MeshFace f = caster.Faces[fi];
            remap[f.A] = 0; remap[f.B] = 0; remap[f.C] = 0;
            if (f.IsQuad) remap[f.D] = 0;
            keptFaces++;
        }
        profile.Counter($"ctx.baseline.layer-{li}.faces-gated", caster.Faces.Count - keptFaces);
        if (keptFaces == 0) return null;

        // The new mesh receives only vertices and faces; other per-vertex or per-face data of the
        // caster is not carried over.
        var slim = new Mesh();
        int nv = 0;
        for (int vi = 0; vi < remap.Length; vi++)
            if (remap[vi] >= 0) { slim.Vertices.Add(caster.Vertices[vi]); remap[vi] = nv++; }
        for (int fi = 0; fi < caster.Faces.Count; fi++)
        {
            int c = comp[fi];
            if (c >= 0 && !keep[c]) continue;
            MeshFace f = caster.Faces[fi];
            if (f.IsQuad) slim.Faces.AddFace(remap[f.A], remap[f.B], remap[f.C], remap[f.D]);
            else slim.Faces.AddFace(remap[f.A], remap[f.B], remap[f.C]);
        }
        return slim;
    }

    /// <summary>Silhouette-component + coplanar-face data per merged caster component.</summary>
    private static (
        int[] sourceComp,
        HashSet<int>[] compCoplanarFaces,
        double[] compBaseZ,
        IReadOnlyList<HashSet<int>> compCoplanarFacesPerPlane,
        int[] faceComp,
        Dictionary<int, BoundingBox>[] compCoplanarFaceBoxes)
        _BuildComponentData(
            Mesh caster,
            IReadOnlyList<SsReceiverPlaneV2> planesWithRegions,
            Vector3d sunDir,
            List<HashSet<int>> silSources,
            INodeProfileReporter profile,
            int li,
            SsInteractionExtent? extent = null)
    {
        int[] faceComp;
        int nComp;
        using (ProfileTimer.Start(profile, $"comp.layer-{li}.face-components-ms"))
        {
            int[] cached = GetFaceComponentLabelsCached(caster, out nComp);
            // The labels are cloned so the XY merge below, which is handed this array, cannot
            // alter the cached labels that other methods read.
            faceComp = (int[])cached.Clone();
        }
        // Merge components that overlap in plan but are separated in Z.
        using (ProfileTimer.Start(profile, $"comp.layer-{li}.merge-components-ms"))
        {
            MergeComponentsByXyOverlap(caster, faceComp);
        }

        // The merged component count is the largest label plus 1, and it stays 0 for a mesh
        // without faces. Any id in that range with no faces keeps +Infinity as its base Z.
        int nCompMerged = 0;
        if (faceComp.Length > 0)
        {
            int maxC = -1;
            foreach (int c in faceComp) if (c > maxC) maxC = c;
            nCompMerged = maxC + 1;
        }
        profile.Counter($"silh.layer-{li}.caster-components", nCompMerged);

        // Min-Z of each CASTER connected component; ~= its base elevation when the
        // component is a building (or a floating roof / column / overhang).
        var componentBaseZ = new double[nCompMerged];
        for (int c = 0; c < nCompMerged; c++) componentBaseZ[c] = double.PositiveInfinity;
        // Base Z is the lowest Z over all vertices of the component's faces; faces with labels
        // outside the range are skipped.
        for (int f = 0; f < caster.Faces.Count; f++)
        {
            int comp = faceComp[f];
            if (comp < 0 || comp >= nCompMerged) continue;
            MeshFace face = caster.Faces[f];
            void Acc(int vi) { double z = caster.Vertices[vi].Z; if (z < componentBaseZ[comp]) componentBaseZ[comp] = z; }
            Acc(face.A); Acc(face.B); Acc(face.C);
            if (face.IsQuad) Acc(face.D);
        }

        // For each silhouette source, look up which CASTER connected component
        // owns its first valid source face.
        var sourceComp = new int[silSources.Count];
        int unmapped = 0, bypassedNoSource = 0;
        // Each silhouette takes the component of the first in-range face its set yields, or -1 if
        // there is none. Empty sets add to both counters.
        for (int s = 0; s < silSources.Count; s++)
        {
            sourceComp[s] = -1;
            if (silSources[s].Count == 0)
            {
                bypassedNoSource++;
                unmapped++;
                continue;
            }
            foreach (int fi in silSources[s])
            {
                if (fi >= 0 && fi < faceComp.Length)
                {
                    sourceComp[s] = faceComp[fi];
                    break;
                }
            }
            if (sourceComp[s] < 0) unmapped++;
        }
        profile.Counter($"silh.layer-{li}.sils-with-empty-sources", bypassedNoSource);
        profile.Counter($"silh.layer-{li}.sils-with-no-component", unmapped);

        IReadOnlyList<HashSet<int>> perPlaneCoplanarFaces;
        using (ProfileTimer.Start(profile, $"comp.layer-{li}.coplanar-faces-ms"))
        {
            // The minimum region area passed here is the fixed default, not a value supplied by
            // the caller.
            perPlaneCoplanarFaces = ComputePlaneCoplanarCasterFaces(
                caster, planesWithRegions, sunDir, DefaultMinRegionAreaM2, extent);
        }

        // Map each plane's coplanar face-set onto the SAME merged-component id space used by sourceComp and the XY merge.
        var mapped = new HashSet<int>[planesWithRegions.Count];
        var compFaceBoxes = new Dictionary<int, BoundingBox>[planesWithRegions.Count];
        // Planes without coplanar faces leave null in both mapped and compFaceBoxes, so readers
        // must check each slot.
        for (int p = 0; p < planesWithRegions.Count; p++)
        {
            var faces = perPlaneCoplanarFaces[p];
            if (faces == null || faces.Count == 0) continue;
            var comps = new HashSet<int>();
            var boxes = new Dictionary<int, BoundingBox>();
            foreach (int fi in faces)
            {
                if (fi < 0 || fi >= faceComp.Length) continue;
                int c = faceComp[fi];
                comps.Add(c);
                // BoundingBox is a struct, so the grown copy has to be written back into the
                // dictionary at the end of each face.
                BoundingBox bb = boxes.TryGetValue(c, out var prev) ? prev : BoundingBox.Empty;
                MeshFace f = caster.Faces[fi];
                bb.Union(caster.Vertices[f.A]); bb.Union(caster.Vertices[f.B]); bb.Union(caster.Vertices[f.C]);
                if (f.IsQuad) bb.Union(caster.Vertices[f.D]);
                boxes[c] = bb;
            }
            mapped[p] = comps;
            compFaceBoxes[p] = boxes;
        }

        // compCoplanarFaces holds merged component ids per plane, while compCoplanarFacesPerPlane
        // holds the raw face indices those ids came from.
        return (sourceComp, mapped, componentBaseZ, perPlaneCoplanarFaces, faceComp, compFaceBoxes);
    }

    // Build per-plane receiver regions (Clipper2 union of the face polygons in plane UV) && the per-plane face polygons.
    public static List<SsReceiverPlaneV2> BuildPlaneRegions(
        IReadOnlyList<SsReceiverPlaneV2> planes,
        Mesh mesh,
        out List<List<(int faceIndex, PathD triangle)>> perPlaneFacePolys,
        Func<int, bool>? includeFace = null)
    {
        // The output list and perPlaneFacePolys follow the order of planes one to one. A plane
        // whose faces are all filtered out still gets an entry, with an empty region and empty
        // boxes.
        List<SsReceiverPlaneV2> output = new List<SsReceiverPlaneV2>(planes.Count);
        perPlaneFacePolys = new List<List<(int, PathD)>>(planes.Count);

        foreach (SsReceiverPlaneV2 plane in planes)
        {
            Plane planeFrame = plane.Frame;
            var polysWithFaces = new List<(int faceIndex, PathD triangle)>(plane.FaceIndices.Count);

            foreach (int faceIndex in plane.FaceIndices)
            {
                // A face rejected by includeFace is left out of both the per-face list and the
                // region union.
                if (includeFace != null && !includeFace(faceIndex)) continue;
                MeshFace mf = mesh.Faces[faceIndex];
                // The tuple element is named triangle, but a quad face gives it four points.
                var input = new PathD(mf.IsQuad ? 4 : 3);
                AddVertexUVPath(mesh, mf.A, planeFrame, input);
                AddVertexUVPath(mesh, mf.B, planeFrame, input);
                AddVertexUVPath(mesh, mf.C, planeFrame, input);
                if (mf.IsQuad)
                    AddVertexUVPath(mesh, mf.D, planeFrame, input);
                polysWithFaces.Add((faceIndex, input));
            }

            perPlaneFacePolys.Add(polysWithFaces);
            var inPathsSet = new PathsD(polysWithFaces.Count);
            foreach (var (_, poly) in polysWithFaces)
                inPathsSet.Add(poly);
            // The union merges adjacent face polygons into outline loops, so shared edges between
            // faces disappear from the region.
            var unionPaths = (List<PathD>)SsClipper2Ops.Union(inPathsSet);
            var mergedLines = new List<Polyline>(unionPaths.Count);
            var box = BoundingBox.Empty;
            var worldBox = BoundingBox.Empty;
            foreach (PathD path in unionPaths)
            {
                List<PointD> pts = (List<PointD>)path;
                // Each polyline is closed by repeating its first point, which is why the capacity
                // is one more than the point count.
                var polyline = new Polyline(pts.Count + 1);
                foreach (PointD pt in pts)
                {
                    var p2 = new Point3d(pt.x, pt.y, 0);
                    polyline.Add(p2);
                    box.Union(p2);
                    // box collects UV points at z = 0, while worldBox maps the same points back to
                    // world space through the frame origin and axes.
                    worldBox.Union(planeFrame.Origin + planeFrame.XAxis * pt.x + planeFrame.YAxis * pt.y);
                }
                polyline.Add(polyline[0]);
                mergedLines.Add(polyline);
            }

            output.Add(plane.WithRegion(mergedLines, box, worldBox));
        }

        return output;
    }


    /// <summary>
    /// Negative input clamps to 0, zero selects the 0.1 m² default, and any other value passes
    /// through: -1 gives 0, 0 gives 0.1, 2 gives 2. NaN fails both comparisons and is returned
    /// unchanged.
    /// </summary>
    public static double ResolveMinRegionAreaM2(double raw)
        => raw < 0 ? 0 : (raw == 0 ? DefaultMinRegionAreaM2 : raw);
}
