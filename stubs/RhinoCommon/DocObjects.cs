// Stand-in for RhinoCommon (Rhino 8): document objects, their attributes, layers, and the object events' arguments.
// Not the real library.
using System.Drawing;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.DocObjects;

public partial class RhinoObject
{
    internal RhinoObject(RhinoDoc document, Guid id, GeometryBase geometry, ObjectAttributes attributes)
    {
        Document = document; Id = id; Geometry = geometry; Attributes = attributes;
    }

    public RhinoDoc Document { get; }
    public Guid Id { get; }
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; set; }
    internal bool Selected { get; private set; }

    public ObjectType ObjectType => Geometry switch
    {
        Mesh => ObjectType.Mesh, Brep => ObjectType.Brep, Curve => ObjectType.Curve, TextDot => ObjectType.TextDot,
        Hatch => ObjectType.Hatch, AnnotationBase => ObjectType.Annotation, _ => ObjectType.None,
    };

    /// <summary>Selects or unselects the object; 1 when it is now selected, else 0.</summary>
    public int Select(bool on)
    {
        Selected = on;
        return on ? 1 : 0;
    }
}

/// <summary>Object kinds, as geometry filters and as <see cref="RhinoObject.ObjectType"/> (Rhino's values).</summary>
[Flags]
public enum ObjectType : uint
{
    None = 0, Curve = 0x4, Surface = 0x8, Brep = 0x10, Mesh = 0x20, Annotation = 0x200, TextDot = 0x2000, Hatch = 0x10000,
    SubD = 0x1000000, Extrusion = 0x40000000,
    AnyObject = 0xFFFFFFFF,
}

/// <summary>A reference to a document object, as a pick gives it.</summary>
public class ObjRef
{
    internal ObjRef(RhinoObject o) => ObjectId = o.Id;
    public Guid ObjectId { get; }
}

public class RhinoObjectEventArgs : EventArgs
{
    internal RhinoObjectEventArgs(RhinoObject o) => TheObject = o;
    public RhinoObject TheObject { get; }
}

public partial class RhinoReplaceObjectEventArgs : EventArgs
{
    internal RhinoReplaceObjectEventArgs(RhinoObject newObject) => NewRhinoObject = newObject;
    public RhinoObject NewRhinoObject { get; }
}

public class RhinoModifyObjectAttributesEventArgs : EventArgs
{
    internal RhinoModifyObjectAttributesEventArgs(RhinoObject o, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
    {
        RhinoObject = o; OldAttributes = oldAttributes; NewAttributes = newAttributes;
    }

    public RhinoDoc Document => RhinoObject.Document;
    public RhinoObject RhinoObject { get; }
    public ObjectAttributes OldAttributes { get; }
    public ObjectAttributes NewAttributes { get; }
}

public class RhinoTransformObjectsEventArgs : EventArgs
{
    internal RhinoTransformObjectsEventArgs(RhinoObject[] objects) => Objects = objects;
    public RhinoObject[] Objects { get; }
}

public partial class ObjectAttributes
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

public partial class Layer
{
    internal LayerTable? Table { get; set; }

    public string Name { get; set; } = "";
    public Color Color { get; set; } = Color.Black;
    public Guid Id { get; internal set; }
    public Guid ParentLayerId { get; set; }
    public int Index { get; internal set; } = -1;

    /// <summary>The name with its ancestors' before it, joined by "::".</summary>
    public string FullPath =>
        Table?.FirstOrDefault(l => l.Id == ParentLayerId && ParentLayerId != Guid.Empty) is { } parent
            ? parent.FullPath + "::" + Name
            : Name;
}
