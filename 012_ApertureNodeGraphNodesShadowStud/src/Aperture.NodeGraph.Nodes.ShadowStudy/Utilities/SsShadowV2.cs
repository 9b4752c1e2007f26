using Clipper2Lib;
using Aperture.Core;
using Aperture.NodeGraph.Core.Diagnostics;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

public static partial class SsShadowV2
{
    // ============================================================
    // Per-plane z + x offset groups
    // ============================================================

    /// <summary>
    /// Builds z + x offset groups for one plane's contributors. Each contributor is a
    /// shadow polygon paired with its raise value. Contributors are binned by raise,
    /// each bin's polygons are unioned and clipped back to the receiver region, and the
    /// bin's average raise is turned into signed displacements along the frame's X and Y
    /// axes by sliding along the projection direction.
    ///
    /// Returns null when there are fewer than 2 contributors, the projection direction is
    /// near-parallel to the plane, the bin size reaches <see cref="DefaultMinRegionAreaM2"/>,
    /// or fewer than 2 groups survive. When this returns null, the caller falls through to
    /// the per-plane path.
    /// </summary>
    internal static SsOffsetGroup[] _BuildPlaneOffsetGroups(
        Plane frame,
        IReadOnlyList<Polyline> region,
        IReadOnlyList<(Clipper2Lib.PathD Poly, double AboveZ)> members,
        Vector3d d)
    {
        if (members.Count < 2) return null;

        Vector3d pNormal = frame.ZAxis;
        double denomDotPlaneZ = d.X * pNormal.X + d.Y * pNormal.Y + d.Z * pNormal.Z;
        if (Math.Abs(denomDotPlaneZ) < 1e-2) return null;

        // Displacement along each frame axis per unit of raise when sliding along d:
        // (d · axis) / (d · plane.Z).
        double xPerUnit = (d.X * frame.XAxis.X + d.Y * frame.XAxis.Y + d.Z * frame.XAxis.Z) / denomDotPlaneZ;
        double yPerUnit = (d.X * frame.YAxis.X + d.Y * frame.YAxis.Y + d.Z * frame.YAxis.Z) / denomDotPlaneZ;
        double absD = Math.Sqrt(xPerUnit * xPerUnit + yPerUnit * yPerUnit);
        if (absD < 1e-9) return null;

        // Raise bin size: the offsets feature is not activated when a bin would reach the
        // minimum region area; bins never shrink below 0.001.
        double dilationAreaTarget = 0.05;
        double amountPerBin = dilationAreaTarget / absD;
        if (amountPerBin >= DefaultMinRegionAreaM2) return null; // offsets feature not activated
        if (amountPerBin < 0.001) amountPerBin = 0.001;

        // Key: rounded raise / bin size. Value: contributor indices and summed raise.
        var groupByJ = new SortedDictionary<int, (List<int> Indices, double DeltaZRaw)>();

        for (int i = 0; i < members.Count; i++)
        {
            int groupKey = (int)Math.Round(members[i].AboveZ / amountPerBin);

            if (!groupByJ.TryGetValue(groupKey, out var entry))
                entry = (new List<int>(), 0.0);
            entry.Indices.Add(i);
            groupByJ[groupKey] = (entry.Indices, entry.DeltaZRaw + members[i].AboveZ);
        }
        if (groupByJ.Count < 2) return null;

        // Cap at 8 groups by merging neighbouring bins.
        List<(List<int> Indices, double DeltaZRaw)> mergedGroups;
        if (groupByJ.Count <= 8)
        {
            mergedGroups = groupByJ.Values.ToList();
        }
        else
        {
            int targetPerGroup = (members.Count + 8 - 1) / 8; // ceil(N / 8)
            (List<int> Indices, double DeltaZRaw) current = (new List<int>(), 0.0);
            mergedGroups = new List<(List<int>, double)>();
            foreach (var g in groupByJ.Values)
            {
                current.Indices.AddRange(g.Indices);
                current = (current.Indices, current.DeltaZRaw + g.DeltaZRaw);
                if (current.Indices.Count >= targetPerGroup && mergedGroups.Count < 8 - 1)
                {
                    mergedGroups.Add(current);
                    current = (new List<int>(), 0.0);
                }
            }
            if (current.Indices.Count > 0) mergedGroups.Add(current);
        }

        // For each merged group: union its contributors, intersection-clip back to the
        // receiver region so contributors poking past the region boundary don't spill
        // into the receiver's empty space.
        var regionPaths = RegionToPathsD(region);
        var groups = new List<SsOffsetGroup>(mergedGroups.Count);
        foreach (var mg in mergedGroups)
        {
            var batch = new Clipper2Lib.PathsD(mg.Indices.Count);
            foreach (int idx in mg.Indices) batch.Add(members[idx].Poly);
            var unioned = SsClipper2Ops.Union(batch);
            var clipped = SsClipper2Ops.Intersect(unioned, regionPaths);
            if (clipped.Count == 0) continue;
            double amount = mg.DeltaZRaw / mg.Indices.Count; // average, not sum
            groups.Add(new SsOffsetGroup(amount * xPerUnit, amount * yPerUnit, clipped));
        }

        // A single surviving group means no meaningful offsets → caller falls through to
        // the per-plane path.
        return groups.Count <= 1 ? null : groups.ToArray();
    }

