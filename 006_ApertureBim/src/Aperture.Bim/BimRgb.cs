using System;

namespace Aperture.Bim;

/// <summary>An opaque 8-bit colour.</summary>
public readonly record struct BimRgb(byte R, byte G, byte B)
{
    /// <summary>Parses <c>#rrggbb</c> (the <c>#</c> is optional); anything else is black.</summary>
    public static BimRgb FromHex(string hex)
    {
        // Null, empty or all-blank input is black rather than an exception.
        if (string.IsNullOrWhiteSpace(hex)) return new BimRgb(0, 0, 0);
        string digits = hex.TrimStart('#');
        // After every leading '#' is trimmed, exactly six digits are required, so the short "#fff"
        // form comes back black.
        if (digits.Length != 6) return new BimRgb(0, 0, 0);
        try
        {
            return new BimRgb(
                Convert.ToByte(digits.Substring(0, 2), 16),
                Convert.ToByte(digits.Substring(2, 2), 16),
                Convert.ToByte(digits.Substring(4, 2), 16));
        }
        catch
        {
            // A non-hex digit makes Convert.ToByte throw, and that also falls back to black.
            return new BimRgb(0, 0, 0);
        }
    }

    /// <summary>The colour this one shows as when laid at <paramref name="opacityPct"/> over white.</summary>
    public BimRgb FlattenOverWhite(int opacityPct)
    {
        // Opacity is clamped to 0..100 first. At 50%, a channel of 0 gives 127.5, which rounds
        // away from zero to 128.
        double alpha = (opacityPct < 0 ? 0 : opacityPct > 100 ? 100 : opacityPct) / 100d;
        byte Mix(byte c) => (byte)Math.Round(c * alpha + 255d * (1d - alpha), MidpointRounding.AwayFromZero);
        return new BimRgb(Mix(R), Mix(G), Mix(B));
    }

    public string ToHex() => "#" + R.ToString("x2") + G.ToString("x2") + B.ToString("x2");
}
