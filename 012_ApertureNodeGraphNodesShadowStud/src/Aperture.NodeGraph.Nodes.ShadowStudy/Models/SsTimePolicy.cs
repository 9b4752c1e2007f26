namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>How a project's clock is read.</summary>
public enum SsTimePolicy
{
    LocalWithDst,
    StandardAlways,
    DstForbidden
}
