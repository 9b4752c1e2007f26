// Stand-in for RhinoCommon (Rhino 8): the document, held in memory. Not the real library.
namespace Rhino;

public sealed class RhinoDoc
{
    /// <summary>The document the host has made active; null when none is open.</summary>
    public static RhinoDoc? ActiveDoc { get; set; }

    /// <summary>Full path of the 3dm file; empty while the document is unsaved.</summary>
    public string Path { get; set; } = "";
}
