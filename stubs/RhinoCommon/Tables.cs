// Stand-in for RhinoCommon (Rhino 8): the document's object, layer, string and view tables, held in memory. Not the
// real library. The document keeps what it is given (geometry is not copied; attributes are); adding and deleting
// raise the document events. Views draw nothing: a redraw runs the enabled display conduits against a recording
// pipeline, which the view keeps until the next redraw.
using System.Collections;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public sealed partial class ObjectTable : IEnumerable<RhinoObject>
{
    private readonly RhinoDoc _doc;
    private readonly List<RhinoObject> _objects = new();

    internal ObjectTable(RhinoDoc doc) => _doc = doc;

    public int Count => _objects.Count;

    public Guid AddMesh(Mesh mesh, ObjectAttributes? attributes = null) => Add(mesh, attributes);
    public Guid AddCurve(Curve curve, ObjectAttributes? attributes = null) => Add(curve, attributes);

    /// <summary>Removes the object; false when the document does not hold it.</summary>
    public bool Delete(Guid objectId, bool quiet)
    {
        var obj = _objects.Find(o => o.Id == objectId);
        if (obj is null) return false;
        _objects.Remove(obj);
        _doc.Modified = true;
        RhinoDoc.OnDeleteRhinoObject(obj);
        return true;
    }

    /// <summary>Unselects every object and returns how many were selected.</summary>
    public int UnselectAll()
    {
        int count = _objects.Count(o => o.Selected);
        foreach (var o in _objects) o.Select(false);
        return count;
    }

    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => o.Selected).ToList();

    private Guid Add(GeometryBase? geometry, ObjectAttributes? attributes)
    {
        if (geometry is null || !geometry.IsValid) return Guid.Empty;
        var obj = new RhinoObject(_doc, Guid.NewGuid(), geometry, attributes?.Duplicate() ?? new ObjectAttributes());
        _objects.Add(obj);
        _doc.Modified = true;
        RhinoDoc.OnAddRhinoObject(obj);
        return obj.Id;
    }

    public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed partial class LayerTable : IEnumerable<Layer>
{
    private readonly RhinoDoc _doc;
    private readonly List<Layer> _layers = new();

    internal LayerTable(RhinoDoc doc) => _doc = doc;

    public int Count => _layers.Count;
    public Layer this[int index] => _layers[index];

    /// <summary>Adds the layer and returns its index; -1 when it has no name or a sibling already has its name.</summary>
    public int Add(Layer layer)
    {
        if (string.IsNullOrWhiteSpace(layer.Name) || _layers.Any(l =>
                !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
            return -1;
        if (layer.Id == Guid.Empty) layer.Id = Guid.NewGuid();
        layer.Index = _layers.Count;
        layer.Table = this;
        _layers.Add(layer);
        _doc.Modified = true;
        RhinoDoc.OnLayerTableEvent(_doc);
        return layer.Index;
    }

    /// <summary>The layer at <paramref name="index"/>, or null when there is none.</summary>
    public Layer? FindIndex(int index) => index >= 0 && index < _layers.Count ? _layers[index] : null;

    /// <summary>The index of the layer whose full path ("Parent::Child") is <paramref name="layerPath"/>, ignoring case.</summary>
    public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
        _layers.FindIndex(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase)) is var i and >= 0
            ? i
            : notFoundReturnValue;

    public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>The document's user text, by section and entry.</summary>
public sealed partial class StringTable
{
    private readonly RhinoDoc _doc;
    internal readonly Dictionary<string, Dictionary<string, string>> Sections = new();

    internal StringTable(RhinoDoc doc) => _doc = doc;

    /// <summary>Sets the entry and returns its previous value (null when it had none).</summary>
    public string? SetString(string section, string entry, string value)
    {
        var entries = Sections.TryGetValue(section, out var e) ? e : Sections[section] = new();
        var previous = entries.GetValueOrDefault(entry);
        entries[entry] = value;
        _doc.Modified = true;
        return previous;
    }

    public string? GetValue(string section, string entry) => Sections.GetValueOrDefault(section)?.GetValueOrDefault(entry);

    /// <summary>Removes the entry; a null entry removes the whole section, a null section every section.</summary>
    public void Delete(string? section, string? entry)
    {
        if (section is null) Sections.Clear();
        else if (entry is null) Sections.Remove(section);
        else Sections.GetValueOrDefault(section)?.Remove(entry);
        _doc.Modified = true;
    }
}

public partial class LayerTableEventArgs : EventArgs
{
    internal LayerTableEventArgs() { }
}

public sealed partial class ViewTable
{
    public RhinoView ActiveView { get; } = new();

    /// <summary>Draws the views on the UI thread (at once when there is none).</summary>
    public void Redraw() => RhinoApp.InvokeOnUiThread((Action)ActiveView.Draw);
}
