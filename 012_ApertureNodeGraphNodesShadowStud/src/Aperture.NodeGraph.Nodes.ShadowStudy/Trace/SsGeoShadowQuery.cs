using Clipper2Lib;
using Rhino.Geometry;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// DEBUG-wall <b>GEO</b> fidelity cross-check: classifies receiver points against a shadow result's receiver
/// planes and per-layer netted shadow rings. A point belongs to the nearest plane (exact analytic n·d within
/// tolerance, inside the plane's world box) whose UV region contains it. Its covering layer is then the first
/// layer whose rings on that plane contain it.
/// </summary>
internal sealed class SsGeoShadowQuery
{
    /// <summary>
    /// Outlines and ring sets with more vertices than this also get a UV occupancy grid as a fast pre-test
    /// before the exact even-odd containment.
    /// </summary>
    private const int GridVertexThreshold = 512;

    private readonly PlaneEntry[] _planes;
    private readonly double _tol;

    public SsGeoShadowQuery(SsShadowV2Result result, double tol, Mesh? solveReceiver = null)
    {
        // solveReceiver: optional receiver mesh; a plane with no outline then gets its faces' bounding box as world box.
        _tol = tol;
        // A slot stays null when its plane is dropped (no outline and no receiver face box); every
        // reader skips null entries.
        _planes = new PlaneEntry[result.Planes.Count];
        for (int hIdx = 0; hIdx < result.Planes.Count; hIdx++)
        {
            var plane = result.Planes[hIdx];
            var e = new PlaneEntry();
            int clipperVertexCount = 0;
            var frame = plane.Frame;
            e.OX = frame.Origin.X; e.OY = frame.Origin.Y; e.OZ = frame.Origin.Z;
            e.XX = frame.XAxis.X; e.XY = frame.XAxis.Y; e.XZ = frame.XAxis.Z;
            e.YX = frame.YAxis.X; e.YY = frame.YAxis.Y; e.YZ = frame.YAxis.Z;
            e.ZX = frame.ZAxis.X; e.ZY = frame.ZAxis.Y; e.ZZ = frame.ZAxis.Z;
            // Sentinels so the first outline vertex sets each bound; they are replaced by
            // infinities when no outline survives.
            e.MinU = double.MaxValue; e.MaxU = double.MinValue;
            e.MinV = double.MaxValue; e.MaxV = double.MinValue;
            // Per-plane receiver outline in UV (Clipper2 PathsD with even-odd fill).
            foreach (var poly in plane.Region2D ?? (IEnumerable<Polyline>)Array.Empty<Polyline>())
            {
                // Fewer than three vertices enclose no area, so such polylines add nothing to the
                // region.
                if (poly.Count < 3) continue;
                var path = new PathD(poly.Count);
                foreach (var p in poly)
                {
                    path.Add(new PointD(p.X, p.Y));
                    if (p.X < e.MinU) e.MinU = p.X;
                    if (p.X > e.MaxU) e.MaxU = p.X;
                    if (p.Y < e.MinV) e.MinV = p.Y;
                    if (p.Y > e.MaxV) e.MaxV = p.Y;
                }
                e.Region.Add(path);
                clipperVertexCount += path.Count;
            }
            // No outline on this plane: it is kept only when a receiver mesh supplies a world box for its faces.
            if (e.Region.Count == 0)
            {
                // Infinite UV bounds let every point pass the box prefilter. RegionEmpty then
                // keeps these planes out of NearestRegionPlaneDistance and drives the class-4
                // result.
                e.MinU = e.MinV = double.NegativeInfinity;
                e.MaxU = e.MaxV = double.PositiveInfinity;
                e.RegionEmpty = true;
                // Leaving here skips the store below, so the plane is dropped entirely, even if it
                // has a valid WorldBbox.
                if (solveReceiver is null) continue;
                var faceBox = FacesBbox(solveReceiver, plane.FaceIndices, tol);
                if (faceBox is null) continue;
                e.WorldBox = faceBox.Value;
                e.HasWorldBox = true;
            }
            else if (clipperVertexCount > GridVertexThreshold)
                e.RegionGrid = SsUvOccupancyGrid.Build(e.Region, e.MinU, e.MaxU, e.MinV, e.MaxV, 256);
            // A valid WorldBbox replaces any face box taken above.
            if (plane.WorldBbox is { IsValid: true } wb)
            {
                // Inflate by tol: the world-box gate then never rejects a point the n·d ≤ tol test would keep.
                var bb = new BoundingBox(wb.Min - new Vector3d(tol, tol, tol), wb.Max + new Vector3d(tol, tol, tol));
                e.WorldBox = bb;
                e.HasWorldBox = true;
            }
            _planes[hIdx] = e;
        }

        // Per-layer covering rings: Clipper2Lib.PathsD per (layer, plane).
        for (short L = 0; L < result.PerLayerNetClipped.Count; L++)
        {
            foreach (var win in result.PerLayerNetClipped[L])
            {
                // Windows that point at an unknown or dropped plane are ignored.
                if (win.PlaneIndex < 0 || win.PlaneIndex >= _planes.Length) continue;
                var p = _planes[win.PlaneIndex];
                if (p == null || win.Rings.Count == 0) continue;
                var rings = new PathsD(win.Rings.Count);
                int vertexCount = 0;
                double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
                foreach (var ring in win.Rings)
                {
                    // A ring under three vertices encloses nothing and would only add grid edges.
                    if (ring.Count < 3) continue;
                    var path = new PathD(ring.Count);
                    foreach (var q in ring)
                    {
                        path.Add(new PointD(q.X, q.Y));
                        if (q.X < minU) minU = q.X; if (q.X > maxU) maxU = q.X;
                        if (q.Y < minV) minV = q.Y; if (q.Y > maxV) maxV = q.Y;
                    }
                    rings.Add(path);
                    vertexCount += path.Count;
                }
                // Layers are appended in ascending L, so ClassifyOnPlane reports the lowest-index
                // covering layer. The bounds gathered above serve as both the prefilter box and
                // the grid extent.
                if (rings.Count > 0)
                    p.Layers.Add(new LayerRings((short)L, rings, minU, maxU, minV, maxV,
                        vertexCount > GridVertexThreshold ? SsUvOccupancyGrid.Build(rings, minU, maxU, minV, maxV, 256) : null));
            }
        }
    }

