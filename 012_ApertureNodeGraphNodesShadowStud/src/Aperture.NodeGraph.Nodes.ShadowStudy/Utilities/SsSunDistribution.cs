namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// One measure of the sun over a sample grid — how many points there were, how many had
/// unresolved slots, and how the points are distributed.
/// </summary>
public readonly record struct SsSunDistribution(
    int Samples,
    int Unresolved,
    double AreaMeasured,
    double Min,
    double Median,
    double Max,
    double AreaFractionMeeting,
    int SamplesMeeting)
{
    /// <summary>For a grid that was never judged — there are no values to summarise.</summary>
    public static SsSunDistribution None => new(0, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// False for SsSunDistribution.None and for any measure over no samples; the other fields are
    /// then all zero.
    /// </summary>
    public bool Any => Samples > 0;
}
