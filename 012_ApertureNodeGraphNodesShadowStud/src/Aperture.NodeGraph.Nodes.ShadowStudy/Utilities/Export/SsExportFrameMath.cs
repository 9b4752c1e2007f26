using RhinoApp  = Rhino.RhinoApp;
using RhinoDoc  = Rhino.RhinoDoc;
using DrawEventArgs = Rhino.Display.DrawEventArgs;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino.Display;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Export;

// ---------------------------------------------------------------------------
// SsExportFrameMath.cs
//
// The geometry of the export frame, and the one place that knows how big it
// is. The capture scope (SsCaptureFrameScope) and the preview conduit
// (SsExportFrameConduit) both resolve the rectangle here, so the preview and
// the captured image agree.
// ---------------------------------------------------------------------------

/// <summary>Pure export-frame rectangle math.</summary>
internal static class SsExportFrameMath
{
    public const double DefaultSheetWidthMm = 420d;

    /// <summary>Current active-viewport outer rectangle.</summary>
    public static SsExportFrameRect? ViewportRect(RhinoViewport? vp)
    {
        if (vp == null)
            return null;
        if (!vp.GetFrustum(
                out double left,
                out double right,
                out double bottom,
                out double top,
                out _,
                out _))
            return null;
        if (right - left <= 0 || top - bottom <= 0)
            return null;

        return new SsExportFrameRect(left, right, bottom, top);
    }

    /// <summary>
    /// Resolve the manual preset against the current active viewport. Returns
    /// null when the frame is disabled or the viewport cannot define a frustum.
    /// The frame is always entirely inside the outer rectangle.
    /// </summary>
    public static SsExportFrameRect? Resolve(
        RhinoViewport? vp,
        SsExportFrame? frame,
        int outputWidth,
        int outputHeight,
        double linToM)
    {
        if (frame == null || !frame.Enabled)
            return null;
        var outer = ViewportRect(vp);
        if (outer == null)
            return null;

        return Resolve(outer.Value, frame, outputWidth, outputHeight, linToM);
    }

    public static SsExportFrameRect Resolve(
        SsExportFrameRect outer,
        SsExportFrame frame,
        int outputWidth,
        int outputHeight,
        double linToM)
        => Resolve(outer, frame, outputWidth, outputHeight, linToM, out _);

    /// <summary>
    /// Resolve against a known outer rectangle. The center maps the outer
    /// rectangle to the frame rectangle, so 0/0 is bottom-left and 1/1 top-right.
    /// The frame is contained by moving its center inward if needed.
    ///
    /// The output aspect ratio is always kept. In Scale mode the width comes
    /// from the requested world width; when that does not fit the view, the
    /// frame clamps to the view width and <paramref name="scaleAchieved"/> is
    /// false.
    /// </summary>
    public static SsExportFrameRect Resolve(
        SsExportFrameRect outer,
        SsExportFrame frame,
        int outputWidth,
        int outputHeight,
        double linToM,
        out bool scaleAchieved)
    {
        scaleAchieved = true;
        double ratio = outputWidth > 0 && outputHeight > 0
            ? (double)outputWidth / outputHeight
            : outer.Width / outer.Height;

        // Largest rectangle of ratio `ratio` that fits the outer rectangle.
        double w, h;
        if (ratio >= outer.Width / outer.Height)
        {
            w = outer.Width;
            h = w / ratio;
        }
        else
        {
            h = outer.Height;
            w = h * ratio;
        }

        if (frame.IsScaleMode)
        {
            // Scale consumes the requested world width through the live unit
            // conversion. An over-wide request clamps to the containment rule
            // below and leaves `scaleAchieved` false, so the caller can say so
            // instead of printing a scale it did not achieve.
            double linToMScale = linToM > 0 ? linToM : 1d;
            double wantW = frame.ScaleWorldWidthM / linToMScale;
            if (wantW <= w)
            {
                w = wantW;
                h = w / ratio;
            }
            else
            {
                // Out of range: the frame clamps to the width the view can hold.
                scaleAchieved = false;
                h = w / ratio;
            }
        }
        else
        {
            double factor = frame.ClampedScale;
            w *= factor;
            h *= factor;
        }

        double cx = outer.Left + Math.Clamp(frame.CenterXNorm, 0d, 1d) * outer.Width;
        double cy = outer.Bottom + Math.Clamp(frame.CenterYNorm, 0d, 1d) * outer.Height;

        // Containment: keep the frame inside the outer rectangle.
        cx = Math.Clamp(cx, outer.Left + w / 2, outer.Right - w / 2);
        cy = Math.Clamp(cy, outer.Bottom + h / 2, outer.Top - h / 2);

        return new SsExportFrameRect(
            cx - w / 2, cx + w / 2, cy - h / 2, cy + h / 2);
    }

    /// <summary>
    /// World-units width the frame occupies. Null when the frame is disabled,
    /// on perspective, or with no live document.
    /// </summary>
    public static double? CaptureWorldWidth(
        RhinoDoc? doc,
        SsExportFrame? frame,
        int outputWidth,
        int outputHeight)
    {
        var vp = doc?.Views.ActiveView?.ActiveViewport;
        if (vp == null || !vp.IsParallelProjection)
            return null;
        var r = Resolve(vp, frame, outputWidth, outputHeight, LinToM(doc));
        return r?.Width;
    }

    /// <summary>Linear document units -> metres. 1 when there is no document.</summary>
    public static double LinToM(RhinoDoc? doc)
        => doc != null
            ? Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Meters)
            : 1d;

    /// <summary>
    /// World width per SHEET millimetre of the current parallel viewport, or 0
    /// if it cannot be stated. Both the viewport rectangle and the sheet width
    /// are world quantities, so no screen-axis measurement is involved.
    /// </summary>
    /// <param name="vp">Viewport to size.</param>
    /// <param name="doc">Document for unit conversion; null = unitless.</param>
    /// <param name="viewportIsTheSheet">
    /// When true, or when no frame is set, the whole viewport width is used;
    /// otherwise the resolved export frame's width.
    /// </param>
    public static double WorldPerSheetMm(RhinoViewport? vp, RhinoDoc? doc, bool viewportIsTheSheet)
    {
        if (vp == null || !vp.IsParallelProjection)
            return 0;

        var viewport = ViewportRect(vp);
        if (viewport == null)
            return 0;

        var (frame, outW, outH) = SsExportFrameConduit.Instance.Snapshot();
        double sheetMm = frame != null && frame.SheetWidthMm > 0
            ? frame.SheetWidthMm
            : DefaultSheetWidthMm;

        double wWorld = viewportIsTheSheet || frame == null
            ? viewport.Value.Width
            : Resolve(viewport.Value, frame, outW, outH, LinToM(doc)).Width;

        if (!(sheetMm > 0) || !(wWorld > 0))
            return 0;

        // world units per sheet mm == world scale factor for "1 : k" printing.
        return wWorld / sheetMm;
    }

    /// <summary>
    /// Whether the requested plan scale fits on the current view. True for a
    /// disabled or non-scale frame, or when there is no viewport rectangle.
    /// </summary>
    public static bool ScaleFits(
        RhinoDoc? doc,
        SsExportFrame? frame,
        int outputWidth,
        int outputHeight)
    {
        if (frame == null || !frame.Enabled || !frame.IsScaleMode)
            return true;
        var viewport = ViewportRect(doc?.Views.ActiveView?.ActiveViewport);
        if (viewport == null)
            return true;
        Resolve(viewport.Value, frame, outputWidth, outputHeight,
            SsExportFrameMath.LinToM(doc), out bool achieved);
        return achieved;
    }
}
