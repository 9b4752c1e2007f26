using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Aperture.Core;
using Rhino.Display;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Draws the live raster, the traced and composited shadow image of the active viewport, over the view. While it has
/// an image and is enabled it owns the shadow, and the geometric shadow overlays stand aside.
/// </summary>
public sealed partial class SsLiveRasterConduit : DisplayConduit
{
    public static SsLiveRasterConduit Instance { get; } = new();

    private readonly object _lock = new();
    private Bitmap? _image;
    private DisplayBitmap? _bitmap;
    private string? _label;
    private static bool _probes;

    /// <summary>Gamma applied to the image's alpha when it is uploaded (1 = as composited).</summary>
    public static double AlphaGamma { get; set; } = 1.0;

    /// <summary>Upload through a PNG file round trip instead of directly.</summary>
    public static bool UploadViaFile { get; set; }

    /// <summary>Upload as a premultiplied 32-bit copy, as a device bitmap would hold it.</summary>
    public static bool UploadViaHbitmap { get; set; }

    /// <summary>True while the raster draws the shadow.</summary>
    public static bool OwnsTheShadow => Instance.Enabled && Instance.HasImage;

    /// <summary>Arms or disarms the draw probes, which log each upload and draw with its timing.</summary>
    public static void ArmProbes(bool on) => _probes = on;

    public bool HasImage { get { lock (_lock) return _bitmap is not null; } }

    /// <summary>The mode of the image on screen ("settle", "motion", ...); null when there is none.</summary>
    public string? ModeLabel { get { lock (_lock) return _label; } }

    /// <summary>Takes a copy of <paramref name="image"/>, stretched to the viewport, and shows it.</summary>
    internal void SetImage(Bitmap image, int viewportWidth, int viewportHeight, string? modeLabel)
    {
        var sw = Stopwatch.StartNew();
        // The copy always matches the viewport, never less than 1x1, so a motion frame traced at
        // 400x300 is stretched to an 800x600 view and drawing it at 0,0 fills the view.
        var copy = new Bitmap(Math.Max(1, viewportWidth), Math.Max(1, viewportHeight), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(copy))
            g.DrawImage(image, 0, 0, copy.Width, copy.Height);
        // A gamma of 1 leaves alpha as composited. A gamma of 0 or less is skipped, because 1 /
        // gamma would divide by zero or invert the curve.
        if (AlphaGamma > 0 && AlphaGamma != 1.0) ApplyAlphaGamma(copy, AlphaGamma);
        // Scaling and upload run outside the lock, so a draw in progress is held up only by the
        // swap below.
        var bitmap = Upload(copy);
        lock (_lock)
        {
            // The old bitmap and image are disposed under the same lock DrawForeground holds, so a
            // draw never sees a disposed bitmap.
            _bitmap?.Dispose();
            _image?.Dispose();
            (_image, _bitmap, _label) = (copy, bitmap, modeLabel);
        }
        // Each new image re-applies SsLivePreviewConduits.EffectiveDraw to Enabled. Stand in the
        // driver leaves the conduit disabled until then.
        Enabled = SsLivePreviewConduits.EffectiveDraw;
        if (_probes) DiagLog.Info($"[LiveRaster.probe] upload {copy.Width}x{copy.Height} {modeLabel} in {sw.Elapsed.TotalMilliseconds:F1} ms");
    }

    /// <summary>Drops the image; nothing is drawn until the next one.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _bitmap?.Dispose();
            _image?.Dispose();
            (_image, _bitmap, _label) = (null, null, null);
        }
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        DisplayBitmap? bitmap;
        lock (_lock)
        {
            bitmap = _bitmap;
            if (bitmap is null) return;
            var sw = Stopwatch.StartNew();
            // The draw stays inside the lock so Clear or SetImage cannot dispose the bitmap while
            // it is being drawn.
            e.Display.DrawBitmap(bitmap, 0, 0);
            if (_probes) DiagLog.Info($"[LiveRaster.probe] draw {bitmap.Size.Width}x{bitmap.Size.Height} in {sw.Elapsed.TotalMilliseconds:F2} ms");
        }
    }

    private static DisplayBitmap Upload(Bitmap image)
    {
        if (UploadViaFile)
        {
            // There is one file per process, overwritten by every upload.
            var path = Path.Combine(Path.GetTempPath(), $"ss-live-raster-{Environment.ProcessId}.png");
            image.Save(path, ImageFormat.Png);
            return DisplayBitmap.Load(path);
        }
        if (UploadViaHbitmap)
            return new DisplayBitmap(image.Clone(new Rectangle(0, 0, image.Width, image.Height), PixelFormat.Format32bppPArgb));
        return new DisplayBitmap(image);
    }

    /// <summary>Raises each pixel's alpha (0..1) to 1 / <paramref name="gamma"/>.</summary>
    private static void ApplyAlphaGamma(Bitmap image, double gamma)
    {
        var lut = new byte[256];
        // Example with gamma 2: alpha 64 becomes round(255 * (64/255)^0.5) = 128. 0 and 255 are
        // unchanged by any gamma.
        for (int a = 0; a < 256; a++) lut[a] = (byte)Math.Round(255 * Math.Pow(a / 255.0, 1 / gamma));
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            // The row holds only the pixel bytes (width * 4). Stride may be padded, so each row is
            // addressed by Stride and not by the row length.
            var row = new byte[image.Width * 4];
            for (int y = 0; y < image.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                // In a 32bppArgb buffer each pixel is stored B, G, R, A, so every fourth byte,
                // starting at 3, is alpha.
                for (int x = 3; x < row.Length; x += 4) row[x] = lut[row[x]];
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
        }
        finally { image.UnlockBits(data); }
    }
}
