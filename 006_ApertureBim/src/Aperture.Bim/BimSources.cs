/*
 * Derives source keys from layer paths: the top segment of a nested layer names its source, and a
 * top-level layer has none. Keys are deduplicated with ordinal comparison and kept in first-seen
 * order. From a scene, each key becomes an Unknown-kind source named by the key itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aperture.Bim;

public static class BimSources
{
    /// <summary>The top-level segment of a nested layer path; empty for a top-level layer.</summary>
    public static string SourceOf(string layerFullPath)
    {
        if (string.IsNullOrWhiteSpace(layerFullPath)) return "";
        List<string> segments = BimLayerTable.Split(layerFullPath);
        // Fewer than two segments means the layer is top-level, so it maps to the empty key, which
        // FromLayerNames skips.
        return segments.Count >= 2 ? segments[0] : "";
    }

    /// <summary>The distinct sources of the given layer paths, in first-seen order.</summary>
    public static IReadOnlyList<string> FromLayerNames(IEnumerable<string> layerFullPaths)
    {
        ArgumentNullException.ThrowIfNull(layerFullPaths);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        foreach (string path in layerFullPaths)
        {
            string source = SourceOf(path);
            if (source.Length > 0 && seen.Add(source))
                result.Add(source);
        }
        return result;
    }

    public static IReadOnlyList<BimSourceInfo> FromScene(BimScene scene)
    {
        // A null scene gives an empty list instead of throwing.
        if (scene == null) return Array.Empty<BimSourceInfo>();
        IReadOnlyList<string> keys = FromLayerNames(scene.Layers.Select(l => l.Name));
        var result = new List<BimSourceInfo>(keys.Count);
        foreach (string key in keys)
            result.Add(BimSourceInfo.Derived(key));
        return result;
    }
}
