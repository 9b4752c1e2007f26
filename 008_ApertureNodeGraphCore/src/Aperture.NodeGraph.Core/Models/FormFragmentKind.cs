namespace Aperture.NodeGraph.Core.Models;

/// <summary>Role names a <see cref="FormFragment"/> fills.</summary>
public static class FormFragmentKind
{
    public const string Control = "control";
}
