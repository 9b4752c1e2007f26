namespace Aperture.NodeGraph.Core.Models;

using System.Text.Json.Serialization;

/// <summary>
///     A node's output as a UI form. The engine returns fragments; the layer renders them.
///     Completely decoupled from any specific UI framework — the layer decides how to render.
///     Fragments are discoverable, self-describing, and composable.
/// </summary>
public sealed record FormFragment(
    [property: JsonPropertyName("nodeId")] string NodeId,
    [property: JsonPropertyName("typeId")] string TypeId,
    [property: JsonPropertyName("role")] string Role, // Which conventional slot this fills
    [property: JsonPropertyName("value")] object? Value, // Current value (nullable for decision fragments)
    [property: JsonPropertyName("params")]
    IReadOnlyDictionary<string, object?> Params, // Param schemas as-is
    [property: JsonPropertyName("meta")] IReadOnlyDictionary<string, object?> Meta, // Info keys as-is
    [property: JsonPropertyName("children")]
    IReadOnlyList<FormFragment> Children, // Assembled from graph inflows
    [property: JsonPropertyName("addCommand")]
    AddCommand? AddCommand, // For "option" role: create node of this type
    [property: JsonPropertyName("actions")]
    IReadOnlyList<FragmentAction>? Actions = null); // Present options (discoverable from Include)

/// <summary>A possible action the layer can present to the user.</summary>
public sealed record FragmentAction(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("description")]
    string? Description = null,
    [property: JsonPropertyName("style")] string Style = "secondary", // primary, secondary, danger, ghost
    [property: JsonPropertyName("disabled")]
    bool Disabled = false);

/// <summary>Command to create a node of a specific type.</summary>
public sealed record AddCommand(
    [property: JsonPropertyName("typeId")] string TypeId,
    [property: JsonPropertyName("port")] string Port);
