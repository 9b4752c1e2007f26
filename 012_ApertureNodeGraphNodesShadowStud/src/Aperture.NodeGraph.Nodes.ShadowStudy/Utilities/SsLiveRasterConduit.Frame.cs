using Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

public sealed partial class SsLiveRasterConduit
{
    /// <summary>Shows a composited frame (copied: the caller keeps and disposes it).</summary>
    public void SetFrame(SsLiveRasterFrame frame, int viewportWidth, int viewportHeight, string? modeLabel) =>
        SetImage(frame.Image, viewportWidth, viewportHeight, modeLabel);
}
