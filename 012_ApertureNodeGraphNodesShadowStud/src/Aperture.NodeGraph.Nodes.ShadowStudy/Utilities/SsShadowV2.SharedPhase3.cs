using Clipper2Lib;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>The shared per-layer phase 3 and the wall clip of the sun-visibility pass.</summary>
public static partial class SsShadowV2
{
    /// <summary>
    /// Phase 3 for one caster layer: its silhouette projections (the precomputed ones, or extracted and projected
    /// here) are clipped per receiver plane and accumulated into the layer's net shadow. Only the projections listed
    /// in <paramref name="shadowIndices"/>, and only on planes with an analysis window, are used when those are given.
    /// </summary>
    private static void _RunSharedPhase3(
        int li,
        int layerCount,
        Mesh? caster,
        IReadOnlyList<PathsD?>? analysisWindows,
        IReadOnlyList<int>? shadowIndices,
        List<SsSilhouetteProjector2D.Projection2D>? precomputedShadows,
        SsViewportFootprint? viewport,
        SsInteractionExtent? extent,
        double silhouetteMinLengthSceneUnits,
        IReadOnlyList<SsReceiverPlaneV2> planesWithRegions,
        PathsD[] accumulated,
        INodeProfileReporter profile,
        List<List<SsClippedShadow2D>> perLayerNetClipped,
        List<List<Polyline>> debugAfterFootprint,
        List<List<Polyline>> debugAfterRegion,
        SsFilterLedger? ledger,
        SsShadowTraceContext? trace,
        Vector3d sunDir,
        SsOffsetGroup[][]? offsetGroups,
        List<List<Polyline>> debugSilhouettes,
        List<List<Polyline>> debugProjections,
        List<List<Polyline>> debugFootprints,
        List<List<Polyline>> debugRawUnion)
    {
        // A layer with no caster faces leaves accumulated and the per-layer lists untouched.
        if (caster is null || caster.Faces.Count == 0) return;
        var projections = precomputedShadows ?? _ExtractAndProject(li, layerCount, caster, sunDir,
            silhouetteMinLengthSceneUnits, planesWithRegions, viewport, extent, trace, profile,
            debugSilhouettes, debugProjections, ledger);
        if (projections is null) return;
        // Out-of-range indices are dropped. Order follows shadowIndices, and a repeated index
        // keeps that projection twice.
        if (shadowIndices is not null)
            projections = shadowIndices.Where(k => k >= 0 && k < projections.Count).Select(k => projections[k]).ToList();
        // Projections on planes without a non-empty analysis window are discarded.
        if (analysisWindows is not null)
            projections = projections.FindAll(p => p.PlaneIndex < analysisWindows.Count && analysisWindows[p.PlaneIndex] is { Count: > 0 });
        using (ProfileTimer.Start(profile, $"phase3.layer-{li}.clip-ms"))
            _ClipAndAccumulate(li, caster, projections, sunDir, planesWithRegions, accumulated, extent, trace, profile,
                perLayerNetClipped, debugFootprints, debugRawUnion, debugAfterFootprint, debugAfterRegion,
                offsetGroups, ledger);
    }

    /// <summary>
    /// Wall clip for a vertical receiver: every part of the wall that a higher non-vertical plane covers on both
    /// sides in plan (the wall stands inside the mass under that plane) is cut from its region, from below the wall
    /// up to that plane. Returns the plane with its sun-visible region and the number of planes that cut it.
    /// </summary>
    private static (SsReceiverPlaneV2 Plane, int OccluderCount) ApplyWallClip(
        IReadOnlyList<SsReceiverPlaneV2> planes,
        SsReceiverPlaneV2 wall,
        Vector3d sunDir,
        INodeProfileReporter profile)
    {
        var frame = wall.Frame;
        // The sun-visible region is preferred, so this clip starts from any earlier visibility
        // cut.
        var region = wall.Region2DSunVisible ?? wall.Region2D;
        var t2 = new Vector3d(-frame.ZAxis.Y, frame.ZAxis.X, 0);
        // t2 is the wall normal rotated 90° in plan, giving the along-wall direction. A vertical
        // normal cannot be unitized, so the wall is returned unchanged.
        if (region is null || region.Count == 0 || !t2.Unitize()) return (wall, 0);
        double ox = frame.Origin.X, oy = frame.Origin.Y;

        // The wall's along-wall (t) and height (z) extent.
        double tMin = double.MaxValue, tMax = double.MinValue, zMin = double.MaxValue, zMax = double.MinValue;
        foreach (var loop in region)
            foreach (var pt in loop)
            {
                var w = frame.PointAt(pt.X, pt.Y, 0);
                double t = (w.X - ox) * t2.X + (w.Y - oy) * t2.Y;
                tMin = Math.Min(tMin, t); tMax = Math.Max(tMax, t);
                zMin = Math.Min(zMin, w.Z); zMax = Math.Max(zMax, w.Z);
            }

        var cut = new PathsD();
        int occluders = 0;
        foreach (var q in planes)
        {
            // Only non-vertical planes other than this wall can cover it.
            if (ReferenceEquals(q, wall) || q.Tier == SsShadowTier.Vertical) continue;
            var qRegion = q.Region2DOccluding ?? q.Region2D;
            double elevation = (q.OccludingWorldBbox ?? q.WorldBbox)?.Max.Z ?? double.MinValue;
            // Planes whose top is no more than 0.1 above the wall bottom are ignored. For example,
            // wall zMin 3.0 and plane top 3.05 is skipped.
            if (qRegion is null || qRegion.Count == 0 || elevation - zMin <= 0.1) continue;
            var plan = new PathsD();
            foreach (var loop in qRegion)
                plan.Add(new PathD(loop.Select(pt => { var w = q.Frame.PointAt(pt.X, pt.Y, 0); return new PointD(w.X, w.Y); })));
            var front = _CoverageIntervals(plan, ox, oy, t2, frame.ZAxis, tMin, tMax, 1);
            var back = _CoverageIntervals(plan, ox, oy, t2, frame.ZAxis, tMin, tMax, -1);
            int before = cut.Count;
            foreach (var (f0, f1) in front)
                foreach (var (b0, b1) in back)
                {
                    // Only t-ranges covered on both the front and back side of the wall are cut.
                    double lo = Math.Max(f0, b0), hi = Math.Min(f1, b1);
                    // The cut starts 1.0 below the wall bottom so the lower edge is removed fully,
                    // and stops at the lower of the plane top and the wall top.
                    if (hi - lo >= MinIntervalLength) cut.Add(_RectUV(frame, ox, oy, t2, lo, hi, zMin - 1.0, Math.Min(elevation, zMax)));
                }
            // A plane counts once as an occluder however many intervals it cuts.
            if (cut.Count > before) occluders++;
        }
        profile?.Counter("sun-occlusion.wall-clip-occluders", occluders);
        if (occluders == 0) return (wall, 0);
        var visible = PathsDToPolylines(SsClipper2Ops.Difference(RegionToPathsD(region), Clipper.Union(cut, FillRule.NonZero)));
        return (wall.WithSunVisible(visible), occluders);
    }
}
