using System.Linq;
using System.Text.Json;

namespace Aperture.NodeGraph.Core;

/// <summary>
/// Converts System.Text.Json deserialized JsonElement objects to plain
/// .NET types. Form values arrive as JsonElement after deserialization
/// from disk; downstream nodes expect typed values (long, double, string,
/// bool).
/// </summary>
public static class JsonElementHelper
{
    /// <summary>
    /// JsonElement → CLR. Null for a JSON null; objects, arrays and undefined elements come back as a cloned
    /// <see cref="JsonElement"/>.
    /// </summary>
    /// <param name="el">The JSON element to convert.</param>
    /// <returns>The converted value.</returns>
    public static object? Unwrap(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                // JSON does not distinguish integers from floats. If the number round-trips through a long
                // exactly, hand downstream nodes an integer; genuine fractional values keep the double path.
                return el.TryGetInt64(out long l) && el.GetDouble() == l ? l : el.GetDouble();
            case JsonValueKind.String: return el.GetString();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.Null: return null;
            default: return el.Clone();
        }
    }
}