    /// <summary>
    /// V2 sun-visibility computation. Input: receiver planes that already carry analysis
    /// regions. Output: one plane per input with its region reduced by the projected
    /// regions of other planes whose bounding boxes overlap it. Vertical receivers go
    /// through the wall clip instead of the top-down carve.
    /// </summary>
    /// <returns>One output plane per input plane. Order matches the input list.
    /// Planes with nothing to clip are passed through unchanged.</returns>
    public static IReadOnlyList<SsReceiverPlaneV2> ComputeSunVisibleRegions(
        IReadOnlyList<SsReceiverPlaneV2> planes,
        Vector3d sunDir,
        BoundingBox sceneBbox,
        INodeProfileReporter profile = null,
        SsFilterLedger ledger = null)
    {
        profile ??= NodeProfileReporter.Null;

        int n = planes.Count;
        var output = new SsReceiverPlaneV2[n];
        var d = sunDir;

        // Always return one V2 output per input; identity-pass-through when there's
        // nothing to compute (degenerate dir or empty input).
        if (n == 0 || !d.Unitize())
        {
            for (int k = 0; k < n; k++) output[k] = planes[k];
            return output;
        }

        // --- Build per-occluder RTree so neighbour queries are O(log N) instead of O(N). ---
        // Source bbox = receiver OccludingWorldBbox if present else receiver WorldBbox.
        var tree = new RTree();
        using (ProfileTimer.Start(profile, "sun-occlusion.rtree-build-ms"))
        {
            for (int j = 0; j < n; j++)
            {
                var srcBbox = planes[j].OccludingWorldBbox ?? planes[j].WorldBbox;
                if (srcBbox.HasValue) tree.Insert(srcBbox.Value, j);
            }
        }
        // ---------------------------------------------------------------------------------

        int clippedPlanes = 0;
        int verticalSkipped = 0;
        Parallel.For(0, n, i =>
        {
            var p = planes[i];
            var pf = p.Frame; // receiver-local XY plane basis in world
            var pRegion = p.Region2D;
            var pRegionBbox = p.OccludingWorldBbox ?? p.WorldBbox
                           ?? pRegion.SelectMany(l => l).Select(pt => pt).Aggregate(
                               new { Min = new Point3d(double.MaxValue, double.MaxValue, double.MaxValue),
                                     Max = new Point3d(double.MinValue, double.MinValue, double.MinValue) },
                               (acc, pt) =>
                               {
                                   var min = new Point3d(Math.Min(acc.Min.X, pt.X), Math.Min(acc.Min.Y, pt.Y), Math.Min(acc.Min.Z, pt.Z));
                                   var max = new Point3d(Math.Max(acc.Max.X, pt.X), Math.Max(acc.Max.Y, pt.Y), Math.Max(acc.Max.Z, pt.Z));
                                   return new { Min = min, Max = max };
                               },
                               acc => new BoundingBox(acc.Min, acc.Max));
            // No filtering work for this receiver: pass through unchanged. Drop bookkeeping
            // lives in the filter ledger, not on the surviving output.
            if (pRegion == null || pRegion.Count == 0 || pRegionBbox.Max.Z < pRegionBbox.Min.Z)
            {
                output[i] = p;
                return;
            }

            // Wall/vertical receiver path: the top-down carve does not apply, so walls go
            // through the wall clip instead.
            if (p.Tier == SsShadowTier.Vertical)
            {
                if (!planes.Any(q => q != null && !ReferenceEquals(q, p)
                        && q.Tier != SsShadowTier.Vertical
                        && (q.OccludingWorldBbox != null || q.WorldBbox != null)))
                {
                    ledger?.Record(SsFilterLedger.Stage.SunVisible, i, SsFilterLedger.Verdict.Kept);
                    output[i] = p;
                    return;
                }
                (output[i], int candidatesV) = ApplyWallClip(planes, p, sunDir, profile);
                if (candidatesV > 0) Interlocked.Increment(ref clippedPlanes);
                ledger?.Record(SsFilterLedger.Stage.SunVisible, i, candidatesV == 0 ? SsFilterLedger.Verdict.Kept : SsFilterLedger.Verdict.Reduced);
                return;
            }

            double denom = d.X * pf.ZAxis.X + d.Y * pf.ZAxis.Y + d.Z * pf.ZAxis.Z;

            // SHARED COLLECTION: bbox-test + Z clearance gate. Source bbox = receiver
            // OccludingWorldBbox if present else receiver WorldBbox — matches the RTree
            // insert loop above.
            var pCandidates = new List<int>();
            tree.Search(pRegionBbox, (_, e) => pCandidates.Add(e.Id));

            var pOuterRings = new Clipper2Lib.PathsD();
            foreach (int k in pCandidates)
            {
                var q = planes[k];
                if (q == null || ReferenceEquals(q, p)) continue;
                // Vertical-tier occluders have no top-down footprint to shear along d.
                if (q.Tier == SsShadowTier.Vertical) continue;

                var qSrcBbox = q.OccludingWorldBbox ?? q.WorldBbox;
                if (qSrcBbox == null) continue;
                double wZ = qSrcBbox.Value.Max.Z;

                // Z=0.1 m clearance gate. Short-circuit before touching qRegion.
                if (wZ - pf.Origin.Z <= 0.1) continue;

                var qRegion = q.Region2DOccluding ?? q.Region2D;
                if (qRegion == null || qRegion.Count == 0) continue;
                ProjectRegionOntoPlane(q, qRegion, pf, d, denom, pRegionBbox, pOuterRings);
            }

            if (pOuterRings.Count == 0)
            {
                ledger?.Record(SsFilterLedger.Stage.SunVisible, i, SsFilterLedger.Verdict.Kept);
                output[i] = p;
                return;
            }

            var pOuter = pOuterRings;
            List<Polyline> sunRegion = PathsDToPolylines(SsClipper2Ops.Difference(RegionToPathsD(pRegion), pOuter))
                .Where(seg => seg != null && seg.Count > 1 && seg.IsValid)
                .ToList();
            output[i] = p.WithSunVisible(sunRegion);
            ledger?.Record(SsFilterLedger.Stage.SunVisible, i, sunRegion.Count == 0 ? SsFilterLedger.Verdict.Dropped : SsFilterLedger.Verdict.Reduced);
            if (pOuterRings.Count > 0)
                Interlocked.Increment(ref clippedPlanes);
            return;
        });
        profile.Counter("sun-occlusion.planes-total", n);
        profile.Counter("sun-occlusion.planes-clipped", clippedPlanes);
        profile.Counter("sun-occlusion.planes-vertical-skipped", verticalSkipped);
        if (verticalSkipped > 0)
        {
            DiagLog.Info($"[SS-V2.SunOcclusion] {verticalSkipped} vertical plane(s) skipped the top-down carve (would have sheared through the {1e-6:0e0} guard)");
        }
        return output;
    }

