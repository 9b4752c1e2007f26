/*
 * Builds a PNG file name from a stem plus a timestamp to the minute, optionally joined under a
 * folder, and emits it on "Path" without touching the disk.
 */
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.IO;

/// <summary>
/// SS_BuildPath: folder + stem + datetime → PNG file path string.
/// </summary>
[NodeComponent(Category = "ShadowStudy", Subcategory = "IO",
    Description = "Build an output PNG path from folder, stem, and datetime.")]
public sealed class BuildPathNode : INode
{
    public string NodeTypeId => "shadow.io.build-path";
    public string DisplayName => "SS Build Path";

    public IReadOnlyList<PortDefinition> Inputs { get; } = Array.Empty<PortDefinition>();

    public IReadOnlyList<PortDefinition> Outputs { get; } =
    [
        new("Path", "String"),
    ];

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        string folder = ctx.Get<string>("Folder", "");
        string stem = ctx.Get<string>("Stem", "output");
        string dt = ctx.Get<string>("DateTime", "");

        // Blank or unparsable DateTime falls back to the current local time; RoundtripKind keeps a
        // parsed string's Kind rather than converting it to local time.
        DateTime parsed = DateTime.Now;
        if (!string.IsNullOrWhiteSpace(dt) && DateTime.TryParse(dt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var given))
            parsed = given;

        // The format has minute resolution, so two runs with the same stem in the same minute
        // produce the same file name.
        string name = $"{stem}_{parsed:yyyy-MM-dd_HHmm}.png";
        // A blank folder yields the bare file name, which resolves against the process's current
        // directory when used.
        string path = string.IsNullOrWhiteSpace(folder) ? name : Path.Combine(folder, name);

        return NodeResult.Ok(new() { ["Path"] = path });
    }
}
