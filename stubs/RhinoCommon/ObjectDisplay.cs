// Stand-in for RhinoCommon (Rhino 8): how an object is displayed (visibility, colour and material source), finding
// objects by id or kind, and a layer's render material. Not the real library. Changed attributes take effect at once;
// CommitChanges marks the document modified.
using System.Drawing;
using Rhino.DocObjects.Tables;

namespace Rhino.DocObjects
{
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }

    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }

    public enum ActiveSpace { None = 0, ModelSpace = 1, PageSpace = 2 }

    public partial class ObjectAttributes
    {
        public bool Visible { get; set; } = true;
        public ActiveSpace Space { get; set; } = ActiveSpace.ModelSpace;
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; }
        public ObjectMaterialSource MaterialSource { get; set; }
    }

    public partial class RhinoObject
    {
        public bool IsHidden => !Attributes.Visible;

        public bool CommitChanges()
        {
            Document.Modified = true;
            return true;
        }
    }

    public partial class Layer
    {
        /// <summary>Index of the layer's render material; -1 for the default material.</summary>
        public int RenderMaterialIndex { get; set; } = -1;

        /// <summary>Position in the layer panel; layers keep the order they were added in.</summary>
        public int SortIndex => Index;
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed partial class ObjectTable
    {
        public RhinoObject? FindId(Guid id) => _objects.Find(o => o.Id == id);

        /// <summary>The objects whose kind is among <paramref name="typeFilter"/>.</summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) =>
            _objects.Where(o => (o.ObjectType & typeFilter) != 0).ToList();
    }

    public sealed partial class LayerTable
    {
        /// <summary>Takes the given layer's settings into the layer at <paramref name="layerIndex"/>.</summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            if (FindIndex(layerIndex) is not { } layer) return false;
            var old = new Layer { Name = layer.Name, Color = layer.Color, ParentLayerId = layer.ParentLayerId, RenderMaterialIndex = layer.RenderMaterialIndex };
            layer.Name = newSettings.Name;
            layer.Color = newSettings.Color;
            layer.RenderMaterialIndex = newSettings.RenderMaterialIndex;
            _doc.Modified = true;
            RhinoDoc.OnLayerTableEvent(_doc, new LayerTableEventArgs { EventType = LayerTableEventType.Modified, OldState = old, NewState = layer });
            return true;
        }
    }
}
