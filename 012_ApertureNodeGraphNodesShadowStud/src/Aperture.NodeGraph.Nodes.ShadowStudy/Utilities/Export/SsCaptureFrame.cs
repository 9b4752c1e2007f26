using Aperture.Core;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Export;

// ---------------------------------------------------------------------------
// SsCaptureFrame.cs
//
// Drives the active viewport's projection so RhinoView.CaptureToBitmap returns
// exactly the framed region. The frustum is replaced by the resolved export
// frame rectangle for the duration of the capture and restored on dispose.
// ---------------------------------------------------------------------------

/// <summary>
/// Temporary active-viewport frustum that matches a captured export frame.
/// </summary>
internal sealed class SsCaptureFrameScope : IDisposable
{
    private readonly RhinoViewport _viewport;
    private readonly ViewportInfo _saved;
    private bool _disposed;

    private SsCaptureFrameScope(RhinoViewport viewport, ViewportInfo saved)
    {
        _viewport = viewport;
        _saved = saved;
    }

    /// <summary>Latest world rectangle captured for the active export frame.</summary>
    public static SsExportFrameRect? LastApplied { get; private set; }

    /// <summary>
    /// Applies the live SS export frame when enabled. Returns null when disabled,
    /// when the active viewport cannot define a frustum, or when the frame already
    /// matches the view.
    /// </summary>
    public static IDisposable? Apply(
        RhinoDoc? doc,
        SsExportFrame? frame,
        int outputWidth,
        int outputHeight)
    {
        LastApplied = null;
        if (doc == null || frame == null || !frame.Enabled)
            return null;

        var vp = doc.Views.ActiveView?.ActiveViewport;
        if (vp == null)
            return null;

        var outer = SsExportFrameMath.ViewportRect(vp);
        if (outer == null)
            return null;
        if (!vp.GetFrustum(out _, out _, out _, out _, out double distNear, out double distFar))
            return null;

        var resolved = SsExportFrameMath.Resolve(
            outer.Value,
            frame,
            outputWidth,
            outputHeight,
            SsExportFrameMath.LinToM(doc));
        LastApplied = resolved;
        if (Same(resolved, outer.Value))
            return null;

        var saved = new ViewportInfo(vp);
        var updated = new ViewportInfo(vp);
        updated.UnlockFrustumSymmetry();
        if (!updated.SetFrustum(
                resolved.Left,
                resolved.Right,
                resolved.Bottom,
                resolved.Top,
                distNear,
                distFar))
            return null;

        if (!vp.SetViewProjection(updated, updateTargetLocation: false))
            return null;

        return new SsCaptureFrameScope(vp, saved);
    }

    /// <summary>
    /// Apply the interactive frame when enabled; otherwise preserve the
    /// existing MatchViewAspectRatio promise for unframed batch captures.
    /// </summary>
    public static IDisposable? ApplyOrMatchAspect(
        RhinoDoc? doc,
        SsExportFrame? frame,
        int outputWidth,
        int outputHeight,
        int captureWidth,
        int captureHeight,
        bool legacyMatchWanted)
    {
        return Apply(doc, frame, outputWidth, outputHeight)
            ?? SsCaptureFrustumScope.MatchAspect(
                doc,
                captureWidth,
                captureHeight,
                legacyMatchWanted);
    }

    private static bool Same(SsExportFrameRect a, SsExportFrameRect b)
    {
        double eps = Math.Max(
            1e-9,
            Math.Abs(b.Width) * 1e-9);
        return Math.Abs(a.Left - b.Left) < eps
            && Math.Abs(a.Right - b.Right) < eps
            && Math.Abs(a.Bottom - b.Bottom) < eps
            && Math.Abs(a.Top - b.Top) < eps;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        LastApplied = null;

        try
        {
            _viewport.SetViewProjection(_saved, updateTargetLocation: true);

            // Assert the restore took: a view that stays reframed after capture
            // is the failure to report. The tolerance is relative to the width.
            if (_viewport.GetFrustum(
                    out double left, out double right,
                    out double bottom, out double top,
                    out _, out _))
            {
                double savedW = _saved.FrustumRight - _saved.FrustumLeft;
                double gotW = right - left;
                if (savedW > 0d && Math.Abs(gotW - savedW) > Math.Max(1e-6, savedW * 1e-4))
                    DiagLog.Error(
                        $"[SS] export-frame restore did not take — frustum width {gotW:F3} " +
                        $"but should be {savedW:F3}. The viewport has been left reframed.");
            }
        }
        catch (Exception ex)
        {
            DiagLog.Error("[SS] export-frame restore FAILED — viewport left reframed: " + ex.Message);
        }
    }
}
