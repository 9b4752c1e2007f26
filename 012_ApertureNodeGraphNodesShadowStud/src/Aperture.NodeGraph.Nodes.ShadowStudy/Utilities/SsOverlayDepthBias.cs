/*
 * Builds a transform that nudges overlay geometry toward the camera so that fills and strokes draw
 * ahead of the surfaces they lie on.
 */
using System;
using Rhino.Display;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

internal static class SsOverlayDepthBias
{
    public const double FillFraction = 0.003;
    public const double FillFractionMax = 0.0036;
    public const double StrokeFraction = 0.004;

    public static bool TryGetTransform(RhinoViewport vp, double fraction, out Transform xf)
    {
        if (!vp.IsParallelProjection)
        {
            // Scaling about the eye pulls each point nearer by a share of its distance: 0.3% for
            // FillFraction.
            xf = Transform.Scale(vp.CameraLocation, 1.0 - fraction);
            return true;
        }

        var camDir = vp.CameraDirection;
        if (!camDir.Unitize()) { xf = Transform.Identity; return false; }
        vp.GetFrustum(out var left, out var right, out var bottom, out var top, out _, out _);
        // Offset is a share of the wider frustum extent: a 100-unit-wide view with StrokeFraction
        // moves geometry 0.4 units toward the eye.
        var delta = Math.Max(right - left, top - bottom) * fraction;
        if (delta <= 0.0) { xf = Transform.Identity; return false; }
        xf = Transform.Translation(-camDir * delta);
        return true;
    }
}
