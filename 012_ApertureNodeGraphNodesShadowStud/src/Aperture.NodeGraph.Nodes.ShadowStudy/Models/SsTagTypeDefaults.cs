using System.Collections.Generic;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// The type values a fresh layout starts each role from. A role with no
/// entry is drawn at the body size.
/// </summary>
internal static class SsTagTypeDefaults
{
    /// <summary>The body size.</summary>
    public const double Body = 2.0;

    public static readonly IReadOnlyDictionary<string, SsTagTypeOverride> All =
        new Dictionary<string, SsTagTypeOverride>
        {
            ["title"] = new SsTagTypeOverride { SizePct = 3.4 },
            ["datetime"] = new SsTagTypeOverride { SizePct = 2.3 },
            ["legend"] = new SsTagTypeOverride { SizePct = 1.3 },
            ["scalebar"] = new SsTagTypeOverride { SizePct = 1.05 }
        };

    public static SsTagTypeOverride For(string role)
    {
        return role != null && All.TryGetValue(role, out var value) ? value.Clone() : null;
    }
}
