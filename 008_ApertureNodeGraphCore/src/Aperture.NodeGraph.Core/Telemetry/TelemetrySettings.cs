using System;
using System.IO;

namespace Aperture.NodeGraph.Core.Telemetry;

/// <summary>
/// Per-machine telemetry switch, stored at <c>%APPDATA%\Aperture\telemetry.optout</c>. A file's presence
/// means "off". The env var beats the file, so a service account can be pinned off without touching a
/// profile file.
/// </summary>
public static class TelemetrySettings
{
    /// <summary>Per-user folder holding the telemetry marker files.</summary>
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Aperture");

    static readonly string OptOutPath = Path.Combine(Dir, "telemetry.optout");
    static readonly string FirstRunPath = Path.Combine(Dir, "telemetry.firstrun");
    static readonly string SurveyShownPath = Path.Combine(Dir, "telemetry.surveyshown");

    /// <summary>
    /// Null means not yet computed.
    /// </summary>
    static bool? _cachedEnabled;

    /// <summary>True unless the per-machine opt-out file exists or an env var turns it off.</summary>
    public static bool Enabled
    {
        get
        {
            // The result is cached for the process, so changes made to the file or env var
            // elsewhere are not seen until SetEnabled runs.
            if (_cachedEnabled is { } c) return c;
            try
            {
                string? env = Environment.GetEnvironmentVariable("APERTURE_TELEMETRY");
                // Only "off", "0" or "false" (any case) disable; any other value, or no variable,
                // falls through to the file check.
                if (string.Equals(env, "off", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(env, "0", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(env, "false", StringComparison.OrdinalIgnoreCase))
                {
                    _cachedEnabled = false;
                    return false;
                }
                _cachedEnabled = !File.Exists(OptOutPath);
            }
            catch
            {
                _cachedEnabled = false; // fail closed - a broken profile path must not produce telemetry
            }
            return _cachedEnabled.Value;
        }
    }

    /// <summary>Create or remove the opt-out file. <c>false</c> writes it; <c>true</c> deletes it.</summary>
    public static void SetEnabled(bool enabled)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            if (enabled)
            {
                if (File.Exists(OptOutPath)) File.Delete(OptOutPath);
            }
            else
            {
                // Only the file's presence is read; the timestamp is informational.
                File.WriteAllText(OptOutPath, DateTime.UtcNow.ToString("o"));
            }
            // Clearing the cache makes the next Enabled read check the env var and file again;
            // otherwise this process keeps the old answer.
            _cachedEnabled = null;
        }
        catch { /* best-effort - a write failure leaves the previous state */ }
    }

    /// <summary>
    /// True exactly once per profile - marks the first-run flag on a true return, so the caller can emit
    /// <c>plugin_first_run</c> that one time. An I/O failure returns <c>false</c>.
    /// </summary>
    public static bool MarkFirstRunIfNeeded()
    {
        try
        {
            // Checked before creating the folder, so later runs do no directory work.
            if (File.Exists(FirstRunPath)) return false;
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FirstRunPath, DateTime.UtcNow.ToString("o"));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True exactly once per profile - marks the survey-shown flag on a true return, so the survey is shown
    /// only once. An I/O failure returns <c>false</c>.
    /// </summary>
    public static bool MarkSurveyShownIfNeeded()
    {
        try
        {
            if (File.Exists(SurveyShownPath)) return false;
            Directory.CreateDirectory(Dir);
            File.WriteAllText(SurveyShownPath, DateTime.UtcNow.ToString("o"));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
