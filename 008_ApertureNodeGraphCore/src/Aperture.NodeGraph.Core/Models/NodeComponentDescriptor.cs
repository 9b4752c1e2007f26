using Aperture.NodeGraph.Core.Interfaces;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Describes a NodeGraph node type (metadata only, no execution logic).
/// Used by the designer UI and graph serialization to identify and construct nodes.
/// </summary>
public sealed record NodeComponentDescriptor(
    string TypeId,
    string DisplayName,
    string Category,
    string Subcategory,
    string Description,
    string IconDataUri,
    string PackageId,
    IReadOnlyList<PortDefinition> Inputs,
    IReadOnlyList<PortDefinition> Outputs,
    string? RequiredEntitlement = null,
    string? SourcePath = null,
    NodeKind Kind = NodeKind.Utility);
