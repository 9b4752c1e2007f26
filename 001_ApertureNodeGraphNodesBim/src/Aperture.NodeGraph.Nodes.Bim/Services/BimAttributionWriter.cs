using System;
using System.Collections.Generic;
using System.Linq;
using Aperture.Bim;
using Aperture.Core;
using Aperture.NodeGraph.Core.Models;
using Rhino;

namespace Aperture.NodeGraph.Nodes.Bim;

/// <summary>
/// Records and explains layer attribution — the bridge from imported BIM names to
/// logic. Kept out of the casting node so that file shrinks to what it is for.
/// </summary>
internal static class BimAttributionWriter
{
    public static List<string> Record(
        RhinoDoc doc,
        IReadOnlyList<string> layerNames,
        BimRoleLayers relabel)
    {
        var warnings = new List<string>();

        // The previous attribution is read before it is overwritten: the layers it
        // named that this cast no longer creates are the ones pruned below.
        BimAttribution previous = null;
        try { previous = BimAttribution.FromJson(doc.Strings.GetValue("aperture.bim.attribution")); }
        catch { /* corrupt record — behave as if none */ }

        var attribution = new BimAttribution();
        foreach (var layer in layerNames)
        {
            attribution.Roles[layer] = relabel.LayerRoles.TryGetValue(layer, out var role) ? role : "";
        }

        try { doc.Strings.SetString("aperture.bim.attribution", attribution.ToJson()); }
        catch (Exception ex) { warnings.Add($"Could not record layer attribution: {ex.Message}"); return warnings; }

        var removed = BimEmptyLayers.Prune(doc, previous, layerNames);
        if (removed.Count > 0)
            Log($"Removed {removed.Count} empty layer(s) left by the previous " +
                $"declaration: {string.Join(", ", removed)}.");

        // Every source name the model has, with or without a role over it.
        var sources = relabel.SourceRoles.Select(p => p.Key).ToList();
        if (relabel.Unknown.Count > 0)
            Log($"No source named {string.Join(", ", relabel.Unknown.Select(u => $"'{u}'"))}. " +
                $"Sources are: {string.Join(", ", sources)}.");

        if (!relabel.SourceRoles.Any(p => BimAttribution.IsRole(p.Value)))
            Log($"{sources.Count} source(s) ingested and none attributed, so nothing " +
                "will cast until they are sorted. Set Roles, e.g. '" +
                (sources.FirstOrDefault() ?? "Host") + "=proposal; *=context'. " +
                $"Sources are: {string.Join(", ", sources)}.");
        else
            Log(attribution.Describe(relabel.SourceRoles));

        return warnings;
    }

    private static void Log(string note) => DiagLog.Info("[BIM] " + note);
}
