using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Pattern materialisation for SS contour and boundary curves. The caller converts
/// the pattern's mm spans into world units with <see cref="WorldPerMm"/> before materialising.
/// </summary>
internal static class SsCurveDashGeometry
{
    /// <summary>
    /// Materialise the alternating draw spans of a polyline into <paramref name="into"/> as
    /// real, separate <see cref="Line"/> segments.
    /// </summary>
    /// <remarks>
    /// <para><b>Continuous phase.</b> The span cursor runs across the whole polyline,
    /// edge by edge, so an edge shorter than a dash or gap simply has the pattern pass through it.</para>
    /// <para><b>Safety valve.</b> If the polyline length over the pattern period exceeds
    /// <paramref name="budget"/>, or the period is not positive, the curve is drawn solid instead.
    /// Emission stops once <paramref name="into"/> holds more than <paramref name="budget"/> lines.</para>
    /// </remarks>
    public static void Append(List<Line> into, Polyline ring, double[] spans, int budget = 20000)
    {
        if (ring is null || ring.Count < 2 || spans is null || spans.Length == 0) return;

        double period = 0;
        // Negative spans add nothing to the period. A pattern whose spans are all zero or negative
        // therefore has a zero period and draws solid.
        foreach (var s in spans) period += Math.Max(0.0, s);
        if (period <= 0)
        {
            AppendSolid(into, ring);
            return;
        }

        // Total length over period is an upper bound on the draw-span count.
        if (ring.Length / period > budget)
        {
            AppendSolid(into, ring);
            return;
        }

        int idx = 0;             // current span in the cycle — runs across the whole polyline, never per edge
        double leftInSpan = spans[0];
        bool draw = true;        // first span is the dash

        // A zero-length edge (duplicate vertices) advances nothing.
        const double minEdge = 1e-12;

        // Each call starts at the first dash. Phase carries across edges within one ring but never
        // between rings.
        for (int s = 0; s < ring.Count - 1; s++)
        {
            var a = ring[s];
            var b = ring[s + 1];
            double edgeLength = a.DistanceTo(b);
            if (edgeLength <= minEdge) continue; // degenerate collapsed edge — no cut, no advance

            // The unit direction lets edgeConsumed be measured directly in world length along the
            // edge.
            var dir = (b - a) / edgeLength;
            double edgeConsumed = 0;

            while (edgeConsumed < edgeLength)
            {
                // Consume this edge piece by piece as the cycle moves through it (dash may span
                // edges; gap may span edges).
                double piece = Math.Min(leftInSpan, edgeLength - edgeConsumed);
                if (draw)
                {
                    var p0 = a + dir * edgeConsumed;
                    var p1 = a + dir * (edgeConsumed + piece);
                    into.Add(new Line(p0, p1));

                    // The count includes lines that were already in the list before this call. A
                    // list shared across rings therefore caps the total, and it may end holding
                    // budget + 1 lines.
                    if (into.Count > budget)
                        return;
                }

                edgeConsumed += piece;
                leftInSpan -= piece;
                // The tolerance absorbs floating-point residue left by subtraction. Without it, a
                // leftover of about 1e-15 would cost an extra loop pass and could emit a sliver
                // segment.
                if (leftInSpan <= minEdge)
                {
                    // Roll the index forward; even spans draw.
                    idx = (idx + 1) % spans.Length;
                    // A zero or negative span becomes 1e-9 so that every loop pass still consumes
                    // length. A zero gap then leaves no visible break.
                    leftInSpan = Math.Max(1e-9, spans[idx]);
                    draw = (idx % 2 == 0);
                }
            }
        }
    }

    private static void AppendSolid(List<Line> into, Polyline ring)
    {
        // This uses the same 1e-12 threshold as the patterned path, so duplicate vertices never
        // produce zero-length lines.
        for (var i = 0; i < ring.Count - 1; i++)
            if (ring[i].DistanceTo(ring[i + 1]) > 1e-12)
                into.Add(new Line(ring[i], ring[i + 1]));
    }

    /// <summary>
    /// Millimetres → world units: <c>worldWidthAcrossImage / sheetWidthMm</c>. Returns 0 for a
    /// non-finite or non-positive <paramref name="sheetWidthMm"/> or
    /// <paramref name="worldWidthAcrossImage"/>.</summary>
    public static double WorldPerMm(double sheetWidthMm, double worldWidthAcrossImage)
    {
        // The negated comparison also rejects NaN, and the next check removes infinity. Example:
        // 400 world units across a 200 mm sheet gives 2 per mm, so a 3 mm dash spans 6 units.
        if (!(sheetWidthMm > 0) || !(worldWidthAcrossImage > 0)) return 0;
        if (!double.IsFinite(sheetWidthMm) || !double.IsFinite(worldWidthAcrossImage)) return 0;
        return worldWidthAcrossImage / sheetWidthMm;
    }
}
