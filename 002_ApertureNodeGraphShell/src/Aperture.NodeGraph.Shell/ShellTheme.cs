using System;
using System.Diagnostics;
using Aperture.Core;
using Eto.Drawing;
using Rhino;
using Rhino.UI;

namespace Aperture.NodeGraph.Shell;

/// <summary>
/// Canonical Shell theme: Sitka typography + Rhino light/dark-aware colours.
/// Detects Rhino's mode from the brightness of the command prompt background colour
/// (dark mode ≡ dark cmdprompt background).
/// </summary>
public static class ShellTheme {
    // ─── Mode detection ──────────────────────────────────────────────────

    /// <summary>
    /// True when Rhino is in dark mode. Derived from the luminance of the Rhino command prompt
    /// background colour. Reading this on every call is cheap (no Eto dispatch needed).
    /// </summary>
    public static bool IsDarkMode {
        get {
            try {
                var bg = Rhino.ApplicationSettings.AppearanceSettings.CommandPromptBackgroundColor;
                double lum = 0.2126 * bg.R + 0.7152 * bg.G + 0.0722 * bg.B;
                return lum < 128.0;
            } catch {
                // Defensive default: dark mode.
                return true;
            }
        }
    }

    // ─── Editor-panel chrome ─────────────────────────────────────────────

    /// <summary>Form area / grouping chrome.</summary>
    public static Color GroupBackground =>
        IsDarkMode ? Color.FromArgb(30, 30, 30, 255) : Colors.White;

    /// <summary>Card / tile background.</summary>
    public static Color CardBackground =>
        IsDarkMode ? Color.FromArgb(20, 20, 20, 255) : Color.FromArgb(245, 245, 245, 255);

    /// <summary>Item card background (nested rows inside parent cards — repeater children).</summary>
    public static Color ItemCardBackground =>
        IsDarkMode ? Color.FromArgb(38, 38, 38, 255) : Color.FromArgb(240, 240, 240, 255);

    /// <summary>Section header text colour. Muted; not loud.</summary>
    public static Color HeaderText =>
        IsDarkMode ? Color.FromGrayscale(0.55f) : Color.FromGrayscale(0.35f);

    /// <summary>Soft separator between sections in the form panel.</summary>
    public static Color Separator =>
        IsDarkMode ? Color.FromGrayscale(0.16f) : Color.FromGrayscale(0.85f);

    /// <summary>Hint / override / secondary info text. Theme-neutral grey.</summary>
    public static Color MutedText => Colors.Gray;

    /// <summary>
    /// Selection / accent highlight, taken from the system highlight colour.
    /// </summary>
    public static Color SelectionHighlight => SystemColors.Highlight;

    // ─── Transition watcher ──────────────────────────────────────────────

    /// <summary>
    /// Master typeface used for all UI in the node editor.
    /// </summary>
    private const string FontFamily = "Sitka";

    /// <summary>Minimum interval between theme checks, in milliseconds.</summary>
    private const long IdleDebounceMs = 500;

    /// <summary>
    /// Hooks <c>RhinoApp.Idle</c> to poll for dark↔light transitions (debounced to 500ms).
    /// Safe to call repeatedly. Idle is already UI-thread so no dispatch is needed.
    /// </summary>
    public static void StartThemeWatch() {
        if (_watchClock != null) return; // already running
        _watchClock = Stopwatch.StartNew();
        _lastKnownDark = IsDarkMode;
        RhinoApp.Idle += OnIdle;
    }

    /// <summary>Fires on the UI thread when the Rhino light↔dark mode flips.</summary>
    public static event Action? ThemeChanged;

    // ─── UI-thread plumbing ──────────────────────────────────────────────

    private static Stopwatch? _watchClock;
    private static long _lastCheckMs;
    private static bool _lastKnownDark;

    private static void OnIdle(object? sender, EventArgs e) {
        long now = _watchClock!.ElapsedMilliseconds;
        if (now - _lastCheckMs < IdleDebounceMs) return;
        _lastCheckMs = now;

        bool dark;
        try { dark = IsDarkMode; } catch { return; }
        if (dark == _lastKnownDark) return;
        _lastKnownDark = dark;
        DiagLog.Info($"[Shell] Theme transition: {(dark ? "dark" : "light")}");
        try { ThemeChanged?.Invoke(); } catch (Exception ex) { DiagLog.Warn($"[Shell] ThemeChanged handler threw: {ex.Message}"); }
    }

    public static readonly Font Title = new(FontFamily, 20, FontStyle.Bold);
    public static readonly Font Bold = new(FontFamily, 10, FontStyle.Bold);
    public static readonly Font Paragraph = new(FontFamily, 10);
}
