namespace Aperture.Core;

/// <summary>Runs <see cref="PackageVersionCleanup"/> against the real filesystem.</summary>
public static class PackageVersionCleanupRunner
{
    /// <summary>Marks a folder mid-retirement.</summary>
    /// <remarks>
    /// Retiring first moves a folder out of the version namespace and only then deletes
    /// it. A folder renamed away no longer parses as a version, so the sweep below does
    /// not offer it again.
    /// </remarks>
    internal const string RetiringSuffix = ".retiring";

    /// <summary>
    /// Scans the package folder and removes superseded versions. An empty
    /// <paramref name="assemblyDir"/> or an unrecognised layout resolves to nothing.
    /// </summary>
    /// <returns>How many version folders were removed.</returns>
    public static int Run(string? assemblyDir)
    {
        try
        {
            // Any unrecognised layout returns zero before the package folder is listed.
            if (!PackageVersionCleanup.TryResolveLayout(assemblyDir, out var layout) || layout == null) return 0;

            var runningStamp = StampOf(layout.RunningVersionDir);
            // default is what StampOf returns for a missing or unreadable folder.
            if (runningStamp == default)
            {
                // Without the running version's own timestamp nothing below it is
                // comparable; fail closed — delete nothing.
                DiagLog.Warn("[Packages] Could not read the running version's folder age — skipping cleanup.");
                return 0;
            }

            // Leftovers from an interrupted retirement are cleared before the scan. Their names no
            // longer parse as versions, so the scan below skips them anyway.
            SweepRetired(layout.PackageDir);

            var candidates = new List<PackageVersionCleanup.Candidate>();
            foreach (var dir in Directory.EnumerateDirectories(layout.PackageDir))
            {
                // Only version-shaped folders; the name decides a recursive delete.
                if (!Version.TryParse(new DirectoryInfo(dir).Name, out _)) continue;
                // A sibling whose stamp cannot be read gets default (DateTime.MinValue). That is
                // older than any readable running stamp, so the sibling is planned for removal.
                candidates.Add(new PackageVersionCleanup.Candidate(dir, StampOf(dir)));
            }

            var stale = PackageVersionCleanup.PlanStale(layout, candidates, runningStamp);
            if (stale.Count == 0) return 0;

            var removed = 0;
            foreach (var dir in stale)
            {
                try
                {
                    // Counted once Retire returns. A delete that fails after the rename still
                    // counts, because the folder has already left the version namespace.
                    Retire(dir);
                    removed++;
                    DiagLog.Info($"[Packages] Removed superseded version: {new DirectoryInfo(dir).Name}");
                }
                catch (Exception ex)
                {
                    // Leave it; a later run tries again.
                    DiagLog.Info($"[Packages] Left {new DirectoryInfo(dir).Name} in place ({ex.GetType().Name}) — " +
                               "in use, or not ours to delete.");
                }
            }

            if (removed > 0)
                DiagLog.Info($"[Packages] {layout.PackageName}: {removed} superseded version(s) removed; " +
                           $"running {new DirectoryInfo(layout.RunningVersionDir).Name} kept.");
            return removed;
        }
        catch (Exception ex)
        {
            // Cleanup never throws into its caller. Any unexpected failure is logged and reported
            // as zero removed.
            DiagLog.Warn("[Packages] Version cleanup skipped: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Renames a folder out of the version namespace, then deletes it. Refuses with an
    /// <see cref="IOException"/> when <see cref="BinaryInUse"/> finds a binary that another
    /// process holds open.
    /// </summary>
    private static void Retire(string dir)
    {
        // The in-use probe runs before the rename, so a folder holding a binary that is open
        // elsewhere is never moved.
        var hot = BinaryInUse(dir);
        if (hot != null)
            throw new IOException($"'{hot}' is loaded by another session.");

        // Trailing separators are trimmed so the suffix lands on the folder name, e.g.
        // ".../2.0.7/" becomes ".../2.0.7.retiring".
        var trimmed = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var retiring = trimmed + RetiringSuffix;
        // A retiring folder left by an earlier attempt is cleared first.
        if (Directory.Exists(retiring)) Directory.Delete(retiring, recursive: true);

        // If the move throws, the exception propagates, Run logs it and the folder stays under its
        // version name.
        Directory.Move(dir, retiring);
        try
        {
            Directory.Delete(retiring, recursive: true);
        }
        catch (Exception ex)
        {
            // Already invisible to every version view; a later sweep finishes it.
            DiagLog.Info($"[Packages] {new DirectoryInfo(retiring).Name} not fully removed " +
                         $"({ex.GetType().Name}); will retry at the next shutdown.");
        }
    }

    /// <summary>
    /// First file under <paramref name="dir"/> that cannot be opened exclusively, or
    /// <c>null</c> when none is.
    ///
    /// <para>Only <c>.dll</c>, <c>.rhp</c> and <c>.exe</c> files are probed. A read-write
    /// lock is attempted and released at once: <c>FileShare.None</c> refuses every
    /// holder.</para>
    /// </summary>
    public static string? BinaryInUse(string dir)
    {
        // The whole tree is walked, subfolders included, but only the three binary extensions are
        // opened.
        foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            var ext = Path.GetExtension(path);
            if (!ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".rhp", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".exe", StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                // FileMode.Open creates nothing. Disposal releases the lock as soon as the probe
                // succeeds.
                using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch
            {
                // Held, or otherwise not openable.
                return Path.GetFileName(path);
            }
        }
        return null;
    }

    /// <summary>
    /// Removes retired folders an earlier run marked and never finished.
    ///
    /// <para>Gated on the name without its suffix being a version.</para>
    /// </summary>
    private static void SweepRetired(string packageDir)
    {
        foreach (var dir in Directory.EnumerateDirectories(packageDir, $"*{RetiringSuffix}"))
        {
            var name = new DirectoryInfo(dir).Name;
            // e.g. "2.0.7.retiring" strips to "2.0.7". A folder that merely ends in the suffix
            // without a version before it is left alone.
            if (!Version.TryParse(name[..^RetiringSuffix.Length], out _)) continue;

            // Failures are dropped; a later run tries again.
            try { Directory.Delete(dir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// One observed timestamp for a version folder: its creation time, or its last write
    /// time when no creation time is available. <c>default</c> when the folder is missing
    /// or cannot be read.
    /// </summary>
    private static DateTime StampOf(string dir)
    {
        try
        {
            var folder = new DirectoryInfo(dir);
            if (!folder.Exists) return default;
            var created = folder.CreationTimeUtc;
            // A creation time of MinValue falls back to the last write time. Both are UTC, so the
            // running stamp and the candidate stamps compare on the same clock.
            return created > DateTime.MinValue ? created : folder.LastWriteTimeUtc;
        }
        catch { return default; }
    }
}
