namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// Form input node that exposes its form value for read-through as an output value.
/// </summary>
public interface IGlobalFormValue : IFormInputNode
{
    /// <summary>The form value, packaged as an output value, or <c>null</c>.</summary>
    object? GetGlobalFormValue();
}
