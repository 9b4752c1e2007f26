/*
 * Decides which receiving planes a set of analysed shadow projections can reach, and over what
 * part of each plane. Build fills three index-aligned per-plane arrays (UV box, lifted world box,
 * UV paths) in two passes. The landed loops, mapped to plan, are unioned into a zone, and that
 * zone then reshapes the per-plane boxes, so pass 1 must finish before the zone exists and pass 2
 * can run. The finished instance holds these arrays fixed and answers overlap queries for
 * candidate world boxes and plan footprints. Static helpers, linked through SweepLen, build
 * ray-swept boxes, hulls, corridors and sweep zones.
 */
using System.Diagnostics;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Clipper2Lib;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// The selection's interaction extent. It is a pure value computed from the
/// analysed projections, never stored geometry.
/// <para>
/// Pass 1 lands each analysed projection on its receiving plane. The landing
/// is clipped to the plane's region, padded by <see cref="ExtentPad"/>, and
/// the landed loops are mapped to world XY to form the raw study zone. The
/// zone plan is their union, or a caller override.
/// </para>
/// <para>
/// Pass 2 refines each plane against that zone. A horizontal plane keeps only
/// the part of its padded region that the zone covers. A vertical plane keeps
/// the stretches of its plan trace that cross the zone, or its full padded
/// region when no trace can be taken.
/// </para>
/// <para>
/// When no plane is valid, <see cref="Build"/> returns <c>null</c>. Callers
/// use that as the existence test.
/// </para>
/// </summary>
public sealed class SsInteractionExtent
{
    /// <summary>
    /// Pad in scene units around a plane's landing region and its landing box, read through
    /// ExtentPad. For a region with U in [0,3], landings may reach from -5 to 8.
    /// </summary>
    internal const double ExtentPadSceneUnits = 5.0;
    /// <summary>
    /// Decimal places Clipper2 keeps when it rounds double coordinates for the wall-trace clip and
    /// the sweep-zone inflate.
    /// </summary>
    private const int ZonePrecision = 4;
    /// <summary>
    /// Default sweep-zone margin. At zero, BuildSweepZone returns the plain union with no inflate.
    /// </summary>
    internal const double ZoneMarginSceneUnits = 0.0;
    /// <summary>
    /// Fraction of the margin used as the simplify tolerance after the sweep zone is inflated; a
    /// margin of 2 gives a tolerance of 0.1.
    /// </summary>
    internal const double ExtentPadFraction = 0.05;

    /// <summary>
    /// An invalid box at an index marks that plane inactive, and every query tests this array
    /// first.
    /// </summary>
    private readonly BoundingBox[] _uv;             // per plane, frame UV (index-aligned)
    /// <summary>
    /// Each entry is the world bbox of the four corners of the matching UV box on the plane's
    /// frame, or Empty when the plane is inactive.
    /// </summary>
    private readonly BoundingBox[] _world;          // per plane, world (=_uv lifted)
    /// <summary>
    /// Holds one rectangle after pass 1, the zone-clipped paths for a horizontal plane, or one
    /// rectangle per crossing for a wall. It is null when the plane never got a box.
    /// </summary>
    private readonly Clipper2Lib.PathsD?[] _uvRect; // per plane, UV landing region as clipper paths

    // Per plane: true when the landing region was clipped against the zone in
    // plan (horizontal planes whose padded region the zone reaches).
    private readonly bool[] _zoneClipped;

    /// <summary>
    /// Counts every plane given to Build, active or not.
    /// </summary>
    public int PlaneCount => _uv.Length;
    /// <summary>
    /// Number of planes whose UV box is still valid after both passes.
    /// </summary>
    public int ActivePlaneCount { get; }
    /// <summary>
    /// Lowest and highest world Z over the active planes' lifted boxes, taken after pass 2.
    /// </summary>
    public double WorldMinZ { get; }
    public double WorldMaxZ { get; }

    /// <summary>Plan bbox of the active planes' lifted landing boxes from
    /// pass 1. It is flattened to the level of the lowest zone-clipped
    /// horizontal plane when there is one.</summary>
    public Rhino.Geometry.BoundingBox PlanZone { get; }

    /// <summary>The study zone plan: the world XY union of every landed
    /// projection loop, or the caller's override. It is empty when nothing
    /// landed.</summary>
    public Clipper2Lib.PathsD ZonePlan { get; }

    /// <summary>
    /// Only Build calls this. The arrays are kept as given and stay index-aligned with the plane
    /// list Build received.
    /// </summary>
    private SsInteractionExtent(
        BoundingBox[] uv, BoundingBox[] world, Clipper2Lib.PathsD?[] uvRect,
        bool[] zoneClipped,
        int active, double worldMinZ, double worldMaxZ,
        Rhino.Geometry.BoundingBox planZone, Clipper2Lib.PathsD zonePlan)
    {
        _uv = uv;
        _world = world;
        _uvRect = uvRect;
        _zoneClipped = zoneClipped;
        ActivePlaneCount = active;
        WorldMinZ = worldMinZ;
        WorldMaxZ = worldMaxZ;
        PlanZone = planZone;
        ZonePlan = zonePlan;
    }

