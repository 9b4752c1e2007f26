/*
 * Maps a JSON index document onto a schema version, a generation string, palette names and four
 * separate lists of jurisdiction entries, with each JSON key name set per property.
 */
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Models;

/// <summary>
/// The shipped jurisdiction index: schema version, palettes and the jurisdiction entries by group.
/// </summary>
public sealed class SsJurisdictionIndex
{
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; }
    [JsonPropertyName("generated")] public string? Generated { get; set; }
    /// <summary>
    /// Each list starts empty, so a document that leaves out one of these keys still yields an
    /// empty list rather than null after deserialization.
    /// </summary>
    [JsonPropertyName("palettes")] public List<string> Palettes { get; set; } = new();
    [JsonPropertyName("jurisdictions")] public List<SsJurisdictionIndexEntry> Jurisdictions { get; set; } = new();
    [JsonPropertyName("held_back")] public List<SsJurisdictionIndexEntry> HeldBack { get; set; } = new();
    [JsonPropertyName("supplements")] public List<SsJurisdictionIndexEntry> Supplements { get; set; } = new();
    [JsonPropertyName("demos")] public List<SsJurisdictionIndexEntry> Demos { get; set; } = new();
}
