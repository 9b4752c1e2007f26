using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Which shadow layers a study needs, worked out once from the preset and the palette.
/// An empty set is returned when neither is given.
/// </summary>
public static class SsPresetCategories
{
    /// <summary>The criteria's receptors + the palette's own category keys + every receptor a
    /// condition trigger names. "named_sites" is never part of the set.</summary>
    public static IReadOnlySet<string> Wanted(SsJurisdictionPreset preset, SsPalette palette)
    {
        // Ordinal comparison makes keys case-sensitive. Non-blank keys are kept untrimmed, so " x"
        // and "x" are different entries.
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        if (preset is null && palette is null) return wanted;
        if (preset is not null)
        {
            AddEach(wanted, preset.Criteria, "receptor");
            foreach (var t in SsConditionalStudyEvaluator.TriggersOf(preset))
                AddReceptors(wanted, t.Condition);
        }

        // A null palette adds nothing and blank keys are skipped. named_sites is removed after
        // every source, so no source can bring it back.
        foreach (var c in palette?.Categories ?? new List<SsPaletteCategory>())
            if (!string.IsNullOrWhiteSpace(c.Key)) wanted.Add(c.Key);
        // named_sites is a receipt section, not a shadow layer.
        wanted.Remove("named_sites");
        return wanted;
    }

    private static void AddEach(HashSet<string> into, System.Text.Json.JsonElement? array, string property)
    {
        // Anything but an array is ignored. So are non-object elements and property values that
        // are not strings or are blank.
        if (array is not { ValueKind: System.Text.Json.JsonValueKind.Array } arr) return;
        foreach (var e in arr.EnumerateArray())
            if (e.ValueKind == System.Text.Json.JsonValueKind.Object
                && e.TryGetProperty(property, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var s = v.GetString();
                if (!string.IsNullOrWhiteSpace(s)) into.Add(s);
            }
    }

    private static void AddReceptors(HashSet<string> into, System.Text.Json.JsonElement? condition)
    {
        if (condition is not { ValueKind: System.Text.Json.JsonValueKind.Object } c) return;
        // Only a "receptors" array counts. Non-string and blank entries are skipped.
        if (!c.TryGetProperty("receptors", out var rs) || rs.ValueKind != System.Text.Json.JsonValueKind.Array) return;
        foreach (var r in rs.EnumerateArray())
            if (r.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var s = r.GetString();
                if (!string.IsNullOrWhiteSpace(s)) into.Add(s);
            }
    }
}
