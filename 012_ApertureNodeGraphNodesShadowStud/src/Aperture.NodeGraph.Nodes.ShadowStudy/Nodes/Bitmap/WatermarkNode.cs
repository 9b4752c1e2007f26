/*
 * Stamps the word TRIAL across a Bitmap input unless the Enabled input is false. Execute fails on
 * a missing bitmap and short-circuits when disabled. Otherwise it widens the bitmap to 32-bit
 * alpha and lets SsBitmapEngine.OverlayCenteredWatermarkText render the text into a fresh
 * destination of the same size.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Bitmap;

/// <summary>
/// Apply a trial watermark overlay to a bitmap.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Bitmap", Description = "Apply a trial watermark overlay to a bitmap.")]
public sealed class WatermarkNode : INode
{
    public string NodeTypeId => "shadow.bitmap.watermark";
    public string DisplayName => "SS Watermark";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        var bitmap = ctx.Get<System.Drawing.Bitmap>("Bitmap");
        var enabled = ctx.Get<bool>("Enabled", true);

        if (bitmap is null) return NodeResult.Fail("Bitmap input is required.");

        // When disabled, the output is the input bitmap object itself, not a copy, so downstream
        // nodes share it with the upstream producer.
        if (!enabled)
            return NodeResult.Ok(new Dictionary<string, object?> { ["Result"] = bitmap });

        var src = Ensure32bpp(bitmap);
        var dst = new System.Drawing.Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);

        // The text, font family, bold style, full text opacity and 0.9 width coverage are all
        // fixed, and none of them is exposed as a port.
        SsBitmapEngine.OverlayCenteredWatermarkText(
            src, dst, "TRIAL", "Arial", FontStyle.Bold,
            textOpacity: 255, widthCoverage: 0.9f, SsBitmapEngine.OverlayQuality.HighQuality);

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Result"] = dst
        });
    }

    /// <summary>
    /// Passes 32-bit alpha bitmaps through by reference and redraws any other format into a new
    /// Format32bppArgb bitmap.
    /// </summary>
    private static System.Drawing.Bitmap Ensure32bpp(System.Drawing.Bitmap src)
    {
        if (src.PixelFormat == PixelFormat.Format32bppArgb || src.PixelFormat == PixelFormat.Format32bppPArgb)
            return src;
        var dst = new System.Drawing.Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(dst))
            g.DrawImageUnscaled(src, 0, 0);
        return dst;
    }

    public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
    {
        new("Bitmap",  "Bitmap", false, false, null, false, null),
        new("Enabled", "Boolean", false, true, true, false, null),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
    {
        new("Result", "Bitmap", false, false, null, false, null),
    };
}