    /// <summary>Builds the extent for the given receiving planes from the
    /// analysed projections. Returns null when no plane lands.</summary>
    public static SsInteractionExtent? Build(
        IReadOnlyList<SsReceiverPlaneV2> planes,
        IEnumerable<SsSilhouetteProjector2D.Projection2D> analyzedProjections,
        double inflateFraction = 0.05, double inflateFloor = 1.0,
        SsFilterLedger? ledger = null, Clipper2Lib.PathsD? zoneOverride = null,
        INodeProfileReporter? profile = null)
    {
        // Timestamps taken between phases feed _ReportBuildPhases. pass2H and pass2V add up only
        // the clip calls inside pass 2.
        long tStart = Stopwatch.GetTimestamp();
        long pass2H = 0L;
        long pass2V = 0L;
        bool anyLanded = _BuildLandingPass(planes, analyzedProjections, profile,
            out var uv, out var zoneRaw, out var zoneBox);
        long tPass1 = Stopwatch.GetTimestamp();

        // The ledger gets one verdict per plane from the raw pass-1 box, before padding and the
        // region intersection can still drop the plane.
        if (ledger != null)
        {
            for (int pi = 0; pi < planes.Count; pi++)
                ledger.Record(SsFilterLedger.Stage.ExtentLanded, pi,
                    uv[pi].IsValid ? SsFilterLedger.Verdict.Kept : SsFilterLedger.Verdict.Dropped);
        }

        // Nothing landed, not even a point-only projection, so no extent exists.
        if (!anyLanded)
            return null;

        var world = new BoundingBox[planes.Count];
        var uvRect = new Clipper2Lib.PathsD?[planes.Count];
        // Each plane's pad is kept so that pass 2 can inflate regions by the same amount.
        var pad = new double[planes.Count];
        var zoneClipped = new bool[planes.Count];

        // Pad each landing box and keep it inside the plane's padded region.
        for (int pi = 0; pi < planes.Count; pi++)
        {
            // world starts Empty, so a plane skipped below stays inactive in both arrays.
            world[pi] = BoundingBox.Empty;
            var region = planes[pi].Region2DBbox;
            bool hasRegion = region.HasValue && region.Value.IsValid;
            // The pad is chosen before the validity test, so pass 2 also has one for planes that
            // did not land. Planes with a valid region get ExtentPad; the others get inflateFloor.
            double p = hasRegion ? ExtentPad() : inflateFloor;
            pad[pi] = p;
            if (!uv[pi].IsValid)
                continue;

            var box = uv[pi];
            // Example: a landing box [2,4]×[2,4] on region [0,3]×[0,3] with pad 5 grows to
            // [-3,9]×[-3,9]. Intersected with the padded region [-5,8]×[-5,8], it gives
            // [-3,8]×[-3,8]. Z is never inflated.
            box.Inflate(p, p, 0.0);
            if (hasRegion)
            {
                var regionBox = region!.Value;
                regionBox.Inflate(p, p, 0.0);
                box = BoundingBox.Intersection(box, regionBox);
                // The padded box misses the padded region, so the plane is dropped here. Only pass
                // 2 can reactivate it.
                if (!box.IsValid)
                {
                    uv[pi] = BoundingBox.Empty;
                    continue;
                }
            }

            uv[pi] = box;
            world[pi] = _LiftUvBox(planes[pi].Frame, box);
            uvRect[pi] = _UvRectPath(box);
        }

        // planZone is the union of the pass-1 world boxes, fixed before pass 2 changes any plane.
        var planZone = BoundingBox.Empty;
        for (int pi = 0; pi < planes.Count; pi++)
        {
            if (uv[pi].IsValid)
                planZone.Union(world[pi]);
        }

        long tRects = Stopwatch.GetTimestamp();
        // An override with no loops counts as absent, and the landed loops are used instead. When
        // the override is used, zoneBox is taken from it, so the ledger reports the override's
        // bounds.
        bool overridden = zoneOverride != null && zoneOverride.Count > 0;
        var zone = overridden ? zoneOverride! : BuildZonePlan(zoneRaw, zoneBox, inflateFloor, profile);
        if (overridden)
            zoneBox = ZoneBounds(zone);
        profile?.Counter("zone.source-swept", overridden ? 1 : 0);
        long tZone = Stopwatch.GetTimestamp();

        if (ledger != null)
        {
            // Without a valid zone box the diagonal and margin are both recorded as zero.
            ledger.ZoneBboxDiag = zoneBox.IsValid ? zoneBox.Diagonal.Length : 0.0;
            ledger.ZoneMargin = zoneBox.IsValid ? ZoneMarginSceneUnits : 0.0;
            ledger.ZoneLoopCount = zone.Count;
            ledger.ZoneAreaM2 = TotalArea(zone);
        }

        // Pass 2: refine each plane against the zone.
        double horizontalMinZ = double.MaxValue;
        // Pass 2 is skipped when the zone is empty, for example when every landing had fewer than
        // three points; planes then keep their pass-1 boxes. It visits every plane with a valid
        // region, not only active ones, so a plane that never landed can become active here.
        if (planZone.IsValid && zone.Count > 0)
        {
            for (int pi = 0; pi < planes.Count; pi++)
            {
                var frame = planes[pi].Frame;
                var region = planes[pi].Region2DBbox;
                if (!region.HasValue || !region.Value.IsValid)
                    continue;

                // Any orientation other than "horizontal" goes through the wall branch.
                if (OrientationClassifier.Classify(frame.ZAxis) != "horizontal")
                {
                    var worldBbox = planes[pi].WorldBbox;
                    // A non-horizontal plane without a valid world bbox keeps its pass-1 state.
                    if (!worldBbox.HasValue || !worldBbox.Value.IsValid)
                        continue;

                    long t0 = Stopwatch.GetTimestamp();
                    var planeWorld = worldBbox.Value;
                    // Quick reject: the plane's world bbox, grown in plan by its pad, is
                    // rect-clipped against the zone. If nothing remains, the plane keeps its
                    // pass-1 box unchanged.
                    var reach = Clipper.RectClip(_RectXYGrown(in planeWorld, pad[pi]), zone);
                    pass2V += Stopwatch.GetTimestamp() - t0;
                    profile?.Counter("ctx.extent.pass2-vertical-planes", 1);
                    if (reach.Count == 0)
                        continue;

                    var regionBox = region.Value;
                    var clip = TryWallUvRects(in frame, in regionBox, pad[pi], zone, out var rects, out var rectsBox);
                    // NoCrossing leaves the pass-1 box as it is; only the counter records the
                    // case.
                    if (clip == WallClip.NoCrossing)
                    {
                        profile?.Counter("ctx.extent.pass2-vertical-no-crossing", 1);
                    }
                    else if (clip == WallClip.Clipped)
                    {
                        // The plane's box becomes the union of the crossing rectangles, and the
                        // rectangles themselves become its UV paths.
                        uv[pi] = rectsBox;
                        world[pi] = _LiftUvBox(frame, rectsBox);
                        uvRect[pi] = rects;
                        profile?.Counter("ctx.extent.pass2-vertical-clipped", 1);
                    }
                    else
                    {
                        // NotApplicable covers a frame that is not an upright wall, a region with
                        // no U span, and a failed clip. In these cases the whole padded region
                        // becomes the landing, which can activate a plane with no pass-1 landing.
                        var full = region.Value;
                        full.Inflate(pad[pi], pad[pi], 0.0);
                        uv[pi] = full;
                        world[pi] = _LiftUvBox(frame, full);
                        uvRect[pi] = _UvRectPath(full);
                        profile?.Counter("ctx.extent.pass2-vertical-full", 1);
                    }
                }
                else
                {
                    // The padded region is intersected with the zone expressed in this frame's UV.
                    // The pass-1 box is replaced either way.
                    var padded = region.Value;
                    padded.Inflate(pad[pi], pad[pi], 0.0);
                    long t0 = Stopwatch.GetTimestamp();
                    var clipped = Clipper.RectClip(
                        new RectD(padded.Min.X, padded.Min.Y, padded.Max.X, padded.Max.Y),
                        _MapZoneToUv(zone, frame));
                    pass2H += Stopwatch.GetTimestamp() - t0;
                    profile?.Counter("ctx.extent.pass2-horizontal-planes", 1);

                    // No part of the zone lies inside the padded region, so the plane is
                    // deactivated even if it landed in pass 1.
                    if (clipped.Count == 0)
                    {
                        uv[pi] = BoundingBox.Empty;
                        world[pi] = BoundingBox.Empty;
                        uvRect[pi] = null;
                    }
                    else
                    {
                        // Clipper's RectD has top as the smaller Y and bottom as the larger, so
                        // (left, top) and (right, bottom) are the min and max corners.
                        var bounds = Clipper.GetBounds(clipped);
                        var box = new BoundingBox(
                            new Rhino.Geometry.Point3d(bounds.left, bounds.top, 0.0),
                            new Rhino.Geometry.Point3d(bounds.right, bounds.bottom, 0.0));
                        uv[pi] = box;
                        world[pi] = _LiftUvBox(frame, box);
                        uvRect[pi] = clipped;
                        // This flag makes OverlapsWorld and AnyWorldOverlapTight also require a
                        // candidate to reach the zone in plan for this plane.
                        zoneClipped[pi] = true;
                        if (frame.Origin.Z < horizontalMinZ)
                            horizontalMinZ = frame.Origin.Z;
                    }
                }
            }
        }

        _ReportBuildPhases(profile, zone, tStart, tPass1, tRects, tZone, pass2V, pass2H);

        // The active count and the Z range are taken after pass 2, so they reflect the refined
        // boxes.
        int active = 0;
        double minZ = double.MaxValue;
        double maxZ = double.MinValue;
        for (int pi = 0; pi < planes.Count; pi++)
        {
            if (!uv[pi].IsValid)
                continue;
            active++;
            if (world[pi].Min.Z < minZ)
                minZ = world[pi].Min.Z;
            if (world[pi].Max.Z > maxZ)
                maxZ = world[pi].Max.Z;
        }

        // Pass 2 can deactivate every horizontal plane, so the extent can vanish here even though
        // something landed.
        if (active == 0)
            return null;

        // PlanZone keeps its pass-1 XY span, but both of its Z values become one level, so the box
        // has zero height.
        if (planZone.IsValid && horizontalMinZ < double.MaxValue)
        {
            planZone = new BoundingBox(
                new Rhino.Geometry.Point3d(planZone.Min.X, planZone.Min.Y, horizontalMinZ),
                new Rhino.Geometry.Point3d(planZone.Max.X, planZone.Max.Y, horizontalMinZ));
        }

        return new SsInteractionExtent(uv, world, uvRect, zoneClipped, active, minZ, maxZ, planZone, zone);
    }

