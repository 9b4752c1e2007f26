/*
 * parses the frame text into an SsExportFrame, pushes the current output size to the shared
 * SsExportFrameConduit and outputs the frame; when the overlay is hidden or the frame is disabled
 * it also asks the conduit to clear.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Export;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Nodes.Model;

// exit that publishes the rectangle the capture takes. the overlay is
// cleared when it is hidden or the frame is disabled.

[NodeComponent(
    Category = "ShadowStudy",
    Subcategory = "Model",
    Description = "Builds the export frame — the rectangle inside the viewport that the capture takes.")]
public sealed class SsExportFrameNode : INode
{
    public string NodeTypeId => "shadow.model.export-frame";
    public string DisplayName => "SS Export Frame";

    public IReadOnlyList<PortDefinition> Inputs { get; } = new[]
    {
        new PortDefinition("Frame", "Text"),
        new PortDefinition("Enabled", "Boolean", Default: true),
        new PortDefinition("Settings", "OutputSettings"),
        new PortDefinition("ShowOverlay", "Boolean", Default: true)
    };

    public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
    {
        new PortDefinition("ExportFrame", "SsExportFrame")
    };

    public NodeResult Execute(NodeExecutionContext ctx)
    {
        string frameRaw = ctx.Get<string>("Frame", "");
        SsExportFrame frame = SsExportFrame.Parse(frameRaw);
        bool enabled = ctx.Get<bool>("Enabled", true);
        // the Enabled port can only switch a frame off; it can't turn on a frame the parsed text
        // marks disabled.
        frame.Enabled = frame.Enabled && enabled;

        OutputSettings? settings = ctx.Get<OutputSettings?>("Settings", null);
        // without settings the size falls back to 1920x1080; it is sent on every run, before any
        // clear, even when the frame is off.
        int w = settings?.Width ?? 1920;
        int h = settings?.Height ?? 1080;
        SsExportFrameConduit.Instance.SetOutputSize(w, h);

        bool overlayVisible = ctx.Get<bool>("ShowOverlay", true);
        // the frame is still emitted when it is disabled or the overlay is hidden; only the
        // overlay is cleared.
        if (!overlayVisible || !frame.Enabled)
        {
            SsExportFrameConduit.Instance.ClearUnlessHeld();
        }

        return NodeResult.Ok(new Dictionary<string, object?>
        {
            ["ExportFrame"] = frame
        });
    }
}
