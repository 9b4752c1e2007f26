using System;
using System.Collections.Generic;
using Rhino.Display;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;

/// <summary>
/// Forces CastShadows off on a shipped display mode for the duration of a capture, restoring the
/// user's setting on Dispose.
///
/// Owns the Rhino DisplayModeDescription.DisplayAttributes<b>.CastShadows</b> setting only, never
/// the live document. Dispose restores the attribute and fires UpdateDisplayMode so views
/// re-paint. Only the display-mode library changes.
/// </summary>
public sealed class SsCastShadowsToggle : IDisposable
{
    // Modes currently switched off. Only the scope that flipped a mode restores it; scopes opened
    // while the mode is already off do nothing.
    private static readonly HashSet<string> _active = new(StringComparer.OrdinalIgnoreCase);

    private readonly string? _modeName;
    private SsCastShadowsToggle(string? modeName) { _modeName = modeName; }

    /// <summary>True only for the one shipped shaded mode we own.</summary>
    private static bool IsShippedMode(string modeName) =>
        string.Equals(modeName, "ShadowShaded", StringComparison.OrdinalIgnoreCase);

    public static SsCastShadowsToggle Off(string modeName)
    {
        // Any mode other than the shipped one gets an inert toggle whose Dispose does nothing.
        if (!IsShippedMode(modeName)) return new SsCastShadowsToggle(null);

        lock (_active)
        {
            // Another scope already switched this mode off, so this one must not restore it.
            if (_active.Contains(modeName)) return new SsCastShadowsToggle(null);
            // This also fails when shadows were already off, so the mode is never recorded and
            // Dispose will not turn on shadows the user had disabled.
            if (!TrySetCastShadows(modeName, false)) return new SsCastShadowsToggle(null);
            _active.Add(modeName);
            return new SsCastShadowsToggle(modeName);
        }
    }
    public void Dispose()
    {
        if (_modeName is null) return;
        lock (_active)
        {
            // Remove fails on a repeated Dispose, which makes the second call a no-op.
            if (!_active.Remove(_modeName)) return;
            TrySetCastShadows(_modeName, true);  // the scope that flipped it flips back on
        }
    }

    private static bool TrySetCastShadows(string modeName, bool value)
    {
        try
        {
            var desc = DisplayModeDescription.FindByName(modeName);
            if (desc is null || desc.DisplayAttributes.CastShadows == value) return false;
            desc.DisplayAttributes.CastShadows = value;
            DisplayModeDescription.UpdateDisplayMode(desc);
            return true;
        }
        catch (Exception ex)
        {
            Aperture.Core.DiagLog.Warn($"[SS] CastShadows toggle failed for '{modeName}': {ex.Message}");
            return false;
        }
    }
}
