using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// One palette-declared custom category: the key it maps to and every normalised phrase counted
/// as that kind of feature. Phrases are ordered key first, then label.
/// </summary>
public readonly record struct SsCustomCategory(string Key, IReadOnlyList<string> Phrases);

/// <summary>
/// Builds the custom categories of a palette: every category whose key is not part of the
/// built-in vocabulary, with its key and label normalised into match phrases.
/// </summary>
public static class SsCustomCategoryPhrases
{
    /// <summary>The empty result, returned when a palette declares no custom category.</summary>
    public static readonly IReadOnlyList<SsCustomCategory> None = Array.Empty<SsCustomCategory>();

    public static IReadOnlyList<SsCustomCategory> For(SsPalette? palette)
    {
        // A null palette or one with no categories returns the shared None instead of a new empty
        // list.
        if (palette is null || palette.Categories.Count == 0) return None;

        var custom = new List<SsCustomCategory>();
        foreach (var cat in palette.Categories)
        {
            if (cat is null || string.IsNullOrWhiteSpace(cat.Key)) continue;
            // Blank keys and built-in vocabulary keys are skipped, so only palette-specific
            // categories remain.
            if (SsCategoryRoles.Vocabulary.Contains(cat.Key)) continue;

            var phrases = new List<string>();
            // The key is read before the label, so the key's phrase always comes first. A label
            // that normalises to the same words as the key is kept only once.
            foreach (var source in (ReadOnlySpan<string?>)[cat.Key, cat.Label])
            {
                var phrase = string.Join(" ", SsLayerCategoryMatcher.Words(source ?? ""));
                if (phrase.Length > 0 && !phrases.Contains(phrase, StringComparer.Ordinal))
                    phrases.Add(phrase);
            }
            // A category whose key and label both normalise to no words is dropped.
            if (phrases.Count > 0) custom.Add(new SsCustomCategory(cat.Key, phrases));
        }

        return custom.Count == 0 ? None : custom;
    }
}