    // Pass 1: lands every analysed projection on its plane. It collects a UV
    // box per plane and the landed loops in world XY as the raw zone.
    private static bool _BuildLandingPass(
        IReadOnlyList<SsReceiverPlaneV2> planes,
        IEnumerable<SsSilhouetteProjector2D.Projection2D> analyzedProjections,
        INodeProfileReporter? profile,
        out BoundingBox[] uv, out Clipper2Lib.PathsD zoneRaw, out BoundingBox zoneBox)
    {
        // Every plane starts Empty. A plane with no projection stays Empty and reads as not
        // landed.
        uv = new BoundingBox[planes.Count];
        for (int pi = 0; pi < planes.Count; pi++)
            uv[pi] = BoundingBox.Empty;
        zoneRaw = new Clipper2Lib.PathsD();
        zoneBox = BoundingBox.Empty;
        bool any = false;

        foreach (var projection in analyzedProjections)
        {
            int pi = projection.PlaneIndex;
            // Projections with an out-of-range plane index or no points are skipped without any
            // record.
            if (pi < 0 || pi >= planes.Count || projection.UV.Count == 0)
                continue;

            var frame = planes[pi].Frame;
            var region = planes[pi].Region2DBbox;

            // One or two points cannot form a loop. They only grow the plane's UV box, with no
            // region clip, and add nothing to the zone, yet they still count as landed.
            if (projection.UV.Count < 3)
            {
                var pointsBox = uv[pi];
                foreach (var p in projection.UV)
                    pointsBox.Union(new Rhino.Geometry.Point3d(p.X, p.Y, 0.0));
                uv[pi] = pointsBox;
                any = true;
                continue;
            }

            var loop = new PathD(projection.UV.Count);
            foreach (var p in projection.UV)
                loop.Add(new PointD(p.X, p.Y));

            Clipper2Lib.PathsD landed;
            // The loop is rect-clipped to the region grown by ExtentPad. A loop wholly outside
            // lands nothing and does not set any.
            if (region.HasValue && region.Value.IsValid)
            {
                double pad = ExtentPad();
                var r = region.Value;
                var rect = new RectD(r.Min.X - pad, r.Min.Y - pad, r.Max.X + pad, r.Max.Y + pad);
                landed = Clipper.RectClip(rect, new Clipper2Lib.PathsD { loop });
                if (landed.Count == 0)
                    continue;
            }
            else
            {
                // Without a region the loop lands whole, and the counter records how often that
                // happens.
                profile?.Counter("ctx.extent.landing-unclipped", 1);
                landed = new Clipper2Lib.PathsD { loop };
            }

            var box = uv[pi];
            foreach (var path in landed)
            {
                foreach (var pt in path)
                {
                    box.Union(new Rhino.Geometry.Point3d(pt.x, pt.y, 0.0));
                    // UV maps to world as origin + u·X + v·Y. Only XY is kept, so zoneBox is a
                    // flat plan box at Z 0.
                    var w = frame.Origin + frame.XAxis * pt.x + frame.YAxis * pt.y;
                    zoneBox.Union(new Rhino.Geometry.Point3d(w.X, w.Y, 0.0));
                }
            }
            uv[pi] = box;

            // Each landed path is mapped again into world XY and added as a separate raw-zone
            // loop. Overlaps between loops are resolved later by the union in BuildZonePlan.
            foreach (var path in landed)
            {
                var worldPath = new PathD(path.Count);
                foreach (var pt in path)
                {
                    var w = frame.Origin + frame.XAxis * pt.x + frame.YAxis * pt.y;
                    worldPath.Add(new PointD(w.X, w.Y));
                }
                zoneRaw.Add(worldPath);
            }

            any = true;
        }

        return any;
    }

    private static void _ReportBuildPhases(
        INodeProfileReporter? profile, Clipper2Lib.PathsD zone,
        long tStart, long tPass1, long tRects, long tZone, long pass2V, long pass2H)
    {
        // Converts Stopwatch ticks to milliseconds.
        static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        // Without a reporter nothing is reported, although Build still took its timestamps.
        if (profile == null)
            return;

        // Because tEnd is read here, pass2-ms covers everything after the zone build, the ledger
        // writes included.
        long tEnd = Stopwatch.GetTimestamp();
        int points = 0;
        foreach (var path in zone)
            points += path.Count;

        profile.Counter("ctx.extent.zone-points", points);
        profile.Add("ctx.extent.pass1-ms", Ms(tPass1 - tStart));
        profile.Add("ctx.extent.rects-ms", Ms(tRects - tPass1));
        profile.Add("ctx.extent.zone-build-ms", Ms(tZone - tRects));
        profile.Add("ctx.extent.pass2-ms", Ms(tEnd - tZone));
        profile.Add("ctx.extent.pass2-vertical-clip-ms", Ms(pass2V));
        profile.Add("ctx.extent.pass2-horizontal-clip-ms", Ms(pass2H));
    }

    // World bbox of a UV box's four corners on the frame.
    private static BoundingBox _LiftUvBox(Rhino.Geometry.Plane frame, BoundingBox box)
    {
        // Lifting all four corners is needed because a tilted frame's world box depends on every
        // corner, not just min and max.
        var lifted = BoundingBox.Empty;
        for (int corner = 0; corner < 4; corner++)
        {
            // Bit 0 of corner picks U min or max and bit 1 picks V, so corners 0 to 3 are
            // (min,min), (max,min), (min,max) and (max,max).
            double u = (corner & 1) == 0 ? box.Min.X : box.Max.X;
            double v = (corner & 2) == 0 ? box.Min.Y : box.Max.Y;
            lifted.Union(frame.Origin + frame.XAxis * u + frame.YAxis * v);
        }
        return lifted;
    }

