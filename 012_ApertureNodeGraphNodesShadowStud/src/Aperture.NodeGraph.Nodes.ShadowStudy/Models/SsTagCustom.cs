using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// Codec for the custom tag designer. The model classes below ride the node
/// parameter state as one JSON string. Reads fall back to defaults rather
/// than throwing.
/// </summary>
public static class SsTagJson
{
    /// <summary>
    /// Property names lower-camel and write-null-omitted so the file stays
    /// hand-editable. Reading is case-insensitive as a safety net.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}

/// <summary>The content element kinds.</summary>
public static class SsTagKind
{
    public const string Text = "text";
    public const string DateTime = "datetime";
    public const string Legend = "legend";
    public const string ScaleBar = "scalebar";
    public const string North = "north";
    public const string Image = "image";
}

/// <summary>A tag text with its hover tip; a bare string converts with an empty tip.</summary>
public readonly record struct SsTagNote(string Text, string Tip)
{
    public static implicit operator SsTagNote(string text) => new(text, "");
}

/// <summary>The mat around the image: margins in percent, a single #RRGGBB colour and a 0..100 opacity.</summary>
public sealed class SsTagMat
{
    /// <summary>Size the mat from content (default) rather than from the manual margins.</summary>
    public bool Auto { get; set; } = true;

    public double PaddingPct { get; set; } = 1.2;

    public double TopPct { get; set; }
    public double RightPct { get; set; }
    public double BottomPct { get; set; }
    public double LeftPct { get; set; }
    public double MinPct { get; set; }

    /// <summary>"#RRGGBB" or the sentinel "transparent".</summary>
    public string Background { get; set; } = "transparent";

    public int Opacity { get; set; } = 100;

    public SsTagMat Copy() => new()
    {
        Auto = Auto,
        TopPct = TopPct,
        RightPct = RightPct,
        BottomPct = BottomPct,
        LeftPct = LeftPct,
        MinPct = MinPct,
        PaddingPct = PaddingPct,
        Background = Background,
        Opacity = Opacity
    };
}

/// <summary>
/// Global type defaults. SizePct is a percentage; LineHeightEm and
/// LetterSpacingEm are em multipliers.
/// </summary>
public sealed class SsTagType
{
    public string FontFamily { get; set; } = "Segoe UI";
    public double SizePct { get; set; } = 2;
    public int Weight { get; set; } = 400;
    public bool Italic { get; set; }
    public string Color { get; set; } = "#000000";
    public double LetterSpacingEm { get; set; }
    public double LineHeightEm { get; set; } = 1.25;

    /// <summary>
    /// Element override layered onto these defaults: present fields win, absent
    /// fall through.
    /// </summary>
    public SsTagType Merge(SsTagTypeOverride over)
    {
        if (over == null)
        {
            return this;
        }
        return new SsTagType
        {
            FontFamily = over.FontFamily ?? FontFamily,
            SizePct = over.SizePct ?? SizePct,
            Weight = over.Weight ?? Weight,
            Italic = over.Italic ?? Italic,
            Color = over.Color ?? Color,
            LetterSpacingEm = over.LetterSpacingEm ?? LetterSpacingEm,
            LineHeightEm = over.LineHeightEm ?? LineHeightEm
        };
    }
}

/// <summary>
/// Per-element type override; null on a field means "use the global value".
/// </summary>
public sealed class SsTagTypeOverride
{
    public string FontFamily { get; set; }
    public double? SizePct { get; set; }
    public int? Weight { get; set; }
    public bool? Italic { get; set; }
    public string Color { get; set; }
    public double? LetterSpacingEm { get; set; }
    public double? LineHeightEm { get; set; }

    public SsTagTypeOverride Clone() => new()
    {
        FontFamily = FontFamily,
        SizePct = SizePct,
        Weight = Weight,
        Italic = Italic,
        Color = Color,
        LetterSpacingEm = LetterSpacingEm,
        LineHeightEm = LineHeightEm
    };
}
