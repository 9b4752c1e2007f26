using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using Aperture.NodeGraph.Core.History;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.Subnetwork;

/// <summary>
/// Publishes a subnetwork module.
/// Writes a new <c>versions/&lt;ver&gt;/</c> snapshot (<c>graph.ngraph</c> + <c>assets/</c>), updates the
/// <c>LATEST</c> pointer and the optional <c>manifest.json</c>, records a DAG-commit chain under the
/// version directory, and returns the new version string.
///
/// <para>Immutability invariant: a published <c>versions/&lt;ver&gt;/</c> is NEVER edited in place. Republishing
/// to an EXISTING version is rejected — callers must bump (or pass
/// <see cref="BumpKind.AmendCurrent"/> to overwrite in place as a destructive amend, documented).</para>
/// </summary>
public static class ModulePublisher
{
    /// <summary>How the next version should be derived from the current <c>LATEST</c>.</summary>
    public enum BumpKind
    {
        /// <summary>1.4.2 → 1.4.3.</summary>
        Patch,
        /// <summary>1.4.2 → 1.5.0.</summary>
        Minor,
        /// <summary>1.4.2 → 2.0.0.</summary>
        Major,
        /// <summary>Amend the currently-published version in place (destructive; for confirm-phase fixups).</summary>
        AmendCurrent,
    }

    /// <summary>Result of <see cref="Publish"/>.</summary>
    public sealed class PublishResult
    {
        /// <summary>The newly published (or amended) version string.</summary>
        public string NewVersion { get; init; } = "";

        /// <summary>The version directory that now holds the snapshot.</summary>
        public string VersionDir { get; init; } = "";

        /// <summary>The DAG commit recorded inside the new version directory.</summary>
        public GraphCommit Commit { get; init; } = null!;
    }

    /// <summary>
    /// Publish <paramref name="body"/> as a new version of the module rooted at
    /// <paramref name="moduleBaseDir"/> (a <c>.ngsubnet</c> directory or a legacy folder module).
    /// </summary>
    /// <param name="moduleBaseDir">Module base directory; created if missing.</param>
    /// <param name="body">The graph to publish.</param>
    /// <param name="bump">How to derive the new version (ignored when no version exists yet →
    /// publishes <c>1.0.0</c> regardless).</param>
    /// <param name="author">Author recorded in the commit + manifest (NEVER auto-stamped into the body).</param>
    /// <param name="notes">Changelog note recorded with the version.</param>
    public static PublishResult Publish(
        string moduleBaseDir,
        GraphDefinition body,
        BumpKind bump,
        string author,
        string? notes = null
    )
    {
        // Argument checks run before anything touches the disk.
        if (string.IsNullOrEmpty(moduleBaseDir))
            throw new ArgumentException("moduleBaseDir is required", nameof(moduleBaseDir));

        if (body is null)
            throw new ArgumentNullException(nameof(body));

        // NEVER stamp a user into the shared body (identity lives in the commit
        // envelope / git canon). Also enforce the shared-module file-reference gate before committing.
        if (author == null)
            author = "system";
        {
            // The gate checks the module's own assets/ before any directory or file is created. A
            // failing module therefore leaves the disk unchanged.
            var assets = Path.Combine(moduleBaseDir, "assets");

            // Trailing separators are trimmed first, otherwise the name would come out empty, e.g.
            // "C:/m/Physics.ngsubnet/" → "Physics".
            var moduleName = Path.GetFileNameWithoutExtension(
                moduleBaseDir.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar
                )
            );

            var problems = ModuleAssetGate.Validate(assets, moduleName);

            // All problems go into one exception, one per indented line.
            if (problems.Count > 0)
                throw new InvalidOperationException(
                    $"Module '{moduleName}' has {problems.Count} asset problem(s):{Environment.NewLine}  "
                        + string.Join(Environment.NewLine + "  ", problems)
                );
        }

        Directory.CreateDirectory(moduleBaseDir);
        var versionsDir = Path.Combine(moduleBaseDir, "versions");
        Directory.CreateDirectory(versionsDir);

        // Decide the version by bumping from the current LATEST. An existing version is immutable:
        // republishing over it is rejected unless the caller explicitly amends it in place.
        var current = ModuleResolver.ReadLatestVersion(moduleBaseDir);

        // With LATEST at 1.4.2, Minor gives 1.5.0. Without LATEST, any bump gives 1.0.0.
        // AmendCurrent returns LATEST unchanged, so its target folder normally already exists.
        var newVersion = BumpVersion(current, bump);

        var newVersionDir = Path.Combine(versionsDir, newVersion);

        // This is the only guard on version immutability. Only AmendCurrent may write into an
        // existing version folder.
        if (Directory.Exists(newVersionDir) && bump != BumpKind.AmendCurrent)
            throw new InvalidOperationException(
                $"Version '{newVersion}' already exists at '{newVersionDir}'. "
                    + $"Bump higher, or use AmendCurrent to overwrite in place."
            );

        Directory.CreateDirectory(newVersionDir);

        // Write the snapshot. Always split form for a module (its body comes from the module dir).
        body.FormatSplit = true;
        // FormatSplit was set on the caller's object, so the change is still there after Publish
        // returns.
        var targetPath = Path.Combine(newVersionDir, "graph.ngraph");
        body.SaveToPath(targetPath);

