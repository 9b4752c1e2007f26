using System.Text.Json;
using Aperture.NodeGraph.Core;

namespace Aperture.NodeGraph.Shell.Models;

/// <summary>Layout settings; unset values fall back to the enclosing section or form.</summary>
public sealed class FormStyle
{
    /// <summary>stack (default) or table.</summary>
    public string? Layout { get; set; }
    public int? Spacing { get; set; }
    public int? Padding { get; set; }
    public int? Width { get; set; }
    public int? LabelWidth { get; set; }
    public int? ItemSpacing { get; set; }
    public int? GroupSpacing { get; set; }
    public int? ItemPadding { get; set; }
}

public static class StyleResolver
{
    /// <summary>The child's settings over the parent's; null when both are.</summary>
    public static FormStyle? Merge(FormStyle? parent, FormStyle? child)
    {
        // When either side is null, the other is returned as the same instance, not a copy. Only
        // the both-present case allocates. Example: Merge(null, s) returns s itself, so editing
        // the result edits s.
        if (parent is null || child is null) return child ?? parent;
        return new FormStyle
        {
            Layout = child.Layout ?? parent.Layout,
            Spacing = child.Spacing ?? parent.Spacing,
            Padding = child.Padding ?? parent.Padding,
            Width = child.Width ?? parent.Width,
            LabelWidth = child.LabelWidth ?? parent.LabelWidth,
            ItemSpacing = child.ItemSpacing ?? parent.ItemSpacing,
            GroupSpacing = child.GroupSpacing ?? parent.GroupSpacing,
            ItemPadding = child.ItemPadding ?? parent.ItemPadding,
        };
    }

    /// <summary>Reads a <c>core.form.style</c> node's Style output (a dictionary or JSON object); null for anything else.</summary>
    public static FormStyle? FromDictionary(object? raw)
    {
        // Keys are copied into a case-insensitive map, so "spacing" and "Spacing" both bind. A
        // source holding the same key in two casings throws ArgumentException here.
        var d = raw switch
        {
            IDictionary<string, object?> dict => new Dictionary<string, object?>(dict, StringComparer.OrdinalIgnoreCase),
            JsonElement { ValueKind: JsonValueKind.Object } je => je.EnumerateObject()
                .ToDictionary(p => p.Name, p => JsonElementHelper.Unwrap(p.Value), StringComparer.OrdinalIgnoreCase),
            _ => null,
        };
        // Null, arrays, strings and other JSON kinds give null rather than an empty style, so
        // Merge falls back to the parent entirely.
        if (d is null) return null;
        return new FormStyle
        {
            Layout = d.GetValueOrDefault("Layout")?.ToString(),
            Spacing = Int(d, "Spacing"),
            Padding = Int(d, "Padding"),
            Width = Int(d, "Width"),
            LabelWidth = Int(d, "LabelWidth"),
            ItemSpacing = Int(d, "ItemSpacing"),
            GroupSpacing = Int(d, "GroupSpacing"),
            ItemPadding = Int(d, "ItemPadding"),
        };
    }

    /// <summary>
    /// Fractional values truncate toward zero: 12.7 gives 12, and "-3.9" gives -3. Strings parse
    /// with the invariant culture, so "1.5" reads the same under any locale. No clamping is
    /// applied, and bools or other types give null.
    /// </summary>
    private static int? Int(Dictionary<string, object?> d, string key) => d.GetValueOrDefault(key) switch
    {
        int i => i,
        long l => (int)l,
        double x => (int)x,
        float f => (int)f,
        JsonElement { ValueKind: JsonValueKind.Number } je => (int)je.GetDouble(),
        string s when double.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var x) => (int)x,
        _ => null,
    };
}
