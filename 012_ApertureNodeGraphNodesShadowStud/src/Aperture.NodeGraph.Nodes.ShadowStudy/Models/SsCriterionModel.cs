namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>The named annual sun events.</summary>
public enum SsSolarEvent
{
    /// <summary>March equinox.</summary>
    MarchEquinox,

    /// <summary>June solstice.</summary>
    JuneSolstice,

    /// <summary>September equinox.</summary>
    SeptemberEquinox,

    /// <summary>December solstice.</summary>
    DecemberSolstice
}

public enum SsSunMeasure
{
    /// <summary>Longest continuous sun in hours.</summary>
    LongestSunHours,

    /// <summary>Total sun in hours.</summary>
    CumulativeSunHours,

    /// <summary>Total shadow in hours.</summary>
    ShadowHours,

    /// <summary>Longest continuous shadow in hours.</summary>
    LongestShadowHours,

    /// <summary>Longest continuous shadow in slots.</summary>
    LongestShadowSlots,

    /// <summary>Share of the possible sun not blocked by shadow.</summary>
    SunAccessFactor
}

/// <summary>How far a criterion could be evaluated.</summary>
public enum SsCriterionState
{
    NotCheckable,
    NoMeasure,
    ReceptorNotDesignated,
    NotSampled,
    Partial,
    Measured
}
