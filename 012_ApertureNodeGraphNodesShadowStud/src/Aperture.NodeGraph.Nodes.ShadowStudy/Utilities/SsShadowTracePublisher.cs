/*
 * Builds the shadow-trace report and its debug geometry from a filled trace context and a shadow
 * result. Publish visits each traced plane index in ascending order, skipping any index outside
 * result.Planes. For each plane it gathers per-layer stage areas, a capped list of caster pairs
 * and a clipped-ring count, collects the region outlines, and appends a text dump to a temp file.
 * It then lifts the clipped net shadow rings into 3D overlays and adds a sun-direction segment.
 * Finally it writes a summary report to ShadowTraceHub.LastReport and hands all geometry to the
 * conduit singleton. Areas are plane-UV values scaled by areaToM, and reported figures are rounded
 * to three decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.NodeGraph.Core.Diagnostics;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Turns the populated shadow trace context into the user-facing artifacts: a
/// <see cref="ShadowTraceReport"/> published on <see cref="ShadowTraceHub.LastReport"/> plus
/// conduit-drawable geometry (region outlines, net shadow overlays, projection loops, sun hint).
/// </summary>
internal static class SsShadowTracePublisher
{
    /// <summary>Small Z lift applied to region overlays so the conduit draws above the receiver plane.</summary>
    private const double OverlayLift = 0.05;

    /// <summary>
    /// Publishes the report for one trace run. Each call replaces the hub's last report and the
    /// conduit's geometry, and it appends more text to the temp dump.
    /// </summary>
    public static void Publish(
        SsShadowTraceContext trace,
        SsShadowV2Result result,
        IReadOnlyList<SsMassLayer> layers,
        Vector3d sunDir,
        double areaToM)
    {
        var planes = result.Planes;

        // Groups stage areas and pairs by plane index so each plane needs only one lookup. A plane
        // with no entries gets an empty list further down.
        var stageLookup = trace.StageAreas
            .GroupBy(s => s.PlaneIndex)
            .ToDictionary(g => g.Key, g => g.ToList());
        var pairLookup = trace.Pairs
            .GroupBy(p => p.PlaneIndex)
            .ToDictionary(g => g.Key, g => g.ToList());

        var effectivePerPlane = new List<ShadowTracePlane>();
        var footprintOutlines = new List<Polyline>();
        var regionOverlays = new List<Polyline>();

        // Sorting the indices keeps the report's planes in ascending plane order. Each occurrence
        // of an index in trace.Planes produces its own entry.
        foreach (int pi in trace.Planes.OrderBy(i => i))
        {
            if (pi < 0 || pi >= planes.Count)
                continue;

            var pl = planes[pi];
            var frame = pl.Frame;
            string orientation = OrientationClassifier.Classify(frame.ZAxis);
            double regionAreaM2 = RegionAreaUV(pl.Region2D) * areaToM;
            // When no sun-visible region is set, the full region is used, so both areas come out
            // equal.
            double sunVisAreaM2 = RegionAreaUV(pl.Region2DSunVisible ?? pl.Region2D) * areaToM;

            // Per-layer stage areas.
            var layerStages = (stageLookup.TryGetValue(pi, out var stages) ? stages : new List<SsShadowTraceContext.StageArea>())
                .OrderBy(s => s.LayerIndex)
                .Select(s => new ShadowTraceLayerStage(
                    s.LayerIndex,
                    s.LayerIndex >= 0 && s.LayerIndex < layers.Count ? layers[s.LayerIndex].Name : $"layer-{s.LayerIndex}",
                    Round(s.RawUnion * areaToM),
                    Round(s.AfterFootprint * areaToM),
                    Round(s.AfterRegion * areaToM),
                    Round(s.NetAdded * areaToM)))
                .ToList();

            // Sums the already rounded per-layer net areas. The total is rounded again when it is
            // stored.
            double effective = layerStages.Sum(s => s.NetAddedM2);

            // A plane with no traced pairs still gets an entry, with an empty pair list.
            var planePairs = pairLookup.TryGetValue(pi, out var pairList) ? pairList : new List<ShadowTracePair>();

            // Keeps up to 120 non-culled pairs (projected first) plus the 20 culled pairs
            // with the smallest gap.
            var selectedPairs = planePairs
                .Where(p => !p.Decision.StartsWith("culled"))
                .OrderBy(p => p.Decision.StartsWith("projected") ? 0 : 1)
                .ThenBy(p => p.ComponentMatchesPlane == false ? 0 : 1)
                .Take(120)
                .Concat(planePairs
                    .Where(p => p.Decision.StartsWith("culled"))
                    .OrderBy(p => CulledGap(p.Decision))
                    .Take(20))
                .Select(p => p with
                {
                    SilhouetteMaxZ = Round(p.SilhouetteMaxZ),
                    SilhouetteMinZ = Round(p.SilhouetteMinZ),
                    PlaneZ = Round(p.PlaneZ),
                })
                .ToList();

            // Reports culled pairs beyond the kept 20 through a synthetic entry with -1 indices
            // and zero heights. For example, 35 culled pairs keep 20 and add a marker saying 15
            // more were dropped.
            int culledTotal = planePairs.Count(p => p.Decision.StartsWith("culled"));
            int culledOmitted = culledTotal - selectedPairs.Count(p => p.Decision.StartsWith("culled"));
            if (culledOmitted > 0)
            {
                selectedPairs.Add(new ShadowTracePair(
                    -1, pi, -1, -1,
                    0, 0, 0, false, false,
                    $"culled-omitted: {culledOmitted} more culled-* pairs dropped (farther misses)"));
            }

            // Counts rings across every layer whose clip targets this plane.
            int clippedRingCount = 0;
            foreach (var layer in result.PerLayerNetClipped)
                foreach (var clip in layer)
                    if (clip.PlaneIndex == pi)
                        clippedRingCount += clip.Rings.Count;

            effectivePerPlane.Add(new ShadowTracePlane(
                pi,
                orientation,
                Round(pl.Frame.Origin.Z),
                pl.FaceIndices.Count,
                Round(regionAreaM2),
                Round(sunVisAreaM2),
                Round(effective),
                clippedRingCount,
                layerStages,
                selectedPairs));

            AppendRegionOutlines(pl, footprintOutlines);
            DumpPlaneDetail(pl, pi, result);
        }

        // Net shadow overlay: clipped per-layer rings lifted onto their receiver planes.
        var planeById = new Dictionary<int, SsReceiverPlaneV2>();
        // Maps valid traced plane indices to their planes, so overlays are drawn only for planes
        // that were traced.
        foreach (int pi in trace.Planes)
            if (pi >= 0 && pi < planes.Count)
                planeById[pi] = planes[pi];

        foreach (var layer in result.PerLayerNetClipped)
        {
            foreach (var clip in layer)
            {
                // Clips on untraced or out-of-range planes are skipped.
                if (!planeById.TryGetValue(clip.PlaneIndex, out var pl))
                    continue;
                var frame = pl.Frame;
                foreach (var ring in clip.Rings)
                {
                    // Rings with fewer than three points cannot enclose an area and are skipped.
                    if (ring.Count < 3)
                        continue;
                    var ln = new Polyline(ring.Count + 1);
                    foreach (var pt in ring)
                        ln.Add(frame.Origin + frame.XAxis * pt.X + frame.YAxis * pt.Y + frame.ZAxis * OverlayLift);
                    // Repeats the first point so the overlay draws as a closed loop.
                    ln.Add(ln[0]);
                    regionOverlays.Add(ln);
                }
            }
        }

        // Traced projection loops.
        var loop = trace.ProjectionLoops.ToList();

        // Sun direction hint for the conduit: a segment along the sun direction ending at the scene top centre.
        var sunHint = new List<Line>();
        // The hint ends at the centre of the trace bounds in X and Y, at the maximum Z.
        var sceneCenter = new Point3d(
            (trace.Min.X + trace.Max.X) * 0.5,
            (trace.Min.Y + trace.Max.Y) * 0.5,
            trace.Max.Z);
        var sunUnit = sunDir;
        // Unitize returns false for a zero vector. In that case no sun hint is drawn.
        if (sunUnit.Unitize())
        {
            // The segment is 1.5 times the bounds diagonal but never shorter than 5. A diagonal of
            // 10 gives 15, and a diagonal of 2 gives 5.
            double span = Math.Max(5.0, (trace.Max - trace.Min).Length * 1.5);
            sunHint.Add(new Line(sceneCenter - sunUnit * span, sceneCenter));
        }

        // Projected pairs whose roof self-cast gate clauses are all true, and projected pairs
        // with unresolved component labels.
        int selfCastCandidates = effectivePerPlane.Sum(pr => pr.SelfCastCandidates.Count(c =>
            c.Decision.StartsWith("projected") &&
            c.Decision.Contains("gate[roof=1 comp=1 horiz=1 contain=1]")));
        // A pair counts when its silhouette component id is negative or its decision records that
        // the plane components were null.
        int unresolvedSilhouette = effectivePerPlane.Sum(pr => pr.SelfCastCandidates.Count(c =>
            c.Decision.StartsWith("projected") &&
            (c.ComponentId < 0 || c.Decision.Contains("planeComps=null"))));

        // With no resolved planes, the summary switches to a hint about the selection instead of
        // totals.
        string summary = effectivePerPlane.Count == 0
            ? "No receiver planes resolved under the selection (is the object a shadow receiver in view?)."
            : $"{effectivePerPlane.Count} plane(s); net shadow {Round(effectivePerPlane.Sum(p => p.NetShadowAreaM2))} m²; " +
              $"{selfCastCandidates} escaped roof self-cast (all four gate clauses true yet projected); " +
              $"{unresolvedSilhouette} projected pair(s) with unresolved component labels (silComp=-1 or planeComps=null).";

        // The hub holds only the latest report. Each publish overwrites it.
        ShadowTraceHub.LastReport = new ShadowTraceReport(
            trace.Request.ObjectId,
            summary,
            effectivePerPlane.Count,
            effectivePerPlane);

        SsShadowTraceConduit.Instance.Set(footprintOutlines, regionOverlays, loop, sunHint);
    }

    /// <summary>Appends the plane frame, region rings and net shadow rings to a text file in the temp folder.</summary>
    private static void DumpPlaneDetail(SsReceiverPlaneV2 pl, int pi, SsShadowV2Result result)
    {
        // Any exception while formatting or writing is swallowed, so Publish always continues.
        try
        {
            var frame = pl.Frame;
            var sb = new System.Text.StringBuilder();
            // Writes one line per plane with origin and axes at three decimals, followed by one
            // line per ring.
            sb.Append($"plane {pi} O=({frame.Origin.X:F3},{frame.Origin.Y:F3},{frame.Origin.Z:F3})");
            sb.Append($" X=({frame.XAxis.X:F3},{frame.XAxis.Y:F3},{frame.XAxis.Z:F3})");
            sb.Append($" Y=({frame.YAxis.X:F3},{frame.YAxis.Y:F3},{frame.YAxis.Z:F3})");
            sb.AppendLine($" Z=({frame.ZAxis.X:F3},{frame.ZAxis.Y:F3},{frame.ZAxis.Z:F3})");
            Append("region", pl.Region2D);
            Append("sunvis", pl.Region2DSunVisible);
            for (int li = 0; li < result.PerLayerNetClipped.Count; li++)
                foreach (var clip in result.PerLayerNetClipped[li])
                {
                    if (clip.PlaneIndex != pi)
                        continue;
                    foreach (var ring in clip.Rings)
                    {
                        sb.Append($"plane {pi} net-L{li}:");
                        foreach (var pt in ring)
                            sb.Append($" ({pt.X:F2},{pt.Y:F2})");
                        sb.AppendLine();
                    }
                }
            // Appends rather than overwrites, so the file grows with every publish and every
            // plane.
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "shadow-plane-frames.txt"),
                sb.ToString());

            // The local helper shares sb and pi with the enclosing method. A null ring list writes
            // nothing, which covers a missing sun-visible region.
            void Append(string tag, IReadOnlyList<Polyline> rings)
            {
                if (rings == null)
                    return;
                foreach (var ring in rings)
                {
                    sb.Append($"plane {pi} {tag}:");
                    foreach (var pt in ring)
                        sb.Append($" ({pt.X:F2},{pt.Y:F2})");
                    sb.AppendLine();
                }
            }
        }
        catch
        {
            /* debug dump must never break the publish path */
        }
    }

    /// <summary>Appends the receiver region as lifted 3D outlines.</summary>
    private static void AppendRegionOutlines(SsReceiverPlaneV2 pl, List<Polyline> output)
    {
        // A plane without a region contributes no outlines.
        if (pl.Region2D == null)
            return;

        var frame = pl.Frame;
        foreach (var ringUv in pl.Region2D)
        {
            // Rings with fewer than two points cannot form a segment and are skipped.
            if (ringUv.Count < 2)
                continue;

            var ln = new Polyline(ringUv.Count + 1);
            foreach (var p in ringUv)
                ln.Add(frame.Origin + frame.XAxis * p.X + frame.YAxis * p.Y + frame.ZAxis * OverlayLift);
            // Closes the outline only when the ring is not already closed, so the first point is
            // never repeated twice.
            if (ln.Count > 0 && ln[0] != ln[^1])
                ln.Add(ln[0]);
            output.Add(ln);
        }
    }

    /// <summary>
    /// Applies the shoelace formula to each ring, starting j at the last point so the closing edge
    /// is included. For the unit square (0,0),(1,0),(1,1),(0,1) the terms are 0, 0, 1 and 1, which
    /// halves to 1. Signed ring areas are summed before the absolute value, so rings wound opposite
    /// to the outer ring subtract. A null region yields 0.
    /// </summary>
    private static double RegionAreaUV(IReadOnlyList<Polyline> region)
    {
        if (region == null)
            return 0.0;

        double total = 0.0;
        foreach (var ring in region)
        {
            double area = 0.0;
            int j = ring.Count - 1;
            for (int i = 0; i < ring.Count; i++)
            {
                // A repeated closing point adds a zero term here, so closed and open rings give
                // the same area.
                area += (ring[j].X * ring[i].Y) - (ring[i].X * ring[j].Y);
                j = i;
            }
            total += area * 0.5;
        }
        return Math.Abs(total);
    }

    /// <summary>
    /// Math.Round with no mode uses round-half-to-even, so 0.0025 becomes 0.002.
    /// </summary>
    private static double Round(double v) => Math.Round(v, 3);

    /// <summary>Reads the "gap=" value embedded in a culled-* decision string.</summary>
    private static double CulledGap(string decision)
    {
        // Searches ordinally for the "gap=" key. The value runs up to the next space or to the end
        // of the string.
        int idx = decision.IndexOf("gap=", StringComparison.Ordinal);
        // Decisions without a gap, or with an unparseable one, get double.MaxValue and therefore
        // sort last among culled pairs.
        if (idx < 0)
            return double.MaxValue;
        int start = idx + 4;
        int end = decision.IndexOf(' ', start);
        string slice = end < 0 ? decision[start..] : decision[start..end];
        // Parses with the invariant culture so "0.42" reads as 0.42 whatever the machine locale.
        return double.TryParse(slice, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var g)
            ? g
            : double.MaxValue;
    }
}
