using System.Text.Json.Serialization;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;

/// <summary>
/// Everything that decides what the legacy capture renders, beyond the geometry. A single value rather than
/// more positional parameters, so the capture pipeline's signature stops growing with every new output switch.
/// </summary>
public sealed class SsLegacyCaptureOptions
{
    /// <summary>The saved display mode the <c>ShadowShaded</c> pass runs under; see <see cref="WithShadedMode"/>.</summary>
    public const string ShadedModeName = "ShadowShaded";

    /// <summary>
    /// JsonInclude lets the JSON round-trip set this property through its private setter.
    /// </summary>
    [JsonInclude]
    public int ShadowMaskSoftness { get; private set; } = 32;
    [JsonInclude]
    public int StrokeAaPasses { get; private set; } = 3;

    /// <summary>
    /// Render (and serialise) the debug route images alongside the capture. Off by default: it costs
    /// extra memory and time per capture.
    /// </summary>
    [JsonInclude]
    public bool CaptureDebug { get; private set; }

    /// <summary>
    /// Render the shaded view at the shadow map's own extent instead of the viewport's.
    /// </summary>
    [JsonInclude]
    public bool MatchCaptureFrustum { get; private set; }

    /// <summary>
    /// Percentage scale on the capture surface (resolution only; the render frustum and FOV are unchanged).
    /// </summary>
    [JsonInclude]
    public int CaptureScalePercent { get; private set; } = 200;

    /// <summary>
    /// Percentage scale applied on the shadow-mask memory budget. 200 is the default.
    /// </summary>
    [JsonInclude]
    public int ShadowScalePercent { get; private set; } = 200;

    /// <summary>
    /// The viewport display mode the <c>ShadowShaded</c> pass runs under. Default is the literal
    /// <c>ShadowShaded</c>.
    /// </summary>
    [JsonInclude]
    public string ShadedDisplayMode { get; private set; } = SsLegacyCaptureOptions.ShadedModeName;

    /// <summary>
    /// Whether opaque geometry is drawn through the view pipeline: <c>1</c> on, <c>0</c> off, <c>-1</c> keeps the current setting.
    /// </summary>
    [JsonInclude]
    public int ViewPipelineOpaque { get; private set; } = -1;

    /// <summary>
    /// The device the shadow trace may run on: <c>"auto"</c> (the default), <c>"cpu"</c> or <c>"gpu"</c>.
    /// </summary>
    [JsonInclude]
    public string TraceDevice { get; private set; } = "auto";

    /// <summary>Largest side of the per-pass capture bitmap, in pixels.</summary>
    [JsonInclude]
    public int CaptureMaxDimension { get; private set; } = 16384;

    /// <summary>
    /// 1-based index of this frame within a record tour; 1 outside one. It drives the progress readout only —
    /// never the image.
    /// </summary>
    [JsonIgnore]
    public int TagFrameIndex { get; private set; } = 1;

    /// <summary>Frames in the record tour this capture belongs to; 1 outside one.</summary>
    [JsonIgnore]
    public int TagFrameCount { get; private set; } = 1;

    /// <summary>Canonical export frame for timestamp and scale-bar placement.</summary>
    [JsonIgnore]
    public SsExportFrame ExportFrame { get; private set; }

    /// <summary>The tag layout used for timestamp and grid placement.</summary>
    [JsonIgnore]
    public SsTagLayout TagLayout { get; private set; }

    /// <summary>
    /// The tour plan the timestamp reads its on-screen position from; null when none is set.
    /// </summary>
    [JsonIgnore]
    public SsTagPlan TagPlan { get; private set; }

    /// <summary>The site for optional tag dates and orientation.</summary>
    [JsonIgnore]
    public SsLocation TagLocation { get; private set; }

    /// <summary>
    /// Like every With* method except WithCaptureScale, this changes the instance itself and
    /// returns it for chaining.
    /// </summary>
    public SsLegacyCaptureOptions WithTags(SsTagLayout layout, SsLocation location)
    {
        TagLayout = layout;
        TagLocation = location;
        return this;
    }

    public SsLegacyCaptureOptions WithFrame(SsExportFrame frame)
    {
        // Reads the current TagLayout, so call WithTags first. Otherwise the scale-bar check runs
        // against the old layout, or none.
        ExportFrame = SsExportFrame.EnsureForScaleBar(frame, TagLayout);
        return this;
    }

