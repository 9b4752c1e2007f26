using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Aperture.Core;
using Rhino;
using Rhino.Display;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Installs every SS-owned Rhino display mode from the embedded .ini resources.
///
/// A mode this install has written carries a per-machine stamp — the embedded .ini's SHA-256,
/// written after a successful install. On every load each shipped mode resolves to one of:
///   • absent → install, write stamp
///   • present + stamp matches the embedded hash → left as it is
///   • present + stamp differs from the embedded hash (or is missing) → reinstall from the
///     current embedded .ini, write new stamp
/// Legacy display modes of earlier builds are deleted.
/// </summary>
public static class SsDisplayModeInstaller
{
    public const string ShadedModeName = "ShadowShaded";

    /// <summary>Every display mode the SS extension ships — installed and stamped on each load.</summary>
    private static readonly (string Name, string Resource)[] _shipped =
    [
        (ShadedModeName, "ShadowShaded.ini"),
    ];

    /// <summary>Display mode names of earlier builds, removed on load.</summary>
    private static readonly string[] _legacy =
    [
        "ShadowStudyShaded",
        "ShadowStudyRendered",
    ];

    /// <returns>Display modes failed to install (empty = all good).</returns>
    public static List<string> InstallIfMissing()
    {
        // Legacy modes are removed before the shipped set is checked. A legacy name that is not
        // present is skipped.
        foreach (var legacyName in _legacy)
        {
            var legacy = FindModeByName(legacyName);
            if (legacy is not null)
                DisplayModeDescription.DeleteDisplayMode(legacy.Id);
        }

        var failed = new List<string>();
        foreach (var (name, resource) in _shipped)
        {
            // The hash is "" when the resource is missing. priorBuild then stays false, so an
            // existing mode is kept as it is and no stamp is written.
            string embeddedHash = EmbeddedHash(resource);
            bool exists = ModeExists(name);
            // ReadStamp never returns null, so a missing or unreadable stamp reads as "". That
            // differs from a non-empty hash and counts as a prior build, which forces a reinstall.
            bool priorBuild = exists && embeddedHash.Length > 0 && ReadStamp(name) is { } stamp
                              && !string.Equals(stamp, embeddedHash, StringComparison.Ordinal);

            if (exists && !priorBuild) continue; // already installed from the current build
            if (priorBuild)
            {
                // Stamp does not match the embedded .ini — reinstall so the current definition
                // reaches a machine that already has the mode.
                DiagLog.Info($"[SS] Display mode '{name}' is from an older build — reinstalling.");
                // ResetSingle logs its failures and does not rethrow, so success is judged
                // afterwards by whether the mode exists.
                ResetSingle(name, resource);
                // Stamp only when the reset actually installed the mode.
                if (ModeExists(name))
                    WriteStamp(name, embeddedHash);
                else
                    failed.Add(name);
                continue;
            }

            // Only reached when the mode is absent, so this is a plain import with no delete.
            if (ImportEmbeddedMode(resource, out var error))
                WriteStamp(name, embeddedHash);
            else
            {
                DiagLog.Warn($"[SS] Display mode install failed for '{name}': {error}");
                failed.Add(name);
            }
        }

        return failed;
    }

    // ── Ownership stamps ────────────────────────────────────────────────────

    private static string StampPath(string modeName) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Aperture", $"display-mode.{modeName}.stamp");

