using System.Drawing;
using System.Drawing.Imaging;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;

/// <summary>Brings a picture file into a tag layout, where an image element carries it as a data URI.</summary>
internal static class SsTagImage
{
    /// <summary>The longest side, in pixels, an imported picture is kept at.</summary>
    private const int MaxSide = 1024;

    /// <summary>The file as a PNG data URI, scaled down to <see cref="MaxSide"/> when larger. Throws when the file
    /// cannot be read as an image.</summary>
    public static string Import(string path)
    {
        using var src = Image.FromFile(path);
        double k = Math.Min(1d, (double)MaxSide / Math.Max(src.Width, src.Height));
        using var bmp = new Bitmap(src, Math.Max(1, (int)Math.Round(src.Width * k)), Math.Max(1, (int)Math.Round(src.Height * k)));
        using var png = new MemoryStream();
        bmp.Save(png, ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
    }
}
