namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// The field ids of a category style's drawing switches.
/// </summary>
public static class SsCategoryStyleFields
{
    public const string MassFill = "massFill";
    public const string ShadowFill = "shadowFill";
    public const string ShadowStroke = "shadowStroke";
    public const string Ghost = "ghost";
    public const string ShadowOpacity = "shadowOpacity";
    public const string Cutaway = "cutaway";
}
