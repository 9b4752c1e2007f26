/*
 * Tints a Base bitmap with a solid colour wherever a Mask bitmap selects, producing a new Result
 * bitmap. Execute gathers the two bitmaps plus the Color, Opacity and Softness settings,
 * normalises the numbers to bytes and converts the hex colour. It then widens both bitmaps to
 * 32-bit alpha and delegates the blend to SsBitmapEngine.OverlayColorMask, with the mask read by
 * luma and binarised at a fixed threshold.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Bitmap;

/// <summary>
/// Composite a shadow color mask onto a base bitmap.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Bitmap", Description = "Composite a shadow color mask onto a base bitmap.")]
public sealed class OverlayMaskNode : INode
{
    public string NodeTypeId => "shadow.bitmap.overlay-mask";
    public string DisplayName => "SS Overlay Mask";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        var baseBitmap = ctx.Get<System.Drawing.Bitmap>("Base");
        var maskBitmap = ctx.Get<System.Drawing.Bitmap>("Mask");
        var colorHex = ctx.Get<string>("Color", "#000000");
        // Clamping before the byte cast keeps out-of-range values from wrapping: 300 becomes 255
        // and -5 becomes 0, while the default 128 passes through unchanged.
        var opacity = (byte)Math.Clamp(ctx.Get<int>("Opacity", 128), 0, 255);
        var softness = (byte)Math.Clamp(ctx.Get<int>("Softness", 32), 0, 255);

        if (baseBitmap is null) return NodeResult.Fail("Base bitmap is required.");
        if (maskBitmap is null) return NodeResult.Fail("Mask bitmap is required.");

        // Color.Black is handed in as the fallback colour, matching the port default of #000000.
        var color = ColorHelper.FromHex(colorHex, Color.Black);
        var baseBmp = Ensure32bpp(baseBitmap);
        var maskBmp = Ensure32bpp(maskBitmap);
        var dst = new System.Drawing.Bitmap(baseBmp.Width, baseBmp.Height, PixelFormat.Format32bppArgb);

        // Mask binarisation is always on, at threshold 128 with BlackIfAbove polarity and no
        // inversion. Of the binarisation arguments, only the softness comes from an input.
        SsBitmapEngine.OverlayColorMask(
            baseBmp, maskBmp, dst, color, opacity,
            SsBitmapEngine.MaskMode.Luma, SsBitmapEngine.InvertMode.None,
            binarizeMask: true, binarizeThreshold: 128, binarizeSoftness: softness,
            SsBitmapEngine.ThresholdPolarity.BlackIfAbove);

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Result"] = dst
        });
    }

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
        new("Base",     "Bitmap", false, false, null, false, null),
        new("Mask",     "Bitmap", false, false, null, false, null),
        new("Color",    "String", false, true, "#000000", false, null),
        new("Opacity",  "Number", false, true, 128, false, null),
        new("Softness", "Number", false, true, 32, false, null),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
    {
        new("Result", "Bitmap", false, false, null, false, null),
    };
}
