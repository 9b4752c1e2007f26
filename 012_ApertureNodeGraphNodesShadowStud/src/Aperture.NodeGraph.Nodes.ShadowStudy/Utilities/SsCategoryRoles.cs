using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// What a <c>LayerRecord.Category</c> says about its geometry. <c>Casts</c> is the category's
/// default casting behaviour; <c>ChainPosition</c> ranks a caster in the stack.
/// </summary>
public readonly record struct SsCategoryRole(bool Casts, int ChainPosition);

/// <summary>
/// Category → role, with chain slots resolved from a palette first, then the built-in table.
/// </summary>
public static class SsCategoryRoles
{
    private const int Subject = 1000;
    /// <summary>
    /// Newcomer slots run from 500 to 999 because the palette index is clamped to 499, so they stay
    /// below Subject.
    /// </summary>
    private const int Newcomer = 500; // every unknown category lands here or later

    public const string AsOfRightShadow = "#FF0000";

    /// <summary>
    /// A resolved palette's chain slot wins over every built-in; the analysed subject site takes the
    /// subject slot; a built-in casting category takes its chain position; anything else ranks
    /// from the newcomer slot by its palette order.
    /// </summary>
    public static int ChainSlotFor(SsPalette? palette, string category)
    {
        // A palette slot is clamped to 0–999, so it never reaches the subject slot.
        if (palette?.Categories.Find(c => c.Key == category)?.Chain is { } slot)
            return Math.Clamp(slot, 0, 999);
        if (string.Equals(category, "proposal_subject_site", StringComparison.Ordinal))
            return Subject;
        // Non-casting built-ins carry -1 and fall through here, so they rank in the newcomer range
        // instead.
        if (For(category) is { Casts: true } role)
            return role.ChainPosition;
        int index = palette?.Categories.FindIndex(c => c.Key == category) ?? -1;
        // A category absent from the palette ranks as index 0, which gives slot 500. Palette index
        // 7 gives 507, and index 600 gives 999.
        return Newcomer + Math.Clamp(index < 0 ? 0 : index, 0, 499);
    }

    /// <summary>
    /// A written palette's casting/chain claims override the built-in table for the roles it owns;
    /// genuinely-unknown categories self-rank.
    /// </summary>
    /// <returns>Number of changes made to the layers' authoring.</returns>
    public static int Apply(IEnumerable<LayerRecord> layers, SsPalette? palette = null)
    {
        int applied = 0;
        foreach (var layer in layers)
        {
            if (layer == null) continue;
            var claims = SsPaletteApplier.ClaimsOf(palette, layer.Category);
            // A ghost never keeps a cutaway.
            if (layer.Ghost && layer.Cutaway) { layer.Cutaway = false; applied++; }
            // ownGhost is false here, so only a ghost claim zeroes the fill; the layer's own Ghost
            // flag leaves the opacity as it is.
            int opacity = GhostFillOpacity(claims, false, layer.ShadowOpacity);
            if (opacity != layer.ShadowOpacity) { layer.ShadowOpacity = opacity; applied++; }
            int weight = GhostOutlineWeight(claims, layer.ShadowStrokeWeight, layer.ShadowOpacity);
            if (weight != layer.ShadowStrokeWeight) { layer.ShadowStrokeWeight = weight; applied++; }
            // A caster claim of any type puts the palette in charge, and a non-bool claim defers
            // to the layer's own Caster. Caster itself is never rewritten here, and a false
            // verdict leaves the rank untouched.
            if (claims.ContainsKey("caster"))
            {
                if (SsCategoryStyle.Bool(claims, "caster", layer.Caster))
                    applied += Rank(layer, ChainSlotFor(palette, layer.Category));
            }
            else
            {
                // Track the built-in role only while the record leaves casting on auto.
                if (layer.CastingAuto && For(layer.Category) is { } builtIn && (builtIn.Casts || !layer.AnalyzeGeometric)
                    && layer.Caster != builtIn.Casts) { layer.Caster = builtIn.Casts; applied++; }
                // Blank categories keep their rank. Analysed layers are ranked even when not
                // casting. By the check above, a non-casting built-in never turns Caster off on an
                // analysed layer.
                if ((layer.Caster || layer.AnalyzeGeometric) && !string.IsNullOrWhiteSpace(layer.Category))
                    applied += Rank(layer, ChainSlotFor(palette, layer.Category));
            }
        }
        // Counts field changes, not layers: one layer can add up to four.
        return applied;
    }

    private static int Rank(LayerRecord layer, int slot)
    {
        // Only a real change counts, so an Apply that alters nothing returns zero.
        if (layer.CasterRank == slot) return 0;
        layer.CasterRank = slot;
        return 1;
    }

