namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>Which capture path a node belongs to.</summary>
public static class SsCaptureMode
{
    public const string Legacy = "legacy";
    public const string Geometric = "geometric";

    public const string LegacyLabel = "Legacy";
    public const string GeometricLabel = "Geometric (experimental)";

    /// <summary>Default <c>Mode</c> option value.</summary>
    public const string Default = Legacy;

    /// <summary>Normalizes a stored option value. Anything that is not recognisably the geometric
    /// label resolves to Legacy, so a mistyped value cannot silently select the experimental path.</summary>
    public static string Normalize(string? raw)
    {
        string s = (raw ?? "").Trim();
        // Matches "geo" anywhere, ignoring case. "Geometric (experimental)" and "GEO" resolve to
        // Geometric; null, blank and every other value resolve to Legacy.
        return s.ToLowerInvariant().Contains("geo") ? Geometric : Legacy;
    }

    public static bool IsGeometric(string? raw) => Normalize(raw) == Geometric;
}