    public SsLegacyCaptureOptions WithTagPlan(SsTagPlan plan)
    {
        TagPlan = plan;
        return this;
    }

    public SsLegacyCaptureOptions WithTagFrame(int index, int count)
    {
        TagFrameIndex = index;
        TagFrameCount = count;
        return this;
    }

    public SsLegacyCaptureOptions() { }    // parameterless — what the JSON round-trip needs

    /// <summary>
    /// A bare new SsLegacyCaptureOptions() binds to the parameterless constructor, so these
    /// defaults must stay equal to the property initializers.
    /// </summary>
    public SsLegacyCaptureOptions(int shadowMaskSoftness = 32, int strokeAaPasses = 3)
    {
        this.ShadowMaskSoftness = shadowMaskSoftness;
        this.StrokeAaPasses = strokeAaPasses;
    }

    /// <summary>
    /// A copy with the capture scale set to <paramref name="percent"/> (floored at 200), never above the
    /// current scale.
    /// </summary>
    public SsLegacyCaptureOptions WithCaptureScale(int percent)
    {
        // The only With* method that returns a copy. MemberwiseClone is shallow, so ExportFrame,
        // TagLayout, TagPlan and TagLocation stay shared with the original.
        var o = (SsLegacyCaptureOptions)MemberwiseClone();
        // The scale can only go down, and never below 200 unless the current scale already is.
        // Current 400 with 150 gives 200. Current 400 with 300 gives 300. Current 150 with 300
        // stays 150.
        o.CaptureScalePercent = Math.Min(CaptureScalePercent, Math.Max(200, percent));
        return o;
    }

    /// <summary>With the display mode the <c>ShadowShaded</c> pass runs under. Blank keeps <see cref="ShadedDisplayMode"/>.</summary>
    public SsLegacyCaptureOptions WithShadedMode(string shadedMode)
    {
        if (!string.IsNullOrWhiteSpace(shadedMode))
            ShadedDisplayMode = shadedMode.Trim();
        return this;
    }

    /// <summary>
    /// With the shadow-trace device the capture asks for — anything but <c>auto</c>, <c>cpu</c> or <c>gpu</c>
    /// keeps <see cref="TraceDevice"/>.
    /// </summary>
    public SsLegacyCaptureOptions WithTraceDevice(string device)
    {
        // Null counts as empty, and case is ignored, so "GPU" is accepted and stored as "gpu".
        string d = (device ?? "").Trim().ToLowerInvariant();
        if (d == "auto" || d == "cpu" || d == "gpu") TraceDevice = d;
        return this;
    }

    /// <summary>
    /// With capture tuning: <paramref name="captureScale"/> applies from 100 up and is capped at 800;
    /// <paramref name="strokeAa"/> (capped at 8) and <paramref name="maskSoftness"/> (capped at 255) apply when
    /// not negative. Values outside these keep the current setting.
    /// </summary>
    public SsLegacyCaptureOptions WithTuning(int captureScale, int strokeAa, int maskSoftness)
    {
        // Below 100, including the -1 sentinel, the setting is kept. 900 is stored as 800.
        if (captureScale >= 100) CaptureScalePercent = Math.Min(captureScale, 800);
        if (strokeAa >= 0) StrokeAaPasses = Math.Min(strokeAa, 8);
        if (maskSoftness >= 0) ShadowMaskSoftness = Math.Min(maskSoftness, 255);
        return this;
    }

    /// <summary>
    /// With the match-capture-frustum switch.
    /// −1 keeps the prior value (the same no-change sentinel <see cref="WithTuning"/> uses).
    /// </summary>
    public SsLegacyCaptureOptions WithFrustumMatch(int flag)
    {
        // Zero turns the switch off, and any positive value turns it on.
        if (flag >= 0) MatchCaptureFrustum = flag > 0;
        return this;
    }

    public SsLegacyCaptureOptions WithViewPipeline(int flag)
    {
        // Any positive flag is stored as 1, so the field only ever holds -1, 0 or 1.
        if (flag >= 0) ViewPipelineOpaque = flag > 0 ? 1 : 0;
        return this;
    }

}
