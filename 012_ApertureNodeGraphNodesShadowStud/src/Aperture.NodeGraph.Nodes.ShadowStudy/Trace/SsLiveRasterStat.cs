namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// One timing statistic over a column of samples. <see cref="Samples"/> is the number of samples in the
/// column; the other values read <c>0</c> when it is empty. The median is split into its primary and
/// shadow halves (<see cref="MedianPrimaryMs"/> and <see cref="MedianShadowMs"/>) so each can be judged
/// on its own.
/// </summary>
public readonly record struct SsLiveRasterStat(
    int Samples,
    double MinMs,
    double MedianMs,
    double MaxMs,
    double MedianPrimaryMs,
    double MedianShadowMs)
{
    /// <summary>Nothing sampled; every column reads <c>0</c> rather than being absent.</summary>
    public static readonly SsLiveRasterStat None = new(0, 0, 0, 0, 0, 0);
}
