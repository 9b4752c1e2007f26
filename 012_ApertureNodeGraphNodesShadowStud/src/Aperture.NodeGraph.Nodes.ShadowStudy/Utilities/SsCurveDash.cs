using System;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Dash / dot patterns for contour and boundary curves.
///
/// The patterns are stated in MILLIMETRES ON THE SHEET, not model units, so a drawn dash keeps
/// its size at every exhibit scale.
/// </summary>
internal static class SsCurveDash
{
    public const string Solid = "solid";
    public const string Dash = "dash";
    public const string Dot = "dot";
    public const string DashDot = "dash-dot";

    public const double DefaultDashMm = 3.0;
    public const double DefaultGapMm = 2.0;
    public const double MinLengthMm = 0.1;
    public const double MaxLengthMm = 100.0;

    /// <summary>Clamp a dash/gap/dot span to the agreed mm range; non-finite or non-positive →
    /// <paramref name="fallback"/>, so a malformed settings value cannot reach span generation
    /// as zero or negative.</summary>
    public static double ClampMm(double mm, double fallback)
    {
        // NaN, infinity, zero and negatives take the fallback, which is returned unclamped. Other
        // values are clamped: 250 becomes 100, and 0.05 becomes 0.1.
        if (!double.IsFinite(mm) || mm <= 0.0) return fallback;
        return Math.Clamp(mm, MinLengthMm, MaxLengthMm);
    }

    /// <summary>
    /// "solid", null, blank and unrecognised names all count as unpatterned, because Normalise maps
    /// each of them to empty.
    /// </summary>
    public static bool IsPatterned(string? name)
        => Normalise(name).Length > 0;

    /// <summary>
    /// Ordered span list in MILLIMETRES ON THE SHEET, alternating draw / gap, starting with draw.
    /// null = solid (draw everything).
    /// </summary>
    public static double[]? Spans(string? name, double dash, double gap, double dot)
        => Normalise(name) switch
        {
            Dash    => [dash, gap],
            Dot     => [dot, gap],
            DashDot => [dash, gap, dot, gap],
            _       => null,
        };

    /// <summary>
    /// Pen dash pattern — alternating draw / gap lengths in STROKE WIDTHS, for
    /// <see cref="System.Drawing.Pen.DashPattern"/>. Each span is divided by the pen width and
    /// kept at least 0.01. null = solid (also for a non-positive pen width).
    /// </summary>
    public static float[]? PenPattern(string? name, double dashPx, double gapPx, double dotPx, double penWidthPx)
    {
        if (penWidthPx <= 0.0) return null;
        var spans = Spans(name, dashPx, gapPx, dotPx);
        if (spans is null) return null;

        var pattern = new float[spans.Length];
        for (var i = 0; i < spans.Length; i++)
            pattern[i] = (float)Math.Max(0.01, spans[i] / penWidthPx);
        return pattern;
    }

    /// <summary>
    /// Fixed pen dash pattern in stroke widths, for renderers that draw without scaling.
    /// null = solid.
    /// </summary>
    public static float[]? PenPatternIdentity(string? name)
        => Normalise(name) switch
        {
            Dash    => [2.5f, 2.0f],
            Dot     => [0.9f, 1.6f],
            DashDot => [2.5f, 1.6f, 0.9f, 1.6f],
            _       => null,
        };

    /// <summary>Tile period in mm on the sheet (dash + gap, or dash + gap + dot + gap).
    /// 0 when solid.</summary>
    public static double Period(string? name, double dash, double gap, double dot)
    {
        var spans = Spans(name, dash, gap, dot);
        if (spans is null) return 0;
        double p = 0;
        // Spans are summed as given, without clamping. Dash-dot with dash 3, gap 2 and dot 1 gives
        // 3 + 2 + 1 + 2 = 8.
        foreach (var s in spans) p += s;
        return p;
    }

    public static string Normalise(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        // The match ignores case, and the canonical constant is returned, so "DASH" yields "dash".
        // "solid" matches but deliberately maps to empty, the same as an unknown name.
        foreach (var alias in All)
            if (string.Equals(alias, name, StringComparison.OrdinalIgnoreCase))
                return alias is Dash or Dot or DashDot ? alias : "";
        return "";
    }

    public static readonly string[] All = [Solid, Dash, Dot, DashDot];
}
