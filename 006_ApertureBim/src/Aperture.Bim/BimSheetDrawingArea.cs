using System;
using System.Collections.Generic;
using System.Linq;

namespace Aperture.Bim;

/// <summary>One line of a sheet frame's linework.</summary>
public readonly record struct BimSheetSegment(double X1, double Y1, double X2, double Y2);

/// <summary>An axis-aligned rectangle, as the four edges of a frame.</summary>
public readonly record struct BimSheetRect(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>Edge-to-edge width.</summary>
    public double Width => MaxX - MinX;

    /// <summary>Edge-to-edge height.</summary>
    public double Height => MaxY - MinY;
}

/// <summary>
/// Given a frame's linework, find the rectangle the drawing area occupies.
/// </summary>
public static class BimSheetDrawingArea
{
    const double Eps = 1e-6;

    /// <param name="lines">All frame linework, including the frame's own edges.</param>
    /// <returns>
    /// The rectangle inside the frame's rules, with any outer strip cut away,
    /// or <c>null</c> when the frame is not bounded by rules or has nowhere left to draw.
    /// </returns>
    public static BimSheetRect? FromLinework(IReadOnlyList<BimSheetSegment> lines)
    {
        if (lines == null || lines.Count == 0) return null;

        var minX = double.MaxValue; var minY = double.MaxValue;
        var maxX = double.MinValue; var maxY = double.MinValue;
        foreach (var l in lines)
        {
            minX = Math.Min(minX, Math.Min(l.X1, l.X2)); maxX = Math.Max(maxX, Math.Max(l.X1, l.X2));
            minY = Math.Min(minY, Math.Min(l.Y1, l.Y2)); maxY = Math.Max(maxY, Math.Max(l.Y1, l.Y2));
        }
        var width = maxX - minX;
        var height = maxY - minY;
        if (width <= Eps || height <= Eps) return null;

        // A rule is an axis-aligned line that spans at least half the width of the frame, or half its height.
        // Everything else is free linework, kept by its midpoint.
        var hx = new List<double>();      // x of each vertical rule
        var vy = new List<double>();      // y of each horizontal rule
        var free = new List<(double X, double Y)>();
        foreach (var l in lines)
        {
            var vert = Math.Abs(l.X1 - l.X2) < Eps && Math.Abs(l.Y1 - l.Y2) >= 0.5 * height;
            var horz = Math.Abs(l.Y1 - l.Y2) < Eps && Math.Abs(l.X1 - l.X2) >= 0.5 * width;
            if (vert) hx.Add(l.X1);
            else if (horz) vy.Add(l.Y1);
            else free.Add(((l.X1 + l.X2) / 2, (l.Y1 + l.Y2) / 2));
        }
        hx = Distinct(hx);
        vy = Distinct(vy);
        if (hx.Count < 2 || vy.Count < 2) return null;

        // On each side of the frame's centre, take the second rule in from the edge.
        var mx = minX + width / 2;
        var my = minY + height / 2;
        var left  = SecondIn(hx.Where(x => x <  mx).ToList(), true);
        var right = SecondIn(hx.Where(x => x >= mx).ToList(), false);
        var bot   = SecondIn(vy.Where(y => y <  my).ToList(), true);
        var top   = SecondIn(vy.Where(y => y >= my).ToList(), false);
        if (left is null || right is null || bot is null || top is null) return null;
        double l0 = left.Value, r0 = right.Value, b0 = bot.Value, t0 = top.Value;

        // The outermost bands between the rules inside that rectangle are cut away when they are strips.
        var xr = Bands(hx.Where(x => x >= l0 && x <= r0).ToList());
        var inn = free.Where(m => m.X > l0 && m.X < r0 && m.Y > b0 && m.Y < t0).ToList();
        if (xr.Count > 1)
        {
            if (IsStrip(xr[^1], inn, m => m.X)) r0 = xr[^1].Start;
            if (IsStrip(xr[0],  inn, m => m.X)) l0 = xr[0].End;
        }
        var yr = Bands(vy.Where(y => y >= b0 && y <= t0).ToList());
        inn = free.Where(m => m.X > l0 && m.X < r0 && m.Y > b0 && m.Y < t0).ToList();
        if (yr.Count > 1)
        {
            if (IsStrip(yr[0],  inn, m => m.Y)) b0 = yr[0].End;
            if (IsStrip(yr[^1], inn, m => m.Y)) t0 = yr[^1].Start;
        }
        if (r0 - l0 <= Eps || t0 - b0 <= Eps) return null;

        return new BimSheetRect(l0, b0, r0, t0);
    }

    // Rules closer than this are one rule.
    const double Near = 1e-4;

    static List<double> Distinct(List<double> v)
    {
        v.Sort();
        var d = new List<double>();
        foreach (var x in v) if (d.Count == 0 || x - d[^1] > Near) d.Add(x);
        return d;
    }

    /// <summary>
    /// The second rule in from an edge of the frame, or the only rule when there is just one.
    /// </summary>
    static double? SecondIn(List<double> half, bool fromLow)
    {
        if (half.Count == 0) return null;
        if (half.Count == 1) return half[0];
        return fromLow ? half[1] : half[^2];
    }

    // The bands between adjacent rules.
    static List<(double Start, double End)> Bands(List<double> rules)
    {
        var b = new List<(double, double)>();
        for (var i = 0; i + 1 < rules.Count; i++) b.Add((rules[i], rules[i + 1]));
        return b;
    }

    // A band is a strip when at least three free-line midpoints fall strictly inside it.
    static bool IsStrip((double Start, double End) band, List<(double X, double Y)> mids, Func<(double X, double Y), double> axis)
        => mids.Count(m => axis(m) > band.Start && axis(m) < band.End) >= 3;
}
