using System;
using System.Collections.Generic;

namespace Aperture.Bim;

/// <summary>
/// A grid of cards on a sheet, in columns and rows.
/// </summary>
public readonly record struct BimSheetGrid(int Cols, int Rows)
{
    /// <summary>How many cards one sheet carries.</summary>
    public int Capacity => Cols * Rows;
}

/// <summary>
/// Which scale a sheet of cards will go to, and the grid it lays the cards out over.
/// </summary>
public static class BimSheetFit
{
    /// <summary>
    /// The scale denominators worth reaching for, finest first.
    /// </summary>
    public static readonly IReadOnlyList<int> Ladder = new[] { 100, 200, 250, 500, 1000, 1250, 2000, 2500, 5000, 10000, 20000, 25000, 50000 };

    /// <summary>The coarsest scale on the ladder.</summary>
    public static int Coarsest => Ladder[^1];

    /// <summary>How many cards of the given size, with the given gap, fit a surface in columns and rows.</summary>
    public static BimSheetGrid Grid(double width, double height, double cellW, double cellH, double gap)
    {
        if (width <= 0 || height <= 0 || cellW <= 0 || cellH <= 0) return new BimSheetGrid(0, 0);
        // Adding one gap to the span counts n cards with only n-1 gaps between them: width 100,
        // card 30, gap 5 gives floor(105/35) = 3, and 3×30 + 2×5 = 100.
        var cols = (int)Math.Floor((width + gap) / (cellW + gap));
        var rows = (int)Math.Floor((height + gap) / (cellH + gap));
        return new BimSheetGrid(Math.Max(0, cols), Math.Max(0, rows));
    }

    /// <summary>
    /// Do `count` cards fit the grid on a surface of these dimensions — and the legend too, either beside
    /// the cards or below them?
    /// </summary>
    public static bool Holds(int count, BimSheetGrid grid, double width, double height,
        double cellW, double cellH, double gap, double legendW, double legendH)
    {
        if (count <= 0) return true;
        if (grid.Capacity < count) return false;
        if (legendW <= 0 || legendH <= 0) return true;

        // A spare cell can hold the legend when the legend is no larger than a card.
        if (grid.Capacity > count && legendW <= cellW && legendH <= cellH) return true;
        if (grid.Cols * (cellW + gap) + legendW <= width && legendH <= height) return true;
        // Cols is at least one here, because capacity already covers a positive count; only the
        // rows actually filled count toward the height.
        var rows = (int)Math.Ceiling((double)count / grid.Cols);
        return rows * (cellH + gap) + legendH <= height;
    }

    /// <summary>
    /// The scale the cards go to: the first of `fromScale` and the coarser ladder steps at which the cards,
    /// resized from `fromScale`, fit the surface; null when none does.
    /// </summary>
    public static int? Choose(int count, int fromScale, double cellW, double cellH,
        double width, double height, double gap,
        double legendW = 0, double legendH = 0, double titleW = 0, double titleH = 0)
    {
        if (fromScale <= 0) return null;
        foreach (var s in Candidates(fromScale))
        {
            // Going from 1:100 to 1:200 gives 0.5, halving each card; the title band keeps its
            // size.
            var factor = (double)fromScale / s;
            var card = cellW * factor + titleW;
            var cell = cellH * factor + titleH;
            var grid = Grid(width, height, card, cell, gap);
            if (Holds(count, grid, width, height, card, cell, gap, legendW, legendH)) return s;
        }
        return null;
    }

    /// <summary>
    /// The candidate denominators, finest first: the scale the cards are priced at, then every ladder step
    /// above it.
    /// </summary>
    public static IEnumerable<int> Candidates(int fromScale)
    {
        // An off-ladder starting scale is still tried first, and a ladder step equal to it is not
        // repeated.
        yield return fromScale;
        foreach (var s in Ladder)
            if (s > fromScale) yield return s;
    }
}
