/*
 * Builds a stroke mask from a Mask bitmap and returns it as StrokeMask. Execute reads the mask
 * along with a Radius (default 1) and AAPasses (default 2), then widens the mask to 32-bit alpha.
 * It calls SsBitmapEngine.MakeStrokeMask with a fixed threshold of 128, no inversion and the Inner
 * stroke side.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Bitmap;

/// <summary>
/// Generate a stroke border mask via morphological dilation minus erosion.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Bitmap", Description = "Generate a stroke border mask via morphological dilation minus erosion.")]
public sealed class StrokeMaskNode : INode
{
    public string NodeTypeId => "shadow.bitmap.stroke-mask";
    public string DisplayName => "SS Stroke Mask";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        var maskBitmap = ctx.Get<System.Drawing.Bitmap>("Mask");
        // Radius and AAPasses are forwarded unchecked, so any rules for zero or negative values
        // rest with MakeStrokeMask.
        var radius = ctx.Get<int>("Radius", 1);
        var aaPasses = ctx.Get<int>("AAPasses", 2);

        if (maskBitmap is null) return NodeResult.Fail("Mask bitmap is required.");

        // No destination is allocated in this node; the bitmap returned by the engine call is
        // emitted directly as the output.
        var strokeMask = SsBitmapEngine.MakeStrokeMask(
            Ensure32bpp(maskBitmap),
            radius,
            threshold: 128,
            invert: SsBitmapEngine.InvertMode.None,
            antialiasPasses: aaPasses,
            side: SsBitmapEngine.StrokeSide.Inner);

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["StrokeMask"] = strokeMask
        });
    }

    /// <summary>
    /// Returns the input itself when it is already 32bppArgb or 32bppPArgb. Otherwise it returns an
    /// unscaled redraw into a new 32bppArgb bitmap.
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
        new("Mask",     "Bitmap",  false, false, null, false, null),
        new("Radius",   "Number",  false, true, 1, false, null),
        new("AAPasses", "Number",  false, true, 2, false, null),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
    {
        new("StrokeMask", "Bitmap", false, false, null, false, null),
    };
}
