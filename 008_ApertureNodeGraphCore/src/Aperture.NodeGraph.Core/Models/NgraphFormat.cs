using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// .ngraph file format — the on-disk envelope for a NodeGraph document.
/// <para>
/// The <see cref="Graph"/> element holds the serialized graph JSON.
/// </para>
/// </summary>
public sealed class NgraphEnvelope
{
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("metadata")]
    public NgraphMetadata? Metadata { get; set; }

    [JsonPropertyName("graph")]
    public JsonElement Graph { get; set; }

    [JsonPropertyName("viewport")]
    public NgraphViewport? Viewport { get; set; }

    /// <summary>
    /// Loads an .ngraph file. Accepts both the canonical envelope format
    /// AND a bare graph JSON document (no metadata/viewport wrapper),
    /// which is wrapped in a synthetic envelope.
    /// </summary>
    public static NgraphEnvelope? Load(string path)
    {
        var json = File.ReadAllText(path);
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("version", out _))
        {
            // Canonical envelope
            return JsonSerializer.Deserialize<NgraphEnvelope>(json);
        }
        // Fallback — wrap the bare graph payload in a synthetic envelope so
        // downstream code can keep assuming `.Graph` is populated.
        return new NgraphEnvelope
        {
            Graph = doc.RootElement.Clone(),
            Viewport = new NgraphViewport(),
        };
    }
}

public sealed class NgraphMetadata
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "Untitled";

    [JsonPropertyName("created")]
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("modified")]
    public DateTimeOffset Modified { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class NgraphViewport
{
    [JsonPropertyName("panX")]
    public double PanX { get; set; }

    [JsonPropertyName("panY")]
    public double PanY { get; set; }

    [JsonPropertyName("zoom")]
    public double Zoom { get; set; } = 1.0;
}
