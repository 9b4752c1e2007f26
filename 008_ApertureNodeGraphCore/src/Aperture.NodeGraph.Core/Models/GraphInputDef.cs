using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Serializable definition of a graph-level input: its name, value type,
/// whether it carries a list, and an optional default value.
/// </summary>
public sealed class GraphInputDef
{
    [JsonInclude] public string Name { get; private set; } = string.Empty;
    [JsonInclude] public string TypeId { get; private set; } = "Number";
    [JsonInclude] public bool IsList { get; private set; }
    [JsonInclude] public object? Default { get; private set; }

    [JsonConstructor]
    public GraphInputDef() { }

    public GraphInputDef(string name, string typeId, bool isList = false, object? @default = null)
    {
        Name = name;
        TypeId = typeId;
        IsList = isList;
        Default = @default;
    }
}
