using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using System.IO;
using Font = System.Drawing.Font;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

// ============================================================================
//  OVERLAY INTRO (READ FIRST)
//
//  What this does
//  - Lightens one 32bpp ARGB/PARGB bitmap using another bitmap's per-pixel
//    ALPHA as the mask (no grayscale heuristics, overlay RGB is not used).
//
//  Why it's fast
//  - Pixels are processed by parallelizing over rows.
//  - Row loops are pointer-based (avoids bounds checks in hot loops).
//  - Memory writes are sequential per row; source reads are sequential per row.
//
//  Formula
//        out = base + a*(255 - base)/255
//    applied to B, G and R; the base alpha is kept.
// ============================================================================

public static class SsBitmapEngine
{
    // --------------------------- Modes --------------------------------------

    public enum AddedShadowMode
    {
        AlphaDifference,
        LumaDarken
    }

    public enum OverlayQuality
    {
        HighQuality,   // leaves 1 core free
        HighSpeed      // uses up to all logical cores
    }

    // --------------------------- Public API ---------------------------------

    /// <summary>
    /// Lightens <paramref name="baseImage"/> toward white where <paramref name="overlay"/> has alpha and writes into <paramref name="dst"/>.
    /// Uses the overlay bitmap's per-pixel alpha as the mask (no grayscale heuristics); overlay RGB is ignored.
    ///
    ///  out = base + a*(255 - base), per color channel; the base alpha is kept.
    ///
    /// <paramref name="baseImage"/> and <paramref name="dst"/> must be ARGB/PARGB 32bpp and same size.
    /// Overlay may be any size; it is composited at (<paramref name="dstX"/>, <paramref name="dstY"/>) and clipped to dst.
    /// </summary>
    public static unsafe void OverlayBitmapLightenByAlpha(
        Bitmap baseImage,
        Bitmap overlay,
        Bitmap dst,
        int dstX = 0,
        int dstY = 0,
        byte overlayOpacity = 255,
        OverlayQuality quality = OverlayQuality.HighQuality,
        CancellationToken ct = default)
    {
        if (baseImage == null || overlay == null || dst == null) throw new ArgumentNullException();
        bool ok = (baseImage.PixelFormat == PixelFormat.Format32bppArgb || baseImage.PixelFormat == PixelFormat.Format32bppPArgb);
        if (!ok) throw new ArgumentException("baseImage must be 32bpp ARGB/PARGB");
        ok = (overlay.PixelFormat == PixelFormat.Format32bppArgb || overlay.PixelFormat == PixelFormat.Format32bppPArgb);
        if (!ok) throw new ArgumentException("overlay must be 32bpp ARGB/PARGB");
        ok = (dst.PixelFormat == PixelFormat.Format32bppArgb || dst.PixelFormat == PixelFormat.Format32bppPArgb);
        if (!ok) throw new ArgumentException("dst must be 32bpp ARGB/PARGB");
        if (baseImage.Width != dst.Width || baseImage.Height != dst.Height) throw new ArgumentException("baseImage and dst must match size.");

        // Clipped overlap
        int ox0 = Math.Max(dstX, 0);
        // The overlap is clamped in dst coordinates. A negative dstX/dstY drops the overlay's left
        // or top part instead of failing.
        int oy0 = Math.Max(dstY, 0);
        int ox1 = Math.Min(dstX + overlay.Width, dst.Width);
        int oy1 = Math.Min(dstY + overlay.Height, dst.Height);
        // When there is no overlap, dst still becomes a copy of the base, so callers always get a
        // full result.
        if (ox0 >= ox1 || oy0 >= oy1)
        {
            if (!ReferenceEquals(baseImage, dst)) CopyBitmap32(baseImage, dst, ct);
            return;
        }

        // The base is copied into dst first, so the lighten below reads base values from dst and
        // writes in place. When baseImage is dst, no copy is needed.
        if (!ReferenceEquals(baseImage, dst)) CopyBitmap32(baseImage, dst, ct);

        using var A = new Locked(overlay, ImageLockMode.ReadOnly);   // overlay
        using var D = new Locked(dst, ImageLockMode.ReadWrite);      // base-in-place

        int drawW = ox1 - ox0;
        int drawH = oy1 - oy0;
        // This offset skips the overlay columns and rows that fall left of or above dst. Example:
        // dstX = -10 gives ox0 = 0 and srcStartX = 10.
        int srcStartX = ox0 - dstX;
        int srcStartY = oy0 - dstY;

        int maxDop = (quality == OverlayQuality.HighSpeed)
            ? Math.Max(1, Environment.ProcessorCount)
            : Math.Max(1, Environment.ProcessorCount - 1);

        var opts = new ParallelOptions { MaxDegreeOfParallelism = maxDop, CancellationToken = ct };

        Parallel.For(0, drawH, opts, r =>
        {
            int oy = srcStartY + r;
            int yD = oy0 + r;

            byte* srcRow = (byte*)A.Scan0 + oy * A.Stride + srcStartX * 4;
            byte* dstRow = (byte*)D.Scan0 + yD * D.Stride + ox0 * 4;

            for (int x = 0; x < drawW; x++)
            {
                int idx = x * 4;

                // Overlay contains per-pixel opacity/mask in A
                byte originalAlpha = srcRow[idx + 3];
                if (originalAlpha == 0)
                    continue;

                int a = originalAlpha;
                // Opacity scales the mask with rounding. Example: alpha 200 at opacity 128 gives
                // (25600 + 127) / 255 = 100.
                if (overlayOpacity != 255)
                    a = (a * overlayOpacity + 127) / 255;

                if (a == 0)
                    continue;

                // Base pixel (dst currently contains copied base)
                int bB = dstRow[idx + 0];
                int bG = dstRow[idx + 1];
                int bR = dstRow[idx + 2];

                // Lighten toward white by the mask: out = base + a*(255 - base)
                dstRow[idx + 0] = (byte)(bB + (a * (255 - bB) + 127) / 255);
                // The result never exceeds 255 because a ≤ 255. Example: base 100 at a = 128 gets
                // (128·155 + 127) / 255 = 78, giving 178. At a = 255 it reaches 255.
                dstRow[idx + 1] = (byte)(bG + (a * (255 - bG) + 127) / 255);
                dstRow[idx + 2] = (byte)(bR + (a * (255 - bR) + 127) / 255);

                // Alpha: kept from the base.
            }
        });
    }
    /// <summary>
    /// Extracts only the shading that was added by the new/current layer, relative to a combined base+existing shading image.
    /// allShading = base + existing + new
    /// existingShading = base + existing
    /// dst = addedShadowOnly
    ///
    /// AlphaDifference:
    ///   addedAlpha = allAlpha - existingAlpha
    ///   Use when the new shading is distinguished by more alpha/opacity.
    ///
    /// LumaDarken:
    ///   addedLuma = existingLuma - allLuma
    ///   Use when the new shading is distinguished by being darker grayscale shadow.
    /// </summary>
    public static unsafe void ExtractAddedShadow(
        Bitmap allShading,
        Bitmap existingShading,
        Bitmap dst,
        AddedShadowMode mode)
    {
        if (allShading == null || existingShading == null || dst == null)
            throw new ArgumentNullException();
        if (allShading.Width != existingShading.Width || allShading.Height != existingShading.Height ||
            dst.Width != allShading.Width || dst.Height != allShading.Height)
            throw new ArgumentException("Bitmap sizes must match.");
        if (allShading.PixelFormat != dst.PixelFormat || existingShading.PixelFormat != dst.PixelFormat)
            throw new ArgumentException("PixelFormats must match (use 32bpp ARGB).");

        // All three bitmaps must share size and pixel format. The kernel gets one row of each plus
        // the pixel width.
        BlendCore(allShading, existingShading, dst, (byte* aRow, byte* bRow, byte* d, int w) =>
        {
            for (int x = 0; x < w; x++)
            {
                int i = x * 4;

                int allB = aRow[i + 0];
                int allG = aRow[i + 1];
                int allR = aRow[i + 2];
                int allA = aRow[i + 3];

                int exB = bRow[i + 0];
                int exG = bRow[i + 1];
                int exR = bRow[i + 2];
                int exA = bRow[i + 3];

                if (mode == AddedShadowMode.AlphaDifference)
                {
                    // Where the existing image is more opaque than the combined one, the added
                    // alpha clamps to 0.
                    int outA = Math.Max(0, allA - exA);

                    // RGB is taken from the combined image; only the alpha difference is kept.
                    d[i + 0] = (byte)allB;
                    d[i + 1] = (byte)allG;
                    d[i + 2] = (byte)allR;
                    d[i + 3] = (byte)outA;
                }
                else // LumaDarken
                {
                    // "Luma" here is the brightest channel, not a weighted mix. Example: combined
                    // (2, 3, 4) → 4, existing (60, 80, 50) → 80, delta 76.
                    int allLum = Math.Max(allR, Math.Max(allG, allB));
                    int exLum = Math.Max(exR, Math.Max(exG, exB));

                    int deltaLum = exLum - allLum; // positive where current added layer darkened the existing shading

                    // Keep real added shadow: the combined pixel must be near black
                    // and noticeably darker than the existing shading.
                    bool looksLikeAddedShadow = allLum <= 5 && deltaLum >= 40;

                    // Both tests must hold. With the numbers above (4 ≤ 5 and 76 ≥ 40) the output
                    // grey is 76. A pixel that is dark but already dark in the existing image
                    // gives 0.
                    byte outL = looksLikeAddedShadow
                        ? (byte)Math.Min(255, deltaLum)
                        : (byte)0;

                    d[i + 0] = outL;
                    d[i + 1] = outL;
                    d[i + 2] = outL;
                    // In this mode the output is always opaque, and the added-shadow strength is
                    // carried in the grey RGB.
                    d[i + 3] = 255;
                }
            }
        }, ct: default);
    }
    /// <summary>
    /// Composites <paramref name="overlay"/> onto <paramref name="baseImage"/> and writes
    /// the result into <paramref name="dst"/> using standard Porter-Duff source-over.
    ///
    /// Uses only the overlay bitmap's per-pixel ALPHA as the opacity mask.
    /// RGB is NEVER used as the mask.
    ///
    /// This is the correct helper for blurred transparent shadow/backplate overlays
    /// because:
    ///   - Core areas use full overlay opacity.
    ///   - Blur/feather edges use partial overlay opacity.
    ///   - The feather edge falls off continuously instead of sliding backward
    ///     under the existing drawing.
    ///
    /// If <paramref name="overlay"/> is :
    ///     PixelFormat Format32bppPArgb, the overlay RGB channels are assumed to already be premultiplied by alpha.
    ///
    /// If <paramref name="overlay"/> is any other 32bpp format, the overlay RGB
    /// channels are assumed to be straight RGB and will be scaled by the overlay's
    /// alpha internally.
    /// </summary>
    public static unsafe void OverlayBitmapSourceOver(
        Bitmap baseImage,
        Bitmap overlay,
        Bitmap dst,
        int dstX = 0,
        int dstY = 0,
        byte overlayOpacity = 255,
        OverlayQuality quality = OverlayQuality.HighQuality,
        CancellationToken ct = default)
    {
        if (baseImage == null || overlay == null || dst == null)
            throw new ArgumentNullException();

        bool baseOk =
            baseImage.PixelFormat == PixelFormat.Format32bppArgb ||
            baseImage.PixelFormat == PixelFormat.Format32bppPArgb;

        if (!baseOk)
            throw new ArgumentException("baseImage must be 32bpp ARGB/PARGB");

        bool overlayOk =
            overlay.PixelFormat == PixelFormat.Format32bppArgb ||
            overlay.PixelFormat == PixelFormat.Format32bppPArgb;

        if (!overlayOk)
            throw new ArgumentException("overlay must be 32bpp ARGB/PARGB");

        bool dstOk =
            dst.PixelFormat == PixelFormat.Format32bppArgb ||
            dst.PixelFormat == PixelFormat.Format32bppPArgb;

        if (!dstOk)
            throw new ArgumentException("dst must be 32bpp ARGB/PARGB");

        if (baseImage.Width != dst.Width || baseImage.Height != dst.Height)
            throw new ArgumentException("baseImage and dst must match size.");

        // Clipped overlap rectangle: dst coordinates.
        int ox0 = Math.Max(dstX, 0);
        int oy0 = Math.Max(dstY, 0);
        int ox1 = Math.Min(dstX + overlay.Width, dst.Width);
        int oy1 = Math.Min(dstY + overlay.Height, dst.Height);

        if (ox0 >= ox1 || oy0 >= oy1)
        {
            if (!ReferenceEquals(baseImage, dst))
                CopyBitmap32(baseImage, dst, ct);

            return;
        }

        if (!ReferenceEquals(baseImage, dst))
            CopyBitmap32(baseImage, dst, ct);

        // Premultiplication is decided from the overlay's pixel format alone. dst's format does
        // not change the maths.
        bool overlayPremultiplied = (overlay.PixelFormat == PixelFormat.Format32bppPArgb);

        using var O = new Locked(overlay, ImageLockMode.ReadOnly);
        using var D = new Locked(dst, ImageLockMode.ReadWrite);

        int drawW = ox1 - ox0;
        int drawH = oy1 - oy0;
        int srcStartX = ox0 - dstX;
        int srcStartY = oy0 - dstY;

        int maxDop = (quality == OverlayQuality.HighSpeed)
            ? Math.Max(1, Environment.ProcessorCount)
            : Math.Max(1, Environment.ProcessorCount - 1);

        var opts = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxDop,
            CancellationToken = ct
        };

