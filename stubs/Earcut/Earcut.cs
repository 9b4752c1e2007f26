// Stand-in for Earcut.NET, the ear-clipping polygon triangulation library: a small working version of the one call
// the project makes. Not the real library. Holes are bridged into the outer ring, then ears are clipped one by one.

/// <summary>Ear-clipping triangulation of a polygon with holes.</summary>
public static class Earcut
{
    /// <summary>
    /// Triangulates the polygon whose vertices are <paramref name="data"/> (<paramref name="dim"/> numbers each, x and
    /// y first); <paramref name="holeIndices"/> are the vertex indices where holes start. Returns vertex indices, three
    /// per triangle, anticlockwise; empty when the outline has fewer than three vertices.
    /// </summary>
    public static List<int> earcut(double[] data, int[] holeIndices, int dim)
    {
        int count = data.Length / dim;
        double X(int i) => data[i * dim];
        double Y(int i) => data[i * dim + 1];
        double Cross(int a, int b, int c) => (X(b) - X(a)) * (Y(c) - Y(a)) - (Y(b) - Y(a)) * (X(c) - X(a));
        List<int> Ring(int start, int end, bool anticlockwise)
        {
            var ring = Enumerable.Range(start, Math.Max(0, end - start)).ToList();
            double area = 0;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++) area += X(ring[j]) * Y(ring[i]) - X(ring[i]) * Y(ring[j]);
            if (area > 0 != anticlockwise) ring.Reverse();
            return ring;
        }

        var starts = holeIndices.Where(h => h > 0 && h < count).Order().ToList();
        var poly = Ring(0, starts.Count > 0 ? starts[0] : count, true);
        var result = new List<int>();
        if (poly.Count < 3) return result;

        // Bridge each hole (rightmost first) to a vertex of the outline it can see along +x.
        var holes = starts.Select((s, k) => Ring(s, k + 1 < starts.Count ? starts[k + 1] : count, false))
            .Where(r => r.Count >= 3).OrderByDescending(r => r.Max(X)).ToList();
        foreach (var hole in holes)
        {
            int h = hole.MaxBy(X);
            double hx = X(h), hy = Y(h), best = double.MaxValue;
            int m = -1;
            for (int i = 0; i < poly.Count; i++)
            {
                int a = poly[i], b = poly[(i + 1) % poly.Count];
                if ((Y(a) > hy) == (Y(b) > hy) && Y(a) != hy) continue;
                double x = Y(a) == Y(b) ? Math.Min(X(a), X(b)) : X(a) + (hy - Y(a)) * (X(b) - X(a)) / (Y(b) - Y(a));
                if (x < hx || x >= best) continue;
                best = x;
                m = X(a) > X(b) ? a : b;
            }
            if (m < 0) m = poly.MinBy(p => Math.Pow(X(p) - hx, 2) + Math.Pow(Y(p) - hy, 2));
            else
            {
                // A vertex inside the triangle (hole point, ray hit, m) hides m: take the one nearest the ray.
                double bx = best, mx = X(m), my = Y(m), tan = double.MaxValue;
                foreach (var p in poly)
                {
                    if (p == m || X(p) < hx) continue;
                    double d1 = (bx - hx) * (Y(p) - hy), d2 = (mx - bx) * (Y(p) - hy) - (my - hy) * (X(p) - bx),
                        d3 = (hx - mx) * (Y(p) - my) - (hy - my) * (X(p) - mx);
                    bool inside = (d1 >= 0 && d2 >= 0 && d3 >= 0) || (d1 <= 0 && d2 <= 0 && d3 <= 0);
                    double t = Math.Abs(Y(p) - hy) / Math.Max(X(p) - hx, 1e-300);
                    if (inside && t < tan) { tan = t; m = p; }
                }
            }
            int at = poly.IndexOf(m), from = hole.IndexOf(h);
            var bridge = hole.Skip(from).Concat(hole.Take(from)).Append(h).Append(m);
            poly.InsertRange(at + 1, bridge);
        }

        // Clip ears: a convex corner with no other vertex inside its triangle.
        bool Same(int a, int b) => X(a) == X(b) && Y(a) == Y(b);
        bool Inside(int p, int a, int b, int c) =>
            !Same(p, a) && !Same(p, b) && !Same(p, c) && Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;
        while (poly.Count > 3)
        {
            int ear = -1;
            for (int i = 0; i < poly.Count && ear < 0; i++)
            {
                int a = poly[(i + poly.Count - 1) % poly.Count], b = poly[i], c = poly[(i + 1) % poly.Count];
                if (Cross(a, b, c) <= 0) continue;
                if (!poly.Any(p => Inside(p, a, b, c))) ear = i;
            }
            if (ear < 0)
            {
                // No clean ear: drop a flat corner, else clip the most convex one.
                int flat = Enumerable.Range(0, poly.Count).FirstOrDefault(i =>
                    Cross(poly[(i + poly.Count - 1) % poly.Count], poly[i], poly[(i + 1) % poly.Count]) == 0, -1);
                if (flat >= 0) { poly.RemoveAt(flat); continue; }
                ear = Enumerable.Range(0, poly.Count).MaxBy(i =>
                    Cross(poly[(i + poly.Count - 1) % poly.Count], poly[i], poly[(i + 1) % poly.Count]));
            }
            result.AddRange([poly[(ear + poly.Count - 1) % poly.Count], poly[ear], poly[(ear + 1) % poly.Count]]);
            poly.RemoveAt(ear);
        }
        if (Cross(poly[0], poly[1], poly[2]) > 0) result.AddRange(poly);
        return result;
    }
}
