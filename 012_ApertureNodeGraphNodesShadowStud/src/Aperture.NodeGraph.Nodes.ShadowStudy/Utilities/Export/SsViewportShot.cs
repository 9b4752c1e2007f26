using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Shell.Threading;
using Rhino;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Export;

/// <summary>
/// Pictures of the active view for the tag composer: the whole view, or the part of it the export captures. The last
/// picture is kept and served again until the view changes (its <see cref="CurrentKey"/>) or a refresh is asked.
/// </summary>
internal static class SsViewportShot
{
    /// <summary>The widest picture taken, in pixels.</summary>
    private const int MaxWidth = 1280;

    private static readonly object Gate = new();
    private static string? _key;
    private static Bitmap? _shot;

    /// <summary>A key that changes whenever the active view's camera, projection or size does; "" without a view.</summary>
    public static string CurrentKey(RhinoDoc? doc)
    {
        var vp = doc?.Views.ActiveView?.ActiveViewport;
        return vp is null
            ? ""
            : string.Join("|", vp.Id, vp.Size.Width, vp.Size.Height, vp.IsParallelProjection, vp.CameraLocation,
                vp.CameraTarget, vp.Camera35mmLensLength);
    }

    /// <summary>The view as a PNG data URI; null without a view.</summary>
    public static string? DataUri(RhinoDoc? doc, bool refresh)
    {
        using var shot = Shot(doc, refresh);
        if (shot is null) return null;
        using var png = new MemoryStream();
        shot.Save(png, ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
    }

    /// <summary>
    /// The part of the view a render of <paramref name="renderW"/>×<paramref name="renderH"/> captures (the export
    /// frame when it is on, else the largest rectangle of the render's shape), <paramref name="w"/> pixels wide;
    /// null without a view.
    /// </summary>
    public static Bitmap? Crop(RhinoDoc? doc, SsExportFrame? frame, int renderW, int renderH, int w, bool refresh)
    {
        using var shot = Shot(doc, refresh);
        if (shot is null) return null;
        var src = new RectangleF(0, 0, shot.Width, shot.Height);
        if (SsExportFrameMath.ViewportRect(doc!.Views.ActiveView.ActiveViewport) is { } outer)
        {
            var rect = SsExportFrameMath.Resolve(outer, frame is { Enabled: true } ? frame : new SsExportFrame(),
                renderW, renderH, SsExportFrameMath.LinToM(doc));
            var (fx, fy, fw, fh) = rect.AsScreenFractions(outer);
            src = new RectangleF((float)fx * shot.Width, (float)fy * shot.Height, (float)fw * shot.Width, (float)fh * shot.Height);
        }
        int h = Math.Max(1, (int)Math.Round(w * src.Height / src.Width));
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(shot, new Rectangle(0, 0, w, h), src, GraphicsUnit.Pixel);
        return bmp;
    }

    // A copy of the kept picture, taken anew (on Rhino's UI thread) when the view changed or a refresh is asked.
    private static Bitmap? Shot(RhinoDoc? doc, bool refresh)
    {
        var vp = doc?.Views.ActiveView?.ActiveViewport;
        if (vp is null || vp.Size.Width <= 0 || vp.Size.Height <= 0) return null;
        string key = CurrentKey(doc);
        lock (Gate)
        {
            if (refresh || _shot is null || _key != key)
            {
                int w = Math.Min(MaxWidth, vp.Size.Width);
                int h = Math.Max(1, (int)Math.Round((double)w * vp.Size.Height / vp.Size.Width));
                var bmp = RhinoUi.Invoke(() => SsViewStyles.CaptureBitmap(doc!, w, h), "viewport shot");
                if (bmp is null) return null;
                _shot?.Dispose();
                (_shot, _key) = (bmp, key);
            }
            return new Bitmap(_shot);
        }
    }
}
