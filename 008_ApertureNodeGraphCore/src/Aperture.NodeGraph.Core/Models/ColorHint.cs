/*
 * A widget hint for a color input, tagged with the kind "color".
 */
#nullable enable
namespace Aperture.NodeGraph.Core.Models;

public record ColorHint() : WidgetHint("color");
