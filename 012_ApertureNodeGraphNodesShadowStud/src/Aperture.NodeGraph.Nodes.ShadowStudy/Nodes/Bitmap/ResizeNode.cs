/*
 * Scales a Bitmap input to a requested Width and Height via SsBitmapEngine.ResizeBitmapHighQuality
 * and returns the scaled bitmap as Result. Unlike the other bitmap nodes here, it passes the input
 * to the engine without first widening it to 32-bit alpha.
 */
using System.Collections.Generic;
using System.Drawing;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Bitmap;

/// <summary>
/// Resize a bitmap to target dimensions using high-quality filtering.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "Bitmap", Description = "Resize a bitmap to target dimensions using high-quality filtering.")]
public sealed class ResizeNode : INode
{
    public string NodeTypeId => "shadow.bitmap.resize";
    public string DisplayName => "SS Resize";

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        var bitmap = ctx.Get<System.Drawing.Bitmap>("Bitmap");
        // Width and Height default to 0 when absent, and that default fails the checks below, so
        // both must be supplied as positive values. For example, a request of 1920 by 0 fails with
        // the height message.
        var width = ctx.Get<int>("Width", 0);
        var height = ctx.Get<int>("Height", 0);

        if (bitmap is null) return NodeResult.Fail("Bitmap input is required.");
        if (width <= 0) return NodeResult.Fail("Width must be > 0.");
        if (height <= 0) return NodeResult.Fail("Height must be > 0.");

        var result = SsBitmapEngine.ResizeBitmapHighQuality(bitmap, width, height);
        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["Result"] = result
        });
    }

    public IReadOnlyList<PortDefinition> Inputs { get; } = new PortDefinition[]
    {
        new("Bitmap",  "Bitmap",  false, false, null, false, null),
        new("Width",   "Number",  false, false, null, false, null),
        new("Height",  "Number",  false, false, null, false, null),
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new PortDefinition[]
    {
        new("Result", "Bitmap", false, false, null, false, null),
    };
}
