/*
 * Rasterises an even-odd ring set into a coarse UV grid so most containment queries need only one
 * array lookup. Build first fills cells by a scanline through each row centre, then overwrites
 * cells near any ring edge as Boundary. Classify maps a UV point to its cell, reports points
 * beyond the grid as Outside, and leaves Boundary cells for the caller's exact even-odd test.
 */
using Clipper2Lib;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Coarse UV raster of an even-odd ring set. Each cell is outside, inside, or touched by a ring edge
/// (boundary). Boundary cells need the exact even-odd test.
/// </summary>
internal sealed class SsUvOccupancyGrid
{
    internal const byte Outside = 0;
    internal const byte Inside = 1;
    internal const byte Boundary = 2;

    private readonly byte[] _cells;
    private readonly int _gw;
    private readonly int _gh;
    private readonly double _minU;
    private readonly double _minV;
    private readonly double _cellW;
    private readonly double _cellH;

    private SsUvOccupancyGrid(byte[] cells, int gw, int gh, double minU, double minV, double cellW, double cellH)
    {
        _cells = cells;
        _gw = gw;
        _gh = gh;
        _minU = minU;
        _minV = minV;
        _cellW = cellW;
        _cellH = cellH;
    }

    public int Classify(double u, double v)
    {
        int iu = (int)((u - _minU) / _cellW);
        int iv = (int)((v - _minV) / _cellH);
        if (iu < 0 || iv < 0 || iu >= _gw || iv >= _gh) return Outside;
        return _cells[iv * _gw + iu];
    }

    public static SsUvOccupancyGrid? Build(PathsD rings, double minU, double maxU, double minV, double maxV, int maxAxisCells = 256)
    {
        double spanU = maxU - minU, spanV = maxV - minV;
        // A zero-width or zero-height span yields null; callers then keep no grid and use the
        // exact test for every point.
        if (spanU <= 0 || spanV <= 0) return null;
        // Cells are sized from the longer span, then stretched so the grid fits exactly: spanU 10,
        // spanV 2 and 256 cells give size 0.039, gw 256, gh ceil(51.2) = 52, and cellH 2/52 ≈
        // 0.0385.
        double size = Math.Max(spanU, spanV) / maxAxisCells;
        int gw = Math.Clamp((int)Math.Ceiling(spanU / size), 1, maxAxisCells);
        int gh = Math.Clamp((int)Math.Ceiling(spanV / size), 1, maxAxisCells);
        double cellW = spanU / gw, cellH = spanV / gh;
        var cells = new byte[gw * gh];

        // Scanline fill at each row centre: bucket the edges that cross the row, then toggle along it.
        var rowEdges = new List<(double X0, double Y0, double X1, double Y1)>?[gh];
        foreach (var ring in rings)
        {
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                double lo = Math.Min(a.y, b.y), hi = Math.Max(a.y, b.y);
                // A horizontal edge never crosses a row centre, and keeping it would divide by
                // zero in the crossing formula below.
                if (hi <= lo) continue;
                // first and last bound the rows whose centre lies in [lo, hi]. The half-open check
                // below drops a centre equal to hi, so a vertex shared by two edges is counted
                // once.
                int first = Math.Max(0, (int)Math.Ceiling((lo - minV) / cellH - 0.5));
                int last = Math.Min(gh - 1, (int)Math.Floor((hi - minV) / cellH - 0.5));
                for (int row = first; row <= last; row++)
                {
                    double y = minV + (row + 0.5) * cellH;
                    if (y < lo || y >= hi) continue;
                    (rowEdges[row] ??= new()).Add((a.x, a.y, b.x, b.y));
                }
            }
        }

        var crossings = new List<double>();
        for (int row = 0; row < gh; row++)
        {
            var edges = rowEdges[row];
            if (edges == null) continue;
            double y = minV + (row + 0.5) * cellH;
            crossings.Clear();
            foreach (var (x0, y0, x1, y1) in edges)
                crossings.Add(x0 + (y - y0) * (x1 - x0) / (y1 - y0));
            crossings.Sort();
            int rowStart = row * gw, next = 0;
            bool inside = false;
            for (int col = 0; col < gw; col++)
            {
                double x = minU + (col + 0.5) * cellW;
                // Each crossing at or left of the cell centre flips parity, so a cell takes the
                // fill state at its centre. Unset cells stay Outside (0).
                while (next < crossings.Count && crossings[next] <= x)
                {
                    inside = !inside;
                    next++;
                }
                if (inside) cells[rowStart + col] = Inside;
            }
        }

        // Mark every cell an edge passes through, plus its 4-neighbours, as boundary.
        double step = 0.25 * Math.Min(cellW, cellH);
        foreach (var ring in rings)
        {
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                double du = b.x - a.x, dv = b.y - a.y;
                double len = Math.Sqrt(du * du + dv * dv);
                // Edges are sampled at a quarter of the smaller cell side. For example, length 1
                // with 0.1 cells gives a step of 0.025, 40 samples and 41 points including both
                // ends.
                int samples = Math.Max(1, (int)Math.Ceiling(len / step));
                for (int s = 0; s <= samples; s++)
                {
                    double t = (double)s / samples;
                    int cu = (int)((a.x + t * du - minU) / cellW);
                    int cv = (int)((a.y + t * dv - minV) / cellH);
                    if (cu < 0 || cv < 0 || cu >= gw || cv >= gh) continue;
                    // This overwrites Inside values from the fill, so this pass must run after it.
                    // Marking the 4-neighbours widens the band, so cells beside an edge also fall
                    // back to the exact test.
                    cells[cv * gw + cu] = Boundary;
                    if (cu + 1 < gw) cells[cv * gw + cu + 1] = Boundary;
                    if (cu > 0) cells[cv * gw + cu - 1] = Boundary;
                    if (cv + 1 < gh) cells[(cv + 1) * gw + cu] = Boundary;
                    if (cv > 0) cells[(cv - 1) * gw + cu] = Boundary;
                }
            }
        }
        return new SsUvOccupancyGrid(cells, gw, gh, minU, minV, cellW, cellH);
    }
}
