namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Minimal immutable statistics describing the accumulated wall cost of repeated
/// <c>Shadow Study</c> live-raster draws.
/// </summary>
public readonly record struct SsLiveRasterBlitStats(long Draws, double TotalMs, double MaxMs, double LastMs, long SkippedDraws)
{
    /// <summary>
    /// Gets the number of measured draws.
    /// </summary>
    public long Draws { get; init; } = Draws;

    /// <summary>
    /// Gets the additive wall-clock total in milliseconds across <see cref="Draws"/>.
    /// </summary>
    public double TotalMs { get; init; } = TotalMs;

    /// <summary>
    /// Gets the slowest observed single draw in milliseconds.
    /// </summary>
    public double MaxMs { get; init; } = MaxMs;

    /// <summary>
    /// Gets the elapsed time of the most recent single draw in milliseconds.
    /// </summary>
    public double LastMs { get; init; } = LastMs;

    /// <summary>
    /// Gets the number of requested draws skipped downstream as unchanged duplicates.
    /// </summary>
    public long SkippedDraws { get; init; } = SkippedDraws;

    /// <summary>
    /// Gets the mean draw cost in milliseconds, returning zero before any samples arrive.
    /// This is the descriptive centre of <see cref="TotalMs"/>; it never rounds or clips the value.
    /// </summary>
    public double MeanMs => Draws <= 0
        ? 0
        : TotalMs / Draws;
}
