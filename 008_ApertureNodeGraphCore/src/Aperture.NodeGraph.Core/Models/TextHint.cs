#nullable enable
namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Widget hint for a text input.
/// </summary>
public record TextHint() : WidgetHint("text");
