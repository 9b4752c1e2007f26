/*
 * Fills a bitmap the exact size of the active viewport with a left-to-right greyscale gradient in
 * premultiplied ARGB and hands it to the live raster conduit. Each pixel's expected value follows
 * from its column alone, so a capture can be checked against the numbers.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Aperture.Core;
using Rhino;
using Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>Mathematically-checkable push for the A/B contract. Fills the released conduit with a known pattern at the EXACT viewport size.</summary>
internal static class SsLiveRasterTestCard
{
    public const string Alpha = "alpha";
    public const string Colour = "colour";
    public const string Opaque = "opaque";

    public static bool Push(string kind)
    {
        // Input is trimmed and lower-cased, so " Alpha " is accepted; anything other than the
        // three kinds returns false without pushing.
        if (string.IsNullOrWhiteSpace(kind)) return false;
        kind = kind.Trim().ToLowerInvariant();
        if (kind != Alpha && kind != Colour && kind != Opaque) return false;
        var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
        if (view == null) return false;

        int w = view.ActiveViewport.Size.Width, h = view.ActiveViewport.Size.Height;
        // Viewports under 8 pixels on either side are rejected.
        if (w < 8 || h < 8) return false;

        using var frame = SsLiveRasterFrame.FromComposite(Build(kind, w, h), 1, 0);
        SsLiveRasterConduit.Instance.SetFrame(frame, w, h, modeLabel: null);
        DiagLog.Info($"[SS] TEST CARD '{kind}' pushed {w}x{h} (1:1, driver must be stood down)");
        return true;
    }

    private static Bitmap Build(string kind, int w, int h)
    {
        // Premultiplied format, so the RGB bytes written below must already be scaled by alpha.
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        var rect = new Rectangle(0, 0, w, h);
        var data = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            // Every row is identical, so one row buffer is built and reused for all scanlines.
            var row = new byte[Math.Abs(data.Stride)];
            for (int x = 0; x < w; x++)
            {
                double t = w > 1 ? x / (double)(w - 1) : 0;
                // Alpha ramps 0 to 255 while colour stays black; colour uses alpha 128 with a
                // rising grey; opaque uses alpha 255 with a rising grey.
                int straight = kind == Alpha ? (int)Math.Round(t * 255) : kind == Opaque ? 255 : 128;
                int col = kind == Alpha ? 0 : (int)Math.Round(t * 255);
                // Premultiplies by alpha: for colour at the right edge, col 255 × 128 / 255 gives
                // 128.
                int preRgb = (int)Math.Round(col * straight / 255.0);
                int o = x * 4;
                row[o + 0] = (byte)preRgb;
                row[o + 1] = (byte)preRgb;
                row[o + 2] = (byte)preRgb;
                row[o + 3] = (byte)straight;
            }
            for (int y = 0; y < h; y++)
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
        }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }
}
