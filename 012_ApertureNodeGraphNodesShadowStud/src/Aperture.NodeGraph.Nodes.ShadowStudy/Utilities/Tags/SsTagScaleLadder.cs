#nullable disable
using System;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;

/// <summary>
///     The graduated-bar ladder: the increments a scale bar steps in, and the search that picks a
///     bar's step and division count. Two ladders; either way every step is a round number of
///     metres, because a measured rider's whole job is to be a number someone can take a
///     measurement off.
/// </summary>
internal static class SsTagScaleLadder
{
    public const string Toronto_Key = "toronto";
    public const string Engineering_Key = "engineering";

    /// <summary>
    ///     The largest increment of the named ladder not above <paramref name="target" /> metres, or 0
    ///     when there is none.
    /// </summary>
    public static double Below(double target, string increments)
    {
        // Non-positive, NaN or infinite targets have no increment, so 0 is returned.
        if (target <= 0 || double.IsNaN(target) || double.IsInfinity(target)) return 0;
        // Any key other than "engineering", including null or an unknown name, uses the Toronto
        // ladder.
        if (!string.Equals(increments, Engineering_Key, StringComparison.OrdinalIgnoreCase))
            return TorontoBelow(target);
        // For example, a target of 370 gives decade 100 and lead 3.7, so 200. A target of 0.07
        // gives decade 0.01 and lead 7, so 0.05.
        double pow = Math.Floor(Math.Log10(target)), decade = Math.Pow(10, pow);
        // The lead digit picks 1, 2 or 5 within the decade.
        var lead = target / decade;
        return (lead >= 5 ? 5 : lead >= 2 ? 2 : 1) * decade;
    }

    /// <summary>The largest Toronto step, fine and extended steps included, not above the target.</summary>
    static double TorontoBelow(double target)
    {
        double best = 0;
        // The Toronto ladder jumps from 20 to 100, so a target of 70 gives 20. Anything below 0.1
        // gives 0.
        var ladders = new[] { TorontoFine, Toronto, TorontoExtension };
        foreach (var l in ladders)
            foreach (var s in l)
                if (s <= target && s > best)
                    best = s;
        return best;
    }

    /// <summary>
    ///     Step and division count for a bar about <paramref name="target" /> metres long and at most
    ///     <paramref name="maxAllowed" />. Steps whose label would be narrower than
    ///     <paramref name="minLabelPx" /> are skipped; when that leaves none, the search runs again
    ///     without the label floor.
    /// </summary>
    public static (double step, int divisions) Graduation(double target, double maxAllowed, string increments,
        int maxDivisions = 6, double outPxPerUnit = 0, double minLabelPx = 0)
    {
        // A non-positive target or limit yields (0, 0).
        if (target <= 0 || maxAllowed <= 0) return (0, 0);
        var fit = Search(target, maxAllowed, increments, maxDivisions, outPxPerUnit, minLabelPx);
        // The retry can still return (0, 0) when even two of the smallest step exceed maxAllowed.
        return fit.step > 0 ? fit : Search(target, maxAllowed, increments, maxDivisions);
    }

    static (double step, int divisions) Search(double target, double maxAllowed, string increments,
        int maxDivisions, double outPxPerUnit = 0, double minLabelPx = 0)
    {
        double best = 0;
        var bestDiv = 0;
        var bestScore = double.MaxValue;

        var steps = string.Equals(increments, Engineering_Key, StringComparison.OrdinalIgnoreCase)
            ? EngineeringSteps
            : AllTorontoSteps;

        foreach (var step in steps)
        {
            // A step too narrow for its label is not taken.
            if (outPxPerUnit > 0 && minLabelPx > 0 && step * outPxPerUnit < minLabelPx)
                continue;
            // Divisions always start at 2, so a maxDivisions below 2 still tries two.
            for (var d = 2; d <= Math.Max(2, maxDivisions); d++)
            {
                var cand = step * d;
                if (cand > maxAllowed)
                    continue;
                // The error is relative. For a target of 47, 10×5 = 50 scores 0.064, while 20×2 =
                // 40 scores 0.149 + 0.15, so 10×5 wins.
                var err = Math.Abs(cand - target) / target;
                // Four to six divisions are preferred.
                if (d < 4) err += 0.15;
                if (d > 6) err += 0.10;
                // The comparison is strict, so a tie keeps the earlier, smaller step. That is why
                // the step lists must stay ascending.
                if (!(err < bestScore)) continue;
                bestScore = err;
                best = step;
                bestDiv = d;
            }
        }

        return (best, bestDiv);
    }

    // ---------------------------------------------------------------
    //  Standard
    // ---------------------------------------------------------------

    internal static readonly double[] Toronto = [1, 2, 5, 10, 20, 100, 200];
    static readonly double[] TorontoExtension = [1000, 2000, 10000, 20000];

    // Sub-metre steps for a plan view.
    static readonly double[] TorontoFine = [0.1, 0.2, 0.5];

    /// <summary>
    /// Graduation searches this list. It stops at 2000, while TorontoBelow also reaches 10000 and
    /// 20000.
    /// </summary>
    static readonly double[] AllTorontoSteps =
    [
        .1, .2, .5,
        1, 2, 5, 10, 20, 100, 200, 1000, 2000
    ];

    static readonly double[] EngineeringSteps =
    [
        .1, .2, .5,
        1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000
    ];

    /// <summary>
    ///     True when <paramref name="metres" /> is a Toronto increment.
    /// </summary>
    public static bool IsTorontoIncrement(double metres)
    {
        // The 1e-9 tolerance absorbs floating-point drift. The fine and extended steps are not in
        // Toronto, so they return false.
        foreach (var s in Toronto)
            if (Math.Abs(s - metres) < 1e-9)
                return true;
        return false;
    }

    /// <summary>
    ///     The standard scale nearest by ratio (log distance, so over and under are weighed alike),
    ///     with ties resolving to the smaller scale.
    /// </summary>
    public static int NearestStandardScale(double ratio)
    {
        // A zero ratio gives an infinite distance, and a negative one gives NaN. Neither beats
        // MaxValue, so both return 100.
        var best = StandardScales[0];
        var bestDist = double.MaxValue;
        foreach (var s in StandardScales)
        {
            // For example, a ratio of 800 is 0.47 from 500 but 0.22 from 1000, so 1000 is chosen.
            var d = Math.Abs(Math.Log(ratio / s));
            // The comparison is strict and the list ascends, so an exact tie keeps the smaller
            // scale.
            if (!(d < bestDist)) continue;
            bestDist = d;
            best = s;
        }

        return best;
    }

    /// <summary>
    ///     The standard scales, 1:100 through 1:5000.
    /// </summary>
    internal static readonly int[] StandardScales = [100, 200, 250, 500, 1000, 1250, 2000, 2500, 5000];
}
