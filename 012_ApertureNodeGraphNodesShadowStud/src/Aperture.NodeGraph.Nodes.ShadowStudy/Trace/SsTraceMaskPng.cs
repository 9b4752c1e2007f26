using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Writes trace masks as PNGs.
/// </summary>
public static class SsTraceMaskPng
{
    /// <summary>One colour per caster ordinal, so overlapping casters stay distinguishable.</summary>
    private static readonly Color[] Palette =
    {
        Color.FromArgb(220, 60, 50),
        Color.FromArgb(50, 110, 220),
        Color.FromArgb(60, 170, 90),
        Color.FromArgb(235, 150, 40),
        Color.FromArgb(150, 80, 200),
        Color.FromArgb(0, 170, 170)
    };

    /// <summary>Greyscale PNG: each mask byte becomes a grey level, fully opaque.</summary>
    public static void SaveMask(byte[] mask, int width, int height, string path)
    {
        // mask must hold at least width * height bytes; any beyond that are ignored.
        var pixels = new int[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            int v = mask[i];
            // Packs 0xAARRGGBB with full alpha; unchecked because 0xFF000000 exceeds int.MaxValue.
            // Example: 128 gives 0xFF808080.
            pixels[i] = unchecked((int)0xFF000000) | (v << 16) | (v << 8) | v;
        }

        SavePixels(pixels, width, height, path);
    }

    /// <summary>Comparison PNG: baseline shadow in light grey, each caster tinted, on white.</summary>
    public static void SavePreview(SsShadowTraceResult result, string path)
    {
        int width = result.Width, height = result.Height;
        var pixels = new int[width * height];
        int white = unchecked((int)0xFFFFFFFF);
        int lightGrey = unchecked((int)0xFFB4B4B4);
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = result.BaselineShadowMask[i] > 0 ? lightGrey : white;

        // Casters are painted in reverse, so a lower ordinal wins where casters overlap.
        for (int c = result.CasterMasks.Length - 1; c >= 0; c--)
        {
            // The palette repeats after six, so caster 6 shares caster 0's colour.
            var colour = Palette[c % Palette.Length];
            // ToArgb yields the same 0xAARRGGBB packing as the white and grey values above.
            int argb = colour.ToArgb();
            var mask = result.CasterMasks[c];
            for (int i = 0; i < pixels.Length; i++)
                if (mask[i] > 0)
                    pixels[i] = argb;
        }

        SavePixels(pixels, width, height, path);
    }

    /// <summary>LockBits/Copy is basically instant, where SetPixel in a loop is not.</summary>
    private static void SavePixels(int[] pixels, int width, int height, string path)
    {
        // The using block disposes the bitmap even if Save throws.
        using (var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
        {
            var data = bmp.LockBits(
                new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bmp.PixelFormat);
            try
            {
                if (data.Stride == width * 4)
                {
                    Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
                }
                else
                {
                    // Padded rows (unusual for 32bpp, but do not assume it away).
                    for (int y = 0; y < height; y++)
                    {
                        // Stride is in bytes while the pixels offset is in ints, so only the
                        // destination uses Stride.
                        Marshal.Copy(pixels, y * width, data.Scan0 + (y * data.Stride), width);
                    }
                }
            }
            finally
            {
                // Unlocking must happen before Save, and in finally so a failed copy still
                // unlocks.
                bmp.UnlockBits(data);
            }

            bmp.Save(path, ImageFormat.Png);
        }
    }
}
