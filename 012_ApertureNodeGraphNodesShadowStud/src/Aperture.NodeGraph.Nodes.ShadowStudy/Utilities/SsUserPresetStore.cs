using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Aperture.Core;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Saves and removes user-authored jurisdiction presets under the per-user
/// root ([%APPDATA%]/Aperture/Presets, via <see cref="DefaultUserPresetsRoot"/>),
/// and maintains that folder's own <c>index.json</c> in the
/// <c>{jurisdictions, palettes}</c> shape
/// <see cref="SsJurisdictionPresetLoader.LoadIndex"/> reads.
/// </summary>
/// <remarks>
/// This is AN IO class, deliberately NOT making
/// <see cref="SsJurisdictionPresetLoader"/> itself write. Writing to the
/// PER-USER folder by the panel's own UI is concentrated in this one small
/// class rather than scattered through the panel.
///
/// Shipped presets are never touched: a user save writes to the user folder
/// only, and an id the shipped folder already owns is refused. In
/// <see cref="LoadCombinedIndex"/> the user's entries are appended after the
/// shipped ones and marked as user-authored.
/// </remarks>
public static class SsUserPresetStore
{
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// <c>{%APPDATA%}/Aperture/Presets</c> — Windows [Environment.GetFolderPath]'s
    /// <c>ApplicationData</c>. Returns <c>null</c> if the folder cannot be
    /// resolved, so a caller can report that rather than throw with an
    /// unexplained <c>DirectoryNotFoundException</c>.
    /// </summary>
    public static string? DefaultUserPresetsRoot()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return string.IsNullOrEmpty(appData) ? null : Path.Combine(appData, "Aperture", "Presets");
    }

    /// <summary>
    /// Writes <paramref name="preset"/> to
    /// <c>{userPresetsRoot}/jurisdictions/{preset.Id}.json</c> and
    /// upserts its index entry (replacing any existing entry of the same
    /// <c>Id</c>) in <c>{userPresetsRoot}/index.json</c>. A brand-new empty
    /// entry list is created if the folder/index do not exist yet.
    /// </summary>
    /// <remarks>
    /// Refuses (rather than silently shadowing) an Id that
    /// <paramref name="shippedPresetsRoot"/> already owns as a shipped
    /// jurisdiction. Also downgrades a preset that claims "verified" to
    /// "provisional": a user-authored preset has not been through a
    /// cited-source review.
    /// </remarks>
    public static SaveResult Save(SsJurisdictionPreset preset, string userPresetsRoot, string? shippedPresetsRoot)
    {
        if (string.IsNullOrWhiteSpace(preset.Id))
        {
            return new SaveResult(Ok: false, ErrorMessage: "Preset needs an id before it can be saved.");
        }

        var jurisdictionsDir = Path.Combine(userPresetsRoot, "jurisdictions");
        if (!IsFileInFolder(jurisdictionsDir, Path.Combine(jurisdictionsDir, preset.Id + ".json")))
        {
            return new SaveResult(Ok: false, ErrorMessage: $"'{preset.Id}' is not a valid preset id.");
        }

        // Check against the shipped set BEFORE writing: a collision must leave
        // disk completely untouched.
        if (shippedPresetsRoot is not null &&
            File.Exists(Path.Combine(shippedPresetsRoot, "jurisdictions", preset.Id + ".json")))
        {
            return new SaveResult(Ok: false,
                ErrorMessage: $"'{preset.Id}' is already a shipped jurisdiction — pick a different id (e.g. add a distinguishing suffix) rather than shadowing it.");
        }

        // A user-authored preset saved as "verified" would falsely imply a
        // cited-source review that never happened. Any other status a user
        // picks is left alone — only the claim of "verified" is corrected here.
        if (preset.Status == "verified") preset.Status = "provisional";

        try
        {
            var json = JsonSerializer.Serialize(preset, WriteOptions);

            var validate = SsJurisdictionPresetLoader.ParsePreset(json);
            if (!validate.Ok)
            {
                return new SaveResult(Ok: false, ErrorMessage: validate.ErrorMessage);
            }

            Directory.CreateDirectory(jurisdictionsDir);
            var presetPath = Path.Combine(jurisdictionsDir, preset.Id + ".json");
            File.WriteAllText(presetPath, json);
            DiagLog.Info($"[UserPresets] saved jurisdiction '{preset.Id}' (palette '{preset.Palette}')");

            return UpdateIndexEntry(preset, userPresetsRoot);
        }
        catch (Exception ex)
        {
            return new SaveResult(Ok: false, ErrorMessage: $"Could not save preset '{preset.Id}': {ex.Message}");
        }
    }

    /// <summary>
    /// Removes <c>{userPresetsRoot}/jurisdictions/{id}.json</c> and its index
    /// entry. User presets only — the panel's own UI only offers Delete for
    /// <see cref="SsJurisdictionIndexEntry.IsUserAuthored"/> entries.
    /// </summary>
    public static SaveResult Delete(string id, string userPresetsRoot)
    {
        if (string.IsNullOrWhiteSpace(id)) return new SaveResult(Ok: false, ErrorMessage: "No preset id given to delete.");
        if (!IsFileInFolder(Path.Combine(userPresetsRoot, "jurisdictions"),
                Path.Combine(userPresetsRoot, "jurisdictions", id + ".json")))
        {
            return new SaveResult(Ok: false, ErrorMessage: $"'{id}' is not a valid preset id.");
        }
        try
        {
            // Read the referenced palette id BEFORE removing the index
            // entries — once RemoveIndexEntry has run, PaletteNamedBy has
            // nothing left to find.
            var orphanPaletteCandidate = PaletteNamedBy(id, userPresetsRoot);

            var presetPath = Path.Combine(userPresetsRoot, "jurisdictions", id + ".json");
            if (File.Exists(presetPath)) File.Delete(presetPath);

            var result = RemoveIndexEntry(id, userPresetsRoot);
            if (!result.Ok) return result;
            DiagLog.Info($"[UserPresets] deleted jurisdiction '{id}'");

            // Orphan sweep: if removing this preset leaves its palette
            // unreferenced by ANY remaining user preset, that palette file is
            // removed too — but only from the USER folder, never a shipped
            // one. A user palette some OTHER preset still names is left alone.
            if (orphanPaletteCandidate is { Length: > 0 } paletteId
                && !PaletteStillNamed(paletteId, userPresetsRoot)
                && File.Exists(Path.Combine(userPresetsRoot, "palettes", paletteId + ".json")))
            {
                DiagLog.Info($"[UserPresets] '{paletteId}' is orphaned by that delete — removing it too");
                DeletePalette(paletteId, userPresetsRoot);
            }

            return result;
        }
        catch (Exception ex)
        {
            return new SaveResult(Ok: false, ErrorMessage: $"Could not delete preset '{id}': {ex.Message}");
        }
    }

    /// <summary>
    /// Writes <paramref name="preset"/> to <paramref name="destinationPath"/>
    /// for sharing. Does NOT include its palette file.
    /// </summary>
    public static SaveResult Export(SsJurisdictionPreset preset, string destinationPath)
    {
        try
        {
            File.WriteAllText(destinationPath, JsonSerializer.Serialize(preset, WriteOptions));
            return new SaveResult(Ok: true, ErrorMessage: null);
        }
        catch (Exception ex)
        {
            return new SaveResult(Ok: false, ErrorMessage: $"Could not export to '{destinationPath}': {ex.Message}");
        }
    }

    /// <summary>
    /// Validates a user-picked json via the SAME
    /// <see cref="SsJurisdictionPresetLoader.ParsePreset"/> gate shipped
    /// presets pass, then saves it through <see cref="Save"/>. A file that
    /// fails validation is rejected whole with its specific message — never
    /// guessed at or partially applied.
    /// </summary>
    public static SaveResult Import(string sourcePath, string userPresetsRoot, string? shippedPresetsRoot)
    {
        string json;
        try
        {
            json = File.ReadAllText(sourcePath);
        }
        catch (Exception ex)
        {
            return new SaveResult(Ok: false, ErrorMessage: $"Could not read '{sourcePath}': {ex.Message}");
        }

        var validate = SsJurisdictionPresetLoader.ParsePreset(json);
        if (!validate.Ok)
        {
            return new SaveResult(Ok: false, ErrorMessage: validate.ErrorMessage);
        }

        return Save(validate.Preset!, userPresetsRoot, shippedPresetsRoot);
    }

    /// <summary>
    /// <see cref="SsJurisdictionPresetLoader.LoadIndex"/> on <paramref name="shippedPresetsRoot"/>
    /// then, when its <c>index.json</c> exists, on <paramref name="userPresetsRoot"/>.
    /// The user entries are appended after the shipped ones and marked
    /// <see cref="SsJurisdictionIndexEntry.IsUserAuthored"/> so the panel
    /// offers Delete on those entries and nothing else. Held-back, supplement
    /// and demo rows come from the shipped index only. The error message is
    /// reported only when no entry at all could be loaded.
    /// </summary>
    public static SsJurisdictionIndexResult LoadCombinedIndex(string? shippedPresetsRoot, string? userPresetsRoot)
    {
        var entries = new List<SsJurisdictionIndexEntry>();
        // Held-back rows are provenance catalogue data about shipped source
        // inventories; a user folder has no say over them.
        var heldBack = new List<SsJurisdictionIndexEntry>();
        var supplements = new List<SsJurisdictionIndexEntry>();
        var demos = new List<SsJurisdictionIndexEntry>();
        string? shippedError = null;
        if (shippedPresetsRoot is not null)
        {
            var shipped = SsJurisdictionPresetLoader.LoadIndex(shippedPresetsRoot);
            entries.AddRange(shipped.Entries);
            heldBack.AddRange(shipped.HeldBack);
            supplements.AddRange(shipped.Supplements);
            demos.AddRange(shipped.Demos);
            if (!shipped.Ok) shippedError = shipped.ErrorMessage;
        }
        else
        {
            shippedError = "Aperture's own jurisdictions were not found on disk. " +
                           "Restart Rhino; if they are still missing, reinstall Aperture " +
                           "from the Package Manager.";
        }
        if (userPresetsRoot is not null && File.Exists(Path.Combine(userPresetsRoot, "index.json")))
        {
            var user = SsJurisdictionPresetLoader.LoadIndex(userPresetsRoot);
            foreach (var entry in user.Entries)
            {
                entry.IsUserAuthored = true;
            }
            entries.AddRange(user.Entries);
        }
        return new SsJurisdictionIndexResult(entries, entries.Count == 0 ? shippedError : null,
            heldBack, supplements, demos);
    }

    /// <summary>
    /// Upserts <paramref name="preset"/>'s slim index row into
    /// <c>{userPresetsRoot}/index.json</c>, creating the file fresh if it
    /// does not exist.
    /// </summary>
    private static SaveResult UpdateIndexEntry(SsJurisdictionPreset preset, string userPresetsRoot)
    {
        var indexPath = Path.Combine(userPresetsRoot, "index.json");
        SsJurisdictionIndex index;
        if (File.Exists(indexPath))
        {
            try
            {
                var existing = File.ReadAllText(indexPath);
                index = JsonSerializer.Deserialize<SsJurisdictionIndex>(existing,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                        ?? new SsJurisdictionIndex();
            }
            catch (Exception ex)
            {
                return new SaveResult(Ok: false,
                    ErrorMessage: $"Preset saved, but the user preset index at '{indexPath}' is corrupt: {ex.Message}");
            }
        }
        else
        {
            index = new SsJurisdictionIndex { SchemaVersion = 1 };
        }

        index.Jurisdictions.RemoveAll(e => e.Id == preset.Id);
        index.Jurisdictions.Add(new SsJurisdictionIndexEntry
        {
            Id = preset.Id,
            Name = preset.Name,
            Region = preset.Region,
            Country = preset.Country,
            Status = preset.Status,
            Palette = preset.Palette ?? "generic",
            Lat = preset.Location?.Lat ?? 0,
            Lon = preset.Location?.Lon ?? 0,
            Timezone = preset.Location?.Timezone ?? "UTC",
            TimePolicy = preset.TimePolicy?.Mode ?? "local_with_dst",
            HasWarnings = preset.Warnings.Count > 0,
        });

        try
        {
            File.WriteAllText(indexPath, JsonSerializer.Serialize(index, WriteOptions));
            return new SaveResult(Ok: true, ErrorMessage: null);
        }
        catch (Exception ex)
        {
            return new SaveResult(Ok: false,
                ErrorMessage: $"Preset saved, but could not update the user preset index: {ex.Message}");
        }
    }

    /// <summary>
    /// The palette id the user index row with <paramref name="id"/> names,
    /// or <c>null</c> when there is no such row or no readable index.
    /// </summary>
    private static string? PaletteNamedBy(string id, string userPresetsRoot)
    {
        return ReadIndex(userPresetsRoot)?.Jurisdictions
            .Find(e => string.Equals(e.Id, id, StringComparison.Ordinal))?.Palette;
    }

    /// <summary>
    /// Whether any remaining user index row still names <paramref name="paletteId"/>.
    /// </summary>
    private static bool PaletteStillNamed(string paletteId, string userPresetsRoot)
    {
        return ReadIndex(userPresetsRoot)?.Jurisdictions
            .Exists(e => string.Equals(e.Palette, paletteId, StringComparison.Ordinal)) ?? false;
    }

    /// <summary>
    /// Reads <c>{userPresetsRoot}/index.json</c>; <c>null</c> when it is
    /// missing or cannot be read.
    /// </summary>
    private static SsJurisdictionIndex? ReadIndex(string userPresetsRoot)
    {
        var indexPath = Path.Combine(userPresetsRoot, "index.json");
        if (!File.Exists(indexPath)) return null;
        try
        {
            return JsonSerializer.Deserialize<SsJurisdictionIndex>(File.ReadAllText(indexPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Removes the entry with <paramref name="id"/> from
    /// <c>{userPresetsRoot}/index.json</c>. A missing index file is "nothing
    /// to do"; a corrupt one is reported rather than thrown — deleting the
    /// preset file itself already succeeded by then.
    /// </summary>
    private static SaveResult RemoveIndexEntry(string id, string userPresetsRoot)
    {
        var indexPath = Path.Combine(userPresetsRoot, "index.json");
        if (!File.Exists(indexPath)) return new SaveResult(Ok: true, ErrorMessage: null);
        SsJurisdictionIndex index;
        try
        {
            var existing = File.ReadAllText(indexPath);
            index = JsonSerializer.Deserialize<SsJurisdictionIndex>(existing,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new SsJurisdictionIndex();
        }
        catch (Exception ex)
        {
            return new SaveResult(Ok: false,
                ErrorMessage: $"Preset file deleted, but the user preset index at '{indexPath}' is corrupt: {ex.Message}");
        }
        index.Jurisdictions.RemoveAll(e => e.Id == id);
        try
        {
            File.WriteAllText(indexPath, JsonSerializer.Serialize(index, WriteOptions));
            return new SaveResult(Ok: true, ErrorMessage: null);
        }
        catch (Exception ex)
        {
            return new SaveResult(Ok: false,
                ErrorMessage: $"Preset file deleted, but could not update the user preset index: {ex.Message}");
        }
    }

    /// <summary>
    /// Rewrites <c>{userPresetsRoot}/index.json</c>'s <c>palettes</c> list
    /// to exactly the
    /// <c>{userPresetsRoot}/palettes/*.json</c> file names present on disk,
    /// sorted — called after every palette save/delete so the index list and
    /// the actual folder never drift. Preserves <c>jurisdictions</c>
    /// untouched. A missing index file is started fresh with an empty
    /// <c>jurisdictions</c> list.
    /// </summary>
    private static SaveResult UpdatePaletteIndex(string userPresetsRoot)
    {
        var indexPath = Path.Combine(userPresetsRoot, "index.json");
        SsJurisdictionIndex index;
        if (File.Exists(indexPath))
        {
            try
            {
                var existing = File.ReadAllText(indexPath);
                index = JsonSerializer.Deserialize<SsJurisdictionIndex>(existing,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                        ?? new SsJurisdictionIndex();
            }
            catch (Exception ex)
            {
                return new SaveResult(Ok: false,
                    ErrorMessage: $"Palette saved, but the user preset index at '{indexPath}' is corrupt: {ex.Message}");
            }
        }
        else
        {
            index = new SsJurisdictionIndex { SchemaVersion = 1 };
        }

        var palettesDir = Path.Combine(userPresetsRoot, "palettes");
        index.Palettes = Directory.Exists(palettesDir)
            ? Directory.EnumerateFiles(palettesDir, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => !string.IsNullOrEmpty(n))
                .Select(n => n!)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList()
            : new List<string>();

        try
        {
            Directory.CreateDirectory(userPresetsRoot);
            File.WriteAllText(indexPath, JsonSerializer.Serialize(index, WriteOptions));
            return new SaveResult(Ok: true, ErrorMessage: null);
        }
        catch (Exception ex)
        {
            return new SaveResult(Ok: false, ErrorMessage: $"Could not write the user preset index: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves a palette's FULL categories+allowedBases by Id via
    /// <see cref="SsJurisdictionPresetLoader.TryLoadPalette"/>, USER folder
    /// first, then the shipped catalogue. <c>null</c> for an unknown id in
    /// either place.
    /// </summary>
    public static SsPalette? ResolvePalette(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        var userRoot = DefaultUserPresetsRoot();
        if (userRoot is not null)
        {
            var own = SsJurisdictionPresetLoader.TryLoadPalette(userRoot, id).Palette;
            if (own is not null) return own;
        }
        var shippedRoot = SsJurisdictionPresetLoader.FindDefaultPresetsRoot();
        if (shippedRoot is not null)
        {
            return SsJurisdictionPresetLoader.TryLoadPalette(shippedRoot, id).Palette;
        }
        return null;
    }

    /// <summary>
    /// Whether a palette file named <paramref name="id"/> exists on the USER
    /// root — i.e. whether the palette designer should offer Save/Delete for
    /// it. A missing user root (APPDATA unresolvable) answers false.
    /// </summary>
    public static bool PaletteIsMine(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;

        var userRoot = DefaultUserPresetsRoot();
        return userRoot is not null &&
               File.Exists(Path.Combine(userRoot, "palettes", id + ".json"));
    }

    /// <summary>
    /// Writes <paramref name="palette"/> to
    /// <c>{userPresetsRoot}/palettes/{palette.Id}.json</c> — the palette
    /// designer's own save path. Mirrors <see cref="Save"/> (user folder only,
    /// index refresh), but: a shipped palette id is refused outright; the
    /// file records <c>mandated: false</c> since anything authored here is by
    /// definition the user's own choice, never a mandate; and
    /// <see cref="SsPaletteStamp.Bump"/> is called once the write actually
    /// succeeded, so the next render re-reads the file instead of serving a
    /// cached copy.
    /// </summary>
    public static SaveResult SavePalette(SsPalette palette, string userPresetsRoot)
    {
        if (palette is null || string.IsNullOrWhiteSpace(palette.Id))
            return new SaveResult(Ok: false, ErrorMessage: "Palette needs an id before it can be saved.");
        if (palette.Categories.Count == 0)
            return new SaveResult(Ok: false, ErrorMessage: "A palette with no colours in it is not a palette.");
        if (!IsFileInFolder(Path.Combine(userPresetsRoot, "palettes"),
                Path.Combine(userPresetsRoot, "palettes", palette.Id + ".json")))
            return new SaveResult(Ok: false, ErrorMessage: $"'{palette.Id}' is not a valid palette id.");

        // Refuse on the SHARED root's file by that name, so a user file can
        // never silently shadow a shipped palette.
        var shippedRoot = SsJurisdictionPresetLoader.FindDefaultPresetsRoot();
        if (shippedRoot is not null &&
            File.Exists(Path.Combine(shippedRoot, "palettes", palette.Id + ".json")))
        {
            return new SaveResult(Ok: false,
                ErrorMessage: $"'{palette.Id}' is a shipped palette — save your copy under a different id.");
        }

        palette.Mandated = false;
        if (palette.SchemaVersion <= 0) palette.SchemaVersion = 1;

        try
        {
            Directory.CreateDirectory(Path.Combine(userPresetsRoot, "palettes"));
            var palettePath = Path.Combine(userPresetsRoot, "palettes", palette.Id + ".json");
            File.WriteAllText(palettePath, JsonSerializer.Serialize(palette, WriteOptions));
            DiagLog.Info($"[UserPresets] saved palette '{palette.Id}' ({palette.Categories.Count} categories)");

            // The content this palette id names just changed on disk: make the
            // open viewer's next render notice.
            SsPaletteStamp.Bump();

            return UpdatePaletteIndex(userPresetsRoot);
        }
        catch (Exception ex)
        {
            return new SaveResult(Ok: false, ErrorMessage: $"Could not save palette '{palette.Id}': {ex.Message}");
        }
    }

    /// <summary>
    /// Removes <c>{userPresetsRoot}/palettes/{id}.json</c> and refreshes the
    /// index. USER folder only — <see cref="Delete"/>'s own orphan sweep
    /// calls this for a user palette a deleted user preset left unreferenced;
    /// the palette designer can also call it directly.
    /// </summary>
    public static SaveResult DeletePalette(string id, string userPresetsRoot)
    {
        if (string.IsNullOrWhiteSpace(id)) return new SaveResult(Ok: false, ErrorMessage: "No palette id given to delete.");
        if (!IsFileInFolder(Path.Combine(userPresetsRoot, "palettes"),
                Path.Combine(userPresetsRoot, "palettes", id + ".json")))
        {
            return new SaveResult(Ok: false, ErrorMessage: $"'{id}' is not a valid palette id.");
        }
        try
        {
            var path = Path.Combine(userPresetsRoot, "palettes", id + ".json");
            if (File.Exists(path)) File.Delete(path);
            DiagLog.Info($"[UserPresets] deleted palette '{id}'");

            // The palette id may now resolve to a DIFFERENT file (the shared
            // one that used to sit underneath this override — or nothing at
            // all): make the open viewer notice, the same as a save does.
            SsPaletteStamp.Bump();

            return UpdatePaletteIndex(userPresetsRoot);
        }
        catch (Exception ex)
        {
            return new SaveResult(Ok: false, ErrorMessage: $"Could not delete palette '{id}': {ex.Message}");
        }
    }

    /// <summary>
    /// Every palette file directly under
    /// <c>{userPresetsRoot}/palettes/*.json</c>, loaded via
    /// <see cref="SsJurisdictionPresetLoader.TryLoadPalette"/> — the designer
    /// window's own "My palettes" list, sorted by
    /// <see cref="SsPalette.Name"/>. A file that fails to load is SKIPPED.
    /// Empty — no folder yet, or no palette files in one — is a normal answer.
    /// </summary>
    public static IReadOnlyList<SsPalette> MyPalettes(string userPresetsRoot)
    {
        var paletteDir = Path.Combine(userPresetsRoot, "palettes");
        if (!Directory.Exists(paletteDir)) return Array.Empty<SsPalette>();
        return Directory.EnumerateFiles(paletteDir, "*.json")
            .Select(f => SsJurisdictionPresetLoader.TryLoadPalette(userPresetsRoot, Path.GetFileNameWithoutExtension(f)).Palette)
            .Where(p => p is not null)
            .Select(p => p!)
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Whether <paramref name="path"/> resolves to a location under
    /// <paramref name="folder"/>.
    /// </summary>
    private static bool IsFileInFolder(string folder, string path)
    {
        var root = Path.GetFullPath(folder);
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length;
    }

    /// <summary>Outcome of a <see cref="Save"/> call.</summary>
    public sealed record SaveResult(bool Ok, string? ErrorMessage);
}
