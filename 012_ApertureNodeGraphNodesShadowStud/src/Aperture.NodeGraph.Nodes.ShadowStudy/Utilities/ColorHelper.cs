namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

using System;
using System.Drawing;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// Hex-color parsing/formatting. The empty string falls back, as the "no outline" sentinel.
/// </summary>
internal static class ColorHelper
{
    public static Color FromHex(string? hex, Color fallback = default)
    {
        // Null or whitespace returns the fallback.
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        string h = hex!.Trim();
        // The leading # is optional. Lengths other than 6 or 8 fall through to the fallback.
        if (h.StartsWith("#")) h = h.Substring(1);        // hex values only; fallback otherwise
        try
        {
            if (h.Length == 6)
            {
                // Six digits are always opaque. "FF8000" gives alpha 255, red 255, green 128, blue
                // 0.
                int v = Convert.ToInt32(h, 16);
                return Color.FromArgb(255, (v >> 16) & 255, (v >> 8) & 255, v & 255);
            }
            if (h.Length == 8)   // AARRGGBB: alpha in the high byte
            {
                // Eight digits with a high first byte parse to a negative int. The masks still
                // pull out each byte: "80FF0000" gives alpha 128, red 255.
                int v = Convert.ToInt32(h, 16);
                return Color.FromArgb((v >> 24) & 255, (v >> 16) & 255, (v >> 8) & 255, v & 255);
            }
        }
        catch { /* malformed → fallback */ }
        return fallback;
    }
    /// <summary>
    /// Alpha is dropped, so a color passed through ToHex and back is opaque.
    /// </summary>
    public static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// A color, or a hex string → color, else the fallback.
    /// </summary>
    public static Color Resolve(object? raw, Color fallback = default)
    {
        if (raw is Color c) return c;
        if (raw is string s) return FromHex(s, fallback);
        return fallback;
    }
}
