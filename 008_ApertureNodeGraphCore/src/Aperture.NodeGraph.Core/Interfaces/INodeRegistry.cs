namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// The node catalog a runtime creates its node instances from.
/// </summary>
public interface INodeRegistry
{
    /// <summary>Raised after a reload added, removed or updated node types.</summary>
    event EventHandler<RegistryChangedEventArgs>? RegistryChanged;

    /// <summary>Registers a factory for a statically-known node type.</summary>
    void Register(string typeId, Func<INode> factory);

    /// <summary>Creates a node instance by type id; false when the type is unknown.</summary>
    bool TryCreate(string typeId, out INode? node);
}

/// <summary>
/// Exported by a node assembly to contribute node types that are not one class each
/// (templates); the registry instantiates it and registers every entry of <see cref="GetNodes"/>.
/// </summary>
public interface INodeProvider
{
    /// <summary>
    /// Every returned entry becomes its own node type, so one provider class can contribute many
    /// types.
    /// </summary>
    IEnumerable<NodeRegistration> GetNodes();
}
