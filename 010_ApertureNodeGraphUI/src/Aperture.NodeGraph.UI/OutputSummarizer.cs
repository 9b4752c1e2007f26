/*
 * Turns node outputs and parameter values into short display values: primitives pass through
 * (doubles rounded to six places), strings over 200 characters are cut and given an ellipsis,
 * Rhino geometry becomes a one-line description, and collections report counts. Summarize picks a
 * form by runtime type and recurses into list items through SummarizeList. SummarizeParameter
 * first unwraps JsonElement values, replaces strings over 200 characters with a shape label, and
 * hands everything else to Summarize.
 */
using Rhino.Geometry;
using System.Text.Json;

namespace Aperture.NodeGraph.Conduit;

/// <summary>
/// Lightweight string summaries for node outputs and parameters.
/// Produces a short human-readable snippet.
/// </summary>
public static class OutputSummarizer
{
    public static object? Summarize(object? value)
    {
        if (value == null)
            return null;

        // Arms are tested top to bottom, so Brep, Curve, Surface and Mesh must stay above
        // GeometryBase or they would print only their type name. Dictionaries are matched before
        // lists. For example, 1.23456789 becomes 1.234568.
        return value switch
        {
            bool b => b,
            int i => i,
            long l => l,
            double d => Math.Round(d, 6),
            float f => Math.Round(f, 6),
            string s => s.Length > 200 ? s[..200] + "…" : s,

            Point3d p => $"Point3d ({p.X:F3}, {p.Y:F3}, {p.Z:F3})",
            Vector3d v => $"Vector3d ({v.X:F3}, {v.Y:F3}, {v.Z:F3}, length={v.Length:F3})",
            Plane pl => $"Plane (origin=({pl.Origin.X:F3},{pl.Origin.Y:F3},{pl.Origin.Z:F3}))",
            Brep brep => $"Brep ({brep.Faces.Count} face(s), closed={brep.IsSolid})",
            Curve crv => $"Curve ({(crv.IsClosed ? "closed" : "open")}, "
                        + $"length={crv.GetLength():F3})",
            Surface srf => $"Surface ({srf.GetType().Name})",
            Mesh mesh => $"Mesh ({mesh.Vertices.Count} verts, {mesh.Faces.Count} faces)",
            Box box => $"Box ({box.X.Length:F3} × {box.Y.Length:F3} × {box.Z.Length:F3})",
            GeometryBase geo => geo.GetType().Name,

            System.Collections.IDictionary dict => $"{{object, {dict.Count} key(s)}}",
            System.Collections.IList list      => SummarizeList(list),

            _ => value.GetType().Name
        };
    }

    private static string SummarizeList(System.Collections.IList list)
    {
        int count = list.Count;
        if (count == 0) return "List (empty)";

        // Summarise the first few items
        var types = new List<string>();
        // Only the first five items are summarised. Each one goes through Summarize, so nested
        // lists recurse and null items print as "null"; 7 items give "List (7 item(s)): [a, b, c,
        // d, e, …]".
        foreach (var item in list.Cast<object>().Take(5))
            types.Add(Summarize(item)?.ToString() ?? "null");

        string sample = string.Join(", ", types);
        return count > 5
            ? $"List ({count} item(s)): [{sample}, …]"
            : $"List ({count} item(s)): [{sample}]";
    }

    /// <summary>Summarise a single parameter value (unwraps JsonElement).</summary>
    public static object? SummarizeParameter(string name, object? value)
    {
        // Unwrap JsonElement
        if (value is JsonElement je)
        {
            // Arrays and objects come back as label strings, so they then take the string path
            // below.
            value = UnwrapJsonElement(je);
        }

        // For long string values, detect and summarize JSON content
        if (value is string s)
        {
            // Short strings are returned whole. Longer ones are never returned, only described.
            if (s.Length <= 200) return s;

            var first = s.TrimStart();
            // The trim is only for detecting the first bracket; the untrimmed string is what gets
            // parsed.
            if (first.StartsWith('['))
            {
                // Try to parse as JSON array
                try
                {
                    using var doc = JsonDocument.Parse(s);
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        int n = doc.RootElement.GetArrayLength();
                        // Only the first element is checked, so an array whose first entry parses
                        // as a Guid is labelled GuidArray.
                        if (n > 0 && doc.RootElement[0].ValueKind == JsonValueKind.String
                            && Guid.TryParse(doc.RootElement[0].GetString(), out _))
                            return $"[GuidArray, {n} items]";
                        return $"[JsonArray, {n} items]";
                    }
                }
                catch { }
            }
            else if (first.StartsWith('{'))
            {
                try
                {
                    using var doc = JsonDocument.Parse(s);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        return "{JsonObject}";
                }
                catch { }
            }

            // Reached by plain text, by JSON that fails to parse, and by JSON whose root kind does
            // not match its first bracket.
            return $"[string, {s.Length} chars]";
        }

        return Summarize(value);
    }

    /// <summary>
    /// Numbers that fit in Int64 return as long, and others such as 2.5 return as double.
    /// </summary>
    private static object? UnwrapJsonElement(JsonElement je) => je.ValueKind switch
    {
        JsonValueKind.String => je.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null => null,
        JsonValueKind.Number => je.TryGetInt64(out var l) ? l : je.GetDouble(),
        JsonValueKind.Array => $"[Array, {je.GetArrayLength()} items]",
        JsonValueKind.Object => "{object}",
        _ => je.ToString()
    };
}
