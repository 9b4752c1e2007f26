using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;


// Installed-family enumeration and resolution fallback for the annotation text. The library is the
// platform font stack itself (SsTagType keeps a bare family string, no bundled .ttf); a family that
// is not installed falls back along a short chain with a warning.
/// <summary>Installed font families for the annotation renderer. Sealed internal static + try/catch.</summary>
internal static class SsTagFonts
{
    private static readonly object _gate = new object();
    private static string[] _families;

    // A document says "Segoe UI"; a host without it must still render the annotation. This chain
    // is the availability fallback — a warning when it bites.
    private static readonly string[] Chain = new[] { "Segoe UI", "Arial", "Tahoma" };

    public static string[] Families()
    {
        // The installed-family list is read once and then cached; families installed after the
        // first call are not seen.
        lock (_gate)
        {
            if (_families != null) return _families;
            try
            {
                using var installed = new System.Drawing.Text.InstalledFontCollection();
                _families = installed.Families.Select(f => f.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch
            {
                // If enumeration fails, this fixed list stands in, and IsInstalled answers from it
                // alone.
                _families = new[] { "Segoe UI", "Arial" };
            }
            return _families;
        }
    }

    public static bool IsInstalled(string family)
    {
        if (string.IsNullOrWhiteSpace(family)) return false;
        foreach (string f in Families())
            if (string.Equals(f, family, System.StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// The family real; when unavailable the library chain (general warning); last resort the
    /// device default family (itself a warning).
    /// </summary>
    public static System.Drawing.Font Resolve(SsTagType type, int outputHeight, List<string> warnings)
    {
        // Size is a percentage of the output height, e.g. 2% of 1080 is 21.6, which rounds to 22
        // px. Sizes never go below 8 px.
        float px = (float)System.Math.Max(8,
            System.Math.Round(type.SizePct / 100.0 * outputHeight));
        var style = System.Drawing.FontStyle.Regular;
        // Weights of 600 and above render bold; there is no finer weight step.
        if (type.Weight >= 600) style |= System.Drawing.FontStyle.Bold;
        if (type.Italic) style |= System.Drawing.FontStyle.Italic;

        // A blank family starts at the head of the chain.
        string primary = string.IsNullOrWhiteSpace(type.FontFamily) ? Chain[0] : type.FontFamily;
        if (TryMake(primary, px, style, out var font)) return font;

        foreach (string candidate in Chain)
        {
            // Skips the family already tried as primary, so it is not tried twice or warned about
            // against itself.
            if (string.Equals(candidate, primary, System.StringComparison.OrdinalIgnoreCase))
                continue;
            if (TryMake(candidate, px, style, out font))
            {
                Warn(warnings, $"Font \"{primary}\" is not installed — using \"{candidate}\".");
                return font;
            }
        }
        Warn(warnings, $"Font \"{primary}\" is not installed — using the system default.");
        // The last resort is not checked for an exact family match.
        return new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, px, style,
            System.Drawing.GraphicsUnit.Pixel);
    }

    private static bool TryMake(string family, float px, System.Drawing.FontStyle style,
        out System.Drawing.Font font)
    {
        font = null;
        try
        {
            var f = new System.Drawing.Font(family, px, style, System.Drawing.GraphicsUnit.Pixel);
            // GDI+ substitutes silently — trust only an exact family match.
            if (!string.Equals(f.FontFamily.Name, family, System.StringComparison.OrdinalIgnoreCase))
            {
                f.Dispose();
                return false;
            }
            font = f;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void Warn(List<string> warnings, string message)
    {
        // Repeated resolves of the same missing family warn only once per list.
        if (!warnings.Contains(message)) warnings.Add(message);
    }
}
