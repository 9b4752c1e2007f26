namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// Per-port validation error surfaced to the UI.
/// </summary>
public record ValidationError(string PortName, string Message);
