/*
 * Blends an Overlay bitmap onto a Base bitmap and emits the blend as a new Result bitmap. Execute
 * pulls both inputs from the context and fails early if either is missing. It then widens each to
 * a 32-bit alpha format through Ensure32bpp and hands them, with a fresh destination, to
 * SsBitmapEngine.OverlayBitmapSourceOver. The Inputs and Outputs port lists name exactly the keys
 * that Execute reads and writes.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Bitmap;

/// <summary>
/// Composite an overlay on a base using SourceOver blending.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Bitmap", Description = "Composite an overlay on a base using SourceOver blending.")]
public sealed class CompositeNode : INode
{
    public string NodeTypeId => "shadow.bitmap.composite";
    public string DisplayName => "SS Composite";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        var baseBitmap = ctx.Get<System.Drawing.Bitmap>("Base");
        var overlayBitmap = ctx.Get<System.Drawing.Bitmap>("Overlay");
        if (baseBitmap is null) return NodeResult.Fail("Base bitmap is required.");
        if (overlayBitmap is null) return NodeResult.Fail("Overlay bitmap is required.");

        var baseBmp = Ensure32bpp(baseBitmap);
        var overlayBmp = Ensure32bpp(overlayBitmap);

        // The destination takes the base's width and height, so the result always matches the base
        // whatever the overlay's size is.
        var dst = new System.Drawing.Bitmap(baseBmp.Width, baseBmp.Height, PixelFormat.Format32bppArgb);
        SsBitmapEngine.OverlayBitmapSourceOver(baseBmp, overlayBmp, dst, 0, 0, 255, SsBitmapEngine.OverlayQuality.HighQuality);

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Result"] = dst
        });
    }

    /// <summary>
    /// Returns the very same instance when the format already carries 32-bit alpha, straight or
    /// premultiplied, so callers must not treat the return value as a private copy. Any other
    /// format is redrawn into a new Format32bppArgb bitmap of equal size.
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
        new("Base",    "Bitmap", false, false, null, false, null),
        new("Overlay", "Bitmap", false, false, null, false, null),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
    {
        new("Result", "Bitmap", false, false, null, false, null),
    };
}
