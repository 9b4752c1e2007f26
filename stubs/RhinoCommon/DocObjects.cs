// Stand-in for RhinoCommon (Rhino 8): document objects, their attributes, and layers. Not the real library.
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.DocObjects;

public class RhinoObject
{
    internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes)
    {
        Id = id; Geometry = geometry; Attributes = attributes;
    }

    public Guid Id { get; }
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; set; }
}

public class ObjectAttributes
{
    private Dictionary<string, string> _userStrings = new();

    public int LayerIndex { get; set; }

    /// <summary>Sets a user text entry; a null value removes it.</summary>
    public bool SetUserString(string key, string? value)
    {
        if (value is null) _userStrings.Remove(key);
        else _userStrings[key] = value;
        return true;
    }

    /// <summary>The user text under <paramref name="key"/>, or null when there is none.</summary>
    public string? GetUserString(string key) => _userStrings.GetValueOrDefault(key);

    public ObjectAttributes Duplicate()
    {
        var copy = (ObjectAttributes)MemberwiseClone();
        copy._userStrings = new(_userStrings);
        return copy;
    }
}

public class Layer
{
    internal LayerTable? Table { get; set; }

    public string Name { get; set; } = "";
    public Guid Id { get; internal set; }
    public Guid ParentLayerId { get; set; }
    public int Index { get; internal set; } = -1;

    /// <summary>The name with its ancestors' before it, joined by "::".</summary>
    public string FullPath =>
        Table?.FirstOrDefault(l => l.Id == ParentLayerId && ParentLayerId != Guid.Empty) is { } parent
            ? parent.FullPath + "::" + Name
            : Name;
}
