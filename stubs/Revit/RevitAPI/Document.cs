// Stand-in for Revit's API assembly (RevitAPI, Revit 2026.5), as present in a process where Rhino runs inside Revit.
// Not the real library: it is there to be found by name and version; the BIM adapter reads the model through its own
// setting (see Aperture.Bim.Revit).
namespace Autodesk.Revit.DB;

/// <summary>A Revit model.</summary>
public sealed class Document { }
