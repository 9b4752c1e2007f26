namespace Aperture.Core;

/// <summary>
/// Decides which installed copies of the plug-in are dead and may be removed.
///
/// A version folder is removed only when it is <b>not</b> the build this session is
/// running, and its one observed filesystem timestamp is older than the running
/// version's. No version is parsed as a date, and there is no per-version metadata read.
///
/// Pure: no filesystem access. <see cref="PackageVersionCleanupRunner"/> reads the
/// directories and their timestamps, and does the deleting.
/// </summary>
public static class PackageVersionCleanup
{
    /// <summary>
    /// Where this session is installed, when the path is the versioned layout —
    /// <c>…/Packages/&lt;folder&gt;/&lt;package&gt;/&lt;version&gt;/</c>. <c>null</c> for
    /// anything else: a dev checkout, or a layout this does not recognise. A failed
    /// resolution never deletes.
    /// </summary>
    public static bool TryResolveLayout(string? assemblyDir, out Layout? layout)
    {
        layout = null;
        if (string.IsNullOrWhiteSpace(assemblyDir)) return false;

        DirectoryInfo? dir;
        try { dir = new DirectoryInfo(assemblyDir); }
        catch { return false; }

        // Walk up so a directory nested below the version folder still resolves.
        while (dir != null)
        {
            if (Version.TryParse(dir.Name, out _))
            {
                var package = dir.Parent;
                var parent = package?.Parent;
                var packages = parent?.Parent;
                // The version folder's parent is the package, and three levels up must be named
                // "packages", case-insensitively. A version-named folder in any other layout does
                // not end the walk.
                if (package != null && parent != null && packages is { Name: var n }
                    && string.Equals(n, "packages", StringComparison.OrdinalIgnoreCase))
                {
                    layout = new Layout(package.FullName, package.Name, dir.FullName);
                    return true;
                }
            }
            dir = dir.Parent;
        }
        return false;
    }

    /// <summary>
    /// Version directories that are safe to delete: not the running version, and with a
    /// timestamp older than the running version's. Pure — the caller supplies the stamps.
    /// </summary>
    public static IReadOnlyList<string> PlanStale(Layout layout,
        IEnumerable<Candidate> candidates, DateTime runningStamp)
    {
        // Null inputs plan nothing, so a failed resolution can never lead to a delete.
        if (layout == null || candidates == null) return Array.Empty<string>();

        return candidates
            .Where(c => !string.IsNullOrEmpty(c.Dir))
            .Where(c => !PathsEqual(c.Dir, layout.RunningVersionDir))
            .Where(c => c.Stamp < runningStamp)
            .Select(c => c.Dir)
            .ToList();
    }

    /// <summary>Case-insensitive and trailing-separator-insensitive: <c>…/AI/2.0.7/</c> and
    /// <c>…/AI/2.0.7</c> are the same folder.</summary>
    private static bool PathsEqual(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                      Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                      StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Where this session sits in the package store. Identity is the version
    /// <i>directory</i>.
    /// </summary>
    public sealed record Layout(string PackageDir, string PackageName, string RunningVersionDir);

    /// <summary>A sibling version folder and its one observed install time.</summary>
    public readonly record struct Candidate(string Dir, DateTime Stamp);
}