    /// <summary>The shadow tone a category resolves to: the as-of-right tone, the palette's tone
    /// for the analysed subject site, otherwise none.</summary>
    public static string? ShadowTone(string? category, string paletteHex)
        => category switch
        {
            "as_of_right"           => AsOfRightShadow,
            "proposal_subject_site" => paletteHex,
            _                       => null,
        };

    /// <summary>
    /// Built-ins only. With a palette, <see cref="Apply"/> lets it override these.
    /// </summary>
    public static SsCategoryRole? For(string? category)
    {
        // Ordinal lookup: keys must match the table exactly, including case. Null and blank
        // categories return null.
        if (string.IsNullOrWhiteSpace(category) || !Table.TryGetValue(category, out var role)) return null;
        return role;
    }

    /// <summary>Keys the table answers to.</summary>
    public static IReadOnlyCollection<string> Known => Table.Keys;

    /// <summary>A ghost (by claim, else by <paramref name="ownGhost"/>) has no shadow fill.</summary>
    public static int GhostFillOpacity(IReadOnlyDictionary<string, object> claims, bool ownGhost, int ownOpacity)
        => SsCategoryStyle.Bool(claims, "ghost", ownGhost) ? 0 : ownOpacity;

    /// <summary>A claimed ghost without fill keeps at least a hairline outline.</summary>
    public static int GhostOutlineWeight(IReadOnlyDictionary<string, object> claims, int current, int ownOpacity)
    {
        // A claimed ghost always resolves to fill 0, so the third test never holds once the first
        // passes. The result is 1 exactly when ghost is claimed true and current is 0 or less.
        if (!SsCategoryStyle.Bool(claims, "ghost", false) || current > 0
            || GhostFillOpacity(claims, false, SsCategoryStyle.Int(claims, "shadowOpacity", ownOpacity)) > 0)
            return current;
        return 1;
    }

    /// <summary>
    /// ChainPosition -1 marks a non-casting default, and ChainSlotFor never returns it. Casting
    /// positions stay below the newcomer range, apart from the subject at 1000.
    /// </summary>
    private static readonly Dictionary<string, SsCategoryRole> Table = new(StringComparer.Ordinal)
    {
        ["massing_existing"]      = new(true, 0),
        ["approved_not_built"]    = new(true, 1),
        ["under_construction"]    = new(true, 2),
        ["as_of_right"]           = new(true, 3),
        ["proposal_other_sites"]  = new(true, 4),
        ["proposal_subject_site"] = new(true, Subject),

        // Building classes.
        ["building_envelope"]     = new(true, 10),
        ["roof_lid"]              = new(true, 15),
        ["exterior_obstruction"]  = new(true, 20),
        ["glazing_opaque"]        = new(true, 30),
        ["interior_partition"]    = new(true, 40),
        ["fixed_furnishing"]      = new(true, 50),
        ["shading_fin"]           = new(true, 60),
        ["shading_louvre"]        = new(true, 61),
        ["shading_pergola"]       = new(true, 62),
        ["shading_canopy"]        = new(true, 63),

        // Site and context surfaces do not cast by default.
        ["park"]                  = new(false, -1),
        ["open_space"]            = new(false, -1),
        ["natural_area"]          = new(false, -1),
        ["schoolyard"]            = new(false, -1),
        ["community_garden"]      = new(false, -1),
        ["private_amenity"]       = new(false, -1),
        ["communal_amenity"]      = new(false, -1),
        ["public_realm"]          = new(false, -1),
        ["water"]                 = new(false, -1),
        ["road"]                  = new(false, -1),
        ["curb"]                  = new(false, -1),
        ["sidewalk"]              = new(false, -1),
        ["sidewalk_opposite"]     = new(false, -1),
        ["floor_area"]            = new(false, -1),
        ["work_plane"]            = new(false, -1),
        ["circulation"]           = new(false, -1),
        ["site_ground"]           = new(false, -1),
    };

    /// <summary>
    /// Categories with no default casting role, each with the reason.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NoDefault =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["soft_sites"] = "modelled as casting only if the study argues it",
            ["city_planner_proposed"] = "a scenario, not a fact about the site",
            ["under_appeal"] = "may or may not be part of the baseline being tested",
            ["heritage"] = "names a building as readily as a receptor",
            ["neighbouring_property"] = "names a building as readily as a receptor",
            ["named_sites"]          = "not geometry; excluded from every wanted set",
        };

    /// <summary>
    /// Every category some entry governs, built-in or without default. Derived from the two tables above.
    /// </summary>
    public static IReadOnlySet<string> Vocabulary { get; } =
        new HashSet<string>(Table.Keys.Concat(NoDefault.Keys), StringComparer.Ordinal);
}
