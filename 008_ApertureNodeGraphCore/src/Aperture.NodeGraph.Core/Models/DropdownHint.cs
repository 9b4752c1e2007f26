/*
 * A widget hint for a dropdown whose choices come from the Options array.
 */
#nullable enable
namespace Aperture.NodeGraph.Core.Models;

public record DropdownHint(string[] Options) : WidgetHint("dropdown");
