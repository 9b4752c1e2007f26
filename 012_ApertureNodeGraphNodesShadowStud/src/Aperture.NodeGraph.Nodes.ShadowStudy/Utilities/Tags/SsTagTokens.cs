/*
 * Replaces brace-delimited tokens in annotation text with values taken from an SsTagFacts. Apply
 * scans the text once, handling doubled-brace escapes and unclosed braces, and hands each trimmed
 * token name to TryResolve. TryResolve matches names case-insensitively and formats numbers and
 * dates with the invariant culture. Unrecognised names stay in the text and are reported through
 * the caller's warnings list.
 */
using System.Globalization;
using System.Text;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities.Tags;

/// <summary>
/// Shared dynamic-token substitution for SS annotation text.
/// </summary>
internal static class SsTagTokens
{
    /// <summary>
    /// Holds the same sixteen names that TryResolve accepts.
    /// </summary>
    public static readonly string[] Names = new[]
    {
        "date", "time", "datetime", "tz",
        "doc", "view", "location", "lat", "long",
        "azimuth", "altitude", "scale", "units",
        "layers", "frame", "frames",
    };

    public static string Apply(string input, SsTagFacts facts, List<string> warnings)
    {
        // Null and empty input both return an empty string. Text with no '{' comes back unchanged
        // without building a new string.
        if (string.IsNullOrEmpty(input))
            return "";
        if (input.IndexOf('{') < 0)
            return input;

        var sb = new StringBuilder(input.Length + 32);
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            // A doubled brace is an escape for a literal brace and is never read as a token. For
            // example, "{{date}}" produces the literal text "{date}".
            if (c == '{' && i + 1 < input.Length && input[i + 1] == '{')
            {
                sb.Append('{');
                i++;
                continue;
            }
            if (c == '}' && i + 1 < input.Length && input[i + 1] == '}')
            {
                sb.Append('}');
                i++;
                continue;
            }
            if (c != '{')
            {
                sb.Append(c);
                continue;
            }

            // The token ends at the next '}', so "{a{b}" reads the name "a{b". A '{' with no later
            // '}' is copied as-is.
            int close = input.IndexOf('}', i + 1);
            if (close < 0)
            {
                sb.Append(c);
                continue;
            }

            string name = input.Substring(i + 1, close - i - 1).Trim();
            if (TryResolve(name, facts, out string v))
                sb.Append(v);
            else
            {
                // An unknown token is written back with its trimmed name, so "{ foo }" becomes
                // "{foo}". Its warning is added only once, however often the token appears.
                sb.Append('{').Append(name).Append('}');
                string note = $"Unknown token \"{{{name}}}\".";
                if (!warnings.Contains(note))
                    warnings.Add(note);
            }
            // This jumps to the closing brace, and the loop's increment then resumes just after
            // it.
            i = close;
        }
        return sb.ToString();
    }

    private static bool TryResolve(string name, SsTagFacts f, out string value)
    {
        var inv = CultureInfo.InvariantCulture;
        switch (name.ToLowerInvariant())
        {
            case "date":
                value = f.WallClock.ToString("yyyy-MM-dd", inv);
                return true;
            case "time":
                value = f.WallClock.ToString("HH:mm", inv);
                return true;
            case "datetime":
                value = f.WallClock.ToString("yyyy-MM-dd HH:mm", inv);
                return true;
            case "tz":
                value = f.TimeZoneLabel;
                return true;
            case "doc":
                value = f.DocumentName;
                return true;
            case "view":
                value = f.ViewName;
                return true;
            case "location":
                value = f.LocationName;
                return true;
            case "lat":
                value = Deg(f.Latitude, "N", "S");
                return true;
            case "long":
                value = Deg(f.Longitude, "E", "W");
                return true;
            case "azimuth":
                // When the sun is down, azimuth and altitude show a dash instead of an angle.
                value = f.SunIsDown ? "—" : f.SunAzimuthDeg.ToString("0.0", inv) + "°";
                return true;
            case "altitude":
                value = f.SunIsDown ? "—" : f.SunAltitudeDeg.ToString("0.0", inv) + "°";
                return true;
            case "units":
                value = f.UnitSystemName;
                return true;
            case "layers":
                value = f.LayerCount.ToString(inv);
                return true;
            case "frame":
                value = f.FrameIndex.ToString(inv);
                return true;
            case "frames":
                value = f.FrameCount.ToString(inv);
                return true;
            case "scale":
                // A null, zero or negative MetresPerPixel yields an empty string, but the token
                // still counts as known, so no warning is raised.
                value = f.MetresPerPixel is > 0
                    ? f.MetresPerPixel.Value.ToString("0.####", inv) + " m/px"
                    : "";
                return true;
        }
        value = "";
        return false;
    }

    /// <summary>
    /// Writes the magnitude with a hemisphere letter, so -33.5 becomes "33.5° S". Zero takes the
    /// positive letter.
    /// </summary>
    private static string Deg(double v, string pos, string neg)
    {
        var inv = CultureInfo.InvariantCulture;
        double a = Math.Abs(v);
        return a.ToString("0.####", inv) + "° " + (v >= 0 ? pos : neg);
    }
}