    private static Clipper2Lib.PathsD _UvRectPath(BoundingBox box)
    {
        // The corners run anticlockwise in UV, so the rectangle has positive area.
        var rect = new PathD
        {
            new PointD(box.Min.X, box.Min.Y),
            new PointD(box.Max.X, box.Min.Y),
            new PointD(box.Max.X, box.Max.Y),
            new PointD(box.Min.X, box.Max.Y),
        };
        return new Clipper2Lib.PathsD { rect };
    }

    /// <summary>
    /// Out-of-range indices read as inactive instead of throwing.
    /// </summary>
    public bool IsPlaneActive(int pi) => pi >= 0 && pi < _uv.Length && _uv[pi].IsValid;

    /// <summary>A plane's world bbox (valid iff active).</summary>
    public BoundingBox WorldBbox(int pi) => _world[pi];

    /// <summary>True iff the candidate world bbox overlaps this plane's
    /// extent AABB in 3D. When the plane is zone-clipped, the candidate's
    /// plan rectangle must also reach the study zone.
    /// <paramref name="reachesZone"/>, when given, answers that zone test
    /// instead of the clip.</summary>
    public bool OverlapsWorld(int pi, in BoundingBox bbox, bool? reachesZone = null)
    {
        // An inactive plane or an invalid candidate never overlaps.
        if (!IsPlaneActive(pi) || !bbox.IsValid) return false;
        // Boxes that only touch count as overlapping, because the reject test below uses strict
        // comparisons.
        var ext = _world[pi];
        // BoundingBox.Intersection reconciled by hand (no hot-path alloc).
        if (bbox.Max.X < ext.Min.X || bbox.Min.X > ext.Max.X ||
            bbox.Max.Y < ext.Min.Y || bbox.Min.Y > ext.Max.Y ||
            bbox.Max.Z < ext.Min.Z || bbox.Min.Z > ext.Max.Z)
            return false;
        if (!_zoneClipped[pi] || ZonePlan.Count == 0)
            return true; // landing box untouched by the zone
        // A tiny inflate before the rect-clip, so a bbox lying on the zone
        // edge does not come back empty.
        return reachesZone ?? Clipper.RectClip(_RectXYGrown(in bbox, 1e-6), ZonePlan).Count > 0;
    }

    /// <summary>Any-overlap across active planes (convenience form).</summary>
    public bool AnyWorldOverlap(in BoundingBox bbox, bool? reachesZone = null)
    {
        // Stops at the first overlapping plane. The same reachesZone answer is applied to every
        // zone-clipped plane.
        for (int pi = 0; pi < _world.Length; pi++)
            if (OverlapsWorld(pi, in bbox, reachesZone))
                return true;
        return false;
    }

    /// <summary>A plane's landing region in its frame's UV. Null for an
    /// out-of-range index or a plane without a landing region.</summary>
    public Clipper2Lib.PathsD? UvRect(int pi) =>
        pi >= 0 && pi < _uvRect.Length ? _uvRect[pi] : null;

    /// <summary>
    /// The swept envelope of a world bbox along the ray direction
    /// <paramref name="d"/>: the bbox unioned with its copy translated by
    /// <c>d · </c><see cref="SweepLen"/>.
    /// </summary>
    public static BoundingBox SweptBbox(
        BoundingBox src, Rhino.Geometry.Vector3d d, double targetMinZ,
        double targetMaxZ, double horizontalSweepCap = 1e6)
    {
        // An invalid source is returned unchanged.
        if (!src.IsValid) return src;
        var sweepVec = d * SweepLen(in src, d, targetMinZ, targetMaxZ,
            horizontalSweepCap);
        // The union of the source and its translated copy is an axis-aligned envelope. It contains
        // the swept volume and can be larger for a diagonal sweep.
        var env = src;
        env.Union(new BoundingBox(src.Min + sweepVec, src.Max + sweepVec));
        return env;
    }

    internal static double SweepLen(in BoundingBox src, Rhino.Geometry.Vector3d d, double targetMinZ,
        double targetMaxZ, double horizontalSweepCap = 1e6)
    {
        // Downward ray: distance along the ray from the source top to the target floor.
        if (d.Z < -1e-6)
        {
            // Example: source top at Z 10, floor at 0 and d.Z = -0.5 give 20, so d·20 lowers Z by
            // exactly 10. A source already at or below the floor gets zero.
            double dist = src.Max.Z - targetMinZ;   // source top → target floor
            return dist <= 0 ? 0 : dist / Math.Abs(d.Z);
        }

        if (d.Z > 1e-6)
        {
            // Same as the downward case: a source bottom at Z 2, ceiling 8 and d.Z = 0.3 give 20,
            // so the sweep rises by 6.
            double dist = targetMaxZ - src.Min.Z;   // source bottom → target ceiling
            return dist <= 0 ? 0 : dist / Math.Abs(d.Z);
        }

        // d.Z ≈ 0 (horizontal ray): no level is ever reached, so the cap applies.
        return horizontalSweepCap;
    }

    // Strict 2D convex hull of plan points (Andrew's monotone chain). Returns the
    // vertices in convex position (anticlockwise); interior / collinear points
    // are dropped. The corridor sweep footprint is then a small convex polygon
    // instead of the caster's full 2D outline.
    internal static Rhino.Geometry.Point2d[] BuildPlanHull(List<Rhino.Geometry.Point2d> pts)
    {
        // Fewer than three points are copied as given, without sorting.
        if (pts.Count < 3)
            return pts.ToArray();
        // Sorting by X, then Y, lets the lower chain run left to right and the upper chain return
        // right to left.
        pts.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
        // 2n slots hold both chains, since each chain has at most n entries.
        var hull = new Rhino.Geometry.Point2d[2 * pts.Count];
        int k = 0;

        // Lower chain.
        for (int i = 0; i < pts.Count; i++)
        {
            // Cross ≤ 0 is a clockwise or straight turn, so the middle point is popped. With
            // (0,0), (0.5,0) and (1,0), the point (0.5,0) is dropped.
            while (k >= 2 && Cross(in hull[k - 2], in hull[k - 1], pts[i]) <= 0)
                k--;
            hull[k++] = pts[i];
        }

        // Upper chain; it never pops below the lower chain's last vertex.
        int upperMin = k + 1;
        // upperMin is one past the lower chain's length, so the first upper point is pushed
        // without a test, and later pops never remove the lower chain's last vertex.
        for (int i = pts.Count - 2; i >= 0; i--)
        {
            while (k >= upperMin && Cross(in hull[k - 2], in hull[k - 1], pts[i]) <= 0)
                k--;
            hull[k++] = pts[i];
        }

        // Guards a collapsed chain. Otherwise the closing repeat of the first point is cut off
        // below.
        if (k <= 1)
            return Array.Empty<Rhino.Geometry.Point2d>();

        // The last entry repeats pts[0].
        var result = new Rhino.Geometry.Point2d[k - 1];
        Array.Copy(hull, result, k - 1);
        return result;
    }

