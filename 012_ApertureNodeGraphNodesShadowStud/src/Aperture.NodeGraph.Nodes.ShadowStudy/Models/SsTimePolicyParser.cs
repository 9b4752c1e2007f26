namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// Reads a project's clock policy from its stored mode; anything unknown
/// reads as local time with daylight saving.
/// </summary>
public static class SsTimePolicyParser
{
    public static SsTimePolicy Parse(string mode)
    {
        switch (mode)
        {
            case "standard_always":
                return SsTimePolicy.StandardAlways;
            case "dst_forbidden":
                return SsTimePolicy.DstForbidden;
            default:
                return SsTimePolicy.LocalWithDst;
        }
    }
}