    /// <summary>
    /// Projects each ring of <paramref name="q"/>'s region from its own frame into world
    /// space, moves it along <paramref name="d"/> onto <paramref name="pf"/> (the offset
    /// scaled with <paramref name="denom"/>), expresses it in <paramref name="pf"/>'s local (u, v)
    /// coordinates, and appends every ring whose bounds overlap
    /// <paramref name="pRegionBbox"/> to <paramref name="outRings"/>.
    /// </summary>
    private static void ProjectRegionOntoPlane(
        SsReceiverPlaneV2 q,
        IReadOnlyList<Polyline>? qRegion,
        Plane pf,
        Vector3d d,
        double denom,
        BoundingBox pRegionBbox,
        Clipper2Lib.PathsD outRings)
    {
        var qFrame = q.Frame;
        // Receiver region bounds expressed in pf's local (u, v) coordinates.
        double bLoU = double.PositiveInfinity, bHiU = double.NegativeInfinity;
        double bLoV = double.PositiveInfinity, bHiV = double.NegativeInfinity;
        foreach (var c in pRegionBbox.GetCorners())
        {
            double ox = c.X - pf.Origin.X, oy = c.Y - pf.Origin.Y, oz = c.Z - pf.Origin.Z;
            double cu = ox * pf.XAxis.X + oy * pf.XAxis.Y + oz * pf.XAxis.Z;
            double cv = ox * pf.YAxis.X + oy * pf.YAxis.Y + oz * pf.YAxis.Z;
            bLoU = Math.Min(bLoU, cu); bHiU = Math.Max(bHiU, cu);
            bLoV = Math.Min(bLoV, cv); bHiV = Math.Max(bHiV, cv);
        }
        foreach (var ringL in qRegion)
        {
            int nP = ringL.Count;
            if (nP > 1 && ringL[0] == ringL[nP - 1]) nP--;
            if (nP < 3) continue;
            var ring = new Clipper2Lib.PathD(nP);
            double loU = double.PositiveInfinity, hiU = double.NegativeInfinity;
            double loV = double.PositiveInfinity, hiV = double.NegativeInfinity;
            for (int i = 0; i < nP; i++)
            {
                var Pi = ringL[i];
                double wx = qFrame.Origin.X + qFrame.XAxis.X * Pi.X + qFrame.YAxis.X * Pi.Y;
                double wy = qFrame.Origin.Y + qFrame.XAxis.Y * Pi.X + qFrame.YAxis.Y * Pi.Y;
                double wz = qFrame.Origin.Z + qFrame.XAxis.Z * Pi.X + qFrame.YAxis.Z * Pi.Y;
                double dt = -((wx - pf.Origin.X) * pf.ZAxis.X
                            + (wy - pf.Origin.Y) * pf.ZAxis.Y
                            + (wz - pf.Origin.Z) * pf.ZAxis.Z) / denom;
                double px = wx + dt * d.X, py = wy + dt * d.Y, pz = wz + dt * d.Z;
                double cx = px - pf.Origin.X, cy = py - pf.Origin.Y, cz = pz - pf.Origin.Z;
                double u = cx * pf.XAxis.X + cy * pf.XAxis.Y + cz * pf.XAxis.Z;
                double v = cx * pf.YAxis.X + cy * pf.YAxis.Y + cz * pf.YAxis.Z;
                ring.Add(new Clipper2Lib.PointD(u, v));
                if (u < loU) loU = u; if (u > hiU) hiU = u;
                if (v < loV) loV = v; if (v > hiV) hiV = v;
            }
            // Drop rings whose bounds miss the receiver region.
            if (hiU < bLoU || loU > bHiU) continue;
            if (hiV < bLoV || loV > bHiV) continue;
            if (ring.Count > 0) outRings.Add(ring);
        }
    }