    /// <summary>Plan hull of a bbox swept along the ray down to (or up to) the
    /// target slab.</summary>
    public static Rhino.Geometry.Point2d[] SweptPlanFootprint(
        BoundingBox src, Rhino.Geometry.Vector3d d, double targetMinZ,
        double targetMaxZ, double horizontalSweepCap = 1e6)
    {
        // An invalid source gives an empty hull instead of a degenerate polygon.
        if (!src.IsValid)
            return Array.Empty<Rhino.Geometry.Point2d>();
        // Only the sweep length depends on the target slab; the hull itself uses just the plan
        // part of the vector.
        return SweptPlanFootprintFromSweep(in src,
            d * SweepLen(in src, d, targetMinZ, targetMaxZ, horizontalSweepCap));
    }

    /// <summary>Plan hull of the bbox's four plan corners and their copies
    /// translated by <paramref name="sweep"/>.</summary>
    public static Rhino.Geometry.Point2d[] SweptPlanFootprintFromSweep(
        in BoundingBox src, Rhino.Geometry.Vector3d sweep)
    {
        // Eight points: each plan corner and its swept copy. Their hull is the plan rectangle
        // swept along the vector, a hexagon for a diagonal sweep and a rectangle for an
        // axis-aligned one. The sweep's Z is ignored.
        var pts = new List<Rhino.Geometry.Point2d>(8);
        for (int corner = 0; corner < 4; corner++)
        {
            double x = (corner & 1) != 0 ? src.Max.X : src.Min.X;
            double y = (corner & 2) != 0 ? src.Max.Y : src.Min.Y;
            pts.Add(new Rhino.Geometry.Point2d(x, y));
            pts.Add(new Rhino.Geometry.Point2d(x + sweep.X, y + sweep.Y));
        }
        return BuildPlanHull(pts);
    }

    /// <summary>
    /// The pass-1 landing clip and the box padding both read this, so they keep the same pad.
    /// </summary>
    internal static double ExtentPad() => ExtentPadSceneUnits;

    /// <summary>
    /// Never negative, even if the constant were set below zero.
    /// </summary>
    internal static double MaxExtentPad() => Math.Max(0.0, ExtentPadSceneUnits);

    /// <summary>Plan (XY) union of a mesh's faces, optionally only those whose
    /// label equals <paramref name="component"/>. Zero-area faces are skipped.</summary>
    internal static Clipper2Lib.PathsD PlanFootprint(Mesh mesh, int[]? labels = null, int component = -1)
    {
        // Every kept face becomes its own loop, and one union at the end merges them.
        var faces = new Clipper2Lib.PathsD(mesh.Faces.Count);
        for (int fi = 0; fi < mesh.Faces.Count; fi++)
        {
            // With labels given and component ≥ 0, only faces with that label pass. Faces indexed
            // past the end of labels are excluded.
            if (labels != null && component >= 0 && (fi >= labels.Length || labels[fi] != component))
                continue;

            var face = mesh.Faces[fi];
            // Triangles and quads are flattened to XY by dropping each vertex's Z.
            var loop = new PathD(face.IsQuad ? 4 : 3);
            var a = mesh.Vertices[face.A];
            var b = mesh.Vertices[face.B];
            var c = mesh.Vertices[face.C];
            loop.Add(new PointD(a.X, a.Y));
            loop.Add(new PointD(b.X, b.Y));
            loop.Add(new PointD(c.X, c.Y));
            if (face.IsQuad)
            {
                var d = mesh.Vertices[face.D];
                loop.Add(new PointD(d.X, d.Y));
            }

            double area = Clipper.Area(loop);
            // Faces seen edge-on from above flatten to lines, so near-zero area faces are skipped.
            if (Math.Abs(area) < 1e-9)
                continue;
            // Faces seen from below flatten clockwise. Reversing them gives every loop the same
            // winding before the union.
            if (area < 0)
                loop.Reverse();
            faces.Add(loop);
        }

        return faces.Count != 0 ? SsClipper2Ops.Union(faces) : new Clipper2Lib.PathsD();
    }

    /// <summary>Minkowski sweep of a plan region along (vx, vy): the region,
    /// its translated copy and one quad per edge, unioned.</summary>
    internal static Clipper2Lib.PathsD SweepPlanRegion(Clipper2Lib.PathsD footprint, double vx, double vy)
    {
        if (footprint.Count == 0)
            return new Clipper2Lib.PathsD();
        // A zero sweep returns the input list itself, not a copy.
        if (Math.Abs(vx) < 1e-12 && Math.Abs(vy) < 1e-12)
            return footprint;

        var pieces = new Clipper2Lib.PathsD(footprint.Count * 8);
        foreach (var loop in footprint)
        {
            // Loops of fewer than three points cannot bound area and are skipped.
            if (loop.Count < 3)
                continue;

            pieces.Add(loop);
            var moved = new PathD(loop.Count);
            foreach (var pt in loop)
                moved.Add(new PointD(pt.x + vx, pt.y + vy));
            pieces.Add(moved);

            // Each edge swept along the vector gives a parallelogram. With both copies of the
            // loop, these pieces cover the region swept along the segment. For example, a unit
            // square swept by (2,0) gives [0,3]×[0,1].
            for (int i = 0; i < loop.Count; i++)
            {
                var p0 = loop[i];
                var p1 = loop[(i + 1) % loop.Count];
                var quad = new PathD(4)
                {
                    p0,
                    p1,
                    new PointD(p1.x + vx, p1.y + vy),
                    new PointD(p0.x + vx, p0.y + vy),
                };
                // Quads for edges facing away from the sweep come out with negative area.
                // Reversing them keeps all pieces wound the same way.
                if (Clipper.Area(quad) < 0)
                    quad.Reverse();
                pieces.Add(quad);
            }
        }

        return SsClipper2Ops.Union(pieces);
    }

    /// <summary>Plan corridor of one labelled mesh component: its plan
    /// footprint swept along the sun ray to the target slab.</summary>
    internal static Clipper2Lib.PathsD ComponentPlanCorridor(
        Mesh mesh, int[] labels, int component, in BoundingBox componentBox,
        Rhino.Geometry.Vector3d sunDir, double targetMinZ, double targetMaxZ)
    {
        // An invalid component box or an empty footprint gives an empty corridor.
        if (!componentBox.IsValid)
            return new Clipper2Lib.PathsD();
        var footprint = PlanFootprint(mesh, labels, component);
        if (footprint.Count == 0)
            return new Clipper2Lib.PathsD();
        // The component box sets the sweep length, with a 1e6 cap when the sun direction is
        // horizontal. Only the plan part of the sweep is applied.
        var sweep = sunDir * SweepLen(in componentBox, sunDir, targetMinZ, targetMaxZ, 1e6);
        return SweepPlanRegion(footprint, sweep.X, sweep.Y);
    }

