// Stand-in for Eto.Drawing (Rhino's UI toolkit): colours, fonts and the layout value types. Not the real library.
namespace Eto.Drawing;

/// <summary>An RGBA colour, each component 0–1.</summary>
public record struct Color(float R, float G, float B, float A = 1f)
{
    public int Rb => (int)(R * 255 + 0.5f);
    public int Gb => (int)(G * 255 + 0.5f);
    public int Bb => (int)(B * 255 + 0.5f);

    public static Color FromArgb(int red, int green, int blue, int alpha = 255) =>
        new(red / 255f, green / 255f, blue / 255f, alpha / 255f);

    /// <summary>From a 32-bit ARGB value, alpha in the high byte.</summary>
    public static Color FromArgb(int argb) =>
        FromArgb((argb >> 16) & 0xFF, (argb >> 8) & 0xFF, argb & 0xFF, (argb >> 24) & 0xFF);

    public static Color FromGrayscale(float val, float alpha = 1f) => new(val, val, val, alpha);
}

public static class Colors
{
    public static Color Black => Color.FromArgb(0, 0, 0);
    public static Color White => Color.FromArgb(255, 255, 255);
    public static Color Gray => Color.FromArgb(128, 128, 128);
    public static Color Silver => Color.FromArgb(192, 192, 192);
    public static Color Transparent => Color.FromArgb(255, 255, 255, 0);
}

public static class SystemColors
{
    /// <summary>The Windows default selection colour.</summary>
    public static Color Highlight => Color.FromArgb(0, 120, 215);
}

[Flags]
public enum FontStyle { None = 0, Bold = 1, Italic = 2 }

public sealed class Font(string family, float size, FontStyle style = FontStyle.None)
{
    public string FamilyName { get; } = family;
    public float Size { get; } = size;
    public FontStyle FontStyle { get; } = style;
}

/// <summary>The system UI font (Segoe UI, 9 pt).</summary>
public static class SystemFonts
{
    public static Font Default(float? size = null) => new("Segoe UI", size ?? 9);
    public static Font Bold(float? size = null) => new("Segoe UI", size ?? 9, FontStyle.Bold);
}

public readonly record struct Padding(int Left, int Top, int Right, int Bottom)
{
    public Padding(int all) : this(all, all, all, all) { }
    public Padding(int horizontal, int vertical) : this(horizontal, vertical, horizontal, vertical) { }
    public static implicit operator Padding(int all) => new(all);
}

public readonly record struct Size(int Width, int Height)
{
    public static readonly Size Empty = new(0, 0);
}
