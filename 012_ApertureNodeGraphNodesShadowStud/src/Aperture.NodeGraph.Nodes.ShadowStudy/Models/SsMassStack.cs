namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>The mass layers of a study, in stack order; <paramref name="GroundIds"/> names ground objects, if any.</summary>
public sealed record SsMassStack(List<SsMassLayer> Layers, IReadOnlyList<Guid>? GroundIds = null);
