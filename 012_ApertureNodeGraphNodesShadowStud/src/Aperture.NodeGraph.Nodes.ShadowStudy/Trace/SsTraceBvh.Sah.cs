namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>The split choice of the binned SAH build.</summary>
public sealed partial class SsTraceBvh
{
    /// <summary>The centroid array of the axis along which the centroids of order[s, s + c) spread widest, with that
    /// spread in <paramref name="cmin"/>..<paramref name="cmax"/>.</summary>
    private static double[] PickAxis(int[] order, int s, int c, double[] cx, double[] cy, double[] cz,
        ref double cmin, ref double cmax)
    {
        double[] best = cx;
        double bestExtent = double.NegativeInfinity;
        foreach (var axis in new[] { cx, cy, cz })
        {
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            for (var k = s; k < s + c; k++)
            {
                var v = axis[order[k]];
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
            if (hi - lo <= bestExtent) continue;
            bestExtent = hi - lo;
            best = axis;
            cmin = lo;
            cmax = hi;
        }
        return best;
    }

    /// <summary>The bin after which splitting order[s, s + c) costs least by the surface area heuristic: primitives
    /// binned by centroid, each side costed as its count times the half area of its bounds.</summary>
    private static int BestSahBin(int[] order, int s, int c, double[] axisC, double cmin, double extent, double[] tb)
    {
        Span<double> bins = stackalloc double[BinCount * 6];
        Span<int> counts = stackalloc int[BinCount];
        for (var b = 0; b < BinCount; b++)
        {
            bins.Slice(b * 6, 3).Fill(double.PositiveInfinity);
            bins.Slice(b * 6 + 3, 3).Fill(double.NegativeInfinity);
        }
        var scale = BinCount / extent;
        for (var k = s; k < s + c; k++)
        {
            var bin = System.Math.Min(BinCount - 1, (int)((axisC[order[k]] - cmin) * scale));
            counts[bin]++;
            Merge(bins.Slice(bin * 6, 6), tb, order[k] * 6);
        }

        // Right-hand costs, swept from the top bin down.
        Span<double> rightCost = stackalloc double[BinCount];
        Span<double> acc = stackalloc double[6];
        acc.Slice(0, 3).Fill(double.PositiveInfinity);
        acc.Slice(3, 3).Fill(double.NegativeInfinity);
        for (int b = BinCount - 1, n = 0; b > 0; b--)
        {
            n += counts[b];
            Merge(acc, bins, b * 6);
            rightCost[b] = n * HalfArea(acc);
        }

        acc.Slice(0, 3).Fill(double.PositiveInfinity);
        acc.Slice(3, 3).Fill(double.NegativeInfinity);
        int best = 0, left = 0;
        double bestCost = double.PositiveInfinity;
        for (var b = 0; b < BinCount - 1; b++)
        {
            left += counts[b];
            Merge(acc, bins, b * 6);
            var cost = left * HalfArea(acc) + rightCost[b + 1];
            if (cost < bestCost) { bestCost = cost; best = b; }
        }
        return best;
    }
}
