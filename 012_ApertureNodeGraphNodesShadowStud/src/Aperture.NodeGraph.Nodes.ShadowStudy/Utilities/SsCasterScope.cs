using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// The occluder scope shared by the two ShadowStudy capture paths.
///
/// A layer takes part when it is a caster (<c>IsCaster</c>), analysed geometrically
/// (<c>AnalyzeGeometric</c>), or an occluder (<c>Occludes</c>), and is not a ghost.
/// </summary>
public static class SsCasterScope
{
    /// <summary>
    /// Partitions a baked stack into meshes and their layers, in stack order. Occluder-only meshes
    /// lead; caster and analysed layers follow in their own contiguous block starting at
    /// <c>casterStart</c>, and the analysed ones are listed in <c>analyzedIndices</c>.
    /// False when no layer is <c>AnalyzeGeometric</c>. Ghost layers never occlude.
    /// </summary>
    public static bool TryScopeToCasters(
        SsBakedStack baked,
        out List<Mesh> casters,
        out List<SsMassLayer> layers,
        out int casterStart,
        out List<int> analyzedIndices)
    {
        casters = new List<Mesh>(baked.CasterMeshes.Count);
        layers = new List<SsMassLayer>(baked.CasterMeshes.Count);
        analyzedIndices = new List<int>();
        casterStart = -1;

        var geomCasters = new List<Mesh>();
        var geomLayers = new List<SsMassLayer>();
        bool anyAnalyzed = false;

        foreach (var (layer, mesh) in baked.CasterMeshes)
        {
            // Ghosts are dropped even when flagged as casters, as are null layers and layers with
            // none of the three flags.
            if (layer == null || !(layer.IsCaster || layer.AnalyzeGeometric || layer.Occludes) || layer.Ghost)
                continue;
            // Caster and analysed meshes are held back so they can follow every occluder-only mesh
            // as one block.
            if (layer.IsCaster || layer.AnalyzeGeometric)
            {
                if (layer.AnalyzeGeometric) anyAnalyzed = true;
                geomCasters.Add(mesh);
                geomLayers.Add(layer);
            }
            else
            {
                casters.Add(mesh);
                layers.Add(layer);
            }
        }

        // On false, the lists still hold the occluder-only entries and casterStart stays -1.
        if (!anyAnalyzed) return false;
        casterStart = layers.Count;
        for (int i = 0; i < geomLayers.Count; i++)
        {
            // Indices count from the start of the combined list. With three occluders, the second
            // caster-block entry, if analysed, is index 4.
            if (geomLayers[i].AnalyzeGeometric) analyzedIndices.Add(casterStart + i);
            casters.Add(geomCasters[i]);
            layers.Add(geomLayers[i]);
        }
        return true;
    }
}