    internal static Clipper2Lib.PathsD BuildSweepZone(
        IReadOnlyList<Rhino.Geometry.Point2d[]> componentFootprints, double inflateFloor,
        INodeProfileReporter? profile = null, double? marginOverride = null)
    {
        var corridors = new Clipper2Lib.PathsD(componentFootprints.Count);
        foreach (var footprint in componentFootprints)
        {
            // Null hulls and hulls of fewer than three points cannot form a loop and are skipped.
            if (footprint == null || footprint.Length < 3)
                continue;
            var loop = new PathD(footprint.Length);
            foreach (var p in footprint)
                loop.Add(new PointD(p.X, p.Y));
            // Loops are made anticlockwise so every corridor has the same winding before the
            // union.
            if (Clipper.Area(loop) < 0)
                loop.Reverse();
            corridors.Add(loop);
        }

        profile?.Counter("zone.sweep.hexes", corridors.Count);
        return BuildSweepZone(corridors, inflateFloor, profile, marginOverride);
    }

    internal static Clipper2Lib.PathsD BuildSweepZone(
        Clipper2Lib.PathsD corridors, double inflateFloor,
        INodeProfileReporter? profile = null, double? marginOverride = null)
    {
        static double Ms(long t) => t * 1000.0 / Stopwatch.Frequency;

        // No corridors gives an empty zone and reports nothing.
        if (corridors.Count == 0)
            return new Clipper2Lib.PathsD();

        // The caller's margin wins over the default of zero.
        double margin = marginOverride ?? ZoneMarginSceneUnits;
        long t0 = Stopwatch.GetTimestamp();
        var union = SsClipper2Ops.Union(corridors);
        long t1 = Stopwatch.GetTimestamp();

        Clipper2Lib.PathsD zone;
        if (margin <= 0)
        {
            zone = union;
        }
        else
        {
            // Example: margin 2 grows the union by 2.1 with mitered corners (miter limit 2.0),
            // then simplifies at tolerance 0.1.
            double grow = margin * 1.05;
            double eps = margin * ExtentPadFraction;
            zone = Clipper.SimplifyPaths(
                Clipper.InflatePaths(union, grow, JoinType.Miter, EndType.Polygon, 2.0, ZonePrecision, 0.0),
                eps, true);
        }
        long t2 = Stopwatch.GetTimestamp();

        profile?.Add("zone.sweep.union-ms", Ms(t1 - t0));
        profile?.Add("zone.sweep.inflate-ms", Ms(t2 - t1));
        profile?.Add("zone.sweep.margin", margin);
        profile?.Counter("zone.sweep.loops", zone.Count);
        profile?.Add("zone.sweep.area-m2", TotalArea(zone));

        // The bbox diagonal is only reported; the zone is returned as it stands.
        var bounds = Clipper.GetBounds(zone);
        double w = bounds.right - bounds.left;
        double h = bounds.bottom - bounds.top;
        profile?.Add("zone.sweep.bbox-diag", Math.Sqrt(w * w + h * h));
        return zone;
    }

    internal static BoundingBox ZoneBounds(Clipper2Lib.PathsD zone)
    {
        // An empty zone gives an invalid box, which Build reads as no zone bounds.
        if (zone.Count == 0)
            return BoundingBox.Empty;
        // The result is a flat plan box at Z 0, with min and max taken from Clipper's left/top and
        // right/bottom.
        var bounds = Clipper.GetBounds(zone);
        return new BoundingBox(
            new Rhino.Geometry.Point3d(bounds.left, bounds.top, 0.0),
            new Rhino.Geometry.Point3d(bounds.right, bounds.bottom, 0.0));
    }

    /// <summary>For a vertical plane (frame V axis vertical, U axis horizontal
    /// and of unit length), clips the plane's plan trace against the zone. It
    /// returns one UV rectangle per crossing, spanning the crossing in U and
    /// the padded region in V.</summary>
    internal static WallClip TryWallUvRects(
        in Rhino.Geometry.Plane frame, in BoundingBox regionBox, double pad, Clipper2Lib.PathsD zone,
        out Clipper2Lib.PathsD rects, out BoundingBox uvBox)
    {
        rects = new Clipper2Lib.PathsD();
        uvBox = BoundingBox.Empty;
        // With no zone there is nothing to cross, and Build then uses the full padded region.
        if (zone.Count == 0)
            return WallClip.NotApplicable;

        // A wall's V axis must have no plan component, so every height of the wall shares one plan
        // trace.
        double vx = frame.YAxis.X;
        double vy = frame.YAxis.Y;
        if (Math.Sqrt(vx * vx + vy * vy) > 1e-6)
            return WallClip.NotApplicable;

        double ux = frame.XAxis.X;
        double uy = frame.XAxis.Y;
        // The U axis's plan length must be 1, so that projecting a plan point back onto it gives
        // the frame's U coordinate directly.
        if (Math.Abs(Math.Sqrt(ux * ux + uy * uy) - 1.0) > 1e-6)
            return WallClip.NotApplicable;

        double ox = frame.Origin.X;
        double oy = frame.Origin.Y;
        double uMin = regionBox.Min.X;
        double uMax = regionBox.Max.X;
        // V is padded, but U is not: the trace spans only the unpadded region.
        double vMin = regionBox.Min.Y - pad;
        double vMax = regionBox.Max.Y + pad;
        if (uMax - uMin <= 0)
            return WallClip.NotApplicable;

        // The trace is the plan segment of the U axis from uMin to uMax, starting at the frame
        // origin.
        var trace = new PathD(2)
        {
            new PointD(ox + uMin * ux, oy + uMin * uy),
            new PointD(ox + uMax * ux, oy + uMax * uy),
        };
        // The trace is added as an open subject, so the intersection returns line pieces in open
        // while closed stays empty.
        var clipper = new ClipperD(ZonePrecision);
        clipper.AddOpenSubject(new Clipper2Lib.PathsD { trace });
        clipper.AddClip(zone);
        var closed = new Clipper2Lib.PathsD();
        var open = new Clipper2Lib.PathsD();
        // A failed clip also counts as NotApplicable, so Build falls back to the full padded
        // region.
        if (!clipper.Execute(ClipType.Intersection, FillRule.NonZero, closed, open))
            return WallClip.NotApplicable;
        if (open.Count == 0)
            return WallClip.NoCrossing;

        foreach (var piece in open)
        {
            if (piece.Count < 2)
                continue;

            double lo = double.PositiveInfinity;
            double hi = double.NegativeInfinity;
            foreach (var pt in piece)
            {
                // Each piece's points are projected back onto U, and their span gives the
                // crossing.
                double u = (pt.x - ox) * ux + (pt.y - oy) * uy;
                if (u < lo) lo = u;
                if (u > hi) hi = u;
            }

            // Clamped to the region so that rounding at the precision cannot push a rectangle past
            // the trace ends.
            if (lo < uMin) lo = uMin;
            if (hi > uMax) hi = uMax;
            if (hi - lo <= 0)
                continue;

            // Example: region U 0 to 10, V 0 to 4 and pad 5, with the zone covering u 3 to 7, give
            // the rectangle [3,7]×[-5,9].
            var box = new BoundingBox(
                new Rhino.Geometry.Point3d(lo, vMin, 0.0),
                new Rhino.Geometry.Point3d(hi, vMax, 0.0));
            rects.Add(_UvRectPath(box)[0]);
            uvBox.Union(box);
        }

        // Pieces that shrink to zero U length yield no rectangle, so a trace that only touches the
        // zone counts as NoCrossing.
        return rects.Count > 0 && uvBox.IsValid ? WallClip.Clipped : WallClip.NoCrossing;
    }