    // ============================================================
    // Phase A: silhouette + project.
    // Called once per analyzed layer. Returns the per-silhouette 2D projections on the
    // receiver-plane work frame — null when the layer's caster is null, has no faces,
    // or produces no silhouettes or projections.
    // ============================================================
    private static List<SsSilhouetteProjector2D.Projection2D>? _ExtractAndProject(
        int li,
        int layerCount,
        Mesh? caster,
        Vector3d sunDir,
        double silhouetteMinLengthSceneUnits,
        IReadOnlyList<SsReceiverPlaneV2> planesWithRegions,
        SsViewportFootprint? viewport,
        SsInteractionExtent? extent,
        SsShadowTraceContext trace,
        INodeProfileReporter profile,
        List<List<Polyline>> debugSilhouettes,
        List<List<Polyline>> debugProjections,
        SsFilterLedger ledger = null)
    {
        if (caster is null)
        {
            profile.Counter($"silh.layer-{li}.caster-null", 1);
            return null;
        }

        profile.Counter($"silh.layer-{li}.caster-faces", caster.Faces.Count);
        profile.Counter($"silh.layer-{li}.caster-vertices", caster.Vertices.Count);

        if (caster.Faces.Count > 0)
        {
            var bb = caster.GetBoundingBox(accurate: true);
            if (bb.IsValid)
            {
                profile.Add($"silh.layer-{li}.caster-bbox-diag", bb.Diagonal.Length);
                profile.Add($"silh.layer-{li}.caster-bbox-minz", bb.Min.Z);
                profile.Add($"silh.layer-{li}.caster-bbox-maxz", bb.Max.Z);
            }

            if (caster.FaceNormals.Count != caster.Faces.Count)
                caster.FaceNormals.ComputeFaceNormals();

            int litFaces = 0, unlitFaces = 0, grazingFaces = 0;
            for (int fi = 0; fi < caster.Faces.Count; fi++)
            {
                Vector3d n = caster.FaceNormals[fi];
                double dot = n.X * sunDir.X + n.Y * sunDir.Y + n.Z * sunDir.Z;
                if (dot < -1e-6) litFaces++;
                else if (dot > 1e-6) unlitFaces++;
                else grazingFaces++;
            }
            profile.Counter($"silh.layer-{li}.lit-faces", litFaces);
            profile.Counter($"silh.layer-{li}.unlit-faces", unlitFaces);
            profile.Counter($"silh.layer-{li}.grazing-faces", grazingFaces);
        }

        if (caster.Faces.Count == 0) return null;

        using var _t = DiagLog.Time($"[SS-V2.Layer {li}/{layerCount}] {caster.Faces.Count} caster faces");
        List<Polyline> silhouettes;
        // SsSilhouetteExtractor.ExtractWithSources attributes each emitted silhouette polyline
        // to the caster face indices that produced it. We carry that source set per silhouette
        // into the projector.
        List<HashSet<int>> silhouetteFaceSources;
        using (ProfileTimer.Start(profile, $"silh.layer-{li}.extract-ms"))
        using (DiagLog.Time($"[SS-V2.Layer.Silhouette {li}]"))
        {
            var rich = SsSilhouetteExtractor.ExtractWithSources(caster, sunDir);
            silhouettes = rich.ConvertAll(s => s.Loop);
            silhouetteFaceSources = rich.ConvertAll(s => s.SourceFaces);
        }
        profile.Counter($"silh.layer-{li}.silhouettes-returned", silhouettes.Count);
        debugSilhouettes[li].AddRange(silhouettes);
        if (silhouetteMinLengthSceneUnits > 0.0)
        {
            int beforeLength = silhouettes.Count;
            for (int si = silhouettes.Count - 1; si >= 0; si--)
            {
                if (silhouettes[si].Length < silhouetteMinLengthSceneUnits)
                {
                    silhouettes.RemoveAt(si);
                    silhouetteFaceSources.RemoveAt(si);
                }
            }
            profile.Counter($"silh.layer-{li}.silhouettes-dropped-below-threshold",
                beforeLength - silhouettes.Count);
        }
        profile.Counter($"silh.layer-{li}.silhouettes-after-filter", silhouettes.Count);

        int vertTotal = 0;
        foreach (var sPoly in silhouettes) vertTotal += sPoly.Count;
        profile.Counter($"silh.layer-{li}.silhouette-vertices-total", vertTotal);
        if (silhouettes.Count == 0) return null;

        // ---------------------------------------------------------------------
        // Per-silhouette component data built once from the silhouette face sources and
        // the caster mesh, then handed to the projector and the envelope source.
        // ---------------------------------------------------------------------
        var (faceToSilhIdx, silhFaceSets, silhOriginDots,
             silhSourceSets, outerSilhByCaster, silhBoundsByPlane) =
            _BuildComponentData(caster, planesWithRegions, sunDir,
                                silhouetteFaceSources, profile, li, extent);

        var envSource = SsEnvelopeSource.FromMesh(
            caster, outerSilhByCaster, sunDir);

        List<SsSilhouetteProjector2D.Projection2D> projected;
        using (DiagLog.Time($"[SS-V2.Layer.Project {li}] {silhouettes.Count} sil x {planesWithRegions.Count} planes"))
        {
            projected = SsSilhouetteProjector2D.Project(
                planesWithRegions,
                silhouettes,
                sunDir,
                0.01,
                1e-6,
                0.5,
                profile,
                $"proj.layer-{li}",
                viewport,
                extent,
                faceToSilhIdx,
                silhFaceSets,
                silhBoundsByPlane,
                silhOriginDots,
                silhouetteFaceSources,
                silhSourceSets,
                envSource,
                trace?.Planes,
                trace?.Pairs,
                li,
                trace?.ProjectionLoops,
                ledger);
        }

        // Capture every projected polyline for the debug overlay — one list per layer.
        foreach (var pp in projected)
        {
            if (pp.Lifted3D.Count >= 2) debugProjections[li].Add(pp.Lifted3D);
        }

        return projected.Count == 0 ? null : projected;
    }

