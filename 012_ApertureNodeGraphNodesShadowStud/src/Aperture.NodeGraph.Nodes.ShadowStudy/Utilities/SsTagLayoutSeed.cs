using System.Text.Json;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Default tag layout a jurisdiction preset seeds a Figure with when no
/// layout has been authored yet.
///
/// The seed is a genuine <b>starting point</b>: a title/date pair across the
/// top corners, plus the scale bar, legend and north arrow when the
/// deliverable asks for them, and nothing else.
/// </summary>
internal static class SsTagLayoutSeed
{
    /// <summary>
    /// The seed layout for a preset, or null when there is no preset.
    /// </summary>
    public static SsTagLayout? For(SsJurisdictionPreset? preset, JsonElement? inheritedDeliverable = null)
    {
        // No preset means no seed, even when an inherited deliverable is supplied.
        if (preset is null) return null;
        // The preset's own deliverable wins; without one, the inherited
        // deliverable drives the scale bar, legend and north arrow.
        var d = preset.Deliverable ?? inheritedDeliverable;

        var layout = new SsTagLayout();
        // Order advances only when an element is added, so it stays contiguous from zero. For
        // example, with no scale bar or legend the order runs title 0, date-time 1, north arrow 2.
        var order = 0;
        layout.Mat.Background = "white";

        // The title and date-time are always seeded. Only the three elements below depend on the
        // deliverable.
        layout.Elements.Add(new SsTagElement
        {
            Id = "seed-title", Kind = "text", Slot = "mat-top-start", Order = order++,
            Text = new SsTagTextSpec { Value = "{location}" },
            Type = SsTagTypeDefaults.For("title"),
        });
        layout.Elements.Add(new SsTagElement
        {
            Id = "seed-datetime", Kind = "datetime", Slot = "mat-top-end", Order = order++,
            Date = new SsTagDateSpec { Preset = "long", ShowTimeZone = true },
            Type = SsTagTypeDefaults.For("datetime"),
        });

        if (SsDeliverableValidator.ScaleBarIncrementsM(d) is not null || WantsStandardScale(d))
            layout.Elements.Add(new SsTagElement
            {
                Id = "seed-scalebar", Kind = "scalebar", Slot = "mat-bottom-start", Order = order++,
                Type = SsTagTypeDefaults.For("scalebar"),
                Scale = new SsTagScaleSpec { Style = "ladder", Increments = "toronto" },
            });

        if (Flag(d, "colour_required"))
            layout.Elements.Add(new SsTagElement
            {
                Id = "seed-legend", Kind = "legend", Slot = "mat-right-start", Order = order++,
                Type = SsTagTypeDefaults.For("legend"),
                Legend = new SsTagLegendSpec { ShowLinework = true },
            });

        // Only an asserted requirement seeds the mark: a key that is present
        // but not true must never paint a stray arrow.
        if (Flag(d, "north_arrow_required"))
            layout.Elements.Add(new SsTagElement
            {
                Id = "seed-north", Kind = "north", Slot = "mat-bottom-end", Order = order++,
                North = new SsTagNorthSpec { Style = "arrow", SizeEm = 2 },
            });

        return layout;
    }

    private static bool WantsStandardScale(JsonElement? deliverable)
        => Flag(deliverable, "standard_metric_scale");

    /// <summary>
    /// Only the JSON literal true counts. A missing deliverable, a missing key, the string "true"
    /// or the number 1 all read as false.
    /// </summary>
    private static bool Flag(JsonElement? deliverable, string field)
        => deliverable is { } d && d.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.True;

    // --- persistence: layout + frame travel together in one string ----------

    public static string ToStoredValue(SsTagLayout layout, SsExportFrame? frame)
        => JsonSerializer.Serialize(new { layout, frame }, SsTagJson.Options);

    /// <summary>
    /// Read a stored pair; both parts default to null. Tolerant by design:
    /// unreadable input yields (null, null) rather than throwing.
    /// </summary>
    public static (SsTagLayout? Layout, SsExportFrame? Frame) FromStoredValue(string? json)
    {
        // Null, empty or whitespace-only input returns before parsing is attempted.
        if (string.IsNullOrWhiteSpace(json)) return (null, null);
        try
        {
            // Each part is re-parsed from its raw text, so the results do not depend on this
            // document after it is disposed.
            using var doc = JsonDocument.Parse(json);
            SsTagLayout? layout = null;
            SsExportFrame? frame = null;
            // The two keys are independent: a missing key leaves only that part null.
            if (doc.RootElement.TryGetProperty("layout", out var l))
                layout = SsTagLayout.Parse(l.GetRawText());
            if (doc.RootElement.TryGetProperty("frame", out var f))
                frame = SsExportFrame.Parse(f.GetRawText());
            return (layout, frame);
        }
        catch
        {
            // A failure while reading either part discards both, even one that had already parsed.
            return (null, null);
        }
    }
}
