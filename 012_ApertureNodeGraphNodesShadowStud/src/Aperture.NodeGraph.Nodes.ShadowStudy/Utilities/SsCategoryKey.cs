namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// <c>LayerRecord.Category</c> is a free-form string the user can type directly; this folds it to
/// the key form the palette and role tables use.
/// </summary>
public static class SsCategoryKey
{
    /// <summary>
    /// Folds a category name to its palette key, or "" when it has no words. This is
    /// <see cref="SsLayerCategoryMatcher"/> tokenization joined back by '_'.
    /// </summary>
    public static string From(string name) =>
        string.Join("_", SsLayerCategoryMatcher.Words(name ?? ""));

    /// <summary>
    /// True when a key already has the shape <see cref="From"/> produces.
    /// </summary>
    public static bool IsNormal(string key) =>
        !string.IsNullOrEmpty(key) && string.Equals(key, From(key), StringComparison.Ordinal);
}
