using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// The single resolver of "what line does this mass layer want".
/// </summary>
internal static class SsMassLineStyle
{
    /// <summary>
    /// One layer's resolved outline: edge colour and weight, curve colour, weight and dash pattern.
    /// </summary>
    internal readonly record struct Resolved(
        string LayerName,
        Color EdgeColor,
        int EdgeWeight,
        Color CurveColor,
        int CurveWeight,
        string CurveDash,
        double CurveDashMm,
        double CurveGapMm);

    /// <param name="weightScale">Multiplier applied to both weights; values below 1 count as 1.</param>
    /// <param name="honourPreviewToggle">When set, layers with <c>PreviewObject</c>=false are skipped.</param>
    public static List<Resolved> Resolve(
        IReadOnlyList<SsMassLayer> layers,
        int weightScale = 1,
        bool honourPreviewToggle = false)
    {
        var resolved = new List<Resolved>();
        int scale = Math.Max(1, weightScale);
        foreach (var layer in layers)
        {
            if (honourPreviewToggle && !layer.PreviewObject) continue;
            // Cutaway layers never get a line, whatever their weights.
            if (layer.IsCutaway) continue;
            bool edge = layer.MassEdgeWeight > 0;
            bool water = layer.CurveWeight > 0;
            if (!edge && !water) continue;

            var edgeColor = ColorHelper.FromHex(layer.MassEdgeColor, Color.Black);
            // A blank curve colour borrows the mass fill hex, with the edge colour passed as
            // FromHex's fallback.
            var curveColor = ColorHelper.FromHex(
                string.IsNullOrWhiteSpace(layer.CurveColor) ? layer.MassFill : layer.CurveColor, edgeColor);

            // A fully transparent colour switches that line off. A layer left with neither line is
            // dropped.
            if (edgeColor.A == 0) edge = false;
            if (curveColor.A == 0) water = false;
            if (!edge && !water) continue;

            resolved.Add(new Resolved(
                layer.Name,
                edgeColor,
                edge ? Math.Max(1, layer.MassEdgeWeight * scale) : 0,
                curveColor,
                water ? Math.Max(1, layer.CurveWeight * scale) : 0,
                SsCurveDash.Normalise(layer.CurveDash),
                SsCurveDash.ClampMm(layer.CurveDashMm, 3d),
                SsCurveDash.ClampMm(layer.CurveGapMm, 2d)));
        }
        return resolved;
    }

    /// <summary>Appends every line-style field of a layer to a change-tracking key.</summary>
    public static void AppendKey(StringBuilder sb, SsMassLayer layer) =>
        sb.Append(';')
            .Append(layer.MassEdgeColor).Append(';').Append(layer.MassEdgeWeight).Append(';')
            .Append(layer.CurveWeight).Append(';').Append(layer.CurveColor).Append(';')
            .Append(layer.CurveDash).Append(';')
            .Append(layer.CurveDashMm.ToString("R", CultureInfo.InvariantCulture)).Append(';')
            .Append(layer.CurveGapMm.ToString("R", CultureInfo.InvariantCulture)).Append(';')
            .Append(layer.MassFill);
}
