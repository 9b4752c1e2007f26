using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.Subnetwork;

/// <summary>
/// Resolves a subnetwork node's <c>referencedPath</c> (+ optional <c>referencedVersion</c>) to a
/// module version snapshot on disk.
/// Paths are relative to the containing graph's directory. A versioned
/// path is <c>&lt;base&gt;/versions/&lt;ver&gt;/</c>; a pinned version (or a semver range) selects the
/// version folder, otherwise <c>&lt;base&gt;/LATEST</c> is used.
/// </summary>
public sealed class ModuleResolver
{
    /// <summary>
    /// Marker prefix identifying a GLOBAL module reference.
    /// A graph stores its OWN module refs in format-invariant form, relative to its own module
    /// directory (see <see cref="ResolveVersionDirectory"/>); a GLOBAL module lives in a shared library
    /// folder instead, and its <see cref="SubnetworkBody.ReferencedPath"/> is stored with this prefix
    /// as a sentinel — e.g. <c>@modules/Framework/Starter/PhysicsPacket.ngsubnet</c> — NEVER as a
    /// path relative to the graph. <see cref="ResolveAllReferences(GraphDefinition, string, List{string}, List{string}?)"/>
    /// sees the prefix first and routes it to the global search instead of the relative path logic.
    /// </summary>
    public const string ModulesPrefix = "@modules/";

    /// <summary>
    /// Order is kept: the first root that contains a global module wins.
    /// </summary>
    private readonly IReadOnlyList<string> _searchPaths;

    /// <param name="searchPaths">Absolute file-system paths of GLOBAL module roots — the resolution
    /// target for any reference written with the <see cref="ModulesPrefix"/> sentinel (e.g. D:\modules\Framework\…). At RUNTIME this is driven by
    /// <c>PathConfiguration.ModuleRoots</c> (the single global module-search root by default); the
    /// execution registry passes <c>[PathConfiguration.ModuleRoot]</c>.</param>
    public ModuleResolver(IEnumerable<string>? searchPaths)
    {
        // A null argument means there are no global roots, so every "@modules/" reference resolves
        // to null.
        _searchPaths = searchPaths?.ToList() ?? new List<string>();
    }

    /// <summary>
    /// Resolve a (referencedPath, referencedVersion) pair to an absolute version directory on disk.
    /// Returns <c>null</c> if the module folder / version can't be found.
    /// </summary>
    public string? ResolveVersionDirectory(
        string? referencedPath,

        string? referencedVersion,

        string containingGraphDir
    )
    {
        // A whitespace-only path is treated the same as having no reference.
        if (string.IsNullOrWhiteSpace(referencedPath))
            return null;

        var moduleBase = ResolveModuleBase(referencedPath, containingGraphDir);

        // This also rejects rooted paths, which ResolveModuleBase returns as-is without checking
        // them.
        if (moduleBase is null || !Directory.Exists(moduleBase))
            return null;

        var version = referencedVersion;

        // Null and empty both mean unversioned and fall back to LATEST. A LATEST value that looks
        // like a range is then handled by the range step below.
        if (string.IsNullOrEmpty(version))
        {
            var latestPath = Path.Combine(moduleBase, "LATEST");

            if (!File.Exists(latestPath))
                return null;

            version = File.ReadAllText(latestPath).Trim();
            if (string.IsNullOrEmpty(version))
                return null;
        }

        // A bare version skips this step and must match a folder name exactly. A range picks the
        // highest match, e.g. "^1.4.0" over folders 1.3.0, 1.4.5, 1.9.0, 2.0.0 → 1.9.0.
        if (SemverRange.IsRange(version))
        {
            var best = SemverRange.ResolveHighest(version, ListVersions(moduleBase));
            if (best is null)
                return null;
            version = best;
        }

        // The version string is used unchanged as a path segment.
        var vDir = Path.Combine(moduleBase, "versions", version);

        return Directory.Exists(vDir) ? vDir : null;
    }

    /// <summary>Load the module's <c>graph.ngraph</c> body from a resolved version directory.</summary>
    public GraphDefinition? LoadModule(string versionDir)
    {
        var gp = Path.Combine(versionDir, "graph.ngraph");

        // A version folder without graph.ngraph yields null. ResolveAllReferences reports that as
        // a diagnostic.
        return File.Exists(gp) ? GraphDefinition.LoadFromPath(gp) : null;
    }

