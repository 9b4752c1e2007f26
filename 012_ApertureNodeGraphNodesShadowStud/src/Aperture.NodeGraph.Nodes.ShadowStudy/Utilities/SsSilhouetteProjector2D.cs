/*
 * Casts silhouette polylines along a sun direction onto receiver planes and returns each shadow
 * piece as plane-frame UV points plus world points. Project computes per-plane data once, then
 * runs one parallel task per silhouette. Each task culls planes by swept bounding box, viewport,
 * interaction extent and roof self-cast gates, then clips the silhouette to the sunward side of
 * each remaining plane and projects it. When a loop crosses itself in sun view, or its clip leaves
 * vertices just under the cut, the silhouette is replaced by an envelope route: its component's
 * lit faces are projected, unioned with Clipper2, cached on the envelope source and emitted when
 * the source grants the claim. State shared across tasks is limited to interlocked counters,
 * per-silhouette result slots, the envelope source caches and a lock around the trace file.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Aperture.Core;
using Aperture.NodeGraph.Core.Diagnostics;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Clipper2Lib;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Static entry points for shadow projection. All state between calls lives in the parameters, in
/// the envelope source caches and in the three static fields below.
/// </summary>
public static class SsSilhouetteProjector2D
{
    // Lit faces lying within this distance of the receiver plane count as the plane's own skin.
    internal const double EnvelopeSkinBand = 0.2;
    /// <summary>
    /// Height band for the roof gates. A near-horizontal plane whose origin Z is at least the
    /// silhouette's top Z minus 2.0 counts as lying at the silhouette's roof level in the self-cast
    /// and trace gates. Example: a silhouette top at 30 gives a gate at Z ≥ 28.
    /// </summary>
    internal const double RoofSelfCastBand = 2.0;
    /// <summary>
    /// Padding added on every side in the swept-box versus plane-box cull. It is also added to
    /// flush sweep lengths and serves as the minimum band on near-horizontal planes in _BandFloor.
    /// </summary>
    internal const double CullPad = 0.1;
    /// <summary>
    /// Clip bias and contact band for the skin-band clip. Also the height above the silhouette's
    /// base below which flush edges count as footing edges.
    /// </summary>
    internal const double SkinStackBand = 0.12;
    /// <summary>
    /// Tolerance around the cut for flush-edge selection, for the mixed-arc floor and for the
    /// minimum height used when sizing flush patches.
    /// </summary>
    internal const double FlushSlack = 0.05;

    /// <summary>
    /// Shared empty result for rejected clips. Every caller receives the same instance, so a
    /// returned list must not be added to.
    /// </summary>
    private static readonly List<Polyline> s_emptyArcs = new(0);

    /// <summary>
    /// For each envelope source, the (component, clear-chunk hash) pairs the hybrid builder has
    /// already seen; it feeds only the distinct-mask counter. The weak table lets each set be
    /// collected along with its source.
    /// </summary>
    private static readonly ConditionalWeakTable<SsEnvelopeSource, ConcurrentDictionary<(int, ulong), byte>> _hybridMasksSeen = new();

    /// <summary>
    /// Serialises appends to the trace file from the parallel silhouette loop.
    /// </summary>
    private static readonly object _projNoteLock = new();

    // Clips a polyline against the half-space (P - origin) · incomingNormal ≥ bias.
    internal static List<Polyline> ClipToHalfSpace(
        Polyline src,
        Point3d origin,
        Vector3d n,
        int incomingSign,
        double bias,
        out bool mixedArc,
        bool keepOnPlaneVerts = false,
        INodeProfileReporter? profile = null,
        string profileTag = "proj",
        double contactBand = 0d,
        Action<string>? traceNote = null,
        List<(Point3d, Point3d)>? flushEdges = null)
    {
        // Stays false unless the contact-band checks below find a vertex just under the cut next
        // to a kept/dropped boundary.
        mixedArc = false;
        var count = src.Count;
        // A closed input repeats its first point at the end. Dropping that copy counts each vertex
        // once, and the wrap-around edge is then handled by index arithmetic.
        if (count > 2 && src[0] == src[count - 1])
        {
            count--;
        }

        // Fewer than three distinct vertices enclose no area, so nothing is returned.
        if (count < 3)
        {
            return s_emptyArcs;
        }

        // Signed distance from each vertex to the receiver plane.
        var d = new double[count];
        // allIn counts vertices on the kept side (offset distance ≥ 0). dMax is the largest offset
        // distance; flush edges are collected only if the loop reaches above the cut.
        var allIn = 0;
        var dMax = double.MinValue;
        for (var i = 0; i < count; i++)
        {
            var v = src[i] - origin;
            // Raw signed distance along the normal, flipped by incomingSign so the sunward side is
            // positive, then shifted by the bias. With keepOnPlaneVerts false a vertex is kept
            // only at raw distance ≥ bias; with true it is kept down to -bias. Example: raw 0.30,
            // bias 0.12, keep false gives 0.18, so the vertex is kept.
            var dist = (v.X * n.X + v.Y * n.Y + v.Z * n.Z) * incomingSign + (keepOnPlaneVerts ? bias : -bias);
            d[i] = dist;
            if (dist > dMax) dMax = dist;
            if (dist >= 0)
            {
                allIn++;
            }
        }

        // Edges with both ends inside the contact band are handed to the caller for the flush sweep.
        if (flushEdges != null && dMax + contactBand > FlushSlack)
        {
            // Window in offset distance. Example with bias and contactBand both 0.12 and
            // keepOnPlaneVerts false: lo = -0.17 and hi = -0.11, which is raw distances from -0.05
            // to 0.01, so only edges hugging the plane qualify. The caller owns the list; edges
            // are appended and the list is never cleared here.
            var lo = -contactBand - FlushSlack;
            var hi = 0.01 - contactBand;
            for (var i = 0; i < count; i++)
            {
                // j wraps to 0, so the closing edge from the last vertex back to the first is also
                // tested.
                var j = i == count - 1 ? 0 : i + 1;
                if (d[i] >= lo && d[i] <= hi && d[j] >= lo && d[j] <= hi)
                {
                    flushEdges.Add((src[i], src[j]));
                }
            }
        }

        var rescued = 0;
        // Rescue runs only when a contact band is given. It promotes near-miss vertices before the
        // counts choose between the fully-out, fully-in and general cases.
        if (contactBand > 0)
        {
            rescued = _RescueContactVerts(d, count);
            allIn += rescued;
        }

        // After rescue, a vertex still below zero but not below the floor means the loop grazes
        // the plane across a kept/dropped boundary; the caller may then switch to the envelope.
        // With contactBand 0.12 the floor is -0.17.
        if (contactBand > 0 && allIn > 0 && allIn < count)
        {
            var floor = -contactBand - FlushSlack;
            for (var i = 0; i < count; i++)
            {
                if (d[i] < 0 && d[i] >= floor) { mixedArc = true; break; }
            }
        }

        // The trace lists at most the first 40 offset distances.
        if (traceNote != null)
        {
            var sb = new System.Text.StringBuilder(
                $"clipdetail n={count} in={allIn} rescued={rescued} band={contactBand:F2} bias={bias:F2} d:");
            for (var i = 0; i < count && i < 40; i++)
            {
                sb.Append($" {d[i]:F2}");
            }

            traceNote(sb.ToString());
        }

        // Nothing lies on the kept side, so the shared empty list is returned and counted as fully
        // out.
        if (allIn == 0)
        {
            profile?.Counter(profileTag + ".clip-fully-out", 1);
            return s_emptyArcs;
        }

        // Rescued vertices count as inside here, so a loop whose only outside vertices were
        // rescued is kept whole with its original coordinates.
        if (allIn == count)
        {
            profile?.Counter(profileTag + ".clip-fully-in", 1);
            // Whole polyline clears the cut plane: keep it as one closed ring.
            var keep = new Polyline(count + 1);
            for (var a = 0; a < count; a++)
            {
                keep.Add(src[a]);
            }

            keep.Add(src[0]);
            return new List<Polyline>(1) { keep };
        }

        profile?.Counter(profileTag + ".clip-general", 1);
        var pieces = new List<Polyline>(1);
        var current = new Polyline();
        // cutD equals the shift applied to the distances above, so d minus cutD recovers the raw
        // signed distance to the plane itself.
        var cutD = keepOnPlaneVerts ? bias : -bias;

        // Start on an outside vertex so no arc is split at the loop seam.
        var start = 0;
        // allIn < count here, so at least one vertex has d < 0 and start is set to it. The walk
        // starts and ends on that outside vertex, so every inside run is entered and left by a
        // crossing within the loop.
        for (var i = 0; i < count; i++)
        {
            if (d[i] < 0)
            {
                start = i;
                break;
            }
        }

        // Walks every edge once, beginning at start. Each inside vertex is appended, and each edge
        // whose ends differ adds one crossing point. A leaving crossing closes the current arc, so
        // an arc is an entering crossing, an inside run and a leaving crossing.
        for (var step = 0; step < count; step++)
        {
            var i = (start + step) % count;
            var j = (start + step + 1) % count;
            var inI = d[i] >= 0;
            var inJ = d[j] >= 0;
            var pi = src[i];
            var pj = src[j];

            if (inI)
            {
                current.Add(pi);
            }

            if (inI != inJ)
            {
                // Interpolation uses raw plane distances, so the crossing sits where the edge
                // meets the receiver plane, not the biased cut. When both raw distances share a
                // sign (the kept test passed only through the bias or a rescue), the fraction
                // leaves [0, 1] and the clamp pins the crossing to an endpoint. Equal distances
                // fall back to the midpoint. Example: dt 0.3 and dj -0.1 give frac 0.75.
                var dt = d[i] - cutD;
                var dj = d[j] - cutD;
                var frac = dt - dj == 0 ? 0.5 : dt / (dt - dj);
                if (frac < 0)
                {
                    frac = 0;
                }
                else if (frac > 1)
                {
                    frac = 1;
                }

                var crossing = new Point3d(
                    pi.X + (pj.X - pi.X) * frac,
                    pi.Y + (pj.Y - pi.Y) * frac,
                    pi.Z + (pj.Z - pi.Z) * frac);
                current.Add(crossing);

                if (inI)
                {
                    // Leaving: close this arc on the plane.
                    if (current.Count >= 3)
                    {
                        // Closing repeats the first point, so each returned arc is a closed
                        // polyline. An arc with fewer than three points is dropped.
                        current.Add(current[0]);
                        pieces.Add(current);
                    }

                    // A fresh polyline is started for each arc, because the closed one now belongs
                    // to pieces.
                    current = new Polyline();
                }
            }
        }

        if (current.Count >= 3)
        {
            current.Add(current[0]);
            pieces.Add(current);
        }

        return pieces;
    }

    /// <summary>
    /// Ray parameter t such that p + t·d lies on the plane: t = ((origin − p)·n) / (d·n), using the
    /// caller's precomputed d·n. A zero d·n gives an infinite or NaN t, which callers check before
    /// use. Example: p 10 above a floor at Z 0, n pointing up, d·n = -0.5 gives t = -10 / -0.5 =
    /// 20.
    /// </summary>
    private static double SignedT(Point3d p, Point3d origin, Vector3d n, Vector3d d, double dDotN)
    {
        var dx = origin.X - p.X;
        var dy = origin.Y - p.Y;
        var dz = origin.Z - p.Z;
        return (dx * n.X + dy * n.Y + dz * n.Z) / dDotN;
    }

    /// <summary>
    /// Plain vertex average. A closed polyline counts its repeated first point twice, and an empty
    /// one divides by zero.
    /// </summary>
    private static Point3d Centroid(Polyline pl)
    {
        double sx = 0, sy = 0, sz = 0;
        var count = pl.Count;
        for (var i = 0; i < count; i++)
        {
            sx += pl[i].X;
            sy += pl[i].Y;
            sz += pl[i].Z;
        }

        return new Point3d(sx / count, sy / count, sz / count);
    }

    /// <summary>
    /// One-line summary of the pairing. Example: 3 planes and 4 silhouettes give 12 pairs, and 6
    /// projections report 50.0%. Zero pairs report 0% instead of dividing by zero.
    /// </summary>
    public static string Describe(
        IReadOnlyList<SsReceiverPlaneV2> planes,
        IReadOnlyList<Polyline> silhouettes,
        IReadOnlyList<Projection2D> projections)
    {
        var pairs = planes.Count * silhouettes.Count;
        var valid = projections.Count;
        return $"{planes.Count} planes × {silhouettes.Count} silhouettes = {pairs} pairs, {valid} valid forward projections ({(pairs == 0 ? 0d : 100d * valid / pairs):F1}%)";
    }

    /// <summary>
    /// Registers a lazily built profile sample for one silhouette. It holds the silhouette box, the
    /// swept box and up to 64 surviving planes, ordered by distance from the silhouette box centre
    /// to each plane box centre.
    /// </summary>
    private static void _EmitSurvivorSample(
        INodeProfileReporter profile,
        string sampleName,
        int si,
        Polyline src,
        List<int> survivorIndices,
        BoundingBox[] planeWorldBboxes,
        IReadOnlyList<SsReceiverPlaneV2> planes,
        BoundingBox? sweptBbox)
    {
        var siCapture = si;
        // The survivor list is copied to an array so the callback holds a fixed snapshot. The
        // other captures are copied into locals for the same closure.
        var survSnap = survivorIndices.ToArray();
        var srcSnap = src;
        var bboxes = planeWorldBboxes;
        // Reuses the list when it already is an array; otherwise copies it once.
        var planesArr = planes as SsReceiverPlaneV2[] ?? planes.ToArray();
        var sweptSnap = sweptBbox;
        profile.Sample(sampleName, () =>
        {
            var b = srcSnap.BoundingBox;
            var cx = (b.Min.X + b.Max.X) * 0.5;
            var cy = (b.Min.Y + b.Max.Y) * 0.5;
            var cz = (b.Min.Z + b.Max.Z) * 0.5;
            // Planes with an invalid world box get NaN coordinates and null boxes. The ordering
            // maps NaN to MaxValue, so those planes sort last.
            var nearest = survSnap
                .Select(pi =>
                {
                    var pb = bboxes[pi];
                    var px = pb.IsValid ? (pb.Min.X + pb.Max.X) * 0.5 : double.NaN;
                    var py = pb.IsValid ? (pb.Min.Y + pb.Max.Y) * 0.5 : double.NaN;
                    var pz = pb.IsValid ? (pb.Min.Z + pb.Max.Z) * 0.5 : double.NaN;
                    var ddx = px - cx;
                    var ddy = py - cy;
                    var ddz = pz - cz;
                    var dist = pb.IsValid ? Math.Sqrt(ddx * ddx + ddy * ddy + ddz * ddz) : double.NaN;
                    var zn = planesArr[pi].Frame.ZAxis;
                    return new
                    {
                        pi,
                        center = pb.IsValid ? (object)new { x = px, y = py, z = pz } : null,
                        min = pb.IsValid ? (object)new { x = pb.Min.X, y = pb.Min.Y, z = pb.Min.Z } : null,
                        max = pb.IsValid ? (object)new { x = pb.Max.X, y = pb.Max.Y, z = pb.Max.Z } : null,
                        normal = new { x = zn.X, y = zn.Y, z = zn.Z },
                        distFromSil = dist,
                    };
                })
                .OrderBy(x => double.IsNaN(x.distFromSil) ? double.MaxValue : x.distFromSil)
                .Take(64)
                .ToArray();
            return new
            {
                si = siCapture,
                verts = srcSnap.Count,
                silMin = new { x = b.Min.X, y = b.Min.Y, z = b.Min.Z },
                silMax = new { x = b.Max.X, y = b.Max.Y, z = b.Max.Z },
                silCenter = new { x = cx, y = cy, z = cz },
                sweptMin = sweptSnap.HasValue ? (object)new { x = sweptSnap.Value.Min.X, y = sweptSnap.Value.Min.Y, z = sweptSnap.Value.Min.Z } : null,
                sweptMax = sweptSnap.HasValue ? (object)new { x = sweptSnap.Value.Max.X, y = sweptSnap.Value.Max.Y, z = sweptSnap.Value.Max.Z } : null,
                planeCount = planesArr.Length,
                survivorCount = survSnap.Length,
                listed = nearest.Length,
                nearest,
            };
        });
    }

    /// <summary>
    /// Public entry point. Returns one Projection2D per kept arc, envelope ring or flush patch,
    /// grouped by ascending silhouette index. Empty planes or silhouettes, or a zero sun direction,
    /// give an empty list. The component and face lists are indexed by silhouette or plane index
    /// and are bounds-checked where they are read.
    /// </summary>
    public static List<Projection2D> Project(
        IReadOnlyList<SsReceiverPlaneV2> planes,
        IReadOnlyList<Polyline> silhouettes,
        Vector3d sunDir,
        double parallelEps = 0.01,
        double selfCastBias = 1e-6,
        double ownershipPad = 0.5,
        INodeProfileReporter? profile = null,
        string profileTag = "proj",
        SsViewportFootprint? viewport = null,
        SsInteractionExtent? extent = null,
        IReadOnlyList<int>? silhouetteComponentIds = null,
        IReadOnlyList<HashSet<int>>? planeComponentIds = null,
        IReadOnlyList<Dictionary<int, BoundingBox>>? planeComponentBoxes = null,
        IReadOnlyList<double>? componentBaseZ = null,
        IReadOnlyList<HashSet<int>>? silhouetteSourceFaces = null,
        IReadOnlyList<HashSet<int>>? planeCoplanarFaces = null,
        SsEnvelopeSource? envelopeSource = null,
        HashSet<int>? tracePlanes = null,
        ConcurrentQueue<ShadowTracePair>? traceSink = null,
        int traceLayerIndex = -1,
        ConcurrentQueue<Polyline>? traceProjectionSink = null,
        SsFilterLedger? ledger = null)
    {
        // A missing reporter becomes the null reporter, so the rest of the method calls it without
        // null checks.
        profile ??= NodeProfileReporter.Null;
        var result = new List<Projection2D>();
        if (planes.Count == 0 || silhouettes.Count == 0)
        {
            return result;
        }

        var d = sunDir;
        // Unitize normalises in place and fails on a zero-length vector. Every dot product below
        // assumes a unit direction.
        if (!d.Unitize())
        {
            return result;
        }

        profile.Counter(profileTag + ".silhouettes", silhouettes.Count);
        profile.Counter(profileTag + ".planes", planes.Count);

        // Per-plane arrays are computed once here and read by every silhouette task without being
        // changed.
        var (planeWorldBboxes, planeDDotN, planeIncoming, planeXyAnchor, planeViable, globalMinZ, globalMaxZ, cullAvailable) =
            _PrecomputePlanes(planes, d, parallelEps, viewport, extent, profile, profileTag, ledger);

        var silXyBoxes = new BoundingBox[silhouettes.Count];
        var silTimer = ProfileTimer.Start(profile, profileTag + ".sil-precompute-ms");
        // Each silhouette's plan box (Z flattened to 0) is shrunk by ownershipPad on X and Y;
        // _SelfCastDecision tests plane anchors against these boxes. Example: a plan box from 0 to
        // 20 with pad 0.5 becomes 0.5 to 19.5.
        for (var s = 0; s < silhouettes.Count; s++)
        {
            var box = BoundingBox.Empty;
            foreach (var p in silhouettes[s])
            {
                box.Union(new Point3d(p.X, p.Y, 0));
            }

            box.Inflate(-ownershipPad, -ownershipPad, 0);
            silXyBoxes[s] = box;
        }

        silTimer.Dispose();

        var loopTimer = ProfileTimer.Start(profile, profileTag + ".main-loop-ms");
        // Counter slots: 0 pairs considered, 1 box-culled pairs, 2 self-cast skips, 3 silhouettes
        // dropped by the viewport, 4 extent-culled pairs. Tasks add to them with Interlocked.
        var counters = new long[5];
        var sampleName = profileTag + ".post-cull-candidates";
        var capturingSurvivors = profile.IsSamplingEnabled(sampleName);
        // One slot per silhouette, so each task writes only its own index and no lock is needed.
        // Slots stay null for silhouettes that return early or never run after cancellation.
        var perSilResults = new List<Projection2D>?[silhouettes.Count];
        Parallel.For(0, silhouettes.Count, (si, state) =>
        {
            // Stopping prevents new iterations from starting; iterations already running finish
            // under their own cancellation checks.
            if (Aperture.NodeGraph.Core.Progress.CancelSignal.Requested)
            {
                state.Stop();
                return;
            }

            perSilResults[si] = _ProjectOneSilhouette(
                si, silhouettes, planes, d, planeViable, planeWorldBboxes, planeDDotN, planeIncoming, planeXyAnchor,
                silXyBoxes, cullAvailable, globalMinZ, globalMaxZ, viewport, extent, selfCastBias,
                silhouetteComponentIds, planeComponentIds, planeComponentBoxes, componentBaseZ,
                silhouetteSourceFaces, planeCoplanarFaces, envelopeSource, tracePlanes, traceSink, traceLayerIndex,
                traceProjectionSink, profile, profileTag, sampleName, capturingSurvivors, counters);
        });

        // Merging in index order keeps the output order independent of thread scheduling.
        for (var k = 0; k < perSilResults.Length; k++)
        {
            var local = perSilResults[k];
            if (local != null && local.Count != 0)
            {
                result.AddRange(local);
            }
        }

        loopTimer.Dispose();

        profile.Counter(profileTag + ".pairs-total", counters[0]);
        profile.Counter(profileTag + ".pairs-culled", counters[1]);
        profile.Counter(profileTag + ".pairs-self-cast-skip", counters[2]);
        // Counts output entries, which can differ from surviving pairs because one pair may emit
        // several arcs or none.
        profile.Counter(profileTag + ".pairs-projected", result.Count);
        if (viewport.HasValue)
        {
            profile.Counter(profileTag + ".viewport-silhouettes-dropped", counters[3]);
        }

        if (extent != null)
        {
            profile.Counter(profileTag + ".pairs-extent-culled", counters[4]);
            profile.Counter("ctx.baseline.silhouettes-gated", counters[4]);
        }

        // Guards the percentage against zero considered pairs.
        if (counters[0] > 0)
        {
            DiagLog.Info($"[SS-V2.ProjectCull] {silhouettes.Count} silhouettes × {planes.Count} planes → {counters[1]}/{counters[0]} pairs culled ({100d * counters[1] / counters[0]:F1}%)");
        }

        return result;
    }

    /// <summary>
    /// Exact per-pair envelope build. Every lit face of the component is projected onto the plane
    /// and the results are unioned into rings. Used when no cheaper route in
    /// _BuildEnvelopeRingsRouted applies.
    /// </summary>
    internal static IReadOnlyList<SsEnvelopeSource.Ring> _BuildEnvelopeRings(
        SsEnvelopeSource source,
        int comp,
        Plane plane,
        Vector3d d,
        double dDotN,
        int incomingSign,
        double selfCastBias,
        INodeProfileReporter? profile = null)
    {
        var t0 = Stopwatch.GetTimestamp();
        var data = source.GetComponent(comp);
        var n = plane.ZAxis;
        var rings = _UnionToRings(_ProjectFacesExact(data, null, plane, n, d, dDotN, incomingSign, profile), plane, profile);
        profile?.Add("envelope.union-ms", (Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency);
        return rings;
    }

    /// <summary>
    /// Decides whether a lit face belongs to the receiver plane's own surface and so must not cast
    /// onto it. A zero-length Newell vector marks a degenerate face, which also counts as skin and
    /// is skipped. Otherwise the face must be nearly parallel to the plane (absolute cosine of the
    /// normals at or above the threshold), and the mean signed distance of its vertices must be
    /// within EnvelopeSkinBand. Example: a parallel face at mean distance 0.15 is skin; at 0.3 it
    /// casts.
    /// </summary>
    private static bool _IsPlaneSkinFace(Point3d[] poly, Vector3d newellRaw, Point3d origin, Vector3d n)
    {
        var nx = newellRaw.X;
        var ny = newellRaw.Y;
        var nz = newellRaw.Z;
        var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        if (len < 1e-12)
        {
            return true;
        }

        // newellRaw is not normalised, so the dot product is divided by its length; n is taken as
        // unit length.
        if (Math.Abs((nx * n.X + ny * n.Y + nz * n.Z) / len) < 0.9659258262890683)
        {
            return false;
        }

        var mean = 0d;
        foreach (var p in poly)
        {
            mean += (p.X - origin.X) * n.X + (p.Y - origin.Y) * n.Y + (p.Z - origin.Z) * n.Z;
        }

        mean /= poly.Length;
        return Math.Abs(mean) <= EnvelopeSkinBand;
    }

    /// <summary>
    /// Emits the component's projected envelope rings for this plane. When TryClaim refuses the
    /// pair nothing is added, and the trace notes it as already emitted. Rings are built on first
    /// request and cached in the source by component and plane. Returns true on every path, which
    /// the caller reports as an envelope projection.
    /// </summary>
    private static bool _EmitEnvelope(
        SsEnvelopeSource source,
        int comp,
        int pi,
        int si,
        Plane plane,
        Vector3d d,
        double dDotN,
        int incomingSign,
        double selfCastBias,
        bool tracing,
        HashSet<int>? tracePlanes,
        ConcurrentQueue<Polyline>? traceProjectionSink,
        INodeProfileReporter profile,
        List<Projection2D> localResult)
    {
        profile.Counter("envelope.pairs", 1);
        if (!source.TryClaim(comp, pi))
        {
            if (tracing && tracePlanes!.Contains(pi))
            {
                _NoteProj(pi, si, $"envelope comp={comp} already emitted by an earlier loop");
            }

            return true;
        }

        // GetOrBuildRings receives a factory, so the routed build runs only when the source has
        // nothing cached for the pair.
        var rings = source.GetOrBuildRings(comp, pi,
            () => _BuildEnvelopeRingsRouted(source, comp, plane, d, dDotN, incomingSign, selfCastBias, profile));
        foreach (var ring in rings)
        {
            // Each ring becomes its own Projection2D under this silhouette index, even though it
            // covers the whole component.
            localResult.Add(new Projection2D(pi, si, ring.UV, ring.Lifted3D));
            if (tracing && tracePlanes!.Contains(pi))
            {
                traceProjectionSink?.Enqueue(ring.Lifted3D);
                // Trace only: the ring's extent in plane UV.
                var uMin = double.MaxValue;
                var vMin = double.MaxValue;
                var uMax = double.MinValue;
                var vMax = double.MinValue;
                foreach (var p in ring.UV)
                {
                    if (p.X < uMin) uMin = p.X;
                    if (p.X > uMax) uMax = p.X;
                    if (p.Y < vMin) vMin = p.Y;
                    if (p.Y > vMax) vMax = p.Y;
                }

                _NoteProj(pi, si, $"envelope ring comp={comp} u=[{uMin:F1},{uMax:F1}] v=[{vMin:F1},{vMax:F1}] n={ring.UV.Count}");
            }
        }

        if (rings.Count == 0 && tracing && tracePlanes!.Contains(pi))
        {
            _NoteProj(pi, si, $"envelope comp={comp} produced 0 rings (all lit faces clipped away)");
        }

        return true;
    }

    /// <summary>
    /// Band multiplier that shrinks tolerances as the sun grazes the plane. With a unit sun
    /// direction and unit normal, |d·n| is at most 1, so the Min only caps it. Example: d·n = -0.5
    /// gives 0.5.
    /// </summary>
    internal static double _GrazingBandScale(double dDotN)
    {
        return Math.Min(1d, Math.Abs(dDotN));
    }

    /// <summary>
    /// Returns the scaled band, floored at CullPad on planes with |normal Z| ≥ 0.99. Example: band
    /// 0.12 at scale 0.5 gives 0.06 on a wall but 0.1 on a floor.
    /// </summary>
    internal static double _BandFloor(double band, double bandScale, Vector3d planeNormal)
    {
        var scaled = band * bandScale;
        if (Math.Abs(planeNormal.Z) < 0.99)
        {
            return scaled;
        }

        return Math.Max(scaled, CullPad);
    }

    /// <summary>
    /// Exact projection of lit faces. Each face, or only those listed in subset, is clipped to the
    /// sunward side of the plane, stripped of pieces that stay inside the skin band, and projected
    /// along d into the plane's UV frame. Output paths follow the face winding; callers union them.
    /// </summary>
    internal static PathsD _ProjectFacesExact(
        SsEnvelopeSource.ComponentData data,
        IReadOnlyList<int>? subset,
        Plane plane,
        Vector3d n,
        Vector3d d,
        double dDotN,
        int incomingSign,
        INodeProfileReporter? profile)
    {
        // All three bands scale with grazing and share the floor for horizontal planes; the skin
        // band starts from EnvelopeSkinBand. Example on a floor with d·n = -0.8: clip and contact
        // bands are max(0.096, 0.1) = 0.1, and the skin band is max(0.16, 0.1) = 0.16.
        var bandScale = _GrazingBandScale(dDotN);
        var clipBias = _BandFloor(SkinStackBand, bandScale, n);
        var contactBand = _BandFloor(SkinStackBand, bandScale, n);
        var skinBand = _BandFloor(EnvelopeSkinBand, bandScale, n);
        var count = subset != null ? subset.Count : data.LitFacePolys.Count;
        var result = new PathsD(count);
        // One scratch polyline is refilled for each face instead of allocating, since
        // ClipToHalfSpace only reads its input.
        var scratch = new Polyline(5);
        long clipTicks = 0;
        for (var k = 0; k < count; k++)
        {
            // Cancellation is polled every 64 faces; on cancel, the paths built so far are
            // returned.
            if ((k & 63) == 0 && Aperture.NodeGraph.Core.Progress.CancelSignal.Requested)
            {
                break;
            }

            var face = subset == null ? k : subset[k];
            var poly = data.LitFacePolys[face];
            // Faces with fewer than three points, and faces on the plane's own skin, are skipped
            // before clipping.
            if (poly.Length < 3 || _IsPlaneSkinFace(poly, data.LitFaceNewells[face], plane.Origin, n))
            {
                continue;
            }

            var t0 = Stopwatch.GetTimestamp();
            scratch.Clear();
            foreach (var p in poly)
            {
                scratch.Add(p);
            }

            // keepOnPlaneVerts is false, so a vertex survives only at raw distance ≥ clipBias. The
            // mixed-arc flag is ignored here.
            foreach (var arc in ClipToHalfSpace(scratch, plane.Origin, n, incomingSign, clipBias, out _, false, null, "proj", contactBand))
            {
                // An arc whose points all lie within skinBand of the plane is a sliver hugging the
                // receiver and is dropped; only its largest absolute distance matters.
                var maxDist = 0d;
                foreach (var p in arc)
                {
                    var dist = Math.Abs((p.X - plane.Origin.X) * n.X + (p.Y - plane.Origin.Y) * n.Y + (p.Z - plane.Origin.Z) * n.Z);
                    if (dist > maxDist)
                    {
                        maxDist = dist;
                    }
                }

                if (maxDist <= skinBand)
                {
                    continue;
                }

                var path = new PathD(arc.Count);
                var ok = true;
                foreach (var p in arc)
                {
                    // Same cast as SignedT, followed by frame dot products. A non-finite t
                    // discards the whole arc rather than emitting a partial path.
                    var t = SignedT(p, plane.Origin, n, d, dDotN);
                    if (double.IsNaN(t) || double.IsInfinity(t))
                    {
                        ok = false;
                        break;
                    }

                    var w = new Point3d(p.X + d.X * t, p.Y + d.Y * t, p.Z + d.Z * t) - plane.Origin;
                    path.Add(new PointD(
                        w.X * plane.XAxis.X + w.Y * plane.XAxis.Y + w.Z * plane.XAxis.Z,
                        w.X * plane.YAxis.X + w.Y * plane.YAxis.Y + w.Z * plane.YAxis.Z));
                }

                if (ok && path.Count >= 3)
                {
                    result.Add(path);
                }
            }

            clipTicks += Stopwatch.GetTimestamp() - t0;
        }

        profile?.Add("envelope.clip-ms", clipTicks * 1000d / Stopwatch.Frequency);
        return result;
    }

    /// <summary>
    /// Unions projected paths with Clipper2 and turns each result into a ring of UV points plus the
    /// same points lifted back onto the plane in world space. Only paths with at least three points
    /// and positive signed area are kept, so negatively oriented paths and zero-area slivers are
    /// dropped. Empty input returns an empty list without calling the union.
    /// </summary>
    internal static List<SsEnvelopeSource.Ring> _UnionToRings(PathsD paths, Plane plane, INodeProfileReporter? profile)
    {
        var rings = new List<SsEnvelopeSource.Ring>();
        if (paths.Count == 0)
        {
            return rings;
        }

        profile?.Add("envelope.union-input-paths", paths.Count);
        var t0 = Stopwatch.GetTimestamp();
        foreach (var path in SsClipper2Ops.Union(paths))
        {
            if (path.Count < 3 || Clipper.Area(path) <= 0)
            {
                continue;
            }

            var uv = new List<Point2d>(path.Count + 1);
            var lifted = new Polyline(path.Count + 1);
            foreach (var p in path)
            {
                uv.Add(new Point2d(p.x, p.y));
                lifted.Add(plane.Origin + plane.XAxis * p.x + plane.YAxis * p.y);
            }

            // lifted is closed by repeating its first point; uv stays open.
            lifted.Add(lifted[0]);
            rings.Add(new SsEnvelopeSource.Ring(uv, lifted));
        }

        profile?.Add("envelope.clipper-union-ms", (Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency);
        return rings;
    }

    /// <summary>
    /// Chooses the cheapest envelope build for a component and plane from where the component's
    /// bounds sit relative to the plane. dist is the signed distance of the box centre on the
    /// sunward side, and reach is the box half-extent along the normal, so dist ± reach bound every
    /// face. A box wholly below the discard band yields no rings, and one wholly beyond the clear
    /// band maps cached sun-view rings. Anything else tries the chunked hybrid, then the exact
    /// per-pair build.
    /// </summary>
    internal static IReadOnlyList<SsEnvelopeSource.Ring> _BuildEnvelopeRingsRouted(
        SsEnvelopeSource source,
        int comp,
        Plane plane,
        Vector3d d,
        double dDotN,
        int incomingSign,
        double selfCastBias,
        INodeProfileReporter? profile = null)
    {
        var bounds = source.GetComponent(comp).Bounds;
        var n = plane.ZAxis;
        if (bounds.IsValid)
        {
            var cx = (bounds.Min.X + bounds.Max.X) * 0.5 - plane.Origin.X;
            var cy = (bounds.Min.Y + bounds.Max.Y) * 0.5 - plane.Origin.Y;
            var cz = (bounds.Min.Z + bounds.Max.Z) * 0.5 - plane.Origin.Z;
            var hx = (bounds.Max.X - bounds.Min.X) * 0.5;
            var hy = (bounds.Max.Y - bounds.Min.Y) * 0.5;
            var hz = (bounds.Max.Z - bounds.Min.Z) * 0.5;
            // Example: a centre 5 above a floor, incomingSign 1 and half-height 3 give dist 5 and
            // reach 3. Since 5 − 3 = 2 exceeds the 0.2 clear band, the global route is taken.
            var dist = incomingSign * (cx * n.X + cy * n.Y + cz * n.Z);
            var reach = Math.Abs(hx * n.X) + Math.Abs(hy * n.Y) + Math.Abs(hz * n.Z);
            if (dist + reach < _BandFloor(SkinStackBand, _GrazingBandScale(dDotN), n))
            {
                profile?.Counter("envelope.route-discard", 1);
                return new List<SsEnvelopeSource.Ring>(0);
            }

            var clearBand = Math.Max(SkinStackBand, EnvelopeSkinBand);
            // When no face can reach the plane's skin or contact bands, clipping removes nothing,
            // and the projection is a pure affine image of the sun-view union.
            if (dist - reach > clearBand)
            {
                var global = _MapGlobalRings(source, comp, plane, d, dDotN, profile);
                // A null result means the affine map could not be built, and routing falls through
                // to the hybrid.
                if (global != null)
                {
                    profile?.Counter("envelope.route-global", 1);
                    return global;
                }
            }
        }

        var hybrid = _BuildEnvelopeRingsHybrid(source, comp, plane, d, dDotN, incomingSign, profile);
        if (hybrid != null)
        {
            profile?.Counter("envelope.route-hybrid", 1);
            return hybrid;
        }

        profile?.Counter("envelope.route-pair", 1);
        return _BuildEnvelopeRings(source, comp, plane, d, dDotN, incomingSign, selfCastBias, profile);
    }

    /// <summary>
    /// Sun-view union for a whole component. Each lit face is projected orthographically onto the
    /// plane perpendicular to d (coordinates along gx and gy) and unioned precisely. The builder
    /// runs only when the source has nothing cached; it uses d, while the lookup passes only the
    /// component. Cancellation is polled every 64 faces and ends the face loop early.
    /// </summary>
    private static PathsD _GetGlobalRings(SsEnvelopeSource source, int comp, Vector3d d, INodeProfileReporter? profile)
    {
        return source.GetOrBuildGlobalRings(comp, () =>
        {
            var t0 = Stopwatch.GetTimestamp();
            var data = source.GetComponent(comp);
            _GlobalFrame(d, out var gx, out var gy);
            var paths = new PathsD(data.LitFacePolys.Count);
            for (var f = 0; f < data.LitFacePolys.Count; f++)
            {
                if ((f & 63) == 0 && Aperture.NodeGraph.Core.Progress.CancelSignal.Requested)
                {
                    break;
                }

                var poly = data.LitFacePolys[f];
                if (poly.Length < 3)
                {
                    continue;
                }

                var path = new PathD(poly.Length);
                foreach (var p in poly)
                {
                    path.Add(new PointD(p.X * gx.X + p.Y * gx.Y + p.Z * gx.Z, p.X * gy.X + p.Y * gy.Y + p.Z * gy.Z));
                }

                paths.Add(path);
            }

            // An empty input skips the union. Only positively oriented paths with three or more
            // points are returned.
            var union = paths.Count > 0 ? SsClipper2Ops.UnionPrecise(paths) : new PathsD();
            var rings = new PathsD(union.Count);
            foreach (var path in union)
            {
                if (path.Count >= 3 && Clipper.Area(path) > 0)
                {
                    rings.Add(path);
                }
            }

            profile?.Add("envelope.global-build-ms", (Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency);
            return rings;
        });
    }

    /// <summary>
    /// Maps the component's sun-view rings onto this plane and wraps them as rings with UV and
    /// lifted world points. Returns null when the map fails.
    /// </summary>
    private static List<SsEnvelopeSource.Ring>? _MapGlobalRings(
        SsEnvelopeSource source,
        int comp,
        Plane plane,
        Vector3d d,
        double dDotN,
        INodeProfileReporter? profile)
    {
        var mapped = _MapPathsToPlane(_GetGlobalRings(source, comp, d, profile), plane, d, dDotN);
        if (mapped == null)
        {
            return null;
        }

        var rings = new List<SsEnvelopeSource.Ring>(mapped.Count);
        foreach (var path in mapped)
        {
            if (path.Count < 3)
            {
                continue;
            }

            var uv = new List<Point2d>(path.Count + 1);
            var lifted = new Polyline(path.Count + 1);
            foreach (var p in path)
            {
                uv.Add(new Point2d(p.x, p.y));
                lifted.Add(plane.Origin + plane.XAxis * p.x + plane.YAxis * p.y);
            }

            lifted.Add(lifted[0]);
            rings.Add(new SsEnvelopeSource.Ring(uv, lifted));
        }

        return rings;
    }

    /// <summary>
    /// Maps sun-view paths into a receiver plane's UV frame. Projection along d onto the plane is
    /// affine in sun-view coordinates, because points that differ only by a multiple of d land on
    /// the same plane point. The images of the world origin and of the points gx and gy, whose
    /// sun-view coordinates are (0,0), (1,0) and (0,1), fix that map: (x, y) goes to o + x·a + y·b.
    /// Returns null when any of the three lines misses the plane.
    /// </summary>
    internal static PathsD? _MapPathsToPlane(PathsD src, Plane plane, Vector3d d, double dDotN)
    {
        var n = plane.ZAxis;
        _GlobalFrame(d, out var gx, out var gy);
        if (!_LineImage(Point3d.Origin, plane, n, d, dDotN, out var ou, out var ov))
        {
            return null;
        }

        if (!_LineImage(new Point3d(gx.X, gx.Y, gx.Z), plane, n, d, dDotN, out var xu, out var xv))
        {
            return null;
        }

        if (!_LineImage(new Point3d(gy.X, gy.Y, gy.Z), plane, n, d, dDotN, out var yu, out var yv))
        {
            return null;
        }

        var ax = xu - ou;
        var ay = xv - ov;
        var bx = yu - ou;
        var by = yv - ov;
        // A negative determinant means the map mirrors, so each path's vertex order is reversed to
        // keep its signed area positive. Example: a = (1, 0) and b = (0, -1) give determinant -1
        // and a reversal.
        var flip = ax * by - ay * bx < 0;
        var result = new PathsD(src.Count);
        foreach (var path in src)
        {
            var mapped = new PathD(path.Count);
            for (var i = 0; i < path.Count; i++)
            {
                var p = flip ? path[path.Count - 1 - i] : path[i];
                mapped.Add(new PointD(ou + p.x * ax + p.y * bx, ov + p.x * ay + p.y * by));
            }

            result.Add(mapped);
        }

        return result;
    }

    /// <summary>
    /// Casts one point along d onto the plane and returns its frame coordinates. Returns false when
    /// t is not finite, with u and v left at zero.
    /// </summary>
    private static bool _LineImage(Point3d p, Plane plane, Vector3d n, Vector3d d, double dDotN, out double u, out double v)
    {
        u = v = 0d;
        var t = SignedT(p, plane.Origin, n, d, dDotN);
        if (double.IsNaN(t) || double.IsInfinity(t))
        {
            return false;
        }

        var w = new Point3d(p.X + d.X * t, p.Y + d.Y * t, p.Z + d.Z * t) - plane.Origin;
        u = w.X * plane.XAxis.X + w.Y * plane.XAxis.Y + w.Z * plane.XAxis.Z;
        v = w.X * plane.YAxis.X + w.Y * plane.YAxis.Y + w.Z * plane.YAxis.Z;
        return true;
    }

    /// <summary>
    /// Builds an orthonormal pair perpendicular to d. The seed is the world axis along which d has
    /// the smallest absolute component, which keeps the cross product well away from zero. Example:
    /// d = (0, 0, -1) picks X, giving gx = (0, -1, 0) and gy = (-1, 0, 0).
    /// </summary>
    private static void _GlobalFrame(Vector3d d, out Vector3d gx, out Vector3d gy)
    {
        var seed = Math.Abs(d.X) <= Math.Abs(d.Y) && Math.Abs(d.X) <= Math.Abs(d.Z)
            ? new Vector3d(1, 0, 0)
            : Math.Abs(d.Y) <= Math.Abs(d.Z)
                ? new Vector3d(0, 1, 0)
                : new Vector3d(0, 0, 1);
        gx = new Vector3d(d.Y * seed.Z - d.Z * seed.Y, d.Z * seed.X - d.X * seed.Z, d.X * seed.Y - d.Y * seed.X);
        var lx = Math.Sqrt(gx.X * gx.X + gx.Y * gx.Y + gx.Z * gx.Z);
        gx = new Vector3d(gx.X / lx, gx.Y / lx, gx.Z / lx);
        gy = new Vector3d(d.Y * gx.Z - d.Z * gx.Y, d.Z * gx.X - d.X * gx.Z, d.X * gx.Y - d.Y * gx.X);
        var ly = Math.Sqrt(gy.X * gy.X + gy.Y * gy.Y + gy.Z * gy.Z);
        gy = new Vector3d(gy.X / ly, gy.Y / ly, gy.Z / ly);
    }

    /// <summary>
    /// Splits the component into its precomputed chunks and routes each one as the whole-component
    /// router does. Chunks wholly below the discard band are skipped, and chunks wholly beyond the
    /// clear band contribute cached sun-view rings. Straddling chunks contribute their faces to one
    /// exact projection, and both sets are unioned together. Returns null when the component has no
    /// chunks or the affine map fails, so the caller falls back to the per-pair build.
    /// </summary>
    internal static IReadOnlyList<SsEnvelopeSource.Ring>? _BuildEnvelopeRingsHybrid(
        SsEnvelopeSource source,
        int comp,
        Plane plane,
        Vector3d d,
        double dDotN,
        int incomingSign,
        INodeProfileReporter? profile)
    {
        var data = source.GetComponent(comp);
        var chunks = data.Chunks;
        if (chunks == null)
        {
            return null;
        }

        var t0 = Stopwatch.GetTimestamp();
        var n = plane.ZAxis;
        var discardBand = _BandFloor(SkinStackBand, _GrazingBandScale(dDotN), n);
        var clearBand = Math.Max(SkinStackBand, EnvelopeSkinBand);
        // Starting value of a 64-bit hash; each clear chunk index is folded in by xor, then
        // multiply. The hash only feeds the distinct-mask counter.
        var mask = 1469598103934665603UL;
        var clearRings = new PathsD();
        List<int>? exactFaces = null;
        for (var ci = 0; ci < chunks.Count; ci++)
        {
            var chunk = chunks[ci];
            var bb = chunk.Bounds;
            if (!bb.IsValid)
            {
                continue;
            }

            var cx = (bb.Min.X + bb.Max.X) * 0.5 - plane.Origin.X;
            var cy = (bb.Min.Y + bb.Max.Y) * 0.5 - plane.Origin.Y;
            var cz = (bb.Min.Z + bb.Max.Z) * 0.5 - plane.Origin.Z;
            var dist = incomingSign * (cx * n.X + cy * n.Y + cz * n.Z);
            var reach = Math.Abs((bb.Max.X - bb.Min.X) * 0.5 * n.X)
                        + Math.Abs((bb.Max.Y - bb.Min.Y) * 0.5 * n.Y)
                        + Math.Abs((bb.Max.Z - bb.Min.Z) * 0.5 * n.Z);
            // Same support test as the router, applied to each chunk with the grazing-scaled
            // discard band.
            if (dist + reach < discardBand)
            {
                continue;
            }

            if (dist - reach > clearBand)
            {
                // chunkIdx is copied for the cache factory closure. The factory runs only when the
                // source has no rings cached for this chunk.
                var chunkIdx = ci;
                mask = (mask ^ (uint)ci) * 1099511628211UL;
                foreach (var path in source.GetOrBuildChunkRings(comp, chunkIdx, () => _BuildChunkGlobal(data, chunks[chunkIdx], d)))
                {
                    clearRings.Add(path);
                }
            }
            else
            {
                exactFaces ??= new List<int>();
                exactFaces.AddRange(chunk.FaceIdx);
            }
        }

        // TryAdd succeeds the first time a (component, mask) pair is seen for this source, so the
        // counter tracks distinct chunk splits.
        if (_hybridMasksSeen.GetOrCreateValue(source).TryAdd((comp, mask), 1) && profile != null)
        {
            profile.Counter("envelope.hybrid-mask-distinct", 1);
        }

        profile?.Add("envelope.hybrid-clear-rings", clearRings.Count);
        profile?.Add("envelope.hybrid-exact-faces", exactFaces?.Count ?? 0);

        var all = new PathsD(clearRings.Count + (exactFaces?.Count ?? 0));
        if (clearRings.Count > 0)
        {
            var mapped = _MapPathsToPlane(clearRings, plane, d, dDotN);
            if (mapped == null)
            {
                return null;
            }

            foreach (var path in mapped)
            {
                all.Add(path);
            }
        }

        if (exactFaces != null)
        {
            foreach (var path in _ProjectFacesExact(data, exactFaces, plane, n, d, dDotN, incomingSign, profile))
            {
                // Exact paths with negative area are reversed, so exact and mapped paths share one
                // orientation before the union.
                if (path.Count >= 3 && Clipper.Area(path) < 0)
                {
                    path.Reverse();
                }

                all.Add(path);
            }
        }

        var rings = _UnionToRings(all, plane, profile);
        profile?.Add("envelope.hybrid-ms", (Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency);
        return rings;
    }

    /// <summary>
    /// Internal access point to the chunk builder for tests.
    /// </summary>
    internal static PathsD _BuildChunkGlobalForTest(SsEnvelopeSource.ComponentData data, SsEnvelopeSource.EnvelopeChunk chunk, Vector3d d)
    {
        return _BuildChunkGlobal(data, chunk, d);
    }

    /// <summary>
    /// Sun-view union over one chunk's faces, with the same steps as the component-wide builder.
    /// Caching is done by the caller through the source.
    /// </summary>
    private static PathsD _BuildChunkGlobal(SsEnvelopeSource.ComponentData data, SsEnvelopeSource.EnvelopeChunk chunk, Vector3d d)
    {
        _GlobalFrame(d, out var gx, out var gy);
        var paths = new PathsD(chunk.FaceIdx.Length);
        for (var f = 0; f < chunk.FaceIdx.Length; f++)
        {
            if ((f & 63) == 0 && Aperture.NodeGraph.Core.Progress.CancelSignal.Requested)
            {
                break;
            }

            var poly = data.LitFacePolys[chunk.FaceIdx[f]];
            if (poly.Length < 3)
            {
                continue;
            }

            var path = new PathD(poly.Length);
            foreach (var p in poly)
            {
                path.Add(new PointD(p.X * gx.X + p.Y * gx.Y + p.Z * gx.Z, p.X * gy.X + p.Y * gy.Y + p.Z * gy.Z));
            }

            paths.Add(path);
        }

        var union = paths.Count > 0 ? SsClipper2Ops.UnionPrecise(paths) : new PathsD();
        var rings = new PathsD(union.Count);
        foreach (var path in union)
        {
            if (path.Count >= 3 && Clipper.Area(path) > 0)
            {
                rings.Add(path);
            }
        }

        return rings;
    }

    /// <summary>
    /// Tests whether a silhouette loop crosses itself when seen along d. Vertices are projected
    /// onto two directions perpendicular to d, and every pair of non-adjacent edges is tested for a
    /// proper crossing, at a cost quadratic in the vertex count. Fewer than four distinct vertices
    /// cannot cross, so false is returned.
    /// </summary>
    internal static bool _IsViewTangledLoop(Polyline src, Vector3d d)
    {
        var count = src.Count;
        if (count > 2 && src[0] == src[count - 1])
        {
            count--;
        }

        if (count < 4)
        {
            return false;
        }

        // u is the plan part of d turned a quarter turn about Z, so it is horizontal and
        // perpendicular to d. For a vertical sun u is zero, and the fallback uses a vector
        // perpendicular to d in the YZ plane. Neither u nor v is normalised; any invertible linear
        // map keeps crossings, so their scale does not matter.
        var ux = -d.Y;
        var uy = d.X;
        var uz = 0d;
        if (ux * ux + uy * uy < 1e-24)
        {
            ux = 0;
            uy = d.Z;
            uz = -d.Y;
        }

        // Reaching here means d itself is zero, so no projection exists.
        if (ux * ux + uy * uy + uz * uz < 1e-24)
        {
            return false;
        }

        var vx = d.Y * uz - d.Z * uy;
        var vy = d.Z * ux - d.X * uz;
        var vz = d.X * uy - d.Y * ux;
        var us = new double[count];
        var vs = new double[count];
        for (var i = 0; i < count; i++)
        {
            var p = src[i];
            us[i] = p.X * ux + p.Y * uy + p.Z * uz;
            vs[i] = p.X * vx + p.Y * vy + p.Z * vz;
        }

        for (var i = 0; i < count; i++)
        {
            var i2 = i == count - 1 ? 0 : i + 1;
            // j starts at i + 2 to skip the edge sharing vertex i2. The first and last edges share
            // vertex 0 and are skipped as well.
            for (var j = i + 2; j < count; j++)
            {
                if (i == 0 && j == count - 1)
                {
                    continue;
                }

                var j2 = j == count - 1 ? 0 : j + 1;
                if (_SegmentsProperlyCross(us[i], vs[i], us[i2], vs[i2], us[j], vs[j], us[j2], vs[j2]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Strict crossing test by orientation signs: c and d must lie on opposite sides of line ab,
    /// and a and b on opposite sides of line cd. Touching, a shared endpoint or collinear overlap
    /// gives a zero product and counts as no crossing.
    /// </summary>
    private static bool _SegmentsProperlyCross(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        var abx = bx - ax;
        var aby = by - ay;
        var c1 = abx * (cy - ay) - aby * (cx - ax);
        var c2 = abx * (dy - ay) - aby * (dx - ax);
        if (c1 * c2 >= 0)
        {
            return false;
        }

        var cdx = dx - cx;
        var cdy = dy - cy;
        var c3 = cdx * (ay - cy) - cdy * (ax - cx);
        var c4 = cdx * (by - cy) - cdy * (bx - cx);
        return c3 * c4 < 0;
    }

    /// <summary>
    /// Computes per-plane data once for Project. A plane whose normal is within parallelEps of
    /// perpendicular to the sun is not viable. For every other plane it stores d·n, the incoming
    /// sign, the plan anchor and a world box built from the corners of the plane's 2D region box,
    /// then applies the viewport and extent filters. The ledger, when given, records each plane's
    /// verdict at each stage.
    /// </summary>
    private static (BoundingBox[] worldBboxes, double[] dDotN, int[] incoming, Point3d[] xyAnchor, bool[] viable, double minZ, double maxZ, bool cullAvailable) _PrecomputePlanes(
        IReadOnlyList<SsReceiverPlaneV2> planes,
        Vector3d d,
        double parallelEps,
        SsViewportFootprint? viewport,
        SsInteractionExtent? extent,
        INodeProfileReporter profile,
        string profileTag,
        SsFilterLedger? ledger = null)
    {
        var worldBboxes = new BoundingBox[planes.Count];
        var dDotN = new double[planes.Count];
        var incoming = new int[planes.Count];
        var xyAnchor = new Point3d[planes.Count];
        var viable = new bool[planes.Count];
        var minZ = double.MaxValue;
        var maxZ = double.MinValue;
        var timer = ProfileTimer.Start(profile, profileTag + ".plane-precompute-ms");
        for (var pi = 0; pi < planes.Count; pi++)
        {
            var frame = planes[pi].Frame;
            var zn = frame.ZAxis;
            var dot = d.X * zn.X + d.Y * zn.Y + d.Z * zn.Z;
            // Example: with parallelEps 0.01, a plane with d·n = 0.005 is dropped.
            if (Math.Abs(dot) < parallelEps)
            {
                viable[pi] = false;
                ledger?.Record(SsFilterLedger.Stage.SunParallel, pi, SsFilterLedger.Verdict.Dropped);
                continue;
            }

            ledger?.Record(SsFilterLedger.Stage.SunParallel, pi, SsFilterLedger.Verdict.Kept);
            dDotN[pi] = dot;
            // Incoming is 1 when the sun travels against the normal, so the normal side faces the
            // sun. ClipToHalfSpace multiplies distances by it, making the sunward side positive.
            // Example: a downward sun on a floor with an upward normal gives d·n = -1 and incoming
            // 1.
            incoming[pi] = dot < 0 ? 1 : -1;
            xyAnchor[pi] = new Point3d(frame.Origin.X, frame.Origin.Y, 0);
            var region = planes[pi].Region2DBbox;
            if (region.HasValue && region.Value.IsValid)
            {
                var world = BoundingBox.Empty;
                var rb = region.Value;
                // The two low bits of corner choose min or max of u and v, covering all four
                // corners of the UV box. Their world union bounds the plane region.
                for (var corner = 0; corner < 4; corner++)
                {
                    var u = (corner & 1) == 0 ? rb.Min.X : rb.Max.X;
                    var v = (corner & 2) == 0 ? rb.Min.Y : rb.Max.Y;
                    world.Union(frame.Origin + frame.XAxis * u + frame.YAxis * v);
                }

                worldBboxes[pi] = world;
                if (world.Min.Z < minZ)
                {
                    minZ = world.Min.Z;
                }

                if (world.Max.Z > maxZ)
                {
                    maxZ = world.Max.Z;
                }
            }
            else
            {
                // A plane without a valid region box gets an unset box, so the box cull and
                // viewport test skip it later.
                worldBboxes[pi] = BoundingBox.Unset;
            }

            viable[pi] = true;
        }

        timer.Dispose();
        // minZ and maxZ come from every non-parallel plane with a region box, including planes the
        // viewport or extent filters drop below. With no such box, swept culling is unavailable.
        var cullAvailable = minZ < double.MaxValue;

        if (viewport.HasValue)
        {
            var vp = viewport.Value;
            var dropped = 0;
            for (var pi = 0; pi < planes.Count; pi++)
            {
                if (!viable[pi])
                {
                    continue;
                }

                var bb = worldBboxes[pi];
                if (bb.IsValid && !vp.OverlapsXY(bb))
                {
                    viable[pi] = false;
                    dropped++;
                    ledger?.Record(SsFilterLedger.Stage.Viewport, pi, SsFilterLedger.Verdict.Dropped);
                }
                else
                {
                    ledger?.Record(SsFilterLedger.Stage.Viewport, pi, SsFilterLedger.Verdict.Kept);
                }
            }

            profile.Counter(profileTag + ".viewport-planes-dropped", dropped);
        }

        // Extent filter: planes outside the extent are dropped, and so are planes whose
        // sun-visible region list exists but is empty. A null list keeps the plane.
        if (extent != null)
        {
            var extentDropped = 0;
            var noSunDropped = 0;
            for (var pi = 0; pi < planes.Count; pi++)
            {
                if (!viable[pi])
                {
                    continue;
                }

                if (!extent.IsPlaneActive(pi))
                {
                    viable[pi] = false;
                    extentDropped++;
                }
                else
                {
                    var sunVisible = planes[pi].Region2DSunVisible;
                    if (sunVisible != null && sunVisible.Count == 0)
                    {
                        viable[pi] = false;
                        noSunDropped++;
                    }
                }
            }

            profile.Counter(profileTag + ".extent-planes-dropped", extentDropped);
            profile.Counter(profileTag + ".no-sun-visible-planes-dropped", noSunDropped);
        }

        // Each plane's final viable flag goes to the ledger after all filters have run.
        var viableCount = 0;
        for (var pi = 0; pi < planes.Count; pi++)
        {
            if (viable[pi])
            {
                viableCount++;
            }

            ledger?.Record(SsFilterLedger.Stage.Viable, pi, viable[pi] ? SsFilterLedger.Verdict.Kept : SsFilterLedger.Verdict.Dropped);
        }

        profile.Counter(profileTag + ".planes-viable", viableCount);
        return (worldBboxes, dDotN, incoming, xyAnchor, viable, minZ, maxZ, cullAvailable);
    }

    /// <summary>
    /// Projects one silhouette onto every viable plane that survives the culls, collecting results
    /// in a local list. Culls run cheapest first: a viewport test on the whole swept box, then, per
    /// plane, the padded box test, the interaction extent and the self-cast gates. Local tallies
    /// are added to the shared counters once at the end to keep interlocked traffic low. Returns
    /// null when the loop has fewer than two points or its swept box misses the viewport.
    /// </summary>
    private static List<Projection2D>? _ProjectOneSilhouette(
        int si,
        IReadOnlyList<Polyline> silhouettes,
        IReadOnlyList<SsReceiverPlaneV2> planes,
        Vector3d d,
        bool[] planeViable,
        BoundingBox[] planeWorldBboxes,
        double[] planeDDotN,
        int[] planeIncoming,
        Point3d[] planeXyAnchor,
        BoundingBox[] silXyBoxes,
        bool cullAvailable,
        double globalMinZ,
        double globalMaxZ,
        SsViewportFootprint? viewport,
        SsInteractionExtent? extent,
        double selfCastBias,
        IReadOnlyList<int>? silhouetteComponentIds,
        IReadOnlyList<HashSet<int>>? planeComponentIds,
        IReadOnlyList<Dictionary<int, BoundingBox>>? planeComponentBoxes,
        IReadOnlyList<double>? componentBaseZ,
        IReadOnlyList<HashSet<int>>? silhouetteSourceFaces,
        IReadOnlyList<HashSet<int>>? planeCoplanarFaces,
        SsEnvelopeSource? envelopeSource,
        HashSet<int>? tracePlanes,
        ConcurrentQueue<ShadowTracePair>? traceSink,
        int traceLayerIndex,
        ConcurrentQueue<Polyline>? traceProjectionSink,
        INodeProfileReporter profile,
        string profileTag,
        string sampleName,
        bool capturingSurvivors,
        long[] counters)
    {
        // Signed shoelace area of an open or closed UV list; used only in trace output.
        static double _ShoelaceUv(IReadOnlyList<Point2d> uv)
        {
            var area = 0d;
            for (var i = 0; i < uv.Count; i++)
            {
                var p = uv[i];
                var q = uv[(i + 1) % uv.Count];
                area += p.X * q.Y - q.X * p.Y;
            }

            return area * 0.5;
        }

        var src = silhouettes[si];
        if (src.Count < 2)
        {
            return null;
        }

        var silMaxZ = src.BoundingBox.Max.Z;
        var silMinZ = src.BoundingBox.Min.Z;
        var tracing = tracePlanes != null;
        // -1 marks a silhouette with no component id, which disables the envelope routes and the
        // component self-cast gate.
        var silComp = silhouetteComponentIds != null && si < silhouetteComponentIds.Count ? silhouetteComponentIds[si] : -1;

        void RecordTrace(int planeIdx, string decision)
        {
            _RecordTracePair(traceSink, tracePlanes, traceLayerIndex, si, silComp, src.BoundingBox, silMaxZ, silMinZ,
                planes, planeWorldBboxes, planeComponentIds, planeComponentBoxes, planeIdx, decision);
        }

        // A survivor list is kept only while the profiler samples this tag.
        var survivors = capturingSurvivors && profile.IsSamplingEnabled(sampleName) ? new List<int>(64) : null;
        var local = new List<Projection2D>(8);
        long culled = 0;
        long considered = 0;
        long selfCastSkipped = 0;
        long extentCulled = 0;

        // Self-crossing in sun view is tested once per silhouette, and only when an envelope
        // source and a component id exist. A tangled loop sends every surviving plane to the
        // envelope.
        var loopTangled = envelopeSource != null && silComp >= 0 && _IsViewTangledLoop(src, d);
        if (loopTangled)
        {
            profile.Counter("envelope.loops-flagged", 1);
        }

        BoundingBox? swept = null;
        bool? sweptZone = null;
        if (cullAvailable)
        {
            (swept, sweptZone) = _ComputeSweptBbox(src, d, planes, planeWorldBboxes, globalMinZ, globalMaxZ, extent);
        }

        // A silhouette whose swept box misses the viewport is dropped for all planes and counted
        // once.
        if (viewport.HasValue && swept.HasValue && !viewport.Value.OverlapsXY(swept.Value))
        {
            Interlocked.Increment(ref counters[3]);
            return null;
        }

        for (var pi = 0; pi < planes.Count; pi++)
        {
            // Cancellation is polled every 32 planes.
            if ((pi & 31) == 0 && Aperture.NodeGraph.Core.Progress.CancelSignal.Requested)
            {
                break;
            }

            if (!planeViable[pi])
            {
                continue;
            }

            considered++;
            if (swept.HasValue && planeWorldBboxes[pi].IsValid)
            {
                var sb = swept.Value;
                var pb = planeWorldBboxes[pi];
                // The pair goes on only if the swept box overlaps the plane box, within CullPad,
                // on all three axes.
                if (sb.Max.X < pb.Min.X - CullPad || sb.Min.X > pb.Max.X + CullPad ||
                    sb.Max.Y < pb.Min.Y - CullPad || sb.Min.Y > pb.Max.Y + CullPad ||
                    sb.Max.Z < pb.Min.Z - CullPad || sb.Min.Z > pb.Max.Z + CullPad)
                {
                    culled++;
                    if (tracing && tracePlanes!.Contains(pi))
                    {
                        RecordTrace(pi, _DescribeBboxCull(sb, pb, globalMinZ));
                    }

                    continue;
                }
            }

            // The extent test runs only when a swept box exists.
            if (extent != null && swept.HasValue && !extent.OverlapsWorld(pi, swept.Value, sweptZone))
            {
                extentCulled++;
                // RecordTrace is called here without a tracing check; _RecordTracePair returns
                // early when the plane is not traced.
                RecordTrace(pi, "culled-extent swept bbox misses plane interaction extent");
                continue;
            }

            var selfCast = _SelfCastDecision(pi, si, src, silMaxZ, planes, planeWorldBboxes, silXyBoxes, planeXyAnchor,
                silhouetteComponentIds, planeComponentIds, planeComponentBoxes);
            if (selfCast != null)
            {
                selfCastSkipped++;
                RecordTrace(pi, selfCast);
                continue;
            }

            survivors?.Add(pi);
            // before marks where this plane's outputs start, so the trace can count their arcs and
            // sum their UV area.
            var before = local.Count;
            var viaEnvelope = _ProjectSilhouetteOntoPlane(pi, si, src, planes, planeWorldBboxes, planeDDotN, planeIncoming, d,
                silMaxZ, selfCastBias, silhouetteSourceFaces, loopTangled, envelopeSource, silComp, tracing, tracePlanes,
                traceProjectionSink, profile, profileTag, local);
            if (tracing)
            {
                var uvArea = 0d;
                for (var k = before; k < local.Count; k++)
                {
                    uvArea += Math.Abs(_ShoelaceUv(local[k].UV));
                }

                RecordTrace(pi, (viaEnvelope ? "projected-envelope" : "projected") + $" arcs={local.Count - before} uvArea={uvArea:F2}");
            }
            else
            {
                RecordTrace(pi, viaEnvelope ? "projected-envelope" : "projected");
            }
        }

        // Local tallies are pushed only when non-zero.
        if (considered != 0)
        {
            Interlocked.Add(ref counters[0], considered);
        }

        if (culled != 0)
        {
            Interlocked.Add(ref counters[1], culled);
        }

        if (selfCastSkipped != 0)
        {
            Interlocked.Add(ref counters[2], selfCastSkipped);
        }

        if (extentCulled != 0)
        {
            Interlocked.Add(ref counters[4], extentCulled);
        }

        if (survivors != null && survivors.Count > 0)
        {
            _EmitSurvivorSample(profile, sampleName, si, src, survivors, planeWorldBboxes, planes, swept);
        }

        return local;
    }

    /// <summary>
    /// Bounds the region a silhouette's shadow can reach. reach is the distance along d needed to
    /// bring the silhouette's top down to the lowest plane box (sun heading down) or its base up to
    /// the highest one (sun heading up), and the silhouette box is unioned with itself moved by
    /// d·reach. Example: top Z 30, lowest plane Z 0 and d.Z = -0.5 give rise 30 and reach 60. A
    /// near-horizontal sun uses four times the first plane box's diagonal, or 1e6 when that box is
    /// invalid.
    /// </summary>
    private static (BoundingBox?, bool?) _ComputeSweptBbox(
        Polyline src,
        Vector3d d,
        IReadOnlyList<SsReceiverPlaneV2> planes,
        BoundingBox[] planeWorldBboxes,
        double globalMinZ,
        double globalMaxZ,
        SsInteractionExtent? extent)
    {
        var bb = src.BoundingBox;
        double reach;
        if (d.Z < -1e-6)
        {
            var rise = bb.Max.Z - globalMinZ;
            // A silhouette already below every plane box gets zero reach, so the swept box is its
            // own box.
            reach = rise <= 0 ? 0 : rise / Math.Abs(d.Z);
        }
        else if (d.Z > 1e-6)
        {
            var rise = globalMaxZ - bb.Min.Z;
            reach = rise <= 0 ? 0 : rise / Math.Abs(d.Z);
        }
        else
        {
            reach = planes.Count > 0 && planeWorldBboxes[0].IsValid ? planeWorldBboxes[0].Diagonal.Length * 4 : 1e6;
        }

        var sweep = d * reach;
        var swept = bb;
        swept.Union(new BoundingBox(bb.Min + sweep, bb.Max + sweep));
        bool? zone = null;
        if (extent != null)
        {
            // The zone flag comes from the plan footprint of the original box and the sweep
            // vector, not from the axis-aligned swept box.
            zone = extent.ZoneOverlaps(SsInteractionExtent.SweptPlanFootprintFromSweep(in bb, sweep));
        }

        return (swept, zone);
    }

    /// <summary>
    /// Builds the trace reason for a box cull. The axis label names the first of X, Y and Z on
    /// which the unpadded boxes are apart; the padded test guarantees one exists. gap is the
    /// largest per-axis separation. Example: swept max X 10 and plane min X 12.5 give label X and
    /// gap 2.5, unless another axis is further apart.
    /// </summary>
    private static string _DescribeBboxCull(BoundingBox sb, BoundingBox pb, double globalMinZ)
    {
        string axis;
        if (sb.Max.X < pb.Min.X)
        {
            axis = "X:swept-max<plane-min";
        }
        else if (sb.Min.X > pb.Max.X)
        {
            axis = "X:swept-min>plane-max";
        }
        else if (sb.Max.Y < pb.Min.Y)
        {
            axis = "Y:swept-max<plane-min";
        }
        else if (sb.Min.Y > pb.Max.Y)
        {
            axis = "Y:swept-min>plane-max";
        }
        else
        {
            axis = sb.Max.Z < pb.Min.Z ? "Z:swept-max<plane-min" : "Z:swept-min>plane-max";
        }

        var gapX = Math.Max(pb.Min.X - sb.Max.X, sb.Min.X - pb.Max.X);
        var gapY = Math.Max(pb.Min.Y - sb.Max.Y, sb.Min.Y - pb.Max.Y);
        var gapZ = Math.Max(pb.Min.Z - sb.Max.Z, sb.Min.Z - pb.Max.Z);
        var gap = Math.Max(gapX, Math.Max(gapY, gapZ));
        return $"culled-bbox {axis} gap={gap:F3} " +
               $"swept=[{sb.Min.X:F3},{sb.Min.Y:F3},{sb.Min.Z:F3}..{sb.Max.X:F3},{sb.Max.Y:F3},{sb.Max.Z:F3}] " +
               $"plane=[{pb.Min.X:F3},{pb.Min.Y:F3},{pb.Min.Z:F3}..{pb.Max.X:F3},{pb.Max.Y:F3},{pb.Max.Z:F3}] " +
               $"sweepMinZ={globalMinZ:F3}";
    }

    /// <summary>
    /// Promotes vertices that fall just under the cut, with offset distance below zero but no lower
    /// than about -0.14, when the neighbour on either side is inside. Their distance becomes a tiny
    /// positive value, so the clip keeps them as original vertices instead of cutting their edges.
    /// Indices are gathered before any write, so a promoted vertex cannot promote its own neighbour
    /// in the same pass. Returns how many were promoted.
    /// </summary>
    private static int _RescueContactVerts(double[] dist, int count)
    {
        List<int>? rescued = null;
        for (var i = 0; i < count; i++)
        {
            if (dist[i] >= 0 || dist[i] < -0.13999999999999999)
            {
                continue;
            }

            var prev = i == 0 ? count - 1 : i - 1;
            var next = i == count - 1 ? 0 : i + 1;
            if (dist[prev] >= 0 || dist[next] >= 0)
            {
                rescued ??= new List<int>();
                rescued.Add(i);
            }
        }

        if (rescued == null)
        {
            return 0;
        }

        foreach (var i in rescued)
        {
            dist[i] = 1e-9;
        }

        return rescued.Count;
    }

    /// <summary>
    /// Builds shadow patches for silhouette edges lying flush against a steep plane, which the clip
    /// alone would lose. Each edge is dropped onto the plane and swept along horizStep, the part of
    /// the sun direction within the plane, by a length matched to the edge's height over the plane.
    /// Each patch is added as a Projection2D for this plane and silhouette.
    /// </summary>
    private static void _SweepFlushEdges(
        List<(Point3d, Point3d)> edges,
        Plane plane,
        Vector3d d,
        int incomingSign,
        int planeIdx,
        int silIdx,
        double sweepLen,
        List<Projection2D> sink)
    {
        var zn = plane.ZAxis;
        var dDotN = d.X * zn.X + d.Y * zn.Y + d.Z * zn.Z;
        var horizStep = d - zn * dDotN;
        var horizLen = horizStep.Length;
        // A sun along the plane normal has no in-plane component, so no patches are made.
        if (!horizStep.Unitize())
        {
            return;
        }

        var through = new Vector3d(0, 0, -sweepLen);
        foreach (var (a0, b0) in edges)
        {
            var sa = (a0.X - plane.Origin.X) * zn.X + (a0.Y - plane.Origin.Y) * zn.Y + (a0.Z - plane.Origin.Z) * zn.Z;
            var sb = (b0.X - plane.Origin.X) * zn.X + (b0.Y - plane.Origin.Y) * zn.Y + (b0.Z - plane.Origin.Z) * zn.Z;
            // signedLow is the larger endpoint distance times incomingSign. It sets how far the
            // patch runs and which shape it takes.
            var signedLow = Math.Max(sa, sb) * incomingSign;
            // Length is height times horizLen / |d·n| (the in-plane run per unit of height), with
            // height at least FlushSlack, plus CullPad, capped at sweepLen. Example: height 0.02
            // is raised to 0.05; horizLen 0.6 and |d·n| 0.8 give 0.0375 + 0.1 = 0.1375.
            var len = Math.Abs(dDotN) < 1e-6
                ? sweepLen
                : Math.Min(sweepLen, Math.Max(Math.Abs(signedLow), FlushSlack) * horizLen / Math.Abs(dDotN) + CullPad);
            var a = a0 - zn * sa;
            var b = b0 - zn * sb;

            Polyline quad;
            // An edge within FlushSlack of the plane gets a five-point patch whose last two points
            // drop sweepLen in world Z; a higher edge gets a plain parallelogram. The polylines
            // and UV lists are left open.
            if (signedLow <= FlushSlack)
            {
                quad = new Polyline(5);
                quad.Add(a);
                quad.Add(b);
                quad.Add(b + horizStep * len);
                quad.Add(b + horizStep * len + through);
                quad.Add(a + through);
            }
            else
            {
                quad = new Polyline(4);
                quad.Add(a);
                quad.Add(b);
                quad.Add(b + horizStep * len);
                quad.Add(a + horizStep * len);
            }

            var quadUv = new List<Point2d>(quad.Count);
            foreach (var p in quad)
            {
                var w = p - plane.Origin;
                quadUv.Add(new Point2d(
                    w.X * plane.XAxis.X + w.Y * plane.XAxis.Y + w.Z * plane.XAxis.Z,
                    w.X * plane.YAxis.X + w.Y * plane.YAxis.Y + w.Z * plane.YAxis.Z));
            }

            sink.Add(new Projection2D(planeIdx, silIdx, quadUv, quad));
        }
    }

    /// <summary>
    /// Appends one trace line to a file in the temp folder under the lock. Any exception is
    /// swallowed, so tracing never interrupts projection.
    /// </summary>
    private static void _NoteProj(int pi, int si, string msg)
    {
        lock (_projNoteLock)
        {
            try
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "shadow-proj-trace.txt"),
                    $"plane {pi} sil {si}: {msg}\n");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// True when at least half of the silhouette's plan area overlaps the plane box. An invalid
    /// plane box counts as containing the silhouette, and no overlap on either axis gives false. A
    /// silhouette with near-zero plan area is tested by its centre instead. Example: a 10 × 10
    /// silhouette overlapping 8 × 7 gives 56 / 100, so true.
    /// </summary>
    internal static bool _SilMostlyWithinPlaneXY(BoundingBox silBb, BoundingBox planeBb)
    {
        if (!planeBb.IsValid)
        {
            return true;
        }

        var overlapX = Math.Min(silBb.Max.X, planeBb.Max.X) - Math.Max(silBb.Min.X, planeBb.Min.X);
        var overlapY = Math.Min(silBb.Max.Y, planeBb.Max.Y) - Math.Max(silBb.Min.Y, planeBb.Min.Y);
        if (overlapX <= 0 || overlapY <= 0)
        {
            return false;
        }

        var silArea = (silBb.Max.X - silBb.Min.X) * (silBb.Max.Y - silBb.Min.Y);
        if (silArea <= 1e-9)
        {
            var cx = (silBb.Min.X + silBb.Max.X) * 0.5;
            var cy = (silBb.Min.Y + silBb.Max.Y) * 0.5;
            return cx >= planeBb.Min.X && cx <= planeBb.Max.X && cy >= planeBb.Min.Y && cy <= planeBb.Max.Y;
        }

        return overlapX * overlapY / silArea >= 0.5;
    }

    /// <summary>
    /// Removes edges whose two endpoints both lie within SkinStackBand of the silhouette's lowest
    /// Z, so edges along the silhouette's base are not swept. Example: base Z 3 drops edges at or
    /// below Z 3.12.
    /// </summary>
    internal static void _RemoveFootingEdges(List<(Point3d, Point3d)> flushEdges, double silMinZ)
    {
        var footZ = silMinZ + SkinStackBand;
        flushEdges.RemoveAll(e => e.Item1.Z <= footZ && e.Item2.Z <= footZ);
    }

    /// <summary>
    /// Adds one diagnostic record for a traced plane; does nothing when tracing is off or the plane
    /// is not listed. For projected pairs it also recomputes the self-cast gates, so the record
    /// shows which of them held.
    /// </summary>
    internal static void _RecordTracePair(
        ConcurrentQueue<ShadowTracePair>? traceSink,
        HashSet<int>? tracePlanes,
        int traceLayerIndex,
        int si,
        int silComp,
        BoundingBox silBb,
        double silMaxZ,
        double silMinZ,
        IReadOnlyList<SsReceiverPlaneV2> planes,
        BoundingBox[] planeWorldBboxes,
        IReadOnlyList<HashSet<int>>? planeComponentIds,
        IReadOnlyList<Dictionary<int, BoundingBox>>? planeComponentBoxes,
        int planeIdx,
        string decision)
    {
        if (tracePlanes == null || !tracePlanes.Contains(planeIdx) || traceSink == null)
        {
            return;
        }

        decision += $" silXY=[{silBb.Min.X:F2},{silBb.Min.Y:F2}..{silBb.Max.X:F2},{silBb.Max.Y:F2}]";
        var planeZ = planes[planeIdx].Frame.Origin.Z;
        var roofGate = planeZ >= silMaxZ - RoofSelfCastBand;
        var planeComps = planeComponentIds != null && planeIdx < planeComponentIds.Count ? planeComponentIds[planeIdx] : null;
        var sameComp = planeComps != null && silComp >= 0 && planeComps.Contains(silComp);
        if (decision.StartsWith("projected"))
        {
            // The near-horizontal test uses the same cosine threshold as the self-cast gates.
            var horizontal = Math.Abs(planes[planeIdx].Frame.ZAxis.Z) >= 0.9659258262890683;
            var contained = planeIdx < planeWorldBboxes.Length &&
                            _SilMostlyWithinPlaneXY(silBb, _OwnPatchBox(planeIdx, silComp, planeComponentBoxes, planeWorldBboxes));
            decision += $" gate[roof={(roofGate ? 1 : 0)} comp={(sameComp ? 1 : 0)} horiz={(horizontal ? 1 : 0)} contain={(contained ? 1 : 0)}]";
            if (planeComps == null)
            {
                decision += " planeComps=null";
            }

            if (silComp < 0)
            {
                decision += " silComp=-1";
            }
        }

        traceSink.Enqueue(new ShadowTracePair(traceLayerIndex, planeIdx, si, silComp, silMaxZ, silMinZ, planeZ, roofGate, sameComp, decision));
    }

    /// <summary>
    /// Clips one silhouette against one plane and appends the projections. The envelope is used
    /// instead when the loop is tangled or the clip reports a mixed arc, and true is then returned.
    /// Otherwise the clipped arcs and any flush-edge patches are projected along d, and false is
    /// returned.
    /// </summary>
    private static bool _ProjectSilhouetteOntoPlane(
        int pi,
        int si,
        Polyline src,
        IReadOnlyList<SsReceiverPlaneV2> planes,
        BoundingBox[] planeWorldBboxes,
        double[] planeDDotN,
        int[] planeIncoming,
        Vector3d d,
        double silMaxZ,
        double selfCastBias,
        IReadOnlyList<HashSet<int>>? silhouetteSourceFaces,
        bool loopTangled,
        SsEnvelopeSource? envelopeSource,
        int silComp,
        bool tracing,
        HashSet<int>? tracePlanes,
        ConcurrentQueue<Polyline>? traceProjectionSink,
        INodeProfileReporter profile,
        string profileTag,
        List<Projection2D> localResult)
    {
        var frame = planes[pi].Frame;
        var n = frame.ZAxis;
        var dDotN = planeDDotN[pi];
        var incomingSign = planeIncoming[pi];
        var canEnvelope = envelopeSource != null && silComp >= 0;
        if (loopTangled && canEnvelope)
        {
            return _EmitEnvelope(envelopeSource!, silComp, pi, si, frame, d, dDotN, incomingSign, selfCastBias, tracing,
                tracePlanes, traceProjectionSink, profile, localResult);
        }

        // roofGate holds when the plane origin is at or above the silhouette's top minus
        // RoofSelfCastBand. steep holds when the normal tilts past the near-horizontal threshold.
        var roofGate = frame.Origin.Z >= silMaxZ - RoofSelfCastBand;
        var steep = Math.Abs(n.Z) < 0.9659258262890683;
        var useSkinBand = steep || !roofGate;
        var clipOnPlane = roofGate || useSkinBand;
        // The skin-band bias applies on steep planes and on planes below roof level; otherwise the
        // smaller selfCastBias is used.
        var bias = useSkinBand ? SkinStackBand : selfCastBias;

        Action<string>? traceNote = null;
        if (tracing && tracePlanes!.Contains(pi))
        {
            traceNote = s => _NoteProj(pi, si, s);
        }

        // Flush edges are collected only on steep planes, only when the silhouette's source faces
        // are known, and only when none of them is one of this plane's faces.
        var wantFlush = steep && silhouetteSourceFaces != null && si < silhouetteSourceFaces.Count && silhouetteSourceFaces[si].Count > 0;
        if (wantFlush)
        {
            foreach (var face in planes[pi].FaceIndices)
            {
                if (silhouetteSourceFaces![si].Contains(face))
                {
                    wantFlush = false;
                    break;
                }
            }
        }

        var flushEdges = wantFlush ? new List<(Point3d, Point3d)>(2) : null;
        var arcs = ClipToHalfSpace(src, frame.Origin, n, incomingSign, bias, out var mixedArc, !clipOnPlane, profile, profileTag,
            useSkinBand ? SkinStackBand : 0d, traceNote, flushEdges);
        // A mixed arc discards the clipped arcs and any flush edges and hands the pair to the
        // envelope.
        if (mixedArc && canEnvelope)
        {
            if (tracing && tracePlanes!.Contains(pi))
            {
                _NoteProj(pi, si, $"mixed-arc → envelope (arcs={arcs.Count} discarded)");
            }

            return _EmitEnvelope(envelopeSource!, silComp, pi, si, frame, d, dDotN, incomingSign, selfCastBias, tracing,
                tracePlanes, traceProjectionSink, profile, localResult);
        }

        if (flushEdges != null && flushEdges.Count > 0)
        {
            // Base edges are removed first. The count is tested again below because removal may
            // empty the list.
            _RemoveFootingEdges(flushEdges, src.BoundingBox.Min.Z);
        }

        if (flushEdges != null && flushEdges.Count > 0)
        {
            // Sweep cap: twice the plane box diagonal plus 20, or 500 without a box.
            var sweepLen = planeWorldBboxes[pi].IsValid ? planeWorldBboxes[pi].Diagonal.Length * 2 + 20 : 500;
            _SweepFlushEdges(flushEdges, frame, d, incomingSign, pi, si, sweepLen, localResult);
            if (tracing && tracePlanes!.Contains(pi))
            {
                var sb = new System.Text.StringBuilder($"flush-sweep edges={flushEdges.Count} len={sweepLen:F0}");
                foreach (var (ea, eb) in flushEdges)
                {
                    sb.Append($" [({ea.X:F2},{ea.Y:F2},{ea.Z:F2})->({eb.X:F2},{eb.Y:F2},{eb.Z:F2})]");
                }

                _NoteProj(pi, si, sb.ToString());
            }
        }

        if (arcs.Count == 0)
        {
            if (tracing && tracePlanes!.Contains(pi))
            {
                var sb = new System.Text.StringBuilder();
                sb.Append($"clip 0 arcs (n={src.Count} bias={bias:F2} sign={incomingSign}) verts:");
                for (var i = 0; i < src.Count && i < 12; i++)
                {
                    var p = src[i];
                    var dist = ((p.X - frame.Origin.X) * n.X + (p.Y - frame.Origin.Y) * n.Y + (p.Z - frame.Origin.Z) * n.Z) * incomingSign;
                    sb.Append($" ({p.X:F1},{p.Y:F1},{p.Z:F1}|d={dist:F2})");
                }

                _NoteProj(pi, si, sb.ToString());
            }

            return false;
        }

        // Arcs from ClipToHalfSpace are closed, so uv and lifted also repeat their first point.
        foreach (var arc in arcs)
        {
            if (arc.Count < 3)
            {
                continue;
            }

            var uv = new List<Point2d>(arc.Count);
            var lifted = new Polyline(arc.Count);
            var ok = true;
            foreach (var p in arc)
            {
                // Each arc point is cast along d onto the plane; lifted keeps the world hit and uv
                // its frame coordinates. A non-finite t drops the whole arc.
                var t = SignedT(p, frame.Origin, n, d, dDotN);
                if (double.IsNaN(t) || double.IsInfinity(t))
                {
                    ok = false;
                    break;
                }

                var hit = new Point3d(p.X + d.X * t, p.Y + d.Y * t, p.Z + d.Z * t);
                lifted.Add(hit);
                var w = hit - frame.Origin;
                var u = w.X * frame.XAxis.X + w.Y * frame.XAxis.Y + w.Z * frame.XAxis.Z;
                var v = w.X * frame.YAxis.X + w.Y * frame.YAxis.Y + w.Z * frame.YAxis.Z;
                uv.Add(new Point2d(u, v));
            }

            if (!ok || uv.Count < 3)
            {
                continue;
            }

            localResult.Add(new Projection2D(pi, si, uv, lifted));
            if (tracing && tracePlanes!.Contains(pi))
            {
                traceProjectionSink?.Enqueue(lifted);
                var uMin = double.MaxValue;
                var vMin = double.MaxValue;
                var uMax = double.MinValue;
                var vMax = double.MinValue;
                foreach (var p in uv)
                {
                    if (p.X < uMin) uMin = p.X;
                    if (p.X > uMax) uMax = p.X;
                    if (p.Y < vMin) vMin = p.Y;
                    if (p.Y > vMax) vMax = p.Y;
                }

                var sb = new System.Text.StringBuilder($"arc u=[{uMin:F1},{uMax:F1}] v=[{vMin:F1},{vMax:F1}] n={uv.Count}");
                if (uv.Count <= 20)
                {
                    sb.Append(" pts:");
                    foreach (var p in uv)
                    {
                        sb.Append($" ({p.X:F2},{p.Y:F2})");
                    }

                    sb.Append(" w:");
                    foreach (var p in lifted)
                    {
                        sb.Append($" ({p.X:F2},{p.Y:F2},{p.Z:F2})");
                    }
                }

                _NoteProj(pi, si, sb.ToString());
            }
        }

        // The plain clip path reports false even when it added arcs.
        return false;
    }

    /// <summary>
    /// Returns a reason string when the pair is treated as self-cast at roof level and must be
    /// skipped, or null to project. The first gate fires when the plane origin's plan point lies
    /// inside the shrunken silhouette box and the plane is near horizontal at roof level. The
    /// second gate needs component data: the plane must carry the silhouette's component, be near
    /// horizontal at roof level, and hold at least half of the silhouette's plan box within that
    /// component's patch.
    /// </summary>
    private static string? _SelfCastDecision(
        int pi,
        int si,
        Polyline src,
        double silMaxZ,
        IReadOnlyList<SsReceiverPlaneV2> planes,
        BoundingBox[] planeWorldBboxes,
        BoundingBox[] silXyBoxes,
        Point3d[] planeXyAnchor,
        IReadOnlyList<int>? silhouetteComponentIds,
        IReadOnlyList<HashSet<int>>? planeComponentIds,
        IReadOnlyList<Dictionary<int, BoundingBox>>? planeComponentBoxes)
    {
        if (silXyBoxes[si].Contains(planeXyAnchor[pi]) &&
            Math.Abs(planes[pi].Frame.ZAxis.Z) >= 0.9659258262890683 &&
            planes[pi].Frame.Origin.Z >= silMaxZ - RoofSelfCastBand)
        {
            return "skipped-self-cast-xybox";
        }

        if (silhouetteComponentIds != null && planeComponentIds != null && si < silhouetteComponentIds.Count && pi < planeComponentIds.Count)
        {
            var comps = planeComponentIds[pi];
            if (comps != null && silhouetteComponentIds[si] >= 0 &&
                Math.Abs(planes[pi].Frame.ZAxis.Z) >= 0.9659258262890683 &&
                planes[pi].Frame.Origin.Z >= silMaxZ - RoofSelfCastBand &&
                comps.Contains(silhouetteComponentIds[si]) &&
                _SilMostlyWithinPlaneXY(src.BoundingBox, _OwnPatchBox(pi, silhouetteComponentIds[si], planeComponentBoxes, planeWorldBboxes)))
            {
                return "skipped-self-cast-component";
            }
        }

        return null;
    }

    /// <summary>
    /// Box to compare against: the component's own patch box on this plane when present and valid,
    /// otherwise the plane's whole world box.
    /// </summary>
    internal static BoundingBox _OwnPatchBox(
        int pi,
        int silComp,
        IReadOnlyList<Dictionary<int, BoundingBox>>? planeComponentBoxes,
        BoundingBox[] planeWorldBboxes)
    {
        if (planeComponentBoxes != null && pi < planeComponentBoxes.Count)
        {
            var boxes = planeComponentBoxes[pi];
            if (boxes != null && boxes.TryGetValue(silComp, out var box) && box.IsValid)
            {
                return box;
            }
        }

        return planeWorldBboxes[pi];
    }

    /// <summary>
    /// One projected piece: the indices of its plane and silhouette, its points in the plane
    /// frame's UV, and the world polyline those points came from.
    /// </summary>
    public readonly struct Projection2D
    {
        public Projection2D(int planeIndex, int silhouetteIndex, IReadOnlyList<Point2d> uv, Polyline lifted3D)
        {
            PlaneIndex = planeIndex;
            SilhouetteIndex = silhouetteIndex;
            UV = uv;
            Lifted3D = lifted3D;
        }

        public int PlaneIndex { get; }

        public int SilhouetteIndex { get; }

        public IReadOnlyList<Point2d> UV { get; }

        public Polyline Lifted3D { get; }
    }
}
