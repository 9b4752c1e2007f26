namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Result of the vexel-overlay-vs-shipped-cap render-parity probe. Passes when no vexel preview
/// stroke falls outside the shipped caps (StrayPreviewPx == 0), no segment was dropped
/// (DroppedSegments == 0), and the shipped cap is non-empty
/// (so the probe didn't vacuously pass because the caps were zeroed).
/// </summary>
public sealed record SsRenderParityReport(
    IReadOnlyList<SsRenderParityLayer> Layers,
    long StrayPreviewPx,       // vexel preview-stroke px inside NO shipped cap (cross-region/phantom)
    long MissingPreviewPx,     // shipped cap px with NO vexel preview stroke (uncovered cap)
    long PreviewStrokePx,      // total preview-stroke px (shadow + dropped) — context
    long CapStrokePx,          // total shipped-cap px (the amber-aura core the preview sits on)
    int DroppedSegments,       // onto-group shadow union-paths withheld (in no cap by construction)
    string? CsvPath,
    string Summary)
{
    /// <summary>True when there is a non-empty shipped baseline, no preview stroke falls outside it and
    /// no segment was dropped.</summary>
    public bool Passed => CapStrokePx > 0 && StrayPreviewPx == 0 && DroppedSegments == 0;
}
