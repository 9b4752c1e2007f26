using Rhino;
using Rhino.DocObjects;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>The document lookups the preview, the bake and the captures share: a mass layer's Rhino layer and objects.</summary>
public static partial class SsCaptureEngine
{
    /// <summary>The layer with this full path, else the first layer of this name; null when there is none.</summary>
    public static Layer? FindLayer(RhinoDoc doc, string layerName)
    {
        var index = doc.Layers.FindByFullPath(layerName, -1);
        return index >= 0 ? doc.Layers[index] : doc.Layers.FirstOrDefault(l => !l.IsDeleted && l.Name == layerName);
    }

    /// <summary>The ids of the objects on the layer; empty when there is no such layer.</summary>
    public static List<Guid> GetLayerObjectIds(RhinoDoc doc, string layerName) =>
        FindLayer(doc, layerName) is { } layer ? doc.Objects.FindByLayer(layer).Select(o => o.Id).ToList() : new();
}
