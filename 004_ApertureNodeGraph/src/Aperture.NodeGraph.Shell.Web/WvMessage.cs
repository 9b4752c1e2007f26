using System.Text;
using System.Text.Json;

namespace Aperture.NodeGraph.Shell.Web;

/// <summary>
/// One message between the form page and the host, as JSON text:
/// <c>{"action": "...", "data": ..., "errors": {...}}</c>. <c>data</c> and <c>errors</c> are left out when absent.
/// </summary>
public sealed record WvMessage(string Action, JsonElement Data)
{
    /// <summary>Reads a message posted by the page; null when it names no action.</summary>
    public static WvMessage? FromJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("action", out var action)) return null;
        // The element is cloned because the document is disposed when this method returns. An
        // absent data property gives a default element whose ValueKind is Undefined.
        return new WvMessage(action.GetString()!, root.TryGetProperty("data", out var data) ? data.Clone() : default);
    }

    /// <summary>
    /// Writes a message for the page. A string payload is JSON already (the fragment tree, a fragment list)
    /// and goes in as it is; any other payload is serialized.
    /// </summary>
    public static string ToJson(string action, object? payload = null, object? errors = null)
    {
        var sb = new StringBuilder("{\"action\":").Append(JsonSerializer.Serialize(action));
        // A string payload is appended without escaping, so it must already be valid JSON. A plain
        // text string here would break the message.
        if (payload != null) sb.Append(",\"data\":").Append(payload as string ?? JsonSerializer.Serialize(payload));
        if (errors != null) sb.Append(",\"errors\":").Append(JsonSerializer.Serialize(errors));
        return sb.Append('}').ToString();
    }
}
