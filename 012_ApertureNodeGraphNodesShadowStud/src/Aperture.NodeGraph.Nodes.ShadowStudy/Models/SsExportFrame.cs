using System.Text.Json;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// User-chosen sheet window for chart export.
/// </summary>
public sealed class SsExportFrame
{
    public bool Enabled { get; set; } = true;

    public double ScalePct { get; set; } = 100;

    public double CenterXNorm { get; set; } = 0.5;

    public double CenterYNorm { get; set; } = 0.5;

    /// <summary>
    /// Panel mode: "free" (free ScalePct/center) or "scale" (denominator lock).
    /// Legacy persisted JSON may use "ratio"; Parse maps it to scale.
    /// </summary>
    public string Mode { get; set; } = "free";

    public int ScaleDenominator { get; set; } = 1000;

    /// <summary>Sheet artboard width in mm (A3 landscape = 420 w × 297 h).</summary>
    public double SheetWidthMm { get; set; } = 420;

    public bool IsScaleMode =>
        string.Equals(Mode, "scale", StringComparison.OrdinalIgnoreCase);

    public double ScaleWorldWidthM =>
        Math.Max(0.001, ScaleDenominator) * Math.Max(1, SheetWidthMm) / 1000.0;

    public double ClampedScale => Math.Clamp(ScalePct, 10, 100) / 100.0;

    public static SsExportFrame Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new SsExportFrame();
        try
        {
            var frame = JsonSerializer.Deserialize<SsExportFrame>(json, SsTagJson.Options);
            if (frame is null) return new SsExportFrame();
            frame.Enabled = true;
            // Legacy persisted session: mode "ratio" or a removed ratio-denominator key → scale lock.
            frame.AcceptLegacyNames(json);
            return frame;
        }
        catch { return new SsExportFrame(); }
    }

    private void AcceptLegacyNames(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return;
        if (string.Equals(Mode, "ratio", StringComparison.OrdinalIgnoreCase))
            Mode = "scale";
        if (!root.TryGetProperty("scaleDenominator", out _)
            && root.TryGetProperty("ratioDenominator", out JsonElement e)
            && e.TryGetInt32(out int d) && d > 0)
            ScaleDenominator = d;
    }

    public string ToJson() => JsonSerializer.Serialize(this, SsTagJson.Options);

    /// <summary>
    /// When the frame is disabled but the layout contains a scalebar, auto-enable the frame so
    /// the metric constraint has a finite world extent to measure against.
    /// </summary>
    public static SsExportFrame EnsureForScaleBar(SsExportFrame? frame, SsTagLayout layout)
    {
        var f = frame?.Copy() ?? new SsExportFrame();
        if (f.Enabled) return f;
        if (layout != null && layout.HasKind("scalebar"))
            f.Enabled = true;
        return f;
    }

    public SsExportFrame Copy() => new()
    {
        Enabled = Enabled,
        ScalePct = ScalePct,
        CenterXNorm = CenterXNorm,
        CenterYNorm = CenterYNorm,
        Mode = Mode,
        ScaleDenominator = ScaleDenominator,
        SheetWidthMm = SheetWidthMm
    };
}

/// <summary>Outer + inner rect in SVG user units (Y up at draw edge).</summary>
public readonly struct SsExportFrameRect
{
    public SsExportFrameRect(double left, double right, double bottom, double top)
    {
        Left = left;
        Right = right;
        Bottom = bottom;
        Top = top;
    }

    public double Left { get; }
    public double Right { get; }
    public double Bottom { get; }
    public double Top { get; }
    public double Width => Right - Left;
    public double Height => Top - Bottom;

    /// <summary>Fractions of <paramref name="outer"/> for HTML overlay (0–1 from top-left).</summary>
    public (double X, double Y, double W, double H) AsScreenFractions(SsExportFrameRect outer)
    {
        double ow = outer.Width;
        double oh = outer.Height;
        if (ow <= 0 || oh <= 0) return (0, 0, 1, 1);
        return (
            (Left - outer.Left) / ow,
            (outer.Top - Top) / oh,
            Width / ow,
            Height / oh
        );
    }
}