    /// <summary>Read a module's <c>manifest.json</c>; returns null if absent or unreadable.</summary>
    public ModuleManifest? LoadManifest(string moduleBaseDir)
    {
        var path = Path.Combine(moduleBaseDir, "manifest.json");

        if (!File.Exists(path))
            return null;

        // Any read or parse failure is reported as null, the same as a missing file.
        try
        {
            return JsonSerializer.Deserialize<ModuleManifest>(
                File.ReadAllText(path),
                GraphDefinition.JsonOpts
            );
        }
        catch
        {
            return null;
        }
    }

    /// <summary>List the version folder names under a module folder.</summary>
    public static IEnumerable<string> ListVersions(string moduleBaseDir)
    {
        var vDir = Path.Combine(moduleBaseDir, "versions");

        // Returns every subfolder name in enumeration order, including names that are not
        // versions. SemverRange.ResolveHighest skips the unparseable ones.
        return Directory.Exists(vDir)
            ? Directory.EnumerateDirectories(vDir).Select(Path.GetFileName).Where(n => n != null)!
            : Enumerable.Empty<string>()!;
    }

    /// <summary>Convenience: just the <c>LATEST</c> pointer (may be null if absent).</summary>
    public static string? ReadLatestVersion(string moduleBaseDir)
    {
        var p = Path.Combine(moduleBaseDir, "LATEST");

        // Trimmed so a trailing newline is not part of the version. A file that is missing or
        // whitespace-only gives null.
        return File.Exists(p) && !string.IsNullOrWhiteSpace(File.ReadAllText(p).Trim())
            ? File.ReadAllText(p).Trim()
            : null;
    }

    // ---------------------------------------------------------------------
    // Internals (private).
    // ---------------------------------------------------------------------
    private string? ResolveModuleBase(string referencedPath, string containingGraphDir)
    {
        // SENTINEL BRANCH FIRST: a reference starting with "@modules/" is a GLOBAL module ref —
        // its tail maps onto a directory directly under one of the configured
        // global module roots, e.g. "@modules/Framework/Starter/PhysicsPacket.ngsubnet" resolves
        // to <root>/Framework/Starter/PhysicsPacket.ngsubnet for the first root that has it. The
        // rest of this method never sees the sentinel: global modules have exactly one canonical
        // copy (no per-graph relative-path resolution, and therefore no silent fork either).
        if (referencedPath.StartsWith(ModulesPrefix, StringComparison.Ordinal))
        {
            var remainder = referencedPath[ModulesPrefix.Length..];

            foreach (var searchRoot in _searchPaths)
            {
                var candidate = Path.Combine(searchRoot, remainder);

                // Only the folder's existence is checked. A root that has the folder wins over
                // later roots even if that folder holds no usable version.
                if (Directory.Exists(candidate))
                    // Returned as the module BASE directory (the folder that holds versions/ and
                    // LATEST).
                    return candidate;
            }

            return null;
        }

        // GetFullPath collapses ".." segments, so the result is a canonical key. For example,
        // graph dir /g/apps/x with ../../Framework/P.ngsubnet gives /g/Framework/P.ngsubnet.
        return Path.IsPathRooted(referencedPath)
            ? referencedPath
            : Path.GetFullPath(Path.Combine(containingGraphDir, referencedPath));
    }

    // ---------------------------------------------------------------------
    // Load-time reference resolution (single global resolver).
    // ---------------------------------------------------------------------

