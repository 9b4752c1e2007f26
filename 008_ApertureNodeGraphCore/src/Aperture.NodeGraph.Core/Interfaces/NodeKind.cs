namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// Declared node role (see <see cref="NodeComponentAttribute.Kind"/>).
/// <see cref="Wake"/> is the default and means "unset": the registry then derives the kind from the type id.
/// </summary>
public enum NodeKind
{
    /// <summary>
    /// Must stay first with value 0: an attribute that never sets Kind holds this value, which the
    /// registry reads as unset.
    /// </summary>
    Wake,
    Utility,
    Subnetwork,
    Model,
    Analysis,
    Capture,
    Style,
    Form,
    License,
}