    private static string ReadStamp(string modeName)
    {
        try
        {
            var path = StampPath(modeName);
            // Trim so whitespace around the hex in the file does not break the ordinal compare.
            // Any read failure yields "", which triggers a reinstall.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
        catch
        {
            return "";
        }
    }

    private static void WriteStamp(string modeName, string hash)
    {
        if (hash.Length == 0) return; // embedded resource missing — no stamp beats a wrong stamp
        try
        {
            var path = StampPath(modeName);
            // Creates the Aperture folder under ApplicationData on the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, hash);
        }
        catch (Exception ex)
        {
            // A failed write is only logged. The next load finds no stamp and reinstalls the mode
            // again.
            DiagLog.Warn($"[SS] Could not write display-mode stamp for '{modeName}': {ex.Message}");
        }
    }

    /// <summary>SHA-256 (hex, upper) of a shipped .ini's bytes — "" when the resource is missing.</summary>
    private static string EmbeddedHash(string resourceFile)
    {
        try
        {
            var loadedAssembly = typeof(SsDisplayModeInstaller).Assembly;
            // Manifest names carry a namespace prefix, so the lookup matches on the file-name
            // suffix and takes the first hit.
            var resName = loadedAssembly.GetManifestResourceNames().FirstOrDefault(
                r => r.EndsWith(resourceFile, StringComparison.OrdinalIgnoreCase));
            if (resName is null) return "";
            using var stream = loadedAssembly.GetManifestResourceStream(resName);
            if (stream is null) return "";
            using var sha = System.Security.Cryptography.SHA256.Create();
            // Convert.ToHexString yields upper-case hex. Stamps are compared ordinally, so both
            // sides must come from this method.
            return Convert.ToHexString(sha.ComputeHash(stream));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// "Reset display mode to defaults": delete every shipped SS display mode that
    /// currently exists, re-import it from the current embedded .ini and refresh its stamp.
    /// Imports currently-missing shipped modes too.
    /// </summary>
    public static void ResetAllShipped()
    {
        foreach (var (name, resource) in _shipped)
        {
            ResetSingle(name, resource);
            // The stamp is refreshed only when the reset left the mode installed, the same rule as
            // the upgrade branch.
            if (ModeExists(name)) WriteStamp(name, EmbeddedHash(resource));
        }

        // Redraw the views with the newly-installed display mode.
        var doc = RhinoDoc.ActiveDoc;
        // Without an active document there is nothing to redraw.
        doc?.Views?.Redraw();
    }

    /// <summary>
    /// Shared per-mode reset: delete the current mode when one exists, then re-import the embedded
    /// .ini. The single path behind <see cref="ResetAllShipped"/> and the upgrade branch of
    /// <see cref="InstallIfMissing"/>.
    /// </summary>
    private static void ResetSingle(string modeName, string resourceFile)
    {
        try
        {
            var current = FindModeByName(modeName);
            // When no current mode exists, this reset is just an import.
            if (current is not null) DisplayModeDescription.DeleteDisplayMode(current.Id);

            if (!ImportEmbeddedMode(resourceFile, out var error))
            {
                DiagLog.Warn($"[SS] Reset failed for '{modeName}': {error}");
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed; callers check ModeExists afterwards.
            DiagLog.Error($"[SS] Reset exception for '{modeName}'", ex);
        }
    }

    /// <summary>
    /// Display-mode health over the entire shipped set — one probe per .ini.
    /// </summary>
    public static IReadOnlyList<Aperture.NodeGraph.Core.Diagnostics.DisplayModeHealth> Health()
        => _shipped.Select(m => new Aperture.NodeGraph.Core.Diagnostics.DisplayModeHealth(m.Name, ModeExists(m.Name))).ToList();

    private static bool ModeExists(string name) => FindModeByName(name) is not null;

    /// <summary>OrdinalIgnoreCase lookup over the full mode list by English or local name.</summary>
    private static DisplayModeDescription? FindModeByName(string name)
    {
        // A null name becomes "", and surrounding spaces are ignored.
        string n = name?.Trim() ?? "";
        return DisplayModeDescription.GetDisplayModes().FirstOrDefault(
            m => string.Equals(m.EnglishName, n, StringComparison.OrdinalIgnoreCase)
                 || string.Equals(m.LocalName, n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rhino's ImportFromFile only takes a path, so the embedded .ini is spilled to a temp file,
    /// imported and deleted.
    /// </summary>
    private static bool ImportEmbeddedMode(string resourceFile, out string error)
    {
        error = "";
        var loadedAssembly = typeof(SsDisplayModeInstaller).Assembly;
        var resName = loadedAssembly.GetManifestResourceNames().FirstOrDefault(
            r => r.EndsWith(resourceFile, StringComparison.OrdinalIgnoreCase));
        if (resName is null)
        {
            error = $"embedded resource not found: {resourceFile}";
            return false;
        }

        // The GUID keeps temp files from different calls apart. The resource name stays last so
        // the file keeps its .ini extension.
        string tempPath = Path.Combine(Path.GetTempPath(),
            $"SS_{Guid.NewGuid():N}_{resourceFile}");
        try
        {
            // resName came from GetManifestResourceNames, so the stream is expected to exist. An
            // exception here is caught below.
            using (var stream = loadedAssembly.GetManifestResourceStream(resName)!)
            using (var file = File.Create(tempPath))
                stream.CopyTo(file);

            DisplayModeDescription.ImportFromFile(tempPath);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            try
            {
                // Runs on both success and failure, so the temp file does not outlive the import.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch
            {
                // Temp cleanup best-effort.
            }
        }
    }
}
