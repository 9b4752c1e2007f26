using System.IO;

namespace Aperture.NodeGraph.Shell;

/// <summary>
/// Classifies Shell directories for persistence handling. A Shell dir containing a
/// <see cref="MarkerFileName"/> marker file is repo-managed: its parameter values are
/// part of the Shell's source and are not persisted. Shell dirs without the marker are
/// user-authored and get the normal persist paths.
/// </summary>
public static class ShellPersistencePolicy {

    /// <summary>
    /// Marker file name (with leading ".") that identifies a repo-managed Shell.
    /// </summary>
    public const string MarkerFileName = ".repo-managed";

    /// <summary>
    /// True when the given Shell directory contains the
    /// <see cref="MarkerFileName"/> marker. Marker-managed Shells have their parameter
    /// state suppressed from persistence.
    /// </summary>
    public static bool IsRepoManaged(string shellDir) {
        try { return File.Exists(Path.Combine(shellDir, MarkerFileName)); }
        catch { return false; }
    }
}
