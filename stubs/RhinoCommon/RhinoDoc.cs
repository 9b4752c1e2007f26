// Stand-in for RhinoCommon (Rhino 8): the document, held in memory. Not the real library.
// Undo records are counted and matched; nothing is kept to undo.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public sealed class RhinoDoc
{
    private uint _undoSerial, _openUndo;

    /// <summary>A new document with the one layer Rhino always starts with.</summary>
    public RhinoDoc()
    {
        Objects = new ObjectTable(this);
        Layers = new LayerTable(this);
        Layers.Add(new Layer { Name = "Default" });
        Modified = false;
    }

    /// <summary>The document the host has made active; null when none is open.</summary>
    public static RhinoDoc? ActiveDoc { get; set; }

    /// <summary>Full path of the 3dm file; empty while the document is unsaved.</summary>
    public string Path { get; set; } = "";

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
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
}