    /// <summary>
    /// Resolve every subnetwork node's <c>referencedPath</c> in <paramref name="graph"/>. Mutates each
    /// referencing <see cref="SubnetworkBody"/> only IN MEMORY for the editor's live <c>InlineGraph</c>
    /// cache — the serialized on-disk graph is never modified here.
    /// </summary>
    /// <remarks>
    /// GLOBAL modules are referenced with the <see cref="ModulesPrefix"/> sentinel; OWNED modules are
    /// referenced as <b>containing-graph-relative</b> paths — e.g. a module at
    /// <c>Applications/Shared/Framework/Starter/PhysicsPacket.ngsubnet</c> is written as
    /// <c>../../Framework/Starter/PhysicsPacket.ngsubnet</c> from the same folder, or
    /// <c>Framework/Starter/PhysicsPacket.ngsubnet</c> from the graphs folder. This method is therefore
    /// path-AGNOSTIC: it only recursively INLINES whatever the path resolves to. A path that dead-ends
    /// surfaces as an "unresolved reference" diagnostic rather than a silent wrong inline.
    /// </remarks>
    public void ResolveAllReferences(
        GraphDefinition graph,
        string containingGraphDir,
        List<string> diagnostics,
        List<string>? resolvedPaths = null
    ) => ResolveAllReferences(graph, containingGraphDir, diagnostics, resolvedPaths, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// visiting holds only the version folders on the current ancestor chain, and each is removed
    /// on the way back out. A module used by two sibling nodes is expanded both times; only
    /// re-entry along its own chain is treated as a cycle. Keys are compared ignoring case.
    /// </summary>
    private void ResolveAllReferences(
        GraphDefinition graph,
        string containingGraphDir,
        List<string> diagnostics,
        List<string>? resolvedPaths,
        HashSet<string> visiting
    )
    {
        foreach (var node in graph.Nodes)
        {
            if (!node.IsSubnetwork)
                continue;

            var body = node.Subnetwork!;

            // No reference → embedded-only body; nothing to resolve.
            if (string.IsNullOrEmpty(body.ReferencedPath))
                continue;

            // A reference body never carries an inline copy the user owns: any in-memory resolved
            // copy is reported and replaced by a fresh resolution from the module.
            if (body.InlineGraph is not null)
                diagnostics.Add(
                    $"Subnetwork '{node.Id}': discarded a stale inlined copy of "
                        + $"'{body.ReferencedPath}' and re-resolved from the module. "
                        + $"(An older build persisted resolved module bodies; this repairs it.)"
                );

            // GLOBAL module refs carry the sentinel prefix and resolve against the shared library
            // folders; everything else is resolved relative to the containing graph. Either route
            // yields a normalized absolute version dir, so the cycle walk and the resolvedPaths
            // bubbling are location-shape-agnostic.
            var versionDir = ResolveVersionDirectory(
                body.ReferencedPath,

                body.ReferencedVersion,

                containingGraphDir
            );

            // Clearing InlineGraph on every failure path ensures no stale copy survives a failed
            // resolution.
            if (versionDir is null)
            {
                diagnostics.Add(
                    $"Subnetwork '{node.Id}': could not resolve "
                        + $"'{body.ReferencedPath}' (version: {body.ReferencedVersion ?? "LATEST"})."
                );

                body.InlineGraph = null;

                continue;
            }

            // Module-reference cycle guard on the CANONICAL (normalized absolute) version dir, so a
            // path-relative ref is keyed identically to its sentinel/absolute form.
            if (!visiting.Add(versionDir))
            {
                // The node on the cycle is left unexpanded, while the rest of the graph keeps
                // resolving.
                diagnostics.Add(
                    $"Subnetwork '{node.Id}': '{body.ReferencedPath}' forms a "
                        + $"module reference cycle — not expanded."
                );

                body.InlineGraph = null;

                continue;
            }

            // The finally block removes the folder from visiting even if loading or nested
            // resolution throws.
            try
            {
                var module = LoadModule(versionDir);

                if (module is null)
                {
                    diagnostics.Add(
                        $"Subnetwork '{node.Id}': resolved '{body.ReferencedPath}' to "
                            + $"'{versionDir}' but no graph.ngraph was found."
                    );

                    body.InlineGraph = null;

                    continue;
                }

                // Assigned before recursing, so nested references are resolved on the very object
                // the node now holds.
                body.InlineGraph = module;

                // Paths are added parent-first, and a module referenced from several places
                // appears once per use.
                resolvedPaths?.Add(versionDir);

                // Allow nested references inside the module body to resolve too — resolved relative
                // to the MODULE's own directory (containingGraphDir := versionDir).
                ResolveAllReferences(module, versionDir, diagnostics, resolvedPaths, visiting);
            }
            finally
            {
                // Removing on exit is what lets siblings reuse the same module without being
                // flagged as a cycle.
                visiting.Remove(versionDir);
            }
        }
    }
}
