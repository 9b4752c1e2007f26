namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>Host edit events a node can be triggered by.</summary>
[Flags]
public enum DocEventKinds
{
    /// <summary>
    /// Values are distinct powers of two, so kinds combine with bitwise OR and None (0) means no
    /// trigger.
    /// </summary>
    None = 0,
    LayerTable = 1,
    Geometry = 2,
    /// <summary>The model's north (the document's earth anchor) changed.</summary>
    ModelNorth = 4,
}