        Parallel.For(0, drawH, opts, r =>
        {
            int oy = srcStartY + r;
            int yD = oy0 + r;

            byte* srcRow = (byte*)O.Scan0 + oy * O.Stride + srcStartX * 4;
            byte* dstRow = (byte*)D.Scan0 + yD * D.Stride + ox0 * 4;

            for (int x = 0; x < drawW; x++)
            {
                int i = x * 4;

                int sB = srcRow[i + 0];
                int sG = srcRow[i + 1];
                int sR = srcRow[i + 2];
                int srcA = srcRow[i + 3];

                // srcA becomes the effective coverage after opacity. A pixel that rounds to 0 is
                // left as the base.
                if (overlayOpacity != 255)
                    srcA = (srcA * overlayOpacity + 127) / 255;

                if (srcA == 0)
                    continue;

                int dB = dstRow[i + 0];
                int dG = dstRow[i + 1];
                int dR = dstRow[i + 2];
                int dA = dstRow[i + 3];

                int invSrcA = 255 - srcA;

                int outA;
                int outB;
                int outG;
                int outR;

                if (overlayPremultiplied)
                {
                    // Premultiplied RGB already carries the overlay alpha, so only overlayOpacity
                    // is applied to it. Example: sB 100 at opacity 128 → 50. Adding dB 200 ×
                    // (155/255) ≈ 122 gives 172.
                    outB = ((sB * overlayOpacity + 127) / 255) + ((dB * invSrcA + 127) / 255);
                    outG = ((sG * overlayOpacity + 127) / 255) + ((dG * invSrcA + 127) / 255);
                    outR = ((sR * overlayOpacity + 127) / 255) + ((dR * invSrcA + 127) / 255);
                    outA = srcA + ((dA * invSrcA + 127) / 255);
                }
                else
                {
                    // Straight-alpha overlay:
                    // overlay RGB is not premultiplied, so scale RGB by overlay alpha first.
                    outB = ((sB * srcA + dB * invSrcA + 127) / 255);
                    // Straight RGB is weighted by srcA itself. Example: sB 100, dB 200, srcA 100
                    // gives (10000 + 31000 + 127) / 255 = 161.
                    outG = ((sG * srcA + dG * invSrcA + 127) / 255);
                    outR = ((sR * srcA + dR * invSrcA + 127) / 255);
                    outA = srcA + ((dA * invSrcA + 127) / 255);
                }

                // Per-term rounding in the premultiplied branch can overshoot 255, so each channel
                // is clamped.
                dstRow[i + 0] = (byte)Math.Min(255, outB);
                dstRow[i + 1] = (byte)Math.Min(255, outG);
                dstRow[i + 2] = (byte)Math.Min(255, outR);
                dstRow[i + 3] = (byte)Math.Min(255, outA);
            }
        });
    }

    /// <summary>
    /// Fast full-frame copy for 32bpp bitmaps (straight into dst).
    /// </summary>
    private static unsafe void CopyBitmap32(Bitmap src, Bitmap dst, CancellationToken ct)
    {
        if (src.Width != dst.Width || src.Height != dst.Height)
            throw new ArgumentException("Sizes must match.");

        using var s = new Locked(src, ImageLockMode.ReadOnly);
        using var d = new Locked(dst, ImageLockMode.WriteOnly);

        int h = s.Height;
        // Only Width*4 bytes per row are copied. Stride padding differs between the two locks and
        // is skipped.
        int wBytes = s.Width * 4;

        int maxDop = Math.Max(1, Environment.ProcessorCount - 1);
        var opts = new ParallelOptions { MaxDegreeOfParallelism = maxDop, CancellationToken = ct };

        Parallel.For(0, h, opts, y =>
        {
            byte* sp = (byte*)s.Scan0 + y * s.Stride;
            byte* dp = (byte*)d.Scan0 + y * d.Stride;
            System.Buffer.MemoryCopy(sp, dp, wBytes, wBytes); // SIMD memcpy under the hood
        });
    }
    /// <summary>
    /// Draws solid white text centered on top of <paramref name="baseImage"/> into <paramref name="dst"/>.
    /// The text automatically sizes itself to ~<paramref name="widthCoverage"/> of the width.
    /// Internally uses OverlayBitmapLightenByAlpha to lighten the base by the text's alpha.
    /// </summary>
    /// <param name="baseImage">Bottom bitmap (e.g. rendered scene).</param>
    /// <param name="dst">Output bitmap (same size as baseImage).</param>
    /// <param name="text">Text to draw (e.g. "Trial").</param>
    /// <param name="fontFamily">Font family name (e.g. Arial).</param>
    /// <param name="fontStyle">Font style (regular, bold, italic...).</param>
    /// <param name="textOpacity">Opacity of the text itself (0–255).</param>
    /// <param name="widthCoverage">
    /// How wide the text should be (fraction of total width, e.g. 0.9 = 90%).
    /// The text height is limited to 90% of the frame height.
    /// </param>
    /// <param name="quality">Overlay composition quality.</param>
    /// <param name="ct">Cancellation token.</param>
    public static void OverlayCenteredWatermarkText(
        Bitmap baseImage,
        Bitmap dst,
        string text = "Trial",
        string fontFamily = "Arial",
        FontStyle fontStyle = FontStyle.Bold,
        byte textOpacity = 255,
        float widthCoverage = 0.90f,
        OverlayQuality quality = OverlayQuality.HighQuality,
        CancellationToken ct = default)
    {
        if (baseImage == null || dst == null)
            throw new ArgumentNullException();

        // We require 32bpp ARGB/PARGB for the final composition
        if (baseImage.PixelFormat != PixelFormat.Format32bppArgb &&
            baseImage.PixelFormat != PixelFormat.Format32bppPArgb)
            throw new ArgumentException("baseImage must be 32bpp ARGB/PARGB");

        if (dst.PixelFormat != PixelFormat.Format32bppArgb &&
            dst.PixelFormat != PixelFormat.Format32bppPArgb)
            throw new ArgumentException("dst must be 32bpp ARGB/PARGB");

        if (baseImage.Width != dst.Width || baseImage.Height != dst.Height)
            throw new ArgumentException("baseImage and dst must match size.");

        int W = baseImage.Width;
        int H = baseImage.Height;

        // 1) Prepare a temporary transparent layer for the text
        using var textLayer = new Bitmap(W, H, PixelFormat.Format32bppArgb);

        using (Graphics g = Graphics.FromImage(textLayer))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;

            // 2) Start with an arbitrary base size, then measure relative to width
            float testEmSize = 10f;

            // The font is measured at 10 px and then scaled linearly. Example: W 1000 at 0.9
            // coverage with a 50-px measured width gives scaleX 18, an em size of 180.
            using (Font testFont = new Font(fontFamily, testEmSize, fontStyle, GraphicsUnit.Pixel))
            {
                SizeF measured = g.MeasureString(text, testFont);

                // Text that measures empty returns before dst is written, so dst is not turned
                // into a copy of the base.
                if (measured.Width <= 0.1f || measured.Height <= 0.1f)
                    return; // nothing to draw

                // 3) Compute scale so that text width ≈ widthCoverage * W
                float desiredTextWidth = W * widthCoverage;
                float scaleX = desiredTextWidth / measured.Width;

                float finalEmSize = testEmSize * scaleX;

                // Guard the height to stay within H
                float finalTextHeight = measured.Height * scaleX;
                // If the scaled height would pass 90% of H, the size is shrunk further. Example:
                // height 12 × 18 = 216 against H 200 has a limit of 180, giving scaleY 0.833 and
                // an em size of 150.
                float maxTextHeight = H * 0.9f; // don't exceed 90% of height

                if (finalTextHeight > maxTextHeight)
                {
                    float scaleY = maxTextHeight / finalTextHeight;
                    finalEmSize *= scaleY;
                }

                // 4) Create the final (scaled) font and draw centered
                using (Font drawFont = new Font(fontFamily, finalEmSize, fontStyle, GraphicsUnit.Pixel))
                {
                    // Cleared to transparent so only glyph pixels carry alpha, which is the only
                    // channel the lighten step reads.
                    g.Clear(System.Drawing.Color.Transparent);

                    var sf = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };

                    // White color with user-specified opacity
                    System.Drawing.Color drawColor = System.Drawing.Color.FromArgb(textOpacity, 255, 255, 255);
                    RectangleF layout = new RectangleF(0, 0, W, H);

                    using (SolidBrush brush = new SolidBrush(drawColor))
                    {
                        // The text colour is irrelevant to the result. Only its alpha, including
                        // the anti-aliased edges, lightens the base.
                        g.DrawString(text, drawFont, brush, layout, sf);
                    }
                }
            }

            // 5) Composite the text layer over the base image, using OverlayBitmapLightenByAlpha
            OverlayBitmapLightenByAlpha(
                baseImage: baseImage,
                overlay: textLayer,   // textLayer acts as "overlay"; its alpha is the lightening mask
                dst: dst,
                dstX: 0,
                dstY: 0,
                overlayOpacity: 255,
                quality: quality,
                ct: ct
            );
        }
    }
    /// <summary>
    /// High-quality bitmap resize using GDI+ high-quality interpolation.
    /// Returns a new 32bpp ARGB bitmap with the requested width/height.
    /// </summary>
    public static Bitmap ResizeBitmapHighQuality(Bitmap src, int width, int height)
    {
        if (src == null) throw new ArgumentNullException(nameof(src));
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException("Resize dimensions must be positive.");

        // The caller owns and must dispose the returned bitmap.
        Bitmap dst = new Bitmap(width, height, PixelFormat.Format32bppArgb);

        using (Graphics g = Graphics.FromImage(dst))
        using (var wrapMode = new ImageAttributes())
        {
            g.CompositingMode = CompositingMode.SourceOver;
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.SmoothingMode = SmoothingMode.HighQuality;

            // Mirrored tiling gives the bicubic filter real pixels past the source edge, so
            // borders don't fade toward transparent.
            wrapMode.SetWrapMode(WrapMode.TileFlipXY);

            g.DrawImage(
                src,
                new Rectangle(0, 0, width, height),
                0, 0, src.Width, src.Height,
                GraphicsUnit.Pixel,
                wrapMode);
        }

        return dst;
    }

    /// <summary>
    /// Save a Bitmap, choosing format from file extension (defaults to PNG).
    /// For JPEG, also takes a quality value (0–100).
    /// </summary>
    public static void SaveBitmap(Bitmap bmp, string path, long jpegQuality = 95)
    {
        if (bmp == null) throw new ArgumentNullException(nameof(bmp));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentNullException(nameof(path));

        // Ensure directory exists
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // Determine format from extension
        var ext = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
        System.Drawing.Imaging.ImageFormat fmt;
        switch (ext)
        {
            case ".png": fmt = System.Drawing.Imaging.ImageFormat.Png; break;
            case ".jpg":
            case ".jpeg": fmt = System.Drawing.Imaging.ImageFormat.Jpeg; break;
            case ".tif":
            case ".tiff": fmt = System.Drawing.Imaging.ImageFormat.Tiff; break;
            case ".bmp": fmt = System.Drawing.Imaging.ImageFormat.Bmp; break;
            case ".gif": fmt = System.Drawing.Imaging.ImageFormat.Gif; break;
            default: fmt = System.Drawing.Imaging.ImageFormat.Png; break;
        }

        // Write to temp file then replace
        var tmp = path + ".tmp";
        // Encoding goes to path + ".tmp". An existing file at path is replaced only after the
        // encode has finished.
        if (File.Exists(tmp)) File.Delete(tmp);

        // Formats are told apart by their Guid.
        if (fmt.Guid == System.Drawing.Imaging.ImageFormat.Jpeg.Guid)
        {
            // JPEG path needs an explicit encoder + EncoderParameters to control quality
            var enc = GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);
            if (enc == null)
            {
                // Fallback: no codec found (very unlikely) — just save as JPEG default
                bmp.Save(tmp, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            else
            {
                // JPEG quality is clamped to 1..100.
                var qp = new System.Drawing.Imaging.EncoderParameter(
                    System.Drawing.Imaging.Encoder.Quality,
                    Math.Max(1, Math.Min(100, jpegQuality)));

                using var ep = new System.Drawing.Imaging.EncoderParameters(1);
                ep.Param[0] = qp;
                bmp.Save(tmp, enc, ep);
            }
        }
        else
        {
            // For non-JPEG formats, a simple Save is fine
            bmp.Save(tmp, fmt);
        }

        // The target is removed first so File.Move, which does not overwrite, can take its name.
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }
    /// <summary>
    /// Core kernel driver: runs <paramref name="kernel"/> over every row of the three bitmaps.
    /// </summary>
    private static unsafe void BlendCore(Bitmap a, Bitmap b, Bitmap dst,
                                    RowKernel kernel, CancellationToken ct)
    {
        if (a == null || b == null || dst == null) throw new ArgumentNullException();
        if (a.Width != b.Width || a.Height != b.Height ||
            a.Width != dst.Width || a.Height != dst.Height)
            throw new ArgumentException("All bitmaps must match size.");
        if (a.PixelFormat != dst.PixelFormat || b.PixelFormat != dst.PixelFormat)
            throw new ArgumentException("All bitmaps must match PixelFormat (32bpp).");

        using var A = new Locked(a, ImageLockMode.ReadOnly);
        using var B = new Locked(b, ImageLockMode.ReadOnly);
        using var D = new Locked(dst, ImageLockMode.ReadWrite);

        // Width and height come from a. The size check above makes them valid for b and dst.
        int w = A.Width,
            h = A.Height,
            sA = A.Stride, sB = B.Stride, sD = D.Stride;

        int maxDop = Math.Max(1, Environment.ProcessorCount - 1);
        var opts = new ParallelOptions { MaxDegreeOfParallelism = maxDop, CancellationToken = ct };

        Parallel.For(0, h, opts, y =>
        {
            byte* aRow = (byte*)A.Scan0 + y * sA;
            byte* bRow = (byte*)B.Scan0 + y * sB;
            byte* dRow = (byte*)D.Scan0 + y * sD;

            kernel(aRow, bRow, dRow, w);
        });
    }
    /// <summary>Find a codec by image format (e.g. JPEG).</summary>
    private static System.Drawing.Imaging.ImageCodecInfo? GetEncoder(System.Drawing.Imaging.ImageFormat format)
    {
        foreach (var codec in System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders())
            if (codec.FormatID == format.Guid) return codec;
        return null;
    }

    // =============================================================================
    //  COLOR MASK OVERLAY
    //  Applies a tinted overlay to a base image using the brightness (or alpha) of a
    //  grayscale mask. Fast, parallel, safe bounds checking.
    // =============================================================================

    // Controls how the mask's brightness is interpreted.
    public enum MaskMode
    {
        Auto = 0,
        Alpha = 1,
        Luma = 2,
        Red = 3,
        Green = 4,
        Blue = 5,
        MaxChannel = 6
    }

    // Simple 0/1 flip switch for "invert mask".
    public enum InvertMode { None = 0, Invert = 1 }

    // Which side of the binarize cutoff becomes black.
    public enum ThresholdPolarity
    {
        BlackIfAbove = 0,
        WhiteIfAbove = 1
    }

    /// <summary>
    /// Applies a color overlay to <paramref name="baseImage"/> using the brightness of <paramref name="mask"/>.
    /// Rules/behavior:
    /// - Uses a perceptual grayscale blend for Luma: 0.299 R + 0.587 G + 0.114 B.
    /// - Auto uses the mask's alpha if it varies, otherwise Luma.
    /// - Mask values act as per-pixel opacity. The result is: (alpha-tinted base) over base.
    /// - If baseImage and dst are the same bitmap, an in-place fast path is used.
    /// - Size/PixelFormat must match across all three bitmaps.
    /// </summary>
    /// <param name="baseImage">Bitmap to paint onto (no cast).</param>
    /// <param name="mask">Grayscale mask; brightness controls the overlay's amount (no cast).</param>
    /// <param name="dst">Output bitmap (no cast).</param>
    /// <param name="overlayColor">Overlay tint color (GDI+ Color).</param>
    /// <param name="overlayOpacity">Extra overall opacity multiplier for the overlay (0–255, gamma-like multiply).</param>
    /// <param name="mode">
    /// How the mask's value is read. Useful overrides:
    /// <list type="bullet">
    /// <item><description><see cref="MaskMode.MaxChannel"/> — brightest of R, G, B.</description></item>
    /// <item><description><see cref="MaskMode.Alpha"/> — mask's alpha is the brightness source (treat PNG alpha as grayscale).</description></item>
    /// </list>
    /// </param>
    /// <param name="invert">Flip brightness: use (255 - value) as opacity.</param>
    /// <param name="binarizeMask">
    /// If true, convert mask brightness into a clean black/white mask before overlay.
    /// Softness 0/1 = hard black/white mask.
    /// Softness >= 2 = creates a centered gray smooth ramp around the cutoff.
    /// </param>
    /// <param name="binarizeThreshold">Centered midpoint/cutoff value, 0..255.</param>
    /// <param name="binarizeSoftness">
    /// Total gray ramp width around the cutoff in mask brightness units.
    /// Example threshold=128, softness=64:
    /// 0..96 = black, 96..160 = smooth gray ramp, 160..255 = white.
    /// </param>
    /// <param name="polarity">Whether overlay should be applied where mask is black/dark or white/bright.</param>
    /// <param name="ct">Cancellation token.</param>
    public static unsafe void OverlayColorMask(
        Bitmap baseImage,
        Bitmap mask,
        Bitmap dst,
        Color overlayColor,
        byte overlayOpacity = 255,
        MaskMode mode = MaskMode.Auto,
        InvertMode invert = InvertMode.None,
        bool binarizeMask = false,
        byte binarizeThreshold = 128,
        byte binarizeSoftness = 0,
        ThresholdPolarity polarity = ThresholdPolarity.BlackIfAbove,
        CancellationToken ct = default)
    {
        if (baseImage == null || mask == null || dst == null) throw new ArgumentNullException();
        if (baseImage.Width != mask.Width || baseImage.Height != mask.Height ||
            baseImage.Width != dst.Width || baseImage.Height != dst.Height)
            throw new ArgumentException("All bitmaps must be same size.");
        if (baseImage.PixelFormat != dst.PixelFormat || mask.PixelFormat != dst.PixelFormat)
            throw new ArgumentException("All bitmaps must be 32bpp ARGB/PARGB.");

        // Auto-detect the mask source.
        // We sample rows sparsely. If the alpha varies within a sampled row, the alpha is the mask; otherwise luma is used.
        if (mode == MaskMode.Auto)
        {
            using var Msniff = new Locked(mask, ImageLockMode.ReadOnly);
            // Auto samples about eight evenly spaced rows. Alpha wins only if some sampled row
            // holds two different alpha values. A mask whose alpha differs only between rows falls
            // back to Luma.
            int step = Math.Max(1, Msniff.Height / 8);
            bool alphaVaries = false;
            for (int y = 0; y < Msniff.Height; y += step)
            {
                byte* row = (byte*)Msniff.Scan0 + y * Msniff.Stride;
                // The first pixel's alpha in the row is the reference that the rest of the row is
                // compared with.
                byte g = row[3]; // A channel in BGRA order
                for (int x = 1; x < Msniff.Width; x++)
                {
                    if (row[x * 4 + 3] != g)
                    {
                        alphaVaries = true;
                        break;
                    }
                }
                if (alphaVaries) break;
            }
            mode = alphaVaries ? MaskMode.Alpha : MaskMode.Luma;
        }

        byte oR = overlayColor.R, oG = overlayColor.G, oB = overlayColor.B;

        // In-place fast path (no source→destination copy needed)
        if (ReferenceEquals(baseImage, dst))
        {
            // In-place path: base and dst are the same bitmap, so it is locked once for
            // read-write.
            using var B = new Locked(baseImage, ImageLockMode.ReadWrite);
            using var M = new Locked(mask, ImageLockMode.ReadOnly);

            int w = B.Width, h = B.Height, sB = B.Stride, sM = M.Stride;

            var opts = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1),
                CancellationToken = ct
            };

            Parallel.For(0, h, opts, y =>
            {
                byte* rowB = (byte*)B.Scan0 + y * sB;
                byte* rowM = (byte*)M.Scan0 + y * sM;

                for (int x = 0; x < w; x++)
                {
                    int i = x * 4;

                    int a = ComputeMaskValue(rowM, i, mode, invert,
                                             overlayOpacity,
                                             binarizeMask, binarizeThreshold,
                                             binarizeSoftness, polarity);
                    // A zero mask leaves the pixel untouched, alpha included.
                    if (a <= 0) continue;

                    // Example blend: base 200 toward overlay 0 at a = 128 gives (200·127 + 127) /
                    // 255 = 100. Alpha grows as bA + (255 − bA)·a, so base alpha 0 becomes 128.
                    int ia = 255 - a;

                    int bB = rowB[i + 0];
                    int bG = rowB[i + 1];
                    int bR = rowB[i + 2];
                    int bA = rowB[i + 3];

                    // Straight (non-premultiplied) alpha blend of overlay color over base RGB
                    rowB[i + 0] = (byte)((bB * ia + oB * a + 127) / 255);
                    rowB[i + 1] = (byte)((bG * ia + oG * a + 127) / 255);
                    rowB[i + 2] = (byte)((bR * ia + oR * a + 127) / 255);

                    // A accumulation: A_out = A_base + (255 - A_base) * a
                    rowB[i + 3] = (byte)Math.Min(255, bA + ((255 - bA) * a + 127) / 255);
                }
            });
        }
        else
        {
            using var B = new Locked(baseImage, ImageLockMode.ReadOnly);
            using var M = new Locked(mask, ImageLockMode.ReadOnly);
            using var D = new Locked(dst, ImageLockMode.ReadWrite);

            int w = B.Width, h = B.Height, sB = B.Stride, sM = M.Stride, sD = D.Stride;

            var opts = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1),
                CancellationToken = ct
            };

            Parallel.For(0, h, opts, y =>
            {
                byte* rowB = (byte*)B.Scan0 + y * sB;
                byte* rowM = (byte*)M.Scan0 + y * sM;
                byte* rowD = (byte*)D.Scan0 + y * sD;

                for (int x = 0; x < w; x++)
                {
                    int i = x * 4;

                    int a = ComputeMaskValue(rowM, i, mode, invert,
                                             overlayOpacity,
                                             binarizeMask, binarizeThreshold,
                                             binarizeSoftness, polarity);
                    // With a separate dst every pixel must be written, so an unmasked pixel is
                    // copied through unchanged.
                    if (a <= 0)
                    {
                        // Pure passthrough
                        rowD[i + 0] = rowB[i + 0];
                        rowD[i + 1] = rowB[i + 1];
                        rowD[i + 2] = rowB[i + 2];
                        rowD[i + 3] = rowB[i + 3];
                        continue;
                    }

                    int ia = 255 - a;

                    int bB = rowB[i + 0];
                    int bG = rowB[i + 1];
                    int bR = rowB[i + 2];
                    int bA = rowB[i + 3];

                    // Straight (non-premultiplied) alpha blend of overlay color over base RGB
                    rowD[i + 0] = (byte)((bB * ia + oB * a + 127) / 255);
                    rowD[i + 1] = (byte)((bG * ia + oG * a + 127) / 255);
                    rowD[i + 2] = (byte)((bR * ia + oR * a + 127) / 255);

                    // A accumulation: A_out = A_base + (255 - A_base) * a
                    rowD[i + 3] = (byte)Math.Min(255, bA + ((255 - bA) * a + 127) / 255);
                }
            });
        }
    }

    /// <summary>
    /// Reads <paramref name="mode"/> from an ARGB/PARGB mask pixel and returns a 0..255 value,
    /// including optional binarization before overlay opacity.
    /// </summary>
    private static unsafe int ComputeMaskValue(
        byte* rowM, int i, MaskMode mode, InvertMode invert, byte overlayOpacity,
        bool binarizeMask = false,
        byte binarizeThreshold = 128,
        byte binarizeSoftness = 0,
        ThresholdPolarity polarity = ThresholdPolarity.BlackIfAbove)
    {
        byte B = rowM[i + 0];
        byte G = rowM[i + 1];
        byte R = rowM[i + 2];
        byte A = rowM[i + 3];

        int baseA;

        // Raw mask brightness source. Binarization reads MaxChannel when selected,
        // otherwise perceptual luma.
        if (binarizeMask)
        {
            // Binarising ignores alpha and the single-channel modes. Only MaxChannel changes the
            // source, and every other mode reads integer luma.
            int raw;

            // Integer luma truncates. Example: pure red (255, 0, 0) gives 76.
            if (mode == MaskMode.MaxChannel)
                raw = Math.Max(R, Math.Max(G, B));
            else
                raw = (299 * R + 587 * G + 114 * B) / 1000;

            int hardRaw;
            if (binarizeSoftness <= 1)
            {
                // Hard cut: with BlackIfAbove, raw ≥ threshold gives 0 (no overlay) and anything
                // below gives 255. WhiteIfAbove swaps the two.
                int whiteOut = polarity == ThresholdPolarity.BlackIfAbove ? 0 : 255;
                int blackOut = polarity == ThresholdPolarity.BlackIfAbove ? 255 : 0;

                hardRaw = raw >= binarizeThreshold ? whiteOut : blackOut;
            }
            else
            {
                // Centered ramp: threshold remains the midpoint.
                // Softness spreads equally above/below the cutoff.
                int total = binarizeSoftness;
                // Example: threshold 128, softness 64 gives low 96, high 160, range 64. Raw 128
                // maps to ramp 128, which becomes 127 under BlackIfAbove.
                int half = total / 2;
                int low = Math.Max(0, binarizeThreshold - half);
                int high = Math.Min(255, low + total);

                // Clamp can shorten either end near 0/255, so rebuild the ramp
                // around the clamped low edge.
                if (high <= low) high = Math.Min(255, low + 1);

                // range is at least 1: softness ≥ 2 makes half ≥ 1, so low ≤ 254 and high ≥ low +
                // 1. The ramp division therefore never divides by zero.
                int range = high - low;
                int ramp = raw <= low ? 0 : raw >= high ? 255 : ((raw - low) * 255 + range / 2) / range;

                hardRaw = polarity == ThresholdPolarity.BlackIfAbove ? 255 - ramp : ramp;
            }

            // Invert is applied after polarity, and opacity comes last.
            if (invert == InvertMode.Invert) hardRaw = 255 - hardRaw;
            if (overlayOpacity != 255) hardRaw = (hardRaw * overlayOpacity + 127) / 255;

            return hardRaw;
        }

        // Blue, and any other value that reaches this chain, lands in the final arm and reads B.
        if (mode == MaskMode.Alpha) baseA = A;
        else if (mode == MaskMode.Luma) baseA = (299 * R + 587 * G + 114 * B) / 1000;
        else if (mode == MaskMode.MaxChannel) baseA = Math.Max(R, Math.Max(G, B));
        else baseA = mode == MaskMode.Green ? G : (mode == MaskMode.Red ? R : B);

        if (invert == InvertMode.Invert) baseA = 255 - baseA;
        if (overlayOpacity != 255) baseA = (baseA * overlayOpacity + 127) / 255;

        return baseA;
    }




    // =============================================================================
    //  STROKE FROM MASK
    //  Creates a clean 32bpp "overlay/shadow-ready" bitmap that represents ONLY the
    //  outline: (dilate(mask) AND NOT erode(mask)), with an optional 3x3 box blur to
    //  antialias the thin edge.
    // =============================================================================

    public enum StrokeSide
    {
        Inner,
        Centered,
        Outer
    }

    /// <summary>
    /// Builds a stroke/ring from a mask using repeated 3x3 max-filters (dilate) and min-filters (erode)
    /// with a threshold and an optional 3x3 box blur (mean) to antialias the outline.
    /// Returns a NEW 32bpp ARGB bitmap where RGB=0 and A=stroke coverage, ready for ShadowStudy.
    /// </summary>
    /// <param name="srcMask">Source bitmap (used as a grayscale mask). No cast.</param>
    /// <param name="radiusPixels">Stroke radius in pixels (number of 3x3 filter passes).</param>
    /// <param name="threshold">0..255. Pixels >= this are considered "shape".</param>
    /// <param name="invert">Invert mask before processing (flip shape/background).</param>
    /// <param name="antialiasPasses">Number of 3x3 mean passes after the AND (0 = crisp, 1..3 = smoother).</param>
    public static unsafe Bitmap MakeStrokeMask(
    Bitmap srcMask,
    int radiusPixels = 1,
    byte threshold = 128,
    InvertMode invert = InvertMode.None,
    int antialiasPasses = 1,
    StrokeSide side = StrokeSide.Inner)
    {
        if (srcMask == null) throw new ArgumentNullException(nameof(srcMask));
        // Radius is at least 1 and blur passes at least 0. Out-of-range values are raised, not
        // rejected.
        if (radiusPixels < 1) radiusPixels = 1;
        if (antialiasPasses < 0) antialiasPasses = 0;

        // The mask must be 32bpp; brightness is derived from its RGB.
        if (srcMask.PixelFormat != PixelFormat.Format32bppArgb &&
            srcMask.PixelFormat != PixelFormat.Format32bppPArgb)
            throw new ArgumentException("srcMask must be 32bpp ARGB/PARGB");

        int w = srcMask.Width, h = srcMask.Height;
        int N = w * h;

        // 1) Build binary (0/1) from mask brightness
        var bin = new byte[N];
        var ero = new byte[N];

        using (var Msrc = new Locked(srcMask, ImageLockMode.ReadOnly))
        {
            for (int y = 0; y < h; y++)
            {
                byte* row = (byte*)Msrc.Scan0 + y * Msrc.Stride;
                int rowBase = y * w;
                for (int x = 0; x < w; x++)
                {
                    int i = x * 4;

                    // Perceptual-ish luma from BGR regardless of premultiplication
                    int bch = row[i + 0], gch = row[i + 1], rch = row[i + 2];
                    // Alpha is ignored, so a transparent pixel is judged by its RGB alone.
                    // Premultiplied masks are read with their already-scaled RGB.
                    int lum = (299 * rch + 587 * gch + 114 * bch) / 1000;

                    // The ≥ comparison makes a pixel exactly at threshold count as shape.
                    bool solid = (lum >= threshold);
                    if (invert == InvertMode.Invert) solid = !solid;

                    bin[rowBase + x] = (byte)(solid ? 1 : 0);
                }
            }
        }

        // 2) Dilate (3x3 max) and Erode (3x3 min)
        var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };

        void Dilate(byte[] src, byte[] dst2)
        {
            // One 3x3 max pass; larger radii are reached by repeating the pass.
            Buffer.BlockCopy(src, 0, dst2, 0, N);
            Parallel.For(0, h, po, y =>
            {
                int yMin = Math.Max(0, y - 1), yMax = Math.Min(h - 1, y + 1);
                for (int x = 0; x < w; x++)
                {
                    int xMin = Math.Max(0, x - 1), xMax = Math.Min(w - 1, x + 1);
                    byte m = 0;
                    for (int yy = yMin; yy <= yMax; yy++)
                    {
                        int off = yy * w + xMin;
                        for (int xx = xMin; xx <= xMax; xx++)
                        {
                            byte v = src[off];
                            if (v > m) m = v;
                            off++;
                        }
                    }
                    dst2[y * w + x] = m;
                }
            });
        }

        void Erode(byte[] src, byte[] dst2)
        {
            Parallel.For(0, h, po, y =>
            {
                int yMin = Math.Max(0, y - 1), yMax = Math.Min(h - 1, y + 1);
                for (int x = 0; x < w; x++)
                {
                    int xMin = Math.Max(0, x - 1), xMax = Math.Min(w - 1, x + 1);
                    // Only in-image neighbours are read, so a shape touching the border is not
                    // eroded from that side.
                    byte m = 1;
                    bool any = false;
                    for (int yy = yMin; yy <= yMax; yy++)
                    {
                        int off = yy * w + xMin;
                        for (int xx = xMin; xx <= xMax; xx++)
                        {
                            byte v = src[off];
                            if (v < m) m = v;
                            any = true;
                            off++;
                        }
                    }
                    dst2[y * w + x] = any ? m : (byte)0;
                }
            });
        }

        // tmpA holds the current result, ero is the scratch buffer
        // 1) Dilate r times
        var tmpA = new byte[N];
        Buffer.BlockCopy(bin, 0, tmpA, 0, N);
        // r passes of a 3×3 max reach a (2r+1)² square. Example: r = 3 is a 7×7 window.
        for (int k = 0; k < radiusPixels; k++)
        {
            Dilate(tmpA, ero);
            byte[] swap = tmpA; tmpA = ero; ero = swap;
        }
        var dilated = new byte[N];
        Buffer.BlockCopy(tmpA, 0, dilated, 0, N);

        // 2) Erode r times
        Buffer.BlockCopy(bin, 0, tmpA, 0, N);
        // Erosion restarts from the original binary mask, not from the dilated result.
        for (int k = 0; k < radiusPixels; k++)
        {
            Erode(tmpA, ero);
            byte[] swap = tmpA; tmpA = ero; ero = swap;
        }
        var eroded = new byte[N];
        Buffer.BlockCopy(tmpA, 0, eroded, 0, N);

        // 3) Ring mask options
        var outline = new byte[N];

        // Inner is bin AND NOT eroded, a band r px wide inside the shape. Outer is the same width
        // outside it, and Centered covers both for about 2r.
        switch (side)
        {
            case StrokeSide.Inner:
                // Stroke fully inside original shape:
                // starts exactly at original mask boundary and grows inward.
                for (int i = 0; i < N; i++)
                    outline[i] = (byte)((bin[i] != 0 && eroded[i] == 0) ? 255 : 0);
                break;

            case StrokeSide.Outer:
                // Stroke starts at original boundary and grows outward.
                for (int i = 0; i < N; i++)
                    outline[i] = (byte)((dilated[i] != 0 && bin[i] == 0) ? 255 : 0);
                break;

            case StrokeSide.Centered:
            default:
                // AND(dilated, !eroded):
                // edge-centered outline that extends both inward and outward.
                for (int i = 0; i < N; i++)
                    outline[i] = (byte)((dilated[i] != 0 && eroded[i] == 0) ? 255 : 0);
                break;
        }

        // 4) Optional 3x3 box blur (mean) for soft edges → becomes alpha coverage
        if (antialiasPasses > 0)
        {
            // Blur passes ping-pong between two buffers. The 0/255 outline turns into partial
            // alpha at its edges.
            byte[] tmp = outline;
            byte[] tmp2 = new byte[N];

            for (int pass = 0; pass < antialiasPasses; pass++)
            {
                // True 3x3 mean, clipped at the image borders.
                Parallel.For(0, h, po, y =>
                {
                    int yMin = Math.Max(0, y - 1), yMax = Math.Min(h - 1, y + 1);
                    for (int x = 0; x < w; x++)
                    {
                        int xMin = Math.Max(0, x - 1), xMax = Math.Min(w - 1, x + 1);
                        int sum = 0, cnt = 0;
                        for (int yy = yMin; yy <= yMax; yy++)
                        {
                            int off = yy * w + xMin;
                            for (int xx = xMin; xx <= xMax; xx++)
                            {
                                sum += tmp[off];
                                cnt++;
                                off++;
                            }
                        }
                        // round to nearest
                        tmp2[y * w + x] = (byte)((sum + cnt / 2) / cnt);
                    }
                });
                // swap
                byte[] tswap = tmp; tmp = tmp2; tmp2 = tswap;
            }
            outline = tmp; // final soft mask
        }

        // 5) Build output bitmap: RGB=0, A=stroke coverage
        var result = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        // The output has black RGB and the stroke as alpha. The caller owns the bitmap.
        using (var D = new Locked(result, ImageLockMode.WriteOnly))
        {
            for (int y = 0; y < h; y++)
            {
                byte* rowD = (byte*)D.Scan0 + y * D.Stride;
                int rowBase = y * w;
                for (int x = 0; x < w; x++)
                {
                    byte cov = outline[rowBase + x];
                    int i = x * 4;
                    rowD[i + 0] = 0;      // B
                    rowD[i + 1] = 0;      // G
                    rowD[i + 2] = 0;      // R
                    rowD[i + 3] = cov;    // A (stroke coverage)
                }
            }
        }

        return result;
    }



    // =============================================================================
    //  BYTE MASKS
    //  A mask is one byte per pixel, row-major, width×height: 0 = empty, 255 = full.
    //  A mask of another size than the bitmap it is applied to is sampled nearest.
    // =============================================================================

    /// <summary>A raw 0/255 trace mask softened by <paramref name="softness"/> 3x3 mean passes (0 = a copy).</summary>
    public static byte[] ConditionTraceMaskBytes(byte[] mask, int w, int h, int softness)
    {
        // Exactly w*h bytes are copied, so a longer source array works but a shorter one throws.
        var result = mask.AsSpan(0, w * h).ToArray();
        for (int p = 0; p < softness; p++) result = BoxBlur3(result, w, h);
        return result;
    }

    /// <summary>Paints <paramref name="color"/> over <paramref name="dst"/> (source-over) with the mask as coverage,
    /// scaled by <paramref name="opacity"/>.</summary>
    public static void OverlayColorMaskFromBytes(Bitmap dst, byte[] mask, int maskW, int maskH, Color color, byte opacity)
        => BlendMaskBytes(dst, mask, maskW, maskH, color, opacity, false);

    /// <summary>Adds <paramref name="color"/> into a premultiplied (PArgb) layer with the mask as coverage, scaled by
    /// <paramref name="opacity"/>: overlapping fills sum (capped at full) instead of covering each other.</summary>
    public static void AddColorMaskFromBytes(Bitmap dst, byte[] mask, int maskW, int maskH, Color color, byte opacity)
        => BlendMaskBytes(dst, mask, maskW, maskH, color, opacity, true);

    private static unsafe void BlendMaskBytes(Bitmap dst, byte[] mask, int maskW, int maskH, Color color, byte opacity, bool add)
    {
        using var D = new Locked(dst, ImageLockMode.ReadWrite);
        int w = D.Width, h = D.Height;
        int[] c = { color.B, color.G, color.R };
        Parallel.For(0, h, y =>
        {
            byte* row = (byte*)D.Scan0 + y * D.Stride;
            // Nearest sampling takes mask row floor(y·maskH/h). Example: h 1000, maskH 250 maps y
            // 7 to row 1. The long product avoids int overflow on large sizes.
            int mRow = (int)((long)y * maskH / h) * maskW;
            for (int x = 0; x < w; x++)
            {
                int a = (mask[mRow + (int)((long)x * maskW / w)] * opacity + 127) / 255;
                if (a == 0) continue;
                byte* p = row + x * 4;
                // Add mode sums colour·a into the premultiplied channels, capped at 255. Example:
                // channel 200 at a = 128 adds 100. Over mode blends straight toward the colour.
                for (int k = 0; k < 3; k++)
                    p[k] = add ? (byte)Math.Min(255, p[k] + (c[k] * a + 127) / 255) : (byte)((p[k] * (255 - a) + c[k] * a + 127) / 255);
                // Add sums alpha with a cap. Over accumulates as p3 + (255 − p3)·a, which never
                // passes 255.
                p[3] = add ? (byte)Math.Min(255, p[3] + a) : (byte)(p[3] + ((255 - p[3]) * a + 127) / 255);
            }
        });
    }

    /// <summary>The stroke ring (see <see cref="StrokeBytesFromBinary"/>) of a mask resampled to
    /// <paramref name="dstW"/>×<paramref name="dstH"/>, the shape being where it reaches <paramref name="threshold"/>.</summary>
    public static byte[] MakeStrokeBytesFromBytes(byte[] mask, int maskW, int maskH, int dstW, int dstH,
        int radiusPixels, byte threshold, int antialiasPasses, StrokeSide side)
    {
        var bin = new byte[dstW * dstH];
        for (int y = 0; y < dstH; y++)
        {
            // The threshold is applied after nearest resampling, so thin features can vanish when
            // the mask is shrunk.
            int mRow = (int)((long)y * maskH / dstH) * maskW;
            for (int x = 0; x < dstW; x++)
                bin[y * dstW + x] = (byte)(mask[mRow + (int)((long)x * maskW / dstW)] >= threshold ? 1 : 0);
        }
        return StrokeBytesFromBinary(bin, dstW, dstH, radiusPixels, antialiasPasses, side);
    }

    /// <summary>
    /// The outline of a binary mask (non-zero = shape), <paramref name="radiusPixels"/> wide on the given side, with
    /// optional 3x3 mean passes: 0..255 coverage in the first w×h bytes of an array rented from ArrayPool.Shared.
    /// </summary>
    public static byte[] StrokeBytesFromBinary(byte[] binary, int w, int h, int radiusPixels, int antialiasPasses, StrokeSide side)
    {
        // Radius is at least 1. Only the morphology the chosen side needs is computed.
        int n = w * h, r = Math.Max(1, radiusPixels);
        var dil = side == StrokeSide.Inner ? null : Morph(binary, w, h, r, true);
        var ero = side == StrokeSide.Outer ? null : Morph(binary, w, h, r, false);
        var ring = new byte[n];
        for (int i = 0; i < n; i++)
        {
            bool on = side switch
            {
                StrokeSide.Inner => binary[i] != 0 && ero![i] == 0,
                StrokeSide.Outer => binary[i] == 0 && dil![i] != 0,
                _ => dil![i] != 0 && ero![i] == 0,
            };
            ring[i] = on ? (byte)255 : (byte)0;
        }
        for (int p = 0; p < antialiasPasses; p++) ring = BoxBlur3(ring, w, h);
        // The array is rented and may be longer than n. The caller must read only the first n
        // bytes and return it to ArrayPool<byte>.Shared.
        var rented = System.Buffers.ArrayPool<byte>.Shared.Rent(n);
        Buffer.BlockCopy(ring, 0, rented, 0, n);
        return rented;
    }

    /// <summary>An opaque grey picture of a mask (white = full), resampled to <paramref name="outW"/>×<paramref name="outH"/>.</summary>
    public static unsafe Bitmap TraceMaskToBitmap(byte[] mask, int maskW, int maskH, int outW, int outH)
    {
        // The caller owns the returned bitmap.
        var bmp = new Bitmap(outW, outH, PixelFormat.Format32bppArgb);
        using var D = new Locked(bmp, ImageLockMode.WriteOnly);
        for (int y = 0; y < outH; y++)
        {
            byte* row = (byte*)D.Scan0 + y * D.Stride;
            int mRow = (int)((long)y * maskH / outH) * maskW;
            for (int x = 0; x < outW; x++)
            {
                byte v = mask[mRow + (int)((long)x * maskW / outW)];
                row[x * 4] = row[x * 4 + 1] = row[x * 4 + 2] = v;
                row[x * 4 + 3] = 255;
            }
        }
        return bmp;
    }

    /// <summary>True when every pixel of a sampling grid is opaque and no channel exceeds <paramref name="tolerance"/>,
    /// as a viewport read back before it has drawn.</summary>
    public static unsafe bool LooksLikeBlackFrame(Bitmap bmp, int tolerance)
    {
        using var L = new Locked(bmp, ImageLockMode.ReadOnly);
        // Samples a grid of about 64×64 pixels. Example: width 1920 steps every 30 px. A zero-size
        // bitmap returns true.
        int sx = Math.Max(1, L.Width / 64), sy = Math.Max(1, L.Height / 64);
        for (int y = 0; y < L.Height; y += sy)
        {
            byte* row = (byte*)L.Scan0 + y * L.Stride;
            for (int x = 0; x < L.Width; x += sx)
            {
                byte* p = row + x * 4;
                // Any sample that is translucent at or below tolerance, or has a channel above
                // tolerance, means this is not a black frame.
                if (p[3] <= tolerance || Math.Max(p[0], Math.Max(p[1], p[2])) > tolerance) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Box-filtered downsample: each output pixel is the mean of the source pixels it covers. The result keeps the
    /// source's 32bpp pixel format.
    /// </summary>
    public static unsafe Bitmap DownsampleBitmapBoxParallel(Bitmap src, int width, int height)
    {
        // The output keeps the source format, and Locked throws unless it is 32bpp ARGB/PARGB.
        var dst = new Bitmap(width, height, src.PixelFormat);
        using var S = new Locked(src, ImageLockMode.ReadOnly);
        using var D = new Locked(dst, ImageLockMode.WriteOnly);
        int sw = S.Width, sh = S.Height;
        Parallel.For(0, height, y =>
        {
            // Each output row averages source rows [y0, y1), with at least one row so upscaling
            // still samples. Example: sh 1000 to height 300 gives rows 0..3 for y 0 and 3..6 for y
            // 1.
            int y0 = (int)((long)y * sh / height), y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * sh / height));
            byte* dRow = (byte*)D.Scan0 + y * D.Stride;
            for (int x = 0; x < width; x++)
            {
                int x0 = (int)((long)x * sw / width), x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * sw / width));
                long b = 0, g = 0, r = 0, a = 0;
                for (int yy = y0; yy < y1; yy++)
                {
                    byte* p = (byte*)S.Scan0 + yy * S.Stride + x0 * 4;
                    for (int xx = x0; xx < x1; xx++, p += 4) { b += p[0]; g += p[1]; r += p[2]; a += p[3]; }
                }
                // cnt is never 0 because both spans are at least 1. Rounding is half-up.
                long cnt = (long)(x1 - x0) * (y1 - y0);
                byte* q = dRow + x * 4;
                q[0] = (byte)((b + cnt / 2) / cnt); q[1] = (byte)((g + cnt / 2) / cnt);
                q[2] = (byte)((r + cnt / 2) / cnt); q[3] = (byte)((a + cnt / 2) / cnt);
            }
        });
        return dst;
    }

    // One 3x3 mean pass, clipped at the borders.
    private static byte[] BoxBlur3(byte[] src, int w, int h)
    {
        var dst = new byte[w * h];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int sum = 0, cnt = 0;
                // Edges average only in-image pixels: 4 at a corner, 6 along a side.
                for (int yy = Math.Max(0, y - 1); yy <= Math.Min(h - 1, y + 1); yy++)
                    for (int xx = Math.Max(0, x - 1); xx <= Math.Min(w - 1, x + 1); xx++) { sum += src[yy * w + xx]; cnt++; }
                dst[y * w + x] = (byte)((sum + cnt / 2) / cnt);
            }
        });
        return dst;
    }

    // Dilation (max) or erosion (min) of a binary mask by a (2r+1)² square, clipped at the borders: 1 = shape.
    private static byte[] Morph(byte[] src, int w, int h, int r, bool max)
    {
        var tmp = new byte[w * h];
        var dst = new byte[w * h];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                // Dilation sets a pixel if any window pixel is shape. Erosion clears it if any
                // window pixel is background. Out-of-image pixels count as neither.
                bool hit = !max;
                for (int k = Math.Max(0, x - r); k <= Math.Min(w - 1, x + r); k++)
                    if ((src[y * w + k] != 0) == max) { hit = max; break; }
                tmp[y * w + x] = (byte)(hit ? 1 : 0);
            }
        });
        // The vertical pass reads only tmp, which is complete once the horizontal pass has
        // returned.
        Parallel.For(0, w, x =>
        {
            for (int y = 0; y < h; y++)
            {
                bool hit = !max;
                for (int k = Math.Max(0, y - r); k <= Math.Min(h - 1, y + r); k++)
                    if ((tmp[k * w + x] != 0) == max) { hit = max; break; }
                dst[y * w + x] = (byte)(hit ? 1 : 0);
            }
        });
        return dst;
    }

    // --------------------------- Utilities ----------------------------------

    /// <summary>Locks bitmap memory (BGRA only) for fast pointer access in kernels.</summary>
    private sealed class Locked : IDisposable
    {
        public readonly Bitmap Bmp;
        public readonly System.Drawing.Imaging.BitmapData Data;
        public readonly IntPtr Scan0;
        public readonly int Stride;
        public readonly int Width, Height;

        public Locked(Bitmap bmp, ImageLockMode mode = ImageLockMode.ReadWrite)
        {
            if (bmp.PixelFormat != PixelFormat.Format32bppArgb &&
                bmp.PixelFormat != PixelFormat.Format32bppPArgb)
                throw new ArgumentException("Use 32bpp ARGB/PARGB only.", nameof(bmp));
            Bmp = bmp; Width = bmp.Width; Height = bmp.Height;
            var rect = new System.Drawing.Rectangle(0, 0, Width, Height);
            // Locked in the bitmap's own format, so no conversion copy is made. Dispose must run
            // or the bitmap stays locked.
            Data = bmp.LockBits(rect, mode, bmp.PixelFormat);
            Scan0 = Data.Scan0; Stride = Data.Stride;
        }

        public void Dispose() => Bmp.UnlockBits(Data);
    }

    // --------------------------- Row kernels --------------------------------

    /// <summary>Function signature for a row kernel. Writes 32bpp BGRA into <paramref name="dRow"/>.</summary>
    private unsafe delegate void RowKernel(byte* aRow, byte* bRow, byte* dRow, int width);
}
