/*
 * Holds one layer's settings as read from and written to JSON: its identity, category flags,
 * shadow, mass and curve styling, preview and shadow-role switches, and counts. Each property maps
 * to a camelCase key through JsonPropertyName, and an absent key leaves the initializer's default
 * in place. Most integer and double style fields go through the lenient converters at the end of
 * the file. These turn numbers, numeric strings and booleans into values and read anything else as
 * 0 instead of failing.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

public sealed class LayerRecord
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";
    [JsonPropertyName("name")]
    public string Name { get; set; } = "Layer";
    /// <summary>Layer category; empty when none is set.</summary>
    [JsonPropertyName("category")]
    public string Category { get; set; } = "";
    /// <summary>True when <see cref="Category"/> was assigned automatically.</summary>
    [JsonPropertyName("categoryAuto")]
    public bool CategoryAuto { get; set; }
    [JsonPropertyName("categoryChosen")]
    public bool CategoryChosen { get; set; }
    [JsonPropertyName("categoryDeclared")]
    public bool CategoryDeclared { get; set; }
    [JsonPropertyName("shadowFill")]
    public string ShadowFill { get; set; } = "#000000";
    /// <summary>
    /// Through LenientIntConverter, the values "75", 74.6 and true read as 75, 75 and 1.
    /// </summary>
    [JsonPropertyName("shadowOpacity")]
    [JsonConverter(typeof(LenientIntConverter))]
    public int ShadowOpacity { get; set; } = 50;
    [JsonPropertyName("shadowStroke")]
    public string ShadowStroke { get; set; } = "#000000";
    [JsonPropertyName("shadowStrokeOpacity")]
    [JsonConverter(typeof(LenientIntConverter))]
    public int ShadowStrokeOpacity { get; set; } = 100;
    [JsonPropertyName("shadowStrokeWeight")]
    [JsonConverter(typeof(LenientIntConverter))]
    public int ShadowStrokeWeight { get; set; } = 0;
    /// <summary>Optional per-layer colour, hex <c>#RRGGBB</c>, or empty.</summary>
    [JsonPropertyName("areaLabelColor")]
    public string AreaLabelColor { get; set; } = "";
    [JsonPropertyName("massFill")]
    public string MassFill { get; set; } = "#3A3A3A";
    [JsonPropertyName("massStroke")]
    public string MassStroke { get; set; } = "#FF000000";
    [JsonPropertyName("massStrokeWeight")]
    [JsonConverter(typeof(LenientIntConverter))]
    public int MassStrokeWeight { get; set; } = 0;
    [JsonPropertyName("massEdgeColor")]
    public string MassEdgeColor { get; set; } = "#000000";
    [JsonPropertyName("massEdgeWeight")]
    [JsonConverter(typeof(LenientIntConverter))]
    public int MassEdgeWeight { get; set; } = 0;
    /// <summary>Stroke settings for the layer's 2D curves: weight, colour (hex or empty) and dash mode.</summary>
    [JsonPropertyName("curveWeight")]
    [JsonConverter(typeof(LenientIntConverter))]
    public int CurveWeight { get; set; } = 1;
    [JsonPropertyName("curveColor")]
    public string CurveColor { get; set; } = "";
    [JsonPropertyName("curveDash")]
    public string CurveDash { get; set; } = "";
    /// <summary>Dash length in millimetres.</summary>
    [JsonPropertyName("curveDashMm")]
    [JsonConverter(typeof(LenientDoubleConverter))]
    public double CurveDashMm { get; set; } = 3;
    /// <summary>Gap length in millimetres.</summary>
    [JsonPropertyName("curveGapMm")]
    [JsonConverter(typeof(LenientDoubleConverter))]
    public double CurveGapMm { get; set; } = 2;
    /// <summary>
    /// The JSON key previewOutlines binds to PreviewObject, so the C# and JSON names differ here.
    /// </summary>
    [JsonPropertyName("previewOutlines")]
    public bool PreviewObject { get; set; } = true;
    [JsonPropertyName("previewShadow")]
    public bool PreviewShadow { get; set; } = true;
    [JsonPropertyName("receivesShadow")]
    public bool ReceivesShadow { get; set; } = true;
    [JsonPropertyName("visible")]
    public bool Visible { get; set; } = true;
    [JsonPropertyName("drawn")]
    public bool Drawn { get; set; } = true;
    /// <summary>Explicit caster rank; -1 (default) = unranked.</summary>
    [JsonPropertyName("casterRank")]
    public int CasterRank { get; set; } = -1;
    [JsonPropertyName("ghost")]
    public bool Ghost { get; set; }
    [JsonPropertyName("caster")]
    public bool Caster { get; set; }
    /// <summary>
    /// Being nullable, an absent or null key leaves this null, which is distinct from an explicit
    /// false.
    /// </summary>
    [JsonPropertyName("occludes")]
    public bool? Occludes { get; set; }
    [JsonPropertyName("analyzeGeometric")]
    public bool AnalyzeGeometric { get; set; }
    [JsonPropertyName("cutaway")]
    public bool Cutaway { get; set; }
    [JsonPropertyName("castingAuto")]
    public bool CastingAuto { get; set; }
    [JsonPropertyName("analyzeAuto")]
    public bool AnalyzeAuto { get; set; }
    /// <summary>
    /// CasterRank, Depth and the two counts are read with the serializer's own int handling, not
    /// the lenient converters.
    /// </summary>
    [JsonPropertyName("depth")]
    public int Depth { get; set; }
    [JsonPropertyName("objectCount")]
    public int ObjectCount { get; set; }
    [JsonPropertyName("curveCount")]
    public int CurveCount { get; set; }
}

/// <summary>Reads a double from a number, a numeric string or a boolean; anything else reads as 0.</summary>
public sealed class LenientDoubleConverter : JsonConverter<double>
{
    /// <summary>
    /// Consumes exactly one JSON value, whatever its token type, leaving the reader on that value's
    /// last token.
    /// </summary>
    public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                return reader.TryGetDouble(out var number) ? number : 0;
            case JsonTokenType.String:
                // Parsing uses the invariant culture with NumberStyles.Float, so "1.5" reads as
                // 1.5, while "1,5" or "abc" reads as 0.
                return double.TryParse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : 0;
            case JsonTokenType.True:
                return 1;
            case JsonTokenType.False:
            case JsonTokenType.Null:
                return 0;
            default:
                // For an object or array, Skip advances past the whole nested value so the
                // properties after it still deserialize.
                reader.Skip();
                return 0;
        }
    }

    /// <summary>
    /// Writes a plain number, so a value read from a string or boolean is written back as a number.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value);
}

/// <summary>Reads an int from a number (rounded), a numeric string or a boolean; anything else reads as 0.</summary>
public sealed class LenientIntConverter : JsonConverter<int>
{
    /// <summary>
    /// Delegates to LenientDoubleConverter and rounds with Math.Round's default to-even rule, so
    /// 2.5 reads as 2, 3.5 as 4 and "2.6" as 3.
    /// </summary>
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        (int)Math.Round(new LenientDoubleConverter().Read(ref reader, typeof(double), options));

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value);
}
