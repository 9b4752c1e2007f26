using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>A category palette as stored in <c>presets/palettes/{id}.json</c>.</summary>
public sealed class SsPalette
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>True when a jurisdiction mandates these colours.</summary>
    [JsonPropertyName("mandated")] public bool Mandated { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }
    [JsonPropertyName("categories")] public List<SsPaletteCategory> Categories { get; set; } = new();
    [JsonPropertyName("night_shade")] public SsPaletteNightShade? NightShade { get; set; }
}

/// <summary>
/// One category of a palette. Its stated colours and <see cref="Style"/> entries are the
/// properties it claims: every layer of the category paints them.
/// </summary>
public sealed class SsPaletteCategory
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("render")] public string? Render { get; set; }
    /// <summary>Mass fill; empty when not stated.</summary>
    [JsonPropertyName("rgb")] public List<int> Rgb { get; set; } = new();
    [JsonPropertyName("shadow_rgb")] public List<int>? ShadowRgb { get; set; }
    [JsonPropertyName("outline_rgb")] public List<int>? OutlineRgb { get; set; }
    [JsonPropertyName("style")] public Dictionary<string, JsonElement>? Style { get; set; }
    /// <summary>Slot in the casting order, when the palette states one.</summary>
    [JsonPropertyName("chain")] public int? Chain { get; set; }

    /// <summary>The mass fill as <c>#RRGGBB</c>, or null when not stated.</summary>
    public string? Hex() => SsPaletteNightShade.HexOf(Rgb);

    /// <summary>Every property this category states, by layer field name.</summary>
    public Dictionary<string, object> Claims()
    {
        var claims = new Dictionary<string, object>(StringComparer.Ordinal);
        if (Hex() is { } fill) claims["massFill"] = fill;
        if (SsPaletteNightShade.HexOf(ShadowRgb) is { } shadow) claims["shadowFill"] = shadow;
        if (SsPaletteNightShade.HexOf(OutlineRgb) is { } outline) claims["shadowStroke"] = outline;
        foreach (var (field, v) in Style ?? new())
        {
            object? value = v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.TryGetInt32(out var i) ? (object)i : v.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            };
            if (value is not null) claims[field] = value;
        }
        return claims;
    }
}

/// <summary>The shade laid over a frame when the sun is down.</summary>
public sealed class SsPaletteNightShade
{
    [JsonPropertyName("rgb")] public List<int> Rgb { get; set; } = new();
    /// <summary>0-100.</summary>
    [JsonPropertyName("opacity")] public int Opacity { get; set; }

    public string? Hex() => HexOf(Rgb);

    internal static string? HexOf(List<int>? rgb) =>
        rgb is { Count: 3 } ? $"#{Math.Clamp(rgb[0], 0, 255):X2}{Math.Clamp(rgb[1], 0, 255):X2}{Math.Clamp(rgb[2], 0, 255):X2}" : null;
}
