// Stand-in for RhinoCommon (Rhino 8): the document, held in memory, and its events. Not the real library.
// Undo records are counted and matched; nothing is kept to undo. The document's own operations raise the events:
// adding or deleting an object, adding a layer, making a document active, opening and saving one. Undelete, replace,
// attribute changes and transforms have no operation here, so nothing raises their events.
// A model file is the plainest JSON in place of a 3dm file (Open reads it, SaveAs writes it; only meshes are kept):
//   {"layers":[{"name":"Mass","color":"#888888","meshes":[{"vertices":[[x,y,z],...],"faces":[[a,b,c],[a,b,c,d],...]}]}],
//    "strings":{"section":{"entry":"value"}}}
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino;

public sealed partial class RhinoDoc
{
    private static RhinoDoc? _activeDoc;
    private uint _undoSerial, _openUndo;

    /// <summary>A new document with the one layer Rhino always starts with.</summary>
    public RhinoDoc()
    {
        Objects = new ObjectTable(this);
        Layers = new LayerTable(this);
        Strings = new StringTable(this);
        Layers.Add(new Layer { Name = "Default" });
        Modified = false;
    }

    public static event EventHandler<DocumentOpenEventArgs>? BeginOpenDocument;
    public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
    public static event EventHandler<DocumentSaveEventArgs>? BeginSaveDocument;
    public static event EventHandler<DocumentEventArgs>? ActiveDocumentChanged;
    public static event EventHandler<LayerTableEventArgs>? LayerTableEvent;
    public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? DeleteRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? UndeleteRhinoObject;
    public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;
    public static event EventHandler<RhinoModifyObjectAttributesEventArgs>? ModifyObjectAttributes;
    public static event EventHandler<RhinoTransformObjectsEventArgs>? BeforeTransformObjects;

    internal static void OnAddRhinoObject(RhinoObject o) => AddRhinoObject?.Invoke(o.Document, new RhinoObjectEventArgs(o));
    internal static void OnDeleteRhinoObject(RhinoObject o) => DeleteRhinoObject?.Invoke(o.Document, new RhinoObjectEventArgs(o));
    internal static void OnLayerTableEvent(RhinoDoc doc) => LayerTableEvent?.Invoke(doc, new LayerTableEventArgs());

    /// <summary>The document the host has made active (raising ActiveDocumentChanged); null when none is open.</summary>
    public static RhinoDoc? ActiveDoc
    {
        get => _activeDoc;
        set
        {
            if (_activeDoc == value) return;
            _activeDoc = value;
            if (value is not null) ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(value));
        }
    }

    /// <summary>Full path of the model file; empty while the document is unsaved.</summary>
    public string Path { get; set; } = "";

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
    public StringTable Strings { get; }
    public ViewTable Views { get; } = new();

    /// <summary>True once the document has changed since it was opened or saved.</summary>
    public bool Modified { get; set; }

    /// <summary>Opens an undo record and returns its serial number; 0 while another is open.</summary>
    public uint BeginUndoRecord(string description)
    {
        if (_openUndo != 0) return 0;
        return _openUndo = ++_undoSerial;
    }

    public bool EndUndoRecord(uint undoRecordSerialNumber)
    {
        if (undoRecordSerialNumber == 0 || undoRecordSerialNumber != _openUndo) return false;
        _openUndo = 0;
        return true;
    }

    /// <summary>
    /// Reads a model file into a new document and makes it the active one; null when there is no such file.
    /// The active document, when it already has this path, is returned as it is.
    /// </summary>
    public static RhinoDoc? Open(string filePath, out bool wasAlreadyOpen)
    {
        filePath = System.IO.Path.GetFullPath(filePath);
        wasAlreadyOpen = ActiveDoc?.Path == filePath;
        if (wasAlreadyOpen) return ActiveDoc;
        if (!File.Exists(filePath)) return null;
        var doc = new RhinoDoc { Path = filePath };
        BeginOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc));
        var model = JsonNode.Parse(File.ReadAllText(filePath))!;
        foreach (var l in model["layers"]?.AsArray() ?? [])
        {
            var name = (string)l!["name"]!;
            var index = doc.Layers.FindByFullPath(name, -1);
            var layer = doc.Layers[index >= 0 ? index : doc.Layers.Add(new Layer { Name = name })];
            if ((string?)l["color"] is { } hex) layer.Color = Color.FromArgb(255, Color.FromArgb(Convert.ToInt32(hex.TrimStart('#'), 16)));
            var attributes = new ObjectAttributes { LayerIndex = layer.Index };
            foreach (var m in l["meshes"]?.AsArray() ?? [])
            {
                var mesh = new Mesh();
                foreach (var v in m!["vertices"]!.AsArray()) mesh.Vertices.Add((double)v![0]!, (double)v[1]!, (double)v[2]!);
                foreach (var f in m["faces"]!.AsArray().Select(f => f!.AsArray().Select(i => (int)i!).ToArray()))
                    mesh.Faces.AddFace(f.Length == 4 ? new MeshFace(f[0], f[1], f[2], f[3]) : new MeshFace(f[0], f[1], f[2]));
                doc.Objects.AddMesh(mesh, attributes);
            }
        }
        foreach (var (section, entries) in model["strings"]?.AsObject() ?? [])
            foreach (var (entry, value) in entries!.AsObject())
                doc.Strings.SetString(section, entry, (string)value!);
        doc.Modified = false;
        ActiveDoc = doc;
        EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc));
        return doc;
    }

    /// <summary>Writes the document to a model file (layers, their meshes, the strings) and takes its path.</summary>
    public bool SaveAs(string file3dmPath)
    {
        Path = System.IO.Path.GetFullPath(file3dmPath);
        BeginSaveDocument?.Invoke(null, new DocumentSaveEventArgs(this));
        var model = new
        {
            layers = Layers.Where(l => !l.IsDeleted).Select(l => new
            {
                name = l.Name,
                color = $"#{l.Color.R:X2}{l.Color.G:X2}{l.Color.B:X2}",
                meshes = Objects.Where(o => o.Attributes.LayerIndex == l.Index && o.Geometry is Mesh).Select(o => (Mesh)o.Geometry).Select(m => new
                {
                    vertices = m.Vertices.Select(v => new[] { v.X, v.Y, v.Z }),
                    faces = m.Faces.Select(f => f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : [f.A, f.B, f.C]),
                }),
            }),
            strings = Strings.Sections,
        };
        File.WriteAllText(Path, JsonSerializer.Serialize(model));
        Modified = false;
        EndSaveDocument?.Invoke(null, new DocumentSaveEventArgs(this));
        return true;
    }
}

public class DocumentEventArgs : EventArgs
{
    internal DocumentEventArgs(RhinoDoc document) => Document = document;
    public RhinoDoc Document { get; }
}

public class DocumentOpenEventArgs : DocumentEventArgs
{
    internal DocumentOpenEventArgs(RhinoDoc document) : base(document) { }

    /// <summary>True when the file is read into the open document (Import); never so here.</summary>
    public bool Merge => false;
}

public class DocumentSaveEventArgs : DocumentEventArgs
{
    internal DocumentSaveEventArgs(RhinoDoc document) : base(document) { }
}
