using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Defines how an outer input/output port maps to an inner node port inside a subnetwork.
/// </summary>
public sealed class PortExposure
{
    /// <summary>
    /// Empty-string defaults mean a JSON object missing any of these fields deserialises to empty
    /// strings rather than null.
    /// </summary>
    [JsonInclude] public string OuterName    { get; set; } = "";
    [JsonInclude] public string InnerNodeId  { get; set; } = "";
    [JsonInclude] public string InnerPort    { get; set; } = "";
    [JsonInclude] public string PortType     { get; set; } = "";
    [JsonInclude] public bool   IsList       { get; set; }

    /// <summary>
    /// System.Text.Json uses this public parameterless constructor when deserialising, then fills
    /// the properties.
    /// </summary>
    public PortExposure() { }

    /// <summary>
    /// Arguments are stored as given. isList defaults to false for single-value ports.
    /// </summary>
    public PortExposure(string outerName, string innerNodeId, string innerPort, string portType, bool isList = false)
    {
        OuterName   = outerName;
        InnerNodeId = innerNodeId;
        InnerPort   = innerPort;
        PortType    = portType;
        IsList      = isList;
    }
}

/// <summary>
/// Maps an outer subnetwork parameter to an inner node parameter.
/// </summary>
public sealed class ParameterPromotion
{
    /// <summary>
    /// Same empty-string defaults as PortExposure.
    /// </summary>
    [JsonInclude] public string  OuterName      { get; set; } = "";
    [JsonInclude] public string  InnerNodeId    { get; set; } = "";
    [JsonInclude] public string  InnerParameter { get; set; } = "";
    /// <summary>
    /// Typed as object, so after a System.Text.Json round trip this holds a JsonElement rather than
    /// the original double, bool or string.
    /// </summary>
    [JsonInclude] public object? DefaultValue   { get; set; }

    /// <summary>
    /// Used by System.Text.Json for deserialisation, as in PortExposure.
    /// </summary>
    public ParameterPromotion() { }

    public ParameterPromotion(string outerName, string innerNodeId, string innerParameter,
        object? defaultValue = null)
    {
        OuterName      = outerName;
        InnerNodeId    = innerNodeId;
        InnerParameter = innerParameter;
        DefaultValue   = defaultValue;
    }
}

/// <summary>
/// The body of a GraphNodeType.Subnetwork node.
/// Either Inline (InlineGraph != null) or Referenced (ReferencedPath != null).
/// </summary>
public sealed class SubnetworkBody
{
    /// <summary>File path for a shared/referenced subnetwork body. Mutually exclusive with InlineGraph.</summary>
    [JsonInclude] public string? ReferencedPath    { get; set; }

    /// <summary>Version pin for a referenced subnetwork body. Null means track latest.</summary>
    [JsonInclude] public string? ReferencedVersion { get; set; }

    /// <summary>Embedded inner graph for an inline (unshared) subnetwork body.</summary>
    [JsonInclude] public GraphDefinition? InlineGraph { get; set; }

    /// <summary>Exposed inputs mapping outer ports to inner node ports.</summary>
    [JsonInclude] public List<PortExposure> ExposedInputs { get; set; } = new();

    /// <summary>Exposed outputs mapping outer ports to inner node ports.</summary>
    [JsonInclude] public List<PortExposure> ExposedOutputs { get; set; } = new();

    /// <summary>Promoted parameters mapping outer parameters to inner node parameters.</summary>
    [JsonInclude] public List<ParameterPromotion> PromotedParameters { get; set; } = new();

    /// <summary>Optional description for the subnetwork body.</summary>
    [JsonInclude] public string? Description { get; set; }

    /// <summary>True when this body references an external file rather than embedding an inline graph.</summary>
    [JsonIgnore] public bool IsReferenced => !string.IsNullOrEmpty(ReferencedPath);
}
