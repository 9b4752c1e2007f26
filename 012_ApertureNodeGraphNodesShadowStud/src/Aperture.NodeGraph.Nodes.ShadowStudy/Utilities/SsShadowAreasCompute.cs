using Clipper2Lib;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Measures the V2 solve's net shadows: per caster layer, per receiver layer (the layer owning the receiving faces,
/// null for the ground), one region per connected shadow piece, in model units².
/// </summary>
public static class SsShadowAreasCompute
{
    /// <summary>
    /// The layer (index into <see cref="SsBakedStack.CasterMeshes"/>) whose faces hold receiver face
    /// <paramref name="faceIndex"/>; -1 for a ground face or an index outside the receiver.
    /// </summary>
    public static int ReceiverLayerIndexForFace(SsBakedStack baked, int faceIndex)
    {
        if (faceIndex < 0 || faceIndex >= baked.BuildingFaceCount) return -1;
        var offsets = baked.CasterFaceOffsets;
        for (int li = offsets.Count - 1; li >= 0; li--)
        {
            int end = li + 1 < offsets.Count ? offsets[li + 1] : baked.BuildingFaceCount;
            if (offsets[li] <= faceIndex && faceIndex < end) return li;
        }
        return -1;
    }

    /// <summary>
    /// Splits each layer's net shadow on each plane by the receiving faces under it (<paramref name="perPlaneFacePolys"/>,
    /// face indices of <paramref name="baked"/>'s receiver) and measures every piece. Pieces under
    /// <paramref name="minRingAreaSceneUnits"/>, or outside <paramref name="viewport"/> when one is given, are left out.
    /// </summary>
    public static SsShadowAreas Build(
        IReadOnlyList<SsReceiverPlaneV2> planes,
        IReadOnlyList<List<SsClippedShadow2D>> perLayerNetClipped,
        SsBakedStack baked,
        IReadOnlyList<SsMassLayer> layersInOrder,
        Mesh occluderMesh,
        INodeProfileReporter? profile,
        SsViewportFootprint? viewport,
        IReadOnlyList<List<(int faceIndex, PathD poly)>>? perPlaneFacePolys,
        double minRingAreaSceneUnits)
    {
        var byCaster = new List<SsLayerAreas>();
        var labels = new List<SsRegionLabel>();
        int regionCount = 0;
        for (int li = 0; li < perLayerNetClipped.Count && li < layersInOrder.Count; li++)
        {
            var caster = layersInOrder[li];
            // Receiver layer index (-1 = ground) -> its regions.
            var byReceiver = new SortedDictionary<int, List<SsRegionEntry>>();
            foreach (var clipped in perLayerNetClipped[li])
            {
                if (clipped.Rings.Count == 0 || clipped.PlaneIndex < 0 || clipped.PlaneIndex >= planes.Count) continue;
                var frame = planes[clipped.PlaneIndex].Frame;
                var shadow = Clipper.Union(new PathsD(clipped.Rings.Select(r => new PathD(r.Select(p => new PointD(p.X, p.Y))))), FillRule.NonZero);
                foreach (var (receiverIndex, piece) in SplitByReceiver(shadow, baked, perPlaneFacePolys, clipped.PlaneIndex))
                {
                    foreach (var rings in Pieces(piece))
                    {
                        double area = rings.Sum(r => Clipper.Area(r));
                        if (area <= 0 || area < minRingAreaSceneUnits) continue;
                        var world = rings.Select(r => ToWorld(r, frame)).ToList();
                        var box = new BoundingBox(world.SelectMany(w => w));
                        if (viewport is { } v && !v.OverlapsXY(box)) continue;
                        var centroid = Centroid(rings[0], frame);
                        (byReceiver.TryGetValue(receiverIndex, out var list) ? list : byReceiver[receiverIndex] = new())
                            .Add(new SsRegionEntry(area, frame.Origin.Z, centroid, OrientationClassifier.Classify(frame.ZAxis), world));
                        labels.Add(new SsRegionLabel(caster.Name, caster.ShadowStroke, area, centroid, frame.ZAxis));
                        regionCount++;
                    }
                }
            }
            var entries = byReceiver.Select(kv => new SsCasterReceiverEntry(
                kv.Key >= 0 && kv.Key < baked.CasterMeshes.Count ? baked.CasterMeshes[kv.Key].Layer : null!,
                kv.Value.Sum(r => r.Area), kv.Value)).ToList();
            byCaster.Add(new SsLayerAreas(caster, entries.Sum(e => e.TotalArea), entries));
        }
        profile?.Counter("areas.regions", regionCount);
        return new SsShadowAreas(byCaster, labels, occluderMesh);
    }

    /// <summary>The shadow cut by the faces of each receiver layer on the plane; all of it as ground when the plane's
    /// faces are not known.</summary>
    private static IEnumerable<(int Receiver, PathsD Piece)> SplitByReceiver(
        PathsD shadow, SsBakedStack baked, IReadOnlyList<List<(int faceIndex, PathD poly)>>? perPlaneFacePolys, int planeIndex)
    {
        if (perPlaneFacePolys is null || planeIndex >= perPlaneFacePolys.Count || perPlaneFacePolys[planeIndex] is not { Count: > 0 } faces)
        {
            yield return (-1, shadow);
            yield break;
        }
        foreach (var group in faces.GroupBy(f => ReceiverLayerIndexForFace(baked, f.faceIndex)).OrderBy(g => g.Key))
        {
            var under = Clipper.Union(new PathsD(group.Select(g => g.poly)), FillRule.NonZero);
            var piece = Clipper.Intersect(shadow, under, FillRule.NonZero);
            if (piece.Count > 0) yield return (group.Key, piece);
        }
    }

    /// <summary>Each outer ring (anticlockwise) with the holes inside it, outer first.</summary>
    private static IEnumerable<List<PathD>> Pieces(PathsD paths)
    {
        var outers = paths.Where(p => Clipper.Area(p) > 0).Select(p => new List<PathD> { p }).ToList();
        foreach (var hole in paths.Where(p => Clipper.Area(p) < 0))
            outers.Where(o => Clipper.PointInPolygon(hole[0], o[0]) != PointInPolygonResult.IsOutside)
                .OrderBy(o => Clipper.Area(o[0])).FirstOrDefault()?.Add(hole);
        return outers;
    }

    private static Polyline ToWorld(PathD ring, Plane frame)
    {
        var line = new Polyline(ring.Count + 1);
        foreach (var p in ring) line.Add(frame.PointAt(p.x, p.y, 0));
        line.Add(line[0]);
        return line;
    }

    /// <summary>The area centroid of a ring, on its plane.</summary>
    private static Point3d Centroid(PathD ring, Plane frame)
    {
        double a = 0, cx = 0, cy = 0;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            double c = ring[j].x * ring[i].y - ring[i].x * ring[j].y;
            a += c; cx += (ring[j].x + ring[i].x) * c; cy += (ring[j].y + ring[i].y) * c;
        }
        return Math.Abs(a) < 1e-12 ? frame.PointAt(ring[0].x, ring[0].y, 0) : frame.PointAt(cx / (3 * a), cy / (3 * a), 0);
    }
}
