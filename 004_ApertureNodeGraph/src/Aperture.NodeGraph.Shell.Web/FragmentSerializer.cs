using System.Linq;
using System.Text.Json;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Shell.Web;

/// <summary>
/// Serializes <see cref="FormFragment"/> to the normalised JSON shape that the WebView
/// form worker expects.
/// </summary>
public static class FragmentSerializer
{
    /// <summary>
    /// One shared options instance, so Serialize and Fingerprint emit the same camelCase,
    /// null-omitting, unindented shape.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    public static string Serialize(FormFragment root)
    {
        return JsonSerializer.Serialize(root, _opts);
    }

    /// <summary>Produces a stable fingerprint string for a fragment (shape + value).</summary>
    public static string Fingerprint(FormFragment f)
    {
        // Only these members feed the fingerprint, so changes to any other FormFragment property
        // leave it unchanged; a null Actions is omitted entirely.
        var preview = new
        {
            f.NodeId, f.TypeId, f.Role, f.Value, f.Params, f.Meta,
            Actions = f.Actions?.Select(a => new { a.Id, a.Label, a.Description, a.Style }),
        };
        return JsonSerializer.Serialize(preview, _opts);
    }
}