        var srcAssets = Path.Combine(moduleBaseDir, "assets");
        var dstAssets = Path.Combine(newVersionDir, "assets");

        // Clearing first means an amend does not keep files that have since been removed from the
        // module's assets/.
        if (Directory.Exists(dstAssets))
            Directory.Delete(dstAssets, true);

        // When the module has no assets/, the snapshot has no assets/ either.
        if (Directory.Exists(srcAssets))
            CopyDirectory(srcAssets, dstAssets);

        // Record the DAG commit under the version directory (nested history
        // proper. The author rides the envelope, never the body).
        var vhist = GraphHistory.ForGraphDir(newVersionDir);

        // The commit message defaults to "Publish <version>" when no notes are given.
        var commit = vhist.Commit(
            body,
            notes ?? $"Publish {newVersion}",
            "module-update",
            author
        );

        // Point LATEST at the new version and refresh the manifest.
        File.WriteAllText(Path.Combine(moduleBaseDir, "LATEST"), newVersion);

        // LATEST has already been written at this point. If loading or writing the manifest
        // throws, LATEST still points at the new version.
        var manifest = LoadOrCreateManifest(moduleBaseDir);

        manifest.Current = newVersion;

        // An amend appends a second record for the same version rather than replacing the earlier
        // one.
        manifest.History.Add(
            new ModuleVersionRecord
            {
                Version = newVersion,
                Published = DateTime.UtcNow.ToString("o"),
                Author = author,
                Notes = notes
            }
        );

        File.WriteAllText(
            Path.Combine(moduleBaseDir, "manifest.json"),
            JsonSerializer.Serialize(manifest, GraphDefinition.JsonOpts)
        );

        return new PublishResult
        {
            NewVersion = newVersion,

            VersionDir = newVersionDir,

            Commit = commit
        };
    }

    /// <summary>Recursively copy a directory (used to snapshot <c>assets/</c>).</summary>
    private static void CopyDirectory(string source, string dest)
    {
        // Overwrites same-named files in dest and recurses into every subdirectory.
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
        foreach (var sub in Directory.GetDirectories(source))
            CopyDirectory(sub, Path.Combine(dest, Path.GetFileName(sub)));
    }

    /// <summary>
    /// Compute the next version from the current one given the bump kind. Null/empty current → 1.0.0.
    /// Handles versioning.
    /// </summary>
    public static string BumpVersion(string? currentVersion, BumpKind bump)
    {
        // Null or empty gives 1.0.0 for every bump kind, including AmendCurrent.
        if (string.IsNullOrEmpty(currentVersion))
            return "1.0.0";

        var (major, minor, patch) = ParseSemver(currentVersion);

        // A suffix on the current version is dropped: "1.4.2-rc.1" with Patch gives "1.4.3".
        return bump switch
        {
            BumpKind.Patch => $"{major}.{minor}.{patch + 1}",
            BumpKind.Minor => $"{major}.{minor + 1}.0",
            BumpKind.Major => $"{major + 1}.0.0",

            BumpKind.AmendCurrent => $"{major}.{minor}.{patch}",

            _ => throw new ArgumentOutOfRangeException(nameof(bump)),
        };
    }

    /// <summary>Parse a <c>major.minor.patch</c> string (ignoring any pre-release/build suffix),
    /// or throw.</summary>
    public static (
        int Major,
        int Minor,
        int Patch
    ) ParseSemver(string v)
    {
        if (string.IsNullOrEmpty(v))
            throw new ArgumentException("version is empty", nameof(v));

        // Cuts at the first '-' or '+', e.g. "1.4.2-rc.1+b5" → "1.4.2", before the dot split.
        var core = (v.IndexOfAny(new[] { '-', '+' }) is var i && i >= 0) ? v[..i] : v;
        var parts = core.Split('.');

        if (parts.Length != 3)
            throw new FormatException("Expected major.minor.patch, got '" + v + "'.");

        if (
            !int.TryParse(parts[0], out var maj)
            || !int.TryParse(parts[1], out var min)
            || !int.TryParse(parts[2], out var pat)
        )
            throw new FormatException("Non-numeric semver component in '" + v + "'.");

        return (maj, min, pat);
    }

    // ---------------------------------------------------------------------
    // Manifest helpers (private).
    // ---------------------------------------------------------------------
    private static ModuleManifest LoadOrCreateManifest(string moduleBaseDir)
    {
        var manifestPath = Path.Combine(moduleBaseDir, "manifest.json");

        // A manifest that exists but fails to parse is replaced by a fresh one, so the next write
        // starts a new history list.
        if (File.Exists(manifestPath))
        {
            try
            {
                var existing = JsonSerializer.Deserialize<ModuleManifest>(
                    File.ReadAllText(manifestPath),
                    GraphDefinition.JsonOpts
                );

                return existing ?? new ModuleManifest();
            }
            catch
            {
                return new ModuleManifest();
            }
        }

        // Name is only set on a newly created manifest, e.g. "Physics.ngsubnet" → "Physics". The
        // suffix match ignores case.
        var name = Path.GetFileName(moduleBaseDir);

        if (name.EndsWith(".ngsubnet", StringComparison.OrdinalIgnoreCase))
            name = name[..^".ngsubnet".Length];

        return new ModuleManifest { Name = name };
    }
}