    /// <summary>
    /// Bounding box of the given faces of <paramref name="mesh"/>, inflated by <paramref name="tol"/>;
    /// null when there are no valid faces.
    /// </summary>
    private static BoundingBox? FacesBbox(Mesh mesh, IReadOnlyList<int>? faceIndices, double tol)
    {
        if (faceIndices == null || faceIndices.Count == 0) return null;
        var box = BoundingBox.Empty;
        var vertices = mesh.Vertices;
        for (int i = 0; i < faceIndices.Count; i++)
        {
            int fi = faceIndices[i];
            if (fi < 0 || fi >= mesh.Faces.Count) continue;
            var face = mesh.Faces[fi];
            box.Union(vertices[face.A]);
            box.Union(vertices[face.B]);
            box.Union(vertices[face.C]);
            if (face.IsQuad) box.Union(vertices[face.D]);
        }
        if (!box.IsValid) return null;
        box.Inflate(tol);
        return box;
    }

    /// <summary>
    /// Classify one receiver point against the geo-shade: 0 on a plane's region but not covered by any layer /
    /// 1 covered (<paramref name="layer"/> set) / 2 off every plane / 3 within a plane's tolerance band but outside
    /// every region / 4 within the band of outline-less planes only. Plane detection is exact analytic n·d.
    /// </summary>
    public byte Classify(Point3d world, ref int lastPlane, out short layer)
    {
        layer = -1;
        // The cached-plane shortcut uses a tenth of the band (tol 0.01 gives 0.001). A point near
        // two planes then falls through to the full nearest-plane search.
        double preTol = _tol * 0.1;

        // lastPlane is the caller's cache. It must be -1 or an index into _planes, and every full
        // search below rewrites it.
        if (lastPlane >= 0)
        {
            var cached = _planes[lastPlane];
            if (cached != null && TryOnPlane(cached, world, preTol, out double cu, out double cv))
                return ClassifyOnPlane(cached, cu, cv, out layer);
        }

        PlaneEntry? best = null;
        double bestDist = double.MaxValue;
        double bu = 0, bv = 0;
        int bestIdx = -1;
        bool anyInSlab = false;       // some plane's tolerance band holds the point
        bool anyRegionCandidate = false;     // some in-slab plane has a non-empty region
        for (int i = 0; i < _planes.Length; i++)
        {
            var e = _planes[i];
            if (e == null) continue;
            // The world-box gate runs first, so planes whose extent misses the point cost no
            // projection.
            if (e.HasWorldBox && !e.WorldBox.Contains(world, false)) continue;
            // n·d ≤ tol: analytic cut (plane count is small; a per-point spatial hash costs more than it saves).
            double ox = world.X - e.OX, oy = world.Y - e.OY, oz = world.Z - e.OZ;
            // This is the signed offset along the frame's Z axis. The flags below count every
            // in-band plane, not only the nearest.
            double dist = ox * e.ZX + oy * e.ZY + oz * e.ZZ;
            double ad = dist < 0 ? -dist : dist;
            if (ad > _tol) continue;
            anyInSlab = true;
            if (!e.RegionEmpty) anyRegionCandidate = true;
            // Ties keep the earlier plane. This test comes after the flag updates so the flags
            // still see farther planes.
            if (ad >= bestDist) continue;
            // Region (UV polygon, admits holes): prefilter then exact even-odd.
            double u = ox * e.XX + oy * e.XY + oz * e.XZ;
            double v = ox * e.YX + oy * e.YY + oz * e.YZ;
            if (u < e.MinU || u > e.MaxU || v < e.MinV || v > e.MaxV) continue;
            if (!InsideRegion(e, u, v)) continue;
            best = e; bestDist = ad; bu = u; bv = v; bestIdx = i;
        }

        if (best == null)
        {
            lastPlane = -1;
            if (anyInSlab)
            {
                if (!anyRegionCandidate) return 4;   // raw-only: every covering plane has an empty region
                return 3;                            // inside a plane's band but not in its region (edge / gap)
            }
            return 2;                                // off every plane (air)
        }
        lastPlane = bestIdx;
        return ClassifyOnPlane(best, bu, bv, out layer);
    }

