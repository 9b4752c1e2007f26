namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

using System.Numerics;

using Aperture.Core;

/// <summary>
/// The bias applied to line strokes when segments are cast: a mode
/// (geometric tilt, depth bias, both or none) and a tilt fraction.
/// </summary>
/// <remarks>
/// Session-lived; <see cref="Key"/> is part of the cache key, so a
/// change queues the re-solve rather than serving stale zones.
/// </remarks>
internal static class SsStrokeBias {
    /// <summary>
    /// Session default. It resets each run and is not persisted.
    /// </summary>
    public static SsStrokeBiasMode Mode { get; private set; } = SsStrokeBiasMode.Geometric;

    /// <summary>Geometric-bias tilt as a fraction of the stroke's
    /// height.</summary>
    public const double DefaultFraction = 0.0005;

    public static double Fraction { get; private set; } = DefaultFraction;

    public static bool WantsGeometric
        => Mode is SsStrokeBiasMode.Geometric or SsStrokeBiasMode.Both;

    /// <summary>Whether the depth bias is selected, alone or together
    /// with the geometric tilt.</summary>
    public static bool WantsZBias
        => Mode is SsStrokeBiasMode.ZBias or SsStrokeBiasMode.Both;

    /// <summary>A cache-key component: forces a re-solve when either
    /// control changes.</summary>
    public static string Key => $"{Mode}:{Fraction:R}";

    /// <summary>Applies a mode name ("zbias"/"z", "both", "none"/"off",
    /// anything else Geometric) and a fraction (non-positive falls back to
    /// <see cref="DefaultFraction"/>); returns false when nothing differs.
    /// </summary>
    public static bool Apply(string mode, double fraction) {
        SsStrokeBiasMode next = Parse(mode);
        // NaN also falls back to the default, because the comparison is false.
        double nextFraction = fraction > 0 ? fraction : DefaultFraction;

        // Returning false tells the caller that Key is unchanged, so there is nothing to re-solve.
        if (next == Mode && nextFraction.Equals(Fraction)) {
            return false;
        }

        Mode = next;
        Fraction = nextFraction;
        // Logged only on a real change.
        DiagLog.Info($"[SSStroke] depth bias = {next}, fraction = {nextFraction:G3}");
        return true;
    }

    private static SsStrokeBiasMode Parse(string raw) {
        // Null reads as empty. Case and surrounding whitespace are ignored, and unknown names
        // become Geometric.
        return (raw ?? string.Empty).Trim().ToLowerInvariant() switch {
            "zbias" or "z" => SsStrokeBiasMode.ZBias,
            "both" => SsStrokeBiasMode.Both,
            "none" or "off" => SsStrokeBiasMode.None,
            _ => SsStrokeBiasMode.Geometric,
        };
    }
}
