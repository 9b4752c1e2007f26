// Stand-in for RhinoCommon (Rhino 8): the document's units, serial number, earth anchor and open undo record; layer
// deletion and children, objects by layer, strings by key, the views as a list. Not the real library.
// A deleted layer keeps its index (as in Rhino) and is marked IsDeleted; a string set by key alone is kept under the
// section "".
using System.Collections;
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino
{
    public sealed partial class RhinoDoc
    {
        private static uint _serials;
        private EarthAnchorPoint _anchor = new();

        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;

        /// <summary>Unique per document in this session.</summary>
        public uint RuntimeSerialNumber { get; } = Interlocked.Increment(ref _serials);

        /// <summary>The serial number of the open undo record; 0 when none is open.</summary>
        public uint CurrentUndoRecordSerialNumber => _openUndo;

        /// <summary>A copy of the document's anchor; setting it stores a copy.</summary>
        public EarthAnchorPoint EarthAnchorPoint
        {
            get => _anchor.Copy();
            set { _anchor = value.Copy(); Modified = true; }
        }
    }
}

namespace Rhino.DocObjects
{
    /// <summary>Ties a model point and the model's north and east to a place on the earth.</summary>
    public partial class EarthAnchorPoint
    {
        public double EarthBasepointLatitude { get; set; }
        public double EarthBasepointLongitude { get; set; }
        public Geometry.Point3d ModelBasePoint { get; set; }
        public Geometry.Vector3d ModelNorth { get; set; } = Geometry.Vector3d.YAxis;
        public Geometry.Vector3d ModelEast { get; set; } = Geometry.Vector3d.XAxis;

        internal EarthAnchorPoint Copy() => (EarthAnchorPoint)MemberwiseClone();
    }

    public partial class Layer
    {
        public bool IsDeleted { get; internal set; }

        /// <summary>The layers directly under this one (not deleted); empty when there are none.</summary>
        public Layer[] GetChildren() => Table?.Where(l => !l.IsDeleted && l.ParentLayerId == Id && Id != Guid.Empty).ToArray() ?? [];
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed partial class LayerTable
    {
        /// <summary>Marks the layer deleted; false when there is no such layer or objects are on it.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            if (FindIndex(layerIndex) is not { IsDeleted: false } layer || _doc.Objects.FindByLayer(layer).Length > 0) return false;
            layer.IsDeleted = true;
            _doc.Modified = true;
            RhinoDoc.OnLayerTableEvent(_doc, new LayerTableEventArgs { EventType = LayerTableEventType.Deleted });
            return true;
        }
    }

    public sealed partial class ObjectTable
    {
        public RhinoObject[] FindByLayer(Layer layer) => _objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
    }

    public sealed partial class StringTable
    {
        public string? GetValue(string key) => GetValue("", key);
        public string? SetString(string key, string value) => SetString("", key, value);
        public void Delete(string key) => Delete("", key);
    }

    public sealed partial class ViewTable : IEnumerable<RhinoView>
    {
        public IEnumerator<RhinoView> GetEnumerator() => ((IEnumerable<RhinoView>)[ActiveView]).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Geometry
{
    public partial record struct Vector3d
    {
        public readonly bool IsValid => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
    }
}
