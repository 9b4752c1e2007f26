/*
 * Each accessor reads a claims dictionary keyed by field name and returns the claimed value only
 * when it is present and of a usable type, otherwise the caller's own value. The role code uses
 * these to let palette claims override per-layer settings.
 */
namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// The safe accessors for a resolved category's claims: each returns the claimed value when it
/// is present and of a usable type, otherwise the caller's own value.
/// </summary>
public static class SsCategoryStyle
{
    /// <summary>
    /// Field names use ordinal comparison, so a claim only matches when its case is exact.
    /// </summary>
    public static readonly IReadOnlySet<string> Claimable = new HashSet<string>(StringComparer.Ordinal)
    {
        "previewOutlines", "massFill", "massEdgeColor", "massEdgeWeight",
        "curveColor", "curveWeight", "curveDash", "curveDashMm", "curveGapMm",
        "caster", "ghost",
        "cutaway", "receivesShadow", "occludes", "previewShadow",
        "shadowFill", "shadowOpacity", "shadowStroke", "shadowStrokeWeight", "shadowStrokeOpacity",
        "areaLabelColor",
    };

    /// <summary>
    /// An empty string counts as absent, so "" falls back to own.
    /// </summary>
    public static string? Str(IReadOnlyDictionary<string, object> claims, string field, string? own)
        => claims.TryGetValue(field, out var v) && v is string s && s.Length > 0 ? s : own;

    /// <summary>
    /// Doubles round to even, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public static int Int(IReadOnlyDictionary<string, object> claims, string field, int own)
        => claims.TryGetValue(field, out var v) ? v switch
        {
            int i => i, double d => (int)Math.Round(d),
            string s when int.TryParse(s, out var i) => i, _ => own,
        } : own;

    /// <summary>
    /// Strings parse with the invariant culture, so "1.5" reads as 1.5 under any locale.
    /// </summary>
    public static double Dbl(IReadOnlyDictionary<string, object> claims, string field, double own)
        => claims.TryGetValue(field, out var v) ? v switch
        {
            double x => x, int i => i,
            string s when double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var x) => x, _ => own,
        } : own;

    /// <summary>
    /// Only a real bool counts; the string "true" falls back to own.
    /// </summary>
    public static bool Bool(IReadOnlyDictionary<string, object> claims, string field, bool own)
        => claims.TryGetValue(field, out var v) && v is bool b ? b : own;

    /// <summary>
    /// Presence alone decides, even when the stored value would be rejected by the typed accessors.
    /// </summary>
    public static bool Claims(IReadOnlyDictionary<string, object> claims, string field) => claims.ContainsKey(field);
}
