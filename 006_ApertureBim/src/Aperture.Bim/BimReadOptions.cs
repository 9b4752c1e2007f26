using Rhino;
using System.Collections.Generic;

namespace Aperture.Bim;

/// <summary>How much geometry a host returns per element.</summary>
public enum BimDetail { Coarse, Medium, Fine }

/// <summary>What the SDK should return.</summary>
public sealed class BimReadOptions
{
    /// <summary>Category Name()s to return. Empty = defaults.</summary>
    public IReadOnlyCollection<string> Categories { get; init; }

    /// <summary>Restrict to ids. Empty = everything in scope.</summary>
    public IReadOnlyCollection<long> ElementIds { get; init; }

    public bool IsScoped => ElementIds != null && ElementIds.Count > 0;

    public BimDetail Detail { get; init; }
    public IReadOnlyList<BimFilterRule> Rules { get; init; }
    public bool IncludeLinks { get; init; } = true;
    public UnitSystem TargetUnits { get; init; } = UnitSystem.Meters;
    public string LayerPrefix { get; init; } = "";

    public static readonly IReadOnlyCollection<string> DefaultCategories = new[]
    {
        "Mass", "Topography", "Toposolid", "Site", "Building Pad",
        "Walls", "Roofs", "Floors", "Curtain Panels", "Curtain Wall Mullions",
        "Structural Columns", "Generic Models"
    };
}
