using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core;

/// <summary>
/// Strips machine-specific residue from a graph that is about to be exported as the shipped copy.
///
/// A node parameter may hold a per-run absolute file path that is local to the exporting machine, so shipping
/// the graph's saved value would ship <c>C:\Users\&lt;dev&gt;\...</c>. The normalizer runs as its own step in
/// the export flow, where "prepare this graph for shipping" is a concept that already exists.
/// </summary>
public static class GraphTemplateNormalizer
{
    // Drive-letter (Windows) or home-style Unix prefixes. Deliberately not arbitrary absolute paths.
    private static readonly Regex MachinePathRx = new(
        @"(?i)(^[A-Za-z]:[\\/])|(^/(Users|home|Volumes|mnt)/)", RegexOptions.Compiled);

    /// <summary>True for a saved value that points at a specific machine's filesystem.</summary>
    /// <remarks>
    /// The narrow <c>/Users</c>, <c>/home</c>, <c>/Volumes</c>, <c>/mnt</c> prefixes rather than "any path
    /// starting with /": a shipped template may legitimately carry other absolute paths, and a broad rule would
    /// reap those as collateral.
    /// </remarks>
    public static bool IsMachineAbsolutePath(string? value)
        => !string.IsNullOrEmpty(value) && MachinePathRx.IsMatch(value);

    /// <summary>
    /// Prepares <paramref name="graph"/> for the shipped template.
    /// <para>
    /// Always strips machine-absolute path values from node parameters, including those inside subnetwork
    /// inline graphs. Optionally clears saved form values too, for hosts whose fields carry project-local residue.
    /// </para>
    /// </summary>
    /// <returns>Count of residue items removed, for diagnostics.</returns>
    public static int NormalizeForTemplate(GraphDefinition graph, bool clearFormValues)
    {
        int removed = StripMachinePaths(graph);
        if (clearFormValues && graph.FormValues.Count > 0)
        {
            removed += graph.FormValues.Count;
            graph.SetFormValues(new Dictionary<string, object?>());
        }
        return removed;
    }

    private static int StripMachinePaths(GraphDefinition graph)
    {
        int removed = 0;
        foreach (NodeInstanceDef node in graph.Nodes)
        {
            // Snapshot the keys - assigning through the indexer while enumerating would invalidate the enumerator.
            foreach (string key in node.Parameters.Keys.ToList())
            {
                string? s = AsString(node.Parameters[key]);
                if (s != null && IsMachineAbsolutePath(s))
                {
                    node.Parameters[key] = "";
                    removed++;
                }
            }
            // Recursing keeps one helper correct for both flat and nested graph shapes.
            GraphDefinition? inline = node.Subnetwork?.InlineGraph;
            if (inline != null)
                removed += StripMachinePaths(inline);
        }
        return removed;
    }

    private static string? AsString(object? value) => value switch
    {
        string s => s,
        // After a fresh deserialize a param can still be a raw JsonElement rather than a string.
        JsonElement { ValueKind: JsonValueKind.String } el => el.GetString(),
        _ => null,
    };
}
