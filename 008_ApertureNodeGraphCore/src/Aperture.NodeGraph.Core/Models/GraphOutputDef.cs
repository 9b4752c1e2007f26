using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Serializable definition of a graph-level output, pointing at a port of a node
/// inside the graph.
/// </summary>
public sealed class GraphOutputDef
{
    [JsonInclude] public string NodeId { get; private set; } = string.Empty;
    [JsonInclude] public string Port { get; private set; } = string.Empty;
    [JsonInclude] public string DisplayName { get; private set; } = string.Empty;

    [JsonConstructor]
    public GraphOutputDef() { }

    public GraphOutputDef(string nodeId, string port, string displayName)
    {
        NodeId = nodeId;
        Port = port;
        DisplayName = displayName;
    }
}
