namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Per-sensor sun metrics rebuilt from the whole-year timestep.
/// </summary>
public readonly record struct SsSampleMeasures(
    double LongestSunHours,
    double CumulativeSunHours,
    double ShadowHours,
    double LongestShadowHours,
    int LongestShadowSlots,
    double SunAccessFactor,
    double PossibleHours,
    int UnresolvedSlots);
