/*
 * Holds a tool name and its named parameters; Get converts one parameter to the asked type,
 * returning the default when the key is missing, null or not convertible.
 */
using System.Text.Json;

namespace Aperture.Core.Models;

/// <summary>
/// Represents a request to execute a tool.
/// </summary>
public sealed class ToolRequest
{
    public string ToolName { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, object?> Parameters { get; init; } = new Dictionary<string, object?>();

    public ToolRequest() { }
    public ToolRequest(string toolName, Dictionary<string, object?> parameters)
    {
        ToolName = toolName; Parameters = parameters;
    }

    /// <summary>Safely extract a typed parameter value.</summary>
    public T? Get<T>(string key, T? defaultValue = default)
    {
        if (!Parameters.TryGetValue(key, out var value) || value is null) return defaultValue;
        if (value is T typed) return typed;
        // JSON-parsed values arrive as JsonElement; its raw text is deserialized into T, and a
        // mismatch falls back to the default.
        if (value is JsonElement je)
        {
            try { return JsonSerializer.Deserialize<T>(je.GetRawText()); }
            catch { return defaultValue; }
        }
        try { return (T)Convert.ChangeType(value, typeof(T)); }
        catch { return defaultValue; }
    }
}