    // ============================================================
    // Per-layer dispatcher.
    //
    // Without a partial analysis set every layer runs the shared Phase 3 directly.
    // Otherwise Phase 1 silhouette projection runs once for the analyzed layers, the
    // interaction extent is built from those shadows and the caster sweep zone, and then
    // analyzed layers reuse their projections in Phase 3 while the remaining layers are
    // gated by order, extent and per-component culling before a Phase-3-only pass.
    //
    // The debug lists are mutated in place. extentsOut returns the built extent
    // (null on the full-analysis path).
    // ============================================================
    private static void _RunLayerLoop(
        IReadOnlyList<Mesh> castersInOrder,
        int casterStart,
        IReadOnlyList<int> analyzedIndices,
        Vector3d sunDir,
        double silhouetteMinLengthSceneUnits,
        IReadOnlyList<SsReceiverPlaneV2> planesWithRegions,
        Clipper2Lib.PathsD[] accumulated,
        SsViewportFootprint? viewport,
        SsShadowTraceContext trace,
        INodeProfileReporter profile,
        List<List<SsClippedShadow2D>> perLayerNetClipped,
        List<List<Polyline>> debugSilhouettes,
        List<List<Polyline>> debugProjections,
        List<List<Polyline>> debugFootprints,
        List<List<Polyline>> debugRawUnion,
        List<List<Polyline>> debugAfterFootprint,
        List<List<Polyline>> debugAfterRegion,
        out SsInteractionExtent? extentsOut,
        SsShadowV2.SsOffsetGroup[][] offsetGroups = null,
        SsFilterLedger ledger = null)
    {
        int layerCount = castersInOrder.Count;
        void ThrowIfCancelled() => Aperture.NodeGraph.Core.Progress.CancelSignal.ThrowIfRequested();

        // Membership array for the partial-dispatch path: true if the layer index is
        // inside analyzedIndices (Phase 1+3 path), false otherwise (Phase 3 baseline
        // path). Built once here so the per-layer loop is a cheap array read.
        var inAnalyzed = new bool[layerCount];
        foreach (int ai in analyzedIndices)
            if (ai >= 0 && ai < layerCount) inAnalyzed[ai] = true;

        if (casterStart > 0)
            profile.Counter("ctx.occluder.layers", casterStart);

        // Full-analysis path: every layer goes through the shared Phase 3, no extent
        // sweep, no baseline path.
        if (analyzedIndices.Count == 0 || analyzedIndices.Count >= layerCount)
        {
            for (int li = 0; li < layerCount; li++)
            {
                ThrowIfCancelled();
                _RunSharedPhase3(li, layerCount, castersInOrder[li],
                    analysisWindows: null, shadowIndices: null,
                    precomputedShadows: null, viewport, extent: null,
                    silhouetteMinLengthSceneUnits,
                    planesWithRegions, accumulated, profile,
                    perLayerNetClipped, debugAfterFootprint, debugAfterRegion,
                    ledger, trace, sunDir, offsetGroups, debugSilhouettes, debugProjections, debugFootprints, debugRawUnion);
            }
            extentsOut = null; // No extent build on the full-analysis path
            return;
        }

        // ---- Extent-then-baseline path ----

        // Phase 1: extract + project silhouettes for analyzed layers as one analysis sweep.
        var shadowsPerLayer = new List<SsSilhouetteProjector2D.Projection2D>?[layerCount];
        using (ProfileTimer.Start(profile, "ctx.extent.phase1-ms"))
        {
            foreach (int ai in analyzedIndices)
            {
                ThrowIfCancelled();
                shadowsPerLayer[ai] = _ExtractAndProject(
                    ai, layerCount, castersInOrder[ai], sunDir, silhouetteMinLengthSceneUnits,
                    planesWithRegions, viewport: null, extent: null, trace,
                    profile, debugSilhouettes, debugProjections);
            }
        }

        // Flatten across layers; the extent treats projections as receiver-wide shadow
        // contributions.
        var actualShadows = new List<SsSilhouetteProjector2D.Projection2D>();
        foreach (int ai in analyzedIndices)
        {
            var s = shadowsPerLayer[ai];
            if (s is not null) actualShadows.AddRange(s);
        }

        // Extent build: analyzed silhouette shadows plus the caster sweep zone.
        SsInteractionExtent? extents;
        try
        {
            using var sweepTimer = ProfileTimer.Start(profile, "ctx.extent.build-ms");
            using var extentBuildDiag = DiagLog.Time(
                $"[SS-V2.Extent] tss={0.05:F2} — {actualShadows.Count} silhouette shadows");
            // Caster sweep zone: analyzed casters swept along the sun direction.
            var callerQuad = _BuildCasterSweepZone(castersInOrder, analyzedIndices, planesWithRegions, sunDir, profile);
            extents = SsInteractionExtent.Build(planesWithRegions, actualShadows, 0.05, 1.0, ledger, callerQuad, profile);
        }
        catch (Exception ex)
        {
            DiagLog.Error("[SS-V2.Extent] Build FAILED", ex);
            throw;
        }
        extentsOut = extents;
        profile.Counter("ctx.extent.planes-total", planesWithRegions.Count);
        profile.Counter("ctx.extent.planes-active", extents?.ActivePlaneCount ?? 0);
        profile.Counter("ctx.baseline.planes-gated", planesWithRegions.Count - (extents?.ActivePlaneCount ?? 0));

        // Phase 3: per-layer dispatch. Analyzed casters reuse their Phase 1 projections;
        // other casters up to the last analyzed layer get the Phase-3-only baseline
        // treatment so their shadows still reach the visibility net.
        int lastAnalyzedLayer = analyzedIndices[^1];
        for (int ci = 0; ci < layerCount; ci++)
        {
            ThrowIfCancelled();
            if (inAnalyzed[ci])
            {
                if (shadowsPerLayer[ci] is null) continue;
                using var _t3a = ProfileTimer.Start(profile, "ctx.phase3-analyzed-ms");
                _RunSharedPhase3(ci, layerCount, castersInOrder[ci],
                    analysisWindows: null,
                    shadowIndices: null,
                    precomputedShadows: shadowsPerLayer[ci],
                    viewport: null, extent: null,
                    silhouetteMinLengthSceneUnits,
                    planesWithRegions, accumulated, profile,
                    perLayerNetClipped, debugAfterFootprint, debugAfterRegion, ledger, trace,
                    sunDir, offsetGroups, debugSilhouettes, debugProjections, debugFootprints, debugRawUnion);
                continue;
            }

            // Baseline path. Order gate first, then extent gate, then per-component cull,
            // then Phase 3-only.
            using var _t2 = ProfileTimer.Start(profile, "ctx.phase2-baseline-ms");
            if (ci > lastAnalyzedLayer)
            {
                profile.Counter("ctx.caster.layers-skipped-below-last-analyzed", 1);
                _TraceLayerGated(trace, ci, "culled-order-below-last-analyzed");
                continue;
            }
            var caster = castersInOrder[ci];
            if (extents is null)
            {
                // No extent was built — baseline layers have nothing to gate against.
                profile.Counter("ctx.baseline.layers-skipped-no-extent", 1);
                _TraceLayerGated(trace, ci, "culled-extent-no-analyzed-shadow");
                continue;
            }

            var filtered = caster;
            if (caster is not null && caster.Faces.Count > 0)
            {
                filtered = _CullComponentsOutsideExtent(caster, extents, sunDir, profile, ci);
                if (filtered is null)
                {
                    profile.Counter("ctx.baseline.layers-fully-component-gated", 1);
                    _TraceLayerGated(trace, ci, "culled-extent-component layer fully gated");
                    continue;
                }
            }

            _RunSharedPhase3(ci, layerCount, filtered,
                analysisWindows: null, shadowIndices: null,
                precomputedShadows: null, viewport, extent: extents,
                silhouetteMinLengthSceneUnits: 0.0,
                planesWithRegions, accumulated, profile,
                perLayerNetClipped, debugAfterFootprint, debugAfterRegion, ledger, trace,
                sunDir, offsetGroups, debugSilhouettes, debugProjections, debugFootprints, debugRawUnion);
        }
    }

