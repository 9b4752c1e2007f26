using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// Contract every node type must implement.
/// </summary>
public interface INode
{
    string NodeTypeId { get; }
    string DisplayName { get; }

    /// <summary>
    /// Port lists are exposed read-only through this interface.
    /// </summary>
    IReadOnlyList<PortDefinition> Inputs { get; }
    /// <summary>
    /// The default ExecuteAsync calls Execute synchronously and never reads ct. Only nodes that
    /// override it can observe cancellation.
    /// </summary>
    IReadOnlyList<PortDefinition> Outputs { get; }

    /// <summary>
    /// Synchronous node semantics. Nodes operate on standard .NET or Rhino SDK
    /// data structures directly.
    /// </summary>
    NodeResult Execute(NodeExecutionContext ctx);

    /// <summary>Async variant; default forwards to sync for nodes that don't override.</summary>
    Task<NodeResult> ExecuteAsync(NodeExecutionContext ctx, CancellationToken ct = default)
        => Task.FromResult(Execute(ctx));
}

/// <summary>
/// Metadata about a registered node type.
/// </summary>
public sealed record NodeRegistration(
    string TypeId,
    Func<INode> Factory,
    NodeComponentDescriptor Descriptor);
