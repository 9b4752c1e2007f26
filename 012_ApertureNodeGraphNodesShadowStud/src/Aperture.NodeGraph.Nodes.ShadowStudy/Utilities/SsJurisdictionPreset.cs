using System.IO;
using System.Reflection;
using System.Text.Json;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Loads the bundled jurisdiction preset library. The library lives as data
/// files under <c>presets/</c> (index plus one JSON per jurisdiction),
/// resolved from the plug-in's own install directory.
///
/// The folder to search comes from two independent signals:
///
///   1. <see cref="PlugInDirectory"/> — the directory of the loaded Aperture
///      shell assembly. This is read reflectively, with no shell type named
///      in this file.
///
///   2. <see cref="FindDefaultPresetsRoot"/>'s <c>typeof(INode).Assembly.Location</c>
///      walk — starts at the NodeGraph.Core assembly's own location. Reached
///      when no presets root is found next to the shell assembly.
/// </summary>
public static class SsJurisdictionPresetLoader
{
    /// <summary>
    /// Property names in the JSON files match regardless of case. One shared instance serves every
    /// load.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Reads the jurisdiction index at the given presets root. A missing or
    /// malformed index yields an empty, non-Ok result.
    /// </summary>
    public static SsJurisdictionIndexResult LoadIndex(string presetsRoot)
    {
        var indexPath = Path.Combine(presetsRoot, "index.json");

        try
        {
            if (!File.Exists(indexPath))
            {
                return new SsJurisdictionIndexResult([],
                    $"Jurisdiction preset index not found at '{indexPath}'.");
            }

            var index = JsonSerializer.Deserialize<SsJurisdictionIndex>(File.ReadAllText(indexPath), Options);
            // An index with demos, held-back or supplement entries but no jurisdictions is still
            // rejected, and none of those lists is returned.
            if (index == null || index.Jurisdictions.Count == 0)
            {
                return new SsJurisdictionIndexResult([],
                    $"Jurisdiction preset index at '{indexPath}' is empty or malformed.");
            }

            // Mark the demo entries so callers can tell them apart.
            foreach (var demo in index.Demos)
            {
                // Demos are flagged only on an index that passed the check above.
                demo.IsDemo = true;
            }

            return new SsJurisdictionIndexResult(index.Jurisdictions, null, index.HeldBack, index.Supplements,
                index.Demos);
        }
        catch (Exception ex)
        {
            // Every failure result carries an empty entry list, so Ok is false exactly when
            // ErrorMessage is set.
            return new SsJurisdictionIndexResult([],
                $"Could not read jurisdiction preset index: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves a preset by id from the presets root. Returns a non-Ok
    /// result for a missing id, a missing file, or a structurally invalid
    /// preset.
    /// </summary>
    public static SsJurisdictionPresetResult TryLoadPreset(string presetsRoot, string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return new SsJurisdictionPresetResult(null, "No jurisdiction id given.");
        }

        var path = Path.Combine(presetsRoot, "jurisdictions", id + ".json");
        try
        {
            if (!File.Exists(path))
            {
                return new SsJurisdictionPresetResult(null, $"No preset file for '{id}' at '{path}'.");
            }

            // ParsePreset catches its own exceptions; the catch below covers the file read.
            return ParsePreset(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            return new SsJurisdictionPresetResult(null, $"Preset '{id}' is malformed: {ex.Message}");
        }
    }

    /// <summary>
    /// Parses raw preset JSON into a validated preset.
    /// </summary>
    public static SsJurisdictionPresetResult ParsePreset(string json)
    {
        try
        {
            // A JSON literal null deserialises to null rather than throwing, hence the check
            // below.
            var preset = JsonSerializer.Deserialize<SsJurisdictionPreset>(json, Options);
            if (preset == null)
            {
                return new SsJurisdictionPresetResult(null, "Preset did not parse as JSON.");
            }

            var problem = Validate(preset);
            return problem == null
                ? new SsJurisdictionPresetResult(preset, null)
                : new SsJurisdictionPresetResult(null, problem);
        }
        catch (Exception ex)
        {
            return new SsJurisdictionPresetResult(null, $"Preset is malformed: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves a named traffic-light palette by id. Returns a non-Ok result
    /// for a missing id, a missing file, a malformed palette, or a palette
    /// with no categories.
    /// </summary>
    public static SsPaletteResult TryLoadPalette(string presetsRoot, string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return new SsPaletteResult(null, "No palette id given.");
        }

        var path = Path.Combine(presetsRoot, "palettes", id + ".json");
        try
        {
            if (!File.Exists(path))
            {
                return new SsPaletteResult(null, $"No palette file for '{id}' at '{path}'.");
            }

            var palette = JsonSerializer.Deserialize<SsPalette>(File.ReadAllText(path), Options);
            if (palette == null)
            {
                return new SsPaletteResult(null, $"Palette '{id}' did not parse as JSON.");
            }

            // A palette with no categories is rejected even though it parsed.
            if (palette.Categories.Count == 0)
            {
                return new SsPaletteResult(null, $"Palette '{id}' has no categories.");
            }

            return new SsPaletteResult(palette, null);
        }
        catch (Exception ex)
        {
            return new SsPaletteResult(null, $"Palette '{id}' is malformed: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves a named point-location set under <c>presets/named-sites/</c>.
    /// Returns a non-Ok result for a missing ref, a missing file or a
    /// malformed entry.
    /// </summary>
    public static SsNamedSiteSetResult TryLoadNamedSites(string presetsRoot, string reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return new SsNamedSiteSetResult(null, "No named-sites ref given.");
        }

        var path = Path.Combine(presetsRoot, "named-sites", reference + ".json");
        try
        {
            if (!File.Exists(path))
            {
                return new SsNamedSiteSetResult(null, $"No named-sites file for '{reference}' at '{path}'.");
            }

            var set = JsonSerializer.Deserialize<SsNamedSiteSet>(File.ReadAllText(path), Options);
            if (set == null)
            {
                return new SsNamedSiteSetResult(null, $"Named-sites file '{reference}' did not parse as JSON.");
            }

            // Beyond parsing to a non-null object, the set's contents are not checked.
            return new SsNamedSiteSetResult(set, null);
        }
        catch (Exception ex)
        {
            return new SsNamedSiteSetResult(null, $"Named-sites file '{reference}' is malformed: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks run in order and only the first problem is reported. Location is tested for null
    /// before its Timezone is read.
    /// </summary>
    private static string? Validate(SsJurisdictionPreset preset)
    {
        if (string.IsNullOrWhiteSpace(preset.Id))
        {
            return "Preset is missing 'id'.";
        }

        if (string.IsNullOrWhiteSpace(preset.Name))
        {
            return $"Preset '{preset.Id}' is missing 'name'.";
        }

        if (string.IsNullOrWhiteSpace(preset.Country))
        {
            return $"Preset '{preset.Id}' is missing 'country'.";
        }

        if (preset.Location == null)
        {
            return $"Preset '{preset.Id}' is missing 'location'.";
        }

        if (string.IsNullOrWhiteSpace(preset.Location.Timezone))
        {
            return $"Preset '{preset.Id}' has no timezone.";
        }

        if (preset.TimePolicy == null || string.IsNullOrWhiteSpace(preset.TimePolicy.Mode))
        {
            return $"Preset '{preset.Id}' is missing 'time_policy'.";
        }

        if (preset.Studies.Count == 0)
        {
            return $"Preset '{preset.Id}' has no studies.";
        }

        // A claim of verification without a citable source is a contradiction
        // the library cannot ship — downgrade the claim or add the source.
        if (preset.Status == "verified" && preset.Sources.Count == 0)
        {
            return $"Preset '{preset.Id}' claims 'verified' but lists no sources.";
        }

        return null;
    }

    /// <summary>
    /// Builds the initial site location from a preset's pinned coordinate,
    /// zone and time policy.
    /// </summary>
    public static SsLocation ToLocation(SsJurisdictionPreset preset)
    {
        // This assumes a preset that passed Validate, so Location and TimePolicy are non-null. Lat
        // and Lon are passed through unchecked.
        return new SsLocation(
            preset.Name,
            preset.Location.Lat,
            preset.Location.Lon,
            preset.Location.Timezone,
            SsTimePolicyParser.Parse(preset.TimePolicy.Mode));
    }

    /// <summary>
    /// Walks up from a starting directory looking for a <c>presets/</c> root.
    /// Probe folders tried at each level, first hit wins. <c>presets/index.json</c>
    /// is the redline: a peer directory with a similar name must not satisfy
    /// the probe.
    /// </summary>
    public static string? FindPresetsRoot(string startDir, int maxLevelsUp = 8)
    {
        var current = startDir;
        // Because the test is level <= maxLevelsUp, maxLevelsUp + 1 directories are tried: 0
        // checks only startDir, 8 checks startDir and eight ancestors. GetDirectoryName returns
        // null at the filesystem root, which also ends the walk.
        for (var level = 0; level <= maxLevelsUp && current != null; current = Path.GetDirectoryName(current), level++)
        {
            // The lowercase name is tried first at each level, and a nearer level always beats a
            // farther one.
            foreach (var folder in new[] { "presets", "Presets" })
            {
                var candidateRoot = Path.Combine(current, folder);
                var indexFile = Path.Combine(candidateRoot, "index.json");
                // A folder counts only if it holds index.json, so a bare presets directory without
                // an index is passed over.
                if (File.Exists(indexFile))
                {
                    return candidateRoot;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Locates the bundled presets root. Tries the Aperture plug-in directory
    /// read from <see cref="PlugInDirectory"/> first, then falls back to
    /// walking up from the NodeGraph.Core assembly's own location.
    /// </summary>
    public static string? FindDefaultPresetsRoot()
    {
        var pluginDir = PlugInDirectory();
        if (pluginDir != null)
        {
            // A depth of 0 probes only the plug-in directory itself, so a presets folder in a
            // parent of the shell directory is never picked up here.
            var fromPluginDir = FindPresetsRoot(pluginDir, 0);
            if (fromPluginDir != null)
            {
                return fromPluginDir;
            }
        }

        var assemblyLocation = typeof(INode).Assembly.Location;
        if (string.IsNullOrEmpty(assemblyLocation))
        {
            return null;
        }

        var assemblyDir = Path.GetDirectoryName(assemblyLocation);
        // The fallback walk uses the default depth, checking the Core assembly's directory and up
        // to 8 parents.
        return assemblyDir == null ? null : FindPresetsRoot(assemblyDir);
    }

    private static string? _plugInDirectory;

    /// <summary>
    /// The directory the Aperture shell assembly was loaded from, found
    /// reflectively among the loaded assemblies. The result is cached; an
    /// empty cached value means no shell assembly was found.
    /// </summary>
    private static string? PlugInDirectory()
    {
        // A null field means the scan has not run yet; an empty string means it ran and found
        // nothing, so a failed scan is cached too and never repeated.
        if (_plugInDirectory != null)
        {
            return _plugInDirectory.Length == 0 ? null : _plugInDirectory;
        }

        var location = "";
        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = asm.GetName().Name;
                // Only the first matching assembly in load order counts. Dynamic assemblies, and
                // assemblies loaded without a file, report no usable location and are skipped.
                if ((name == "Aperture" || name == "Aperture.Staging" || name == "Aperture.Dev") &&
                    !asm.IsDynamic && !string.IsNullOrEmpty(asm.Location))
                {
                    location = Path.GetDirectoryName(asm.Location) ?? "";
                    break;
                }
            }
        }
        catch
        {
        }

        _plugInDirectory = location;
        return location.Length == 0 ? null : location;
    }
}

public sealed record SsJurisdictionIndexResult(
    IReadOnlyList<SsJurisdictionIndexEntry> Entries,
    string? ErrorMessage,
    IReadOnlyList<SsJurisdictionIndexEntry>? HeldBackEntries = null,
    IReadOnlyList<SsJurisdictionIndexEntry>? SupplementEntries = null,
    IReadOnlyList<SsJurisdictionIndexEntry>? DemoEntries = null)
{
    public IReadOnlyList<SsJurisdictionIndexEntry> Demos =>
        DemoEntries ?? [];

    public bool Ok => ErrorMessage == null;

    public IReadOnlyList<SsJurisdictionIndexEntry> HeldBack =>
        HeldBackEntries ?? [];

    public IReadOnlyList<SsJurisdictionIndexEntry> Supplements =>
        SupplementEntries ?? [];

    /// <summary>
    /// Built-in entries plus held-back, supplement and demo inventory, for
    /// callers that ask whether a catalogue is known to the library at all.
    /// </summary>
    public IReadOnlyList<SsJurisdictionIndexEntry> AllEntries =>
        HeldBack.Count == 0 && Supplements.Count == 0 && Demos.Count == 0
            ? Entries
            : Entries.Concat(HeldBack).Concat(Supplements).Concat(Demos).ToList();
}

public sealed record SsJurisdictionPresetResult(SsJurisdictionPreset? Preset, string? ErrorMessage)
{
    /// <summary>
    /// Both conditions are needed: a result built with a preset and an error message is not Ok.
    /// </summary>
    public bool Ok => Preset != null && ErrorMessage == null;
}
