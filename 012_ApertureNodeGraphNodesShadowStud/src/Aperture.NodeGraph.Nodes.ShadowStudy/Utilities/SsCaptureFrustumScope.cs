using Aperture.NodeGraph.Nodes.ShadowStudy.Trace;
using Aperture.Core;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Temporarily fits the active viewport's frustum to a capture's raster aspect, the same way the
/// trace camera does, and restores the previous projection on dispose. Returns no scope when the
/// fit would leave the frustum unchanged.
/// </summary>
internal sealed class SsCaptureFrustumScope : IDisposable
{
    private readonly RhinoViewport _viewport;
    private bool _disposed;

    private SsCaptureFrustumScope(RhinoViewport viewport) { _viewport = viewport; }

    public static IDisposable? MatchAspect(RhinoDoc? doc, int width, int height, bool wanted)
    {
        if (!wanted || doc == null || width <= 0 || height <= 0) return null;
        var viewport = doc.Views.ActiveView?.ActiveViewport;
        if (viewport == null) return null;
        if (!viewport.GetFrustum(out var left, out var right, out var bottom, out var top, out var near, out var far))
            return null;

        double l = left, r = right, b = bottom, t = top;
        SsTraceCamera.FitAspect(ref l, ref r, ref b, ref t, width, height);
        // When the fit moves no bound, no projection is pushed and no scope is returned, so there
        // is never a pop without a push.
        if (l == left && r == right && b == bottom && t == top) return null;
        var info = new ViewportInfo(viewport);
        if (!info.SetFrustum(l, r, b, t, near, far)) return null;
        // Push before setting so that Dispose pops back to the previous projection. A failed set
        // pops at once, which leaves the stack as it was.
        viewport.PushViewProjection();
        if (!viewport.SetViewProjection(info, false)) { viewport.PopViewProjection(); return null; }
        return new SsCaptureFrustumScope(viewport);
    }

    public void Dispose()
    {
        // A second Dispose returns here, so there is exactly one pop per push.
        if (_disposed) return;
        _disposed = true;
        try { _viewport.PopViewProjection(); }
        catch (Exception ex) { DiagLog.Error("[SS] capture frustum restore FAILED — viewport may be left reframed: " + ex.Message); }
    }
}
