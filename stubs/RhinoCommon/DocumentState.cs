// Stand-in for RhinoCommon (Rhino 8): undo recording on/off, the end of a save, changing the model's units, unit
// scales, the layer table's event kinds, the earth anchor's "is it set", the zero vector and Rhino's file dialogs.
// Not the real library. There is no user to answer a file dialog, so it answers Cancel.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public sealed partial class RhinoDoc
    {
        public static event EventHandler<DocumentSaveEventArgs>? EndSaveDocument;

        public bool UndoRecordingEnabled { get; set; } = true;

        internal static void OnLayerTableEvent(RhinoDoc doc, LayerTableEventArgs e) => LayerTableEvent?.Invoke(doc, e);

        /// <summary>Sets the model's units. Scaling the geometry to match is not done here: scale = true throws.</summary>
        public bool AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale)
        {
            if (scale) throw new NotSupportedException("Scaling the model to new units is not done by this stand-in.");
            if (ModelUnitSystem == newUnitSystem) return true;
            ModelUnitSystem = newUnitSystem;
            Modified = true;
            return true;
        }
    }

    public static partial class RhinoMath
    {
        private static double Metres(UnitSystem u) => u switch
        {
            UnitSystem.Microns => 1e-6, UnitSystem.Millimeters => 1e-3, UnitSystem.Centimeters => 1e-2,
            UnitSystem.Meters => 1, UnitSystem.Kilometers => 1e3, UnitSystem.Microinches => 2.54e-8,
            UnitSystem.Mils => 2.54e-5, UnitSystem.Inches => 0.0254, UnitSystem.Feet => 0.3048,
            UnitSystem.Miles => 1609.344, UnitSystem.Decimeters => 0.1, UnitSystem.Dekameters => 10,
            UnitSystem.Hectometers => 100, UnitSystem.Yards => 0.9144, UnitSystem.NauticalMiles => 1852,
            _ => 1,
        };

        /// <summary>The factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units (1 for None).</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) =>
            from == UnitSystem.None || to == UnitSystem.None ? 1 : Metres(from) / Metres(to);
    }
}

namespace Rhino.DocObjects
{
    public partial class EarthAnchorPoint
    {
        /// <summary>True when the model's north and east are set (non-zero and not parallel).</summary>
        public bool ModelLocationIsSet() => ModelNorth.IsValid && ModelEast.IsValid
            && Geometry.Vector3d.CrossProduct(ModelNorth, ModelEast).Length > 0;
    }

    public partial class RhinoReplaceObjectEventArgs
    {
        public RhinoObject? OldRhinoObject { get; internal init; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public enum LayerTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }

    public partial class LayerTableEventArgs
    {
        public LayerTableEventType EventType { get; internal init; }
        /// <summary>The layer's settings before a modification; null for other events.</summary>
        public Layer? OldState { get; internal init; }
        /// <summary>The layer's settings after a modification; null for other events.</summary>
        public Layer? NewState { get; internal init; }
    }
}

namespace Rhino.Geometry
{
    public partial record struct Vector3d
    {
        public static Vector3d Zero => new(0, 0, 0);
    }
}

namespace Rhino.UI
{
    public class OpenFileDialog
    {
        public string Title { get; set; } = "";
        public string Filter { get; set; } = "";
        public string FileName { get; set; } = "";
        public bool ShowOpenDialog() => false;
    }

    public class SaveFileDialog
    {
        public string Title { get; set; } = "";
        public string Filter { get; set; } = "";
        public string FileName { get; set; } = "";
        public bool ShowSaveDialog() => false;
    }
}
