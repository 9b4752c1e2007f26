using System;
using System.Collections.Generic;
using Aperture.Core;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// MEASUREMENT ONLY: how many receiver planes keep their identity between two reports, and
/// how many of those also keep identical content?
///
/// Two separate quantities:
///   - IDENTITY: content-free (plane frame + face count, FNV-1a)
///   - CONTENT:  the raw region vertices, NOT quantised, NOT sorted
/// Counters: the total, identity-kept and reusable, each exact and with the identity
/// quantised. Quantising separates float drift (quantisation closes the gap) from topology
/// flicker (it does not).
/// Pure observer: it only reports counters and a log line.
/// </summary>
internal static class SsPlaneStabilityProbe
{
    /// <summary>
    /// Null until the first Report. That call only seeds the baseline and emits no counters or log
    /// line.
    /// </summary>
    private static Dictionary<ulong, ulong> _previous;  // identity -> raw content
    private static Dictionary<ulong, ulong> _previousQ; // quantised identity -> raw content
    private const double Q = 1e-4;

    public static void Report(IReadOnlyList<SsReceiverPlaneV2> planes, INodeProfileReporter profile)
    {
        var seenI = new Dictionary<ulong, ulong>(planes.Count);
        var seenQ = new Dictionary<ulong, ulong>(planes.Count);
        foreach (var p in planes)
        {
            var digest = _Content(p);
            // Planes sharing an identity collapse to one entry, with the last one winning. So kept
            // can fall below the total even when nothing changed.
            seenI[_Identity(p, false)] = digest;
            seenQ[_Identity(p, true)] = digest;
        }
        if (_previous is not null && _previousQ is not null)
        {
            var (kept, reusable) = _Compare(seenI, _previous);
            var (keptQ, reusableQ) = _Compare(seenQ, _previousQ);
            profile?.Counter("plane-stability.total", planes.Count);
            profile?.Counter("plane-stability.identity-kept", kept);
            profile?.Counter("plane-stability.reusable", reusable);
            profile?.Counter("plane-stability.identity-kept-quantised", keptQ);
            profile?.Counter("plane-stability.reusable-quantised", reusableQ);
            DiagLog.Info($"[SS-V2.PlaneStability] {planes.Count} planes | exact: identity {kept} reusable {reusable} | quantised({Q:0e0}): identity {keptQ} reusable {reusableQ}");
        }
        _previous = seenI;
        _previousQ = seenQ;
    }

    private static (int kept, int reusable) _Compare(Dictionary<ulong, ulong> now, Dictionary<ulong, ulong> prev)
    {
        var kept = 0;
        var reusable = 0;
        foreach (var (id, digest) in now)
        {
            if (!prev.TryGetValue(id, out var d)) continue;
            kept++;
            if (d == digest) reusable++;
        }
        return (kept, reusable);
    }

    /// <summary>Content-free identity: the plane's own frame (origin + normal) plus its
    /// face count. FNV-1a over the double bit patterns.</summary>
    private static ulong _Identity(SsReceiverPlaneV2 p, bool quantise)
    {
        var h = 14695981039346656037UL;
        void Mix(double d)
        {
            // With Q = 1e-4, both 1.00004 and 0.99996 become 1.0. Values on either side of a
            // rounding boundary still split.
            var v = quantise ? Math.Round(d / Q) * Q : d;
            h = (h ^ (ulong)BitConverter.DoubleToInt64Bits(v)) * 1099511628211UL;
        }
        var f = p.Frame;
        Mix(f.Origin.X); Mix(f.Origin.Y); Mix(f.Origin.Z);
        Mix(f.ZAxis.X); Mix(f.ZAxis.Y); Mix(f.ZAxis.Z);
        // The face count is mixed as an integer rather than through Mix, so it is never quantised.
        h = (h ^ (ulong)p.FaceIndices.Count) * 1099511628211UL;
        return h;
    }

    /// <summary>Raw region content: every vertex of every loop in order. No normalisation,
    /// no rounding, no sorting.</summary>
    private static ulong _Content(SsReceiverPlaneV2 p)
    {
        var h = 1469598103934665603UL;
        void Mix(ulong v) => h = (h ^ v) * 1099511628211UL;
        // A null region mixes a marker so it hashes apart from an empty region, which leaves h at
        // its start value.
        if (p.Region2D is null) { Mix(1UL); return h; }
        foreach (var loop in p.Region2D)
        {
            // Mixing each loop's count first keeps [a,b][c] apart from [a][b,c].
            Mix((ulong)loop.Count);
            foreach (var pt in loop)
            {
                Mix((ulong)BitConverter.DoubleToInt64Bits(pt.X));
                Mix((ulong)BitConverter.DoubleToInt64Bits(pt.Y));
                Mix((ulong)BitConverter.DoubleToInt64Bits(pt.Z));
            }
        }
        return h;
    }
}
