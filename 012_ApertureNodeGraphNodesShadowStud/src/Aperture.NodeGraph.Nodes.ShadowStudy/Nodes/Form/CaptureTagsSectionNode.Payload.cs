using System.Text.Json;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Form;

public sealed partial class CaptureTagsSectionNode
{
    /// <summary>
    /// The section's value as the tag composer reads it: the layout and frame (what <see cref="ReduceToInput"/>
    /// keeps), the render size, the scene the facts describe, the live view, the scale (metres per pixel, the sheet
    /// ratio and the nearest standard one), the legend rows, the fonts and tokens on offer, and the notes.
    /// </summary>
    private static string BuildPayloadJson(SsTagLayout layout, SsExportFrame frame, SsTagFacts facts,
        OutputSettings? settings, SsJurisdictionPreset? preset)
    {
        // Scale denominator from ground width over sheet width. For example, 0.5 m/px × 2000 px ×
        // 1000 / 400 mm gives 2500, which is 1:2500. It stays null unless all three inputs are
        // positive.
        double? ratio = facts.MetresPerPixel is > 0 && facts.SheetWidthMm > 0 && facts.OutputWidth > 0
            ? facts.MetresPerPixel.Value * facts.OutputWidth * 1000 / facts.SheetWidthMm
            : null;
        // Only a positive ratio is snapped to the standard ladder.
        int? nearest = ratio is > 0 ? SsTagScaleLadder.NearestStandardScale(ratio.Value) : null;
        // Layout and view warnings come first, followed by the jurisdiction's deliverable notes.
        List<SsTagNote> notes = Warnings(layout, facts, frame);
        notes.AddRange(DeliverableNotes(layout, preset, layout.HasKind(SsTagKind.ScaleBar), ratio, nearest));
        // Without settings the render size is sent as 0 × 0.
        return JsonSerializer.Serialize(new
        {
            layout,
            frame,
            render = new { w = settings?.Width ?? 0, h = settings?.Height ?? 0 },
            scene = SceneStamp(facts),
            viewport = ViewportInfo(),
            metresPerPixel = facts.MetresPerPixel,
            ratio,
            nearest,
            legend = facts.LegendRows,
            fonts = SsTagFonts.Families(),
            tokens = SsTagTokens.Names,
            notes,
            summary = Summarise(layout),
        }, SsTagJson.Options);
    }
}
