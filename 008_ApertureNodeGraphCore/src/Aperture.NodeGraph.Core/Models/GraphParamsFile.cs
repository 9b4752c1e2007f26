using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Sidecar file that holds a graph's per-node parameter overrides and Form values.
///
/// Format (versioned JSON):
///   {
///     "Id":         "<graphId>",
///     "Version":    "1.0.0",
///     "Params":     { "<nodeInstanceId>":  { "<paramName>": <value>, ... }, ... },
///     "FormValues": { "<fieldName>": <value>, ... }
///   }
/// </summary>
public sealed class GraphParamsFile
{
    [JsonInclude] public string Id { get; set; } = string.Empty;

    /// <summary>File-format version.</summary>
    [JsonInclude] public string Version { get; set; } = "1.0.0";

    /// <summary>instance-id → parameter name → value</summary>
    [JsonInclude] public Dictionary<string, Dictionary<string, object?>> Params { get; set; } = new();

    /// <summary>form field name → value</summary>
    [JsonInclude] public Dictionary<string, object?> FormValues { get; set; } = new();
}
