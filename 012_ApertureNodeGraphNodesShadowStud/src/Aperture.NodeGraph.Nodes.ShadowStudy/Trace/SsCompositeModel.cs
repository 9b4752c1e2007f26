using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace {

    /// <summary>
    /// The float reference composite: given the per-pixel <b>caster
    /// attribution</b> (which caster each pixel belongs to) it rebuilds the
    /// solid <c>Shadow</c> (fill) masks and the <c>ShadowStroke</c> (outline)
    /// masks per caster, folds them over a BGRA float accumulator and
    /// quantises once to 32bpp ARGB. Casters are processed in push order,
    /// every fill band before every stroke band.
    ///
    /// <para>The conditioning: <c>ShadowMaskSoftness / 16</c> (clamped 0…4)
    /// 3×3 box-blur passes over the caster's occupancy; the stroke band is the
    /// conditioned fill at ≥ the threshold minus its erosion by
    /// <c>ShadowStrokeWeight</c> px, then blurred once per
    /// <c>StrokeAaPasses</c>.</para></summary>
    public static class SsCompositeModel
    {
        /// <summary>Composite the attribution buffer. Casters whose
        /// <c>PreviewShadow</c> is off are skipped when
        /// <c>respectPreviewFlags</c> is set.</summary>
        public static Bitmap Composite(int[] attribution, int width, int height,
            IReadOnlyList<SsMassLayer> casters, SsLegacyCaptureOptions opts,
            bool respectPreviewFlags, out double elapsedMs)
        {
            if (attribution == null) throw new ArgumentNullException(nameof(attribution));
            var sw = Stopwatch.StartNew();
            int n = width * height;
            int softPasses = Math.Clamp(opts.ShadowMaskSoftness / 16, 0, 4);
            int aaPasses = Math.Max(0, opts.StrokeAaPasses);
            // BGRA float sums in [0, 1] per channel: fill colours carry
            // opacity·mask and are added up.
            var acc = new float[n * 4];

            // ---- Pass A: every caster's fill band, in push order ----
            for (int i = 0; i < casters.Count; i++) {
                SsMassLayer c = casters[i];
                if (respectPreviewFlags && !c.PreviewShadow) continue;
                float[] fillMask = Condition(attribution, i, width, height, softPasses);
                AddFill(acc, fillMask, width, height,
                    ColorHelper.FromHex(c.ShadowFill, Color.Black), Opacity(c.ShadowOpacity));
            }

            // ---- Pass B: every caster's stroke band, in push order ----
            for (int i = 0; i < casters.Count; i++) {
                SsMassLayer c = casters[i];
                if (respectPreviewFlags && !c.PreviewShadow) continue;
                if (c.ShadowStrokeWeight <= 0) continue;
                float[] strokeMask = Stroke(
                    Condition(attribution, i, width, height, softPasses),
                    width, height, Math.Max(1, c.ShadowStrokeWeight),
                    0.5019608f, aaPasses);
                Blend(acc, strokeMask, width, height,
                    ColorHelper.FromHex(c.ShadowStroke, Color.Black),
                    Opacity(c.ShadowStrokeOpacity));
            }

            Bitmap result = Quantize(acc, width, height);
            sw.Stop();
            elapsedMs = sw.Elapsed.TotalMilliseconds;
            return result;
        }

        /// <summary>Conditioned mask for caster <paramref name="caster"/>:
        /// binary occupancy of the shared buffer, run through 3×3 box-blur
        /// passes in float. <c>passes ≤ 0</c> returns the binary mask
        /// itself.</summary>
        private static float[] Condition(int[] attr, int caster,
            int w, int h, int aaPasses)
        {
            int n = w * h;
            var cond = new float[n];
            for (int i = 0; i < n; i++) cond[i] = attr[i] == caster ? 1f : 0f;
            if (aaPasses <= 0 || n == 0) return cond;

            // Separable 3×3 box blur with edge-clamp: each pass averages the
            // neighbours that exist, first along the row, then along the
            // column.
            //     value = ( left + current + right ) / count
            //     blurred = ( above + value + below ) / count
            var temp = new float[n];
            for (int pass = 0; pass < aaPasses; pass++) {
                for (int y = 0; y < h; y++) {
                    int row = y * w;
                    for (int x = 0; x < w; x++) {
                        int xl = Math.Max(0, x - 1), xr = Math.Min(w - 1, x + 1);
                        float sum = 0f;
                        int cnt = 0;
                        for (int m = xl; m <= xr; m++) { sum += cond[row + m]; cnt++; }
                        temp[row + x] = sum / cnt;
                    }
                }
                for (int y = 0; y < h; y++) {
                    int yu = Math.Max(0, y - 1), yd = Math.Min(h - 1, y + 1);
                    int row = y * w;
                    for (int x = 0; x < w; x++) {
                        float sum = 0f;
                        int cnt = 0;
                        for (int m = yu; m <= yd; m++) { sum += temp[m * w + x]; cnt++; }
                        cond[row + x] = sum / cnt;
                    }
                }
            }
            return cond;
        }

        /// <summary>Adds one caster's conditioned mask, tinted, into the
        /// accumulator.</summary>
        private static void AddFill(float[] acc, float[] mask, int w, int h,
            Color colour, float opacity)
        {
            float cr = colour.R / 255f, cg = colour.G / 255f, cb = colour.B / 255f;
            int nn = w * h;
            for (int p = 0; p < nn; p++) {
                float m = mask[p] * opacity;
                int o = p * 4;
                // B, G, R, A — additive: the tint weighted by coverage is
                // added to what is already there.
                acc[o] += cb * m; acc[o + 1] += cg * m; acc[o + 2] += cr * m; acc[o + 3] += m;
            }
        }

        /// <summary>Source-over of one caster's stroke mask — each pixel
        /// takes the tint with coverage <c>mask × opacity</c>.</summary>
        private static void Blend(float[] acc, float[] mask, int w, int h,
            Color colour, float opacity)
        {
            float cr = colour.R / 255f, cg = colour.G / 255f, cb = colour.B / 255f;
            int nn = w * h;
            for (int p = 0; p < nn; p++) {
                float m = mask[p] * opacity;
                int o = p * 4;
                float inv = 1f - m;
                acc[o] = acc[o] * inv + cb * m;
                acc[o + 1] = acc[o + 1] * inv + cg * m;
                acc[o + 2] = acc[o + 2] * inv + cr * m;
                acc[o + 3] = acc[o + 3] + (1f - acc[o + 3]) * m;
            }
        }

        /// <summary>Round once, half away from zero, and write the rows into
        /// a 32bpp ARGB bitmap.</summary>
        private static Bitmap Quantize(float[] acc, int w, int h)
        {
            var px = new int[w * h];
            for (int i = 0; i < px.Length; i++) {
                int o = i * 4;
                px[i] = Byte8(acc[o + 3]) << 24
                      | Byte8(acc[o + 2]) << 16
                      | Byte8(acc[o + 1]) << 8
                      | Byte8(acc[o]);
            }
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, w, h),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try {
                for (int y = 0; y < h; y++)
                    Marshal.Copy(px, y * w, data.Scan0 + y * data.Stride, w);
            } finally { bmp.UnlockBits(data); }
            return bmp;
        }

        /// <summary>The 0…100 → 0…255 coverage scale.</summary>
        private static float Opacity(int percent)
            => Math.Clamp(percent * 255 / 100, 0, 255) / 255f;

        private static int Byte8(float v)
            => (int)Math.Clamp(MathF.Round(v * 255f, MidpointRounding.AwayFromZero), 0f, 255f);

        /// <summary>Per-caster stroke band in float: fill = <c>cond ≥
        /// threshold</c>, band = fill minus its erosion by
        /// <paramref name="radius"/> (square), then one 3×3 box blur per AA
        /// pass.</summary>
        private static float[] Stroke(float[] cond, int w, int h, int radius,
            float threshold, int aaPasses)
        {
            int n = w * h;
            var fill = new bool[n];
            for (int i = 0; i < n; i++) fill[i] = cond[i] >= threshold;

            bool[] band = Box(fill, w, h, radius, false);
            var effective = new float[n];
            for (int i = 0; i < n; i++)
                effective[i] = fill[i] && !band[i] ? 1f : 0f;

            float[] src = effective, dst = new float[n];
            for (int pass = 0; pass < aaPasses; pass++) {
                for (int y = 0; y < h; y++) {
                    int yu = Math.Max(0, y - 1), yd = Math.Min(h - 1, y + 1);
                    for (int x = 0; x < w; x++) {
                        int xl = Math.Max(0, x - 1), xr = Math.Min(w - 1, x + 1);
                        float sum = 0f;
                        int cnt = 0;
                        for (int yy = yu; yy <= yd; yy++)
                            for (int xx = xl; xx <= xr; xx++) { sum += src[yy * w + xx]; cnt++; }
                        dst[y * w + x] = sum / cnt;
                    }
                }
                (src, dst) = (dst, src);
            }
            return src;
        }

        /// <summary>Square erode (<paramref name="dilate"/> false) or dilate
        /// (<c>true</c>) planes, radius <paramref name="r"/>.</summary>
        private static bool[] Box(bool[] src, int w, int h, int r, bool dilate)
        {
            int n = w * h;
            var temp = new bool[n];
            var dst = new bool[n];
            for (int y = 0; y < h; y++) {
                int row = y * w;
                for (int x = 0; x < w; x++) {
                    int xl = Math.Max(0, x - r), xr = Math.Min(w - 1, x + r);
                    bool v = !dilate;
                    for (int m = xl; m <= xr; m++)
                        if (src[row + m] == dilate) { v = dilate; break; }
                    temp[row + x] = v;
                }
            }
            for (int y = 0; y < h; y++) {
                int yu = Math.Max(0, y - r), yd = Math.Min(h - 1, y + r);
                int row = y * w;
                for (int x = 0; x < w; x++) {
                    bool v = !dilate;
                    for (int m = yu; m <= yd; m++)
                        if (temp[m * w + x] == dilate) { v = dilate; break; }
                    dst[row + x] = v;
                }
            }
            return dst;
        }
    }
}
