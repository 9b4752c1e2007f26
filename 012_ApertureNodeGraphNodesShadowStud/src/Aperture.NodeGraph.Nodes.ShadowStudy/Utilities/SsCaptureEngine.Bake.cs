using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Rhino;
using Rhino.Geometry;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>The bake the mesh-bake node, the live preview and the captures share: each mass layer's visible objects
/// meshed and merged, in stack order.</summary>
public static partial class SsCaptureEngine
{
    /// <summary>Whether a layer's faces go into the bake: it casts, is analysed, occludes, receives or is ghosted.</summary>
    internal static bool _ParticipatesInSolve(SsMassLayer layer) =>
        layer.IsCaster || layer.AnalyzeGeometric || layer.Occludes || layer.ReceivesShadow || layer.Ghost;

    /// <summary>The ids of the document's hidden objects.</summary>
    public static HashSet<Guid> HiddenObjectIds(RhinoDoc doc) =>
        doc.Objects.Where(o => o.IsHidden).Select(o => o.Id).ToHashSet();

    /// <summary>
    /// One mesh per stack layer (empty for a layer that takes no part), the building mesh they make together and the
    /// scene receiver: the building faces first, then the stack's ground objects. With <paramref name="reuse"/> and
    /// <paramref name="rebuild"/>, a layer not named in <paramref name="rebuild"/> keeps its earlier mesh.
    /// <paramref name="progress"/> hears each layer's index once it is done.
    /// </summary>
    public static SsBakedStack BakeMeshes(SsMassStack stack, RhinoDoc doc, Action<int>? progress = null,
        IReadOnlyDictionary<string, Mesh>? reuse = null, ISet<string>? rebuild = null)
    {
        var hidden = HiddenObjectIds(doc);
        var casters = new List<(SsMassLayer Layer, Mesh Mesh)>(stack.Layers.Count);
        var building = new Mesh();
        for (int i = 0; i < stack.Layers.Count; i++)
        {
            var layer = stack.Layers[i];
            Mesh mesh = !_ParticipatesInSolve(layer) ? new Mesh()
                : reuse != null && rebuild != null && !rebuild.Contains(layer.Name)
                    && reuse.TryGetValue(layer.Name, out var kept) && kept.Faces.Count > 0 ? kept
                : MeshOf(GetLayerObjectIds(doc, layer.Name).Where(id => !hidden.Contains(id)), doc);
            casters.Add((layer, mesh));
            building.Append(mesh);
            progress?.Invoke(i);
        }
        building.FaceNormals.ComputeFaceNormals();

        var ground = MeshOf(stack.GroundIds ?? [], doc);
        var scene = building.DuplicateMesh();
        scene.Append(ground);
        scene.FaceNormals.ComputeFaceNormals();
        var box = ground.Faces.Count > 0 ? ground.GetBoundingBox(true) : building.GetBoundingBox(true);
        return new SsBakedStack(stack, building, casters, box.IsValid ? box.Min.Z : 0.0, scene);
    }

    /// <summary>The objects' geometry meshed and merged into one new mesh.</summary>
    private static Mesh MeshOf(IEnumerable<Guid> ids, RhinoDoc doc)
    {
        var merged = new Mesh();
        foreach (var id in ids)
            if (doc.Objects.FindId(id)?.Geometry is { } geometry && SsSilhouette.ToMesh(geometry) is { } mesh)
                merged.Append(mesh);
        merged.FaceNormals.ComputeFaceNormals();
        return merged;
    }
}
