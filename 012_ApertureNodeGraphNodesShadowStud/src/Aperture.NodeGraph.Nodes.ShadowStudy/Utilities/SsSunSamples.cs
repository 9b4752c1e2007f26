/*
 * Builds the sample points for the Sun Hours solve from the receiver faces on the requested
 * layers. Build clusters the receiver into planes and keeps only faces on wanted layers.
 * _GroupByLayer then merges each plane's face polygons per layer into one region with an
 * area-weighted normal. Build widens the spacing when the sample count would exceed maxSamples,
 * and _FillGroup places a point at each lattice cell centre that falls inside the region.
 */
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Clipper2Lib;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// One shadow-study measurement probe: a point on the receiver's layer plane, in world space.
/// </summary>
public readonly record struct SsSunSample(Point3d World, Vector3d Normal, int ReceptorLayer);

/// <summary>
/// Sample set for the Sun Hours occupancy solve.
/// </summary>
public static class SsSunSamples {
    public const int DefaultMaxSamples = 120000;

    public static SsSunSampleSet Build(
        Mesh receiver,
        SsBakedStack baked,
        IReadOnlyCollection<int> receptorLayers,
        double spacingSceneUnits,
        int maxSamples = DefaultMaxSamples,
        INodeProfileReporter profile = null) {

        // Invalid input returns an empty set that still carries the requested spacing.
        if (receiver is null || baked is null || receptorLayers.Count == 0 || spacingSceneUnits <= 0d || receiver.Faces.Count == 0)
            return SsSunSampleSet.Empty(spacingSceneUnits);

        var wanted = new HashSet<int>(receptorLayers);
        using (ProfileTimer.Start(profile, "sunhours.samples-ms")) {
            var planes = SsReceiverPlanesV2.Cluster(receiver, 1e-5, 0.1);
            // The predicate passes only faces whose baked layer is in the wanted set, so other
            // layers produce no region polygons.
            var regions = SsShadowV2.BuildPlaneRegions(planes, receiver, out var perPlaneFacePolys,
                fi => wanted.Contains(SsShadowAreasCompute.ReceiverLayerIndexForFace(baked, fi)));
            var groups = _GroupByLayer(regions, perPlaneFacePolys, receiver, baked);

            double total = 0d;
            foreach (var g in groups) total += g.Area;
            double spacing = spacingSceneUnits;
            // Widening keeps roughly maxSamples cells: with total area 480000, spacing 1 and a cap
            // of 120000, the ratio 480000 exceeds the cap, so spacing becomes sqrt(480000/120000)
            // = 2.
            if (total > 0d && maxSamples > 0 && total / (spacing * spacing) > maxSamples)
                spacing = Math.Sqrt(total / maxSamples);

            var samples = new List<SsSunSample>(Math.Min(maxSamples, 4096));
            foreach (var g in groups) _FillGroup(in g, spacing, samples);
            if (profile != null) profile.Counter("sunhours.samples", samples.Count);

            // Lists every requested layer in sorted order, whether or not any sample landed on it.
            var present = new List<int>(wanted);
            present.Sort();
            return new SsSunSampleSet(samples, spacing, spacingSceneUnits, present);
        }
    }

    /// <summary>
    /// Holds one layer's merged region on one plane, in the UV coordinates of that plane's frame.
    /// </summary>
    private readonly struct Group {
        public readonly Plane Frame;
        public readonly PathsD Union;
        public readonly double Area;
        public readonly Vector3d Normal;
        public readonly int Layer;

        public Group(Plane frame, PathsD union, double area, Vector3d normal, int layer) {
            Frame = frame;
            Union = union;
            Area = area;
            Normal = normal;
            Layer = layer;
        }
    }

    private static List<Group> _GroupByLayer(
        IReadOnlyList<SsReceiverPlaneV2> planes,
        IReadOnlyList<List<(int FaceIdx, PathD Path)>> perPlaneFacePolys,
        Mesh receiver,
        SsBakedStack baked) {

        // Face normals are read by face index below, so they are computed when missing; this
        // changes the receiver.
        if (receiver.FaceNormals.Count != receiver.Faces.Count)
            receiver.FaceNormals.ComputeFaceNormals();

        var groups = new List<Group>();
        for (int p = 0; p < planes.Count && p < perPlaneFacePolys.Count; p++) {
            var polys = perPlaneFacePolys[p];
            if (polys.Count == 0) continue;
            var byLayer = new Dictionary<int, (PathsD Paths, Vector3d Normal)>();
            foreach (var (faceIdx, path) in polys) {
                int layer = SsShadowAreasCompute.ReceiverLayerIndexForFace(baked, faceIdx);
                if (!byLayer.TryGetValue(layer, out var acc)) acc = (new PathsD(), Vector3d.Zero);
                acc.Paths.Add(path);
                var n = (Vector3d)receiver.FaceNormals[faceIdx];
                // Weighting by polygon area lets larger faces dominate the group's averaged
                // normal.
                n *= Math.Abs(Clipper2Lib.Clipper.Area(path));
                acc.Normal += n;
                // The tuple is a copy, so the summed normal must be written back to the
                // dictionary.
                byLayer[layer] = acc;
            }

            foreach (var kv in byLayer) {
                var union = SsClipper2Ops.Union(kv.Value.Paths);
                double area = Math.Abs(SsClipper2Ops.TotalArea(union));
                if (area <= 0d) continue;
                var n = kv.Value.Normal;
                // A zero sum, such as opposing normals that cancel, falls back to the plane's Z
                // axis.
                if (!n.Unitize()) n = planes[p].Frame.ZAxis;
                groups.Add(new Group(planes[p].Frame, union, area, n, kv.Key));
            }
        }
        return groups;
    }

    private static void _FillGroup(in Group g, double spacing, List<SsSunSample> into) {
        double minU = double.MaxValue, maxU = double.MinValue;
        double minV = double.MaxValue, maxV = double.MinValue;
        foreach (var path in g.Union) {
            foreach (var pt in path) {
                if (pt.x < minU) minU = pt.x;
                if (pt.x > maxU) maxU = pt.x;
                if (pt.y < minV) minV = pt.y;
                if (pt.y > maxV) maxV = pt.y;
            }
        }
        // An empty union leaves minU at MaxValue, which is above maxU, so nothing is sampled.
        if (minU > maxU) return;

        // Lattice anchored at the frame origin, sampling cell centres.
        long i0 = (long)Math.Floor(minU / spacing);
        long j0 = (long)Math.Floor(minV / spacing);
        // Starts at the floor cell and skips centres below the minimum: with minU 0.3 and spacing
        // 1, i0 is 0 and u = 0.5 is kept.
        for (long i = i0; ; i++) {
            double u = (i + 0.5) * spacing;
            if (u > maxU) break;
            if (u < minU) continue;
            for (long j = j0; ; j++) {
                double v = (j + 0.5) * spacing;
                if (v > maxV) break;
                if (v < minV) continue;
                // The even-odd test leaves out points inside holes of the union.
                if (!SsClipper2Ops.ContainsEvenOdd(g.Union, u, v)) continue;
                into.Add(new SsSunSample(g.Frame.PointAt(u, v), g.Normal, g.Layer));
            }
        }
    }
}
