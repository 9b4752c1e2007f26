/*
 * Takes a bitmap and a target path, forces the path's extension to .png, writes the image through
 * SsBitmapEngine.SaveBitmap, and outputs the path actually written so downstream nodes see the
 * corrected name.
 */
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;
using System.Drawing;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.IO;

/// <summary>
/// SS_SavePNG: save bitmap to disk as PNG.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "IO",
    Description = "Save a bitmap to disk as PNG.")]
public sealed class SavePngNode : INode
{
    public string NodeTypeId => "shadow.io.save-png";
    public string DisplayName => "SS Save PNG";

    public IReadOnlyList<PortDefinition> Inputs { get; } =
    [
        new("Bitmap", "Bitmap"),
        new("Path", "String"),
    ];

    public IReadOnlyList<PortDefinition> Outputs { get; } =
    [
        new("SavedPath", "String"),
    ];

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        System.Drawing.Bitmap? bmp = ctx.Get<System.Drawing.Bitmap?>("Bitmap", null);
        string path = ctx.Get<string>("Path", "");

        // Both input checks return before anything is written, so a missing input never creates a
        // file.
        if (bmp is null)
            return NodeResult.Fail("Bitmap input is required.");
        if (string.IsNullOrWhiteSpace(path))
            return NodeResult.Fail("Path input is required.");

        // The check is case-insensitive, so "a.PNG" is kept as is; otherwise ChangeExtension
        // replaces any extension, e.g. "out.jpg" becomes "out.png" and "out" becomes "out.png".
        if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            path = Path.ChangeExtension(path, ".png");

        // Exceptions from the save are not caught here and propagate out of Execute.
        SsBitmapEngine.SaveBitmap(bmp, path, 95L);

        return NodeResult.Ok(new() { ["SavedPath"] = path });
    }
}