    /// <summary>
    /// Converts the extent's plan zone into closed polylines at the zone's base elevation.
    /// Rings with fewer than 3 points are skipped; returns null when nothing remains.
    /// </summary>
    internal static IReadOnlyList<Polyline>? BuildExtentOutline(
        SsInteractionExtent extents,
        IReadOnlyList<SsReceiverPlaneV2> planes)
    {
        if (extents is null || !extents.PlanZone.IsValid || extents.ZonePlan.Count == 0) return null;
        double z = extents.PlanZone.Min.Z;
        var outlines = new List<Polyline>(extents.ZonePlan.Count);
        foreach (var ring in extents.ZonePlan)
        {
            if (ring.Count < 3) continue;
            var line = new Polyline(ring.Count + 1);
            foreach (var pt in ring) line.Add(new Point3d(pt.x, pt.y, z));
            line.Add(line[0]);
            outlines.Add(line);
        }
        return outlines.Count > 0 ? outlines : null;
    }

    private static void _TraceLayerGated(
        SsShadowTraceContext trace,
        int li,
        string decision)
    {
        if (trace is null) return;
        foreach (int ri in trace.Planes)
            trace.Pairs.Enqueue(new ShadowTracePair(li, ri, -1, -1, 0, 0d, 0d, false, false, decision));
    }
}