    internal static Clipper2Lib.PathsD BuildZonePlan(
        Clipper2Lib.PathsD raw, BoundingBox ptsBox, double inflateFloor,
        INodeProfileReporter? profile = null)
    {
        // No raw loops or an invalid point box gives an empty zone. Otherwise the loops are merged
        // by one union.
        if (raw.Count == 0 || !ptsBox.IsValid)
            return new Clipper2Lib.PathsD();
        return SsClipper2Ops.Union(raw);
    }

    // Drops consecutive duplicate points (and a closing repeat of the first
    // point) at the zone precision; keeps loops of three or more points.
    private static Clipper2Lib.PathsD _BandInput(Clipper2Lib.PathsD raw)
    {
        static long Q(double v) => (long)Math.Round(v * 10000.0);

        var result = new Clipper2Lib.PathsD(raw.Count);
        foreach (var path in raw)
        {
            var loop = new PathD(path.Count);
            foreach (var pt in path)
            {
                if (loop.Count == 0 ||
                    Q(pt.x) != Q(loop[loop.Count - 1].x) ||
                    Q(pt.y) != Q(loop[loop.Count - 1].y))
                    loop.Add(pt);
            }

            while (loop.Count > 1 &&
                   Q(loop[0].x) == Q(loop[loop.Count - 1].x) &&
                   Q(loop[0].y) == Q(loop[loop.Count - 1].y))
                loop.RemoveAt(loop.Count - 1);

            if (loop.Count >= 3)
                result.Add(loop);
        }
        return result;
    }

    // World XY zone → the frame's UV (points taken at the frame's level).
    private static Clipper2Lib.PathsD _MapZoneToUv(Clipper2Lib.PathsD zone, Rhino.Geometry.Plane frame)
    {
        // Each zone point is placed at the frame's Z, and the dot products of its offset with the
        // X and Y axes give u and v. For a horizontal frame with unit, perpendicular axes this
        // reverses the UV-to-world mapping of pass 1.
        var result = new Clipper2Lib.PathsD(zone.Count);
        foreach (var path in zone)
        {
            var loop = new PathD(path.Count);
            foreach (var pt in path)
            {
                var offset = new Rhino.Geometry.Point3d(pt.x, pt.y, frame.Origin.Z) - frame.Origin;
                loop.Add(new PointD(offset * frame.XAxis, offset * frame.YAxis));
            }
            result.Add(loop);
        }
        return result;
    }

    private static RectD _RectXY(in BoundingBox b) =>
        new RectD(b.Min.X, b.Min.Y, b.Max.X, b.Max.Y);

    private static RectD _RectXYGrown(in BoundingBox b, double grow)
    {
        // The growth never falls below 1e-6, so a zero pad still widens the rect and a box lying
        // on a zone edge clips non-empty.
        double g = Math.Max(grow, 1e-6);
        return new RectD(b.Min.X - g, b.Min.Y - g, b.Max.X + g, b.Max.Y + g);
    }

    private static bool _HasArea(Clipper2Lib.PathsD paths)
    {
        // True as soon as any path has area above 1e-12; lines and points do not count.
        foreach (var path in paths)
            if (Math.Abs(Clipper.Area(path)) > 1e-12)
                return true;
        return false;
    }

    /// <summary>True when the plan footprint shares area with the zone plan.
    /// It is also true when there is no zone or the footprint is degenerate.</summary>
    public bool ZoneOverlaps(IReadOnlyList<Rhino.Geometry.Point2d> planFootprint)
    {
        // With no zone, or a footprint of fewer than three points, the test passes by default.
        if (ZonePlan.Count == 0 || planFootprint.Count < 3)
            return true;

        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        foreach (var p in planFootprint)
        {
            if (p.X < minX) minX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.X > maxX) maxX = p.X;
            if (p.Y > maxY) maxY = p.Y;
        }

        // A cheap bbox rect-clip first: if the footprint's bounds miss the zone, the polygon
        // intersection below is skipped.
        var rect = new RectD(minX - 1e-6, minY - 1e-6, maxX + 1e-6, maxY + 1e-6);
        if (Clipper.RectClip(rect, ZonePlan).Count == 0)
            return false;

