using System.Collections.Generic;
using System.Linq;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>Palette resolution (see SsPaletteCategory). One resolution point.
/// A line-overlay category also implies a ghost core and zero shadow opacity, and a category
/// with a shadow tone implies its shadow fill and stroke.</summary>
public static class SsPaletteApplier
{
    /// <summary>
    /// This one instance is shared by every miss and is never written to here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object> EmptyClaims =
        new Dictionary<string, object>(0);

    /// <summary>The palette category with the given key, or null.</summary>
    public static SsPaletteCategory Resolve(SsPalette palette, string categoryKey)
        => palette.Categories.FirstOrDefault(c => c.Key == categoryKey);

    public static IReadOnlyDictionary<string, object> ClaimsOf(SsPalette palette, string categoryKey)
    {
        if (palette is null || string.IsNullOrEmpty(categoryKey)) return EmptyClaims;
        var category = Resolve(palette, categoryKey);
        if (category is null) return EmptyClaims;
        var claims = category.Claims();
        if (IsLineOverlay(category))
        {
            // Derived defaults only fill absent keys, so a claim set explicitly on the category
            // always wins.
            if (!claims.ContainsKey("ghost")) claims["ghost"] = true;
            if (!claims.ContainsKey("shadowOpacity")) claims["shadowOpacity"] = 0;
        }
        // This applies to any category with a tone, line overlay or not. The two blocks touch
        // different keys, so their order does not matter.
        var tone = SsCategoryRoles.ShadowTone(categoryKey, category.Hex());
        if (tone is not null)
        {
            if (!claims.ContainsKey("shadowFill")) claims["shadowFill"] = tone;
            if (!claims.ContainsKey("shadowStroke")) claims["shadowStroke"] = tone;
        }
        return claims;
    }

    public static bool IsLineOverlay(SsPaletteCategory category)
        => category.Render == "single_line_overlay";
}
