using System.Text.Json.Serialization;
using Aperture.NodeGraph.Core.Interfaces;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Serializable instance definition of a single node in a graph.
/// Records type, position, display name, and parameter overrides.
/// </summary>
public sealed class NodeInstanceDef
{
    [JsonInclude] public string Id { get; private set; } = string.Empty;
    [JsonInclude] public string TypeId { get; private set; } = string.Empty;
    [JsonInclude] public string DisplayName { get; private set; } = string.Empty;
    /// <summary>
    /// User-assigned name for the node. Null means "show default title",
    /// i.e. <see cref="DisplayName"/>.
    /// </summary>
    [JsonInclude] public string? Name { get; set; }
    [JsonInclude] public NodePosition Position { get; private set; } = new NodePosition();
    [JsonInclude] public Dictionary<string, object?> Parameters { get; private set; } = new Dictionary<string, object?>();
    [JsonInclude] public bool Enabled { get; set; } = true;

    /// <summary>
    /// Null = inherit from engine; true = force preview on; false = force preview off.
    /// </summary>
    [JsonInclude] public bool? Preview { get; set; }

    /// <summary>
    /// Subnetwork body for nodes whose kind is
    /// <see cref="NodeKind.Subnetwork"/>. Null for atomic nodes —
    /// the common case.
    /// </summary>
    [JsonInclude] public SubnetworkBody? Subnetwork { get; set; }

    /// <summary>True if this node is a Subnetwork instance.</summary>
    [JsonIgnore]
    public bool IsSubnetwork => Subnetwork is not null;

    [JsonConstructor]
    public NodeInstanceDef() { }

    public NodeInstanceDef(string id, string typeId, string? displayName = null)
    {
        Id = id;
        TypeId = typeId;
        DisplayName = displayName ?? typeId;
    }

    public void SetPosition(double x, double y)
    {
        Position = new NodePosition(x, y);
    }

    public void SetDisplayName(string name)
    {
        DisplayName = name;
    }

    /// <summary>Creates a new NodeInstanceDef with the specified ID (for factory "Fresh" mode).</summary>
    public NodeInstanceDef WithId(string newId)
    {
        var copy = new NodeInstanceDef(newId, TypeId, DisplayName)
        {
            Position = Position,
            Preview = Preview,
            Enabled = Enabled,
            Subnetwork = Subnetwork
        };
        foreach (var (k, v) in Parameters)
            copy.Parameters[k] = v;
        return copy;
    }
}
