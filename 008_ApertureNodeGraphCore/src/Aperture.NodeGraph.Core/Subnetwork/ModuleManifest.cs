using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aperture.NodeGraph.Core.Subnetwork;

/// <summary>
/// Manifest describing a module and its recorded versions:
///   * <see cref="Current"/> — default version for fresh pulls /
///     no-version-specified instantiation.
///   * <see cref="History"/> — version records with optional
///     author + notes per version.
/// </summary>
public sealed class ModuleManifest
{
    /// <summary>Module base name (no version suffix).</summary>
    [JsonInclude] public string Name { get; set; } = "";

    /// <summary>Optional free-text description.</summary>
    [JsonInclude] public string? Description { get; set; }

    /// <summary>Module-level author. Optional.</summary>
    [JsonInclude] public string? Author { get; set; }

    /// <summary>The default version used for fresh pulls. Empty when no
    /// versions have been recorded yet.</summary>
    [JsonInclude] public string Current { get; set; } = "";

    /// <summary>Version history.</summary>
    [JsonInclude] public List<ModuleVersionRecord> History { get; set; } = new();
}

/// <summary>One historical version's record.</summary>
public sealed class ModuleVersionRecord
{
    /// <summary>The <c>vN</c> label (e.g. <c>"v1"</c>, <c>"v2.1"</c>).</summary>
    [JsonInclude] public string Version { get; set; } = "";

    /// <summary>Publish date.</summary>
    [JsonInclude] public string Published { get; set; } = "";

    /// <summary>Per-version author.</summary>
    [JsonInclude] public string? Author { get; set; }

    /// <summary>Free-text notes about this version's changes / intent.</summary>
    [JsonInclude] public string? Notes { get; set; }
}