    private static bool TryOnPlane(PlaneEntry e, Point3d world, double tol, out double u, out double v)
    {
        double ox = world.X - e.OX, oy = world.Y - e.OY, oz = world.Z - e.OZ;
        double dist = ox * e.ZX + oy * e.ZY + oz * e.ZZ;
        u = ox * e.XX + oy * e.XY + oz * e.XZ;
        v = ox * e.YX + oy * e.YY + oz * e.YZ;
        // u and v are assigned even when this returns false; callers read them only on true.
        return (dist < 0 ? -dist : dist) <= tol
            && u >= e.MinU && u <= e.MaxU && v >= e.MinV && v <= e.MaxV
            && InsideRegion(e, u, v);
    }

    private static bool InsideRegion(PlaneEntry e, double u, double v)
    {
        var grid = e.RegionGrid;
        if (grid != null)
        {
            int c = grid.Classify(u, v);
            // The grid settles Inside and Outside cells itself; only Boundary cells reach the
            // exact even-odd test.
            if (c != SsUvOccupancyGrid.Boundary) return c == SsUvOccupancyGrid.Inside;
        }
        return InsideEvenOdd(e.Region, u, v);
    }

    private static byte ClassifyOnPlane(PlaneEntry e, double u, double v, out short layer)
    {
        layer = -1;
        foreach (var lr in e.Layers)
        {
            // A point outside this layer's UV bounds cannot lie in its rings.
            if (u < lr.MinU || u > lr.MaxU || v < lr.MinV || v > lr.MaxV) continue;
            var grid = lr.Grid;
            if (grid != null)
            {
                int c = grid.Classify(u, v);
                if (c == SsUvOccupancyGrid.Outside) continue;
                // Inside cells are accepted without the exact test; Boundary cells must pass it.
                if (c != SsUvOccupancyGrid.Boundary || InsideEvenOdd(lr.Rings, u, v))
                {
                    layer = lr.Layer;
                    return 1;
                }
                continue;
            }
            if (InsideEvenOdd(lr.Rings, u, v))
            {
                layer = lr.Layer;
                return 1;
            }
        }
        return 0;
    }

    private static bool InsideEvenOdd(PathsD rings, double u, double v) => SsClipper2Ops.ContainsEvenOdd(rings, u, v);

    /// <summary>
    /// Smallest distance along a plane's normal from <paramref name="world"/> to a plane whose receiver region
    /// contains the point's projection; positive infinity when there is none.
    /// </summary>
    public double NearestRegionPlaneDistance(Point3d world)
    {
        double best = double.PositiveInfinity;
        for (int i = 0; i < _planes.Length; i++)
        {
            var e = _planes[i];
            // Outline-less planes never count, so a point near only such planes yields positive
            // infinity.
            if (e == null || e.RegionEmpty) continue;
            double ox = world.X - e.OX, oy = world.Y - e.OY, oz = world.Z - e.OZ;
            double dist = ox * e.ZX + oy * e.ZY + oz * e.ZZ;
            double ad = dist < 0 ? -dist : dist;
            // A plane no closer than the current best skips the projection and containment work.
            if (ad >= best) continue;
            double u = ox * e.XX + oy * e.XY + oz * e.XZ;
            double v = ox * e.YX + oy * e.YY + oz * e.YZ;
            if (u < e.MinU || u > e.MaxU || v < e.MinV || v > e.MaxV || !InsideRegion(e, u, v))
                continue;
            best = ad;
        }
        return best;
    }

    private readonly struct LayerRings
    {
        public readonly short Layer;
        public readonly PathsD Rings;
        public readonly double MinU, MaxU, MinV, MaxV;
        public readonly SsUvOccupancyGrid? Grid;

        public LayerRings(short layer, PathsD rings, double minU, double maxU, double minV, double maxV,
            SsUvOccupancyGrid? grid)
        {
            Layer = layer; Rings = rings;
            MinU = minU; MaxU = maxU; MinV = minV; MaxV = maxV; Grid = grid;
        }
    }

    private sealed class PlaneEntry
    {
        public double OX, OY, OZ, XX, XY, XZ, YX, YY, YZ, ZX, ZY, ZZ;
        public double MinU, MaxU, MinV, MaxV;
        public PathsD Region = new();          // receiver region in UV (even-odd fill)
        public List<LayerRings> Layers = new(); // per-layer covering rings
        public SsUvOccupancyGrid? RegionGrid;
        public BoundingBox WorldBox;
        public bool RegionEmpty;
        public bool HasWorldBox;
    }
}
