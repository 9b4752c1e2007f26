/*
 * Filters the shadows cast by context (non-analyzed) mass layers so that only shadow regions
 * touching the analyzed layers' shadows are drawn. This happens only when Mode is "intersecting"
 * and the layer list mixes analyzed and non-analyzed layers. BuildAnalyzedUnions merges the
 * analyzed layers' clipped shadows per receiver plane and into one world-XY plan footprint, both
 * grown by the adjacency tolerance. FilterLayer splits each context layer into outer-plus-holes
 * regions with GroupRegions, seeds the regions that overlap those footprints, and extends the keep
 * set to every region connected to a seed through overlapping halos. Apply re-triangulates and
 * lifts each changed layer into new meshes and outline loops on copies of the per-layer arrays,
 * and shares the static Mode and the single-entry _verdictMemo across calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Aperture.NodeGraph.Core.Profile;
using Clipper2Lib;
using Rhino.Geometry;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities
{
    internal static class SsContextShadowFilter
    {
        public const string ModeIntersecting = "intersecting";
        public const string ModeAll = "all";
        public const double AdjacencyTolMeters = 0.05;
        /// <summary>
        /// Compared case-insensitively; any value other than ModeIntersecting makes Apply hand back
        /// the result's meshes and loops unfiltered.
        /// </summary>
        public static string Mode { get; set; } = ModeIntersecting;

        /// <summary>
        /// Analyzed-layer footprint built by BuildAnalyzedUnions: PerPlane maps a receiver-plane
        /// index to the union of analyzed rings in that plane's UV space, grown by Eps, with its
        /// bounding box; Plan holds the same shadows projected to world XY and is only consulted
        /// when HasPlan is true.
        /// </summary>
        internal sealed class AnalyzedUnions
        {
            public readonly Dictionary<int, (PathsD Union, RectD Bounds)> PerPlane = new();
            public PathsD Plan = new();
            public RectD PlanBounds;
            public bool HasPlan;
            /// <summary>
            /// Adjacency tolerance in scene units, clamped to zero or more; zero turns off every
            /// inflation and the patch closure in FilterLayer.
            /// </summary>
            public double Eps;
        }

        /// <summary>
        /// Single-entry cache of the last Apply outcome, keyed by the result reference, mode,
        /// tolerance, exact sun vector and per-layer analyzed flags; a hit returns the stored
        /// meshes, loops and counters without recomputing anything.
        /// </summary>
        private static (SsShadowV2Result Result, string Mode, double Tol, Vector3d Sun, bool[] Analyzed, IReadOnlyList<Mesh> Meshes, IReadOnlyList<List<Polyline>> Loops3D, (int Regions, int Drawn) Counters)? _verdictMemo;

        /// <summary>
        /// Compares cached flags with the layers' current flags over the first n layers; a length
        /// mismatch means the paired layer count changed and misses the cache.
        /// </summary>
        private static bool _AnalyzedEqual(bool[] a, IReadOnlyList<SsMassLayer> layers, int n)
        {
            if (a.Length != n) return false;
            for (int i = 0; i < n; i++)
            {
                if (a[i] != layers[i].AnalyzeGeometric) return false;
            }
            return true;
        }

        /// <summary>
        /// Starts from the result's own lists and replaces only layers whose context shadows lose
        /// regions. Layers and result lists are paired by index up to the shorter of the two.
        /// </summary>
        public static void Apply(
            SsShadowV2Result result,
            IReadOnlyList<SsMassLayer> layersInOrder,
            Vector3d sunDir,
            INodeProfileReporter? profile,
            out IReadOnlyList<Mesh> meshes,
            out IReadOnlyList<List<Polyline>> loops3D,
            double adjacencyTolSceneUnits = 0.0)
        {
            meshes = result.PerLayerMeshes;
            loops3D = result.PerLayerLoops3D;
            if (!string.Equals(Mode, ModeIntersecting, StringComparison.OrdinalIgnoreCase)) return;

            int count = Math.Min(result.PerLayerNetClipped.Count, layersInOrder.Count);
            bool anyAnalyzed = false, anySkipped = false;
            for (int i = 0; i < count; i++)
            {
                if (layersInOrder[i].AnalyzeGeometric) anyAnalyzed = true;
                else anySkipped = true;
            }
            // Filtering needs at least one analyzed layer to test against and one context layer to
            // filter; otherwise the result lists are returned as they are.
            if (!anyAnalyzed || !anySkipped) return;

            if (_verdictMemo is { } m && ReferenceEquals(m.Result, result)
                && string.Equals(m.Mode, Mode, StringComparison.OrdinalIgnoreCase)
                && m.Tol == adjacencyTolSceneUnits && m.Sun == sunDir && _AnalyzedEqual(m.Analyzed, layersInOrder, count))
            {
                meshes = m.Meshes;
                loops3D = m.Loops3D;
                // On a cache hit the counters are re-emitted so a profile sees the same totals,
                // plus a counter marking the cached path.
                profile?.Counter("geo.context-regions", m.Counters.Regions);
                profile?.Counter("geo.context-drawn", m.Counters.Drawn);
                profile?.Counter("geo.context-filter-cached", 1L);
                return;
            }

            using var t = ProfileTimer.Start(profile, "geo.context-filter-ms");
            // The predicate also stops at count, so a layer with no entry in layersInOrder never
            // contributes to the analyzed footprint.
            var unions = BuildAnalyzedUnions(result.PerLayerNetClipped, i => i < count && layersInOrder[i].AnalyzeGeometric, result.Planes, adjacencyTolSceneUnits);
            int totalRegions = 0, keptCount = 0;
            Mesh[]? drawnMeshes = null;
            List<Polyline>[]? drawnLoops = null;
            for (int li = 0; li < count; li++)
            {
                // Analyzed layers keep their original mesh and loops; only context layers are
                // filtered.
                if (layersInOrder[li].AnalyzeGeometric) continue;
                var outLayer = FilterLayer(result.PerLayerNetClipped[li], unions, result.Planes, out int regionCount, out int kept, profile);
                totalRegions += regionCount;
                keptCount += kept;
                // A null from FilterLayer means the layer had no valid region or kept every
                // region, so its original geometry stays.
                if (outLayer == null) continue;

                // Copy-on-write: the arrays are built from the result only when the first layer
                // actually changes, and the result's own lists are never written.
                drawnMeshes ??= _CopyOf(result.PerLayerMeshes);
                drawnLoops ??= _CopyOf(result.PerLayerLoops3D);
                var liftMesh = new Mesh();
                var liftLoops = new List<Polyline>();
                // When every region was dropped, outLayer is empty and the layer gets an empty
                // mesh and loop list, hiding its shadows entirely.
                if (outLayer.Count > 0)
                {
                    // Regions are lifted back onto their receiver planes with no offset along the
                    // normal, using the result's planes, sun direction and face snapping.
                    SsShadowV2.TriangulateAndLift(
                        result.Planes, outLayer, liftMesh, liftAlongNormal: 0.0, sunDir,
                        profile ?? NodeProfileReporter.Null, $"geo.context-lift-{li}", result.FaceSnap);
                    if (liftMesh.Vertices.Count > 0)
                    {
                        liftMesh.Normals.ComputeNormals();
                        liftMesh.Compact();
                    }
                    SsShadowV2.LiftOutlineLoops(outLayer, result.Planes, sunDir, result.FaceSnap, liftLoops);
                }
                drawnMeshes[li] = liftMesh;
                drawnLoops[li] = liftLoops;
            }

            profile?.Counter("geo.context-regions", totalRegions);
            profile?.Counter("geo.context-drawn", keptCount);
            // Both arrays are created together, so either both replace the outputs or neither
            // does.
            if (drawnMeshes is not null && drawnLoops is not null)
            {
                meshes = drawnMeshes;
                loops3D = drawnLoops;
            }
            // The memo is stored even when no layer was replaced, so a repeat call with unchanged
            // inputs skips the union and filtering work.
            var analyzedFlags = new bool[count];
            for (int i = 0; i < count; i++) analyzedFlags[i] = layersInOrder[i].AnalyzeGeometric;
            _verdictMemo = (result, Mode, adjacencyTolSceneUnits, sunDir, analyzedFlags, meshes, loops3D, (totalRegions, keptCount));
        }

        /// <summary>
        /// Elements are assigned into a new array, not cloned, so individual slots can be
        /// reassigned without touching the source list.
        /// </summary>
        private static T[] _CopyOf<T>(IReadOnlyList<T> src)
        {
            var copy = new T[src.Count];
            for (int i = 0; i < src.Count; i++) copy[i] = src[i];
            return copy;
        }

        /// <summary>
        /// Decides which regions of one context layer stay visible. Returns null when there is no
        /// valid region or none is dropped; otherwise returns a new shadow list. regionCount and
        /// keptCount count regions (an outer ring with its holes), not rings.
        /// </summary>
        internal static List<SsClippedShadow2D>? FilterLayer(
            IReadOnlyList<SsClippedShadow2D> layer,
            AnalyzedUnions unions,
            IReadOnlyList<SsReceiverPlaneV2> planes,
            out int regionCount, out int keptCount,
            INodeProfileReporter? profile = null)
        {
            regionCount = 0;
            keptCount = 0;

            // layerGroups[i] collects kept ring indices for shadow i, or stays null for a shadow
            // with an out-of-range plane or no rings; such shadows pass through unchanged.
            var layerGroups = new List<List<int>?>(layer.Count);
            var regions = new List<(int Layer, List<int> RingIdx, PathsD Paths, int Plane)>();
            for (int i = 0; i < layer.Count; i++)
            {
                var s = layer[i];
                if (s.PlaneIndex < 0 || s.PlaneIndex >= planes.Count || s.Rings.Count == 0)
                {
                    layerGroups.Add(null);
                    continue;
                }
                layerGroups.Add(new List<int>());
                foreach (var group in GroupRegions(s.Rings))
                {
                    var paths = new PathsD(group.Count);
                    foreach (int ri in group) paths.Add(SsClipper2Ops.ToPathD(s.Rings[ri]));
                    // Each region records its shadow index, ring indices and plane index, so kept
                    // regions can be mapped back to rings of the right shadow.
                    regions.Add((i, group, paths, s.PlaneIndex));
                }
            }
            regionCount = regions.Count;
            if (regions.Count == 0) return null;

            int n = regions.Count;

            // Halo-inflate each region's world-XY extent by half the tolerance so an
            // off-by-ε seam against a neighbour still registers.
            double half = unions.Eps * 0.5;
            var repr = new PathsD[n];
            var reprBounds = new RectD[n];
            using (var t = ProfileTimer.Start(profile, "geo.context-repr-ms"))
            {
                // Horizontal regions are grown outward as solid polygons. For other planes the
                // world-XY projection can be thin or degenerate, so the projected outlines are
                // offset as closed lines with round joins, or left empty when the tolerance is
                // zero.
                Parallel.For(0, n, i =>
                {
                    var plane = planes[regions[i].Plane];
                    var flat = _ProjectToWorldXY(regions[i].Paths, plane.Frame);
                    bool horizontal = _IsHorizontal(plane);
                    if (horizontal)
                    {
                        repr[i] = half > 0 ? Clipper.InflatePaths(flat, half, JoinType.Miter, EndType.Polygon, 2.0, OffsetPrecision) : flat;
                    }
                    else
                    {
                        repr[i] = half > 0 ? Clipper.InflatePaths(flat, half, JoinType.Round, EndType.Joined, 2.0, OffsetPrecision) : new PathsD();
                    }
                    // If inflating a horizontal region collapses it, the unexpanded footprint is
                    // used so the region can still seed and join patches.
                    if (repr[i].Count == 0 && horizontal) repr[i] = flat;
                    // Empty representations get default bounds; the closure step skips them, so
                    // they stay in their own component.
                    reprBounds[i] = repr[i].Count > 0 ? Clipper.GetBounds(repr[i]) : default;
                });
            }

            var keep = new bool[n];

            using (var t = ProfileTimer.Start(profile, "geo.context-seed-ms"))
            {
                // A region seeds if it shares area with the analyzed union on its own plane
                // (already grown by Eps), or failing that if its world-XY representation shares
                // area with the plan footprint; a bounds check runs before each polygon
                // intersection.
                Parallel.For(0, n, i =>
                {
                    bool k = false;
                    if (unions.PerPlane.TryGetValue(regions[i].Plane, out var plane))
                    {
                        k = _BoundsOverlap(Clipper.GetBounds(regions[i].Paths), plane.Bounds)
                            && _HasArea(SsClipper2Ops.Intersect(regions[i].Paths, plane.Union));
                    }
                    // With Eps = 0.05, a horizontal region's halo grows 0.025 and the plan
                    // footprint 0.05, so a horizontal region less than 0.075 away in plan from an
                    // analyzed horizontal shadow still seeds.
                    if (!k && unions.HasPlan && repr[i] is { Count: > 0 } && _BoundsOverlap(reprBounds[i], unions.PlanBounds))
                    {
                        k = _HasArea(Clipper.Intersect(repr[i], unions.Plan, FillRule.NonZero));
                    }
                    keep[i] = k;
                });
            }

            bool anySeed = false;
            for (int i = 0; i < n; i++) anySeed |= keep[i];
            // Every region in the same overlap-connected patch as a seed is kept as well. This
            // needs a positive tolerance and at least two regions, and is skipped when nothing
            // seeded.
            if (anySeed && unions.Eps > 0 && n > 1)
            {
                using var t = ProfileTimer.Start(profile, "geo.context-closure-ms");
                // find rewrites parent links while it walks, so it is only called sequentially
                // here.
                Func<int, int> find = _BuildPatchComponents(repr, reprBounds);
                var seedPatches = new HashSet<int>();
                for (int i = 0; i < n; i++)
                {
                    if (keep[i]) seedPatches.Add(find(i));
                }
                for (int i = 0; i < n; i++)
                {
                    if (!keep[i] && seedPatches.Contains(find(i))) keep[i] = true;
                }
            }

            // GroupRegions assigns each ring to exactly one region, so a shadow's kept list
            // reaches its full ring count only when all its regions are kept.
            bool anyDropped = false;
            for (int i = 0; i < n; i++)
            {
                if (keep[i])
                {
                    keptCount++;
                    layerGroups[regions[i].Layer]!.AddRange(regions[i].RingIdx);
                }
                else
                {
                    anyDropped = true;
                }
            }
            if (!anyDropped) return null;

            var outLayer = new List<SsClippedShadow2D>(layer.Count);
            for (int i = 0; i < layer.Count; i++)
            {
                var s = layer[i];
                var kept = layerGroups[i];
                // Invalid and fully kept shadows pass through as the same object; partially kept
                // ones are rebuilt from their surviving rings; a shadow with no kept ring is left
                // out.
                if (kept == null)
                {
                    outLayer.Add(s);
                }
                else if (kept.Count == s.Rings.Count)
                {
                    outLayer.Add(s);
                }
                else if (kept.Count > 0)
                {
                    // Regions were appended group by group, so sorting restores the shadow's
                    // original ring order.
                    kept.Sort();
                    var rings = new List<IReadOnlyList<Point2d>>(kept.Count);
                    foreach (int ri in kept) rings.Add(s.Rings[ri]);
                    outLayer.Add(new SsClippedShadow2D(s.PlaneIndex, rings));
                }
            }
            return outLayer;
        }

        /// <summary>
        /// Union-find over region representations: two non-empty representations join when their
        /// intersection has area. Returns find, which uses path halving. Each pair is checked once,
        /// pairs already in one component skip the geometric test, and a bounds overlap filters
        /// candidates before any clipping.
        /// </summary>
        private static Func<int, int> _BuildPatchComponents(PathsD[] repr, RectD[] bounds)
        {
            int n = repr.Length;
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            int find(int i)
            {
                while (parent[i] != i)
                {
                    parent[i] = parent[parent[i]];
                    i = parent[i];
                }
                return i;
            }
            void union(int a, int b)
            {
                a = find(a);
                b = find(b);
                if (a != b) parent[a] = b;
            }
            // candidates and touchScratch are reused across iterations; touchScratch only ever
            // grows.
            var candidates = new List<int>(64);
            bool[] touchScratch = Array.Empty<bool>();
            for (int i = 0; i < n; i++)
            {
                if (repr[i] is { Count: 0 }) continue;
                candidates.Clear();
                for (int j = i + 1; j < n; j++)
                {
                    if (repr[j] is { Count: 0 }) continue;
                    if (find(i) == find(j)) continue;
                    if (!_BoundsOverlap(bounds[i], bounds[j])) continue;
                    candidates.Add(j);
                }
                if (candidates.Count == 0) continue;

                if (touchScratch.Length < candidates.Count) touchScratch = new bool[candidates.Count];
                int iCapture = i;
                var pairsCapture = candidates;
                var touchCapture = touchScratch;
                // With eight or more candidates the intersections run in parallel, each task
                // writing only its own slot; union runs afterwards on this thread because it
                // mutates parent.
                if (candidates.Count >= 8)
                {
                    Parallel.For(0, candidates.Count, pi =>
                    {
                        touchCapture[pi] = _HasArea(Clipper.Intersect(repr[iCapture], repr[pairsCapture[pi]], FillRule.NonZero));
                    });
                }
                else
                {
                    for (int ci = 0; ci < candidates.Count; ci++)
                    {
                        touchCapture[ci] = _HasArea(Clipper.Intersect(repr[iCapture], repr[pairsCapture[ci]], FillRule.NonZero));
                    }
                }
                for (int ci = 0; ci < candidates.Count; ci++)
                {
                    if (touchScratch[ci]) union(i, candidates[ci]);
                }
            }
            return find;
        }

        /// <summary>
        /// Builds the analyzed footprint from each layer for which isAnalyzed returns true. Shadows
        /// with an out-of-range plane or no rings, and rings with fewer than three points, are
        /// ignored.
        /// </summary>
        internal static AnalyzedUnions BuildAnalyzedUnions(
            IReadOnlyList<List<SsClippedShadow2D>> perLayerNetClipped,
            Func<int, bool> isAnalyzed,
            IReadOnlyList<SsReceiverPlaneV2> planes,
            double adjacencyTolSceneUnits = 0.0)
        {
            var perPlanePaths = new Dictionary<int, PathsD>();
            for (int li = 0; li < perLayerNetClipped.Count; li++)
            {
                if (!isAnalyzed(li)) continue;
                foreach (var shadow in perLayerNetClipped[li])
                {
                    if (shadow.PlaneIndex < 0 || shadow.PlaneIndex >= planes.Count || shadow.Rings.Count == 0) continue;
                    if (!perPlanePaths.TryGetValue(shadow.PlaneIndex, out var list)) perPlanePaths[shadow.PlaneIndex] = list = new PathsD();
                    foreach (var ring in shadow.Rings)
                    {
                        if (ring.Count >= 3) list.Add(SsClipper2Ops.ToPathD(ring));
                    }
                }
            }

            var unions = new AnalyzedUnions();
            unions.Eps = Math.Max(0.0, adjacencyTolSceneUnits);
            var analyzedUnion = new PathsD();
            foreach (var kvp in perPlanePaths)
            {
                // The same-plane union is grown by Eps with miter joins; if inflation empties it,
                // the raw union is kept.
                var union = SsClipper2Ops.Union(kvp.Value);
                if (union.Count == 0) continue;
                var basePaths = unions.Eps > 0
                    ? Clipper.InflatePaths(union, unions.Eps, JoinType.Miter, EndType.Polygon, 2.0, OffsetPrecision)
                    : union;
                if (basePaths.Count == 0) basePaths = union;
                unions.PerPlane[kvp.Key] = (basePaths, Clipper.GetBounds(basePaths));

                // The plan footprint uses the ungrown union: horizontal planes add their projected
                // polygons directly, while other planes add a round-joined band around their
                // projected outlines only when Eps is positive, so with zero tolerance a
                // non-horizontal shadow never enters the plan.
                var flat = _ProjectToWorldXY(union, planes[kvp.Key].Frame);
                if (_IsHorizontal(planes[kvp.Key]))
                {
                    foreach (var p in flat) analyzedUnion.Add(p);
                }
                else if (unions.Eps > 0)
                {
                    foreach (var p in Clipper.InflatePaths(flat, unions.Eps, JoinType.Round, EndType.Joined, 2.0, OffsetPrecision)) analyzedUnion.Add(p);
                }
            }

            if (analyzedUnion.Count > 0)
            {
                // Contributions are merged with NonZero fill and grown once more by Eps, falling
                // back to the merged union if that empties it; HasPlan stays false when nothing
                // contributed, which turns off the plan test in the seed step.
                var planUnion = Clipper.Union(analyzedUnion, FillRule.NonZero);
                unions.Plan = unions.Eps > 0 && planUnion.Count > 0
                    ? Clipper.InflatePaths(planUnion, unions.Eps, JoinType.Miter, EndType.Polygon, 2.0, OffsetPrecision)
                    : planUnion;
                if (unions.Plan.Count == 0) unions.Plan = planUnion;
                unions.HasPlan = unions.Plan.Count > 0;
                unions.PlanBounds = Clipper.GetBounds(unions.Plan);
            }

            return unions;
        }

        /// <summary>
        /// Single-region form of FilterLayer's seed test: same-plane overlap first, then world-XY
        /// overlap with the plan footprint. Here a non-horizontal query is offset by the full Eps
        /// rather than half, and without a positive Eps it cannot match in plan.
        /// </summary>
        internal static bool RegionIntersectsAnalyzed(PathsD regionPaths, int planeIndex, SsReceiverPlaneV2 plane, AnalyzedUnions unions)
        {
            if (regionPaths.Count == 0) return false;

            if (unions.PerPlane.TryGetValue(planeIndex, out var analyzed))
            {
                if (_BoundsOverlap(Clipper.GetBounds(regionPaths), analyzed.Bounds)
                    && _HasArea(SsClipper2Ops.Intersect(regionPaths, analyzed.Union)))
                {
                    return true;
                }
            }

            if (unions.HasPlan)
            {
                var query = _ProjectToWorldXY(regionPaths, plane.Frame);
                if (!_IsHorizontal(plane))
                {
                    if (unions.Eps <= 0) return false;
                    query = Clipper.InflatePaths(query, unions.Eps, JoinType.Round, EndType.Joined, 2.0, OffsetPrecision);
                    if (query.Count == 0) return false;
                }
                if (_BoundsOverlap(Clipper.GetBounds(query), unions.PlanBounds)
                    && _HasArea(Clipper.Intersect(query, unions.Plan, FillRule.NonZero)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Splits rings into regions of one outer ring plus its direct holes. A ring's container is
        /// the smallest strictly larger-area ring whose interior holds the ring's first vertex; a
        /// vertex on the boundary does not count. Even nesting depth starts a group, odd depth
        /// joins its container's group. Example: A holding hole B holding island C gives depths 0,
        /// 1, 2 and groups {A, B} and {C}.
        /// </summary>
        internal static List<List<int>> GroupRegions(IReadOnlyList<IReadOnlyList<Point2d>> rings)
        {
            int n = rings.Count;
            var paths = new PathD[n];
            var bounds = new RectD[n];
            var area = new double[n];
            for (int i = 0; i < n; i++)
            {
                paths[i] = SsClipper2Ops.ToPathD(rings[i]);
                bounds[i] = Clipper.GetBounds(new PathsD { paths[i] });
                area[i] = Math.Abs(Clipper.Area(paths[i]));
            }

            var container = new int[n];
            var depth = new int[n];
            for (int i = 0; i < n; i++)
            {
                container[i] = -1;
                // An empty ring has no test point and stays at depth 0, forming its own group.
                if (rings[i].Count == 0) continue;
                var pt = new PointD(rings[i][0].X, rings[i][0].Y);
                double best = double.MaxValue;
                for (int j = 0; j < n; j++)
                {
                    // Requiring a larger area rules out self-containment and cycles; area[j] >=
                    // best skips rings no tighter than the best container found so far.
                    if (j == i || area[j] <= area[i] || area[j] >= best) continue;
                    if (pt.x < bounds[j].left || pt.x > bounds[j].right || pt.y < bounds[j].top || pt.y > bounds[j].bottom) continue;
                    if (Clipper.PointInPolygon(pt, paths[j]) == PointInPolygonResult.IsInside)
                    {
                        best = area[j];
                        container[i] = j;
                    }
                }
            }

            for (int i = 0; i < n; i++)
            {
                int d = 0;
                int c = container[i];
                // Containers always have strictly larger area, so the chain ends; the d <= n bound
                // only caps the walk.
                while (c >= 0 && d <= n) { d++; c = container[c]; }
                depth[i] = d;
            }

            var groups = new List<List<int>>();
            var byOuter = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                // An odd-depth ring's container has even depth, so each hole lands in the group of
                // its enclosing outer ring.
                int outer = (depth[i] % 2 == 0) ? i : container[i];
                if (!byOuter.TryGetValue(outer, out var group))
                {
                    byOuter[outer] = group = new List<int>();
                    groups.Add(group);
                }
                group.Add(i);
            }
            return groups;
        }

        private static bool _IsHorizontal(SsReceiverPlaneV2 plane)
        {
            // Horizontality comes from the shared orientation classifier applied to the plane's
            // normal, compared by its label string.
            return OrientationClassifier.Classify(plane.Frame.ZAxis) == "horizontal";
        }

        private static bool _HasArea(PathsD paths)
        {
            // Absolute areas are summed so ring orientation cannot cancel area; anything above
            // AreaEps (1e-9 square scene units) counts as overlap.
            if (paths.Count == 0) return false;
            double sum = 0;
            foreach (var p in paths) sum += Math.Abs(Clipper.Area(p));
            return sum > AreaEps;
        }

        private const double AreaEps = 1e-9;
        /// <summary>
        /// Decimal places of precision passed to Clipper's offsetting; every inflation here also
        /// uses a miter limit of 2.0.
        /// </summary>
        private const int OffsetPrecision = 4;

        private static bool _BoundsOverlap(RectD a, RectD b)
        {
            // Closed-interval test, so boxes that merely touch still count; in Clipper's RectD top
            // is the smaller y.
            return a.left <= b.right && b.left <= a.right && a.top <= b.bottom && b.top <= a.bottom;
        }

        /// <summary>
        /// Maps each plane-space (u, v) point to world through the frame origin and axes and drops
        /// Z, giving a plan view comparable across planes.
        /// </summary>
        private static PathsD _ProjectToWorldXY(PathsD uvPaths, Plane frame)
        {
            var flat = new PathsD(uvPaths.Count);
            foreach (var path in uvPaths)
            {
                var seg = new PathD(path.Count);
                foreach (var p in path)
                {
                    var w = frame.Origin + frame.XAxis * p.x + frame.YAxis * p.y;
                    seg.Add(new PointD(w.X, w.Y));
                }
                flat.Add(seg);
            }
            return flat;
        }
    }
}
