using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Conduit;

/// <summary>
/// Classifies a graph mutation so listeners (MCP tools, panel updates)
/// can respond appropriately without inspecting graph internals.
/// </summary>
public enum GraphChangeKind
{
    /// <summary>Unspecified or multiple categories at once.</summary>
    Unknown,
    /// <summary>Nodes added, removed, reordered, or wires changed.</summary>
    Topology,
    /// <summary>Parameter values or enabled flags changed.</summary>
    Data,
    /// <summary>Node positions (X/Y) changed.</summary>
    Layout,
}

/// <summary>
/// Outcome of an MCP change consent request.
/// </summary>
public enum ConsentResult
{
    Granted,
    Rejected,
    QueueFlushed,
}

/// <summary>
/// Classifies a structural change to the graph for MCP bridging.
/// </summary>
public enum DiffKind
{
    /// <summary>An individual node was introduced.</summary>
    AddNode,
    /// <summary>An individual node was removed.</summary>
    RemoveNode,
    /// <summary>A wire between two ports was added.</summary>
    AddEdge,
    /// <summary>A wire between two ports was removed.</summary>
    RemoveEdge,
    /// <summary>Compound — a wire was removed and a new wire introduced
    /// in one mutation.</summary>
    RewireEdge,
    /// <summary>A module-catalogue update was applied.</summary>
    ModuleUpgrade,
    /// <summary>A node range was extracted into a Subnet module.</summary>
    SubnetExtract,
    /// <summary>An existing Subnet was inlined.</summary>
    SubnetInline,
    /// <summary>One or more parameters or enabled flags on an existing node
    /// changed in place.</summary>
    ModifyNode,
}
