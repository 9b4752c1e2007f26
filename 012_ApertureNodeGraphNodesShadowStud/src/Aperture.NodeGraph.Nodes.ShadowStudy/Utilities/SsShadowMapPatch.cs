/*
 * Temporarily raises or lowers the ShadowMapSize value of one of two named display modes. It
 * exports the mode to INI text, rewrites the matching line, then deletes the mode and re-imports
 * the edited text. Apply always returns an instance, but only a successfully patched one holds the
 * exported text, and Dispose re-imports that text to undo the change. Callers can therefore wrap
 * Apply in a using block without checking whether the patch took effect.
 */
using Rhino;
using Rhino.Display;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

public sealed class SsShadowMapPatch : IDisposable
{
    private readonly string _modeName;
    /// <summary>
    /// Exported text as it was before patching; it is null whenever _patched is false, meaning
    /// Dispose has nothing to restore.
    /// </summary>
    private readonly string? _pristineIniText;
    private readonly bool _patched;

    private SsShadowMapPatch(string modeName, string? pristineIni, bool patched)
    {
        _modeName = modeName;
        _pristineIniText = pristineIni;
        _patched = patched;
    }

    public static SsShadowMapPatch Apply(string modeName, int newShadowMapSize)
    {
        // Only these two mode names, compared case-insensitively, are ever patched; any other name
        // gets an inert instance.
        bool applicable =
            string.Equals(modeName, "ShadowStudyShaded", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(modeName, "ShadowStudyRendered", StringComparison.OrdinalIgnoreCase);
        if (!applicable)
            return new SsShadowMapPatch(modeName, null, false);

        // Out-of-range sizes are clamped rather than rejected, e.g. 256 becomes 512 and 40000
        // becomes 32768.
        int target = Math.Clamp(newShadowMapSize, 512, 32768);

        var mode = FindMode(modeName);
        if (mode is null)
            return new SsShadowMapPatch(modeName, null, false);

        string? pristine = TryExportIni(mode);
        if (pristine is null)
            return new SsShadowMapPatch(modeName, null, false);

        string patched = _shadowMapLine.IsMatch(pristine)
            ? _shadowMapLine.Replace(pristine, $"ShadowMapSize={target}")
            : pristine;  // no ShadowMapSize line — leave untouched, treat as unpatched

        // Regex.Replace is only reached when a match exists; when no ShadowMapSize line exists,
        // patched is the very same string object, and this check turns that into a no-op instance.
        if (ReferenceEquals(patched, pristine))
            return new SsShadowMapPatch(modeName, null, false);

        // If the edited import fails the mode may already be deleted, so the exported text is
        // re-imported; a second failure is logged because the mode may then be missing.
        if (!ReimportFromText(modeName, patched))
        {
            if (!ReimportFromText(modeName, pristine))
                RhinoApp.WriteLine($"[SS] CRITICAL: '{modeName}' could not be restored after a failed shadow-map patch. Use the Reset button.");
            return new SsShadowMapPatch(modeName, null, false);
        }

        return new SsShadowMapPatch(modeName, pristine, true);
    }

    public void Dispose()
    {
        if (!_patched || _pristineIniText is null) return;
        try { ReimportFromText(_modeName, _pristineIniText); }
        catch (Exception ex) { RhinoApp.WriteLine($"[SS] ShadowMap restore failed for '{_modeName}': {ex.Message}"); }
    }

    // ── private helpers ──────────────────────────────────────────

    private static DisplayModeDescription? FindMode(string name)
    {
        // Names are trimmed and matched case-insensitively against both the English and localized
        // names; a null name becomes empty and matches nothing useful.
        string n = name?.Trim() ?? "";
        return DisplayModeDescription.GetDisplayModes()
            .FirstOrDefault(m =>
                string.Equals(m.EnglishName, n, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m.LocalName,   n, StringComparison.OrdinalIgnoreCase));
    }

    private static string? TryExportIni(DisplayModeDescription mode)
    {
        // A GUID-based temp name avoids collisions between calls, and the finally block removes
        // the file whether the export succeeded or threw.
        string tmpIni = Path.Combine(Path.GetTempPath(), $"SS_export_{Guid.NewGuid():N}.ini");
        try
        {
            bool ok = DisplayModeDescription.ExportToFile(mode, tmpIni);
            return ok && File.Exists(tmpIni) ? File.ReadAllText(tmpIni) : null;
        }
        catch (Exception ex) { RhinoApp.WriteLine($"[SS] ShadowMap export failed: {ex.Message}"); return null; }
        finally { try { if (File.Exists(tmpIni)) File.Delete(tmpIni); } catch { } }
    }

    /// <summary>
    /// The existing mode is deleted before import, and success is judged only by whether a mode
    /// with this name can be found afterwards.
    /// </summary>
    private static bool ReimportFromText(string modeName, string iniText)
    {
        string tmpIni = Path.Combine(Path.GetTempPath(), $"SS_patch_{Guid.NewGuid():N}.ini");
        try
        {
            File.WriteAllText(tmpIni, iniText);
            var existing = FindMode(modeName);
            if (existing is not null) DisplayModeDescription.DeleteDisplayMode(existing.Id);
            DisplayModeDescription.ImportFromFile(tmpIni);
            return FindMode(modeName) is not null;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[SS] ShadowMap re-import failed for '{modeName}': {ex.Message}");
            return false;
        }
        finally { try { if (File.Exists(tmpIni)) File.Delete(tmpIni); } catch { } }
    }

    /// <summary>
    /// Multiline mode anchors ^ and $ per line, so only whole lines of the form
    /// ShadowMapSize=&lt;digits&gt;, with optional trailing whitespace, match; every such line is
    /// replaced.
    /// </summary>
    private static readonly Regex _shadowMapLine = new(@"(?m)^ShadowMapSize=\d+\s*$", RegexOptions.Compiled);
}
