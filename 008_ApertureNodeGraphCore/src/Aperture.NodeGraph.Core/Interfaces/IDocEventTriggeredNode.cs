namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// Contract for nodes that need to recompute whenever the host document is edited.
/// The shell hashes <see cref="ComputeDocSignature"/> after each edit and re-runs the node only
/// when the hash changes.
/// </summary>
public interface IDocEventTriggeredNode : INode
{
    /// <summary>
    /// Which host edit events must re-evaluate this node.
    /// </summary>
    DocEventKinds DocTriggerEvents { get; }

    /// <summary>
    /// Hash whatever about the host's state we want to recompute on.
    /// Compare against the signature the shell stored after the previous successful call to decide whether
    /// to run again. <c>doc = null</c> should return a sentinel signature that won't collide with any live drawing.
    /// </summary>
    string ComputeDocSignature(object? doc);
}
