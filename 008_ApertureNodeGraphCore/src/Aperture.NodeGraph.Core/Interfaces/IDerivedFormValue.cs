namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// Form input node that reduces a live value back to its form input value.
/// </summary>
public interface IDerivedFormValue : IFormInputNode
{
    /// <summary>
    /// Both the live value and the result may be null.
    /// </summary>
    object? ReduceToInput(object? liveValue);
}
