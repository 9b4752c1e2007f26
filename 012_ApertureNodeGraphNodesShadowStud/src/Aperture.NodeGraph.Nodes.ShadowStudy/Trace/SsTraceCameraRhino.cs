/*
 * Turns a Rhino viewport into an SsTraceCamera, throwing when the frustum cannot be read.
 */
using System;
using Rhino.Display;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>Viewport → <see cref="SsTraceCamera"/>.</summary>
public static class SsTraceCameraRhino
{
    public static SsTraceCamera FromViewport(RhinoViewport viewport, int width, int height)
    {
        if (!viewport.GetFrustum(out double left, out double right, out double bottom, out double top, out double near, out _))
            throw new InvalidOperationException("Viewport frustum unavailable.");
        // Widens the frustum about its center to width:height first, so pixels stay square.
        SsTraceCamera.FitAspect(ref left, ref right, ref bottom, ref top, width, height);
        return new SsTraceCamera(viewport.CameraLocation, viewport.CameraX, viewport.CameraY, viewport.CameraZ,
            left, right, bottom, top, near, viewport.IsParallelProjection, width, height);
    }
}
