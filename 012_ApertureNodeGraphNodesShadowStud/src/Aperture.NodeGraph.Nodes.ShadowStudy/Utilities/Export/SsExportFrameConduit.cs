using System.Drawing;
using RhinoApp  = Rhino.RhinoApp;
using RhinoDoc  = Rhino.RhinoDoc;
using DrawEventArgs = Rhino.Display.DrawEventArgs;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino.Display;
using Rhino.DocObjects;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Export;

// ---------------------------------------------------------------------------
// SsExportFrameConduit.cs
//
// The export-frame preview, drawn as a DisplayConduit through DrawEventArgs.
//
// The area outside the export rectangle is dimmed in four bands: across the
// top and bottom at the full view width, and the two sides at the rectangle's
// height. Nothing is dimmed inside the rectangle.
//
// The rectangle is derived from the LIVE viewport frustum
// (SsExportFrameMath.ViewportRect) on every draw, so it follows pans, zooms
// and orbits of the model view.
// ---------------------------------------------------------------------------

/// <summary>
/// Screen preview of the captured export frame. Enabled while an enabled frame
/// is set. Values are held until <see cref="Clear"/>.
/// </summary>
internal sealed class SsExportFrameConduit : DisplayConduit
{
    public static readonly SsExportFrameConduit Instance = new();
    private static readonly object _generation = SsConduitGeneration.Claim(nameof(SsExportFrameConduit));

    private SsExportFrame? _frame;
    private int _outW = 1920;
    private int _outH = 1080;
    private bool _held;
    private readonly object _lock = new();

    private SsExportFrameConduit() { }

    /// <summary>Sets the frame to preview; a null or disabled frame clears it.</summary>
    public void Set(SsExportFrame? frame, int outputWidth, int outputHeight)
    {
        lock (_lock)
        {
            _frame = frame is { Enabled: true } ? frame.Copy() : null;
            if (outputWidth > 0) _outW = outputWidth;
            if (outputHeight > 0) _outH = outputHeight;
            _held = _frame != null;
        }
        Enabled = _frame != null;
    }

    public void SetOutputSize(int outputWidth, int outputHeight)
    {
        lock (_lock)
        {
            if (outputWidth > 0) _outW = outputWidth;
            if (outputHeight > 0) _outH = outputHeight;
        }
    }

    public void Clear() => Set(null, 0, 0);

    // Consistent read of the frame and the output size, so every consumer
    // resolves the frame from the same values.
    public (SsExportFrame? Frame, int OutputWidth, int OutputHeight) Snapshot()
    {
        lock (_lock)
            return (_frame, _outW, _outH);
    }

    public void ClearUnlessHeld()
    {
        lock (_lock)
        {
            if (_held)
                return;
        }

        Clear();
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        if (!SsConduitGeneration.IsCurrent(
                nameof(SsExportFrameConduit),
                _generation))
        {
            Enabled = false;
            return;
        }

        SsExportFrame? frame;
        int outW, outH;
        lock (_lock)
        {
            frame = _frame;
            outW = _outW;
            outH = _outH;
        }
        if (frame == null) return;

        var vp = e.Viewport;
        if (vp == null) return;

        var outer = SsExportFrameMath.ViewportRect(vp);
        if (outer == null) return;

        var r = SsExportFrameMath.Resolve(
            outer.Value,
            frame,
            outW,
            outH,
            SsExportFrameMath.LinToM(e.RhinoDoc));

        var screen = vp.Size;
        if (screen.Width <= 0 || screen.Height <= 0) return;

        var (lf, tf, wf, hf) = r.AsScreenFractions(outer.Value);
        int rectL = (int)Math.Round(lf * screen.Width);
        int rectT = (int)Math.Round(tf * screen.Height);
        int rectW = (int)Math.Round(wf * screen.Width);
        int rectH = (int)Math.Round(hf * screen.Height);

        // A degenerate frame has no outline to draw.
        if (rectW <= 1 || rectH <= 1) return;

        var shade = Color.FromArgb(120, 0, 0, 0);

        // Four bands around the rectangle, edge to edge of the viewport.
        Dim(e, 0,            0,              screen.Width,                rectT,                        shade);
        Dim(e, 0,            rectT + rectH,  screen.Width,                screen.Height - (rectT + rectH), shade);
        Dim(e, 0,             rectT, rectL,                      rectH, shade);
        Dim(e, rectL + rectW, rectT, screen.Width - (rectL + rectW), rectH, shade);

        // The rectangle itself: a white border, lighter than the dim it cuts out.
        e.Display.Draw2dRectangle(
            new Rectangle(rectL, rectT, rectW, rectH),
            Color.FromArgb(230, 255, 255, 255),
            1,
            Color.Transparent);
        // A second, dark border inside it - legible against a light background.
        e.Display.Draw2dRectangle(
            new Rectangle(rectL + 1, rectT + 1,
                          Math.Max(1, rectW - 2), Math.Max(1, rectH - 2)),
            Color.FromArgb(90, 0, 0, 0),
            1,
            Color.Transparent);
    }

    private static void Dim(DrawEventArgs e, int x, int y, int w, int h, Color shade)
    {
        if (w <= 0 || h <= 0) return;
        e.Display.Draw2dRectangle(new Rectangle(x, y, w, h),
            Color.Transparent, 0, shade);
    }
}
