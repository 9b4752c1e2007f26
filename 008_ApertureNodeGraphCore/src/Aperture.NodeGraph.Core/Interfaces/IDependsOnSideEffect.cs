using System.Collections.Generic;

namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// Opt-in marker on a node that reads a host side-effect baseline whose value is <i>not</i> among its wire inputs.
/// <see cref="SideEffectDependencies"/> lists the node-type names whose side effects this node depends on.
/// </summary>
public interface IDependsOnSideEffect : INode
{
    /// <summary>
    /// Entries are node-type names rather than node ids, so each one covers every node of that
    /// type.
    /// </summary>
    IReadOnlyCollection<string> SideEffectDependencies { get; }
}
