using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// User-authored tag element carried through the <c>tag-definition</c> wire. One class holds
/// all kind payloads as nullable members.
/// </summary>
public sealed class SsTagElement
{
    /// <summary>
    /// Element id — the join key between the authored list and the stamped geometry.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Element kind — one of: "text", "date", "north", "legend", "scale", "image".
    /// </summary>
    public string Kind { get; set; } = "text";

    /// <summary>
    /// Snap target slot; defaults to "mat-bottom".
    /// </summary>
    public string Slot { get; set; } = "mat-bottom";

    /// <summary>
    /// Composition order within a slot — lower first.
    /// </summary>
    public int Order { get; set; }

    /// <summary>
    /// Padding as a percentage of the output width.
    /// </summary>
    public double PaddingPct { get; set; }

    /// <summary>
    /// Element-level X offset from the slot anchor, as a percentage of the output WIDTH.
    /// </summary>
    public double OffsetXPct { get; set; }

    /// <summary>
    /// Element-level Y offset from the slot anchor, as a percentage of the output HEIGHT.
    /// </summary>
    public double OffsetYPct { get; set; }

    /// <summary>
    /// Optional per-element type-size override. Null = inherit.
    /// </summary>
    public SsTagTypeOverride? Type { get; set; }

    /// <summary>
    /// Legacy element alignment ("left"/"center"/"right"), carried verbatim. JSON spelling is
    /// the bare <c>"align"</c>, hence the explicit <see cref="JsonPropertyNameAttribute"/>.
    /// </summary>
    [JsonPropertyName("align")]
    public string? LegacyAlign { get; set; }

    // -----------------------------------------------------------------------------------------
    // Per-kind sub-specs
    // -----------------------------------------------------------------------------------------

    /// <summary>
    /// Payload for the "text" kind.
    /// </summary>
    public SsTagTextSpec? Text { get; set; }

    /// <summary>
    /// Payload for the "date" kind.
    /// </summary>
    public SsTagDateSpec? Date { get; set; }

    /// <summary>
    /// Payload for the "legend" kind.
    /// </summary>
    public SsTagLegendSpec? Legend { get; set; }

    /// <summary>
    /// Payload for the "scale" kind.
    /// </summary>
    public SsTagScaleSpec? Scale { get; set; }

    /// <summary>
    /// Payload for the "north" kind.
    /// </summary>
    public SsTagNorthSpec? North { get; set; }

    /// <summary>
    /// Payload for the "image" kind.
    /// </summary>
    public SsTagImageSpec? Image { get; set; }

    /// <summary>
    /// System.Text.Json creates the element through this public parameterless constructor and then
    /// sets only the properties present in the JSON. Any property missing from the input keeps its
    /// initializer default, such as Kind "text" and Slot "mat-bottom".
    /// </summary>
    public SsTagElement() { }
}

/// <summary>
/// Payload for the "image" element kind.
/// </summary>
public sealed class SsTagImageSpec
{
    /// <summary>
    /// Name of the layer the overlay's stroke color is sourced from — null/empty = default.
    /// </summary>
    public string? SourceName { get; set; }

    /// <summary>
    /// Height as a percentage of the output HEIGHT.
    /// </summary>
    public double HeightPct { get; set; } = 5.0;

    /// <summary>
    /// Encoded image bytes, base64-encoded. Empty = unset.
    /// </summary>
    public string Data { get; set; } = "";
}

// -----------------------------
// Per-kind sub-specs
// -----------------------------

public sealed class SsTagTextSpec
{
    public string Value { get; set; } = "";
}

public sealed class SsTagDateSpec
{
    public string Preset { get; set; } = "long";
    public string Pattern { get; set; } = "yyyy-MM-dd HH:mm";

    /// <summary>
    /// Whether the time zone label is shown with the date.
    /// </summary>
    public bool ShowTimeZone { get; set; }
}

