using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Lightweight snapshot of a subnetwork node's external API shape.
/// Produced by GraphRuntime when building SubnetworkAdapter; consumed by MCP
/// introspection tools so agents can discover subnetwork interfaces without
/// full graph resolution.
/// </summary>
public sealed class SubnetworkCardInfo
{
    [JsonInclude] public string NodeId { get; set; } = "";
    [JsonInclude] public string? ReferencedPath { get; set; }
    [JsonInclude] public string? ReferencedVersion { get; set; }
    /// <summary>
    /// Collections default to shared empty arrays, so consumers can enumerate a card that lists no
    /// ports without null checks.
    /// </summary>
    [JsonInclude] public SubnetPortInfo[] ExposedInputs { get; set; } = Array.Empty<SubnetPortInfo>();
    [JsonInclude] public SubnetPortInfo[] ExposedOutputs { get; set; } = Array.Empty<SubnetPortInfo>();
    [JsonInclude] public string[] PromotedParameters { get; set; } = Array.Empty<string>();
    [JsonInclude] public bool IsModuleRef { get; set; }
}

public sealed class SubnetPortInfo
{
    [JsonInclude] public string Name { get; set; } = "";
    [JsonInclude] public string TypeId { get; set; } = "";
    [JsonInclude] public bool IsList { get; set; }
    [JsonInclude] public string InnerNodeId { get; set; } = "";
    [JsonInclude] public string InnerPort { get; set; } = "";

    public SubnetPortInfo() { }

    /// <summary>
    /// The inner fields are optional. A port built with only name, type and list flag carries empty
    /// strings for InnerNodeId and InnerPort.
    /// </summary>
    public SubnetPortInfo(string name, string typeId, bool isList,
        string innerNodeId = "", string innerPort = "")
    {
        Name = name;
        TypeId = typeId;
        IsList = isList;
        InnerNodeId = innerNodeId;
        InnerPort = innerPort;
    }
}