        var loop = new PathD(planFootprint.Count);
        foreach (var p in planFootprint)
            loop.Add(new PointD(p.X, p.Y));
        // The intersection must have area, so a footprint that shares only an edge or a corner
        // with the zone returns false.
        return _HasArea(SsClipper2Ops.Intersect(ZonePlan, new Clipper2Lib.PathsD { loop }));
    }

    /// <summary>Like <see cref="AnyWorldOverlap"/>, but a plane that is not
    /// zone-clipped must also reach the candidate's plan footprint.</summary>
    public bool AnyWorldOverlapTight(
        in BoundingBox bbox, bool? reachesZone, IReadOnlyList<Rhino.Geometry.Point2d> planFootprint)
    {
        // An invalid candidate never overlaps any plane.
        if (!bbox.IsValid)
            return false;

        // The footprint loop is built at most once, and only if a plane that is not zone-clipped
        // needs it.
        Clipper2Lib.PathsD? footprintPaths = null;
        for (int pi = 0; pi < _world.Length; pi++)
        {
            if (!IsPlaneActive(pi))
                continue;

            var ext = _world[pi];
            // Same strict 3D reject as OverlapsWorld: boxes that only touch still pass.
            if (bbox.Max.X < ext.Min.X || bbox.Min.X > ext.Max.X ||
                bbox.Max.Y < ext.Min.Y || bbox.Min.Y > ext.Max.Y ||
                bbox.Max.Z < ext.Min.Z || bbox.Min.Z > ext.Max.Z)
                continue;

            // Zone-clipped planes use the zone test alone and never the footprint test.
            if (_zoneClipped[pi] && ZonePlan.Count != 0)
            {
                if (reachesZone ?? Clipper.RectClip(_RectXYGrown(in bbox, 1e-6), ZonePlan).Count > 0)
                    return true;
                continue;
            }

            // A degenerate footprint cannot be tested, so it passes the first plane that survives
            // the box test.
            if (planFootprint.Count < 3)
                return true;

            if (footprintPaths == null)
            {
                var loop = new PathD(planFootprint.Count);
                foreach (var p in planFootprint)
                    loop.Add(new PointD(p.X, p.Y));
                footprintPaths = new Clipper2Lib.PathsD { loop };
            }

            // The footprint must reach the plane's world box in plan, grown by 1e-6 so that edge
            // contact counts.
            if (Clipper.RectClip(_RectXYGrown(in ext, 1e-6), footprintPaths).Count > 0)
                return true;
        }

        return false;
    }

    private static void _ReportZoneStages(
        INodeProfileReporter? profile, double margin,
        Clipper2Lib.PathsD raw, Clipper2Lib.PathsD filled, Clipper2Lib.PathsD bandInput,
        Clipper2Lib.PathsD inflatedFill, Clipper2Lib.PathsD inflatedBand, Clipper2Lib.PathsD simplified,
        double m, double eps,
        long t0, long t1, long t2, long t3, long t4, long t5, long t6)
    {
        static double Ms(long t) => t * 1000.0 / Stopwatch.Frequency;

        static int Pts(Clipper2Lib.PathsD p)
        {
            int n = 0;
            foreach (var path in p)
                n += path.Count;
            return n;
        }

        if (profile == null)
            return;

        profile.Add("zone.union-raw-ms", Ms(t1 - t0));
        profile.Add("zone.inflate-fill-ms", Ms(t2 - t1));
        profile.Add("zone.band-input-ms", Ms(t3 - t2));
        profile.Add("zone.inflate-band-ms", Ms(t4 - t3));
        profile.Add("zone.union-ms", Ms(t5 - t4));
        profile.Add("zone.simplify-ms", Ms(t6 - t5));
        profile.Add("zone.margin-m", margin);
        profile.Counter("zone.raw-paths", raw.Count);
        profile.Counter("zone.raw-points", Pts(raw));
        profile.Counter("zone.filled-paths", filled.Count);
        profile.Counter("zone.filled-points", Pts(filled));
        profile.Counter("zone.band-paths", bandInput.Count);
        profile.Counter("zone.band-points", Pts(bandInput));
        profile.Counter("zone.inflated-band-points", Pts(inflatedBand));
        profile.Counter("zone.inflated-fill-points", Pts(inflatedFill));

        if (Environment.GetEnvironmentVariable("APERTURE_ZONE_PROBE") == "1")
            _ProbeBandVariants(bandInput, inflatedFill, simplified, m, eps, profile);
    }

    // Compares alternative band inflations against the baseline zone.
    private static void _ProbeBandVariants(
        Clipper2Lib.PathsD bandInput, Clipper2Lib.PathsD inflatedFill, Clipper2Lib.PathsD baselineZone,
        double m, double eps, INodeProfileReporter profile)
    {
        static double Ms(long v) => v * 1000.0 / Stopwatch.Frequency;

        static int Pts(Clipper2Lib.PathsD w)
        {
            int n = 0;
            foreach (var path in w)
                n += path.Count;
            return n;
        }

        void Report(string tag, Clipper2Lib.PathsD band, long ticks)
        {
            var zone = Clipper.SimplifyPaths(Clipper.Union(inflatedFill, band, FillRule.NonZero), eps, true);
            double lost = TotalArea(Clipper.Difference(baselineZone, zone, FillRule.NonZero));
            double gained = TotalArea(Clipper.Difference(zone, baselineZone, FillRule.NonZero));
            profile.Add("zoneprobe." + tag + "-ms", Ms(ticks));
            profile.Add("zoneprobe." + tag + "-zone-m2", TotalArea(zone));
            profile.Add("zoneprobe." + tag + "-lost-m2", lost);
            profile.Add("zoneprobe." + tag + "-gained-m2", gained);
            profile.Counter("zoneprobe." + tag + "-zone-points", Pts(zone));
        }

        long tBase = Stopwatch.GetTimestamp();
        var baseBand = Clipper.InflatePaths(bandInput, m, JoinType.Round, EndType.Joined, 2.0, ZonePrecision, 0.0);
        Report("base", baseBand, Stopwatch.GetTimestamp() - tBase);

        long tArc = Stopwatch.GetTimestamp();
        var arcBand = Clipper.InflatePaths(bandInput, m, JoinType.Round, EndType.Joined, 2.0, ZonePrecision, eps * 0.25);
        Report("a-arctol", arcBand, Stopwatch.GetTimestamp() - tArc);

        long tPre = Stopwatch.GetTimestamp();
        var preSimplified = Clipper.SimplifyPaths(bandInput, eps * 0.25, true);
        var preBand = Clipper.InflatePaths(preSimplified, m, JoinType.Round, EndType.Joined, 2.0, ZonePrecision, 0.0);
        Report("b-presimp", preBand, Stopwatch.GetTimestamp() - tPre);
        profile.Counter("zoneprobe.b-input-points", Pts(preSimplified));

        long tBoth = Stopwatch.GetTimestamp();
        var bothBand = Clipper.InflatePaths(Clipper.SimplifyPaths(bandInput, eps * 0.25, true),
            m, JoinType.Round, EndType.Joined, 2.0, ZonePrecision, eps * 0.25);
        Report("c-both", bothBand, Stopwatch.GetTimestamp() - tBoth);

        long tMiter = Stopwatch.GetTimestamp();
        var miterBand = Clipper.InflatePaths(bandInput, m, JoinType.Miter, EndType.Joined, 2.0, ZonePrecision, 0.0);
        Report("d-miter", miterBand, Stopwatch.GetTimestamp() - tMiter);

        long tSlivers = Stopwatch.GetTimestamp();
        var slivers = new Clipper2Lib.PathsD(bandInput.Count);
        foreach (var path in bandInput)
            if (Math.Abs(Clipper.Area(path)) < eps * eps)
                slivers.Add(path);
        var sliverBand = Clipper.InflatePaths(slivers, m, JoinType.Round, EndType.Joined, 2.0, ZonePrecision, 0.0);
        Report("e-slivers", sliverBand, Stopwatch.GetTimestamp() - tSlivers);
        profile.Counter("zoneprobe.e-sliver-paths", slivers.Count);
        profile.Counter("zoneprobe.e-sliver-points", Pts(slivers));

        long tSliversBoth = Stopwatch.GetTimestamp();
        var sliverBothBand = Clipper.InflatePaths(Clipper.SimplifyPaths(slivers, eps * 0.25, true),
            m, JoinType.Round, EndType.Joined, 2.0, ZonePrecision, eps * 0.25);
        Report("f-slivers-both", sliverBothBand, Stopwatch.GetTimestamp() - tSliversBoth);
    }

    // Z component of (a − o) × (b − o); positive for a left turn.
    internal static double Cross(in Rhino.Geometry.Point2d o, in Rhino.Geometry.Point2d a, in Rhino.Geometry.Point2d b)
        => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    /// <summary>
    /// Same tick-to-millisecond formula as the local Ms helpers.
    /// </summary>
    internal static double TicksToMs(long t) => t * 1000.0 / Stopwatch.Frequency;

    internal static long Timestamp() => Stopwatch.GetTimestamp();

    internal static double TotalArea(Clipper2Lib.PathsD p)
    {
        // Each path's absolute area is added, so a hole adds its area to the total instead of
        // subtracting it.
        double area = 0.0;
        foreach (var path in p)
            area += Math.Abs(Clipper.Area(path));
        return area;
    }

    /// <summary>
    /// Result of TryWallUvRects, which Build uses to choose how a wall plane is refined.
    /// </summary>
    internal enum WallClip
    {
        /// <summary>
        /// The trace cannot be taken, and Build gives the plane its full padded region.
        /// </summary>
        NotApplicable,
        /// <summary>
        /// At least one crossing produced a rectangle, and Build uses the rectangles and their
        /// union box.
        /// </summary>
        Clipped,
        /// <summary>
        /// The trace misses the zone, or its crossings have no length, and Build keeps the pass-1
        /// box.
        /// </summary>
        NoCrossing,
    }
}