public sealed class SsTagLegendSpec
{
    /// <summary>
    /// Linework is off by default while mass and shadow are on. A legend payload read from JSON
    /// that omits any of these flags keeps these defaults.
    /// </summary>
    public bool ShowLinework { get; set; }
    public bool ShowMass { get; set; } = true;
    public bool ShowShadow { get; set; } = true;
}

public sealed class SsTagScaleSpec
{
    public double TargetWidthPct { get; set; } = 20.0;

    /// <summary>
    /// Scale bar style.
    /// </summary>
    public string Style { get; set; } = "ladder";

    /// <summary>
    /// Scale bar unit; "auto" lets the renderer choose.
    /// </summary>
    public string Unit { get; set; } = "auto";

    /// <summary>
    /// Scale bar increments selector.
    /// </summary>
    public string Increments { get; set; } = "toronto";

    public bool ShowRatio { get; set; } = true;

    public bool GraduatedLabels { get; set; }
}

public sealed class SsTagNorthSpec
{
    public string Style { get; set; } = "needle";

    public double SizeEm { get; set; } = 3.0;
}

// -----------------------------
// Producer facts
// -----------------------------

/// <summary>
/// Facts from the shadow cast that the tag geometry build needs, distilled by the producer
/// into plain values.
/// </summary>
public sealed class SsTagFacts
{
    /// <summary>
    /// The shadow cast's local wall-clock date and time.
    /// </summary>
    public DateTime WallClock { get; set; }

    /// <summary>
    /// The shadow cast's UTC offset in hours.
    /// </summary>
    public double UtcOffsetHours { get; set; }

    /// <summary>
    /// Time zone label (empty allowed).
    /// </summary>
    public string TimeZoneLabel { get; set; } = "";

    /// <summary>
    /// Location name (empty allowed).
    /// </summary>
    public string LocationName { get; set; } = "";

    /// <summary>
    /// From the producer document (empty allowed).
    /// </summary>
    public string DocumentName { get; set; } = "";

    /// <summary>
    /// From the producing viewport (empty allowed).
    /// </summary>
    public string ViewName { get; set; } = "";

    public bool IsParallel { get; set; }

    /// <summary>
    /// Metres per output pixel, when known.
    /// </summary>
    public double? MetresPerPixel { get; set; }

    public bool SunIsDown { get; set; }

    /// <summary>
    /// North angle in radians, when known.
    /// </summary>
    public double? NorthAngleRad { get; set; }

    /// <summary>
    /// Where the north angle came from; "none" when unknown.
    /// </summary>
    public string NorthSource { get; set; } = "none";

    /// <summary>
    /// These are degrees, while NorthAngleRad is in radians, so convert one of them before
    /// combining the two.
    /// </summary>
    public double SunAzimuthDeg { get; set; }
    public double SunAltitudeDeg { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    /// <summary>
    /// Output width in pixels. A percentage of the output width, such as OffsetXPct 5, comes to 100
    /// pixels when this is 2000. Both sizes stay 0 unless the producer sets them.
    /// </summary>
    public int OutputWidth { get; set; }
    public int OutputHeight { get; set; }
    public int LayerCount { get; set; }

    /// <summary>
    /// Sheet width in millimetres.
    /// </summary>
    public double SheetWidthMm { get; set; }

    public bool ScaleIsExact { get; set; }

    /// <summary>
    /// Unit system name (empty allowed).
    /// </summary>
    public string UnitSystemName { get; set; } = "";

    /// <summary>
    /// Model units to metres conversion factor.
    /// </summary>
    public double LinToM { get; set; } = 1.0;

    /// <summary>
    /// Frame index (1..FrameCount).
    /// </summary>
    public int FrameIndex { get; set; } = 1;

    /// <summary>
    /// Together with FrameIndex, this defaults to a single frame, 1 of 1. FrameIndex is 1-based, so
    /// the last frame has FrameIndex equal to FrameCount.
    /// </summary>
    public int FrameCount { get; set; } = 1;

    /// <summary>
    /// Legend rows; empty when none were produced.
    /// </summary>
    public List<SsTagLegendRow> LegendRows { get; set; } = new();
}
