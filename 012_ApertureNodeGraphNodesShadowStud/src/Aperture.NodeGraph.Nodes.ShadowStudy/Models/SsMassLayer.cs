namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// One mass layer of a study as the solve and the captures read it: its shadow, mass, edge and
/// curve styles and its roles. <see cref="LayerRecord"/> is the stored form it is made from.
/// </summary>
public sealed record SsMassLayer(
    string Name, string ShadowFill, int ShadowOpacity, string ShadowStroke, int ShadowStrokeWeight,
    string MassFill, string MassStroke, int MassStrokeWeight, bool ReceivesShadow, int ShadowStrokeOpacity,
    string AreaLabelColor, bool AnalyzeGeometric, bool IsCaster, bool Occludes, bool Ghost, bool IsCutaway,
    string MassEdgeColor, int MassEdgeWeight,
    bool PreviewObject = true, bool PreviewShadow = true, int CurveWeight = 1, string CurveColor = "",
    string CurveDash = "", double CurveDashMm = 3, double CurveGapMm = 2, string Category = "");
