/*
 * Isolates the difference between a newer and an older capture into a ShadowMask bitmap. Execute
 * reads NewCapture and PrevCapture and fails if either is missing. It widens both to 32-bit alpha
 * via Ensure32bpp and lets SsBitmapEngine.ExtractAddedShadow fill a fresh destination in
 * LumaDarken mode. The order of inputs matters, because swapping the ports passes the older
 * capture as the first argument.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Bitmap;

/// <summary>
/// Difference two shadow renders to isolate the shadow added by the latest layer.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Bitmap", Description = "Difference two shadow renders to isolate the shadow added by the latest layer.")]
public sealed class ExtractShadowNode : INode
{
    public string NodeTypeId => "shadow.bitmap.extract-shadow";
    public string DisplayName => "SS Extract Shadow";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        var newCapture = ctx.Get<System.Drawing.Bitmap>("NewCapture");
        var prevCapture = ctx.Get<System.Drawing.Bitmap>("PrevCapture");
        if (newCapture is null) return NodeResult.Fail("NewCapture is required.");
        if (prevCapture is null) return NodeResult.Fail("PrevCapture is required.");

        var newBmp = Ensure32bpp(newCapture);
        var prevBmp = Ensure32bpp(prevCapture);
        // The mask is sized from the new capture, not the previous one.
        var dst = new System.Drawing.Bitmap(newBmp.Width, newBmp.Height, PixelFormat.Format32bppArgb);

        // LumaDarken is fixed here and no input port exposes the mode, so changing it means
        // editing this call.
        SsBitmapEngine.ExtractAddedShadow(newBmp, prevBmp, dst, SsBitmapEngine.AddedShadowMode.LumaDarken);

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["ShadowMask"] = dst
        });
    }

    /// <summary>
    /// Bitmaps that already have 32-bit alpha, ARGB or premultiplied PARGB, pass through as the
    /// same object. Anything else is drawn unscaled onto a new Format32bppArgb canvas of the same
    /// width and height.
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
        new("NewCapture",  "Bitmap", false, false, null, false, null),
        new("PrevCapture", "Bitmap", false, false, null, false, null),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
    {
        new("ShadowMask", "Bitmap", false, false, null, false, null),
    };
}
